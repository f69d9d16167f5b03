using System.Diagnostics;
using Evnomex.Auth;
using Evnomex.Model;
using Evnomex.Platform;

namespace Evnomex.Hub;

// [K] replaces these bodies: launching games and the running-game bridge.
public sealed class RunningGame
{
    public string Game { get; init; } = "";
    public ProcessSet Processes { get; } = new();
    public GameHandshake Handshake { get; } = new();
    public void RecordInvites(IEnumerable<string> userIds) => throw new NotImplementedException("running games");
}

/// <summary>The processes of one running game.</summary>
public sealed class ProcessSet
{
    public bool Owns(int processId) => throw new NotImplementedException("running games");
}

/// <summary>The game's side of the bridge.</summary>
public sealed class GameHandshake
{
    public GameEvents Events { get; } = new();
}

/// <summary>Events queued for the game.</summary>
public sealed class GameEvents
{
    public void Enqueue(string name, object? payload = null) => throw new NotImplementedException("running games");
}

public static class LaunchSession
{
    public static Task<Process> StartAsync(HubServices hub, CatalogGame game, IAuthProvider? auth, Realm? realm,
        InviteJoin? invite, IReadOnlyDictionary<string, string>? environment) =>
        throw new NotImplementedException("running games");
}

public enum PlayStatus { Waiting, Started, Running, Exited, Failed }

/// <summary>Status files under the data folder for another launcher process waiting on a play request.</summary>
public static class PlayRelay
{
    public static void Report(string dataRoot, string replyId, PlayStatus status, int? processId = null) =>
        throw new NotImplementedException("play requests");
}
