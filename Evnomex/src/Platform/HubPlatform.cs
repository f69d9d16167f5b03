using System.Diagnostics;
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

/// <summary>SteamOS, and Steam's gaming session (gamescope), as the environment tells them.</summary>
public sealed class SteamSession
{
    public bool IsSteamOS { get; init; }
    public bool IsGamingSession { get; init; }

    public static SteamSession Detect() => new()
    {
        IsSteamOS = Environment.GetEnvironmentVariable("SteamOS") == "1"
            || File.Exists("/etc/os-release") && File.ReadLines("/etc/os-release").Any(l => l.Trim() == "ID=steamos"),
        IsGamingSession = Environment.GetEnvironmentVariable("SteamGamepadUI") == "1"
            || string.Equals(Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"), "gamescope", StringComparison.OrdinalIgnoreCase),
    };
}

public static class SteamInstall
{
    /// <summary>Steam's on-screen keyboard, opened through Steam's own URL.</summary>
    public static void OpenKeyboard() =>
        Process.Start(new ProcessStartInfo("steam://open/keyboard") { UseShellExecute = true })?.Dispose();

    /// <summary>The Steam folder: on Windows the one Steam registered, elsewhere the usual places; null when there is none.</summary>
    public static string? Find()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string?[] places = OperatingSystem.IsWindows()
            ? [Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam")]
            : [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Steam"),
                Path.Combine(home, ".steam", "steam"), Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam")];
        return places.FirstOrDefault(Directory.Exists);
    }

    /// <summary>
    /// The Proton builds in the Steam folder: compatibility tools (compatibilitytools.d/&lt;name&gt;) and
    /// Steam's own Proton installs (steamapps/common/Proton*), each a folder holding a proton script.
    /// </summary>
    public static IReadOnlyList<ProtonTool> ProtonTools(string? steam)
    {
        if (steam is null) return [];
        IEnumerable<string> Folders(string path, string pattern) => Directory.Exists(path) ? Directory.EnumerateDirectories(path, pattern) : [];
        return Folders(Path.Combine(steam, "compatibilitytools.d"), "*").Concat(Folders(Path.Combine(steam, "steamapps", "common"), "Proton*"))
            .Where(d => File.Exists(Path.Combine(d, "proton"))).Order(StringComparer.Ordinal)
            .Select(d => new ProtonTool(Path.GetFileName(d), Path.Combine(d, "proton"))).ToList();
    }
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
