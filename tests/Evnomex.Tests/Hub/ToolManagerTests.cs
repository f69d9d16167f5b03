/*
 * Exercises CatalogToolService over a ToolManager built on a HubServices with its own data folder,
 * against the tools the StandInHub server offers. Each test calls LoadAsync before acting on a
 * tool, and posts to the server's /dev routes change what the next load returns. The portable tool
 * goes through install, open, update and uninstall, and a running tool blocks uninstall. The
 * installer tool is gated off on Linux, and a manifest signed with another key yields no releases
 * and a refused update. Dispose kills tool processes still running from the data folder and then
 * deletes that folder.
 */
using System.Diagnostics;
using Evnomex.Avalonia.Tools;
using Evnomex.Hub;
using Evnomex.Security;
using Xunit;

namespace Evnomex.Tests.Hub;

/// <summary>The Tools page's service over the tool manager, against the stand-in's tools.</summary>
public sealed class ToolManagerTests(StandInHub server) : IClassFixture<StandInHub>, IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so the GUID gives each test its own data root, and
    /// Dispose can delete that root whole.
    /// </summary>
    private readonly HubServices hub = new(server.Config("evnomex-test-" + Guid.NewGuid().ToString("N")));
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    public void Dispose()
    {
        // A tool a failed test left running goes with its data folder.
        if (OperatingSystem.IsLinux()) Close("harbor-log.sh");
        // Runs after Close, so no tool process from this test still has files open in the tree
        // being deleted.
        if (Directory.Exists(hub.DataRoot)) Directory.Delete(hub.DataRoot, true);
    }

    /// <summary>
    /// Posts with no body; the path alone names the change, such as the tool id and the version to
    /// publish.
    /// </summary>
    private Task Post(string path) => server.Http.PostAsync(server.Url + path, null, Cancel);

    [Fact]
    public async Task PortableToolInstallsOpensUpdatesAndUninstalls()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "the stand-in's portable tool is a shell script");
        await Post("/dev/tools/harbor-log/publish/1.0.0");
        var service = new CatalogToolService(new ToolManager(hub));
        // Single throws if harbor-log is missing from the catalog or listed more than once.
        var entry = (await service.LoadAsync(Cancel)).Single(e => e.Id == "harbor-log");
        Assert.Equal(ToolPackage.PortableZip, entry.Package);
        Assert.Equal("1.0.0", entry.Releases.Single().Version);
        var changes = 0;
        // Counts only events for harbor-log; the install below must raise at least two of them.
        service.StatusChanged += id => changes += id == "harbor-log" ? 1 : 0;

        await service.InstallAsync("harbor-log", new Progress<double>(), Cancel);
        var installed = service.StatusOf("harbor-log");
        Assert.Equal(ToolActivity.Installed, installed.State);
        Assert.Equal("1.0.0", installed.InstalledVersion);
        Assert.True(installed.InstalledBytes > 0);
        // A lower bound, so the number of intermediate states an install reports is left open.
        Assert.True(changes >= 2);

        // A user file placed inside the installed tool's current folder, checked again after
        // uninstall and reinstall.
        var logbook = Path.Combine(hub.DataRoot, "tools", "harbor-log", "current", "logbook", "mine.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(logbook)!);
        File.WriteAllText(logbook, "a note of the user's");
        await service.OpenAsync("harbor-log", Cancel);
        Assert.Equal(ToolActivity.Running, service.StatusOf("harbor-log").State);
        // While the tool runs, uninstall is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.UninstallAsync("harbor-log", Cancel));
        Close("harbor-log.sh");
        // No service call happens between killing the process and this check, so the service must
        // notice the exit by itself.
        Assert.Equal(ToolActivity.Installed, service.StatusOf("harbor-log").State);

        await Post("/dev/tools/harbor-log/publish/1.1.0");
        Assert.Equal("1.1.0", (await service.LoadAsync(Cancel)).Single(e => e.Id == "harbor-log").Releases.Single().Version);
        // Loading the catalog with 1.1.0 turns the installed 1.0.0 into UpdateAvailable.
        Assert.Equal(ToolActivity.UpdateAvailable, service.StatusOf("harbor-log").State);
        await service.UpdateAsync("harbor-log", new Progress<double>(), Cancel);
        // The whole record is compared: Installed, version 1.1.0 and a third field of zero, with
        // the byte count taken from the actual status because its size is not fixed here.
        Assert.Equal(new ToolStatus(ToolActivity.Installed, "1.1.0", 0, service.StatusOf("harbor-log").InstalledBytes), service.StatusOf("harbor-log"));
        // The updated tides.txt contains west, which shows the 1.1.0 files are in current.
        Assert.Contains("west", File.ReadAllText(Path.Combine(hub.DataRoot, "tools", "harbor-log", "current", "tides.txt")));

        await service.UninstallAsync("harbor-log", Cancel);
        Assert.Equal(ToolActivity.NotInstalled, service.StatusOf("harbor-log").State);
        // The logbook is the user's and stays; a new install carries it in again.
        Assert.True(File.Exists(logbook));
        // After uninstall, current holds a single entry: the logbook folder with the user's file.
        Assert.Single(Directory.GetFileSystemEntries(Path.Combine(hub.DataRoot, "tools", "harbor-log", "current")));
        await service.InstallAsync("harbor-log", new Progress<double>(), Cancel);
        Assert.True(File.Exists(logbook));
        Assert.True(File.Exists(Path.Combine(hub.DataRoot, "tools", "harbor-log", "current", "harbor-log.sh")));
    }

    /// <summary>Ends the tool processes started from this test's data folder and waits for them.</summary>
    private void Close(string name)
    {
        // Matches by process name, then by the command line read from /proc, so only processes
        // started from this test's data root are killed and tools from parallel tests keep
        // running; /proc limits this to Linux.
        foreach (var process in Process.GetProcessesByName(name))
            using (process)
                if (!process.HasExited && File.ReadAllText($"/proc/{process.Id}/cmdline").Contains(hub.DataRoot))
                {
                    process.Kill();
                    // Waiting for the exit lets the following status check see the tool stopped
                    // and lets the folder be deleted.
                    process.WaitForExit();
                }
    }

    [Fact]
    public async Task InstallerToolIsUnavailableOnLinux()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "the installer gate opens on Windows");
        var service = new CatalogToolService(new ToolManager(hub));
        var entry = (await service.LoadAsync(Cancel)).Single(e => e.Id == "keepsake");
        Assert.Equal(ToolPackage.Installer, entry.Package);
        // keepsake is packaged as an installer, so on Linux its entry is not available, its status
        // is Unavailable and install throws PlatformNotSupportedException.
        Assert.False(entry.AvailableOnPlatform);
        Assert.Equal(ToolActivity.Unavailable, service.StatusOf("keepsake").State);
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => service.InstallAsync("keepsake", new Progress<double>(), Cancel));
    }

    [Fact]
    public async Task SingleFileToolInstallsAndAManifestSignedWithAnotherKeyIsRefused()
    {
        var service = new CatalogToolService(new ToolManager(hub));
        await service.LoadAsync(Cancel);
        await service.InstallAsync("tally", new Progress<double>(), Cancel);
        Assert.Equal(ToolActivity.Installed, service.StatusOf("tally").State);
        // A single-file tool's current folder holds exactly one file.
        Assert.Single(Directory.GetFiles(Path.Combine(hub.DataRoot, "tools", "tally", "current")));

        // After the server rekeys tally, the reloaded entry lists no releases, since the new
        // signature is not trusted.
        await Post("/dev/tools/tally/rekey");
        var entry = (await service.LoadAsync(Cancel)).Single(e => e.Id == "tally");
        Assert.Empty(entry.Releases);
        // The update is refused with TrustFailure.Untrusted, and the copy already installed stays
        // Installed.
        var refused = await Assert.ThrowsAsync<TrustException>(() => service.UpdateAsync("tally", new Progress<double>(), Cancel));
        Assert.Equal(TrustFailure.Untrusted, refused.Failure);
        Assert.Equal(ToolActivity.Installed, service.StatusOf("tally").State);
    }
}
