using System.Runtime.InteropServices;
using System.Text.Json;
using Evnomex.Addons;
using Evnomex.Auth;
using Evnomex.Diagnostics;
using Evnomex.Install;
using Evnomex.Model;
using Evnomex.Net;
using Evnomex.Platform;
using Evnomex.Security;
using Evnomex.Social;

namespace Evnomex.Hub;

/// <summary>
/// What every screen calls as hub: the user's settings and data folder, the libraries and install
/// layouts, the signed content from the hub (catalog, releases, news, realms, images) and the
/// services behind accounts, friends, betas, Steam and running games.
/// </summary>
public sealed class HubServices
{
    private readonly object saving = new();
    private Catalog? catalog;
    private IAuthProvider? active;

    public HubServices(HubConfig config)
    {
        Config = config;
        DataRoot = DataRootOf(config);
        Directory.CreateDirectory(DataRoot);
        Log = new FileLog(Path.Combine(DataRoot, "logs", "hub.log"));
        Settings = File.Exists(SettingsFile)
            ? JsonSerializer.Deserialize<HubSettings>(File.ReadAllBytes(SettingsFile), Json.Options) ?? new()
            : new();
        Cache = new HttpCache(Http, Path.Combine(DataRoot, "cache"), config.Dev.AllowLoopbackHttp);
        Downloader = new Downloader(Http, () => Settings.BandwidthLimitKiB, config.Dev.AllowLoopbackHttp);
        Installer = new GameInstaller(Downloader, Log);
        Guest = new GuestSignIn(DataRoot, provider => active = provider);
        Garvetra = new GarvetraSignIn(config, Browser, Http, DataRoot, provider => active = provider);
        Betas = config.Betas is { Length: > 0 } betas ? new GameBetaClient(Http, new Uri(betas.TrimEnd('/') + "/"),
            async cancel => ActiveAuth is GarvetraSignIn account ? await account.TokenAsync(cancel) : null, config.Dev.AllowLoopbackHttp) : null;
        Addons = new AddonInstaller(Downloader);
        Crashes = new CrashReports(Path.Combine(DataRoot, "crashes"));
        ConsoleMode = ConsoleModes.Resolve(Settings.ConsoleMode, SteamSession);
        var steam = SteamInstall.Find();
        ProtonTools = SteamInstall.ProtonTools(steam);
        Steam = new SteamShortcuts(steam, Environment.ProcessPath ?? "");
    }

