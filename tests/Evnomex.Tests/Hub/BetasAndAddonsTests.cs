using System.Text.Json.Nodes;
using Evnomex.Addons;
using Evnomex.Hub;
using Evnomex.Model;
using Xunit;

namespace Evnomex.Tests.Hub;

/// <summary>Beta branches through the stand-in's betas service, and add-ons into a host folder a test lays out.</summary>
public sealed class BetasAndAddonsTests(StandInHub server) : IClassFixture<StandInHub>, IDisposable
{
    /// <summary>
    /// A random app id gives each test instance its own data folder and settings, so tests sharing
    /// the fixture server never see each other's sign-ins, selections or installs.
    /// </summary>
    private readonly string appId = "evnomex-test-" + Guid.NewGuid().ToString("N");
    private readonly string scratch = Directory.CreateTempSubdirectory("evnomex-host-").FullName;
    private HubServices? hub;
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;
    /// <summary>
    /// Built on first use, so a test that never touches the hub creates no data root. It is not
    /// made through server.Hub, so Dispose has to remove its data root itself.
    /// </summary>
    private HubServices Hub => hub ??= new HubServices(server.Config(appId));

    public void Dispose()
    {
        // Dispose checks hub for null because the lazy hub may never have been built.
        if (hub is not null && Directory.Exists(hub.DataRoot)) Directory.Delete(hub.DataRoot, true);
        Directory.Delete(scratch, true);
    }

    /// <summary>Signs a fresh user in through the account stand-in; returns the user's name.</summary>
    private async Task<string> SignInAsync()
    {
        var name = "user" + Guid.NewGuid().ToString("N")[..8];
        var signIn = Hub.Garvetra.SignInAsync(false, Cancel);
        using (await server.Http.GetAsync(Hub.Browser.LastUrl + "&user=" + name, Cancel)) { }
        await signIn;
        return name;
    }

    private async Task<string> DevAsync(string path, string field)
    {
        using var answer = await server.Http.PostAsync(server.Url + path, null, Cancel);
        answer.EnsureSuccessStatusCode();
        return (string)JsonNode.Parse(await answer.Content.ReadAsStringAsync(Cancel))![field]!;
    }

    /// <summary>
    /// Fails the test unless the hub's betas service is the concrete GameBetaClient, which exposes
    /// code activation and invite accept and decline.
    /// </summary>
    private GameBetaClient Betas => Assert.IsType<GameBetaClient>(Hub.Betas);

    [Fact]
    public async Task BetaCodeGrantsTheBranchWhichInstallsThroughTickets()
    {
        await SignInAsync();
        var code = await DevAsync("/dev/betas/codes?game=lantern-keep&branch=nightwatch", "code");
        Assert.Equal(new BetaActivation("lantern-keep", "nightwatch"), await Betas.ActivateCodeAsync(code, Cancel));
        // A code can be spent only once: activating it again is expected to fail with an HTTP
        // error.
        await Assert.ThrowsAsync<HttpRequestException>(() => Betas.ActivateCodeAsync(code, Cancel)); // spent

        await Hub.RefreshBetaAccessAsync(Cancel);
        // The nested Single asserts there is exactly one game with this id and that it lists
        // exactly one branch.
        var branch = Assert.Single(Assert.Single(Hub.BetaAccess.Games, g => g.GameId == "lantern-keep").Branches);
        Assert.True(branch is { Id: "nightwatch", Access: true, Enabled: true, ArtifactAvailable: true });

        var game = await Hub.CurrentGameAsync("lantern-keep", Cancel);
        var release = await Hub.LoadGameReleaseAsync(game, "nightwatch", Cancel);
        Assert.True(release.Ticketed);
        Assert.Equal("1.2.0-beta.1", release.Manifest.Version);
        var layout = Hub.BranchLayout("lantern-keep", "nightwatch", Hub.Platform);
        // The release is ticketed, so the installer is given a callback that requests a download
        // ticket for each file of this game and branch.
        await Hub.Installer.InstallAsync(layout, release.ReleaseUrl, release.Manifest, Hub.Platform, null, Cancel,
            (file, cancel) => Hub.Betas!.DownloadTicketAsync("lantern-keep", "nightwatch", file, cancel));
        // LoadState reads back the version the installer recorded in the branch layout.
        Assert.Equal("1.2.0-beta.1", layout.LoadState()!.Version);
        Assert.True(File.Exists(Path.Combine(layout.Current, "data", "west-gate.txt")));
    }

    [Fact]
    public async Task InvitesAreAcceptedOrDeclinedAndARevokedBranchFallsBackToStable()
    {
        var name = await SignInAsync();
        var declined = await DevAsync($"/dev/betas/invites?user={name}&game=lantern-keep&branch=nightwatch", "id");
        var accepted = await DevAsync($"/dev/betas/invites?user={name}&game=lantern-keep&branch=nightwatch", "id");
        await Hub.RefreshBetaAccessAsync(Cancel);
        // Both lists are ordered first, because the order in which the server returns invites is
        // not part of what is checked.
        Assert.Equal(new[] { declined, accepted }.Order(), Hub.BetaAccess.Invites.Select(i => i.Id).Order());

        await Betas.DeclineInviteAsync(declined, Cancel);
        await Hub.RefreshBetaAccessAsync(Cancel);
        Assert.Equal(accepted, Assert.Single(Hub.BetaAccess.Invites).Id);
        // After one invite is declined, the other is still only pending, so the branch is listed
        // but without access.
        Assert.False(Hub.BetaAccess.Games.Single().Branches.Single().Access);

        await Betas.AcceptInviteAsync(accepted, Cancel);
        await Hub.RefreshBetaAccessAsync(Cancel);
        Assert.Empty(Hub.BetaAccess.Invites);
        Assert.True(Hub.BetaAccess.Games.Single().Branches.Single().Access);
        // A branch is selected here so that the fallback can be observed after signing out.
        Hub.SelectBranch("lantern-keep", "nightwatch");

        await Hub.Garvetra.SignOutAsync(Cancel);
        await Hub.RefreshBetaAccessAsync(Cancel);
        Assert.Empty(Hub.BetaAccess.Games);
        // After sign-out no beta games are listed, and the earlier selection of nightwatch now
        // reads back as stable.
        Assert.Equal("stable", Hub.SelectedBranch("lantern-keep"));
    }

