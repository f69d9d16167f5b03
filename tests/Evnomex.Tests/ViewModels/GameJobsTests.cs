/*
 * Exercises the game page's jobs through GameViewModel commands against the shared StandInHub:
 * install, update, pause, cancel, repair, packs, moving, uninstalling and an add-on. Each test
 * starts on a new data root, publishes the lantern-keep release it needs, then builds and
 * initializes a ShellViewModel whose catalog holds it. Commands start jobs that run on their own,
 * so the tests wait through Until, which listens to PropertyChanged on the game or the download
 * queue instead of polling. Results are read back from the install layout on disk. Dispose shuts
 * the shell down and deletes the data root.
 */
using System.ComponentModel;
using Avalonia.Headless.XUnit;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Hub;
using Evnomex.Tests.Hub;
using Xunit;

namespace Evnomex.Tests.ViewModels;

/// <summary>The game page's jobs through GameViewModel and the download queue, against the stand-in hub.</summary>
public sealed class GameJobsTests(StandInHub server) : IClassFixture<StandInHub>, IDisposable
{
    /// <summary>
    /// A unique config name per instance gives each test its own data root.
    /// </summary>
    private readonly HubServices hub = new(server.Config("evnomex-test-" + Guid.NewGuid().ToString("N")));
    private ShellViewModel? shell;

    public void Dispose()
    {
        shell?.Shutdown();
        if (Directory.Exists(hub.DataRoot)) Directory.Delete(hub.DataRoot, true);
    }

    /// <summary>The shell after its first catalog, with lantern-keep's given release published.</summary>
    private async Task<GameViewModel> Game(string version)
    {
        // Published before the shell exists, so its first catalog already holds that release.
        await Publish(version);
        shell = new ShellViewModel(hub, "1.0.0");
        await shell.InitializeAsync();
        return shell.Games.First(g => g.Id == "lantern-keep");
    }

    private async Task Publish(string version) =>
        (await server.Http.PostAsync(server.Url + "/dev/games/lantern-keep/publish/" + version, null, TestContext.Current.CancellationToken)).EnsureSuccessStatusCode();

    /// <summary>Waits, without a clock, until the model's changes make the condition true.</summary>
    private static async Task Until(INotifyPropertyChanged model, Func<bool> done)
    {
        var reached = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Re-checks the condition on every property change, whichever property it is.
        PropertyChangedEventHandler check = (_, _) => { if (done()) reached.TrySetResult(); };
        model.PropertyChanged += check;
        // The check runs after subscribing, so a change landing in between is still seen; the
        // one-minute bound fails a stuck job instead of hanging.
        try { if (!done()) await reached.Task.WaitAsync(TimeSpan.FromMinutes(1), TestContext.Current.CancellationToken); }
        finally { model.PropertyChanged -= check; }
    }

    private async Task Install(GameViewModel game)
    {
        // The game is in the queue's Items at once; after the queue empties it must be Ready and
        // the first of Finished.
        game.Primary.Execute(null);
        Assert.Contains(game, shell!.Downloads.Items);
        await Until(shell.Downloads, () => shell.Downloads.IsEmpty);
        Assert.Equal(GameState.Ready, game.State);
        Assert.Same(game, shell.Downloads.Finished.First());
    }

    /// <summary>
    /// A new wrapper on each read over the game's layout; File resolves paths under Current.
    /// </summary>
    private InstallLayoutInfo Installed => new(hub.Layout("lantern-keep"));
    private sealed record InstallLayoutInfo(Evnomex.Install.InstallLayout Layout)
    {
        /// <summary>
        /// Null when LoadState finds no state.
        /// </summary>
        public string? Version => Layout.LoadState()?.Version;
        public string File(string path) => Path.Combine(Layout.Current, path);
    }

    [AvaloniaFact]
    public async Task InstallThenUpdateFromTheFirstRelease()
    {
        var game = await Game("1.0.0");
        Assert.Equal(GameState.NotInstalled, game.State);
        await Install(game);
        Assert.Equal("1.0.0", Installed.Version);
        Assert.True(File.Exists(Installed.File("data/map-north.txt")));
        // The soundtrack pack is installed on 1.0.0, so the update below has to carry it along.
        game.Packs.First(p => p.Id == "soundtrack").Toggle.Execute(null);
        await Until(shell!.Downloads, () => shell.Downloads.IsEmpty);

        await Publish("1.1.0");
        // After 1.1.0 is published the check moves the game to UpdateAvailable, and the same
        // Primary command then runs the update.
        await game.CheckForUpdateAsync(TestContext.Current.CancellationToken);
        Assert.Equal(GameState.UpdateAvailable, game.State);
        await Install(game);
        Assert.Equal("1.1.0", Installed.Version);
        Assert.True(File.Exists(Installed.File("data/east-tower.txt")));
        // Files the new release lacks, such as map-north, are gone after the update.
        Assert.False(File.Exists(Installed.File("data/map-north.txt")));
        // An installed pack follows the update.
        Assert.True(game.Packs.First(p => p.Id == "soundtrack").IsInstalled);
        Assert.True(File.Exists(Installed.File("soundtrack/01-dusk.txt")));
    }

