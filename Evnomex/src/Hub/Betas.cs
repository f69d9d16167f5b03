using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Evnomex.Model;
using Evnomex.Net;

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

/// <summary>
/// The betas service (Config.Betas) for the signed-in account: its access, codes, invites, each
/// branch's signed manifest and per-file download tickets. A ticket is a folder-style URL the file's
/// name (and its parts' names) resolves against. Every call carries the account's bearer token; token
/// gives null without an account, and the call is refused with UnauthorizedAccessException.
/// </summary>
public sealed class GameBetaClient(HttpClient http, Uri api, Func<CancellationToken, Task<string?>> token, bool allowLoopbackHttp) : IGameBetas
{
    private sealed record Ticket(string Url);

    public async Task<BetaAccess> AccessAsync(CancellationToken cancel) =>
        await ReadAsync<BetaAccess>(await SendAsync(HttpMethod.Get, "access", null, "sign in to use beta branches", cancel), cancel);

    public async Task<Uri> DownloadTicketAsync(string gameId, string branch, ReleaseFile file, CancellationToken cancel) =>
        new((await ReadAsync<Ticket>(await SendAsync(HttpMethod.Post, Branch(gameId, branch) + "/tickets", new { file = file.File },
            "sign in to download this branch", cancel), cancel)).Url);

    public async Task<BetaActivation> ActivateCodeAsync(string code, CancellationToken cancel = default) =>
        await ReadAsync<BetaActivation>(await SendAsync(HttpMethod.Post, "codes", new { code }, "sign in to use a beta code", cancel), cancel);

    public async Task AcceptInviteAsync(string inviteId, CancellationToken cancel = default) =>
        (await SendAsync(HttpMethod.Post, "invites/" + Uri.EscapeDataString(inviteId) + "/accept", null, "sign in to answer an invite", cancel)).Dispose();

    public async Task DeclineInviteAsync(string inviteId, CancellationToken cancel = default) =>
        (await SendAsync(HttpMethod.Post, "invites/" + Uri.EscapeDataString(inviteId) + "/decline", null, "sign in to answer an invite", cancel)).Dispose();

    public Uri ManifestUrl(string gameId, string branch) => new(api, Branch(gameId, branch) + "/manifest.json");

    /// <summary>The branch's signed manifest, as the service sends it.</summary>
    public async Task<byte[]> ManifestAsync(string gameId, string branch, CancellationToken cancel)
    {
        using var response = await SendAsync(HttpMethod.Get, Branch(gameId, branch) + "/manifest.json", null, "sign in to download this branch", cancel);
        return await response.Content.ReadAsByteArrayAsync(cancel);
    }

    private static string Branch(string gameId, string branch) => $"games/{Uri.EscapeDataString(gameId)}/branches/{Uri.EscapeDataString(branch)}";

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancel)
    {
        using (response)
            return await response.Content.ReadFromJsonAsync<T>(Json.Options, cancel) ?? throw new InvalidDataException("empty answer");
    }

    /// <summary>A refusal throws with the service's error text: 401 and 403 as UnauthorizedAccessException, others as HttpRequestException.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, string refusal, CancellationToken cancel)
    {
        var bearer = await token(cancel) ?? throw new UnauthorizedAccessException(refusal);
        var url = new Uri(api, path);
        DownloadHttp.RequireAllowed(url, allowLoopbackHttp);
        using var request = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body, options: Json.Options) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        var response = await http.SendAsync(request, cancel);
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(cancel);
            try { text = JsonDocument.Parse(text).RootElement.GetProperty("error").GetString() ?? text; }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { }
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new UnauthorizedAccessException(text);
            throw new HttpRequestException(text, null, response.StatusCode);
        }
    }
}
