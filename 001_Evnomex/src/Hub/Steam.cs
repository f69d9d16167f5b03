using Evnomex.Platform;

namespace Evnomex.Hub;

// [L] replaces these bodies: the Steam library entries in shortcuts.vdf. Until then Steam is not found.
public sealed class SteamShortcuts
{
    public bool Available => false;
    public bool IsCurrent(IReadOnlyCollection<string> wantedOptions) => throw new NotImplementedException("Steam entries");
    public SteamSyncResult Sync(IReadOnlyList<SteamEntry> wanted) => throw new NotImplementedException("Steam entries");
    /// <summary>The launch options of the launcher's entries present in Steam.</summary>
    public IReadOnlySet<string> Present() => throw new NotImplementedException("Steam entries");
}

public sealed record SteamSyncResult(bool Changed, bool SteamRunning, int Entries);
/// <summary>An empty Options stands for the launcher's own entry.</summary>
public sealed record SteamEntry(string Name, string Options, SteamArtSet Art);
/// <summary>PNG artwork for a Steam entry.</summary>
public sealed record SteamArtSet(byte[]? Portrait, byte[]? Wide, byte[]? Hero, byte[]? Logo, byte[]? Icon);

public static class SteamIntegration
{
    // [L] replaces this.
    public static string PlayOptions(string gameId) => throw new NotImplementedException("Steam entries");
}

public static class ConsoleModes
{
    // [L] replaces this.
    public static bool Resolve(string mode, SteamSession steam) => throw new NotImplementedException("console mode");
}
