/*
 * Installs, repairs, confirms, rolls back and removes a game build and its optional packs inside
 * one install layout folder. Each archive is snapshotted from the manifest, downloaded whole or
 * joined from content-addressed parts, extracted into a staging folder, indexed, and then
 * committed through InstallTransaction or PackTransaction; the staging folder and the completed
 * download are discarded in a finally block. All state lives in the layout's state file, which
 * each method loads fresh and saves after it changes. Most public methods hold the layout's
 * transaction lock for their whole run; Uninstall and MovePackTargets do not take it.
 */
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
    /// <summary>
    /// A missing log becomes NullLog.Instance, so every log call below can skip null checks.
    /// </summary>
    private readonly ILog log = log ?? NullLog.Instance;
    private readonly InstallOptions options = options ?? new InstallOptions();

    /// <summary>
    /// Set by every DownloadAsync call, so after an install that also reinstalls packs it describes
    /// the last pack archive, not the game archive.
    /// </summary>
    public DeliveryMetrics? LastDelivery { get; private set; }

    /// <summary>
    /// Fetches only the object hashes the plan lists as missing and stores them in the plan's cache
    /// folder; transfer progress is rewrapped as the Downloading phase, and a null progress stays
    /// null.
    /// </summary>
    private Task DownloadChunksAsync(
        Uri url, DeltaPlan plan, IProgress<InstallProgress>? progress, CancellationToken cancel) =>
        downloader.DownloadObjectsAsync(url, plan.Missing, plan.Cache,
            progress is null ? null : new Progress<TransferProgress>(p =>
                progress.Report(new InstallProgress(InstallPhase.Downloading, p))), cancel);

    /// <summary>
    /// Deletes cached metadata files named prefix + 64-character hash + ".json.gz", except the one
    /// whose hash equals active; a missing cache folder is a no-op.
    /// </summary>
    private static void PruneMetadata(string cache, string prefix, string active) {
        if (!Directory.Exists(cache)) return;
        // The 72 is 64 hash characters plus the 8 characters of ".json.gz", so a name with any
        // extra or missing character is never pruned.
        CacheOwnership.Prune(cache, name => name.StartsWith(prefix, StringComparison.Ordinal)
            && name.Length == prefix.Length + 72 && Inventories.IsHash(name[prefix.Length..][..64])
            && name[prefix.Length..][..64] != active
            && name[(prefix.Length + 64)..] == ".json.gz");
    }

    /// <summary>
    /// Builds the part-folder name each archive in this manifest (game builds and packs) would use,
    /// download file name + ".parts-" + its SHA-256, and hands them with the scope to the
    /// stale-parts sweep, together with a 14-day age and a 1 GiB (2^30 bytes) figure.
    /// </summary>
    private static void CollectCaches(InstallLayout layout, ReleaseManifest manifest, string scope) {
        var parts = manifest.Files.Values.Concat(manifest.Packs.Values)
            .Select(f => Path.Combine(layout.Downloads, Path.GetFileName(f.File)) + ".parts-" + f.Sha256).ToArray();
        Downloader.CollectStaleParts(
            layout.Downloads, TimeSpan.FromDays(14), null, 1073741824L, scope, parts);
    }

    /// <summary>
    /// Returns Protect, paths relative to the pack target that a pack commit or removal must leave
    /// alone (an empty entry means the whole target), and Pack, the same paths relative to the
    /// Current tree. Example: target Current/mods gives rel "mods"; signed "mods/config" adds
    /// "config" to Protect and "mods/config" to Pack, while a global "mods" adds "" because the
    /// whole target lies in a player-owned path.
    /// </summary>
    private static (List<string> Protect, List<string> Pack) PackProtection(
        InstallLayout layout, string target, List<string>? signed, List<string>? global, List<string>? retained) {
        // Only the signed list is validated here; the global and retained lists are merged as
        // given.
        InstallOwnership.ValidatePaths(signed);
        var protect = InstallOwnership.Effective(retained, null, null);
        var pack = InstallOwnership.Effective(global, null, null);
        // Backslashes become slashes so the prefix tests against rel + "/" also hold on Windows.
        string rel = Path.GetRelativePath(layout.Current, target).Replace('\\', '/');
        // "." means the target is Current itself; when the target is not inside Current, signed
        // paths go into Protect unchanged and nothing is mapped into Pack or taken from global.
        bool inside = rel == "." || Inventories.IsSafePath(rel);
        foreach (var path in signed ?? [])
            if (inside && rel != "." && path.Equals(rel, StringComparison.OrdinalIgnoreCase)) {
                // A signed path equal to the target protects the whole target, recorded as the
                // empty path.
                protect.Add(""); pack.Add(rel);
            } else protect.Add(inside && rel != "." && path.StartsWith(rel + "/", StringComparison.OrdinalIgnoreCase)
                ? path[(rel.Length + 1)..] : path);
        if (inside) {
            // Every protected path is also listed relative to Current, with the empty path mapping
            // to rel itself.
            foreach (var path in protect) pack.Add(rel == "." ? path
                : path.Length == 0 ? rel : rel + "/" + path);
            foreach (var path in global ?? [])
                if (rel == ".") protect.Add(path);
                else if (rel.Equals(path, StringComparison.OrdinalIgnoreCase)
                    || rel.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)) protect.Add("");
                else if (path.StartsWith(rel + "/", StringComparison.OrdinalIgnoreCase))
                    protect.Add(path[(rel.Length + 1)..]);
        }
        // Duplicates are dropped case-insensitively, matching the case-insensitive comparisons
        // above.
        return ([.. protect.Distinct(StringComparer.OrdinalIgnoreCase)],
            [.. pack.Distinct(StringComparer.OrdinalIgnoreCase)]);
    }

    /// <summary>
    /// Throws IOException unless the volume has room for the installed tree, the archive, any extra
    /// cache and a recovery reserve. Example: installedBytes 2,000,000,000, a split archive of
    /// 1,000,000,000 and DiskReserveBytes 500,000,000 need 2e9 + 2e9 + 0 + max(5e8, 1e8) = 4.5e9
    /// bytes; checked turns an overflow into OverflowException.
    /// </summary>
    private void Preflight(InstallLayout layout, ReleaseFile file, long installedBytes,
        long additionalCache = 0) {
        // A split archive counts twice, covering its parts and the joined archive.
        long partsFactor = file.Parts is null ? 1 : 2;
        long needed = checked(installedBytes + file.Bytes * partsFactor + additionalCache
            + Math.Max(options.DiskReserveBytes, installedBytes / 20));
        if (options.AvailableSpace(layout.Root) < needed)
            throw new IOException("not enough disk space for staging, archive parts and recovery reserve");
    }

    /// <summary>
    /// Lists every directory under root as a slash-separated relative path; reparse points are
    /// skipped, so linked folders are neither listed nor entered.
    /// </summary>
    private static List<string> TreeDirectories(string root) =>
        Directory.EnumerateDirectories(root, "*",
            new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint })
            .Select(p => Path.GetRelativePath(root, p).Replace('\\', '/')).ToList();

    /// <summary>
    /// Maps each reparse point under root, file or folder, to its link target (empty when
    /// LinkTarget is null); links are recorded but never descended into, while real folders are
    /// walked recursively.
    /// </summary>
    private static Dictionary<string, string> TreeLinks(string root) {
        var result = new Dictionary<string, string>();
        void Walk(string directory) {
            foreach (var path in Directory.EnumerateFileSystemEntries(directory)) {
                var attributes = File.GetAttributes(path);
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

    /// <summary>
    /// Commits with no cancellation, a null boundary and keepPrevious false, so no previous tree is
    /// kept for rollback.
    /// </summary>
    internal static void Swap(InstallLayout layout, InstallState state, InstallState? old) =>
        InstallTransaction.Commit(layout, state, old, default, null, false);

    /// <summary>
    /// Takes the lock non-exclusively and does nothing unless an update is pending. The previous
    /// tree is deleted only after EnsureOwnedTree accepts it; when it finds unowned data, the
    /// pending flag is cleared but the previous tree and its state are kept, so Rollback no longer
    /// applies.
    /// </summary>
    public void Confirm(InstallLayout layout) {
        using var operation = InstallTransaction.Acquire(layout, exclusive: false);
        var state = layout.LoadState();
        if (state is null || !state.PendingConfirm) return;
        if (Directory.Exists(layout.Previous)) {
            try {
                InstallOwnership.EnsureOwnedTree(layout.Previous, state.Previous, state.MutablePaths, null);
            } catch (InvalidDataException e) {
                state.PendingConfirm = false;
                layout.SaveState(state);
                log.Warn("Previous install retained because it contains player-owned data: "
                    + layout.Previous + "; " + e.Message);
                return;
            }
        }
        state.PendingConfirm = false;
        state.Previous = null;
        // State is saved before the folder is deleted, so an interrupted delete leaves a state
        // that no longer points at the previous tree.
        layout.SaveState(state);
        DeleteDirectory(layout.Previous);
        log.Info(layout.Root + ": version " + state.Version + " confirmed");
    }

    /// <summary>
    /// Returns false without changes unless an update is pending and both the previous state and
    /// the previous folder exist.
    /// </summary>
    public bool Rollback(InstallLayout layout) {
        using var operation = InstallTransaction.Acquire(layout, exclusive: true);
        var state = layout.LoadState();
        if (state is null || !state.PendingConfirm || state.Previous is not { } previous
            || !Directory.Exists(layout.Previous))
            return false;
        // The restored state takes over the current pack records.
        previous.Packs = state.Packs;
        if (Directory.Exists(layout.Failed)) {
            // If this ownership check throws, the rollback stops before the swap and nothing has
            // been deleted.
            InstallOwnership.EnsureOwnedTree(layout.Failed, state, null, null);
            DeleteDirectory(layout.Failed);
        }
        InstallTransaction.Rollback(layout, state, previous, options.Boundary);
        log.Warn($"{layout.Root}: version {state.Version} failed to launch; rolled back to {previous.Version}");
        return true;
    }

    /// <summary>
    /// Returns the relative paths whose file is missing, is not a safe regular file under root, or
    /// hashes differently from its recorded SHA-256. An unsafe path throws instead of being
    /// skipped, so one bad entry aborts the whole repair; cancellation is checked before each file.
    /// </summary>
    private static List<string> Broken(string root, Dictionary<string, string> index,
        CancellationToken cancel, bool signedPaths = false) {
        var broken = new List<string>();
        foreach (var (rel, sha) in index) {
            if (signedPaths ? !Inventories.IsSafePath(rel) : !Manifests.IsSafeRelativePath(rel))
                throw new InvalidDataException("invalid local repair path");
            cancel.ThrowIfCancellationRequested();
            var path = Path.Combine(root, rel);
            if (!File.Exists(path) || !InventoryStaging.SafeRegularFile(root, path)
                || Downloader.HashFile(path) != sha)
                broken.Add(rel);
        }
        return broken;
    }

    private static void RequireBranch(InstallLayout layout, ReleaseManifest manifest) {
        // A manifest without a branch counts as "stable"; a layout without an expected branch
        // accepts any branch.
        if (layout.ExpectedBranch is not null
            && (manifest.Branch ?? "stable") != layout.ExpectedBranch)
            throw new InvalidOperationException("signed manifest branch does not match install folder");
    }

    public async Task InstallAsync(InstallLayout layout, Uri releaseUrl, ReleaseManifest manifest, string platform,
        IProgress<InstallProgress>? progress = null, CancellationToken cancel = default,
        Func<ReleaseFile, CancellationToken, Task<Uri>>? archiveUrl = null, List<string>? mutablePaths = null,
        bool deltaPatching = false) {
        // Every later check and download uses the snapshot Snapshot returns, not the caller's
        // manifest.
        manifest = ArchiveRecord.Snapshot(manifest);
        RequireBranch(layout, manifest);
        if (!manifest.Files.TryGetValue(platform, out var file))
            throw new PlatformNotSupportedException($"{manifest.Id} {manifest.Version} has no build for {platform}");
        // The branch and platform checks run before the exclusive lock, so a mismatched manifest
        // fails without waiting on it.
        using var operation = InstallTransaction.Acquire(layout, exclusive: true);
        await InstallGameFilesAsync(layout, releaseUrl, manifest, platform, file, progress, cancel, archiveUrl,
            mutablePaths, deltaPatching);
    }

    // The new tree is staged from the archive and swapped in, and an update stays pending until
    // Confirm. Installed packs are then installed again from the new release into the new tree.
    private async Task InstallGameFilesAsync(InstallLayout layout, Uri releaseUrl, ReleaseManifest manifest,
        string platform, ReleaseFile file, IProgress<InstallProgress>? progress, CancellationToken cancel,
        Func<ReleaseFile, CancellationToken, Task<Uri>>? archiveUrl, List<string>? mutablePaths, bool deltaPatching) {
        InstallOwnership.ValidatePaths(mutablePaths);
        InstallOwnership.ValidatePaths(file.MutablePaths);
        // Only an installed layout supplies an old state, which feeds player-owned paths, pack
        // records and the commit.
        var old = layout.IsInstalled ? layout.LoadState() : null;
        var record = new ArchiveRecord(manifest, file, new Uri(releaseUrl, file.File), "game");
        // From here the record's descriptor replaces the manifest entry for preflight and
        // download.
        file = record.Descriptor;
        CollectCaches(layout, manifest, "game");
        // The archive's size stands in for the staged tree's, which is unknown before extraction.
        Preflight(layout, file, file.Bytes);
        using var download = await DownloadAsync(
            layout, releaseUrl, record, progress, cancel, archiveUrl, "game", deltaPatching);
        // Player-owned paths of the old state stay player-owned, so a path a release drops is kept.
        var state = new InstallState {
            Version = manifest.Version, Branch = manifest.Branch, Platform = platform, Sha256 = download.Record.Sha256,
            MutablePaths = InstallOwnership.Effective(mutablePaths, old?.MutablePaths, file.MutablePaths),
            Packs = old?.Packs ?? []
        };
        try {
            Extract(download, layout.Staging, progress);
            state.Files = Archives.IndexFiles(layout.Staging);
            state.Directories = TreeDirectories(layout.Staging);
            state.Links = TreeLinks(layout.Staging);
            // keepPrevious true keeps the old tree, and the state is committed with the update
            // pending until Confirm.
            InstallTransaction.Commit(layout, state, old, cancel, options.Boundary, keepPrevious: true);
            log.Info($"{layout.Root}: version {state.Version} installed with {state.Files.Count} file(s)");
        } finally {
            // Runs whether extraction or commit fails, so the staging folder and the completed
            // download never outlive this step.
            Discard(layout.Staging, download);
        }
        // Packs run only after the game commit, so a failing pack leaves the new game committed.
        // Packs the new release does not offer are skipped and keep their records; each other pack
        // is reinstalled into its recorded target with the new player-owned paths protected.
        foreach (var (id, pack) in state.Packs.ToList())
            if (manifest.Packs.TryGetValue(id, out var packFile))
                await InstallPackFilesAsync(layout, releaseUrl, manifest, id, packFile, pack.Target, progress, cancel,
                    archiveUrl, state.MutablePaths);
    }

    /// <summary>
    /// Returns files checked and files repaired. A different archive or a missing Current tree
    /// triggers a full install, reported as the old file count and -1.
    /// </summary>
    public async Task<RepairResult> RepairAsync(InstallLayout layout, Uri releaseUrl, ReleaseManifest manifest,
        IProgress<InstallProgress>? progress = null, CancellationToken cancel = default,
        Func<ReleaseFile, CancellationToken, Task<Uri>>? archiveUrl = null, List<string>? mutablePaths = null,
        bool deltaPatching = false) {
        manifest = ArchiveRecord.Snapshot(manifest);
        RequireBranch(layout, manifest);
        // The exclusive lock is held across the nested full install, which takes no lock itself.
        using var operation = InstallTransaction.Acquire(layout, exclusive: true);
        var state = layout.LoadState() ?? throw new InvalidOperationException("the game is not installed");
        if (!manifest.Files.TryGetValue(state.Platform, out var file))
            throw new PlatformNotSupportedException($"{manifest.Id} {manifest.Version} has no build for {state.Platform}");
        // Only the installed archive can restore the installed files, so another release is
        // installed whole.
        if (file.Sha256 != state.Sha256 || !Directory.Exists(layout.Current)) {
            await InstallGameFilesAsync(layout, releaseUrl, manifest, state.Platform, file, progress, cancel,
                archiveUrl, mutablePaths, deltaPatching);
            return new RepairResult(state.Files.Count, -1);
        }
        progress?.Report(new InstallProgress(InstallPhase.Scanning, default(TransferProgress)));
        // Player-owned paths are not checked, so a player's change is never undone.
        var protect = InstallOwnership.Effective(mutablePaths, state.MutablePaths, file.MutablePaths);
        // Any recorded file overlapping a player-owned path is left out of the index, so it is
        // neither checked nor replaced.
        var index = state.Files.Where(f => !protect.Any(p => InstallOwnership.Overlaps(p, f.Key)))
            .ToDictionary(f => f.Key, f => f.Value);
        var broken = Broken(layout.Current, index, cancel);
        if (broken.Count == 0) return new RepairResult(index.Count, 0);
        var record = new ArchiveRecord(manifest, file, new Uri(releaseUrl, file.File), "game");
        // With installedBytes 0 the reserve is just DiskReserveBytes, so only the archive and that
        // reserve must fit.
        Preflight(layout, record.Descriptor, 0);
        using var download = await DownloadAsync(
            layout, releaseUrl, record, progress, cancel, archiveUrl, "game", deltaPatching);
        try {
            // The whole archive is extracted even when a single file is broken.
            Extract(download, layout.Staging, progress);
            foreach (var rel in broken) {
                var path = Path.Combine(layout.Current, rel);
                // A folder or linked folder standing where the file belongs is removed, not entered.
                if (Directory.Exists(path)) DeleteDirectory(path);
                // Parent folders may have been deleted, so they are recreated before the move.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Overwrite replaces a corrupt file in place; a broken path absent from staging
                // makes File.Move throw and ends the repair.
                File.Move(Path.Combine(layout.Staging, rel), path, overwrite: true);
            }
            log.Info($"{layout.Root}: {broken.Count} of {index.Count} file(s) repaired");
        } finally {
            Discard(layout.Staging, download);
        }
        return new RepairResult(index.Count, broken.Count);
    }

    /// <summary>
    /// Reports Extracting, marks the staging folder for this archive, extracts at most 500000
    /// entries and validates the result; the pack path runs the same sequence inline on its own
    /// staging folder.
    /// </summary>
    private static void Extract(DownloadedArchive download, string staging, IProgress<InstallProgress>? progress) {
        progress?.Report(new InstallProgress(InstallPhase.Extracting, default(TransferProgress)));
        StagingOwnership.BeginArchive(staging, download);
        Archives.Extract(download, staging, maxEntries: 500000);
        StagingOwnership.Validate(staging);
    }

    /// <summary>
    /// The archive is disposed before its completed file is deleted.
    /// </summary>
    private void Discard(string staging, DownloadedArchive download) {
        StagingOwnership.Cleanup(staging, log);
        download.Dispose();
        CacheOwnership.DeleteCompleted(download.Path);
    }

    /// <summary>
    /// Delta delivery: a split archive whose parts are stored under their SHA-256 in one folder is a
    /// set of content-addressed objects. The plan lists the parts the layout's object cache lacks,
    /// so an update fetches only the parts that changed.
    /// </summary>
    private static (Uri Url, DeltaPlan Plan)? PlanDelta(Uri manifestUrl, ReleaseFile file, string cache) {
        // Returns null, falling back to a whole download, when the archive has no parts.
        if (file.Parts is not { Count: > 0 } parts) return null;
        // Resolving "." against the first part's location yields the folder that holds it, e.g.
        // "parts/" for "parts/<hash>".
        var url = new Uri(new Uri(manifestUrl, parts[0].File), ".");
        // Every part must be named by a valid hash and sit in that same folder under its own hash,
        // or delta delivery is refused.
        if (parts.Any(p => !Inventories.IsHash(p.Sha256) || new Uri(manifestUrl, p.File) != new Uri(url, p.Sha256)))
            return null;
        // A cached object counts only while its bytes still match its name.
        return (url, new DeltaPlan {
            Cache = cache,
            Missing = parts.Select(p => p.Sha256).Distinct()
                .Where(h => !File.Exists(Path.Combine(cache, h)) || Downloader.HashFile(Path.Combine(cache, h)) != h).ToList()
        });
    }

    // Ticketed downloads always come whole.
    private async Task<DownloadedArchive> DownloadAsync(InstallLayout layout, Uri manifestUrl, ArchiveRecord record,
        IProgress<InstallProgress>? progress, CancellationToken cancel,
        Func<ReleaseFile, CancellationToken, Task<Uri>>? archiveUrl, string scope, bool delta = false) {
        // Delta delivery is used only when requested and no ticket URL function is given; the
        // packs path never requests it.
        var file = record.Descriptor;
        Directory.CreateDirectory(layout.Downloads);
        var path = Path.Combine(layout.Downloads, Path.GetFileName(file.File));
        var cache = Path.Combine(layout.Root, "objects");
        if (delta && archiveUrl is null && PlanDelta(manifestUrl, file, cache) is { } planned) {
            await DownloadChunksAsync(planned.Url, planned.Plan, progress, cancel);
            // Parts are joined in manifest order, so a part listed twice is copied twice from its
            // single cached object.
            await using (var output = File.Create(path))
                foreach (var part in file.Parts!) {
                    await using var input = File.OpenRead(Path.Combine(cache, part.Sha256));
                    await input.CopyToAsync(output, cancel);
                }
            // The cache keeps only the objects of the release just delivered.
            var keep = file.Parts!.Select(p => p.Sha256).ToHashSet();
            // Pruning runs after the join, so the objects just used stay; other hash-named entries
            // in the shared objects folder are deleted.
            CacheOwnership.Prune(cache, name => Inventories.IsHash(name) && !keep.Contains(name));
            // Objects counts distinct missing hashes and Bytes counts each missing hash once.
            // Example: parts A, B, A with only A missing give Objects 1 and Bytes equal to A's
            // size.
            LastDelivery = new DeliveryMetrics {
                Delta = true, Objects = planned.Plan.Missing.Count,
                Bytes = file.Parts!.Where(p => planned.Plan.Missing.Contains(p.Sha256)).DistinctBy(p => p.Sha256).Sum(p => p.Bytes)
            };
        } else {
            // A ticket URL stands in for the release URL as the base the file name resolves against.
            await downloader.DownloadArchiveAsync(archiveUrl is null ? manifestUrl : await archiveUrl(file, cancel),
                file, path, progress is null ? null : new Progress<TransferProgress>(p =>
                    progress.Report(new InstallProgress(InstallPhase.Downloading, p))), cancel);
            // A whole download reports only the archive size.
            LastDelivery = new DeliveryMetrics { Bytes = file.Bytes };
        }
        // Opening the download checks its size and hash, joined delta parts included.
        return new DownloadedArchive(record, path);
    }

    // Pack-only install: verified, extracted into the pack's target and recorded
    // in the install state.
    public async Task InstallPackAsync(InstallLayout layout, Uri manifestUrl, ReleaseManifest manifest,
        PackDefinition pack, IProgress<InstallProgress>? progress = null, CancellationToken cancel = default,
        Func<ReleaseFile, CancellationToken, Task<Uri>>? archiveUrl = null) {
        // Checks the branch and that the manifest offers the pack before locking.
        manifest = ArchiveRecord.Snapshot(manifest);
        RequireBranch(layout, manifest);
        if (!manifest.Packs.TryGetValue(pack.Id, out var file))
            throw new InvalidOperationException($"{manifest.Id} {manifest.Version} does not offer pack {pack.Id}");
        using var operation = InstallTransaction.Acquire(layout, exclusive: true);
        if (!pack.Target.TryGetValue(PlatformInfo.OsFamily, out var targetTemplate))
            throw new PlatformNotSupportedException(
                "pack " + pack.Id + " has no target on " + PlatformInfo.OsFamily);
        // The target template is chosen by OS family and expanded against Current, so a pack may
        // still land outside the game tree.
        var target = PathTokens.Expand(targetTemplate, layout.Current);
        CollectCaches(layout, manifest, "pack:" + pack.Id);
        await InstallPackFilesAsync(layout, manifestUrl, manifest, pack.Id, file, target, progress, cancel, archiveUrl);
    }

    private async Task InstallPackFilesAsync(InstallLayout layout, Uri manifestUrl, ReleaseManifest manifest,
        string packId, ReleaseFile file, string target, IProgress<InstallProgress>? progress, CancellationToken cancel,
        Func<ReleaseFile, CancellationToken, Task<Uri>>? archiveUrl = null, List<string>? protectedPaths = null) {
        var record = new ArchiveRecord(manifest, file, new Uri(manifestUrl, file.File), "pack:" + packId);
        file = record.Descriptor;
        // Runs before any download, so a target clashing with another build's pack fails early.
        EnsurePackTargetExclusive(layout, target);
        var state = layout.LoadState();
        // Signed paths come from the pack archive, global ones from the caller plus the install's
        // player-owned paths, and retained ones from this pack's existing record.
        var packPolicy = PackProtection(layout, target, file.MutablePaths,
            InstallOwnership.Effective(protectedPaths, null, state?.MutablePaths),
            state?.Packs.GetValueOrDefault(packId)?.MutablePaths);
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
            // Cleanup passes no log, unlike the game path's Discard.
            StagingOwnership.Cleanup(staging, null);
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
            foreach (var pack in state.Packs.Values)
                EnsurePackTargetExclusive(layout, pack.Target);
            foreach (var pack in state.Packs.Values) RemoveFiles(pack);
        }
        // When the root also holds variant or branch folders, only this build's own folders and
        // state file go, so nested builds survive; otherwise the whole root is deleted.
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

    /// <summary>
    /// Climbs to the top install root and gathers its branch and variant layouts. Example:
    /// root/branches/beta/variants/x rises first to root/branches/beta, then to root. Any overlap
    /// with another layout's pack target, in either direction, throws.
    /// </summary>
    private static void EnsurePackTargetExclusive(InstallLayout layout, string target) {
        var root = layout.Root;
        var parent = Path.GetDirectoryName(root);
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
        // Layout roots compare case-sensitively only on Linux.
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        foreach (var other in roots.Where(other => !string.Equals(other.Root, layout.Root, comparison))) {
            foreach (var pack in other.LoadState()?.Packs.Values.AsEnumerable() ?? [])
                if (PathsOverlap(target, pack.Target))
                    throw new InvalidOperationException(
                        "pack target " + target + " is already used by another installed build");
        }
    }
    /// <summary>
    /// The game's top folder moved: pack targets, kept as full paths, that lay inside it follow it
    /// (the previous version's too).
    /// </summary>
    public static void MovePackTargets(InstallLayout layout, string from, string to) {
        // Does nothing without state, but otherwise saves the state even when no target moved.
        if (layout.LoadState() is not { } state) return;
        foreach (var pack in state.Packs.Values.Concat(state.Previous?.Packs.Values.AsEnumerable() ?? [])) {
            var relative = Path.GetRelativePath(from, pack.Target);
            // Targets that contain from, rather than lie in it, give a relative path starting with
            // ".." and are skipped. Example: from /g and target /g/mods become to/mods; a target
            // equal to from becomes to.
            if (PathsOverlap(from, pack.Target) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                pack.Target = Path.GetFullPath(Path.Combine(to, relative));
        }
        layout.SaveState(state);
    }

    /// <summary>
    /// Lexical test, true when either path equals or contains the other; a rooted relative result,
    /// as across Windows drives, counts as no overlap.
    /// </summary>
    private static bool PathsOverlap(string a, string b) {
        static bool Contains(string parent, string child) {
            var relative = Path.GetRelativePath(parent, child);
            return relative == "." || (!Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal));
        }
        return Contains(a, b) || Contains(b, a);
    }

    internal static void DeleteDirectory(string path) {
        if (!Directory.Exists(path)) return;
        // A linked folder is removed as the link itself, leaving its target untouched.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
            Directory.Delete(path);
            return;
        }
        var enumeration = new EnumerationOptions {
            RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint
        };
        // Attributes on every file outside linked folders are reset to Normal before the recursive
        // delete.
        foreach (var file in Directory.EnumerateFiles(path, "*", enumeration))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(path, true);
    }

    /// <summary>
    /// An empty protected path protects the whole target, so no file is deleted.
    /// </summary>
    private static void RemoveFiles(PackState pack, List<string>? protectedPaths = null) {
        var all = (protectedPaths ?? []).Concat(pack.MutablePaths).ToArray();
        foreach (var (rel, sha) in pack.Files) {
            var path = Path.Combine(pack.Target, rel);
            if (!all.Any(p => p.Length == 0 || InstallOwnership.Overlaps(p, rel))
                && InventoryStaging.SafeRegularFile(pack.Target, path) && Downloader.HashFile(path) == sha)
                File.Delete(path); // Never touch player data or a changed file.
        }
        // Parents are visited deepest first, and each walk deletes empty folders upward, stopping
        // at the first non-empty one or at the target, which is never removed.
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
        // A missing state or an unknown pack id is a no-op.
        if (state is null || !state.Packs.TryGetValue(packId, out var pack)) return;
        EnsurePackTargetExclusive(layout, pack.Target);
        state.Packs.Remove(packId);
        // The record is dropped in memory first, but the state is saved only after the files are
        // removed, so a throw there leaves the pack recorded.
        RemoveFiles(pack, PackProtection(layout, pack.Target, null, state.MutablePaths, pack.MutablePaths).Protect);
        layout.SaveState(state);
        log.Info("pack " + packId + ": removed");
    }
}
