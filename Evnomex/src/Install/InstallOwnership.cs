using Evnomex.Diagnostics;
using Evnomex.Net;

namespace Evnomex.Install;

public static class InstallOwnership {
    public static void ValidatePaths(List<string>? paths) {
        foreach (var path in paths ?? [])
            if (!Inventories.IsSafePath(path)) throw new InvalidDataException("unsafe player-owned path: " + path);
    }

    // A fresh list, so callers may add to it.
    public static List<string> Effective(List<string>? first, List<string>? second, List<string>? third) =>
        [.. (first ?? []).Concat(second ?? []).Concat(third ?? []).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Equal paths overlap, and so do two paths where one is a folder holding the other.
    /// </summary>
    public static bool Overlaps(string protectedPath, string relativePath) =>
        protectedPath.Equals(relativePath, StringComparison.OrdinalIgnoreCase)
        || relativePath.StartsWith(protectedPath + "/", StringComparison.OrdinalIgnoreCase)
        || protectedPath.StartsWith(relativePath + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Throws InvalidDataException unless every file and link in dir is the owner's: installed by it
    /// (as a game file, or a pack file whose target lies in current) with unchanged bytes, and not
    /// covered by a player-owned path. Folders alone hold no data.
    /// </summary>
    public static void EnsureOwnedTree(string dir, InstallState? owner, List<string>? mutablePaths,
        IReadOnlyCollection<string>? alsoOwned) {
        var current = Path.Combine(Path.GetDirectoryName(dir)!, "current");
        var owned = new HashSet<(string, string)>((owner?.Files ?? []).Select(f => (f.Key, f.Value)));
        foreach (var pack in owner?.Packs.Values.AsEnumerable() ?? []) {
            var rel = Path.GetRelativePath(current, pack.Target).Replace('\\', '/');
            if (rel == "." || Inventories.IsSafePath(rel))
                owned.UnionWith(pack.Files.Select(f => (rel == "." ? f.Key : rel + "/" + f.Key, f.Value)));
        }
        var names = owned.Select(o => o.Item1).ToHashSet(StringComparer.Ordinal);
        void Walk(string folder) {
            foreach (var path in Directory.EnumerateFileSystemEntries(folder)) {
                var rel = Path.GetRelativePath(dir, path).Replace('\\', '/');
                var attributes = File.GetAttributes(path);
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory) {
                    Walk(path);
                    continue;
                }
                bool mine = (attributes & FileAttributes.ReparsePoint) != 0
                    ? owner?.Links.GetValueOrDefault(rel) is { } target && target == (new FileInfo(path).LinkTarget ?? "")
                    : alsoOwned?.Contains(rel) == true
                        || (names.Contains(rel) && owned.Contains((rel, Downloader.HashFile(path))));
                if (!mine || (mutablePaths ?? []).Any(p => Overlaps(p, rel)))
                    throw new InvalidDataException("not owned by the install: " + rel);
            }
        }
        if (Directory.Exists(dir)) Walk(dir);
    }
}

/// <summary>
/// A staging folder is the launcher's while a marker file beside it names the archive being
/// extracted; only such a folder is ever cleared.
/// </summary>
public static class StagingOwnership {
    internal static string Marker(string staging) => staging + ".owner";

    public static void BeginArchive(string staging, DownloadedArchive download) {
        if (Directory.Exists(staging)) {
            if (!File.Exists(Marker(staging)))
                throw new InvalidDataException("staging folder is not the launcher's: " + staging);
            GameInstaller.DeleteDirectory(staging);
        }
        File.WriteAllText(Marker(staging), download.Record.Sha256);
        Directory.CreateDirectory(staging);
    }

    // An extracted tree holds only plain folders and files.
    public static void Validate(string staging) {
        if (!File.Exists(Marker(staging))) throw new InvalidDataException("staging folder lost its owner");
        foreach (var path in Directory.EnumerateFileSystemEntries(staging, "*",
            new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("archive created a link: " + path);
    }

    // Runs in finally blocks, so a folder that cannot be removed is logged rather than raised.
    public static void Cleanup(string staging, ILog? log) {
        if (!File.Exists(Marker(staging))) return;
        try {
            GameInstaller.DeleteDirectory(staging);
            File.Delete(Marker(staging));
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            log?.Warn("staging folder left in place: " + staging + "; " + e.Message);
        }
    }
}

public static class Inventories {
    public static bool IsHash(string text) =>
        text.Length == 64 && text.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    // Relative with '/' separators: no root, drive, backslash, or empty, "." or ".." segment.
    public static bool IsSafePath(string path) =>
        path.Length > 0 && !path.Contains('\\') && !path.Contains(':') && !Path.IsPathRooted(path)
        && path.Split('/').All(segment => segment is not ("" or "." or ".."));
}

public static class InventoryStaging {
    /// <summary>
    /// True for a plain file inside root reached through plain folders only, since a link could
    /// point anywhere.
    /// </summary>
    public static bool SafeRegularFile(string root, string path) {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        path = Path.GetFullPath(path);
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return false;
        try {
            for (var entry = path; entry.Length > root.Length; entry = Path.GetDirectoryName(entry)!)
                if ((File.GetAttributes(entry) & (entry == path ? FileAttributes.Directory | FileAttributes.ReparsePoint
                    : FileAttributes.ReparsePoint)) != 0)
                    return false;
        } catch (IOException) {
            return false;
        }
        return true;
    }
}

/// <summary>
/// A fresh folder under the base folder for one installer run. Dispose deletes it, and throws
/// IOException while its files are locked.
/// </summary>
public sealed class InstallerStage(string baseDirectory) : IDisposable {
    public string Root { get; } =
        Directory.CreateDirectory(Path.Combine(baseDirectory, Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() {
        if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true);
    }
}