    [Fact]
    public async Task TicketsAreRefusedToAGuestAndToAnAccountWithoutTheBranch()
    {
        // Only the file's path is filled in; it is all the ticket request needs here.
        var file = new ReleaseFile { File = "branches/nightwatch/build.zip" };
        await Hub.Guest.SignInAsync(Cancel);
        // A guest session is refused with this exact message.
        var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Hub.Betas!.DownloadTicketAsync("lantern-keep", "nightwatch", file, Cancel));
        Assert.Equal("sign in to download this branch", refused.Message);

        await SignInAsync();
        // A real account that holds neither a code nor an invite for the branch is refused as
        // well.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Hub.Betas!.DownloadTicketAsync("lantern-keep", "nightwatch", file, Cancel));
    }

    /// <summary>A folder laid out like a Lantern Keep install of the given version.</summary>
    private string LayOutHost(string folder, string? version)
    {
        // Always writes data/keep.txt. version.txt, with a trailing newline, is written only when
        // a version is given, so passing null models a host whose version cannot be read.
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        File.WriteAllText(Path.Combine(folder, "data", "keep.txt"), "keep");
        if (version is not null) File.WriteAllText(Path.Combine(folder, "version.txt"), version + "\n");
        return folder;
    }

    private async Task<(GameRelease Release, HostDefinition Host)> AddonAsync()
    {
        var release = await Hub.LoadGameReleaseAsync(await Hub.CurrentGameAsync("lantern-keep-tales", Cancel), "stable", Cancel);
        // HostFor maps the add-on manifest to the host game it installs into; the assert fails the
        // test if none is returned.
        return (release, Assert.IsType<HostDefinition>(Hub.HostFor(release.Manifest)));
    }

    [Fact]
    public async Task AddonInstallsIntoAPickedHostFolderAndUninstalls()
    {
        var (release, host) = await AddonAsync();
        var picked = LayOutHost(Path.Combine(scratch, "Lantern Keep"), "1.1.0");
        // Detecting with one picked folder yields one install. Its version is 1.1.0 without the
        // file's newline, its flavour is standard, and its add-ons folder is addons under the
        // root.
        var found = Assert.Single(HostDetector.Detect(host, [picked]));
        Assert.Equal(new HostInstall(picked, "standard", Path.Combine(picked, "addons"), "1.1.0"), found);
        Directory.CreateDirectory(found.AddonsPath);
        // A file the player put there, used to check that uninstall leaves it alone.
        File.WriteAllText(Path.Combine(found.AddonsPath, "mine.txt"), "the player's own");

        var state = Hub.AddonStateFile("lantern-keep-tales");
        await Hub.Addons.InstallAsync(state, Hub.AddonDownloads, release.ReleaseUrl, release.Manifest, found, null, Cancel);
        Assert.True(File.Exists(Path.Combine(found.AddonsPath, "tales-of-the-watch", "night-3.txt")));
        var installed = AddonInstaller.LoadState(state)!;
        // The recorded state keeps the installed version, the add-ons folder it went into and the
        // manifest serial.
        Assert.Equal(("1.0.0", found.AddonsPath, release.Manifest.Serial), (installed.Version, installed.AddonsPath, installed.Serial));

        // Uninstall removes the state file and the add-on's own folder but nothing else in the
        // add-ons folder.
        Hub.Addons.Uninstall(state);
        Assert.Null(AddonInstaller.LoadState(state));
        Assert.False(Directory.Exists(Path.Combine(found.AddonsPath, "tales-of-the-watch")));
        Assert.True(File.Exists(Path.Combine(found.AddonsPath, "mine.txt")));
    }

    [Fact]
    public async Task HostVersionsDecideCompatibilityAndTheLaunchersOwnInstallIsFound()
    {
        var (release, host) = await AddonAsync();
        var flavour = release.Manifest.Addon!.Flavours["standard"];
        // Lays out a host in a fresh named subfolder of scratch and returns the version detection
        // reads from it.
        string Version(string name, string? version) => Assert.Single(HostDetector.Detect(host, [LayOutHost(Path.Combine(scratch, name), version)])).Version!;
        Assert.False(HostDetector.IsCompatible(flavour, Version("old", "1.0.0")));
        // 1.0.0 and 1.10.0 are both refused while 1.1.4 is accepted, so the standard flavour
        // bounds the host version from below and above.
        Assert.False(HostDetector.IsCompatible(flavour, Version("beta", "1.10.0")));
        Assert.True(HostDetector.IsCompatible(flavour, Version("patched", "1.1.4")));
        Assert.True(HostDetector.IsCompatible(flavour, null)); // a host whose version cannot be read

        // Without a picked folder, the launcher's own install of the host game is where it looks.
        LayOutHost(Hub.Layout("lantern-keep").Current, "1.1.0");
        // Passing null instead of picked folders makes detection look in the launcher's own
        // install of the host game.
        Assert.Equal(Hub.Layout("lantern-keep").Current, Assert.Single(HostDetector.Detect(Hub.HostFor(release.Manifest)!, null)).Root);
    }
}
