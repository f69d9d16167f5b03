using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evnomex.Hub;
using Evnomex.Install;
using Evnomex.Model;
using Evnomex.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Evnomex.Tests.Hub;

/// <summary>The stand-in hub server, started in-process on a free loopback port.</summary>
public sealed class StandInHub : IAsyncDisposable
{
    /// <summary>
    /// FindFolder checks AppContext.BaseDirectory and then each parent for
    /// stubs/HubServer/hub.dev.json. If it reaches the filesystem root without a match, it throws
    /// DirectoryNotFoundException.
    /// </summary>
    public static readonly string Folder = FindFolder();
    /// <summary>
    /// Port 0 lets the operating system choose a free port; Url reads back the address actually
    /// bound.
    /// </summary>
    private readonly WebApplication app = HubServer.HubServerApp.Start("http://127.0.0.1:0", Folder);
    public string Url => app.Urls.First();
    public HttpClient Http { get; } = new();
    /// <summary>
    /// Data roots of hubs made through Hub, collected so DisposeAsync can delete them; the
    /// concurrent bag accepts adds from more than one thread.
    /// </summary>
    private readonly ConcurrentBag<string> dataRoots = [];

    /// <summary>
    /// The static constructor runs before any instance or hub is created, so these variables are
    /// already set when the server and the hubs read them.
    /// </summary>
    static StandInHub()
    {
        // Per-user data goes to a scratch folder, never the real home; each hub picks its own AppId.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "evnomex-tests"));
        // The system opener does nothing; a test that signs in follows the opened link itself.
        Environment.SetEnvironmentVariable("BROWSER", "true");
    }

    private static string FindFolder()
    {
        for (var dir = AppContext.BaseDirectory; dir is not null; dir = Path.GetDirectoryName(dir))
            if (File.Exists(Path.Combine(dir, "stubs", "HubServer", "hub.dev.json"))) return Path.Combine(dir, "stubs", "HubServer");
        throw new DirectoryNotFoundException("stubs/HubServer");
    }

    /// <summary>hub.dev.json pointed at this server's catalog, with a data folder of its own.</summary>
    public HubConfig Config(string appId, string? catalog = null)
    {
        // The file is loaded fresh on each call, so editing one returned config never affects
        // another. Then every endpoint is redirected to this server; for example, a null catalog
        // becomes Url + "/catalog.json".
        var config = HubConfig.Load(Path.Combine(Folder, "hub.dev.json"));
        config.AppId = appId;
        config.Catalog = catalog ?? Url + "/catalog.json";
        config.Auth.Issuer = Url + "/auth";
        config.Betas = Url + "/betas/";
        config.Social = Url + "/social/";
        return config;
    }

    /// <summary>A hub on config whose data folder is deleted when this server stops.</summary>
    public HubServices Hub(HubConfig config)
    {
        var hub = new HubServices(config);
        dataRoots.Add(hub.DataRoot);
        return hub;
    }

    public async ValueTask DisposeAsync()
    {
        // Only roots that still exist are deleted, since a test may already have removed its own.
        foreach (var dataRoot in dataRoots.Where(Directory.Exists)) Directory.Delete(dataRoot, true);
        Http.Dispose();
        await app.DisposeAsync();
    }
}

public sealed class HubServicesTests(StandInHub server) : IClassFixture<StandInHub>
{
    private readonly string appId = "evnomex-test-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Every call makes a new HubServices on the same app id and data folder, which behaves like
    /// restarting the launcher.
    /// </summary>
    private HubServices Hub(string? catalog = null) => server.Hub(server.Config(appId, catalog));
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    [Fact]
    public async Task CatalogRefreshIsCachedForTheNextStart()
    {
        // With a fresh app id, nothing is cached before the first refresh.
        Assert.Null(Hub().ReadCachedCatalog());
        var fresh = await Hub().RefreshCatalogAsync(Cancel);
        Assert.Contains(fresh.Games, g => g.Id == "lantern-keep");
        var cached = Hub().ReadCachedCatalog();
        Assert.NotNull(cached);
        Assert.Equal(fresh.Serial, cached.Serial);
        Assert.Equal(fresh.Games.Select(g => g.Id), cached.Games.Select(g => g.Id));
    }

