using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Evnomex.Model;
using Evnomex.Net;

namespace Evnomex.Install;

/// <summary>Zip archives: extracted only inside their target, and indexed by hash once extracted.</summary>
public static class Archives
{
    // The Unix file type kept in the high 16 bits of an entry's external attributes; S_IFLNK marks a link.
    private const int TypeMask = 0xF000, Link = 0xA000;

    /// <summary>
    /// Extracts the archive into destination. More than maxEntries entries, an entry whose path would
    /// leave destination, or a link refuses the whole archive before any file is written.
    /// </summary>
    public static void Extract(DownloadedArchive archive, string destination, int maxEntries)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination)) + Path.DirectorySeparatorChar;
        archive.Stream.Position = 0;
        using var zip = new ZipArchive(archive.Stream, ZipArchiveMode.Read, leaveOpen: true);
        if (zip.Entries.Count > maxEntries) throw new InvalidDataException($"archive holds more than {maxEntries} entries");
        var targets = zip.Entries.Select(entry => (Entry: entry, Path: Path.GetFullPath(Path.Combine(root, entry.FullName)))).ToList();
        foreach (var (entry, path) in targets)
            if (!path.StartsWith(root, StringComparison.Ordinal) || ((entry.ExternalAttributes >> 16) & TypeMask) == Link)
                throw new InvalidDataException("archive entry outside its target or a link: " + entry.FullName);
        foreach (var (entry, path) in targets)
        {
            if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(path); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            entry.ExtractToFile(path, overwrite: false);
        }
    }

    /// <summary>Every regular file under root, as a '/'-separated relative path, mapped to its SHA-256.</summary>
    public static Dictionary<string, string> IndexFiles(string root) =>
        Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint })
            .ToDictionary(path => Path.GetRelativePath(root, path).Replace('\\', '/'), Downloader.HashFile);
}

/// <summary>
/// What one archive download is for: the file as signed in its manifest, where it comes from and the
/// cache scope it belongs to. It holds copies, so a refreshed manifest cannot change it.
/// </summary>
public sealed class ArchiveRecord(ReleaseManifest manifest, ReleaseFile file, Uri url, string scope)
{
    public ReleaseManifest Manifest { get; } = Snapshot(manifest);
    public ReleaseFile Descriptor { get; } = Copy(file);
    public Uri Url { get; } = url;
    public string Scope { get; } = scope;
    public string Sha256 => Descriptor.Sha256;

    /// <summary>A deep copy of the manifest, taken before an install so later changes do not reach it.</summary>
    public static ReleaseManifest Snapshot(ReleaseManifest manifest) => Copy(manifest);

    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(Json.Serialize(value), Json.Options)!;
}

/// <summary>
/// A downloaded archive held open for reading. Others may only read while it is held, and it is
/// checked against its record's size and SHA-256 from that handle, so the bytes extracted are the
/// signed ones. Dispose closes the handle.
/// </summary>
public sealed class DownloadedArchive : IDisposable
{
    public DownloadedArchive(ArchiveRecord record, string path)
    {
        Record = record; Path = path;
        Stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (Stream.Length != record.Descriptor.Bytes || Convert.ToHexStringLower(SHA256.HashData(Stream)) != record.Sha256)
                throw new ChecksumException("downloaded archive differs from signed bytes: " + path);
        }
        catch { Stream.Dispose(); throw; }
    }

    public ArchiveRecord Record { get; }
    public string Path { get; }
    internal FileStream Stream { get; }

    public void Dispose() => Stream.Dispose();
}