    // LocalApplicationData is $XDG_DATA_HOME (else ~/.local/share) on Linux.
    public static string DataRootOf(HubConfig config) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolderOption.Create), config.AppId);

    public HubConfig Config { get; }
    public HubSettings Settings { get; }
    /// <summary>The per-user data folder, named after Config.AppId.</summary>
    public string DataRoot { get; }
    public ILog Log { get; }
    public HttpClient Http { get; } = new();
    public HttpCache Cache { get; }
    public Downloader Downloader { get; }
    public GameInstaller Installer { get; }
    /// <summary>The effective console mode, resolved from Settings.ConsoleMode at start; the Settings page sets it live.</summary>
    public bool ConsoleMode { get; set; }

    private string SettingsFile => Path.Combine(DataRoot, "settings.json");
    private string CatalogFile => Path.Combine(DataRoot, "catalog.json");
    /// <summary>The cached manifest of the game's branch: &lt;game&gt;.json for stable, else &lt;game&gt;@&lt;branch&gt;.json.</summary>
    private string ManifestFile(string gameId, string branch) =>
        Path.Combine(DataRoot, "manifests", (branch == "stable" ? gameId : gameId + "@" + branch) + ".json");

    public void SaveSettings()
    {
        lock (saving) WriteAtomic(SettingsFile, Json.Serialize(Settings));
    }

    /// <summary>A temporary file of its own moved over the target, so a crash or a second writer never leaves half a file.</summary>
    internal static void WriteAtomic(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, data);
        File.Move(temporary, path, overwrite: true);
    }

    #region Libraries

    public string BuiltInLibrary => Path.Combine(DataRoot, "games");
    /// <summary>The default library, where new installs go.</summary>
    public string LibraryFolder => Settings.DefaultLibrary ?? BuiltInLibrary;
    /// <summary>The built-in library, the added ones and the default, each once.</summary>
    public IReadOnlyList<string> Libraries =>
        new[] { BuiltInLibrary }.Concat(Settings.Libraries).Append(LibraryFolder)
            .Aggregate(new List<string>(), (list, path) => { if (!list.Any(l => SamePath(l, path))) list.Add(path); return list; });

    /// <summary>The library whose folder holds the game's top folder; null when none does.</summary>
    public string? LibraryOf(string gameId) =>
        Path.GetDirectoryName(Layout(gameId).Root) is { } parent ? Libraries.FirstOrDefault(l => SamePath(l, parent)) : null;

    /// <summary>Registers a folder as it was picked; it is kept as a full path.</summary>
    public void AddLibrary(string folder)
    {
        if (Libraries.Any(l => SamePath(l, folder))) return;
        Settings.Libraries.Add(FullPath(folder));
        SaveSettings();
    }

    public void SetDefaultLibrary(string folder)
    {
        AddLibrary(folder);
        Settings.DefaultLibrary = SamePath(folder, BuiltInLibrary) ? null : FullPath(folder);
        SaveSettings();
    }

    private static string FullPath(string folder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

    /// <summary>The built-in library, the default one and a library that holds an installed game stay.</summary>
    public bool CanRemoveLibrary(string folder, IEnumerable<string> gameIds) =>
        !SamePath(folder, BuiltInLibrary) && !SamePath(folder, LibraryFolder)
        && !gameIds.Any(id => HasAnyInstall(id) && LibraryOf(id) is { } library && SamePath(library, folder));

    public bool RemoveLibrary(string folder, IEnumerable<string> gameIds)
    {
        if (!CanRemoveLibrary(folder, gameIds)) return false;
        Settings.Libraries.RemoveAll(l => SamePath(l, folder));
        SaveSettings();
        return true;
    }

    /// <summary>
    /// Compares full, trailing-separator-free paths, ignoring case only on Windows. Null on either
    /// side is never equal.
    /// </summary>
    public static bool SamePath(string? a, string? b) =>
        a is not null && b is not null &&
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>The game's top folder: the one it was installed into, else its folder in the default library.</summary>
    public InstallLayout Layout(string gameId) =>
        new(Settings.For(gameId).InstallFolder ?? Path.Combine(LibraryFolder, gameId));

    /// <summary>
    /// One build of the game: a branch other than stable lives under branches/&lt;branch&gt;, a
    /// build for another platform (Proton) under variants/&lt;platform&gt;.
    /// </summary>
    public InstallLayout BranchLayout(string gameId, string branch, string platform)
    {
        var root = Layout(gameId).Root;
        if (branch != "stable") root = Path.Combine(root, "branches", branch);
        if (platform != Platform) root = Path.Combine(root, "variants", platform);
        return new InstallLayout(root, branch);
    }

    /// <summary>Any branch or build of the game is installed.</summary>
    public bool HasAnyInstall(string gameId) => Installs(gameId).Any();

    /// <summary>The game's installed branches and builds.</summary>
    public IEnumerable<InstallLayout> Installs(string gameId)
    {
        static IEnumerable<string> Below(string root, string folder) =>
            Directory.Exists(Path.Combine(root, folder)) ? Directory.EnumerateDirectories(Path.Combine(root, folder)) : [];
        var root = Layout(gameId).Root;
        var roots = new List<string> { root };
        roots.AddRange(Below(root, "variants"));
        foreach (var branch in Below(root, "branches")) { roots.Add(branch); roots.AddRange(Below(branch, "variants")); }
        return roots.Select(r => new InstallLayout(r)).Where(l => l.IsInstalled);
    }

    /// <summary>Pins the game's folder, so a later change of the default library keeps finding it.</summary>
    public void RecordInstall(string gameId, InstallLayout layout)
    {
        Settings.For(gameId).InstallFolder = layout.Root;
        SaveSettings();
    }

    public string SelectedBranch(string gameId) =>
        Settings.For(gameId).Branch ?? "stable";

    public void SelectBranch(string gameId, string branch)
    {
        Settings.For(gameId).Branch = branch == "stable" ? null : branch;
        SaveSettings();
    }

    #endregion

    #region Platform

    /// <summary>This machine's build key, e.g. "windows-x64" or "linux-arm64".</summary>
    public string Platform { get; } = PlatformInfo.OsFamily + "-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <summary>
    /// The build to install and play: the user's pick when it is offered or installed, else the
    /// native build, else on Linux the Windows build through Proton when the game allows it.
    /// Without a manifest the catalog's platform list decides, an empty list meaning any.
    /// </summary>
    public string PlatformFor(CatalogGame game, ReleaseManifest? manifest = null, string? branch = null)
    {
        branch ??= SelectedBranch(game.Id);
        bool Offered(string platform) => manifest?.Files.ContainsKey(platform)
            ?? (platform == Platform && game.Platforms.Count == 0 || game.Platforms.Contains(platform));
        bool Available(string platform) => Offered(platform) || BranchLayout(game.Id, branch, platform).IsInstalled;
        bool proton = game.Proton && Platform.StartsWith("linux-", StringComparison.Ordinal);
        if (Settings.For(game.Id).PreferredPlatform is { } preferred
            && (preferred == Platform || proton && preferred == "windows-x64") && Available(preferred))
            return preferred;
        return Available(Platform) || !proton || !Available("windows-x64") ? Platform : "windows-x64";
    }

    /// <summary>Proton builds found in the Steam folder.</summary>
    public IReadOnlyList<ProtonTool> ProtonTools { get; }
    /// <summary>The tool the settings name, else the first found; null when there is none.</summary>
    public ProtonTool? SelectedProton =>
        ProtonTools.FirstOrDefault(t => t.Name == Settings.ProtonTool) ?? ProtonTools.FirstOrDefault();
    public SteamShortcuts Steam { get; }
    public SteamSession SteamSession { get; } = SteamSession.Detect();

    #endregion

    #region Content

    /// <summary>The last verified catalog on disk; null when there is none or it no longer verifies.</summary>
    public Catalog? ReadCachedCatalog()
    {
        if (!File.Exists(CatalogFile)) return null;
        try { return catalog = Open<Catalog>(File.ReadAllBytes(CatalogFile)); }
        catch (Exception error) when (error is IOException or JsonException or TrustException or FormatException)
        {
            Log.Warn("cached catalog: " + error.Message);
            return null;
        }
    }

    /// <summary>Fetches and verifies the catalog; one older than the cached one is refused as a rollback.</summary>
    public async Task<Catalog> RefreshCatalogAsync(CancellationToken cancel)
    {
        var document = await FetchAsync(new Uri(Config.Catalog), cancel);
        var fresh = Open<Catalog>(document);
        if ((catalog ?? ReadCachedCatalog()) is { } known) SignedDocument.RequireNotOlder(known.Serial, fresh.Serial);
        WriteAtomic(CatalogFile, document);
        return catalog = fresh;
    }

    /// <summary>The game as the catalog in hand describes it; the catalog is fetched when there is none.</summary>
    public async Task<CatalogGame> CurrentGameAsync(string gameId, CancellationToken cancel) =>
        Find(catalog ?? ReadCachedCatalog() ?? await RefreshCatalogAsync(cancel), gameId);

    /// <summary>The game from a freshly fetched catalog, so a queued job installs the newest definition.</summary>
    public async Task<CatalogGame> FreshGameAsync(string gameId, CancellationToken cancel) =>
        Find(await RefreshCatalogAsync(cancel), gameId);

    private static CatalogGame Find(Catalog catalog, string gameId) =>
        catalog.Games.FirstOrDefault(g => g.Id == gameId)
        ?? throw new InvalidOperationException(gameId + " is no longer in the catalog");

    /// <summary>The game's signed release manifest for a branch; an older one than the cached one is refused.</summary>
    public async Task<GameRelease> LoadGameReleaseAsync(CatalogGame game, string branch, CancellationToken cancel)
    {
        // Another branch's manifest comes from the betas service for the signed-in account, its archives through tickets.
        var beta = branch == "stable" ? null : Betas as GameBetaClient ?? throw new InvalidOperationException("beta branches are off");
        var url = beta?.ManifestUrl(game.Id, branch) ?? new Uri(game.Manifest);
        var document = beta is null ? await FetchAsync(url, cancel) : await beta.ManifestAsync(game.Id, branch, cancel);
        var manifest = Open<ReleaseManifest>(document);
        if (ReadCachedManifest(game, branch) is { } cached) SignedDocument.RequireNotOlder(cached.Serial, manifest.Serial);
        WriteAtomic(ManifestFile(game.Id, branch), document);
        return new GameRelease(manifest, url, beta is not null);
    }

    /// <summary>The branch's manifest last loaded for the game, verified again; null when there is none.</summary>
    public ReleaseManifest? ReadCachedManifest(CatalogGame game, string branch = "stable")
    {
        var path = ManifestFile(game.Id, branch);
        if (!File.Exists(path)) return null;
        try { return Open<ReleaseManifest>(File.ReadAllBytes(path)); }
        catch (Exception error) when (error is IOException or JsonException or TrustException or FormatException)
        {
            Log.Warn(game.Id + ": cached manifest: " + error.Message);
            return null;
        }
    }

    /// <summary>
    /// The game's news feed through the content cache. Without revalidate the cache already holds
    /// fresh data and is read as it is.
    /// </summary>
    public async Task<NewsFeed?> LoadNewsAsync(CatalogGame game, CancellationToken cancel, bool revalidate = true)
    {
        if (game.News is null) return null;
        var data = await Cache.GetAsync(game.News, revalidate ? TimeSpan.Zero : TimeSpan.MaxValue, cancel: cancel);
        return JsonSerializer.Deserialize<NewsFeed>(data, Json.Options);
    }

    // An online game's realm list and status lie beside its stable manifest: realms.json and
    // realm-status.json.
    public async Task<RealmList> LoadRealmsAsync(CatalogGame game, ReleaseManifest manifest, CancellationToken cancel) =>
        JsonSerializer.Deserialize<RealmList>(await FetchAsync(new Uri(new Uri(game.Manifest), "realms.json"), cancel), Json.Options)
        ?? new RealmList([]);

    /// <summary>Null when the game is not in the catalog or its status cannot be had.</summary>
    public async Task<RealmStatusList?> LoadRealmStatusAsync(ReleaseManifest manifest, CancellationToken cancel)
    {
        if (catalog?.Games.FirstOrDefault(g => g.Id == manifest.Id) is not { } game) return null;
        try { return JsonSerializer.Deserialize<RealmStatusList>(await FetchAsync(new Uri(new Uri(game.Manifest), "realm-status.json"), cancel), Json.Options); }
        catch (HttpRequestException error) { Log.Warn(game.Id + ": realm status: " + error.Message); return null; }
    }

    public Task<byte[]> CachedImageAsync(string url, TimeSpan maxAge, CancellationToken cancel) =>
        Cache.GetAsync(url, maxAge, cancel: cancel);

    /// <summary>A GET of the hub's content, refused unless https (or loopback http where the dev config allows it).</summary>
    internal async Task<byte[]> FetchAsync(Uri url, CancellationToken cancel)
    {
        DownloadHttp.RequireAllowed(url, Config.Dev.AllowLoopbackHttp);
        return await Http.GetByteArrayAsync(url, cancel);
    }

    /// <summary>A document signed with the catalog key (see SignedDocument), read as T.</summary>
    private T Open<T>(byte[] document) =>
        JsonSerializer.Deserialize<T>(SignedDocument.Open(document, [Config.CatalogKey]), Json.Options)
        ?? throw new InvalidDataException("empty signed document");

    #endregion

    #region Accounts and friends

    public GarvetraSignIn Garvetra { get; }
    public GuestSignIn Guest { get; }
    public SystemBrowser Browser { get; } = new();
    /// <summary>The provider that signed in last; null before any sign-in and once the account is signed out.</summary>
    public IAuthProvider? ActiveAuth => active is GarvetraSignIn { CurrentIdentity: null } ? null : active;
    /// <summary>The name the identity in use goes by; an account's as the service has it now.</summary>
    public async Task<string> IdentityNameAsync() =>
        ActiveAuth == Garvetra ? await Garvetra.DisplayNameAsync(default) : Guest.Identity?.DisplayName ?? "";

    /// <summary>Swapped by ConfigureSocialAsync when the account changes.</summary>
    public IFriendsService Friends { get; private set; } = new UnavailableFriends();
    /// <summary>
    /// Signed in (with Config.Social set) swaps Friends for the social client of the account, its profile
    /// loaded when the service answers; a guest or a signed-out launcher gets the unavailable service.
    /// </summary>
    public async Task ConfigureSocialAsync(bool signedIn, CancellationToken cancel)
    {
        if (!signedIn || Config.Social is not { Length: > 0 } api) { Friends = new UnavailableFriends(); return; }
        var client = new SocialClient(Http, new Uri(api.TrimEnd('/') + "/"), Garvetra.TokenAsync, Config.Dev.AllowLoopbackHttp);
        try { await client.LoadProfileAsync(cancel); }
        catch (Exception e) when (e is HttpRequestException or SocialException) { Log.Warn("social profile: " + e.Message); }
        Friends = client;
    }
    /// <summary>Sends a friend an activity with the session they are invited to join.</summary>
    public Task SendActivityAsync(string userId, Activity activity, Invitation invitation) =>
        Friends is SocialClient client ? client.SendActivityAsync(userId, activity, invitation) : Task.FromException(new SocialException("service_unavailable"));

    #endregion

    #region Betas and add-ons

    /// <summary>Null while betas are off (Config.Betas unset).</summary>
    public IGameBetas? Betas { get; }
    public BetaAccess BetaAccess { get; private set; } = new([], []);

    /// <summary>
    /// Loads the signed-in account's beta access; a guest has none. A game whose selected branch is
    /// no longer granted falls back to stable.
    /// </summary>
    public async Task RefreshBetaAccessAsync(CancellationToken cancel = default)
    {
        if (Betas is not GameBetaClient client) return;
        BetaAccess = ActiveAuth is GarvetraSignIn ? await client.AccessAsync(cancel) : new([], []);
        foreach (var (id, game) in Settings.Games.Where(g => g.Value.Branch is not null))
            if (!BetaAccess.Games.Any(g => g.GameId == id && g.Branches.Any(b => b.Id == game.Branch && b.Enabled && b.Access && b.ArtifactAvailable)))
                game.Branch = null;
        SaveSettings();
    }

    public AddonInstaller Addons { get; }
    public string AddonDownloads => Path.Combine(DataRoot, "addon-downloads");
    public string AddonStateFile(string gameId) => Path.Combine(DataRoot, "addons", gameId + ".json");

    /// <summary>
    /// The host the add-on goes into, as the catalog describes it, its {install} root being the
    /// launcher's own install of a game of the host's id; null when the catalog knows no such host.
    /// </summary>
    public HostDefinition? HostFor(ReleaseManifest manifest) =>
        manifest.Addon is { } addon && (catalog ?? ReadCachedCatalog())?.Hosts.GetValueOrDefault(addon.Host) is { } host
            ? host.At(Layout(addon.Host).Current) : null;

    #endregion

    #region Self-update, crash reports and running games

    /// <summary>
    /// The signed launcher manifest of the chosen update channel and its URL when it offers a newer
    /// build for this platform than currentVersion; null when the launcher is up to date.
    /// </summary>
    public async Task<(ReleaseManifest Manifest, Uri Source)?> CheckHubUpdateAsync(string currentVersion, CancellationToken cancel)
    {
        var url = new Uri(Config.SelfUpdate?.Channels.GetValueOrDefault(Settings.UpdateChannel)
            ?? throw new InvalidOperationException("no launcher manifest for the channel " + Settings.UpdateChannel));
        var manifest = Open<ReleaseManifest>(await FetchAsync(url, cancel));
        return SelfUpdate.IsNewer(manifest.Version, currentVersion) && manifest.Files.ContainsKey(Platform) ? (manifest, url) : null;
    }
    /// <summary>The queue of crash reports in the data folder.</summary>
    public CrashReports Crashes { get; }

    /// <summary>The games the launcher started, by root process id, while they run.</summary>
    public IReadOnlyDictionary<int, RunningGame> RunningGames => Running;
    internal System.Collections.Concurrent.ConcurrentDictionary<int, RunningGame> Running { get; } = new();
    internal GameBridge Bridge => bridge ??= new GameBridge(this);
    private GameBridge? bridge;
    /// <summary>A running game of this id that is connected to the bridge, so it can take events.</summary>
    public RunningGame? ListeningGame(string gameId) =>
        Running.Values.FirstOrDefault(g => g.Game == gameId && g.Handshake.Connected);
    /// <summary>Set by the overlay while it can open over a game.</summary>
    public Func<string, int, int, OverlayOpenRequest, Task<OverlayOpenResult>>? OpenOverlay { get; set; }
    /// <summary>A game sent a screenshot for a bug report; raised on the bridge's thread.</summary>
    public event Action<string, byte[]>? BugScreenshotReceived;
    internal void RaiseBugScreenshot(string gameId, byte[] png) => BugScreenshotReceived?.Invoke(gameId, png);

    #endregion
}