    [Fact]
    public async Task TamperedCatalogIsRefused()
    {
        // A server in the middle changes one game's name inside the signed payload.
        var document = JsonNode.Parse(await server.Http.GetByteArrayAsync(server.Url + "/catalog.json", Cancel))!;
        // The payload is base64 JSON covered by the signature. Renaming a game inside it and
        // re-encoding keeps the document well formed but breaks the signature. A second local
        // server then serves the altered document.
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String((string)document["payload"]!));
        document["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("Lantern Keep", "Lantern Kept")));
        await using var middle = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        middle.MapGet("/catalog.json", () => Results.Text(document.ToJsonString(), "application/json"));
        await middle.StartAsync(Cancel);

        var hub = Hub(middle.Urls.First() + "/catalog.json");
        var refused = await Assert.ThrowsAsync<TrustException>(() => hub.RefreshCatalogAsync(Cancel));
        Assert.Equal(TrustFailure.Untrusted, refused.Failure);
        // A refused catalog is never written to the cache.
        Assert.Null(hub.ReadCachedCatalog());
    }

    [Fact]
    public async Task RolledBackCatalogIsRefused()
    {
        var hub = Hub();
        var serial = (await hub.RefreshCatalogAsync(Cancel)).Serial;
        await server.Http.PostAsync(server.Url + "/dev/catalog?serial=" + (serial - 1), null, Cancel);
        try
        {
            var refused = await Assert.ThrowsAsync<TrustException>(() => Hub().RefreshCatalogAsync(Cancel));
            Assert.Equal(TrustFailure.Rollback, refused.Failure);
            Assert.Equal(serial, Hub().ReadCachedCatalog()!.Serial);
        }
        finally { await server.Http.PostAsync(server.Url + "/dev/catalog?serial=" + serial, null, Cancel); }
    }

    [Fact]
    public async Task GameReleaseAndNewsAreLoaded()
    {
        var hub = Hub();
        var game = await hub.CurrentGameAsync("lantern-keep", Cancel);
        Assert.Null(hub.ReadCachedManifest(game));
        var release = await hub.LoadGameReleaseAsync(game, "stable", Cancel);
        Assert.Equal("lantern-keep", release.Manifest.Id);
        // A stable release comes straight from the game's manifest URL without tickets, and
        // loading it caches the manifest.
        Assert.Equal(new Uri(game.Manifest), release.ReleaseUrl);
        Assert.False(release.Ticketed);
        Assert.Equal(release.Manifest.Version, hub.ReadCachedManifest(game)?.Version);
        var news = await hub.LoadNewsAsync(game, Cancel);
        Assert.NotNull(news);
        Assert.Contains(news.Items, i => i.Kind == "patch");
        Assert.Contains(news.Items, i => i.Title.Get("en") == "The watch is recruiting");
    }

    [Fact]
    public async Task OnlineGameRealmsWithStatusAndArtAreLoaded()
    {
        var hub = Hub();
        var game = await hub.FreshGameAsync("skyreach-online", Cancel);
        var release = await hub.LoadGameReleaseAsync(game, "stable", Cancel);
        // The realm's state is set on the server before the status is loaded, so the status must
        // come from a live request.
        await server.Http.PutAsync(server.Url + "/dev/games/skyreach-online/realms/emberfall?state=full", null, Cancel);
        var realms = await hub.LoadRealmsAsync(game, release.Manifest, Cancel);
        var status = await hub.LoadRealmStatusAsync(release.Manifest, Cancel);
        Assert.Contains(realms.Realms, r => r.Id == "emberfall" && r.Recommended);
        Assert.Equal("full", status?.Realms["emberfall"].State);
        var cover = await hub.CachedImageAsync(game.Art.Cover!, TimeSpan.FromDays(1), Cancel);
        // The first four bytes are the PNG file signature, showing the cached image is the cover's
        // data.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, cover[..4]);
    }

