using System.Text.Json;
using Evnomex.Install;
using Evnomex.Model;
using Evnomex.Net;
using Evnomex.Platform;
using Evnomex.Security;

namespace Evnomex.Hub;

/// <summary>
/// The catalog's tools on this machine: the verified tool catalog, each tool's state, and installing,
/// updating, removing and opening them. Null parts pick the native tool runtime, installer platform
/// and runner and the system clock, as InstallerTools takes them.
/// </summary>
/// <remarks>
/// Each tool's release manifest is a signed document (see SignedDocument) verified with the keys the
/// catalog lists for that tool. Portable-zip and single-exe tools install into tools/&lt;id&gt; in the
/// data folder; installer tools run their signed installer through InstallerTools.
/// </remarks>
public sealed class ToolManager(HubServices hub, IToolRuntime? runtime = null, IInstallerPlatform? platform = null, IInstallerRunner? runner = null, TimeProvider? time = null)
{
    private readonly IToolRuntime runtime = runtime ?? new NativeToolRuntime();
    private readonly InstallerTools installers = new(hub, runtime ?? new NativeToolRuntime(), platform ?? new NativeInstallerPlatform(), runner ?? new NativeInstallerRunner(), time ?? TimeProvider.System);
    /// <summary>The state of each tool with a job running; it stands in for the state on disk until the job ends.</summary>
    private readonly Dictionary<string, ToolSnapshot> jobs = [];
    private IReadOnlyList<VerifiedTool>? loaded;

    private sealed class Reporter<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>Raised with a tool's id when its state changed.</summary>
    public event Action<string>? StatusChanged;

    /// <summary>The platform whose release file the tools install, e.g. "windows-x64".</summary>
    public string Platform => hub.Platform;

    private InstallLayout Layout(string id) => new(Path.Combine(hub.DataRoot, "tools", id));
    private string ManifestFile(string id) => Path.Combine(hub.DataRoot, "tool-manifests", id + ".json");

    /// <summary>
    /// Refreshes the catalog and fetches each tool's manifest. A tool whose manifest does not verify
    /// (or cannot be had) stays listed as not available, with an empty manifest.
    /// </summary>
    public async Task<IReadOnlyList<VerifiedTool>> LoadAsync(CancellationToken cancel)
    {
        var catalog = await hub.RefreshCatalogAsync(cancel);
        return loaded = await Task.WhenAll(catalog.Tools.Where(t => Manifests.IsValidId(t.Id)).Select(async tool =>
        {
            try { return new VerifiedTool(tool, await FetchManifestAsync(tool, cancel)); }
            catch (Exception error) when (error is TrustException or HttpRequestException or JsonException or InvalidDataException or InvalidOperationException or FormatException)
            {
                hub.Log.Warn(tool.Id + ": tool manifest: " + error.Message);
                return new VerifiedTool(tool, new ReleaseManifest { Id = tool.Id }, false);
            }
        }));
    }

    /// <summary>The tools last loaded, else the cached catalog's with their cached manifests; null when none is cached.</summary>
    public IReadOnlyList<VerifiedTool>? LoadCached() => loaded ??= hub.ReadCachedCatalog() is { } catalog
        ? [.. catalog.Tools.Where(t => Manifests.IsValidId(t.Id)).Select(t => CachedManifest(t) is { } manifest
            ? new VerifiedTool(t, manifest) : new VerifiedTool(t, new ReleaseManifest { Id = t.Id }, false))]
        : null;

    private VerifiedTool? Find(string id) => LoadCached()?.FirstOrDefault(t => t.Catalog.Id == id);

    private static ReleaseManifest Open(CatalogTool tool, byte[] document) =>
        JsonSerializer.Deserialize<ReleaseManifest>(SignedDocument.Open(document, tool.PublicKeys), Json.Options)
        ?? throw new InvalidDataException("empty tool manifest");

    private ReleaseManifest? CachedManifest(CatalogTool tool)
    {
        try { return File.Exists(ManifestFile(tool.Id)) ? Open(tool, File.ReadAllBytes(ManifestFile(tool.Id))) : null; }
        catch (Exception error) when (error is IOException or JsonException or TrustException or FormatException) { return null; }
    }

    /// <summary>The tool's signed manifest, verified with its keys; one older than the cached one is refused as a rollback.</summary>
    private async Task<ReleaseManifest> FetchManifestAsync(CatalogTool tool, CancellationToken cancel)
    {
        var document = await hub.FetchAsync(new Uri(tool.Manifest), cancel);
        var manifest = Open(tool, document);
        if (CachedManifest(tool) is { } cached) SignedDocument.RequireNotOlder(cached.Serial, manifest.Serial);
        Directory.CreateDirectory(Path.GetDirectoryName(ManifestFile(tool.Id))!);
        InstallLayout.WriteAtomic(ManifestFile(tool.Id), document);
        return manifest;
    }

