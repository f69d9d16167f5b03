using Evnomex.Model;

namespace Evnomex.Hub;

/// <summary>The beta games, branches and invites of the signed-in account.</summary>
public sealed record BetaAccess(IReadOnlyList<BetaGame> Games, IReadOnlyList<BetaInvite> Invites);
public sealed record BetaGame(string GameId, IReadOnlyList<BetaBranch> Branches);
public sealed record BetaBranch(string Id, string? Name, bool Enabled, bool Access, bool ArtifactAvailable);
public sealed record BetaInvite(string Id, string GameId, string BranchId);
/// <summary>The branch a beta code granted.</summary>
public sealed record BetaActivation(string GameId, string BranchId);

/// <summary>The betas service, null on the hub while betas are off.</summary>
public interface IGameBetas
{
    /// <summary>A signed URL for one archive of a ticketed branch.</summary>
    Task<Uri> DownloadTicketAsync(string gameId, string branch, ReleaseFile file, CancellationToken cancel);
}

// [M] replaces these bodies: the betas client.
public sealed class GameBetaClient : IGameBetas
{
    public Task<Uri> DownloadTicketAsync(string gameId, string branch, ReleaseFile file, CancellationToken cancel) =>
        throw new NotImplementedException("beta branches");
    public Task<BetaActivation> ActivateCodeAsync(string code, CancellationToken cancel = default) =>
        throw new NotImplementedException("beta branches");
    public Task AcceptInviteAsync(string inviteId, CancellationToken cancel = default) =>
        throw new NotImplementedException("beta branches");
    public Task DeclineInviteAsync(string inviteId, CancellationToken cancel = default) =>
        throw new NotImplementedException("beta branches");
}