    [AvaloniaFact]
    public async Task PausedDownloadResumesAndCancelledOneLeavesNothing()
    {
        var game = await Game("1.1.0");
        game.Primary.Execute(null);
        // Paused right after starting; the asserts expect the game still queued and nothing
        // installed while paused.
        game.PauseResume.Execute(null);
        await Until(game, () => game.State == GameState.Paused);
        Assert.Contains(game, shell!.Downloads.Items);
        Assert.False(hub.HasAnyInstall(game.Id));
        // Resuming completes the same queued job to Ready.
        game.PauseResume.Execute(null);
        await Until(shell.Downloads, () => shell.Downloads.IsEmpty);
        Assert.Equal(GameState.Ready, game.State);

        game.Uninstall.Execute(null);
        await Until(game, () => game.State == GameState.NotInstalled);
        game.Primary.Execute(null);
        // Cancelling straight after starting leaves no finished entry and nothing installed.
        game.CancelJob.Execute(null);
        await Until(shell.Downloads, () => shell.Downloads.IsEmpty);
        Assert.Equal(GameState.NotInstalled, game.State);
        Assert.False(hub.HasAnyInstall(game.Id));
        Assert.DoesNotContain(game, shell.Downloads.Finished);
    }

    [AvaloniaFact]
    public async Task RepairRestoresAChangedFile()
    {
        var game = await Game("1.1.0");
        await Install(game);
        File.WriteAllText(Installed.File("data/keep.txt"), "changed");
        game.Repair.Execute(null);
        // The text shown while repairing; a different text together with Ready marks the repair's
        // end.
        var running = game.RepairText;
        await Until(game, () => game.State == GameState.Ready && game.RepairText != running);
        Assert.NotEqual("changed", File.ReadAllText(Installed.File("data/keep.txt")));

        // A repair paused and then cancelled ends with no result.
        game.Repair.Execute(null);
        game.PauseResume.Execute(null);
        await Until(game, () => game.State == GameState.Paused);
        game.CancelJob.Execute(null);
        // A cancelled repair clears RepairText to empty and leaves the game Ready.
        await Until(game, () => game.RepairText == "");
        Assert.Equal(GameState.Ready, game.State);
    }

    [AvaloniaFact]
    public async Task PackInstallsAndRemoves()
    {
        var game = await Game("1.1.0");
        await Install(game);
        var pack = game.Packs.First(p => p.Id == "soundtrack");
        Assert.True(pack.CanToggle);
        pack.Toggle.Execute(null);
        await Until(shell!.Downloads, () => shell.Downloads.IsEmpty);
        Assert.True(pack.IsInstalled);
        Assert.True(File.Exists(Installed.File("soundtrack/01-dusk.txt")));
        // Removal takes effect at once, with no wait before the files are checked.
        pack.Toggle.Execute(null);
        Assert.False(pack.IsInstalled);
        Assert.False(File.Exists(Installed.File("soundtrack/01-dusk.txt")));
    }

