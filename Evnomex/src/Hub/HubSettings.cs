using System.Globalization;
using System.Text.Json.Serialization;
using Evnomex.Localization;

namespace Evnomex.Hub;

/// <summary>
/// The user's preferences, kept as settings.json in the data folder. Callers change the fields
/// (and the lists in place) and then call HubServices.SaveSettings.
/// </summary>
public sealed class HubSettings
{
    /// <summary>Null until the user chose on the account screen; "garvetra" or "guest".</summary>
    public string? Account { get; set; }
    public string Language { get; set; } = LocalePolicy.Canonicalize(CultureInfo.CurrentUICulture.Name) ?? "en";
    /// <summary>"dark", "light" or "system".</summary>
    public string Theme { get; set; } = "system";
    /// <summary>KiB per second; 0 is unlimited.</summary>
    public int BandwidthLimitKiB { get; set; }
    /// <summary>"auto", "on" or "off".</summary>
    public string ConsoleMode { get; set; } = "auto";
    public bool OverlayEnabled { get; set; } = true;
    public string OverlayShortcut { get; set; } = "Shift+Tab";
    /// <summary>Null picks the Proton tool automatically.</summary>
    public string? ProtonTool { get; set; }
    public bool SteamHubShortcut { get; set; }
    public bool SteamGameShortcuts { get; set; }
    public bool SteamSetupDone { get; set; }
    /// <summary>Null until the user answered the consent question.</summary>
    public bool? CrashReports { get; set; }
    /// <summary>"stable" or "beta".</summary>
    public string UpdateChannel { get; set; } = "stable";
    /// <summary>Most recent first.</summary>
    public List<string> SeenNewsIds { get; set; } = new();
    public List<string> GameOrder { get; set; } = new();
    /// <summary>Per account, the user ids of dismissed friend suggestions.</summary>
    public Dictionary<string, List<string>> DismissedFriendSuggestions { get; set; } = new();
    /// <summary>Library folders the user added, full paths; the built-in library is not listed.</summary>
    public List<string> Libraries { get; set; } = new();
    /// <summary>Where new games go; null means the built-in library.</summary>
    public string? DefaultLibrary { get; set; }
    [JsonInclude] internal Dictionary<string, GameSettings> Games { get; set; } = new();

    /// <summary>The game's settings, created on first use.</summary>
    public GameSettings For(string gameId)
    {
        if (!Games.TryGetValue(gameId, out var settings)) Games[gameId] = settings = new GameSettings();
        return settings;
    }
}

public sealed class GameSettings
{
    public bool Favorite { get; set; }
    public DateTimeOffset? LastPlayed { get; set; }
    /// <summary>The game's top folder once installed; null means the default library.</summary>
    public string? InstallFolder { get; set; }
    /// <summary>The build the user picked, e.g. "windows-x64" to play through Proton.</summary>
    public string? PreferredPlatform { get; set; }
    public string? HostRoot { get; set; }
    public string? HostFlavour { get; set; }
    public string? Realm { get; set; }
    /// <summary>The selected branch; null means "stable".</summary>
    public string? Branch { get; set; }
}
