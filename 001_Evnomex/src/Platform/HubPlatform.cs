using Evnomex.Social;

namespace Evnomex.Platform;

/// <summary>What a game receives to join a session: the kind, realm, target and who invited.</summary>
public sealed class InviteJoin
{
    public string Kind { get; init; } = "";
    public string? Realm { get; init; }
    public string Target { get; init; } = "";
    public string? From { get; init; }
}

/// <summary>A Proton build found in the Steam folder.</summary>
public sealed record ProtonTool(string Name, string Path);

// [L] replaces this: detection from the environment. Until then no Steam session is seen.
public sealed class SteamSession
{
    public bool IsSteamOS { get; init; }
    public bool IsGamingSession { get; init; }
}

public static class SteamInstall
{
    // [L] replaces this: Steam's on-screen keyboard.
    public static void OpenKeyboard() => throw new NotImplementedException("Steam keyboard");
}

public static class PlatformSetup
{
    /// <summary>
    /// Removes the game's menu entry on uninstall, when there is one: &lt;appId&gt;-&lt;gameId&gt;.desktop in the
    /// user's applications folder on Linux, &lt;appId&gt;-&lt;gameId&gt;.lnk in the Start menu's programs on Windows.
    /// </summary>
    public static void RemoveDesktopEntry(string appId, string gameId)
    {
        var name = appId + "-" + gameId;
        var entry = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), name + ".lnk")
            : OperatingSystem.IsLinux()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications", name + ".desktop")
                : null;
        if (entry is not null && Path.IsPathRooted(entry) && File.Exists(entry)) File.Delete(entry);
    }
}

/// <summary>A game's request to open the overlay on a panel ("friends", "invite", "invites", "notifications", else achievements).</summary>
public sealed record OverlayOpenRequest(string Panel, string Target, JoinInfo Join);

public sealed class OverlayOpenResult
{
    private OverlayOpenResult(string? reason) => Reason = reason;
    /// <summary>Null when the overlay opened.</summary>
    public string? Reason { get; }
    public static OverlayOpenResult Opened { get; } = new(null);
    public static OverlayOpenResult Unavailable(string reason) => new(reason);
}

public static class OverlayOpenSession
{
    /// <summary>A published session can be joined when it names its kind and id.</summary>
    public static bool ValidJoin(JoinInfo join) => !string.IsNullOrWhiteSpace(join.Kind) && !string.IsNullOrWhiteSpace(join.Id);
}
