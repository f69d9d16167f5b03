/*
 * Checks Archives.Extract and Archives.IndexFiles on zips built in the test, where each entry's
 * content is its own name. Archive wraps a zip in a DownloadedArchive whose ReleaseFile carries
 * the real SHA-256 and size. IndexFiles must map each extracted relative path, with forward
 * slashes, to the lowercase hex hash of its content. An entry that climbs out of the target must
 * make Extract throw before the target folder is even created.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Evnomex.Install;
using Evnomex.Model;
using Xunit;

namespace Evnomex.Tests.Install;

public sealed class ArchivesTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("evnomex-archives").FullName;

    private DownloadedArchive Archive(string name, params string[] entries)
    {
        var path = Path.Combine(dir, name);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var entry in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry);
        var bytes = File.ReadAllBytes(path);
        // Hash and size are taken from the zip just written, so they always match the archive.
        var file = new ReleaseFile { File = name, Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), Bytes = bytes.Length };
        return new(new ArchiveRecord(new ReleaseManifest(), file, new Uri("https://downloads.example/" + name), "pack:hd"), path);
    }

    [Fact]
    public void ArchiveIsExtractedInsideItsTargetOnly()
    {
        var target = Path.Combine(dir, "staging");
        using (var archive = Archive("good.zip", "readme.txt", "data/a.bin"))
            Archives.Extract(archive, target, maxEntries: 10);
        Assert.Equal(new Dictionary<string, string>
        {
            ["readme.txt"] = Convert.ToHexStringLower(SHA256.HashData("readme.txt"u8)),
            ["data/a.bin"] = Convert.ToHexStringLower(SHA256.HashData("data/a.bin"u8)),
        }, Archives.IndexFiles(target));

        // One entry climbing out of the target refuses the whole archive before anything is written.
        var other = Path.Combine(dir, "other", "staging");
        using var bad = Archive("bad.zip", "readme.txt", "../escaped.txt");
        Assert.Throws<InvalidDataException>(() => Archives.Extract(bad, other, maxEntries: 10));
        Assert.False(File.Exists(Path.Combine(dir, "other", "escaped.txt")));
        // Not even the staging folder exists, so the path check ran before any write.
        Assert.False(Directory.Exists(other));
    }

    public void Dispose() => Directory.Delete(dir, true);
}