    /// <summary>
    /// A running job's state, else what is installed: installer tools from the uninstall list (or the
    /// platform gate), the others from their install folder, Running while a process runs from it.
    /// </summary>
    public ToolSnapshot StatusOf(string id)
    {
        lock (jobs) if (jobs.TryGetValue(id, out var busy)) return busy;
        if (Find(id) is not { } tool) return new(ToolActivity.NotInstalled);
        if (tool.Catalog.Package == "installer")
        {
            if (installers.Gate is { } gate) return new(gate);
            if (!tool.Manifest.Files.TryGetValue("windows-x64", out var file) || installers.Detect(file) is not { } found) return new(ToolActivity.NotInstalled);
            return new(!tool.Available || found.DisplayVersion == tool.Manifest.Version ? ToolActivity.Installed : ToolActivity.UpdateAvailable,
                found.DisplayVersion, 0, Size(found.InstallLocation), found.UninstallString);
        }
        var layout = Layout(id);
        if (!layout.IsInstalled || layout.LoadState() is not { } state)
            return new(!tool.Available || tool.Manifest.Files.ContainsKey(Platform) ? ToolActivity.NotInstalled : ToolActivity.Unavailable);
        var activity = runtime.IsRunning(layout) ? ToolActivity.Running
            : tool.Available && state.Version != tool.Manifest.Version ? ToolActivity.UpdateAvailable : ToolActivity.Installed;
        return new(activity, state.Version, 0, Size(layout.Current));
    }

