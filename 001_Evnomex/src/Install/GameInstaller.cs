using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Evnomex.Delivery;
using Evnomex.Diagnostics;
using Evnomex.Model;
using Evnomex.Net;
using Evnomex.Platform;

namespace Evnomex.Install;

public sealed partial class GameInstaller(Downloader downloader, ILog? log = null, InstallOptions? options = null) {
    private Downloader downloader = downloader;
    private readonly ILog log = log ?? NullLog.Instance;
    private readonly InstallOptions options = options ?? new InstallOptions();

    public DeliveryMetrics? LastDelivery { get; private set; }

    private Task DownloadChunksAsync(
        Uri url, DeltaPlan plan, IProgress<InstallProgress>? progress, CancellationToken cancel) =>
        downloader.DownloadObjectsAsync(url, plan.Missing, plan.Cache,
            progress is null ? null : new Progress<TransferProgress>(p =>
                progress.Report(new InstallProgress(InstallPhase.Downloading, p))), cancel);

    private static void PruneMetadata(string cache, string prefix, string active) {
        if (!Directory.Exists(cache)) return;
        // Only names of the form prefix + 64-character hash + ".json.gz" are pruned, which makes
        // the length prefix + 72. With prefix "m-" that is 74 characters. The active hash is kept.
        CacheOwnership.Prune(cache, name => name.StartsWith(prefix, StringComparison.Ordinal)
            && name.Length == prefix.Length + 72 && Inventories.IsHash(name[prefix.Length..][..64])
            && name[prefix.Length..][..64] != active
            && name[(prefix.Length + 64)..] == ".json.gz");
    }

    private static void CollectCaches(InstallLayout layout, ReleaseManifest manifest, string scope) {
        var parts = manifest.Files.Values.Concat(manifest.Packs.Values)
            .Select(f => Path.Combine(layout.Downloads, Path.GetFileName(f.File)) + ".parts-" + f.Sha256).ToArray();
        Downloader.CollectStaleParts(
            layout.Downloads, TimeSpan.FromDays(14), null, 1073741824L, scope, parts);
    }