    [Fact]
    public void LibrariesAreAddedDefaultedAndRefused()
    {
        var hub = Hub();
        var second = Path.Combine(hub.DataRoot, "second");
        // The same folder is added with and without a trailing separator. Only one entry results,
        // so paths are compared after trimming the separator.
        hub.AddLibrary(second + Path.DirectorySeparatorChar);
        hub.AddLibrary(second);
        Assert.Equal(new[] { hub.BuiltInLibrary, second }, hub.Libraries);
        Assert.True(hub.CanRemoveLibrary(second, []));

        hub.SetDefaultLibrary(second);
        Assert.Equal(second, hub.LibraryFolder);
        Assert.Equal(Path.Combine(second, "lantern-keep"), hub.Layout("lantern-keep").Root);
        // The current default library and the built-in library both refuse removal.
        Assert.False(hub.RemoveLibrary(second, []));
        Assert.False(hub.RemoveLibrary(hub.BuiltInLibrary, []));

        // An installed game pins its folder, so it stays in the second library after the default moves back.
        var layout = hub.BranchLayout("lantern-keep", "stable", hub.Platform);
        Install(layout);
        // Recording the install ties the game to the library it sits in, so LibraryOf keeps
        // reporting the second library after the default moves back.
        hub.RecordInstall("lantern-keep", hub.Layout("lantern-keep"));
        hub.SetDefaultLibrary(hub.BuiltInLibrary);
        Assert.Equal(second, hub.LibraryOf("lantern-keep"));
        // Removal is refused when a listed installed game lives in that library and allowed when
        // none does. The fresh hub shows that the removal was saved.
        Assert.False(hub.RemoveLibrary(second, ["lantern-keep"]));
        Assert.True(hub.RemoveLibrary(second, ["skyreach-online"]));
        Assert.Equal(new[] { hub.BuiltInLibrary }, Hub().Libraries);
    }

    [Fact]
    public void BetaBranchAndProtonBuildsHaveTheirOwnLayouts()
    {
        // The test runs only on Linux and is skipped elsewhere.
        Assert.SkipUnless(OperatingSystem.IsLinux(), "Proton builds are offered on Linux");
        var hub = Hub();
        var game = new CatalogGame { Id = "lantern-keep", Platforms = ["windows-x64"], Proton = true };
        // A game offering only a Windows build with Proton enabled resolves to the Windows
        // platform. Without Proton it resolves to the hub's own platform.
        Assert.Equal("windows-x64", hub.PlatformFor(game));
        game.Proton = false;
        Assert.Equal(hub.Platform, hub.PlatformFor(game));

        hub.SelectBranch("lantern-keep", "beta");
        Assert.Equal("beta", Hub().SelectedBranch("lantern-keep"));
        var layout = hub.BranchLayout("lantern-keep", hub.SelectedBranch("lantern-keep"), "windows-x64");
        // Each branch and platform variant gets its own folder nested under the game's root:
        // branches/beta/variants/windows-x64.
        Assert.Equal(Path.Combine(hub.Layout("lantern-keep").Root, "branches", "beta", "variants", "windows-x64"), layout.Root);
        Assert.Equal("beta", layout.ExpectedBranch);
        // HasAnyInstall finds installs inside branch and variant layouts once their state has been
        // saved.
        Assert.False(hub.HasAnyInstall("lantern-keep"));
        Install(layout);
        Assert.True(hub.HasAnyInstall("lantern-keep"));
        // With the native build offered too, native is the default and the user's pick wins over it.
        game.Platforms = [hub.Platform, "windows-x64"];
        game.Proton = true;
        Assert.Equal(hub.Platform, hub.PlatformFor(game));
        hub.Settings.For("lantern-keep").PreferredPlatform = "windows-x64";
        Assert.Equal("windows-x64", hub.PlatformFor(game));
    }

    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        var hub = Hub();
        hub.Settings.Account = "guest";
        hub.Settings.BandwidthLimitKiB = 5120;
        hub.Settings.SeenNewsIds.Add("lantern-keep:1");
        hub.Settings.DismissedFriendSuggestions["someone"] = ["u1"];
        hub.Settings.For("lantern-keep").Favorite = true;
        hub.Settings.For("lantern-keep").LastPlayed = new DateTimeOffset(2026, 12, 1, 20, 0, 0, TimeSpan.Zero);
        hub.SaveSettings();

        var again = Hub().Settings;
        Assert.Equal("guest", again.Account);
        Assert.Equal(5120, again.BandwidthLimitKiB);
        Assert.Equal(new[] { "lantern-keep:1" }, again.SeenNewsIds);
        Assert.Equal(new[] { "u1" }, again.DismissedFriendSuggestions["someone"]);
        Assert.True(again.For("lantern-keep").Favorite);
        Assert.Equal(hub.Settings.For("lantern-keep").LastPlayed, again.For("lantern-keep").LastPlayed);
        // For on a game with nothing saved returns default settings.
        Assert.False(again.For("skyreach-online").Favorite);
    }

    /// <summary>
    /// Marks a layout as installed with only an empty Current folder and a saved state; no game
    /// files are written.
    /// </summary>
    private static void Install(InstallLayout layout)
    {
        Directory.CreateDirectory(layout.Current);
        layout.SaveState(new InstallState { Version = "1.1.0" });
    }
}
