/*
 * Drives the launcher's main window. It holds the open page, the current identity, the library
 * views, news, bug reports, Steam shortcuts, tools and self-update state, and raises change
 * notices for the views that bind to them. Startup runs InitializeAsync: it settles an identity,
 * shows a cached catalog when one exists while a network refresh applies the fresh catalog in
 * place, and then starts the update checks. Setting changes are written to hub.Settings and saved
 * at once. Work that outlives a call mostly takes the life token, which Shutdown cancels after it
 * stops the update timer and detaches from the cache events.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Evnomex.Auth;
using Evnomex.Avalonia.Infrastructure;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.Steam;
using Evnomex.Avalonia.Theming;
using Evnomex.Avalonia.Tools;
using Evnomex.Hub;
using Evnomex.Model;
using Evnomex.Net;
using Evnomex.Localization;
using Evnomex.Platform;
using Evnomex.Runtime.Models;
using Evnomex.Social;

namespace Evnomex.Avalonia.ViewModels;

public sealed partial class ShellViewModel : Observable
{
    public const string HelpUrl = "https://help.example/launcher/";
    private const string AccountPath = "/account";
    private const string LinkedAccountsPath = "/account/account-security/linked-accounts";
    public const double SidebarExpandedWidth = 256d;
    public const double SidebarCollapsedWidth = 76d;
    private readonly HubServices hub;
    private Page page = Page.Library;
    private GameViewModel? selected;
    private GameViewModel? editing;
    private LoadState library = LoadState.Loading;
    private bool offline;
    private bool showSignIn;
    private bool profileOpen;
    private bool signingIn;
    private Identity? identity;
    private string? hubUpdate;
    /// <summary>
    /// Exists only while a sign-in runs. CancelSignIn cancels it, and SignInAsync disposes and
    /// clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? signInCancel;
    /// <summary>
    /// Cancelled once by Shutdown. Network, sign-in and refresh work takes its token, and posted
    /// handlers check it so they stop updating state after shutdown.
    /// </summary>
    private readonly CancellationTokenSource life = new();
    public Task ContentRefresh { get; private set; } = Task.CompletedTask;
    private readonly List<NewsHighlight> highlights = [];
    /// <summary>
    /// At most 20 highlights are kept and shown in one news window, at most 5 unseen ones open by
    /// themselves at startup, and the seen list keeps the 200 most recent identities.
    /// </summary>
    private const int NewsWindowLimit = 20, StartupNewsLimit = 5, SeenNewsLimit = 200;
    private List<NewsHighlight> windowNews = [];
    private NewsHighlight? currentNews;
    private int newsIndex;
    /// <summary>
    /// pendingStartupNews is set by BuildNewsHighlights when any highlight is unseen, and
    /// TryShowStartupNews consumes it once nothing else covers the page.
    /// </summary>
    private bool newsOpen, pendingStartupNews;
    private AvatarImages? avatars;
    private string steamStatus = "";
    private bool steamBusy;
    /// <summary>
    /// The last set of Steam entries read back from Steam. A read that fails leaves the previous
    /// set in place.
    /// </summary>
    private IReadOnlySet<string> steamPresent = new HashSet<string>();
    /// <summary>
    /// Lets one Steam sync run at a time; a second caller waits until the first releases it.
    /// </summary>
    private readonly SemaphoreSlim steamGate = new(1, 1);
    private IReadOnlyList<Choice<string>>? protonChoices;
    /// <summary>
    /// Null while the user has not typed anything; the getter then falls back to the saved
    /// shortcut.
    /// </summary>
    private string? overlayShortcutDraft;
    private string overlaySettingsMessage = "";
    private string signInError = "";
    private string status = "online";
    private static readonly string[] StatusValues = ["online", "away", "invisible"];
    private Command? copyCode, openAccount, openHelp, menuSettings, menuDownloads, menuSignIn, menuCreate, openLinked;
    private IReadOnlyList<ProviderButton>? signInProviders;
    private bool sidebarCollapsed;
    private bool friendsOpen;
    private bool notificationsOpen;
    private LibraryFilter filter;
    private LibrarySort sort;
    private ToolsViewModel? tools;
    private HubUpdateState updateState;
    private double updateProgress;
    private PendingUpdate? pendingUpdate;
    private IDisposable? updateTimer;
    /// <summary>
    /// Keeps a scheduled check, a manual check and a channel change from running two update checks
    /// at once.
    /// </summary>
    private bool updateRunning;
    private Command? checkForUpdates;
    private Command? restartToUpdate;
    /// <summary>
    /// Set when a game started from a Steam entry exits while a report is open or captures are
    /// queued; TryCloseAfterBugReports then shuts down after the last one.
    /// </summary>
    private bool closeAfterBugReports;
    /// <summary>
    /// Screenshots waiting for a report, oldest first and capped at five. OnBugScreenshot queues
    /// under bugCaptureGate and only then posts to the UI thread, so every read and dequeue takes
    /// the same lock.
    /// </summary>
    private readonly Queue<(string GameId, byte[] Png)> bugCaptures = new();
    private readonly object bugCaptureGate = new();
    public event Action? OverlayPreferencesChanged;
    public Action? ConsoleModeChanged { get; set; }
    public event Action<string>? ToastRaised;
    public bool OverlaySupported => OperatingSystem.IsWindows();
    public bool OverlayEnabled
    {
        get => hub.Settings.OverlayEnabled;
        // Saves right away, then tells the overlay host through OverlayPreferencesChanged so it
        // can apply the change without a restart.
        set { hub.Settings.OverlayEnabled = value; hub.SaveSettings(); Raise(nameof(OverlayEnabled)); OverlayPreferencesChanged?.Invoke(); }
    }
    public string OverlayShortcutDraft
    {
        get => overlayShortcutDraft ?? hub.Settings.OverlayShortcut;
        set => Set(ref overlayShortcutDraft, value);
    }
    public string OverlaySettingsMessage
    {
        get => overlaySettingsMessage;
        private set => Set(ref overlaySettingsMessage, value);
    }
    /// <summary>
    /// A text that does not parse leaves the saved shortcut untouched and shows the localized
    /// error. A valid one is stored and put back into the draft in its canonical label form, so
    /// what the user sees matches what was saved.
    /// </summary>
    public Command SaveOverlayShortcut => new(() =>
    {
        var parsed = OverlayShortcut.Parse(OverlayShortcutDraft);
        if (parsed is null) { OverlaySettingsMessage = Localizer.Current["overlay.shortcutInvalid"]; return; }
        hub.Settings.OverlayShortcut = parsed.Label; OverlayShortcutDraft = parsed.Label; hub.SaveSettings();
        OverlaySettingsMessage = ""; OverlayPreferencesChanged?.Invoke();
    });

    public AvatarImages Avatars => avatars ??= new AvatarImages(hub);
    public ShellViewModel(HubServices hub, string hubVersion)
    {
        this.hub = hub;
        // These handlers are attached for the whole life of the view model; Shutdown detaches the
        // two cache handlers.
        hub.BugScreenshotReceived += OnBugScreenshot;
        hub.Cache.Updated += OnCachedContentUpdated;
        hub.Cache.Unreachable += OnCachedContentUnreachable;
        HubVersion = hubVersion;
        Downloads = new DownloadQueue(this);
        ShowLibrary = new Command(() => Navigate(Page.Library));
        ShowDownloads = new Command(() => Navigate(Page.Downloads));
        ShowTools = new Command(() => Navigate(Page.Tools), () => ToolsEnabled);
        ShowSettings = new Command(() => Navigate(Page.Settings));
        Retry = new Command(LoadCatalogAsync);
        ContinueAsGuest = new Command(ContinueAsGuestAsync);
        SignInWithGarvetra = new Command(() => SignInAsync(createAccount: false), () => AuthEnabled && !signingIn);
        CreateAccount = new Command(() => SignInAsync(createAccount: true), () => AuthEnabled && !signingIn);
        CancelSignIn = new Command(() => signInCancel?.Cancel());
        SignOut = new Command(SignOutAsync);
        SwitchAccount = new Command(() => { ProfileOpen = false; ShowSignIn = true; });
        ToggleProfile = new Command(() => ProfileOpen = !ProfileOpen);
        CloseEditor = new Command(() => EditingGame = null);
        AddLibraryFolder = new Command(AddLibraryFolderAsync);
        DismissToast = new Command(() => ToastText = "");
        // InitializeShell builds Friends, which the Identity setter and the catalog refresh use
        // later, so it must run before any sign-in or load.
        InitializeShell();
        InitializeTools();
        ReloadLocaleChoices();
    }
    public HubServices Hub => hub;
    public string HubVersion { get; }
    public string HubName => hub.Config.Name;
    public DownloadQueue Downloads { get; }
    public string AppDirectory { get; set; } = AppContext.BaseDirectory;
    /// <summary>
    /// The most recently played game that is not marked coming soon. A game never played counts as
    /// oldest. When every game is coming soon, the first game in library order is used, and null
    /// comes back only when the library is empty.
    /// </summary>
    public GameViewModel? Featured =>
        Games.Where(g => !g.IsComingSoon).OrderByDescending(g => g.LastPlayed ?? DateTimeOffset.MinValue).FirstOrDefault()
        ?? Games.FirstOrDefault();
    public bool HasFeatured => Featured is not null;
    /// <summary>
    /// Uses the featured game's slides when it has any, or else the slides of the first game that
    /// has some, or else an empty list.
    /// </summary>
    public IReadOnlyList<Bitmap> Backdrop => Featured?.Slides is { Count: > 0 } slides ? slides
        : Games.FirstOrDefault(g => g.Slides.Count > 0)?.Slides ?? Array.Empty<Bitmap>();
    internal void RaiseBackdrop() => Raise(nameof(Backdrop));
    public Command ShowLibrary { get; }
    public Command ShowDownloads { get; }
    public Command ShowTools { get; }
    public Command ShowSettings { get; }
    public Command Retry { get; }
    public Command ContinueAsGuest { get; }
    public Command SignInWithGarvetra { get; }
    public Command CreateAccount { get; }
    public Command CancelSignIn { get; }
    public bool IsSigningIn => signingIn;
    public Command SignOut { get; }
    public Command SwitchAccount { get; }
    public Command ToggleProfile { get; }
    public Command CloseEditor { get; }
    public Command AddLibraryFolder { get; }
    public Command DismissToast { get; }
    public Func<Task<string?>>? FolderPicker { get; set; }
    public Action? LanguageChanged { get; set; }
    public Func<string, Task>? CopyToClipboard { get; set; }
    public Action? RequestShutdown { get; set; }
    public Page Page
    {
        get => page;
        private set
        {
            // The page-derived flags and the title are raised only when the page really changed.
            if (!Set(ref page, value)) return;
            Raise(nameof(IsLibrary)); Raise(nameof(IsGame)); Raise(nameof(IsLibraryTab)); Raise(nameof(IsTools)); Raise(nameof(IsDownloads));
            Raise(nameof(IsSettings)); Raise(nameof(PageTitle)); Raise(nameof(CurrentPage));
        }
    }

    public bool IsLibrary => Page == Page.Library;
    public bool IsGame => Page == Page.Game;
    public bool IsTools => Page == Page.Tools;
    public bool IsDownloads => Page == Page.Downloads;
    public bool IsSettings => Page == Page.Settings;
    public bool IsLibraryTab => IsLibrary || IsGame;
    /// <summary>
    /// Settings and Library pages are built fresh on every read, while the game page, tools and
    /// downloads are long-lived view models. A Tools page without a tools view model falls through
    /// to the library.
    /// </summary>
    public object CurrentPage => Page == Page.Game && SelectedGame is not null ? SelectedGame :
        Page == Page.Tools && Tools is not null ? Tools :
        Page == Page.Downloads ? Downloads : Page == Page.Settings ? new SettingsPage(this) : new LibraryPage(this);
    /// <summary>
    /// The game page takes the game's own name as its title; every other page uses its localized
    /// navigation label.
    /// </summary>
    public string PageTitle => Page == Page.Game ? SelectedGame?.Name ?? "" :
        Page == Page.Tools ? Localizer.Current["nav.tools"] : Page == Page.Downloads ? Localizer.Current["nav.downloads"] : Page == Page.Settings ? Localizer.Current["nav.settings"] : Localizer.Current["nav.library"];

    /// <summary>The game whose page is open; null outside a game page.</summary>
    public GameViewModel? SelectedGame
    {
        get => selected;
        private set
        {
            Set(ref selected, value);
            foreach (var game in Games) game.RaiseSelection();   // the highlighted card follows the open page
        }
    }

    public GameViewModel? EditingGame
    {
        get => editing;
        private set { Set(ref editing, value); Raise(nameof(IsEditing)); }
    }
    public bool IsEditing => EditingGame is not null;

    public LoadState Library
    {
        get => library;
        private set { Set(ref library, value); Raise(nameof(IsLoading)); Raise(nameof(IsLibraryEmpty)); Raise(nameof(IsLibraryError)); Raise(nameof(IsLibraryReady)); }
    }
    public bool IsLoading => Library == LoadState.Loading;
    public bool IsLibraryEmpty => Library == LoadState.Empty;
    public bool IsLibraryError => Library == LoadState.Error;
    public bool IsLibraryReady => Library == LoadState.Ready;
    private string libraryError = "";
    public string LibraryError
    {
        get => libraryError;
        private set => Set(ref libraryError, value);
    }

    public ObservableCollection<GameViewModel> Games { get; } = [];

    public ObservableCollection<LibraryFolderViewModel> LibraryFolders { get; } = [];

    public ObservableCollection<GameViewModel> VisibleGames { get; } = [];
    public ObservableCollection<GameViewModel> RecentGames { get; } = [];
    public ObservableCollection<NotificationItem> Notifications { get; } = [];

    public IReadOnlyList<Choice<string>> Languages { get; private set; } = Array.Empty<Choice<string>>();
    public IReadOnlyList<Choice<string>> Themes { get; private set; } = Array.Empty<Choice<string>>();
    public IReadOnlyList<Choice<int>> BandwidthChoices { get; private set; } = Array.Empty<Choice<int>>();
    public IReadOnlyList<FilterChip> FilterChips { get; private set; } = Array.Empty<FilterChip>();
    public IReadOnlyList<Choice<LibrarySort>> Sorts { get; private set; } = Array.Empty<Choice<LibrarySort>>();
    public IReadOnlyList<Choice<string>> StatusChoices { get; } =
        StatusValues.Select(v => new Choice<string>(Localizer.Current["status.choice." + v], v)).ToList();
    public IReadOnlyList<Choice<string>> Channels { get; } =
        [new Choice<string>(Localizer.Current["update.channel.stable"], "stable"), new Choice<string>(Localizer.Current["update.channel.beta"], "beta")];

    /// <summary>
    /// Chooses the singular key only for exactly one game, so 0 and 3 both use "library.count".
    /// </summary>
    public string GameCountText => Localizer.Current.Format(Games.Count == 1 ? "library.countOne" : "library.count", Games.Count);

    public bool IsOffline
    {
        get => offline;
        // Offline state changes the status bar text, so RaiseStatus refreshes it together with the
        // busy and update counts.
        private set { Set(ref offline, value); RaiseStatus(); }
    }

    public string ToastText
    {
        get => toast;
        // HasToast is derived from the text, so an empty text hides the toast.
        private set { Set(ref toast, value); Raise(nameof(HasToast)); }
    }
    private string toast = "";
    public bool HasToast => ToastText.Length > 0;

    /// <summary>True while the account screen covers the page.</summary>
    public bool ShowSignIn
    {
        get => showSignIn;
        set
        {
            // Opening the account screen closes the news pop-up. The crash question and the bug
            // report overlay are hidden while it shows and come back when it closes, and startup
            // news waits for it to close.
            if (!Set(ref showSignIn, value)) return;
            if (value) NewsOpen = false;
            RaiseCrashQuestion();
            Raise(nameof(IsReportingBug));
            if (!value) TryShowStartupNews();
        }
    }
    public bool ProfileOpen
    {
        get => profileOpen;
        set => Set(ref profileOpen, value);
    }
    public bool AuthEnabled => hub.Config.Auth.Enabled;
    public bool AuthComingSoon => !AuthEnabled;
    public string SignInError
    {
        get => signInError;
        private set => Set(ref signInError, value);
    }
    public Identity? Identity
    {
        get => identity;
        private set
        {
            // The change is worked out before Set so that social services are configured only when
            // the identity really changed; the dependent labels are raised on every assignment.
            var changed = !Equals(identity, value);
            Set(ref identity, value);
            Raise(nameof(DisplayName), nameof(Initials), nameof(IsGuest), nameof(AccountLabel), nameof(IsSignedIn), nameof(CanLinkAccounts));
            if (changed) _ = ConfigureSocialAsync();
        }
    }
    public string DisplayName => Identity?.DisplayName is { Length: > 0 } name && !Identity.IsGuest ? name : Localizer.Current["account.guest"];
    public string Initials => DisplayName.Length > 0 ? DisplayName[..1].ToUpperInvariant() : "?";
    public bool IsGuest => Identity?.IsGuest ?? true;
    public bool IsSignedIn => Identity is { IsGuest: false };
    public string AccountLabel => IsGuest ? Localizer.Current["account.guestMode"] : Localizer.Current["account.signedIn"];

    public Choice<string> Language
    {
        // Falls back to the first language when the current one is not among the supported
        // choices.
        get => Languages.FirstOrDefault(l => l.Value == Localizer.Current.Language) ?? Languages[0];
        set
        {
            // Picking the language already in use does nothing. Otherwise the choice is saved, the
            // localizer switches, and the choice lists are rebuilt so their labels appear in the
            // new language.
            if (value is null || value.Value == Localizer.Current.Language) return;
            hub.Settings.Language = value.Value;
            hub.SaveSettings();
            Localizer.Use(value.Value);
            ReloadLocaleChoices();
            // The library rows word their figures in the new language.
            RefreshLibraries();
            // The view layer reacts to LanguageChanged by rebuilding localized text.
            LanguageChanged?.Invoke();
        }
    }
    public Choice<string> Theme
    {
        get => Themes.FirstOrDefault(t => t.Value == ThemeManager.Variant) ?? Themes[0];
        set
        {
            // The theme is switched through ThemeManager and then announced through
            // LanguageChanged, the same hook the language uses, so views rebuild their resources.
            if (value is null || value.Value == ThemeManager.Variant) return;
            hub.Settings.Theme = value.Value;
            hub.SaveSettings();
            ThemeManager.Use(value.Value);
            LanguageChanged?.Invoke();
        }
    }
    public void ReloadLocaleChoices()
    {
        // Only locales known to LocalePolicy that the localizer also supports are offered, each
        // labelled in its own language.
        Languages = LocalePolicy.All.Where(item => Localizer.Supported.Contains(item.Code))
            .Select(item => new Choice<string>(item.NativeName, item.Code)).ToList();
        Themes = new[] { "dark", "light", "system" }.Select(t => new Choice<string>(Localizer.Current["theme." + t], t)).ToList();
        // Values are KiB per second, 0 meaning unlimited; the label converts to bytes first, so
        // 1024 is passed to Formatting.Bytes as 1,048,576 bytes.
        BandwidthChoices = new[] { 0, 1024, 5120, 10240, 25600, 51200 }
            .Select(k => new Choice<int>(k == 0 ? Localizer.Current["settings.unlimited"] : Formatting.Bytes(k * 1024d) + "/s", k)).ToList();
        // The console mode choices are cached with localized labels, so clearing the cache makes
        // the next read build them in the new language.
        consoleModes = null;
    }
    public Choice<int> Bandwidth
    {
        // A saved limit that is not one of the offered steps shows as the first choice, which is
        // unlimited.
        get => BandwidthChoices.FirstOrDefault(c => c.Value == hub.Settings.BandwidthLimitKiB) ?? BandwidthChoices[0];
        set
        {
            if (value is null) return;
            hub.Settings.BandwidthLimitKiB = value.Value;
            hub.SaveSettings();
        }
    }
    public string LibraryFolder => hub.LibraryFolder;
    public string DataFolder => hub.DataRoot;
    public string? HubUpdate
    {
        get => hubUpdate;
        private set { Set(ref hubUpdate, value); Raise(nameof(HasHubUpdate)); }
    }
    /// <summary>
    /// Reads the update state and not the version string: a version is known while it downloads,
    /// but only a staged update counts as available.
    /// </summary>
    public bool HasHubUpdate => UpdateState == HubUpdateState.Ready;
    /// <summary>
    /// Counts games waiting for an update plus the tools section's update count, which is zero when
    /// tools are off.
    /// </summary>
    public int AvailableUpdates => Games.Count(g => g.State == GameState.UpdateAvailable) + (Tools?.UpdateCount ?? 0);
    public string StatusText => IsOffline ? Localizer.Current["status.offline"] : Downloads.Summary;
    public bool StatusBusy => Downloads.Active is not null || Downloads.ActiveTool is not null;
    public void RaiseStatus() => Raise(nameof(StatusText), nameof(StatusBusy), nameof(AvailableUpdates));

    public async Task InitializeAsync()
    {
        // No saved account opens the account screen. A saved "garvetra" account is used only if
        // Restore succeeds; every other case signs in as guest.
        switch (hub.Settings.Account)
        {
            // The first start without a saved account stops at the account screen, and the catalog
            // still loads behind it.
            case null:
                ShowSignIn = true;
                break;
            case "garvetra" when hub.Garvetra.Restore():
                Identity = hub.Garvetra.CurrentIdentity;
                // The restored session is refreshed in the background; if that fails,
                // RefreshSessionAsync falls back to a guest identity.
                _ = RefreshSessionAsync();
                break;
            default:
                Identity = await hub.Guest.SignInAsync(default);
                break;
        }
        await LoadCatalogAsync();
        // Both the first update check and the timer start only after the catalog is on screen.
        _ = CheckHubUpdateAsync();
        StartUpdateSchedule();
    }
    private async Task RefreshSessionAsync()
    {
        if (!await hub.Garvetra.RefreshAsync(life.Token))
            Identity = await hub.Guest.SignInAsync(default);
    }
    private async Task LoadCatalogAsync()
    {
        // With a cached catalog the library paints from disk first, and the network refresh runs
        // next to it. Without one the library stays in the loading state until the refresh
        // completes or fails.
        var cached = hub.ReadCachedCatalog();
        if (cached is not null)
        {
            // ApplyCatalogAsync fills Games before its first await, so the cached cards already
            // exist when the refresh starts. The refresh is handed the cached load task so it can
            // wait for the disk content before replacing it.
            var applied = ApplyCatalogAsync(cached);
            // ContentRefresh lets other code wait for the startup refresh to finish.
            ContentRefresh = RefreshStartupContentAsync(applied);
            await applied;
            BuildNewsHighlights();
            TryShowStartupNews();
        }
        else
        {
            Library = LoadState.Loading;
            ContentRefresh = RefreshStartupContentAsync(Task.CompletedTask);
            await ContentRefresh;
        }
    }
    public void Navigate(Page target)
    {
        ProfileOpen = false;
        // Tools falls back to the library when the tools section is off, and every page other than
        // a game's clears the selected game.
        if (target == Page.Tools && Tools is null) target = Page.Library;
        if (target != Page.Game) SelectedGame = null;
        Page = target;
        Raise(nameof(CurrentPage));
        // The settings page shows library folders and Steam entries, so both are read again each
        // time it opens.
        if (target == Page.Settings)
        {
            RefreshLibraries();
            RefreshSteam();
        }
        if (target == Page.Tools && Tools is not null) Tools.RefreshOnVisitAsync();
    }
    public void OpenGame(GameViewModel game)
    {
        // Unlike Navigate, this leaves profile and the other overlays as they are, and raises
        // CurrentPage and PageTitle itself because the page may already be Game with another game
        // selected.
        SelectedGame = game;
        Page = Page.Game;
        Raise(nameof(CurrentPage), nameof(PageTitle));
    }
    public void EditGame(GameViewModel game) => EditingGame = game;
    public void Toast(string text)
    {
        ToastRaised?.Invoke(text);
        ToastText = text;
        // Clears the toast after six seconds only if it still shows the same text. A toast "A"
        // followed three seconds later by "B" keeps "B" on screen until B's own timer runs.
        DispatcherTimer.RunOnce(() => { if (ToastText == text) ToastText = ""; }, TimeSpan.FromSeconds(6));
    }
    /// <summary>
    /// Without a picker attached, the result is null, the same as a cancelled pick.
    /// </summary>
    public Task<string?> PickFolderAsync() => FolderPicker?.Invoke() ?? Task.FromResult<string?>(null);

    private async Task ContinueAsGuestAsync()
    {
        Identity = await hub.Guest.SignInAsync(default);
        // The saved "guest" value makes the next start sign in as guest instead of opening the
        // account screen.
        hub.Settings.Account = "guest";
        hub.SaveSettings();
        // Beta access is recomputed for the guest identity before branches and states are
        // refreshed from it. A failure is logged, as in SignInAsync, and does not undo the choice.
        try { await hub.RefreshBetaAccessAsync(life.Token); }
        catch (Exception ex) when (ex is not OperationCanceledException) { hub.Log.Warn("beta branches: " + ex.Message); }
        // Branches and states depend on the identity, so each game is refreshed for the guest.
        foreach (var game in Games)
        {
            game.RefreshBranches();
            game.RefreshState();
        }
        ShowSignIn = false;
    }
    private async Task SignInAsync(bool createAccount, string? provider = null)
    {
        // signingIn turns off both sign-in commands and every provider button through their
        // predicates, so the buttons must be refreshed by hand here and again in finally.
        signingIn = true;
        Raise(nameof(IsSigningIn));
        SignInWithGarvetra.Refresh();
        CreateAccount.Refresh();
        foreach (var button in SignInProviders) button.Command.Refresh();
        // Linked to the life token so shutdown also cancels a sign-in in progress.
        signInCancel = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
        SignInError = "";
        try
        {
            Identity = await hub.Garvetra.SignInAsync(createAccount, signInCancel.Token, provider);
            try { await hub.RefreshBetaAccessAsync(signInCancel.Token); }
            catch (Exception ex) when (ex is not OperationCanceledException) { hub.Log.Warn("beta branches: " + ex.Message); }
            // Each game is refreshed and checked one after another with the same token, so a
            // cancel stops the remaining checks.
            foreach (var game in Games)
            {
                game.RefreshBranches();
                await game.CheckForUpdateAsync(signInCancel.Token);
            }
            // The account is saved and the account screen closes only after every step above
            // completed without throwing.
            hub.Settings.Account = "garvetra";
            hub.SaveSettings();
            ShowSignIn = false;
        }
        catch (OperationCanceledException) { SignInError = ""; }
        catch (Exception ex)
        {
            hub.Log.Warn("sign-in: " + ex.Message);
            SignInError = Formatting.Problem(ex);
        }
        finally
        {
            signingIn = false;
            signInCancel?.Dispose();
            signInCancel = null;
            Raise(nameof(IsSigningIn));
            SignInWithGarvetra.Refresh();
            CreateAccount.Refresh();
            foreach (var button in SignInProviders) button.Command.Refresh();
        }
    }
    private async Task SignOutAsync()
    {
        ProfileOpen = false;
        // Only a real account is signed out on the server; a guest just leaves the guest identity.
        if (IsSignedIn) await hub.Garvetra.SignOutAsync(life.Token);
        try { await hub.RefreshBetaAccessAsync(life.Token); }
        catch (Exception ex) when (ex is not OperationCanceledException) { hub.Log.Warn("beta branches: " + ex.Message); }
        foreach (var game in Games)
        {
            game.RefreshBranches();
            game.RefreshState();
        }
        // Clearing the saved account means the next start opens the account screen again.
        hub.Settings.Account = null;
        hub.SaveSettings();
        Identity = null;
        ShowSignIn = true;
    }

    internal void RefreshLibraries()
    {
        // Folder rows are rebuilt from hub.Libraries each time and load their figures in the
        // background. Each game raises its library fields, since its folder may have changed.
        LibraryFolders.Clear();
        foreach (var folder in hub.Libraries) LibraryFolders.Add(new LibraryFolderViewModel(this, hub, folder));
        Raise(nameof(LibraryFolder));
        foreach (var folder in LibraryFolders) folder.RefreshAsync();
        foreach (var game in Games) game.RaiseLibrary();
    }
    private async Task AddLibraryFolderAsync() => await PickLibraryAsync();
    internal async Task<string?> PickLibraryAsync()
    {
        // A cancelled pick adds nothing and returns null.
        var folder = await PickFolderAsync();
        if (folder is null) return null;
        hub.AddLibrary(folder);
        RefreshLibraries();
        // Returns the normalized full path of the folder that was added.
        return Path.GetFullPath(folder);
    }
    public void SetDefaultLibrary(string folder)
    {
        hub.SetDefaultLibrary(folder);
        RefreshLibraries();
    }
    /// <summary>The library being moved, with the index of the game in flight and the game count.</summary>
    internal (string From, int Index, int Count)? LibraryMove { get; private set; }
    public async Task MoveLibraryAsync(string from)
    {
        // Only one library move runs at a time; a second request while LibraryMove is set is
        // ignored.
        if (LibraryMove is not null) return;
        // The games to move are those installed with this folder as their library; if any is busy,
        // running or already moving, nothing moves.
        var games = Games.Where(g => hub.HasAnyInstall(g.Id) && hub.LibraryOf(g.Id) is { } folder && HubServices.SamePath(folder, from)).ToList();
        if (games.Any(g => g.IsBusy || g.State == GameState.Running || g.IsMoving))
        {
            Toast(Localizer.Current["library.moveBusy"]);
            return;
        }
        var picked = await PickFolderAsync();
        if (picked is null) return;
        var to = Path.GetFullPath(picked);
        var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(from));
        // Paths are compared case-sensitively on Linux only. The separator is appended before the
        // prefix test, so with source "/games", "/games/new" is refused while "/games2" is
        // allowed.
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        if (HubServices.SamePath(to, source) || to.StartsWith(source + Path.DirectorySeparatorChar, comparison))
        {
            Toast(Localizer.Current["library.moveInside"]);
            return;
        }
        var wasDefault = HubServices.SamePath(hub.LibraryFolder, from);
        hub.Log.Info($"moving library {from} to {to} ({games.Count} games)");
        // The destination is registered as a library before the first game moves, so games can
        // land there.
        hub.AddLibrary(to);
        try
        {
            // Games move one at a time, and LibraryMove publishes the index and count so folder
            // rows can show progress.
            for (var i = 0; i < games.Count; i++)
            {
                LibraryMove = (from, i, games.Count);
                RefreshLibraries();
                await games[i].MoveToLibraryAsync(to);
                // A game that did not end up in the destination stops the whole move. The old
                // library stays registered, and the default is unchanged.
                if (hub.LibraryOf(games[i].Id) is not { } moved || !HubServices.SamePath(moved, to))
                {
                    hub.Log.Warn("library move stopped at " + games[i].Id);
                    Toast(Localizer.Current.Format("library.moveStopped", games[i].Name));
                    return;
                }
            }
            // The destination becomes the default only if the moved library was the default, and
            // the old library is removed only after every game moved.
            if (wasDefault) hub.SetDefaultLibrary(to);
            hub.RemoveLibrary(from, Games.Select(g => g.Id));
            Toast(Localizer.Current.Format("library.moved", to));
        }
        finally
        {
            LibraryMove = null;
            RefreshLibraries();
        }
    }
    public void RemoveLibrary(string folder)
    {
        // The hub may refuse the removal; the list of known game ids goes with the request. Folder
        // rows are rebuilt either way.
        if (!hub.RemoveLibrary(folder, Games.Select(g => g.Id))) Toast(Localizer.Current["library.removeRefused"]);
        RefreshLibraries();
    }
    public void Shutdown()
    {
        // The cache handlers are detached before the life token is cancelled. Downloads are paused
        // from a copy of the list, because pausing may change it.
        StopUpdateSchedule();
        Tools?.Shutdown();
        hub.Cache.Updated -= OnCachedContentUpdated;
        hub.Cache.Unreachable -= OnCachedContentUnreachable;
        life.Cancel();
        foreach (var game in Downloads.Items.ToList()) game.Pause();
    }

    /// <summary>A report covers the page until it is sent or dismissed.</summary>
    public bool IsReportingBug => BugDraft is not null && !ShowSignIn;
    /// <summary>The open report: null when there is nothing to send.</summary>
    public BugReportDraft? BugDraft
    {
        get => bugDraft;
        private set
        {
            if (Set(ref bugDraft, value))
            {
                if (value is not null) NewsOpen = false;
                Raise(nameof(IsReportingBug));
            }
        }
    }
    private BugReportDraft? bugDraft;

    /// <summary>Captures keep queueing behind an open report.</summary>
    internal bool HasPendingBugCaptures
    {
        get { lock (bugCaptureGate) return bugCaptures.Count > 0; }
    }
    public Func<Task<byte[]?>>? ScreenshotPicker { get; set; }
    /// <summary>A screenshot sent while a game runs; opens a report unless one is already open.</summary>
    public void OnBugScreenshot(string gameId, byte[] png)
    {
        // When five captures are already waiting, the oldest is dropped to make room.
        lock (bugCaptureGate) { if (bugCaptures.Count >= 5) bugCaptures.Dequeue(); bugCaptures.Enqueue((gameId, png)); }
        // The report itself is opened on the UI thread. With a report already open the capture
        // just waits in the queue and a toast says so.
        Dispatcher.UIThread.Post(() =>
        {
            if (BugDraft is not null) { Toast(Localizer.Current["bug.queued"]); return; }
            ShowNextBugCapture();
        });
    }
    /// <summary>Opens a blank report for the game.</summary>
    public void OpenBugReport(GameViewModel game)
    {
        // Nothing happens when bug reports are not configured, and a second blank report is
        // refused while one is open.
        if (hub.Config.BugReports is null) return;
        if (BugDraft is not null)
        {
            Toast(Localizer.Current["bug.finishCurrent"]);
            return;
        }
        BugDraft = new BugReportDraft(this, game, [], false);
    }
    public void CloseBugReport()
    {
        if (BugDraft?.Sending == true) return;       // a send in flight still completes its own closing
        // The draft is cleared before it is disposed, so bindings never see a disposed draft.
        var draft = BugDraft; BugDraft = null; draft?.Dispose();
        ShowNextBugCapture();                        // another capture may be waiting for its turn
        TryCloseAfterBugReports();
    }
    internal void CompleteBugReport(BugReportDraft draft)
    {
        // Only the draft still on screen is completed; a draft that was already replaced or closed
        // is ignored.
        if (!ReferenceEquals(BugDraft, draft)) return;
        BugDraft = null; draft.Dispose(); ShowNextBugCapture();
        TryCloseAfterBugReports();
    }
    /// <summary>Opens the oldest queued capture as a report, unless one is open or reports are not configured.</summary>
    private void ShowNextBugCapture()
    {
        if (BugDraft is not null || hub.Config.BugReports is null) return;
        (string GameId, byte[] Png) next;
        // The dequeue happens under the lock because OnBugScreenshot can enqueue at the same time.
        lock (bugCaptureGate) { if (!bugCaptures.TryDequeue(out next)) return; }
        // The game may no longer be in the library, in which case the draft gets a null game.
        BugDraft = new BugReportDraft(this, Games.FirstOrDefault(g => g.Id == next.GameId), next.Png, hasScreenshot: true);
    }
    /// <summary>Closes a launcher started from a game entry once the reports its game left behind are done.</summary>
    private void TryCloseAfterBugReports()
    {
        // Shuts down only after the flag was set by a game exit and no report is open or queued.
        if (!closeAfterBugReports || BugDraft is not null || HasPendingBugCaptures) return;
        closeAfterBugReports = false;
        hub.Log.Info("bug report drafts finished; closing the launcher started by a game entry");
        RequestShutdown?.Invoke();
    }
    /// <summary>The game started through a Steam library entry; its exit closes the launcher.</summary>
    private string? playSession;
    internal void SteamLibraryChanged()
    {
        // Installed games changed, so the Steam entries are rewritten when game shortcuts are on.
        if (hub.Settings.SteamGameShortcuts && SteamAvailable) _ = SyncSteamAsync();
    }
    public void OnGameExited(GameViewModel game)
    {
        // Only the game named by a play request with closeAfter ends the launcher.
        if (playSession != game.Id) return;              // the player opened the library themselves
        playSession = null;
        if (BugDraft is not null || HasPendingBugCaptures)
        {
            closeAfterBugReports = true;                 // the last draft's send or dismissal closes the window
            hub.Log.Info(game.Id + " ended; waiting for the player's bug report draft");
            return;
        }
        hub.Log.Info(game.Id + " ended; closing the launcher (started by a Steam library entry)");
        RequestShutdown?.Invoke();
    }
    private async Task ApplyCatalogAsync(Catalog catalog)
    {
        // A game is kept when it names no platforms, names this platform, maps to a platform other
        // than this one through PlatformFor, or is already installed.
        var definitions = catalog.Games.Where(g => g.Platforms.Count == 0 || g.Platforms.Contains(hub.Platform) ||
            hub.PlatformFor(g) != hub.Platform || hub.HasAnyInstall(g.Id)).ToList();
        // Games dropped from the catalog leave the library unless they are busy, running or
        // operating, in which case they stay until a later apply.
        foreach (var removed in Games.Where(g => !definitions.Any(d => d.Id == g.Id) && !g.IsBusy && !g.IsRunning && !g.IsOperating).ToList())
        {
            Games.Remove(removed);                       // dropped from the catalog: leaves the library view
            if (SelectedGame == removed) Navigate(Page.Library);
        }
        // Only new games and games whose definition changed reload their content below.
        var changed = new List<GameViewModel>();
        var index = 0;
        foreach (var definition in definitions)
        {
            var view = Games.FirstOrDefault(g => g.Id == definition.Id);
            if (view is null)
            {
                view = new GameViewModel(this, hub, definition, Localizer.Current.Language);
                Games.Add(view);
                changed.Add(view);
            }
            else if (view.UpdateDefinition(definition)) changed.Add(view);
            // CatalogIndex records the catalog order, which ApplyGameOrder uses after favourites
            // and the saved order.
            view.CatalogIndex = index++;
        }
        ApplyGameOrder();
        Raise(nameof(GameCountText));
        Raise(nameof(Featured));
        Raise(nameof(HasFeatured));
        // The library is marked empty or ready before content loads, so cards appear while their
        // art is still loading.
        Library = Games.Count == 0 ? LoadState.Empty : LoadState.Ready;
        RebuildLibrary();
        await Task.WhenAll(changed.Select(g => g.LoadContentAsync(life.Token)));
        // Tools are loaded only when the catalog lists some and the tools section shows catalog
        // data rather than preview data.
        if (catalog.Tools.Count > 0 && Tools is { IsPreview: false }) Tools.EnsureLoadedAsync();
    }

    /// <summary>Refreshes a catalog already shown from the cache: new games appear, removed ones leave, the rest update in place.
    /// A network failure marks the launcher offline instead of taking a cached library down with it.</summary>
    private async Task RefreshStartupContentAsync(Task cachedContent)
    {
        try
        {
            // A successful fetch clears the offline flag and any earlier error before the fresh
            // catalog is applied.
            var catalog = await hub.RefreshCatalogAsync(life.Token);
            IsOffline = false;
            LibraryError = "";
            await ApplyCatalogAsync(catalog);
            await cachedContent;                         // card content first paints from disk, so the refresh below is allowed to replace it
            BuildNewsHighlights();
            TryShowStartupNews();
            // Beta access is refreshed first because branches and the update checks depend on it.
            try { await hub.RefreshBetaAccessAsync(life.Token); }
            catch (Exception ex) when (ex is not OperationCanceledException) { hub.Log.Warn("beta branches: " + ex.Message); }
            foreach (var game in Games) game.RefreshBranches();
            await Task.WhenAll(Games.Select(g => g.CheckForUpdateAsync(life.Token)));
            RebuildLibrary();
            await Friends.RefreshAsync();
            RebuildNotifications();
        }
        catch (OperationCanceledException) when (life.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            hub.Log.Error("catalog refresh", ex);
            LibraryError = Formatting.Problem(ex);
            IsOffline = ex is HttpRequestException or OperationCanceledException;   // a cached catalog stays usable on screen
            // The error screen appears only when there is nothing cached to show.
            if (Games.Count == 0) Library = LoadState.Error;
        }
    }

    /// <summary>The content cache could not reach the server: the launcher shows itself offline.</summary>
    private void OnCachedContentUnreachable(string url) => Dispatcher.UIThread.Post(() =>
    {
        // A notice that arrives after shutdown is ignored.
        if (!life.IsCancellationRequested) IsOffline = true;
    });

    /// <summary>Cached content changed on the server: the game cards and the news refresh.</summary>
    private void OnCachedContentUpdated(string url) => Dispatcher.UIThread.Post(async () =>
    {
        if (life.IsCancellationRequested) return;
        try
        {
            // Each game decides whether the changed url is its own content; news is rebuilt after
            // all of them finish.
            await Task.WhenAll(Games.Select(g => g.RefreshContentAsync(url, life.Token)));
            BuildNewsHighlights();
        }
        catch (OperationCanceledException) when (life.IsCancellationRequested) { }
        catch (Exception ex) { hub.Log.Warn("content refresh: " + ex.Message); }
    });

    /// <summary>The console shell; desktop keeps its own navigation.</summary>
    public bool IsConsoleMode => hub.ConsoleMode;
    public bool IsDesktopMode => !hub.ConsoleMode;
    private bool hasGamepad;
    /// <summary>A controller is attached right now.</summary>
    public bool HasGamepad
    {
        get => hasGamepad;
        set
        {
            // The pad hints and status info swap only when a gamepad appears or goes away.
            if (!Set(ref hasGamepad, value)) return;
            Raise(nameof(ShowPadHints));
            Raise(nameof(ShowStatusInfo));
        }
    }
    /// <summary>Controller prompts: in console mode, or once a pad is seen on the desktop.</summary>
    public bool ShowPadHints => IsConsoleMode || HasGamepad;
    public bool ShowStatusInfo => !ShowPadHints;

    private IReadOnlyList<Choice<string>>? consoleModes;
    public IReadOnlyList<Choice<string>> ConsoleModeChoices => consoleModes ??= [
        ..new[] { "auto", "on", "off" }.Select(m => new Choice<string>(Localizer.Current["console." + m], m))];
    /// <summary>Saved and applied at once whenever this choice changes.</summary>
    public Choice<string> ConsoleModeChoice
    {
        get => ConsoleModeChoices.FirstOrDefault(c => c.Value == hub.Settings.ConsoleMode) ?? ConsoleModeChoices[0];
        set
        {
            // The saved value may be "auto", so ConsoleModes.Resolve turns it into on or off,
            // given the Steam session.
            if (value is null || value.Value == hub.Settings.ConsoleMode) return;
            hub.Settings.ConsoleMode = value.Value;
            hub.SaveSettings();
            SetConsoleMode(ConsoleModes.Resolve(value.Value, steam: hub.SteamSession));
        }
    }
    /// <summary>Applied live; a no-op when nothing would change.</summary>
    public void SetConsoleMode(bool on)
    {
        // The live switch is announced through ConsoleModeChanged so the window can swap shells.
        if (hub.ConsoleMode == on) return;
        hub.ConsoleMode = on;
        hub.Log.Info("console mode " + (on ? "on" : "off"));
        Raise(nameof(IsConsoleMode));
        Raise(nameof(IsDesktopMode));
        Raise(nameof(ShowPadHints));
        Raise(nameof(ShowStatusInfo));
        ConsoleModeChanged?.Invoke();
    }

    /// <summary>
    /// The order of the shoulder-button tabs; Tools is part of it only when the tools section is
    /// on.
    /// </summary>
    private Page[] Tabs => ToolsEnabled
        ? [Page.Library, Page.Tools, Page.Downloads, Page.Settings]
        : [Page.Library, Page.Downloads, Page.Settings];
    /// <summary>Shoulder buttons: the main views in order, wrapping.</summary>
    public void NavigateTab(int delta)
    {
        // Tabs do not change while the account screen or the game editor is open.
        if (ShowSignIn || IsEditing) return;
        var tabs = Tabs;
        // A game page counts as the library tab. With tools on there are 4 tabs: from Library at
        // index 0 with delta -1 the index is (0 - 1 + 4) % 4 = 3, which is Settings.
        var current = Array.IndexOf(tabs, Page == Page.Game ? Page.Library : Page);
        Navigate(tabs[(current + delta + tabs.Length) % tabs.Length]);
    }
    /// <summary>Opens the open game's options; nothing outside a game.</summary>
    public void OpenOptions()
    {
        if (Page == Page.Game && SelectedGame is not null && !IsEditing) EditGame(SelectedGame);
    }
    /// <summary>Backs out of the innermost open layer; false when there is nothing to back out of.</summary>
    public bool Back()
    {
        // Layers close innermost first: the news pop-up, profile, notifications, editor, friends,
        // then the page itself.
        if (NewsOpen) { NewsOpen = false; return true; }
        if (ProfileOpen) { ProfileOpen = false; return true; }
        if (NotificationsOpen) { NotificationsOpen = false; return true; }
        if (IsEditing) { EditingGame = null; return true; }
        if (FriendsOpen) { FriendsOpen = false; return true; }
        // The account screen is not backed out of; Back reports false so the caller can handle it.
        if (ShowSignIn) return false;
        if (Page != Page.Library) { Navigate(Page.Library); return true; }
        return false;
    }

    /// <summary>Another launcher process asked this one to start a game. The game's page opens and its primary action runs;
    /// a game with an update waiting is started once the update is done. A relayed request reports its progress to the relay.</summary>
    public async Task RunPlayRequestAsync(string gameId, bool closeAfter, PlayRequest? relay = null)
    {
        var replyId = relay?.ReplyId;
        // A relayed request tells the waiting process first that it is queued.
        if (replyId is not null) PlayRelay.Report(hub.DataRoot, replyId, PlayStatus.Waiting);
        // Polls every 200 ms, for up to 60 seconds, while the library is still loading or the game
        // is still checking its state, so the state tested below is settled.
        var deadline = DateTime.UtcNow + PlayRequestWait;
        while (DateTime.UtcNow < deadline && (IsLoading || Games.FirstOrDefault(g => g.Id == gameId) is { State: GameState.Checking }))
            await Task.Delay(PlayRequestPoll);

        var game = Games.FirstOrDefault(g => g.Id == gameId);
        if (game is null)
        {
            hub.Log.Warn("play request: unknown game " + gameId);
            Toast(Localizer.Current["invite.unknownGame"]);
            if (replyId is not null) PlayRelay.Report(hub.DataRoot, replyId, PlayStatus.Failed);
            return;
        }
        // A play request closes the account screen and shows the game's page before acting.
        ShowSignIn = false;
        OpenGame(game);
        // closeAfter makes the launcher exit when this game exits, through OnGameExited.
        if (closeAfter) playSession = game.Id;
        if (relay is not null) relays[game.Id] = relay;     // the game's own launch result reaches the waiting process
        hub.Log.Info($"play request: {gameId} is {game.State}{(relay is not null ? " (relayed)" : "")}");

        switch (game.State)
        {
            case GameState.Running:                  // already going: shown, not relaunched
                if (replyId is not null && game.RunningProcessId is { } running)
                    PlayRelay.Report(hub.DataRoot, replyId, PlayStatus.Running, running);
                break;
            case GameState.Ready:
            // An installed game still checking, or one whose launch failed, is started anyway.
            case GameState.Checking when game.IsInstalled:
            case GameState.Error when game.IsInstalled:           // launching failed, but the install still works
                await game.PlayAsync();
                break;
            case GameState.UpdateAvailable:          // the primary action is the update; play follows once it is done
                // The game is remembered so OnJobFinished starts it when the update finishes and
                // leaves it Ready.
                playAfterJob.Add(game.Id);
                game.Primary.Execute(null);
                Toast(Localizer.Current.Format("play.updatingFirst", game.Name));
                break;
            default:                                 // installing, or no longer launchable at all
                Toast(Localizer.Current.Format("invite.installFirst", game.Name));
                break;
        }
    }
    // Relayed play requests by game, taken when the game's launch resolves.
    private readonly Dictionary<string, PlayRequest> relays = [];
    /// <summary>
    /// Removes and returns the relay, so each relay is answered at most once.
    /// </summary>
    internal PlayRequest? TakeRelay(string gameId) => relays.Remove(gameId, out var request) ? request : null;
    private readonly HashSet<string> playAfterJob = [];

    /// <summary>Raised when a game from the library has started.</summary>
    public event Action<GameViewModel, int>? GameLaunched;
    internal void OnGameLaunched(GameViewModel game, int processId)
    {
        // The launch stamped the game's last-played time, which the recent games, the featured game
        // and the recently-played order read.
        game.RaiseKind();
        // Rebuilds the library views, the recent row and the featured game, since the launch
        // changed the last-played time.
        RebuildLibrary();
        Raise(nameof(Featured));
        GameLaunched?.Invoke(game, processId);
    }
    /// <summary>A finished job starts the play that was asked for before it.</summary>
    internal void OnJobFinished(GameViewModel game)
    {
        // The entry is removed whether or not the game can start, so a failed update does not
        // start it later.
        if (playAfterJob.Remove(game.Id) && game.State == GameState.Ready) _ = game.PlayAsync();
    }

    public bool HasProton => hub.ProtonTools.Count > 0;
    /// <summary>
    /// The first choice has an empty value, meaning automatic, and its label names the first
    /// detected tool. Caching keeps the list stable for bindings.
    /// </summary>
    public IReadOnlyList<Choice<string>> ProtonChoices => protonChoices ??= [
        new Choice<string>(Localizer.Current.Format("proton.auto", hub.ProtonTools.FirstOrDefault()?.Name ?? ""), ""),
        ..hub.ProtonTools.Select(t => new Choice<string>(t.Name, t.Name))];
    public Choice<string> ProtonChoice
    {
        // A null setting compares as "", so no saved tool selects the automatic choice.
        get => ProtonChoices.FirstOrDefault(c => c.Value == (hub.Settings.ProtonTool ?? "")) ?? ProtonChoices[0];
        set
        {
            if (value is null) return;
            // Choosing automatic stores null rather than an empty name.
            hub.Settings.ProtonTool = value.Value.Length > 0 ? value.Value : null;
            hub.SaveSettings();
            hub.Log.Info("proton: " + (hub.SelectedProton?.Name ?? "none"));
        }
    }

    public bool SteamAvailable => hub.Steam.Available;
    public bool SteamBusy
    {
        get => steamBusy;
        private set => Set(ref steamBusy, value);
    }
    public string SteamStatus
    {
        get => steamStatus;
        private set { Set(ref steamStatus, value); Raise(nameof(HasSteamStatus)); }
    }
    public bool HasSteamStatus => SteamStatus.Length > 0;
    public bool SteamHubShortcut
    {
        get => hub.Settings.SteamHubShortcut;
        set
        {
            // Toggling saves, raises, and rewrites the Steam entries in the background without a
            // toast.
            if (value == hub.Settings.SteamHubShortcut) return;
            hub.Settings.SteamHubShortcut = value;
            hub.SaveSettings();
            Raise(nameof(SteamHubShortcut));
            _ = SyncSteamAsync(false);
        }
    }
    public bool SteamGameShortcuts
    {
        get => hub.Settings.SteamGameShortcuts;
        set
        {
            if (value == hub.Settings.SteamGameShortcuts) return;
            hub.Settings.SteamGameShortcuts = value;
            hub.SaveSettings();
            Raise(nameof(SteamGameShortcuts));
            _ = SyncSteamAsync(false);
        }
    }
    public Command SyncSteam => new(() => SyncSteamAsync(true));
    /// <summary>
    /// The same selection SyncSteamAsync writes: "" for the launcher's own entry, then play options
    /// for each installed game that is not an addon. InitializeSteamAsync compares it with what
    /// Steam holds.
    /// </summary>
    private List<string> WantedSteamOptions()
    {
        var wanted = new List<string>();
        if (hub.Settings.SteamHubShortcut) wanted.Add("");
        if (hub.Settings.SteamGameShortcuts)
            wanted.AddRange(Games.Where(g => !g.IsAddon && hub.HasAnyInstall(g.Id)).Select(g => SteamIntegration.PlayOptions(g.Id)));
        return wanted;
    }
    public async Task InitializeSteamAsync()
    {
        if (!SteamAvailable) return;
        // On the first start on SteamOS the launcher's own entry is turned on and written once,
        // and the flag keeps this from repeating. On other starts entries are rewritten only when
        // Steam's copy is out of date.
        if (!hub.Settings.SteamSetupDone && hub.SteamSession.IsSteamOS)
        {
            hub.Settings.SteamSetupDone = true;
            hub.Settings.SteamHubShortcut = true;
            hub.SaveSettings();
            Raise(nameof(SteamHubShortcut));
            hub.Log.Info("steam: first start on SteamOS; adding the launcher to the Steam library");
            if (await SyncSteamAsync(false)) Toast(Localizer.Current["steam.autoAdded"]);
            return;
        }
        var wanted = WantedSteamOptions();
        // Steam's files are read on a worker thread.
        if (!await Task.Run(() => hub.Steam.IsCurrent(wanted)))
        {
            hub.Log.Info("steam: library entries out of date; rewriting them");
            await SyncSteamAsync(false);
        }
    }
    private async Task<bool> SyncSteamAsync(bool announce = false)
    {
        if (!SteamAvailable) return false;
        // The gate is taken before SteamBusy is set, so a waiting caller does not clear the flag
        // of the sync in progress.
        await steamGate.WaitAsync();
        SteamBusy = true;
        try
        {
            var wanted = new List<SteamEntry>();
            // The launcher's own entry has empty launch options and artwork drawn from the theme's
            // wordmark texts.
            if (hub.Settings.SteamHubShortcut)
                wanted.Add(new SteamEntry(hub.Config.Name, "", SteamArtwork.ForHub(ThemeText("Lk.Wordmark"), ThemeText("Lk.WordmarkAccent"), Localizer.Current["steam.artTagline"])));
            if (hub.Settings.SteamGameShortcuts)
            {
                foreach (var game in Games.Where(g => !g.IsAddon && hub.HasAnyInstall(g.Id)))
                {
                    var name = game.Name;
                    var options = SteamIntegration.PlayOptions(game.Id);
                    // Artwork is fetched one game at a time with the life token, so shutdown
                    // cancels it before Sync writes anything.
                    var art = await SteamArtwork.ForGameAsync(hub, game.Game, life.Token);
                    wanted.Add(new SteamEntry(name, options, art));
                }
            }
            var result = await Task.Run(() => hub.Steam.Sync(wanted));
            steamPresent = hub.Steam.Present();
            // When the entries changed while Steam is running, Steam must restart to show them;
            // the status says so and a toast appears even for a background sync.
            SteamStatus = result.Changed && result.SteamRunning ? Localizer.Current["steam.restart"] : Localizer.Current.Format("steam.done", result.Entries);
            if (announce || result.Changed && result.SteamRunning) Toast(SteamStatus);
            return true;
        }
        // Shutdown's cancel ends the sync before anything is written.
        catch (OperationCanceledException) { return false; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            hub.Log.Error("steam: sync", ex);
            SteamStatus = Localizer.Current.Format("steam.failed", Formatting.Problem(ex));
            Toast(SteamStatus);
            return false;
        }
        finally
        {
            SteamBusy = false;
            steamGate.Release();
        }
    }
    private static string ThemeText(string key) =>
        Application.Current?.TryGetResource(key, null, out var value) == true && value is string text ? text : "";
    internal void RefreshSteam()
    {
        if (!SteamAvailable) return;
        // The continuation runs only when the read finished without error, so t.Result does not
        // throw. The result is then applied on the UI thread.
        Task.Run(() => hub.Steam.Present()).ContinueWith(t => Dispatcher.UIThread.Post(() =>
        {
            steamPresent = t.Result;
            if (!HasSteamStatus && steamPresent.Count > 0) SteamStatus = Localizer.Current.Format("steam.done", steamPresent.Count);
            // Only a read that succeeded is shown; a failed one leaves the last known entries.
        }), CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    public bool CrashReportsAvailable => hub.Config.CrashReports is not null;
    /// <summary>
    /// Settings.CrashReports is null until the user answers, so the question is asked only while
    /// unanswered, reports are configured and the account screen is closed.
    /// </summary>
    public bool AskCrashReports => CrashReportsAvailable && hub.Settings.CrashReports is null && !ShowSignIn;
    public bool CrashReportsOn
    {
        get => hub.Settings.CrashReports ?? false;
        set => SetCrashReports(value);
    }
    public Command AcceptCrashReports => new(async () =>
    {
        SetCrashReports(true);
        await SendCrashReportsAsync();
    });
    public Command DeclineCrashReports => new(() => SetCrashReports(false));
    private void SetCrashReports(bool on)
    {
        // Setting the same value again does nothing. Turning reports off also drops the reports
        // waiting to be sent.
        if (hub.Settings.CrashReports == on) return;
        hub.Settings.CrashReports = on;
        hub.SaveSettings();
        hub.Log.Info("crash reports " + (on ? "on" : "off"));
        if (!on) hub.Crashes.ClearPending();
        Raise(nameof(CrashReportsOn), nameof(AskCrashReports));
        // An answered crash question no longer blocks startup news.
        TryShowStartupNews();
    }
    internal void RaiseCrashQuestion() => Raise(nameof(AskCrashReports));
    public void RaiseCrashQuestionForShots() => Raise(nameof(AskCrashReports), nameof(CrashReportsOn));
    public Command CopySignInLink => new(async () =>
    {
        if (hub.Browser.LastUrl is not { } url || CopyToClipboard is null) return;
        await CopyToClipboard(url.AbsoluteUri);
        Toast(Localizer.Current["signin.linkCopied"]);
    });
    public async Task SendCrashReportsAsync()
    {
        // Nothing is sent when no endpoint is configured. The endpoint must pass
        // DownloadHttp.RequireAllowed, given the loopback setting, before the pending reports go
        // out.
        if (hub.Config.CrashReports is not { } endpoint) return;
        try
        {
            var uri = new Uri(endpoint);
            DownloadHttp.RequireAllowed(uri, hub.Config.Dev.AllowLoopbackHttp);
            await hub.Crashes.SendPendingAsync(hub.Http, uri, life.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or UriFormatException or InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            hub.Log.Warn("crash reports: " + ex.Message);
        }
    }

    public bool NewsOpen
    {
        get => newsOpen;
        private set => Set(ref newsOpen, value);
    }
    public bool HasNewsHighlights => highlights.Count > 0;
    public NewsHighlight? CurrentNews
    {
        get => currentNews;
        private set
        {
            // The handler moves to the new card so only the shown card's image updates NewsHasArt,
            // and the old card is not kept referenced.
            if (currentNews is not null) currentNews.Card.PropertyChanged -= OnNewsCardChanged;
            Set(ref currentNews, value);
            if (currentNews is not null) currentNews.Card.PropertyChanged += OnNewsCardChanged;
            Raise(nameof(NewsPosition), nameof(HasPreviousNews), nameof(HasNextNews), nameof(NewsHasArt), nameof(NewsFallbackArt));
        }
    }
    /// <summary>
    /// The game's capsule, or else its cover, stands in when the news card has no image.
    /// </summary>
    public Bitmap? NewsFallbackArt => CurrentNews?.Game.Capsule ?? CurrentNews?.Game.Cover;
    public bool NewsHasArt => (CurrentNews?.Card.HasImage ?? false) || NewsFallbackArt is not null;
    private void OnNewsCardChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "HasImage") Raise(nameof(NewsHasArt));
    }
    /// <summary>
    /// Shown one-based: index 0 of 5 reads "1 / 5".
    /// </summary>
    public string NewsPosition => windowNews.Count == 0 ? "" : $"{newsIndex + 1} / {windowNews.Count}";
    public bool HasPreviousNews => newsIndex > 0;
    public bool HasNextNews => newsIndex + 1 < windowNews.Count;
    public Command OpenNews => new(() => ShowNews(highlights));
    public Command CloseNews => new(() => NewsOpen = false);
    public Command PreviousNews => new(() => SelectNews(newsIndex - 1));
    public Command NextNews => new(() => SelectNews(newsIndex + 1));
    private void BuildNewsHighlights()
    {
        highlights.Clear();
        foreach (var game in Games.Where(g => !g.Game.Unpublished))
        {
            foreach (var card in game.AllNews)
            {
                if (string.IsNullOrWhiteSpace(card.Title)) continue;
                // An unparsable date sorts as the oldest.
                var date = DateTimeOffset.TryParse(card.Item.Date, out var parsed) ? parsed : DateTimeOffset.MinValue;
                highlights.Add(new NewsHighlight(game, card, NewsIdentity.For(game.Id, card.Item), date));
            }
        }
        // Newest first, with ties ordered by identity so the order is stable. DistinctBy keeps the
        // first occurrence, so a duplicate keeps its newest copy, and only the first 20 remain.
        highlights.Sort((a, b) =>
        {
            var order = b.Date.CompareTo(a.Date);
            return order == 0 ? string.CompareOrdinal(a.Identity, b.Identity) : order;
        });
        var distinct = highlights.DistinctBy(h => h.Identity).ToList();
        highlights.Clear();
        highlights.AddRange(distinct.Take(NewsWindowLimit));
        Raise(nameof(HasNewsHighlights));
        pendingStartupNews = highlights.Any(h => !hub.Settings.SeenNewsIds.Contains(h.Identity, StringComparer.Ordinal));
    }
    private void TryShowStartupNews()
    {
        // Waits while anything else covers the page or the library is not ready. Each blocking
        // step calls this again when it ends.
        if (!pendingStartupNews || ShowSignIn || AskCrashReports || IsEditing || IsReportingBug || Library != LoadState.Ready) return;
        pendingStartupNews = false;
        var unseen = highlights.Where(h => !hub.Settings.SeenNewsIds.Contains(h.Identity, StringComparer.Ordinal)).ToList();
        // At most five unseen highlights open; the rest are marked seen so they do not open on a
        // later start. With 8 unseen, 5 show and 3 are remembered.
        ShowNews(unseen.Take(StartupNewsLimit));
        foreach (var skipped in unseen.Skip(StartupNewsLimit)) RememberNews(skipped.Identity);
    }
    private void ShowNews(IEnumerable<NewsHighlight> entries)
    {
        // The window does not open while another layer covers the page, and an empty list leaves
        // it closed.
        if (ShowSignIn || AskCrashReports || IsEditing || IsReportingBug) return;
        windowNews = entries.Take(NewsWindowLimit).ToList();
        if (windowNews.Count == 0) return;
        ProfileOpen = false;
        NotificationsOpen = false;
        newsIndex = 0;
        SelectNews(0);
        NewsOpen = true;
    }
    private void SelectNews(int index)
    {
        // Out-of-range indexes are ignored, so Previous on the first item and Next on the last do
        // nothing.
        if (index < 0 || index >= windowNews.Count) return;
        newsIndex = index;
        CurrentNews = windowNews[index];
        CurrentNews.Game.EnsureNewsImageAsync(CurrentNews.Card, life.Token);
        // Each highlight is marked seen once it is shown, not when the window opens.
        RememberNews(CurrentNews.Identity);
    }
    private void RememberNews(string identity)
    {
        var seen = hub.Settings.SeenNewsIds;
        // The identity moves to the front, and the list is cut to 200, dropping the oldest; with
        // 201 entries one is removed.
        seen.Remove(identity);
        seen.Insert(0, identity);
        if (seen.Count > SeenNewsLimit) seen.RemoveRange(SeenNewsLimit, seen.Count - SeenNewsLimit);
        hub.SaveSettings();
    }

    public Choice<string> Status
    {
        get => StatusChoices.First(c => c.Value == status);
        set
        {
            if (value is null || value.Value == status) return;
            status = value.Value;
            Raise(nameof(Status), nameof(StatusIsOnline), nameof(StatusIsAway), nameof(StatusIsInvisible));
            // The status goes to the friends service in the background through Friends.RunAsync;
            // the local choice is shown at once.
            Friends.RunAsync(ct => hub.Friends.SetStatusAsync(status, ct));
        }
    }
    public bool StatusIsOnline => status == "online";
    public bool StatusIsAway => status == "away";
    public bool StatusIsInvisible => status == "invisible";
    public string? FriendCodeText => Friends.FriendCode;
    public bool HasFriendCode => FriendCodeText is { Length: > 0 };
    public Command CopyFriendCode => copyCode ??= new Command(async () =>
    {
        if (FriendCodeText is { } code && CopyToClipboard is not null)
        {
            await CopyToClipboard(code);
            Toast(Localizer.Current["profile.copied"]);
        }
    });
    public Command OpenAccountPage => openAccount ??= new Command(() =>
    {
        ProfileOpen = false;
        hub.Browser.Open(new Uri(hub.Config.Auth.Issuer.TrimEnd('/') + AccountPath));
    });
    /// <summary>
    /// Built once, from the enabled providers; each button signs in through its provider's alias
    /// and is disabled while any sign-in runs.
    /// </summary>
    public IReadOnlyList<ProviderButton> SignInProviders => signInProviders ??= [
        ..hub.Config.Auth.Providers.Where(p => p.Enabled).Select(p => new ProviderButton(
            Localizer.Current.Format("signin.withProvider", p.Name),
            new Command(() => SignInAsync(false, p.Alias), () => AuthEnabled && !signingIn)))];
    public bool HasSignInProviders => AuthEnabled && hub.Config.Auth.Providers.Any(p => p.Enabled);
    public Command OpenLinkedAccounts => openLinked ??= new Command(() =>
    {
        ProfileOpen = false;
        hub.Browser.Open(new Uri(hub.Config.Auth.Issuer.TrimEnd('/') + LinkedAccountsPath));
    });
    public bool CanLinkAccounts => IsSignedIn && hub.Config.Auth.Providers.Any(p => p.Enabled);
    public Command OpenHelp => openHelp ??= new Command(() =>
    {
        ProfileOpen = false;
        hub.Browser.Open(new Uri(HelpUrl));
    });
    public Command MenuSettings => menuSettings ??= new Command(() => Navigate(Page.Settings));
    public Command MenuDownloads => menuDownloads ??= new Command(() => Navigate(Page.Downloads));
    public Command MenuSignIn => menuSignIn ??= new Command(() => { ProfileOpen = false; ShowSignIn = true; });
    public Command MenuCreateAccount => menuCreate ??= new Command(() =>
    {
        ProfileOpen = false;
        // With accounts on, this starts account creation directly; otherwise it opens the account
        // screen, which shows accounts as coming soon.
        if (AuthEnabled) { CreateAccount.Execute(null); return; }
        ShowSignIn = true;
    });
    internal void RaiseProfile() => Raise(nameof(FriendCodeText), nameof(HasFriendCode));

    public bool SidebarCollapsed
    {
        get => sidebarCollapsed;
        set { Set(ref sidebarCollapsed, value); Raise(nameof(SidebarExpanded), nameof(SidebarWidth)); }
    }
    public double SidebarWidth => SidebarCollapsed ? SidebarCollapsedWidth : SidebarExpandedWidth;
    public bool SidebarExpanded => !SidebarCollapsed;
    public Command ToggleSidebar => new(() => SidebarCollapsed = !SidebarCollapsed);
    public Command OpenSignIn => new(() => { ProfileOpen = false; FriendsOpen = false; ShowSignIn = true; });

    public FriendsViewModel Friends { get; private set; } = null!;
    public bool FriendsOpen
    {
        get => friendsOpen;
        set => Set(ref friendsOpen, value);
    }
    public Command ToggleFriends => new(async () =>
    {
        // Opening the panel also reads the friend list again; closing does not.
        FriendsOpen = !FriendsOpen;
        if (FriendsOpen) await Friends.RefreshAsync();
    });
    public bool HasNotifications => Notifications.Count > 0;
    public int NotificationCount => Notifications.Count;
    public bool NotificationsOpen
    {
        get => notificationsOpen;
        set => Set(ref notificationsOpen, value);
    }
    public Command ToggleNotifications => new(() =>
    {
        // Rebuilt before each toggle, so the panel opens with current entries.
        RebuildNotifications();
        NotificationsOpen = !NotificationsOpen;
    });
    public LibraryFilter Filter
    {
        get => filter;
        set
        {
            if (!Set(ref filter, value)) return;
            // Each chip re-reads whether it is the selected filter.
            foreach (var chip in FilterChips) chip.Refresh();
            RebuildLibrary();
        }
    }
    public Choice<LibrarySort> Sort
    {
        get => Sorts.FirstOrDefault(s => s.Value == sort) ?? Sorts[0];
        set
        {
            if (value is null || value.Value == sort) return;
            sort = value.Value;
            RebuildLibrary();
        }
    }
    public bool HasRecent => RecentGames.Count > 0;
    public bool NothingMatches => IsLibraryReady && VisibleGames.Count == 0;

    private void InitializeShell()
    {
        // The friends view reads the hub's friend service, names, sign-in state and subject
        // through delegates, so it always sees the current account; invites are accepted through
        // JoinInviteAsync.
        Friends = new FriendsViewModel(() => hub.Friends, JoinInviteAsync,
            id => Games.FirstOrDefault(g => g.Id == id)?.Name ?? id,
            () => IsSignedIn, () => hub.Garvetra.CurrentIdentity?.Subject,
            hub.Settings.DismissedFriendSuggestions, hub.SaveSettings, hub.Config.Auth.Providers,
            () => OpenLinkedAccounts.Execute(null), Avatars, null);
        // Refreshes driven by change notices update the bell and the profile's code too.
        Friends.SnapshotLoaded += _ => { RaiseProfile(); RebuildNotifications(); };
        FilterChips = [
            new FilterChip(this, LibraryFilter.All, Localizer.Current["filter.all"]),
            new FilterChip(this, LibraryFilter.Favorites, Localizer.Current["filter.favorites"]),
            new FilterChip(this, LibraryFilter.Installed, Localizer.Current["filter.installed"]),
            new FilterChip(this, LibraryFilter.Updates, Localizer.Current["filter.updates"]),
            new FilterChip(this, LibraryFilter.ComingSoon, Localizer.Current["filter.soon"])];
        Sorts = [
            new Choice<LibrarySort>(Localizer.Current["sort.custom"], LibrarySort.Custom),
            new Choice<LibrarySort>(Localizer.Current["sort.name"], LibrarySort.Name),
            new Choice<LibrarySort>(Localizer.Current["sort.recent"], LibrarySort.RecentlyPlayed)];
    }

    /// <summary>Accepts a received invitation and starts the game with the join; a game already running from the launcher
    /// gets the join handed to it instead.</summary>
    private async Task JoinInviteAsync(Invite invite)
    {
        var game = Games.FirstOrDefault(g => g.Id == invite.GameId);
        if (game is null) { Toast(Localizer.Current["invite.unknownGame"]); return; }
        // ListeningGame gives a running game that can take a join over its handshake. A game
        // running without one cannot be joined.
        var running = hub.ListeningGame(invite.GameId);
        if (game.IsRunning && running is null)
        {
            Toast(Localizer.Current["overlay.inviteRunning"]);    // launched outside the launcher: nothing to hand the join to
            return;
        }
        // A game that cannot be played opens its page with a hint instead.
        if (!game.IsPlayable)
        {
            OpenGame(game);
            Toast(Localizer.Current.Format("invite.installFirst", game.Name));
            return;
        }
        try
        {
            // The invite is accepted before the join is handed over. A running game gets it as a
            // "join" event; otherwise the game starts with it.
            var join = await hub.Friends.AcceptInviteAsync(invite.Id);
            FriendsOpen = false;
            if (running is not null) running.Handshake.Events.Enqueue("join", join);
            else await game.PlayAsync(join);
        }
        catch (Exception ex) when (ex is SocialException or HttpRequestException or TaskCanceledException)
        { Toast(FriendsViewModel.Describe(ex)); }
        // The friend list is read again after a success or a handled failure; other exceptions
        // skip this.
        await Friends.RefreshAsync();
    }
    /// <summary>Joins a friend's session: the friend list is read again, and the game is started with the join
    /// or the join is handed to the running game, like <see cref="JoinInviteAsync"/>.</summary>
    internal async Task JoinFriendAsync(Friend friend)
    {
        try
        {
            // The friend list is fetched again so the join uses the friend's current session, not
            // the one shown earlier.
            var current = (await hub.Friends.GetFriendsAsync()).FirstOrDefault(f => f.Id == friend.Id);
            if (current?.GameId is not { } id || current.Join is not { } session || !OverlayOpenSession.ValidJoin(session))
            {
                Toast(Localizer.Current["overlay.sessionUnavailable"]);
                return;
            }
            var game = Games.FirstOrDefault(g => g.Id == id);
            if (game is null) { Toast(Localizer.Current["invite.unknownGame"]); return; }
            var running = hub.ListeningGame(id);
            // The join carries the session's kind, realm and id, and the friend's name as its
            // sender.
            var join = new InviteJoin { Kind = session.Kind, Realm = session.Realm, Target = session.Id, From = current.DisplayName };
            if (running is not null) running.Handshake.Events.Enqueue("join", join);
            else if (game.IsRunning) Toast(Localizer.Current["overlay.inviteRunning"]);
            else if (game.IsPlayable) await game.PlayAsync(join);
            else { OpenGame(game); Toast(Localizer.Current.Format("invite.installFirst", game.Name)); }
        }
        catch (Exception ex) when (ex is SocialException or HttpRequestException or TaskCanceledException)
        { Toast(Localizer.Current["overlay.sessionUnavailable"]); }
    }

    /// <summary>Sets the social services up for the current account, then refreshes what depends on them.</summary>
    internal async Task ConfigureSocialAsync()
    {
        // Friends and the profile read the social services, so they refresh only after the
        // services are set up for this account.
        await hub.ConfigureSocialAsync(IsSignedIn, life.Token);
        await Friends.RefreshAsync();
        RaiseProfile();
        RebuildNotifications();
    }

    internal void ApplyGameOrder()
    {
        var order = hub.Settings.GameOrder;
        // Favourites first, then the saved order; ids missing from it sort after all saved ones,
        // and ties fall back to the catalog order.
        var reordered = Games.OrderByDescending(g => g.IsFavorite)
            .ThenBy(g => { var index = order.IndexOf(g.Id); return index < 0 ? int.MaxValue : index; })
            .ThenBy(g => g.CatalogIndex).ToList();
        // Moves items in place one position at a time, so cards that are already in place are not
        // recreated.
        for (var i = 0; i < reordered.Count; i++)
        {
            var current = Games.IndexOf(reordered[i]);
            if (current != i) Games.Move(current, i);
        }
    }
    /// <summary>Moves a game by whole steps, saved like a drop.</summary>
    public void MoveGame(GameViewModel game, int delta) => MoveGameTo(game, Games.IndexOf(game) + delta);
    /// <summary>Drop target: favourites stay in their block, the rest after all favourites.</summary>
    public void MoveGameTo(GameViewModel game, int index)
    {
        var favourites = Games.Count(g => g.IsFavorite);
        // With 2 favourites in 5 games, a non-favourite dropped at 0 lands at 2, and a favourite
        // dropped at 4 lands at 1.
        index = game.IsFavorite ? Math.Clamp(index, 0, favourites - 1) : Math.Clamp(index, favourites, Games.Count - 1);
        // A game not in the library, or a drop on its own position, changes and saves nothing.
        if (Games.IndexOf(game) is var from and >= 0 && from != index)
        {
            Games.Move(from, index);
            SaveGameOrder();
        }
    }
    /// <summary>Favourites jump ahead of the rest while the custom order is kept (<see cref="ApplyGameOrder"/>).</summary>
    public void ToggleFavorite(GameViewModel game)
    {
        var settings = hub.Settings.For(game.Id);
        // The favourite flag is stored in the game's own settings, then the order is reapplied and
        // saved.
        settings.Favorite = !settings.Favorite;
        game.RaiseFavorite();
        ApplyGameOrder();
        SaveGameOrder();
    }
    private void SaveGameOrder()
    {
        // The whole current order is saved, so a later ApplyGameOrder rebuilds it.
        hub.Settings.GameOrder = Games.Select(g => g.Id).ToList();
        hub.SaveSettings();
        RebuildLibrary();
    }
    internal void RebuildLibrary()
    {
        var filtered = filter switch
        {
            LibraryFilter.Favorites => Games.Where(g => g.IsFavorite),
            LibraryFilter.Installed => Games.Where(g => g.IsAddon ? g.IsInstalled : hub.HasAnyInstall(g.Id)),
            LibraryFilter.Updates => Games.Where(g => g.State == GameState.UpdateAvailable),
            LibraryFilter.ComingSoon => Games.Where(g => g.IsComingSoon),
            _ => Games.AsEnumerable()
        };
        IEnumerable<GameViewModel> ordered = sort switch
        {
            LibrarySort.Name => filtered.OrderBy(g => g.IsComingSoon).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase),
            LibrarySort.RecentlyPlayed => filtered.OrderByDescending(g => g.LastPlayed ?? DateTimeOffset.MinValue).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => filtered        // the stored order: favourites first, then the catalog order ApplyCatalogAsync set up
        };
        Reconcile(VisibleGames, ordered.ToList());
        // The recent row is the four most recently played games, whatever the filter.
        Reconcile(RecentGames, Games.Where(g => g.LastPlayed is not null)
            .OrderByDescending(g => g.LastPlayed).Take(4).ToList());
        Raise(nameof(HasRecent));
        Raise(nameof(NothingMatches));
    }

    /// <summary>The collection moves in place instead of being replaced, so unmoved items keep their containers
    /// and the grid keeps its selection and hover.</summary>
    internal static void Reconcile<T>(ObservableCollection<T> target, IReadOnlyList<T> items)
    {
        // Items no longer wanted are removed first, and then each position is filled by insert or
        // move. For target [A, B, C] and items [C, A]: B is removed, leaving [A, C]; C moves from
        // 1 to 0, leaving [C, A]; A is already at 1.
        foreach (var removed in target.Where(x => !items.Contains(x)).ToList()) target.Remove(removed);
        for (var i = 0; i < items.Count; i++)
        {
            var from = target.IndexOf(items[i]);
            if (from < 0) target.Insert(i, items[i]);
            else if (from != i) target.Move(from, i);
        }
    }

    private static readonly TimeSpan PlayRequestWait = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan PlayRequestPoll = TimeSpan.FromMilliseconds(200);
    internal void RebuildNotifications()
    {
        Notifications.Clear();
        // One entry for each game with an update, one for incoming friend requests when any, and
        // one for a staged launcher update, each with the command that handles it.
        foreach (var game in Games.Where(g => g.State == GameState.UpdateAvailable))
            Notifications.Add(new NotificationItem(Localizer.Current.Format("notify.updateTitle", game.Name), game.StatusText, IsUpdate: true, game.OpenPage));
        if (Friends.IncomingCount > 0)
            Notifications.Add(new NotificationItem(Localizer.Current["notify.requestsTitle"], Localizer.Current.Format("notify.requestsBody", Friends.IncomingCount), IsUpdate: false, ToggleFriends));
        if (HasHubUpdate)
            Notifications.Add(new NotificationItem(Localizer.Current["status.hubUpdate"], Localizer.Current.Format("update.ready", HubUpdate ?? ""), IsUpdate: true, RestartToUpdate));
        Raise(nameof(HasNotifications));
        Raise(nameof(NotificationCount));
    }

    public ToolsViewModel? Tools
    {
        get => tools;
        private set
        {
            // The Tools command's enabled state depends on ToolsEnabled, so it is refreshed here.
            Set(ref tools, value);
            Raise(nameof(ToolsEnabled));
            ShowTools.Refresh();
        }
    }
    public bool ToolsEnabled => Tools is not null;
    private void InitializeTools() =>
        UseTools(new CatalogToolService(new ToolManager(hub, null, null, null, null)), false);
    public void UseTools(IToolService service, bool preview)
    {
        // The previous tools view model is shut down before it is replaced. When the tools page is
        // open, it switches to the new one and starts loading.
        Tools?.Shutdown();
        Tools = new ToolsViewModel(service, hub.Log, preview, Downloads, hub.Cache);
        Downloads.Refresh();
        hub.Log.Info("tools section on (" + (preview ? "preview data" : "catalog") + ")");
        if (Page == Page.Tools)
        {
            Raise(nameof(CurrentPage));
            Tools.EnsureLoadedAsync();
        }
    }

    public HubUpdateState UpdateState
    {
        get => updateState;
        private set
        {
            // The dependent texts, the check command and the notifications follow each real state
            // change.
            if (!Set(ref updateState, value)) return;
            Raise(nameof(UpdateReady), nameof(UpdateStatusText), nameof(UpdateBusy), nameof(HasHubUpdate));
            CheckForUpdates.Refresh();
            RebuildNotifications();
        }
    }
    public bool UpdateReady => UpdateState == HubUpdateState.Ready;
    public bool UpdateBusy => UpdateState is HubUpdateState.Checking or HubUpdateState.Downloading;
    public double UpdateProgress
    {
        get => updateProgress;
        private set => Set(ref updateProgress, value);
    }
    public string UpdateStatusText => UpdateState switch
    {
        HubUpdateState.Checking => Localizer.Current["update.checking"],
        HubUpdateState.UpToDate => Localizer.Current["update.upToDate"],
        HubUpdateState.Downloading => Localizer.Current.Format("update.downloading", HubUpdate ?? ""),
        HubUpdateState.Ready => Localizer.Current.Format("update.ready", HubUpdate ?? ""),
        HubUpdateState.Failed => Localizer.Current["update.failed"],
        _ => ""
    };
    public Choice<string> Channel
    {
        get => Channels.FirstOrDefault(c => c.Value == hub.Settings.UpdateChannel) ?? Channels[0];
        set
        {
            if (value is null || value.Value == hub.Settings.UpdateChannel) return;
            hub.Settings.UpdateChannel = value.Value;
            hub.SaveSettings();
            _ = CheckHubUpdateAsync();
        }
    }
    /// <summary>
    /// Cached, so Refresh in the UpdateState setter reaches the same instance the views bind to. It
    /// is disabled while checking or downloading.
    /// </summary>
    public Command CheckForUpdates => checkForUpdates ??= new Command(CheckHubUpdateAsync, () => !UpdateBusy);
    public Command RestartToUpdate => restartToUpdate ??= new Command(() =>
    {
        // Does nothing until an update is staged. Once the updater starts, this process shuts
        // down; a failure to start it is shown and the launcher keeps running.
        if (pendingUpdate is null) return;
        try
        {
            SelfUpdate.LaunchUpdater(pendingUpdate, hub.DataRoot, AppDirectory, HubVersion);
            Shutdown();
            RequestShutdown?.Invoke();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            hub.Log.Error("starting the updater", ex);
            Toast(Localizer.Current["update.failed"]);
        }
    });
    private void StartUpdateSchedule()
    {
        // CheckHours defaults to 4. No self-update configuration, or a value of zero or less,
        // leaves checks manual only.
        var hours = hub.Config.SelfUpdate?.CheckHours ?? 4d;
        if (hub.Config.SelfUpdate is null || hours <= 0) return;
        // Returning true keeps the timer repeating; the timer is stopped through
        // StopUpdateSchedule.
        updateTimer = DispatcherTimer.Run(() => { _ = CheckHubUpdateAsync(); return true; }, TimeSpan.FromHours(hours));
    }
    private async Task CheckHubUpdateAsync()
    {
        if (updateRunning || hub.Config.SelfUpdate is null) return;
        updateRunning = true;
        // A staged update stays Ready during a recheck, and a check that finds nothing does not
        // take it away.
        if (UpdateState != HubUpdateState.Ready) UpdateState = HubUpdateState.Checking;
        try
        {
            if (await hub.CheckHubUpdateAsync(HubVersion, life.Token) is not { } found)
            {
                if (UpdateState != HubUpdateState.Ready) UpdateState = HubUpdateState.UpToDate;
                return;
            }
            var (manifest, source) = found;
            HubUpdate = manifest.Version;
            UpdateState = HubUpdateState.Downloading;
            var progress = new Progress<TransferProgress>(p => UpdateProgress = p.Fraction);
            // The update is staged for the chosen channel and becomes Ready only after staging
            // completes; progress shows as a fraction.
            pendingUpdate = await SelfUpdate.StageAsync(hub, manifest, hub.Settings.UpdateChannel, source, progress, life.Token);
            UpdateState = HubUpdateState.Ready;
        }
        // Only shutdown's cancel is quiet; an HTTP timeout is a failed check.
        catch (OperationCanceledException) when (life.IsCancellationRequested) { }
        catch (Exception ex)
        {
            hub.Log.Warn("hub update: " + ex.Message);
            UpdateState = HubUpdateState.Failed;
        }
        finally
        {
            updateRunning = false;
        }
    }
    /// <summary>
    /// Disposing the timer stops further scheduled checks.
    /// </summary>
    private void StopUpdateSchedule() => updateTimer?.Dispose();
}
