namespace Evnomex.Avalonia.ViewModels;

/// <summary>The shell's pages; Game is a game's own page.</summary>
public enum Page { Library, Game, Tools, Downloads, Settings }

/// <summary>A list that loads: Loading first, so a list never loaded shows its loading state.</summary>
public enum LoadState { Loading, Ready, Empty, Error }

/// <summary>
/// A game's state. Checking comes first: it is idle (not busy, not running), so a new game's
/// RefreshState is not held back by its default.
/// </summary>
public enum GameState { Checking, ComingSoon, NotInstalled, UpdateAvailable, Ready, Running, Queued, Downloading, Paused, Installing, Verifying, Unavailable, Error }

public enum LibraryFilter { All, Favorites, Installed, Updates, ComingSoon }

/// <summary>Custom keeps the user's own order and is the default.</summary>
public enum LibrarySort { Custom, Name, RecentlyPlayed }

public enum ToolFilter { All, Installed, Updates }

/// <summary>The launcher's own update; Idle (nothing checked yet) is the default and is not busy.</summary>
public enum HubUpdateState { Idle, Checking, UpToDate, Downloading, Ready, Failed }

/// <summary>
/// The overlay's panels. The first four are the tabs, in this order: Ctrl+1..4 and the shoulder
/// buttons count through them by number.
/// </summary>
public enum OverlayPanel { Overview, Invites, Notifications, Achievements, Friends, InviteFriend }