    [AvaloniaFact]
    public async Task MovedInstallStaysReadyAndUninstallsWithItsMenuEntry()
    {
        var game = await Game("1.1.0");
        await Install(game);
        var pack = game.Packs.First(p => p.Id == "soundtrack");
        pack.Toggle.Execute(null);
        await Until(shell!.Downloads, () => shell.Downloads.IsEmpty);
        // A second library inside the data root, so Dispose removes it too.
        var second = Path.Combine(hub.DataRoot, "second library");
        hub.AddLibrary(second);
        // Move targets are labelled with the library's full path, which picks the new one.
        game.MoveTargets.Single(t => t.Label == Path.GetFullPath(second)).Move.Execute(null);
        // The move counts as done once the hub reports the new path as the game's library.
        await Until(game, () => hub.LibraryOf(game.Id) == Path.GetFullPath(second));
        Assert.Equal(GameState.Ready, game.State);
        Assert.StartsWith(Path.GetFullPath(second), game.InstallFolder);
        Assert.True(File.Exists(Installed.File("data/keep.txt")));
        // Nothing is left in the game's folder under the built-in library.
        Assert.False(Directory.Exists(Path.Combine(hub.BuiltInLibrary, game.Id)));
        // The pack moved with the game: removing it removes its files there.
        pack.Toggle.Execute(null);
        Assert.False(pack.IsInstalled);
        Assert.False(File.Exists(Installed.File("soundtrack/01-dusk.txt")));

        // The menu entry an uninstall removes, where Linux keeps it.
        var entry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications", hub.Config.AppId + "-" + game.Id + ".desktop");
        // The entry is only written beforehand on Linux; elsewhere the assert just checks that
        // none appears.
        if (OperatingSystem.IsLinux()) { Directory.CreateDirectory(Path.GetDirectoryName(entry)!); File.WriteAllText(entry, "[Desktop Entry]"); }
        game.Uninstall.Execute(null);
        await Until(game, () => game.State == GameState.NotInstalled);
        Assert.False(hub.HasAnyInstall(game.Id));
        // Uninstalling also clears the game's saved install folder setting.
        Assert.Null(hub.Settings.For(game.Id).InstallFolder);
        Assert.False(File.Exists(entry));
    }

    [AvaloniaFact]
    public async Task TheLaunchersLanternKeepIsTheHostTheAddonInstallsIntoAndLeaves()
    {
        // Lantern Keep where the launcher installs it, as far as detection looks.
        var host = hub.Layout("lantern-keep").Current;
        Directory.CreateDirectory(Path.Combine(host, "data"));
        File.WriteAllText(Path.Combine(host, "data", "keep.txt"), "keep");
        // The data file and version.txt written here are what the test expects detection to accept
        // as an installed host that is compatible.
        File.WriteAllText(Path.Combine(host, "version.txt"), "1.1.0");
        shell = new ShellViewModel(hub, "1.0.0");
        await shell.InitializeAsync();
        var addon = shell.Games.First(g => g.Id == "lantern-keep-tales");
        Assert.Equal(host, addon.SelectedHost?.Install.Root);
        Assert.True(addon.HostCompatible);
        Assert.Equal(GameState.NotInstalled, addon.State);

        // The add-on's files are expected under the host's addons folder.
        var night = Path.Combine(host, "addons", "tales-of-the-watch", "night-1.txt");
        addon.Primary.Execute(null);
        await Until(shell.Downloads, () => shell.Downloads.IsEmpty);
        Assert.Equal(GameState.Ready, addon.State);
        Assert.True(File.Exists(night));

        // A deleted add-on file is restored by a repair that runs through the download queue.
        File.Delete(night);
        addon.Repair.Execute(null);
        await Until(shell.Downloads, () => shell.Downloads.IsEmpty);
        Assert.True(File.Exists(night));

        addon.Uninstall.Execute(null);
        await Until(addon, () => addon.State == GameState.NotInstalled);
        // Uninstalling the add-on removes its folder from the host.
        Assert.False(Directory.Exists(Path.Combine(host, "addons", "tales-of-the-watch")));
    }

    [AvaloniaFact]
    public async Task AHostFolderPickedBesideTheLaunchersLanternKeepStaysSelectedAfterARestart()
    {
        // Two folders that look like hosts: the launcher's own lantern-keep install, and one in
        // the data root that the folder picker returns.
        string launchers = hub.Layout("lantern-keep").Current, picked = Path.Combine(hub.DataRoot, "picked keep");
        foreach (var root in new[] { launchers, picked })
        {
            Directory.CreateDirectory(Path.Combine(root, "data"));
            File.WriteAllText(Path.Combine(root, "data", "keep.txt"), "keep");
        }
        // The replaced FolderPicker hands the pick command the second folder without a dialog.
        shell = new ShellViewModel(hub, "1.0.0") { FolderPicker = () => Task.FromResult<string?>(picked) };
        await shell.InitializeAsync();
        shell.Games.First(g => g.Id == "lantern-keep-tales").PickHostFolder.Execute(null);
        shell.Shutdown();
        // A new HubServices over the same config acts as the restart and reads back what the first
        // shell saved.
        shell = new ShellViewModel(new HubServices(hub.Config), "1.0.0");
        await shell.InitializeAsync();
        // Awaited so the selection is read only after the shell's content refresh finishes.
        await shell.ContentRefresh;
        // The picked folder, not the launcher's own install, remains the selected host.
        Assert.Equal(picked, shell.Games.First(g => g.Id == "lantern-keep-tales").SelectedHost?.Install.Root);
    }
}
