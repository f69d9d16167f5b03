/*
 * Downloads, verifies and runs a Windows installer for a catalog tool, then launches or uninstalls
 * the installed tool, checking its install registration before and after each step. InstallAsync
 * stages the installer, hashes the staged bytes while holding the file open, runs it through Start
 * and confirms the registered version. OpenAsync and UninstallAsync resolve executables through
 * ContainedExecutable. Installer processes and deferred cleanups share the pending list, so only
 * one runs at a time and RequireNative refuses new work until every tracked task finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Evnomex.Install;
using Evnomex.Model;
using Evnomex.Net;
using Evnomex.Platform;

namespace Evnomex.Hub;

internal sealed class InstallerTools(HubServices hub, IToolRuntime runtime, IInstallerPlatform platform, IInstallerRunner runner, TimeProvider? time = null)
{
    /// <summary>
    /// Holds running installer and uninstaller tasks and deferred staging cleanups; it is accessed
    /// only under a lock on the list, and completed tasks are pruned before each check.
    /// </summary>
    private readonly List<Task> pending = [];
    /// <summary>
    /// Exceeding this makes WaitAsync throw TimeoutException but leaves the process running.
    /// </summary>
    internal static readonly TimeSpan WaitBound = TimeSpan.FromMinutes(20);
    /// <summary>
    /// Calls the delegate directly on the reporting thread instead of posting to a synchronization
    /// context.
    /// </summary>
    private sealed class Meter(Action<TransferProgress> report) : IProgress<TransferProgress>
    {
        public void Report(TransferProgress value) => report(value);
    }
    // Exposes in-flight GUI installers so shutdown cannot leave their staging directory behind.
    internal Task PendingCleanup { get { lock (pending) { pending.RemoveAll(static t => t.IsCompleted); return Task.WhenAll(pending.Select(Observe)); } } }
    private void Track(Task cleanup) { lock (pending) pending.Add(cleanup); }
    /// <summary>
    /// Refuses to start while an earlier process or its cleanup is pending; the task is added
    /// before anyone awaits it, so it stays tracked after a timeout or cancellation.
    /// </summary>
    private Task<int> Start(string executable, IReadOnlyList<string> arguments) { lock (pending) { pending.RemoveAll(static t => t.IsCompleted); if (pending.Count > 0) throw new InvalidOperationException("previous installer is still running"); var running = runner.RunAsync(executable, arguments); pending.Add(running); return running; } }
    /// <summary>
    /// Lets PendingCleanup complete instead of faulting; the original awaiter already received the
    /// failure.
    /// </summary>
    private static async Task Observe(Task task) { try { await task; } catch { /* observed already */ } }

    /// <summary>
    /// null means installers are allowed (native Windows with the hub targeting windows-x64); a
    /// compatibility layer yields RequiresWindows and anything else yields Unavailable.
    /// </summary>
    internal ToolActivity? Gate => !platform.IsWindows || hub.Platform != "windows-x64" ? ToolActivity.Unavailable : platform.IsCompatibilityLayer ? ToolActivity.RequiresWindows : null;
    internal void RequireNative()
    {
        if (Gate != null) throw new PlatformNotSupportedException("installer requires native Windows");
        if (platform.IsElevated) throw new InvalidOperationException("installer actions require an unelevated launcher");
        if (!PendingCleanup.IsCompleted) throw new InvalidOperationException("previous installer is still running");
    }
    internal UninstallRegistration? Detect(ReleaseFile file)
    {
        // The tool counts as installed only when DisplayName and Publisher equal the manifest's
        // detection identity and a non-blank version is registered.
        if (Gate != null || file.Installer == null) return null;
        var detection = file.Installer.Detection;
        var found = platform.Read(detection);
        return found is { DisplayName: var name, Publisher: var publisher } && name == detection.DisplayName && publisher == detection.Publisher
            && !string.IsNullOrWhiteSpace(found.DisplayVersion) ? found : null;
    }
    internal async Task InstallAsync(CatalogTool tool, ReleaseManifest manifest, bool update, IProgress<double>? progress, CancellationToken cancel)
    {
        RequireNative();
        var file = manifest.Files["windows-x64"];
        var current = Detect(file);
        if (update && current == null) throw new InvalidOperationException("tool is not installed");
        if (!update && current != null) throw new InvalidOperationException("tool is already installed");
        var stage = new InstallerStage(Path.Combine(hub.DataRoot, "installer-staging"));
        FileStream? verified = null;
        try
        {
            var executable = Path.Combine(stage.Root, file.File);
            // Download/verify are 90% of the bar; launch/detect are serialized and then jumps to 100.
            await hub.Downloader.DownloadArchiveAsync(new(tool.Manifest), file, executable,
                new Meter(p => { progress?.Report(p.Fraction * 0.9); }), cancel);
            // The read-only share keeps other writers from replacing the bytes between hashing and
            // launch; the handle stays open until the installer ends.
            verified = new(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The hash is compared as lowercase hex.
            if (verified.Length != file.Bytes || Convert.ToHexStringLower(await SHA256.HashDataAsync(verified, cancel)) != file.Sha256)
                throw new ChecksumException("staged installer differs from signed bytes");
            cancel.ThrowIfCancellationRequested();
            var running = Start(executable, file.Installer.Args);
            int exit;
            try { exit = await running.WaitAsync(WaitBound, time ?? TimeProvider.System, cancel); }
            catch
            {
                // After any native process is detached, cancellation cannot remove its executable.
                Track(CleanupAfterExit(running, verified, stage));
                // Nulling both hands ownership to the tracked cleanup, so the finally block cannot
                // delete the staged executable while the installer may still use it.
                verified = null; stage = null;
                throw;
            }
            if (exit != 0) throw new InvalidOperationException("installer exited unsuccessfully");
            // A zero exit code alone does not count as success; the registration must now report
            // exactly the manifest version.
            if (Detect(file)?.DisplayVersion != manifest.Version) throw new InvalidDataException("installer detection did not confirm the signed version");
            progress?.Report(1);
            if (file.Installer.OpenAfterInstall) await OpenAsync(file, manifest.Version, cancel);
        }
        finally { verified?.Dispose(); stage?.Dispose(); }
    }
    // Dispose cleanup on every outcome without replacing the original install result.
    private static async Task CleanupAfterExit(Task<int> exit, FileStream verified, InstallerStage stage)
    {
        // The stream is closed before the stage is disposed, so the executable is no longer held
        // open; an IOException from the stage is swallowed so the cleanup task still completes.
        try { await exit; } catch { } finally { verified.Dispose(); try { stage.Dispose(); } catch (IOException) { } }
    }
    internal async Task OpenAsync(ReleaseFile file, string version, CancellationToken cancel)
    {
        RequireNative();
        var found = Detect(file);
        if (found?.DisplayVersion != version) throw new InvalidOperationException("installed tool differs from signed version");
        var executable = ContainedExecutable(found.InstallLocation, file.Entry);
        cancel.ThrowIfCancellationRequested();
        // Launch has no useful wait bound and cancellation after this point must not abandon the child.
        _ = AwaitQuietly(await runtime.StartAsync(executable, [], found.InstallLocation));
    }
    private async Task AwaitQuietly(Task task) { try { await task; } catch (Exception e) { hub.Log.Warn("installed tool exit: " + e.Message); } }
    internal async Task UninstallAsync(ReleaseFile file, CancellationToken cancel)
    {
        RequireNative();
        var registration = Detect(file) ?? throw new InvalidOperationException("uninstall identity differs from signed manifest");
        // The first token is the uninstaller path and must be absolute; the remaining tokens
        // become its arguments.
        var parts = WindowsCommandLine.Split(registration.UninstallString);
        if (parts.Length == 0) throw new InvalidDataException("missing uninstall executable");
        var executable = ContainedExecutable(registration.InstallLocation, parts[0], true);
        cancel.ThrowIfCancellationRequested();
        // After a timeout or cancellation the process task stays in pending, so later installs are
        // refused until the uninstaller exits.
        if (await Start(executable, parts[1..]).WaitAsync(WaitBound, time ?? TimeProvider.System, cancel) != 0) throw new InvalidOperationException("uninstaller exited unsuccessfully");
        if (Detect(file) != null) throw new InvalidDataException("uninstaller did not remove the registered install");
    }
    internal static string ContainedExecutable(string root, string entry, bool absolute = false)
    {
        // Rejects relative or UNC roots, control characters, unsafe relative entries and, in
        // absolute mode, entries that are not fully qualified.
        if (!Path.IsPathFullyQualified(root) || root.StartsWith(@"\\", StringComparison.Ordinal) || root.Any(char.IsControl) || (!absolute && !Manifests.IsSafeRelativePath(entry)) || (absolute && !Path.IsPathFullyQualified(entry))) throw new InvalidDataException("invalid registered install path");
        // Trimming lets the prefix test append exactly one separator: C:\Tools\App\ becomes
        // C:\Tools\App, so C:\Tools\App\bin\a.exe passes and C:\Tools\AppX\a.exe fails.
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var path = Path.GetFullPath(absolute ? entry : Path.Combine(root, entry));
        var realRoot = InstallProcessGuard.Resolve(root); var realPath = InstallProcessGuard.Resolve(path);
        // Relative entries must lie inside the root both lexically and after resolution; absolute
        // paths are checked only against the resolved root, and a null resolution rejects the
        // path.
        if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(path) || realRoot == null || realPath == null
            || (!absolute && !path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            || !realPath.StartsWith(realRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("registered executable must exist inside InstallLocation");
        return path;
    }
}
