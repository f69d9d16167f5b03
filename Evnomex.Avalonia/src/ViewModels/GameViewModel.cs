/*
 * Drives one catalogue entry (a game, an add-on or an online title) in the launcher UI. It loads
 * art and news, fetches the release manifest for the active branch, and works out a GameState from
 * that manifest and what is installed on disk. It also exposes commands to install, update, play,
 * pause, repair, uninstall, move, and pick a build, host, realm or beta branch. Install-like work
 * is stored as a pending delegate and queued on shell.Downloads, and RunJobAsync later runs it
 * while progress reports update State and the text fields. contentRevision lets late image and
 * news loads detect that the definition was replaced. Most setters raise notifications for the
 * computed properties that depend on them, so a new derived property must be added to those Raise
 * lists.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Evnomex.Addons;
using Evnomex.Auth;
using Evnomex.Avalonia.Infrastructure;
using Evnomex.Avalonia.Localization;
using Evnomex.Hub;
using Evnomex.Install;
using Evnomex.Model;
using Evnomex.Platform;

namespace Evnomex.Avalonia.ViewModels;

public sealed class GameViewModel : Observable
{
    /// <summary>
    /// Release location from the last successful manifest load; while null, ReleaseUrl falls back
    /// to the catalogue's manifest URI. Cleared whenever the branch or the cached manifest is
    /// dropped.
    /// </summary>
    private Uri? releaseUrl;
    /// <summary>
    /// Whether the last loaded release needs a per-file download ticket; it decides whether the
    /// archive URL resolvers return a delegate or null.
    /// </summary>
    private bool ticketedRelease;
    /// <summary>
    /// Branch the current Manifest was loaded for. RefreshBranches compares it with ActiveBranch to
    /// discard a manifest that belongs to another branch.
    /// </summary>
    private string? loadedBranch;
    /// <summary>
    /// Backing field for BetaBusy. It keeps beta calls from overlapping and blocks branch changes
    /// while one is in flight.
    /// </summary>
    private bool betaBusy;

    /// <summary>
    /// Release branches the player may install; the first is always stable.
    /// </summary>
    public ObservableCollection<BranchChoice> BranchChoices { get; } = new();

    public bool HasBetaInvites => BetaInvites.Count > 0;
    public bool CanUseBetas => hub.Betas is not null && !IsAddon;
    /// <summary>
    /// Branch switching is refused during any transfer, launch, uninstall, move, run or beta call,
    /// because the install layout and the manifest both depend on the branch.
    /// </summary>
    public bool CanSelectBranch => !IsBusy && !IsOperating && !IsMoving && !IsRunning && !betaBusy;
    /// <summary>
    /// Read from hub on every access, so the persisted selection is the single source of truth for
    /// the branch.
    /// </summary>
    public string ActiveBranch => hub.SelectedBranch(Id);
    /// <summary>
    /// Falls back to the localized stable label when the active branch is not among the choices,
    /// for example after beta access was withdrawn.
    /// </summary>
    public string BranchLabel =>
        BranchChoices.FirstOrDefault(b => b.Id == ActiveBranch)?.Label
        ?? Localizer.Current["betas.stable"];

    public string BetaCode
    {
        get => betaCode;
        set => Set(ref betaCode, value);
    }

    public bool BetaBusy
    {
        get => betaBusy;
        private set
        {
            // CanSelectBranch is only re-raised when the flag actually changed.
            if (Set(ref betaBusy, value))
                Raise(nameof(CanSelectBranch));
        }
    }

    /// <summary>
    /// Assigned in InitializeBetas, which the constructor calls before anything reads these
    /// commands.
    /// </summary>
    public Command ActivateBetaCode { get; private set; } = null!;
    public Command RefreshBetas { get; private set; } = null!;
    private string betaCode = "";
    private readonly ShellViewModel shell;
    private readonly HubServices hub;
    private readonly string language;
    /// <summary>
    /// Falls back to the catalogue manifest URI until a release has been loaded.
    /// </summary>
    private Uri ReleaseUrl => releaseUrl ?? new Uri(Game.Manifest);
    /// <summary>
    /// Returns null for an unticketed release, so the installer can use plain archive URLs.
    /// Otherwise it returns a resolver that asks hub.Betas for a download ticket per file. The
    /// branch is captured when the property is read, and a missing beta client throws
    /// UnauthorizedAccessException only when the resolver runs.
    /// </summary>
    private Func<ReleaseFile, CancellationToken, Task<Uri>>? ArchiveUrl
    {
        get
        {
            if (!ticketedRelease)
                return null;
            var branch = ActiveBranch;
            return async (file, cancel) =>
                await (hub.Betas ?? throw new UnauthorizedAccessException("sign in to download this branch"))
                .DownloadTicketAsync(Id, branch, file, cancel);
        }
    }

    /// <summary>
    /// Same resolver, but the ticket flag and branch are passed in. Queued jobs use it with the
    /// release they have just loaded rather than this view model's fields, which can change while
    /// the job waits.
    /// </summary>
    private Func<ReleaseFile, CancellationToken, Task<Uri>>? ArchiveUrlFor(bool ticketed, string branch) =>
        !ticketed
            ? null
            : async (file, cancel) =>
                await (hub.Betas ?? throw new UnauthorizedAccessException("sign in to download this branch"))
                .DownloadTicketAsync(Id, branch, file, cancel);

    /// <summary>
    /// Builds the beta commands and then the branch and invite lists, so every command exists
    /// before the first RefreshState.
    /// </summary>
    private void InitializeBetas()
    {
        ActivateBetaCode = new Command(ActivateBetaCodeAsync);
        RefreshBetas = new Command(RefreshBetaAccessAsync);
        RefreshBranches();
    }

    public BranchChoice? SelectedBranch
    {
        // Returns the choice that matches the persisted branch, or else the first (stable) entry,
        // so a bound list shows a choice whenever it has entries.
        get =>
            BranchChoices.FirstOrDefault(b => b.Id == ActiveBranch)
            ?? BranchChoices.FirstOrDefault();
        set
        {
            // Ignores null, re-selecting the current branch, objects that are not in the current
            // list, and any change while CanSelectBranch is false.
            if (value is null || !CanSelectBranch || value.Id == ActiveBranch
                || !BranchChoices.Contains(value))
                return;
            // The selection is persisted first, because ActiveBranch, InstallFolder and
            // InstallPlatform all read it back from hub.
            hub.SelectBranch(Id, value.Id);
            Manifest = null; // old catalogue must never describe the new branch
            // Forget the previous branch's artifact redirect; it is fetched again from
            // the new ticket-bound manifest below.
            releaseUrl = null;
            ticketedRelease = false;
            Raise(nameof(SelectedBranch), nameof(ActiveBranch), nameof(BranchLabel),
                nameof(InstallFolder), nameof(DockInfoText));
            // RefreshState recomputes state from the new branch's layout at once. The update check
            // then runs without being awaited and fills in the new manifest when it arrives.
            RefreshState();
            _ = CheckForUpdateAsync();
        }
    }

    /// <summary>
    /// Rebuilds the branch and invite lists from hub.BetaAccess. First it drops the cached manifest
    /// if that manifest was loaded for another branch, or if the game requires sign-in and the
    /// active account is not the required one, so a stale release is never shown.
    /// </summary>
    public void RefreshBranches()
    {
        if (Manifest is not null && (loadedBranch != ActiveBranch
            || (Game.RequiresSignIn && hub.ActiveAuth?.Name != "garvetra")))
        {
            Manifest = null;
            releaseUrl = null;
            ticketedRelease = false;
        }
        BranchChoices.Clear();
        // Stable always comes first. Add-ons get only stable, and a listed beta branch must be
        // enabled, accessible, have an artifact and carry a valid id. A blank branch name falls
        // back to the branch id.
        BranchChoices.Add(new BranchChoice("stable", Localizer.Current["betas.stable"]));
        if (!IsAddon && hub.BetaAccess.Games.FirstOrDefault(g => g.GameId == Id) is { } game)
            foreach (var branch in game.Branches.Where(b =>
                b.Id != "stable" && b.Enabled && b.Access && b.ArtifactAvailable
                && Manifests.IsValidId(b.Id)))
                BranchChoices.Add(new BranchChoice(
                    branch.Id,
                    string.IsNullOrWhiteSpace(branch.Name) ? branch.Id : branch.Name));
        // Only invites for this game are kept. Each choice holds a reference back here so that it
        // can answer through AnswerBetaInviteAsync.
        BetaInvites.Clear();
        foreach (var invite in hub.BetaAccess.Invites.Where(i => i.GameId == Id))
            BetaInvites.Add(new BetaInviteChoice(this, invite.Id, invite.BranchId));
        Raise(
            nameof(SelectedBranch),
            nameof(ActiveBranch),
            nameof(BranchLabel),
            nameof(HasBetaInvites),
            nameof(CanUseBetas));
    }
    /// <summary>
    /// Re-reads beta access from the server, then rebuilds branches on every game in the shell,
    /// because access data is shared. Only this game's manifest is re-checked. Failures become a
    /// toast, and BetaBusy is always released.
    /// </summary>
    private async Task RefreshBetaAccessAsync()
    {
        if (BetaBusy || hub.Betas is null)
            return;
        BetaBusy = true;
        try
        {
            await hub.RefreshBetaAccessAsync();
            foreach (var item in shell.Games)
                item.RefreshBranches();
            await CheckForUpdateAsync();
        }
        catch (Exception error) { shell.Toast(error.Message); }
        finally { BetaBusy = false; }
    }

    /// <summary>
    /// Redeems a beta code. This needs the concrete GameBetaClient, and a blank code is ignored.
    /// The input is cleared only after the server accepts the code, so on failure the typed code
    /// stays. Every game's branch list is then rebuilt.
    /// </summary>
    private async Task ActivateBetaCodeAsync()
    {
        if (BetaBusy || hub.Betas is not GameBetaClient client ||
            string.IsNullOrWhiteSpace(BetaCode))
            return;
        BetaBusy = true;
        try
        {
            var activation = await client.ActivateCodeAsync(BetaCode.Trim());
            BetaCode = "";
            await hub.RefreshBetaAccessAsync();
            foreach (var item in shell.Games)
                item.RefreshBranches();
            // If the activated branch belongs to this game and is now listed, the game switches to
            // it directly. Otherwise a generic "activated" toast is shown.
            if (activation.GameId == Id && BranchChoices.FirstOrDefault(b => b.Id == activation.BranchId) is { } exact)
            {
                // BetaBusy must be cleared before assigning SelectedBranch, because
                // CanSelectBranch includes it and the setter would otherwise ignore the
                // assignment.
                BetaBusy = false;
                SelectedBranch = exact;
            }
            else
                shell.Toast(Localizer.Current["betas.activated"]);
        }
        catch (Exception error) { shell.Toast(error.Message); }
        finally { BetaBusy = false; }
    }

    /// <summary>
    /// Accepts or declines the invite with the given id, then refreshes access and rebuilds every
    /// game's branches, so an accepted branch appears wherever it applies.
    /// </summary>
    public async Task AnswerBetaInviteAsync(string id, bool accept)
    {
        if (BetaBusy || hub.Betas is not GameBetaClient client)
            return;
        BetaBusy = true;
        try
        {
            if (accept)
                await client.AcceptInviteAsync(id);
            else
                await client.DeclineInviteAsync(id);
            await hub.RefreshBetaAccessAsync();
            foreach (var item in shell.Games)
                item.RefreshBranches();
        }
        catch (Exception error) { shell.Toast(error.Message); }
        finally { BetaBusy = false; }
    }
    public ObservableCollection<BetaInviteChoice> BetaInvites { get; } = new();

    private string progressText = "";
    private string detailText = "";
    private string errorText = "";
    private string repairText = "";
    /// <summary>
    /// Decoded hero and screenshot images, in URL order, with images not loaded yet left out.
    /// </summary>
    private IReadOnlyList<Bitmap> slides = [];

    public ObservableCollection<NewsCardViewModel> News { get; } = new();

    /// <summary>Every catalogue item, kept for the news browser.</summary>
    public IReadOnlyList<NewsCardViewModel> AllNews { get; private set; } = [];

    public ObservableCollection<BuildChoice> BuildChoices { get; } = new();

    /// <summary>
    /// Picking a build is ignored for null, for the current value, and while CanSelectBuild is
    /// false (busy, running, moving or operating).
    /// </summary>
    public BuildChoice? SelectedBuild
    {
        get => selectedBuild;
        set
        {
            // Picking a build persists it as the preferred platform, which InstallPlatform then
            // reads back through hub.PlatformFor. RefreshState refills BuildChoices, so it runs once
            // the ComboBox has finished writing its selection.
            if (value is null || selectedBuild == value || !CanSelectBuild)
                return;
            selectedBuild = value;
            hub.Settings.For(Id).PreferredPlatform = value.Platform;
            hub.SaveSettings();
            Raise(nameof(SelectedBuild), nameof(InstallPlatform), nameof(UsesProton), nameof(DockInfoText), nameof(DownloadSizeText));
            Dispatcher.UIThread.Post(RefreshState);
        }
    }

    /// <summary>
    /// Offers a native and a Proton (windows-x64) build, only on linux-* hosts and only for
    /// non-add-ons; elsewhere the list is left as it is. Native counts as available when the
    /// manifest has a file for the host platform, or, before a manifest loads, when the catalogue
    /// lists that platform or lists none. Proton requires the game's Proton flag plus a windows-x64
    /// file or catalogue entry.
    /// </summary>
    private void RefreshBuildChoices()
    {
        if (!hub.Platform.StartsWith("linux-", StringComparison.Ordinal) || IsAddon) return;
        var native = Manifest?.Files.ContainsKey(hub.Platform) ??
                     (Game.Platforms.Count == 0 || Game.Platforms.Contains(hub.Platform));
        var proton = Game.Proton &&
                     (Manifest?.Files.ContainsKey("windows-x64") ??
                      Game.Platforms.Contains("windows-x64"));
        // A build already installed on disk stays selectable even if the current release no longer
        // ships it, so it can still be played or uninstalled.
        native |= hub.BranchLayout(Id, ActiveBranch, hub.Platform).IsInstalled;
        proton |= Game.Proton &&
                  hub.BranchLayout(Id, ActiveBranch, "windows-x64").IsInstalled;
        // Example: the manifest has only windows-x64, Proton is allowed, and nothing is installed.
        // That gives one choice, Proton "available", and HasBuildChoices is false because it needs
        // more than one.
        BuildChoices.Clear();
        if (native)
            BuildChoices.Add(new BuildChoice(
                hub.Platform,
                $"{Localizer.Current["build.native"]} · {Localizer.Current[hub.BranchLayout(Id, ActiveBranch, hub.Platform).IsInstalled ? "build.installed" : "build.available"]}"));
        if (proton)
            BuildChoices.Add(new BuildChoice(
                "windows-x64",
                $"{Localizer.Current["build.proton"]} · {Localizer.Current[hub.BranchLayout(Id, ActiveBranch, "windows-x64").IsInstalled ? "build.installed" : "build.available"]}"));
        // The field is written directly rather than through SelectedBuild, so rebuilding the list
        // does not persist a preference or post another RefreshState. If the preferred platform is
        // not offered, the first choice is used.
        selectedBuild = BuildChoices.FirstOrDefault(b => b.Platform == hub.PlatformFor(Game, Manifest, ActiveBranch))
                        ?? BuildChoices.FirstOrDefault();
        Raise(nameof(SelectedBuild), nameof(HasBuildChoices),
            nameof(InstallPlatform), nameof(UsesProton), nameof(DockInfoText), nameof(DownloadSizeText));
    }

    public ObservableCollection<HostChoice> Hosts { get; } = new();
    public ObservableCollection<RealmChoice> Realms { get; } = new();

    /// <summary>
    /// Packs and commands are created before InitializeBetas and RefreshState, because the State
    /// setter refreshes Primary, Repair, Uninstall and OpenInstallFolder and would fail on null
    /// commands.
    /// </summary>
    public GameViewModel(ShellViewModel shell, HubServices hub, CatalogGame game, string language)
    {
        this.shell = shell;
        this.hub = hub;
        this.language = language;
        Game = game;
        Packs = new(game.Packs.Select(p => new PackViewModel(this, p, language)));

        Primary = new Command(PrimaryAsync, () => PrimaryEnabled);
        // Toggles between the two, depending on whether the current state is Paused.
        PauseResume = new Command(() => { if (State == GameState.Paused) Resume(); else Pause(); });
        CancelJob = new Command(Cancel);
        // Repair and Uninstall have their enabled state re-checked through Refresh whenever State,
        // IsOperating or IsMoving changes.
        Repair = new Command(RepairAsync, () => IsInstalled && !IsBusy && !IsOperating && !IsMoving);
        Uninstall = new Command(UninstallAsync, () => IsInstalled && !IsBusy && !IsOperating && !IsMoving && State != GameState.Running);
        OpenInstallFolder = new Command(OpenInstalledFolder, () => CanOpenInstallFolder);
        OpenSettings = new Command(() => shell.EditGame(this));
        ReportBug = new Command(() => shell.OpenBugReport(this));
        CloseSettings = new Command(() => shell.CloseEditor.Execute(null));
        OpenPage = new Command(() => shell.OpenGame(this));

        InitializeBetas();
        RefreshState();
    }

    public CatalogGame Game { get; private set; }

    /// <summary>
    /// Replaces the definition with a freshly fetched one, keeping downloaded art,
    /// manifests and news. Returns false for running, busy or unchanged games.
    /// </summary>
    internal bool UpdateDefinition(CatalogGame definition)
    {
        if (Json.Serialize(Game).SequenceEqual(Json.Serialize(definition)) || IsBusy || IsRunning || IsOperating)
            return false;
        Game = definition;
        contentRevision++;
        Manifest = null;
        displayManifest = hub.ReadCachedManifest(Game);
        Packs.Clear();
        foreach (var pack in Game.Packs)
            Packs.Add(new PackViewModel(this, pack, language));
        Raise(nameof(Game), nameof(Name), nameof(Tagline), nameof(Accent),
            nameof(HasPacks), nameof(VersionText));
        RefreshState();
        return true;
    }

    public string Id => Game.Id;
    public string Name => Game.Name.Get(language);
    public string Tagline => Game.Tagline?.Get(language) ?? "";

    /// <summary>
    /// True only when the effective theme is exactly "light".
    /// </summary>
    private static bool Light => Theming.ThemeManager.Effective == "light";

    // Many accents are designed to glow on a black page; a few look too light
    // or saturated against white. The fetched catalogue may supply a separate
    // light reading without changing ownership of the game's theme.
    public string Accent => (Light ? Game.Theme?.AccentLight : null)
                            ?? Game.Theme?.Accent ?? "";
    /// <summary>
    /// The light text colour is used only when a light accent exists too, so the text always pairs
    /// with the accent actually shown.
    /// </summary>
    public string? AccentText => Light && Game.Theme?.AccentLight is not null
        ? Game.Theme.AccentTextLight
        : Game.Theme?.AccentText;

    /// <summary>
    /// Live manifest for the active branch. It is null until CheckForUpdateAsync succeeds, and it
    /// is cleared on branch, sign-in or definition changes.
    /// </summary>
    public ReleaseManifest? Manifest { get; private set; }
    public NewsCardViewModel? PatchNotes { get; private set; }

    public bool HasNews => News.Count > 0;
    public bool HasPatchNotes => PatchNotes is not null;
    public bool HasNewsArea => HasNews || HasPatchNotes;

    /// <summary>0 hides the patch column; otherwise it follows "Recent news".</summary>
    public int PatchColumn => HasNews ? 2 : 0;

    /// <summary>
    /// Without a news column, the patch-notes card is capped at 720 units wide; next to news it
    /// stretches.
    /// </summary>
    public double PatchMaxWidth => HasNews ? double.PositiveInfinity : 720;

    public global::Avalonia.Layout.HorizontalAlignment PatchAlignment =>
        HasNews ? global::Avalonia.Layout.HorizontalAlignment.Stretch : global::Avalonia.Layout.HorizontalAlignment.Left;

    public ObservableCollection<PackViewModel> Packs { get; }
    public bool HasPacks => Packs.Count > 0;

    public bool HasBuildChoices => BuildChoices.Count > 1;
    public bool CanSelectBuild => !IsBusy && !IsRunning && !IsMoving && !IsOperating;

    /// <summary>
    /// Set for the duration of a launch or an uninstall. It disables every other action on this
    /// game.
    /// </summary>
    private bool operating;

    public bool IsOperating
    {
        get => operating;
        private set
        {
            if (!Set(ref operating, value)) return;
            // Each dependent flag and command is re-evaluated, and packs re-check their own
            // enabled state.
            Raise(nameof(CanSelectBuild), nameof(CanSelectBranch), nameof(PrimaryEnabled), nameof(CanQuickAct), nameof(MoveTargets), nameof(CanOpenInstallFolder));
            foreach (var command in new[] { Primary, Repair, Uninstall, OpenInstallFolder })
                command.Refresh();
            foreach (var pack in Packs) pack.Refresh();
        }
    }

    private BuildChoice? selectedBuild;
    /// <summary>
    /// Manifest read from the local cache, used only for the version text before or without a live
    /// manifest.
    /// </summary>
    private ReleaseManifest? displayManifest;
    /// <summary>
    /// JSON of the last applied news feed. An identical feed is skipped without touching the cards.
    /// </summary>
    private byte[]? lastNews;
    /// <summary>
    /// Incremented when the definition is replaced. Async loads capture it and drop their results
    /// if it has moved on.
    /// </summary>
    private int contentRevision;
    private GameState state;
    private double progress;
    /// <summary>
    /// Install state of the current branch and platform build. It is only ever assigned on the
    /// non-add-on path of RefreshState.
    /// </summary>
    private InstallState? installed;
    private bool moving;
    private AddonState? addonState;
    private HostChoice? selectedHost;

    public Bitmap? Cover
    {
        get => cover;
        // FirstSlide falls back to Cover, so it is re-raised too.
        private set { if (Set(ref cover, value)) Raise(nameof(HasCover), nameof(FirstSlide)); }
    }

    public bool HasCover => Cover is not null;

    public Bitmap? IconImage
    {
        get => icon;
        private set => Set(ref icon, value);
    }

    public Bitmap? Logo
    {
        get => logo;
        private set { Set(ref logo, value); Raise(nameof(HasLogo)); }
    }

    private Bitmap? cover;
    private Bitmap? icon;
    private Bitmap? logo;
    private Bitmap? capsule;

    /// <summary>The portrait capsule shown on a grid tile; falls back to the cover.</summary>
    public Bitmap? Capsule
    {
        get => capsule;
        private set { Set(ref capsule, value); Raise(nameof(FirstSlide)); }
    }

    public bool HasLogo => Logo is not null;

    public IReadOnlyList<Bitmap> Slides
    {
        get => slides;
        private set { Set(ref slides, value); Raise(nameof(FirstSlide)); }
    }
    /// <summary>
    /// The first character of the name, or "?" for an empty name, used as a placeholder tile.
    /// </summary>
    public string Initial => Name.Length > 0 ? Name[..1] : "?";

    public bool IsSelected => ReferenceEquals(shell.SelectedGame, this);

    internal void RaiseSelection() => Raise(nameof(IsSelected));

    public Command Primary { get; }
    public Command PauseResume { get; }
    public Command CancelJob { get; }
    public Command Repair { get; }
    public Command Uninstall { get; }
    public Command OpenInstallFolder { get; }
    public Command OpenSettings { get; }
    public Command ReportBug { get; }
    /// <summary>
    /// Offered only when the config has a bug-report setting and the game is published.
    /// </summary>
    public bool CanReportBug => hub.Config.BugReports is not null && !Game.Unpublished;
    public Command CloseSettings { get; }
    public Command OpenPage { get; }

    public GameState State
    {
        get => state;
        set
        {
            // Nothing is raised when the state is unchanged. Otherwise every state-derived
            // property and command is refreshed, and the shell's download list is told to redraw.
            if (!Set(ref state, value)) return;
            Raise(nameof(PrimaryLabel), nameof(PrimaryEnabled), nameof(IsBusy), nameof(ShowProgress),
                nameof(IsPaused), nameof(StatusText), nameof(IsPlayable), nameof(IsInstalled),
                nameof(PauseLabel), nameof(HasError), nameof(IsIndeterminate), nameof(IsTransferring),
                nameof(BadgeText), nameof(HasBadge), nameof(BadgeIsUpdate), nameof(ListStatus),
                nameof(CanQuickAct), nameof(ShowCheckIcon), nameof(ShowDownloadIcon),
                nameof(DockInfoText), nameof(IsRunning), nameof(CanOpenInstallFolder));
            foreach (var command in new[] { Primary, Repair, Uninstall, OpenInstallFolder })
                command.Refresh();
            Raise(nameof(MoveTargets));
            Raise(nameof(CanSelectBuild), nameof(CanSelectBranch));
            shell.Downloads.Refresh();
        }
    }

    public double Progress { get => progress; set => Set(ref progress, value); }
    /// <summary>
    /// The list status and the badge embed the progress text, so they are re-raised with it.
    /// </summary>
    public string ProgressText { get => progressText; set { Set(ref progressText, value); Raise(nameof(ListStatus), nameof(BadgeText), nameof(HasBadge)); } }
    public string DetailText { get => detailText; set => Set(ref detailText, value); }
    public string ErrorText { get => errorText; set { Set(ref errorText, value); Raise(nameof(HasError)); } }
    /// <summary>
    /// An error shows only while in the Error state and with a message to display.
    /// </summary>
    public bool HasError => State == GameState.Error && ErrorText.Length > 0;
    public string RepairText { get => repairText; set => Set(ref repairText, value); }

    /// <summary>
    /// Paused counts as busy, so a paused job still blocks launching, moving, uninstalling and
    /// build or branch changes.
    /// </summary>
    public bool IsBusy => State is GameState.Queued or GameState.Downloading or GameState.Verifying or GameState.Installing or GameState.Paused;
    public bool ShowProgress => IsBusy;
    public bool IsTransferring => State == GameState.Downloading;
    public bool IsIndeterminate => State is GameState.Queued or GameState.Verifying or GameState.Installing;
    public bool IsPaused => State == GameState.Paused;
    public bool IsPlayable => State is GameState.Ready or GameState.Running;
    public bool IsRunning => State == GameState.Running;
    /// <summary>
    /// For add-ons this needs the add-on state file to have loaded; for games it needs the branch
    /// layout's install state. In both cases the state must not be NotInstalled or ComingSoon.
    /// </summary>
    public bool IsInstalled =>
        (IsAddon ? addonState is not null : installed is not null)
        && State is not (GameState.NotInstalled or GameState.ComingSoon);
    public string PauseLabel => Localizer.Current[IsPaused ? "action.resume" : "action.pause"];

    /// <summary>
    /// Checking and any unlisted state fall back to the "checking" label.
    /// </summary>
    public string PrimaryLabel => Localizer.Current[State switch
    {
        GameState.ComingSoon => "state.comingSoon",
        GameState.NotInstalled => IsAddon ? "action.installAddon" : "action.install",
        GameState.UpdateAvailable => "action.update",
        GameState.Ready => IsAddon ? "state.addonInstalled" : "action.play",
        GameState.Running => "state.running",
        GameState.Queued => "state.queued",
        GameState.Downloading => "state.downloading",
        GameState.Paused => "action.resume",
        GameState.Installing => "state.installing",
        GameState.Verifying => "state.verifying",
        GameState.Unavailable => "state.unavailable",
        GameState.Error => "action.retry",
        _ => "state.checking",
    }];

    /// <summary>
    /// A Ready add-on has nothing to launch, so its primary button is disabled. Queued and the
    /// other busy states (except Paused, which resumes) are disabled too.
    /// </summary>
    public bool PrimaryEnabled =>
        !IsOperating && !IsMoving &&
        (State is GameState.NotInstalled or GameState.Paused or GameState.UpdateAvailable or GameState.Error
         || (State == GameState.Ready && !IsAddon));

    public string StatusText => State switch
    {
        GameState.ComingSoon => Localizer.Current["status.comingSoon"],
        GameState.Ready => Localizer.Current.Format("status.installed", InstalledVersion),
        GameState.UpdateAvailable => Localizer.Current.Format("status.update", InstalledVersion, Manifest?.Version ?? ""),
        GameState.NotInstalled when IsAddon && SelectedHost is null => Localizer.Current["addon.noHost"],
        GameState.NotInstalled => Manifest is not null ? Localizer.Current.Format("status.available", Manifest.Version, DownloadSize)
            : Localizer.Current["status.notInstalled"],
        GameState.Unavailable => UsesProton && hub.SelectedProton is null
            ? Localizer.Current["proton.missing"] : Localizer.Current["error.platform"],
        GameState.Running => Localizer.Current["state.running"],
        GameState.Checking => Localizer.Current["state.checking"],
        _ => PrimaryLabel,
    };

    private string InstalledVersion => (IsAddon ? addonState?.Version : installed?.Version) ?? "";
    public string DownloadSizeText => DownloadSize;

    /// <summary>
    /// Add-ons look up their flavour's file key, or "any"; games look up the install platform. The
    /// result is empty when no manifest is loaded or the key is absent.
    /// </summary>
    private string DownloadSize => Manifest?.Files.TryGetValue(IsAddon ? AddonFileKey : InstallPlatform, out var f) == true
        ? Formatting.Bytes(f.Bytes) : "";

    /// <summary>
    /// Prefers the live manifest and otherwise uses the cached one; empty when neither exists.
    /// </summary>
    public string VersionText => (Manifest ?? displayManifest) is { } m
        ? Localizer.Current.Format("game.version", m.Version) : "";

    public string InstallFolder => IsAddon ? addonState?.AddonsPath ?? "" : hub.BranchLayout(Id, ActiveBranch, InstallPlatform).Root;
    /// <summary>
    /// Besides the idle checks, the folder must exist, and for games the branch layout must report
    /// an install, so a leftover folder alone does not enable the command.
    /// </summary>
    public bool CanOpenInstallFolder =>
        !IsMoving && !IsOperating && IsInstalled && Directory.Exists(InstallFolder)
        && (IsAddon || hub.BranchLayout(Id, ActiveBranch, InstallPlatform).IsInstalled);

    private void OpenInstalledFolder()
    {
        if (!CanOpenInstallFolder) return;
        try
        {
            // Shell execution opens the folder in the system file manager. The returned Process,
            // which may be null, is not tracked and is disposed at once.
            Process.Start(new ProcessStartInfo(InstallFolder) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception error)
        {
            hub.Log.Error("open install folder", error);
            shell.Toast(Localizer.Current["error.openInstallFolder"]);
        }
    }

    /// <summary>
    /// Art and news loading runs alongside the manifest check; neither waits for the other.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancel)
    {
        await Task.WhenAll(
            LoadContentAsync(cancel),
            CheckForUpdateAsync(cancel));
    }

    public async Task LoadContentAsync(CancellationToken cancel)
    {
        // The cached manifest is shown first, so the version appears before any network reply.
        displayManifest = hub.ReadCachedManifest(Game);
        Raise(nameof(VersionText));

        var art = Game.Art;
        await Task.WhenAll(
            LoadImage(art.Cover, b => Cover = b, 600, cancel),
            LoadImage(art.Icon, b => IconImage = b, 128, cancel),
            LoadImage(art.Logo, b => Logo = b, 1000, cancel),
            LoadImage(art.Capsule, b => Capsule = b, 640, cancel),
            LoadSlidesAsync(cancel),
            Game.Unpublished ? Task.CompletedTask : LoadNewsAsync(cancel));
    }

    /// <summary>
    /// Hero image first, then screenshots. Each decoded image fills its own slot in a fixed-size
    /// array, and Slides is rebuilt from the non-null slots. Example: with three URLs where the
    /// second arrives first, Slides is [second], then [first, second] once the first arrives. The
    /// assignments run on the UI thread through LoadImage.
    /// </summary>
    private async Task LoadSlidesAsync(CancellationToken cancel)
    {
        var urls = new List<string>();
        if (Game.Art.Hero is not null) urls.Add(Game.Art.Hero);
        urls.AddRange(Game.Art.Screenshots);

        var loaded = new Bitmap?[urls.Count];
        await Task.WhenAll(urls.Select((u, i) => LoadImage(u, b =>
        {
            loaded[i] = b;
            // Preserve order: gaps, if any, are skipped but positions are kept.
            Slides = loaded.OfType<Bitmap>().ToList();
            shell.RaiseBackdrop();
        }, 1920, cancel)));
    }

    /// <summary>
    /// Skips the feed if it is null, if the definition changed during the await, or if it is
    /// byte-identical to the last one applied.
    /// </summary>
    private async Task LoadNewsAsync(CancellationToken cancel, bool revalidate = true)
    {
        int revision = contentRevision;
        var feed = await hub.LoadNewsAsync(Game, cancel, revalidate);
        if (feed is null || revision != contentRevision) return;
        var digest = Json.Serialize(feed);
        if (lastNews is not null && lastNews.SequenceEqual(digest)) return;
        lastNews = digest;
        // Items are sorted newest first, and dates that fail to parse sort last as
        // DateTimeOffset.MinValue. A card whose item serializes identically to an existing card is
        // reused, which keeps its loaded image.
        var current = feed.Items
            .OrderByDescending(i => DateTimeOffset.TryParse(i.Date, out var d) ? d : DateTimeOffset.MinValue)
            .Select(i => AllNews.FirstOrDefault(old => Json.Serialize(old.Item).SequenceEqual(Json.Serialize(i)))
                       ?? new NewsCardViewModel(i, language))
            .ToList();
        AllNews = current;
        // The newest patch item becomes PatchNotes. The three newest other items are reconciled
        // into News in place, and images are then loaded only for cards that still lack one.
        PatchNotes = current.FirstOrDefault(i => i.IsPatch);
        ShellViewModel.Reconcile(News,
            current.Where(i => !i.IsPatch).Take(3).ToList());
        Raise(nameof(HasNews), nameof(PatchNotes), nameof(HasPatchNotes), nameof(HasNewsArea),
              nameof(PatchColumn), nameof(PatchMaxWidth), nameof(PatchAlignment));
        await Task.WhenAll(News.Where(n => n.Image is null)
            .Select(n => LoadImage(n.ImageUrl, b => n.Image = b, 800, cancel)));
    }

    /// <summary>One asset changed; reload it only if it belongs to this game.</summary>
    internal async Task RefreshContentAsync(string url, CancellationToken cancel)
    {
        // The checks are separate ifs because one URL can serve several roles, for example as both
        // cover and capsule. The news reload passes revalidate as false.
        if (url == Game.News)
            await LoadNewsAsync(cancel, revalidate: false);

        var art = Game.Art;
        if (url == art.Cover) await LoadImage(url, b => Cover = b, 600, cancel);
        if (url == art.Icon) await LoadImage(url, b => IconImage = b, 128, cancel);
        if (url == art.Logo) await LoadImage(url, b => Logo = b, 1000, cancel);
        if (url == art.Capsule) await LoadImage(url, b => Capsule = b, 640, cancel);
        if (url == art.Hero || art.Screenshots.Contains(url))
            await LoadSlidesAsync(cancel);

        foreach (var card in AllNews.Where(n => n.ImageUrl == url))
            await LoadImage(url, b => card.Image = b, 800, cancel);
    }

    /// <summary>Loads a news picture on first display; shared by cards and the viewer.</summary>
    public Task EnsureNewsImageAsync(NewsCardViewModel card, CancellationToken cancel = default)
    {
        if (card.Image is not null) return Task.CompletedTask;
        return LoadImage(card.ImageUrl, b => card.Image = b, 1200, cancel);
    }

    /// <summary>
    /// Shared loader. A null URL does nothing. The bytes come through hub's image cache with a
    /// one-day age, are decoded off the UI thread at the given width, and are assigned on the UI
    /// thread only if contentRevision is unchanged; otherwise the bitmap is disposed. Failures
    /// other than cancellation are logged as warnings and leave the previous image in place.
    /// </summary>
    private async Task LoadImage(string? url, Action<Bitmap?> assign, int decodeWidth, CancellationToken cancel)
    {
        if (url is null) return;
        int revision = contentRevision;
        try
        {
            var data = await hub.CachedImageAsync(url, TimeSpan.FromDays(1), cancel);
            var bitmap = await Task.Run(() =>
            {
                using var stream = new MemoryStream(data);
                return Bitmap.DecodeToWidth(stream, decodeWidth);
            }, cancel);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (revision == contentRevision) assign(bitmap);
                else bitmap.Dispose();
            });
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            hub.Log.Warn($"{Id}: art {url}: {error.Message}");
        }
    }

    /// <summary>
    /// Unpublished games skip the network and only recompute their state. The branch is captured
    /// before the awaits, so a result that arrives after the user switched branches is thrown away
    /// and the newer selection's own check applies.
    /// </summary>
    public async Task CheckForUpdateAsync(CancellationToken cancel = default)
    {
        if (Game.Unpublished)
        {
            RefreshState();
            return;
        }
        string requestedBranch = ActiveBranch;
        try
        {
            var current = await hub.CurrentGameAsync(Id, cancel);
            var release = await hub.LoadGameReleaseAsync(current, requestedBranch, cancel);
            if (requestedBranch != ActiveBranch)
                return;
            // Manifest, branch, release URL and ticket flag are set together. Build choices,
            // hosts, realms and packs are then recomputed from them.
            Manifest = release.Manifest;
            loadedBranch = requestedBranch;
            releaseUrl = release.ReleaseUrl;
            ticketedRelease = release.Ticketed;
            RefreshBuildChoices();
            if (IsAddon) DetectHosts();
            if (IsOnline) await LoadRealmsAsync(cancel);
            foreach (var pack in Packs) pack.Refresh();
            Raise(nameof(VersionText), nameof(DockInfoText));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Errors for a branch that is no longer active are ignored as well.
            if (requestedBranch != ActiveBranch)
                return;
            hub.Log.Warn($"{Id}: manifest: {error.Message}");
            // Keep whatever was installed; only report a hard error when there is
            // nothing to play with.
            if (installed is null)
            {
                ErrorText = Formatting.Problem(error);
                State = GameState.Error;
                return;
            }
        }
        RefreshState();
    }

    /// <summary>
    /// Works out the state from the manifest and the disk. Installed data and pack flags are
    /// refreshed even while busy or running, but the state is then left alone. Unavailable: the
    /// manifest lacks this platform and nothing is installed, or Proton is needed without a
    /// runtime. No install: Checking, NotInstalled, or Error kept. Example: manifest 2.0 with this
    /// platform's file, installed 1.0, gives UpdateAvailable. A release without this platform's
    /// file over an install stays Ready.
    /// </summary>
    public void RefreshState()
    {
        if (Game.Unpublished) { State = GameState.ComingSoon; Raise(nameof(StatusText)); return; }
        if (IsAddon) { RefreshAddonState(); return; }
        RefreshBuildChoices();
        var layout = hub.BranchLayout(Id, ActiveBranch, InstallPlatform);
        installed = layout.IsInstalled ? layout.LoadState() : null;
        foreach (var pack in Packs)
        {
            pack.IsInstalled = installed?.Packs.ContainsKey(pack.Id) == true;
            pack.Refresh();
        }

        if (IsBusy || State == GameState.Running) return;
        if ((Manifest is not null && !Manifest.Files.ContainsKey(InstallPlatform) && installed is null)
            || (UsesProton && hub.SelectedProton is null))
            State = GameState.Unavailable;
        else if (installed is null)
            State = Manifest is null && State == GameState.Error ? GameState.Error
                : Manifest is null ? GameState.Checking : GameState.NotInstalled;
        else if (Manifest is not null && Manifest.Version != installed.Version && Manifest.Files.ContainsKey(InstallPlatform))
            State = GameState.UpdateAvailable;
        else
            State = GameState.Ready;
        Raise(nameof(StatusText), nameof(VersionText), nameof(InstallFolder), nameof(CanOpenInstallFolder));
        OpenInstallFolder.Refresh();
    }

    /// <summary>
    /// Playing an installed game needs no account check; every other action does. An Error with no
    /// manifest re-runs the check instead of installing. NotInstalled, UpdateAvailable and Error
    /// with a manifest fall through to a queued install.
    /// </summary>
    private async Task PrimaryAsync()
    {
        if (IsOperating || IsMoving || (State != GameState.Ready && !HasRequiredAccount()))
            return;
        switch (State)
        {
            case GameState.Ready:
                await PlayAsync(); return;
            case GameState.Paused:
                Resume(); return;
            case GameState.Error when Manifest is null:
                State = GameState.Checking;
                await CheckForUpdateAsync();
                return;
        }
        // The manifest only gates the action. The queued job fetches a fresh definition and
        // release when it runs, so it installs whatever is current then, while the platform,
        // branch and layout stay fixed at click time.
        if (Manifest is not { } manifest) return;
        if (IsAddon) { EnqueueAddonInstall(manifest); return; }
        var platform = InstallPlatform;
        string branch = ActiveBranch;
        var layout = hub.BranchLayout(Id, ActiveBranch, platform);
        Enqueue(async (ct, p) =>
        {
            var current = await hub.FreshGameAsync(Id, ct);
            var release = await hub.LoadGameReleaseAsync(current, branch, ct);
            await hub.Installer.InstallAsync(layout, release.ReleaseUrl, release.Manifest,
                platform, p, ct, ArchiveUrlFor(release.Ticketed, branch),
                current.MutablePaths, current.DeltaPatching);
            hub.RecordInstall(Id, hub.Layout(Id));
        });
    }

    internal Task PlayAsync() => PlayAsync((InviteJoin?)null);

    /// <summary>
    /// hub decides the platform from the game, the manifest and the branch. UsesProton is true
    /// whenever that differs from the host platform.
    /// </summary>
    public string InstallPlatform => hub.PlatformFor(Game, Manifest, ActiveBranch);
    public bool UsesProton => InstallPlatform != hub.Platform;

    public int? RunningProcessId { get; private set; }

    /// <summary>
    /// IsOperating covers the whole async start, so a second click cannot launch twice. On success
    /// the state is Running, and a background task waits for the process to exit.
    /// </summary>
    internal async Task PlayAsync(InviteJoin? invite)
    {
        if (IsOperating || IsMoving || IsBusy || IsRunning)
            return;
        IsOperating = true;
        // Taken here, not at Start: starting can sign in first, which is async.
        var relay = shell.TakeRelay(Id);
        try
        {
            var process = await LaunchSession.StartAsync(
                hub, Game, hub.ActiveAuth, SelectedRealm?.Realm, invite,
                relay?.Environment);
            State = GameState.Running;
            RunningProcessId = process.Id;
            shell.OnGameLaunched(this, process.Id);
            var reply = relay?.ReplyId;
            if (reply is not null)
                PlayRelay.Report(hub.DataRoot, reply, PlayStatus.Started, process.Id);
            // After exit, the relay is told, there is a 500 ms pause, and then on the UI thread
            // the state is set to Checking before RefreshState. RefreshState returns early while
            // the state is Running, so the Checking step is what lets it recompute.
            _ = Task.Run(async () =>
            {
                await process.WaitForExitAsync();
                process.Dispose();
                RunningProcessId = null;
                if (relay?.ReplyId is { } exited)
                    PlayRelay.Report(hub.DataRoot, exited, PlayStatus.Exited);
                await Task.Delay(500);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    State = GameState.Checking;
                    RefreshState();
                    shell.OnGameExited(this);
                });
            });
        }
        catch (Exception error)
        {
            // A failed launch still reports Exited to the relay, so the requester sees the session
            // end.
            if (relay?.ReplyId is { } failed)
                PlayRelay.Report(hub.DataRoot, failed, PlayStatus.Exited);
            hub.Log.Error(Id + ": launch", error);
            ErrorText = Formatting.Problem(error);
            RefreshState();
            shell.Toast(ErrorText);
        }
        finally
        {
            IsOperating = false;
        }
    }

    #region Transfers

    /// <summary>
    /// The queued work. It is kept until the job succeeds, fails or is cancelled, so Resume can
    /// queue it again after a pause.
    /// </summary>
    private Func<CancellationToken, IProgress<InstallProgress>, Task>? pendingJob;
    /// <summary>
    /// Token source of the job that is running now; null when nothing is running.
    /// </summary>
    private CancellationTokenSource? job;
    /// <summary>
    /// Tells a pause apart from a cancel when RunJobAsync catches OperationCanceledException.
    /// </summary>
    private bool pauseRequested;

    /// <summary>
    /// Clears the error, progress and texts from any earlier job before queueing.
    /// </summary>
    private void Enqueue(Func<CancellationToken, IProgress<InstallProgress>, Task> work)
    {
        pendingJob = work;
        ErrorText = "";
        Progress = 0;
        ProgressText = DetailText = "";
        State = GameState.Queued;
        shell.Downloads.Enqueue(this);
    }

    /// <summary>
    /// Runs the pending job, or just recomputes state if it was cancelled before it started.
    /// Progress&lt;T&gt; calls its handler on the synchronization context captured at construction.
    /// The ReferenceEquals filter drops late reports from an earlier run, so they cannot overwrite
    /// this job's display.
    /// </summary>
    internal async Task RunJobAsync()
    {
        var work = pendingJob;
        if (work is null) { RefreshState(); return; }
        var thisJob = job = new CancellationTokenSource();
        pauseRequested = false;
        State = GameState.Downloading;

        var progress = new Progress<InstallProgress>(p =>
        {
            if (ReferenceEquals(job, thisJob)) OnProgress(p);
        });
        try
        {
            // On success the job is dropped, the state recomputed, and the shell told that the
            // install finished.
            await Task.Run(() => work(thisJob.Token, progress), thisJob.Token);
            pendingJob = null;
            State = GameState.Checking;
            RefreshState();
            shell.SteamLibraryChanged();
            shell.OnJobFinished(this);
            shell.Downloads.Finish(this);
        }
        catch (OperationCanceledException) when (pauseRequested)
        {
            State = GameState.Paused;
            DetailText = Localizer.Current["state.paused"];
        }
        catch (OperationCanceledException)
        {
            pendingJob = null;
            State = GameState.Checking;
            RefreshState();
        }
        catch (Exception error)
        {
            hub.Log.Error(Id + ": job", error);
            pendingJob = null;
            ErrorText = Formatting.Problem(error);
            State = GameState.Error;
            shell.Toast(ErrorText);
            shell.Downloads.Finish(this);
        }
        finally
        {
            // Always disposes and clears the token source, and releases every pack's busy flag.
            job.Dispose();
            job = null;
            foreach (var pack in Packs) pack.IsBusy = false;
        }
    }

    /// <summary>
    /// Maps each installer phase to a state and texts. The download detail joins received/total,
    /// speed and ETA, dropping empty parts. A fraction of 0.42 formats with "P0" in the UI culture,
    /// which is 42% in English. Unknown phases show as Installing with no percentage.
    /// </summary>
    private void OnProgress(InstallProgress p)
    {
        switch (p.Phase)
        {
            case InstallPhase.Downloading:
                State = GameState.Downloading;
                Progress = p.Transfer.Fraction;
                ProgressText = p.Transfer.Fraction.ToString("P0", Localizer.Current.Culture);
                DetailText = string.Join("  ·  ", new[]
                {
                    Formatting.Bytes(p.Transfer.Received) + " / " + Formatting.Bytes(p.Transfer.Total),
                    Formatting.Speed(p.Transfer.BytesPerSecond),
                    Formatting.Eta(p.Transfer.Eta),
                }.Where(s => s.Length > 0));
                break;
            case InstallPhase.Scanning:
                State = GameState.Verifying;
                DetailText = "";
                break;
            case InstallPhase.Extracting:
                State = GameState.Installing;
                Progress = p.Transfer.Fraction;
                ProgressText = p.Transfer.Fraction.ToString("P0", Localizer.Current.Culture);
                DetailText = Formatting.Bytes(p.Transfer.Received) + " / " + Formatting.Bytes(p.Transfer.Total);
                break;
            default:
                State = GameState.Installing;
                ProgressText = "";
                DetailText = Localizer.Current["state.installing"];
                break;
        }
        shell.Downloads.Refresh();
    }

    /// <summary>
    /// A queued job is only marked Paused, since there is nothing to cancel yet and pendingJob
    /// stays. A running job is cancelled with pauseRequested set, so RunJobAsync keeps it.
    /// </summary>
    public void Pause()
    {
        if (State == GameState.Queued)
        {
            State = GameState.Paused;
            shell.Downloads.Refresh();
            return;
        }
        if (job is not null)
        {
            pauseRequested = true;
            job.Cancel();
        }
    }

    /// <summary>
    /// With no pending job there is nothing to resume, so the state is recomputed instead.
    /// </summary>
    public void Resume()
    {
        if (pendingJob is null)
        {
            RefreshState();
            return;
        }
        State = GameState.Queued;
        shell.Downloads.Enqueue(this);
    }

    /// <summary>
    /// A running job is cancelled through its token, and RunJobAsync does the cleanup; clearing
    /// pauseRequested makes that a real cancel. A queued or paused job is dropped here, and any
    /// repair wait is cancelled so that RepairAsync stops waiting.
    /// </summary>
    public void Cancel()
    {
        pauseRequested = false;
        if (job is not null)
        {
            job.Cancel();
            return;
        }
        pendingJob = null;
        repairWait?.TrySetCanceled();
        State = GameState.Checking;
        RefreshState();
        shell.Downloads.Remove(this);
    }

    #endregion

    #region Packs

    /// <summary>
    /// Requires an installed, idle game with a manifest and the required account. Removing a pack
    /// happens at once, not through the queue. Installing one is queued and looks the pack up again
    /// in the fresh definition, throwing if it was withdrawn.
    /// </summary>
    public void TogglePack(PackViewModel pack)
    {
        if (!IsInstalled || IsBusy || IsOperating || IsMoving || Manifest is null || !HasRequiredAccount()) return;
        if (pack.IsInstalled)
        {
            try { hub.Installer.RemovePack(hub.BranchLayout(Id, ActiveBranch, InstallPlatform), pack.Id); }
            catch (Exception error) { hub.Log.Error(Id + ": remove pack " + pack.Id, error); shell.Toast(Formatting.Problem(error)); }
            RefreshState();
            return;
        }

        pack.IsBusy = true;
        var layout = hub.BranchLayout(Id, ActiveBranch, InstallPlatform);
        var branch = ActiveBranch;
        Enqueue(async (ct, p) =>
        {
            var current = await hub.FreshGameAsync(Id, ct);
            var release = await hub.LoadGameReleaseAsync(current, branch, ct);
            var definition = current.Packs.FirstOrDefault(x => x.Id == pack.Id)
                             ?? throw new InvalidOperationException("pack is no longer available");
            await hub.Installer.InstallPackAsync(layout, release.ReleaseUrl, release.Manifest,
                definition, p, ct, ArchiveUrlFor(release.Ticketed, branch));
        });
    }

    #endregion

    #region Repair

    /// <summary>
    /// The TaskCompletionSource carries the installer's result back from the queued job, so this
    /// method can report it after the job has run.
    /// </summary>
    private async Task RepairAsync()
    {
        if (IsOperating || IsMoving || !HasRequiredAccount())
            return;
        if (Manifest is not { } manifest) return;
        if (IsAddon) { EnqueueAddonInstall(manifest); return; } // an add-on is repaired by installing it again
        var layout = hub.BranchLayout(Id, ActiveBranch, InstallPlatform);
        RepairText = Localizer.Current["repair.running"];
        var tcs = repairWait = new TaskCompletionSource<RepairResult>();
        string branch = ActiveBranch;
        Enqueue(async (ct, p) =>
        {
            try
            {
                var current = await hub.FreshGameAsync(Id, ct);
                var release = await hub.LoadGameReleaseAsync(current, branch, ct);
                tcs.TrySetResult(await hub.Installer.RepairAsync(layout, release.ReleaseUrl,
                    release.Manifest, p, ct, ArchiveUrlFor(release.Ticketed, branch),
                    current.MutablePaths, current.DeltaPatching));
            }
            // A pause keeps the job for Resume, which runs it again and completes the wait then.
            catch (Exception error) when (!pauseRequested)
            {
                tcs.TrySetException(error);
                throw;
            }
        });
        try
        {
            var result = await tcs.Task;
            // A negative Repaired count means the build was reinstalled, and zero means clean.
            // Example: Repaired 3 of Checked 120 formats "repair.fixed" with 3 and 120.
            RepairText = result.Repaired switch
            {
                < 0 => Localizer.Current["repair.reinstalled"],
                0 => Localizer.Current.Format("repair.clean", result.Checked),
                _ => Localizer.Current.Format("repair.fixed", result.Repaired, result.Checked),
            };
        }
        catch (OperationCanceledException) { RepairText = ""; }
        catch (Exception error) { RepairText = Formatting.Problem(error); }
    }
    /// <summary>The last repair's wait; Cancel ends it when the queued repair never ran.</summary>
    private TaskCompletionSource<RepairResult>? repairWait;
    #endregion

    /// <summary>
    /// Passes when the game needs no sign-in or the active auth has the required name. Otherwise it
    /// shows a toast and returns false, so callers just return.
    /// </summary>
    private bool HasRequiredAccount()
    {
        if (!Game.RequiresSignIn || hub.ActiveAuth?.Name == "garvetra")
            return true;
        shell.Toast(Localizer.Current["signin.garvetra"]);
        return false;
    }

    #region Uninstall

    /// <summary>
    /// IsOperating is held across the whole uninstall, and is released even if an exception
    /// escapes.
    /// </summary>
    private async Task UninstallAsync()
    {
        if (IsOperating || IsBusy || IsRunning || IsMoving) return;
        IsOperating = true;
        try
        {
            await UninstallCoreAsync();
        }
        finally
        {
            IsOperating = false;
        }
    }

    private async Task UninstallCoreAsync()
    {
        // An add-on is removed through its state file. A failure shows a toast and recomputes
        // state without first going through Checking.
        if (IsAddon)
        {
            try { await Task.Run(() => hub.Addons.Uninstall(hub.AddonStateFile(Id))); }
            catch (Exception error) { hub.Log.Error(Id + ": uninstall", error); shell.Toast(Formatting.Problem(error)); RefreshState(); return; }
            State = GameState.Checking;
            RefreshState();
            return;
        }
        var layout = hub.BranchLayout(Id, ActiveBranch, InstallPlatform);
        try { await Task.Run(() => hub.Installer.Uninstall(layout)); }
        catch (Exception error) { hub.Log.Error(Id + ": uninstall", error); shell.Toast(Formatting.Problem(error)); RefreshState(); return; }

        // After a game uninstall, the desktop entry is removed. The chosen install folder is
        // cleared only when no branch or platform build of the game remains.
        PlatformSetup.RemoveDesktopEntry(hub.Config.AppId, Id);
        // Once nothing is installed any more, forget an explicitly chosen folder.
        if (!hub.HasAnyInstall(Id))
        {
            hub.Settings.For(Id).InstallFolder = null;
            hub.SaveSettings();
        }
        State = GameState.Checking;
        RefreshState();
        shell.SteamLibraryChanged();
    }

    #endregion

    #region Move

    public IReadOnlyList<MoveTarget> MoveTargets
    {
        get
        {
            var targets = new List<MoveTarget>();
            // Built fresh on each read, with new commands, so the current library flag reflects
            // hub.LibraryOf each time the "Move to" menu opens.
            targets.AddRange(hub.Libraries.Select(l => new MoveTarget(
                l,
                hub.LibraryOf(Id) is { } current && HubServices.SamePath(current, l),
                new Command(() => MoveToLibraryAsync(l), () => !IsBusy && !IsOperating && State != GameState.Running && !IsMoving))));
            // The last entry asks for a new folder and moves there only if one was picked.
            targets.Add(new MoveTarget(
                Localizer.Current["settings.newLibrary"],
                false,
                new Command(async () => { if (await shell.PickLibraryAsync() is { } folder) await MoveToLibraryAsync(folder); },
                    () => !IsBusy && !IsOperating && State != GameState.Running && !IsMoving)));
            return targets;
        }
    }

    /// <summary>
    /// Falls back to the parent of the install folder when hub has no library recorded for the
    /// game.
    /// </summary>
    public string LibraryText => hub.LibraryOf(Id) ?? Path.GetDirectoryName(InstallFolder) ?? "";

    public bool IsMoving
    {
        get => moving;
        private set
        {
            // Moving disables every file-touching action, and the pack commands re-check as well.
            if (!Set(ref moving, value)) return;
            Raise(nameof(MoveTargets), nameof(CanSelectBuild), nameof(CanSelectBranch), nameof(PrimaryEnabled), nameof(CanQuickAct), nameof(CanOpenInstallFolder));
            foreach (var command in new[] { Primary, Repair, Uninstall, OpenInstallFolder })
                command.Refresh();
            foreach (var pack in Packs) pack.Refresh();
        }
    }

    internal void RaiseLibrary()
    {
        Raise(nameof(MoveTargets), nameof(LibraryText), nameof(InstallFolder), nameof(CanOpenInstallFolder));
        OpenInstallFolder.Refresh();
    }

    /// <summary>
    /// The target is &lt;library&gt;/&lt;Id&gt;, using the game's whole layout root rather than one
    /// branch build. Files move only when the old root exists and something is installed, and an
    /// existing target folder is refused. The setting is updated afterwards, even when nothing
    /// moved, so later installs land there. A failed move returns before the setting changes.
    /// </summary>
    public async Task MoveToLibraryAsync(string library)
    {
        if (IsOperating || IsBusy || IsRunning || IsMoving) return;
        var target = Path.Combine(library, Id);
        var old = hub.Layout(Id);
        if (HubServices.SamePath(old.Root, target)) return;

        if (Directory.Exists(old.Root) && hub.HasAnyInstall(Id))
        {
            if (Directory.Exists(target)) { shell.Toast(Localizer.Current["error.folderExists"]); return; }
            IsMoving = true;
            try { await Task.Run(() => MoveDirectory(old.Root, target)); }
            catch (Exception error) { hub.Log.Error("move install", error); shell.Toast(Formatting.Problem(error)); return; }
            finally { IsMoving = false; }
        }

        hub.Settings.For(Id).InstallFolder = target;
        hub.SaveSettings();
        // Each installed build's pack targets are rewritten from the old root to the new one. A
        // failure here only shows a toast, because the files have already moved.
        try { foreach (var build in hub.Installs(Id)) GameInstaller.MovePackTargets(build, old.Root, target); }
        catch (Exception error) { hub.Log.Error("move install", error); shell.Toast(Formatting.Problem(error)); }
        RefreshState();
        shell.RefreshLibraries();
    }
    /// <summary>
    /// Tries a rename first. Directory.Move throws IOException across volumes, among other cases,
    /// and then the tree is copied. Directories, including empty ones, are created before files.
    /// File.Copy does not overwrite. The source is deleted only after every copy succeeds, so a
    /// failed copy leaves the source in place.
    /// </summary>
    private static void MoveDirectory(string from, string to)
    {
        try
        {
            Directory.Move(from, to);
            return;
        }
        catch (IOException)
        {
            // Different drive: copy then remove.
        }
        foreach (var directory in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)));
        Directory.Delete(from, true);
    }

    #endregion

    #region Library & row

    /// <summary>
    /// The kind strings are compared exactly; anything other than "addon" counts as standalone.
    /// </summary>
    public bool IsAddon => Game.Kind == "addon";
    public bool IsOnline => Game.Kind == "online";
    public bool IsComingSoon => Game.Unpublished;
    public bool IsStandalone => !IsAddon;

    /// <summary>Short label for the cover; empty hides the badge.</summary>
    public string BadgeText => State switch
    {
        GameState.ComingSoon => Localizer.Current["badge.soon"],
        GameState.UpdateAvailable => Localizer.Current["badge.update"],
        GameState.Ready or GameState.Running => Localizer.Current["badge.installed"],
        _ => IsBusy ? (ProgressText.Length > 0 ? ProgressText : Localizer.Current["badge.queued"]) : "",
    };

    public bool HasBadge => BadgeText.Length > 0;

    /// <summary>The first secondary line in the library: status first, kind when idle.</summary>
    public string ListStatus => State switch
    {
        _ when IsBusy => (PrimaryLabel + " " + ProgressText).Trim(),
        GameState.ComingSoon => Localizer.Current["list.soon"],
        GameState.UpdateAvailable => Localizer.Current["list.update"],
        GameState.Ready => IsAddon ? Localizer.Current["list.installed"] : Localizer.Current["list.ready"],
        GameState.Running => Localizer.Current["state.running"],
        GameState.NotInstalled => Localizer.Current["list.notInstalled"],
        _ => KindText,
    };

    public bool BadgeIsUpdate => State == GameState.UpdateAvailable;

    /// <summary>The kind is shown only in the library and on the page — never on the cover.</summary>
    public string KindText => Localizer.Current["kind." + Game.Kind];
    /// <summary>
    /// Plain games and coming-soon entries show no kind chip.
    /// </summary>
    public bool HasKindChip => !IsComingSoon && Game.Kind != "game";

    public DateTimeOffset? LastPlayed => hub.Settings.For(Id).LastPlayed;

    /// <summary>Where the game sits in the default order, so a moved game can return there.</summary>
    public int CatalogIndex { get; internal set; }

    public bool IsFavorite => hub.Settings.For(Id).Favorite;
    public string FavoriteLabel => Localizer.Current[IsFavorite ? "menu.unfavorite" : "menu.favorite"];
    public Command ToggleFavorite => new(() => shell.ToggleFavorite(this));
    public Command MoveUp => new(() => shell.MoveGame(this, -1));
    public Command MoveDown => new(() => shell.MoveGame(this, 1));

    internal void RaiseFavorite() => Raise(nameof(IsFavorite), nameof(FavoriteLabel));

    /// <summary>
    /// Formats the local day and abbreviated month in the UI culture; empty if the game was never
    /// played.
    /// </summary>
    public string LastPlayedText => LastPlayed is { } when
        ? Localizer.Current.Format("library.lastPlayed", when.ToLocalTime().ToString("d MMM", Localizer.Current.Culture))
        : "";

    /// <summary>
    /// Grid image preference: capsule, then the first slide, then the cover.
    /// </summary>
    public Bitmap? FirstSlide => Capsule ?? (Slides.Count > 0 ? Slides[0] : Cover);

    public bool CanQuickAct => PrimaryEnabled && !IsComingSoon && !IsBusy;

    /// <summary>A ready add-on shows a check instead of the install affordance.</summary>
    public bool ShowCheckIcon => IsAddon && State == GameState.Ready;

    /// <summary>
    /// Joins only the non-empty parts. The branch is named only off stable, and the download size
    /// only shows while a job is active.
    /// </summary>
    public string DockInfoText => string.Join("  ·  ", new[]
    {
        VersionText,
        ActiveBranch == "stable" ? "" : BranchLabel,
        ShowProgress ? DownloadSizeText : "",
        UsesProton ? Localizer.Current["proton.badge"] : "",
    }.Where(s => s.Length > 0));

    /// <summary>The install affordance shows only when it would do something.</summary>
    public bool ShowDownloadIcon => !IsPlayable && !ShowCheckIcon && !IsComingSoon;

    private bool patchExpanded;

    /// <summary>True once the notes were expanded; collapsed notes get a fade and a toggle.</summary>
    public bool PatchExpanded
    {
        get => patchExpanded;
        set { Set(ref patchExpanded, value); Raise(nameof(PatchMaxHeight), nameof(PatchToggleLabel)); }
    }

    /// <summary>
    /// Height in layout units that collapsed patch notes are clipped to.
    /// </summary>
    public const double PatchCollapsedHeight = 190;

    /// <summary>Collapsed height constrains the notes without shrinking the card.</summary>
    public double PatchMaxHeight => PatchExpanded ? double.PositiveInfinity : PatchCollapsedHeight;

    public string PatchToggleLabel =>
        Localizer.Current[PatchExpanded ? "game.readLess" : "game.readMore"];

    public Command TogglePatch => new(() => PatchExpanded = !PatchExpanded);
    #endregion

    #region Add-ons

    public bool HasHosts => Hosts.Count > 0;
    public bool HasSeveralHosts => Hosts.Count > 1;

    public HostChoice? SelectedHost
    {
        get => selectedHost;
        set
        {
            // A selected host persists its root and flavour; clearing the selection leaves the
            // saved values as they are.
            if (!Set(ref selectedHost, value)) return;
            if (value is not null)
            {
                hub.Settings.For(Id).HostRoot = value.Install.Root;
                hub.Settings.For(Id).HostFlavour = value.Install.FlavourId;
                hub.SaveSettings();
            }
            Raise(nameof(HostPath), nameof(HostVersionText), nameof(HostCompatible), nameof(HostWarning), nameof(StatusText));
            Primary.Refresh();
        }
    }

    public string HostPath => SelectedHost?.Install.AddonsPath ?? Localizer.Current["addon.noHost"];
    public string HostName => Host?.Name.Get(language) ?? "";

    public string HostVersionText => SelectedHost?.Install.Version is { } v
        ? Localizer.Current.Format("addon.hostVersion", v) : "";

    /// <summary>
    /// No host, or a flavour the manifest does not know, counts as compatible. Only a known flavour
    /// whose version check fails raises the warning.
    /// </summary>
    public bool HostCompatible => SelectedHost is null
        || Flavour(SelectedHost.Install.FlavourId) is not { } f
        || HostDetector.IsCompatible(f, SelectedHost.Install.Version);

    public bool HostWarning => !HostCompatible;

    private HostDefinition? Host => Manifest is null ? null : hub.HostFor(Manifest);
    private AddonFlavour? Flavour(string id) => Manifest?.Addon?.Flavours.GetValueOrDefault(id);

    /// <summary>
    /// Uses the selected flavour's file key from the manifest, or "any" when no host or flavour
    /// matches.
    /// </summary>
    private string AddonFileKey => SelectedHost is not null && Flavour(SelectedHost.Install.FlavourId) is { } flavour
        ? flavour.File
        : "any";

    public Command PickHostFolder => new(PickHostFolderAsync);

    /// <summary>
    /// The remembered root is passed to the detector as an extra place to look. Only installs whose
    /// flavour the add-on manifest supports are kept, and each is labelled with the host's flavour
    /// name, or its id, and its root.
    /// </summary>
    private void DetectHosts()
    {
        if (Host is not { } host || Manifest?.Addon is not { } addon) return;

        var remembered = hub.Settings.For(Id).HostRoot;
        var found = HostDetector.Detect(host, remembered is null ? null : [remembered])
            .Where(i => addon.Flavours.ContainsKey(i.FlavourId))
            .ToList();

        Hosts.Clear();
        foreach (var install in found)
        {
            var label = host.Flavours.First(f => f.Id == install.FlavourId).Name?.Get(language)
                        ?? install.FlavourId;
            Hosts.Add(new HostChoice(install, label + "  ·  " + install.Root));
        }

        // Prefers the remembered flavour (any, if none) at the remembered root, else the first detected host.
        // Assigning through the property persists it.
        SelectedHost = Hosts.FirstOrDefault(h =>
                           h.Install.FlavourId == (hub.Settings.For(Id).HostFlavour ?? h.Install.FlavourId)
                           && SamePath(h.Install.Root, remembered))
                       ?? Hosts.FirstOrDefault();
        Raise(nameof(HasHosts), nameof(HasSeveralHosts), nameof(HostName));
    }

    /// <summary>
    /// The remembered flavour is cleared, so any supported flavour found in the picked folder can
    /// be selected. A toast warns when the folder is not detected as a host.
    /// </summary>
    private async Task PickHostFolderAsync()
    {
        if (await shell.PickFolderAsync() is not { } folder) return;
        hub.Settings.For(Id).HostRoot = folder;
        hub.Settings.For(Id).HostFlavour = null;
        hub.SaveSettings();
        DetectHosts();

        if (!Hosts.Any(h => SamePath(h.Install.Root, folder)))
            shell.Toast(Localizer.Current.Format("addon.notAHost", HostName));
        RefreshState();
    }

    /// <summary>
    /// Add-on updates compare the numeric Serial, not the version text. For example, a manifest
    /// serial of 5 over an installed serial of 3 gives UpdateAvailable. Without a state file the
    /// rules match games: Error is kept, otherwise Checking or NotInstalled.
    /// </summary>
    private void RefreshAddonState()
    {
        addonState = AddonInstaller.LoadState(hub.AddonStateFile(Id));
        if (IsBusy || State == GameState.Running) return;
        State = addonState is null
            ? Manifest is null && State == GameState.Error ? GameState.Error
              : Manifest is null ? GameState.Checking : GameState.NotInstalled
            : Manifest is not null && Manifest.Serial > addonState.Serial ? GameState.UpdateAvailable
            : GameState.Ready;
        Raise(nameof(StatusText), nameof(VersionText), nameof(HostPath), nameof(InstallFolder), nameof(CanOpenInstallFolder), nameof(BadgeText), nameof(HasBadge));
        OpenInstallFolder.Refresh();
    }

    /// <summary>
    /// Needs a selected host, which is captured now. The job refuses to install if the fresh
    /// release names a different host than the manifest seen at click time.
    /// </summary>
    private void EnqueueAddonInstall(ReleaseManifest manifest)
    {
        if (SelectedHost is not { } host)
        {
            shell.Toast(Localizer.Current.Format("addon.pickHost", HostName));
            return;
        }
        string branch = ActiveBranch;
        Enqueue(async (ct, p) =>
        {
            var current = await hub.FreshGameAsync(Id, ct);
            var release = await hub.LoadGameReleaseAsync(current, branch, ct);
            if (release.Manifest.Addon?.Host != manifest.Addon?.Host)
                throw new InvalidOperationException("addon host changed; select the host again");
            await hub.Addons.InstallAsync(hub.AddonStateFile(Id), hub.AddonDownloads,
                release.ReleaseUrl, release.Manifest, host.Install, p, ct);
        });
    }

    #endregion

    #region Online

    public bool HasRealms => Realms.Count > 0;

    public RealmChoice? SelectedRealm
    {
        get => selectedRealm;
        set
        {
            // Only a non-null realm is persisted.
            if (!Set(ref selectedRealm, value) || value is null) return;
            hub.Settings.For(Id).Realm = value.Realm.Id;
            hub.SaveSettings();
        }
    }

    private RealmChoice? selectedRealm;

    /// <summary>
    /// Rebuilds realms from the manifest's list, attaching status when the status lookup returned
    /// one. The choice order is remembered, then recommended, then first, and assigning it persists
    /// the choice. Errors are logged as warnings and leave the existing list.
    /// </summary>
    private async Task LoadRealmsAsync(CancellationToken cancel)
    {
        if (Manifest is not { } m) return;
        try
        {
            var list = await hub.LoadRealmsAsync(Game, m, cancel);
            var status = await hub.LoadRealmStatusAsync(m, cancel);
            Realms.Clear();
            foreach (var realm in list.Realms)
                Realms.Add(new RealmChoice(realm, language)
                {
                    Status = status?.Realms.GetValueOrDefault(realm.Id),
                });

            var remembered = hub.Settings.For(Id).Realm;
            SelectedRealm = Realms.FirstOrDefault(r => r.Realm.Id == remembered)
                            ?? Realms.FirstOrDefault(r => r.Realm.Recommended)
                            ?? Realms.FirstOrDefault();
            Raise(nameof(HasRealms));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            hub.Log.Warn(Id + ": realms: " + error.Message);
        }
    }

    #endregion

    #region Formatting helpers

    /// <summary>
    /// Both paths must be non-null. They are made absolute and their trailing separators trimmed,
    /// then compared case-insensitively on Windows and exactly elsewhere.
    /// </summary>
    private static bool SamePath(string? a, string? b) =>
        a is not null && b is not null &&
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    #endregion

    /// <summary>
    /// Re-raises the cover badge and last-played texts.
    /// </summary>
    internal void RaiseKind() =>
        Raise(nameof(BadgeText), nameof(HasBadge), nameof(BadgeIsUpdate), nameof(LastPlayed), nameof(LastPlayedText));
}