    private static long Size(string folder) => Directory.Exists(folder)
        ? new DirectoryInfo(folder).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }).Sum(f => f.Length)
        : 0;

    /// <summary>Marks the tool busy (one job per tool), or with null clears it; listeners hear of each change.</summary>
    private void Track(string id, ToolSnapshot? busy, bool start = false)
    {
        lock (jobs)
        {
            if (start && jobs.ContainsKey(id)) throw new InvalidOperationException(id + " is busy");
            // Progress that arrives after its job ended (reported through Progress<T>) is dropped.
            if (busy is null) jobs.Remove(id);
            else if (start || jobs.GetValueOrDefault(id)?.Activity == busy.Activity) jobs[id] = busy;
            else return;
        }
        StatusChanged?.Invoke(id);
    }

    /// <summary>
    /// Installs (or with update replaces) the newest signed release, fetched and verified again so a
    /// queued job installs what is published now. Progress runs from 0 to 1.
    /// </summary>
    public async Task InstallAsync(string id, bool update, IProgress<double>? progress, CancellationToken cancel)
    {
        var tool = Find(id)?.Catalog ?? throw new InvalidOperationException(id + " is not in the tool catalog");
        var busy = StatusOf(id) with { Activity = update ? ToolActivity.Updating : ToolActivity.Installing, Progress = 0 };
        Track(id, busy, start: true);
        void Report(double fraction) { Track(id, busy with { Progress = fraction }); progress?.Report(fraction); }
        try
        {
            var manifest = await FetchManifestAsync(tool, cancel);
            var url = new Uri(tool.Manifest);
            if (tool.Package == "installer") await installers.InstallAsync(tool, manifest, update, new Reporter<double>(Report), cancel);
            else
            {
                var layout = Layout(id);
                if (update != layout.IsInstalled) throw new InvalidOperationException(update ? "tool is not installed" : "tool is already installed");
                if (!manifest.Files.TryGetValue(Platform, out var file)) throw new PlatformNotSupportedException($"{id} {manifest.Version} has no build for {Platform}");
                if (tool.Package == "singleExe") await InstallFileAsync(layout, url, manifest, file, Report, cancel);
                else
                {
                    await hub.Installer.InstallAsync(layout, url, manifest, Platform, new Reporter<InstallProgress>(p =>
                        Report(p.Phase == InstallPhase.Downloading ? p.Transfer.Fraction * 0.9 : 0.95)), cancel, mutablePaths: tool.MutablePaths);
                    // A tool has no first start to wait for, so the replaced release goes at once.
                    hub.Installer.Confirm(layout);
                }
            }
            loaded = [.. LoadCached()!.Select(t => t.Catalog.Id == id ? new VerifiedTool(t.Catalog, manifest) : t)];
            progress?.Report(1);
        }
        finally { Track(id, null); }
    }

    /// <summary>A single-file tool: the verified file is staged, made executable and swapped into current.</summary>
    private async Task InstallFileAsync(InstallLayout layout, Uri url, ReleaseManifest manifest, ReleaseFile file, Action<double> report, CancellationToken cancel)
    {
        if (!Manifests.IsSafeRelativePath(file.File)) throw new InvalidDataException("invalid tool file name");
        using var operation = InstallTransaction.Acquire(layout, exclusive: true);
        var old = layout.IsInstalled ? layout.LoadState() : null;
        GameInstaller.DeleteDirectory(layout.Staging);
        Directory.CreateDirectory(layout.Staging);
        try
        {
            var path = Path.Combine(layout.Staging, Path.GetFileName(file.File));
            await hub.Downloader.DownloadArchiveAsync(url, file, path, new Reporter<TransferProgress>(p => report(p.Fraction)), cancel, "tool");
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            InstallTransaction.Commit(layout, new InstallState { Version = manifest.Version, Platform = Platform, Sha256 = file.Sha256, Files = Archives.IndexFiles(layout.Staging) },
                old, cancel, null, keepPrevious: false);
        }
        finally { GameInstaller.DeleteDirectory(layout.Staging); }
    }

    /// <summary>Removes the tool; a running tool is never taken away.</summary>
    public async Task UninstallAsync(string id, CancellationToken cancel)
    {
        var tool = Find(id) ?? throw new InvalidOperationException(id + " is not in the tool catalog");
        Track(id, StatusOf(id) with { Activity = ToolActivity.Uninstalling, Progress = 0 }, start: true);
        try
        {
            if (tool.Catalog.Package == "installer") await installers.UninstallAsync(InstallerFile(tool), cancel);
            else
            {
                var layout = Layout(id);
                if (runtime.IsRunning(layout)) throw new InvalidOperationException("close the tool before uninstalling it");
                await Task.Run(() => RemoveOwnFiles(layout), cancel);
            }
        }
        finally { Track(id, null); }
    }

    /// <summary>
    /// Only the tool's own files go: what the user made beside them (its mutable paths, say) stays in
    /// current, and a later install carries it into the new tree. The folder goes once nothing is left.
    /// </summary>
    private static void RemoveOwnFiles(InstallLayout layout)
    {
        using (InstallTransaction.Acquire(layout, exclusive: true))
        {
            foreach (var folder in new[] { layout.Previous, layout.Staging, layout.Failed, layout.Downloads }) GameInstaller.DeleteDirectory(folder);
            foreach (var (rel, sha) in layout.LoadState()?.Files ?? [])
                if (Manifests.IsSafeRelativePath(rel) && File.Exists(Path.Combine(layout.Current, rel)) && Downloader.HashFile(Path.Combine(layout.Current, rel)) == sha)
                    File.Delete(Path.Combine(layout.Current, rel));
            if (Directory.Exists(layout.Current))
                foreach (var folder in Directory.EnumerateDirectories(layout.Current, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                    if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
            File.Delete(layout.StateFile);
        }
        if (!Directory.Exists(layout.Current) || !Directory.EnumerateFileSystemEntries(layout.Current).Any()) GameInstaller.DeleteDirectory(layout.Root);
    }

    private static ReleaseFile InstallerFile(VerifiedTool tool) =>
        tool.Manifest.Files.GetValueOrDefault("windows-x64") ?? throw new InvalidDataException(tool.Catalog.Id + " has no verified installer");

    /// <summary>Starts the installed tool; its state turns Running, and back when it exits.</summary>
    public async Task OpenAsync(string id, CancellationToken cancel)
    {
        var tool = Find(id) ?? throw new InvalidOperationException(id + " is not in the tool catalog");
        if (tool.Catalog.Package == "installer") await installers.OpenAsync(InstallerFile(tool), tool.Manifest.Version, cancel);
        else
        {
            var layout = Layout(id);
            var state = (layout.IsInstalled ? layout.LoadState() : null) ?? throw new InvalidOperationException("tool is not installed");
            // The entry comes from the signed manifest and must be one of the installed release's files.
            var entry = tool.Manifest.Files.GetValueOrDefault(state.Platform)?.Entry ?? "";
            if (!state.Files.ContainsKey(entry)) throw new InvalidDataException("tool entry is not part of the installed release");
            cancel.ThrowIfCancellationRequested();
            var exited = await runtime.StartAsync(Path.Combine(layout.Current, entry), [], layout.Current);
            _ = exited.ContinueWith(t =>
            {
                if (t.Exception is { } error) hub.Log.Warn(id + ": " + error.InnerException?.Message);
                StatusChanged?.Invoke(id);
            }, TaskScheduler.Default);
        }
        StatusChanged?.Invoke(id);
    }
}