    /// <summary>
    /// Protect holds paths relative to the pack target, and Pack holds paths relative to Current.
    /// An empty entry in Protect means the whole target is protected. A target outside Current
    /// keeps the signed paths as they are and maps no global paths.
    /// </summary>
    private static (List<string> Protect, List<string> Pack) PackProtection(
        InstallLayout layout, string target, List<string>? signed, List<string>? global, List<string>? retained) {
        InstallOwnership.ValidatePaths(signed);
        var protect = InstallOwnership.Effective(retained, null, null);
        var pack = InstallOwnership.Effective(global, null, null);
        string rel = Path.GetRelativePath(layout.Current, target).Replace('\\', '/');
        bool inside = rel == "." || Inventories.IsSafePath(rel);
        foreach (var path in signed ?? [])
            if (inside && rel != "." && path.Equals(rel, StringComparison.OrdinalIgnoreCase)) {
                // A signed path naming the target itself protects every file in the pack.
                protect.Add(""); pack.Add(rel);
            } else protect.Add(inside && rel != "." && path.StartsWith(rel + "/", StringComparison.OrdinalIgnoreCase)
                ? path[(rel.Length + 1)..] : path);
        if (inside) {
            // With a target of Current/mods, the protected path "config.ini" becomes
            // "mods/config.ini" here.
            foreach (var path in protect) pack.Add(rel == "." ? path
                : path.Length == 0 ? rel : rel + "/" + path);
            // A global path that contains the target protects all of it. A global path under the
            // target is re-rooted to the target.
            foreach (var path in global ?? [])
                if (rel == ".") protect.Add(path);
                else if (rel.Equals(path, StringComparison.OrdinalIgnoreCase)
                    || rel.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)) protect.Add("");
                else if (path.StartsWith(rel + "/", StringComparison.OrdinalIgnoreCase))
                    protect.Add(path[(rel.Length + 1)..]);
        }
        return ([.. protect.Distinct(StringComparer.OrdinalIgnoreCase)],
            [.. pack.Distinct(StringComparer.OrdinalIgnoreCase)]);
    }

    private void Preflight(InstallLayout layout, ReleaseFile file, long installedBytes,
        long additionalCache = 0) {
        long partsFactor = file.Parts is null ? 1 : 2;
        // Split archives count twice because the parts and the joined archive can exist together.
        // The reserve is the larger of the configured reserve and 5% of the installed size, so 40
        // GB installed gives at least 2 GB. checked turns an overflowing total into an
        // OverflowException rather than a negative requirement.
        long needed = checked(installedBytes + file.Bytes * partsFactor + additionalCache
            + Math.Max(options.DiskReserveBytes, installedBytes / 20));
        if (options.AvailableSpace(layout.Root) < needed)
            throw new IOException("not enough disk space for staging, archive parts and recovery reserve");
    }

    private static List<string> TreeDirectories(string root) =>
        Directory.EnumerateDirectories(root, "*",
            new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint })
            .Select(p => Path.GetRelativePath(root, p).Replace('\\', '/')).ToList();

    private static Dictionary<string, string> TreeLinks(string root) {
        var result = new Dictionary<string, string>();
        void Walk(string directory) {
            foreach (var path in Directory.EnumerateFileSystemEntries(directory)) {
                var attributes = File.GetAttributes(path);
                // Links are recorded with their target, or an empty string when there is none, and
                // are never descended into.
                if ((attributes & FileAttributes.ReparsePoint) != 0) {
                    result.Add(Path.GetRelativePath(root, path).Replace('\\', '/'),
                        new FileInfo(path).LinkTarget ?? "");
                    continue;
                }
                if ((attributes & FileAttributes.Directory) != 0) Walk(path);
            }
        }
        Walk(root);
        return result;
    }

    internal static void Swap(InstallLayout layout, InstallState state, InstallState? old) =>
        InstallTransaction.Commit(layout, state, old, default, null, false);

    public void Confirm(InstallLayout layout) {
        using var operation = InstallTransaction.Acquire(layout, exclusive: false);
        var state = layout.LoadState();
        if (state is null || !state.PendingConfirm) return;
        if (Directory.Exists(layout.Previous)) {
            try {
                // An unowned file in Previous keeps the folder. Clearing PendingConfirm still ends
                // the pending state, so Rollback refuses afterwards.
                InstallOwnership.EnsureOwnedTree(layout.Previous, state.Previous, state.MutablePaths, null);
            } catch (InvalidDataException e) {
                state.PendingConfirm = false;
                layout.SaveState(state);
                log.Warn("Previous install retained because it contains player-owned data: "
                    + layout.Previous + "; " + e.Message);
                return;
            }
        }
        // State is saved before the delete, so an interrupted delete never leaves state pointing
        // at a half-removed Previous.
        state.PendingConfirm = false;
        state.Previous = null;
        layout.SaveState(state);
        DeleteDirectory(layout.Previous);
        log.Info(layout.Root + ": version " + state.Version + " confirmed");
    }

    public bool Rollback(InstallLayout layout) {
        using var operation = InstallTransaction.Acquire(layout, exclusive: true);
        var state = layout.LoadState();
        if (state is null || !state.PendingConfirm || state.Previous is not { } previous
            || !Directory.Exists(layout.Previous))
            return false;
        // Packs installed while the new version was pending stay recorded after rolling back.
        previous.Packs = state.Packs;
        if (Directory.Exists(layout.Failed)) {
            // Deletion happens only when Failed holds nothing but this install's own files.
            // Otherwise the exception aborts the rollback.
            InstallOwnership.EnsureOwnedTree(layout.Failed, state, null, null);
            DeleteDirectory(layout.Failed);
        }
        InstallTransaction.Rollback(layout, state, previous, options.Boundary);
        log.Warn($"{layout.Root}: version {state.Version} failed to launch; rolled back to {previous.Version}");
        return true;
    }

    private static List<string> Broken(string root, Dictionary<string, string> index,
        CancellationToken cancel, bool signedPaths = false) {
        var broken = new List<string>();
        foreach (var (rel, sha) in index) {
            // An unsafe path throws instead of being skipped, so a bad index fails the whole
            // check.
            if (signedPaths ? !Inventories.IsSafePath(rel) : !Manifests.IsSafeRelativePath(rel))
                throw new InvalidDataException("invalid local repair path");
            cancel.ThrowIfCancellationRequested();
            var path = Path.Combine(root, rel);
            // A file counts as broken when it is missing, is not a regular file inside root, or
            // has a different hash.
            if (!File.Exists(path) || !InventoryStaging.SafeRegularFile(root, path)
                || Downloader.HashFile(path) != sha)
                broken.Add(rel);
        }
        return broken;
    }

    // Pack-only install: verified, extracted into the pack's target and recorded
    // in the install state.
    public async Task InstallPackAsync(InstallLayout layout, Uri manifestUrl, ReleaseManifest manifest,
        PackDefinition pack, IProgress<InstallProgress>? progress = null, CancellationToken cancel = default,
        Func<ReleaseFile, CancellationToken, Task<Uri>>? archiveUrl = null) {
        manifest = ArchiveRecord.Snapshot(manifest);
        // A manifest with no branch is treated as "stable".
        if (layout.ExpectedBranch is not null
            && (manifest.Branch ?? "stable") != layout.ExpectedBranch)
            throw new InvalidOperationException("signed manifest branch does not match install folder");
        if (!manifest.Packs.TryGetValue(pack.Id, out var file))
            throw new InvalidOperationException($"{manifest.Id} {manifest.Version} does not offer pack {pack.Id}");
        using var operation = InstallTransaction.Acquire(layout, exclusive: true);
        if (!pack.Target.TryGetValue(PlatformInfo.OsFamily, out var targetTemplate))
            throw new PlatformNotSupportedException(
                "pack " + pack.Id + " has no target on " + PlatformInfo.OsFamily);
        var target = PathTokens.Expand(targetTemplate, layout.Current);
        CollectCaches(layout, manifest, "pack:" + pack.Id);
        await InstallPackFilesAsync(layout, manifestUrl, manifest, pack.Id, file, target, progress, cancel, archiveUrl);
    }

    private async Task InstallPackFilesAsync(InstallLayout layout, Uri manifestUrl, ReleaseManifest manifest,
        string packId, ReleaseFile file, string target, IProgress<InstallProgress>? progress, CancellationToken cancel,
        Func<ReleaseFile, CancellationToken, Task<Uri>>? archiveUrl = null, List<string>? protectedPaths = null) {
        var record = new ArchiveRecord(manifest, file, new Uri(manifestUrl, file.File), "pack:" + packId);
        file = record.Descriptor;
        // Conflicts with other builds' packs are rejected before anything is downloaded.
        EnsurePackTargetExclusive(layout, target);
        var state = layout.LoadState();
        var packPolicy = PackProtection(layout, target, file.MutablePaths,
            InstallOwnership.Effective(protectedPaths, null, state.MutablePaths),
            state.Packs.GetValueOrDefault(packId)?.MutablePaths);
        using var download = await DownloadAsync(
            layout, manifestUrl, record, progress, cancel, archiveUrl, "pack:" + packId);
        progress?.Report(new InstallProgress(InstallPhase.Extracting, default(TransferProgress)));
        var staging = Path.Combine(layout.Root, "pack-staging");
        StagingOwnership.BeginArchive(staging, download);
        try {
            Archives.Extract(download, staging, maxEntries: 500000);
            StagingOwnership.Validate(staging);
            var files = Archives.IndexFiles(staging);
            PackTransaction.Commit(
                layout, packId, staging, target, download.Record.Sha256, files, cancel, options.Boundary,
                packPolicy.Pack, [.. packPolicy.Protect.Where(p => p.Length != 0)]);
            log.Info($"pack {packId}: {files.Count} file(s) installed into {target}");
        } finally {
            StagingOwnership.Cleanup(staging, null);
            // The download is disposed before its completed cache file is deleted, so no open
            // handle blocks the delete.
            download.Dispose();
            CacheOwnership.DeleteCompleted(download.Path);
        }
    }

    // Removes the tracked packs under one platform tree.
    public void Uninstall(InstallLayout layout) {
        var state = layout.LoadState();
        if (state is not null && layout.ExpectedBranch is not null
            && (state.Branch ?? "stable") != layout.ExpectedBranch)
            throw new InvalidOperationException("install state branch does not match its folder");
        if (state is not null) {
            // Every pack is checked before any is removed, so one conflict aborts with no files
            // deleted.
            foreach (var pack in state.Packs.Values)
                EnsurePackTargetExclusive(layout, pack.Target);
            foreach (var pack in state.Packs.Values) RemoveFiles(pack);
        }
        // A root shared with variants or branches keeps its shared folders and loses only this
        // layout's own ones.
        if (Directory.Exists(Path.Combine(layout.Root, "variants"))
            || Directory.Exists(Path.Combine(layout.Root, "branches"))) {
            foreach (var path in new[]
            {
                layout.Current, layout.Previous, layout.Staging, layout.Failed, layout.Downloads,
                Path.Combine(layout.Root, "pack-staging")
            })
                DeleteDirectory(path);
            if (File.Exists(layout.StateFile)) File.Delete(layout.StateFile);
        } else
            DeleteDirectory(layout.Root);
        log.Info(layout.Root + ": uninstalled");
    }

    private static void EnsurePackTargetExclusive(InstallLayout layout, string target) {
        var root = layout.Root;
        var parent = Path.GetDirectoryName(root);
        // The walk climbs from a variant or branch folder to the top root, so sibling builds are
        // found from any level.
        if (Path.GetFileName(parent) == "variants") root = Path.GetDirectoryName(parent)!;
        parent = Path.GetDirectoryName(root);
        if (Path.GetFileName(parent) == "branches") root = Path.GetDirectoryName(parent)!;
        var roots = new List<InstallLayout> { new(root) };
        var variants = Path.Combine(root, "variants");
        if (Directory.Exists(variants))
            roots.AddRange(Directory.EnumerateDirectories(variants).Select(path => new InstallLayout(path)));
        var branches = Path.Combine(root, "branches");
        if (Directory.Exists(branches))
            foreach (var branch in Directory.EnumerateDirectories(branches)) {
                roots.Add(new InstallLayout(branch));
                var nested = Path.Combine(branch, "variants");
                if (Directory.Exists(nested))
                    roots.AddRange(Directory.EnumerateDirectories(nested).Select(path => new InstallLayout(path)));
            }
        // Paths compare case-sensitively only on Linux.
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        foreach (var other in roots.Where(other => !string.Equals(other.Root, layout.Root, comparison))) {
            var state = other.LoadState();
            var packs = state?.Packs.Values.AsEnumerable() ?? [];
            foreach (var pack in packs)
                if (PathsOverlap(target, pack.Target))
                    throw new InvalidOperationException(
                        "pack target " + target + " is already used by another installed build");
        }
    }
    /// <summary>
    /// Targets overlap when they are equal or one contains the other.
    /// </summary>
    private static bool PathsOverlap(string a, string b) {
        static bool Contains(string parent, string child) {
            var relative = Path.GetRelativePath(parent, child);
            // A rooted result means another drive. Only ".." and "../" count as outside, so a
            // child named "..x" is still contained.
            return relative == "." || (!Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal));
        }
        return Contains(a, b) || Contains(b, a);
    }

    internal static void DeleteDirectory(string path) {
        if (!Directory.Exists(path)) return;
        // A linked directory is removed as a link, and its target is left alone.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
            Directory.Delete(path);
            return;
        }
        var enumeration = new EnumerationOptions {
            RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint
        };
        // Read-only flags are cleared so the recursive delete does not fail on them. Linked
        // entries are skipped so their targets keep their attributes.
        foreach (var file in Directory.EnumerateFiles(path, "*", enumeration))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(path, true);
    }

    private static void RemoveFiles(PackState pack, List<string>? protectedPaths = null) {
        var all = (protectedPaths ?? []).Concat(pack.MutablePaths).ToArray();
        foreach (var (rel, sha) in pack.Files) {
            var path = Path.Combine(pack.Target, rel);
            // A file stays when any protected path overlaps it, when an empty entry protects the
            // whole target, when it is not a regular file, or when its hash has changed.
            if (!all.Any(p => p.Length == 0 || InstallOwnership.Overlaps(p, rel))
                && InventoryStaging.SafeRegularFile(pack.Target, path) && Downloader.HashFile(path) == sha)
                File.Delete(path); // Never touch player data or a changed file.
        }
        // Empty parent folders are removed deepest first, and the walk stops before reaching the
        // pack target itself.
        foreach (var parent in pack.Files.Keys.Select(r => Path.GetDirectoryName(Path.Combine(pack.Target, r)))
            .Distinct().OrderByDescending(d => d!.Length))
            for (var path = parent!; path.Length > pack.Target.Length && Directory.Exists(path)
                && !Directory.EnumerateFileSystemEntries(path).Any(); path = Path.GetDirectoryName(path)!)
                Directory.Delete(path);
    }

    public void RemovePack(InstallLayout layout, string packId) {
        using var operation = InstallTransaction.Acquire(layout, exclusive: true);
        var state = layout.LoadState();
        if (state is not null && layout.ExpectedBranch is not null
            && (state.Branch ?? "stable") != layout.ExpectedBranch)
            throw new InvalidOperationException("install state branch does not match its folder");
        if (state is null || !state.Packs.TryGetValue(packId, out var pack)) return;
        EnsurePackTargetExclusive(layout, pack.Target);
        // The pack is dropped from state before its files go, but state is saved only after they
        // are removed.
        state.Packs.Remove(packId);
        RemoveFiles(pack, PackProtection(layout, pack.Target, null, state.MutablePaths, pack.MutablePaths).Protect);
        layout.SaveState(state);
        log.Info("pack " + packId + ": removed");
    }
}
