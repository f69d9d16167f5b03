/*
 * Tests Downloader against a LoopbackServer that records each request and can cut a transfer after
 * a byte count. Payloads are seeded random bytes, and Serve publishes them under /release/ with
 * their hash and size. Broken transfers resume from part data kept beside the destination, and
 * bytes that differ from the hash are refused. Split archives are joined with progress reports,
 * and the bandwidth limit is read through a delegate. Objects are fetched by hash into a cache,
 * and stale part folders are pruned by age, budget and scope.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Evnomex.Model;
using Evnomex.Net;
using Xunit;

namespace Evnomex.Tests.Net;

public sealed class DownloaderTests : IDisposable
{
    private readonly LoopbackServer server = new();
    private readonly string dir = Directory.CreateTempSubdirectory("evnomex-downloads").FullName;
    /// <summary>
    /// Read through a delegate, so a later change affects a Downloader already created, as the
    /// limit test needs.
    /// </summary>
    private int limitKiB;
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    private Downloader Downloader() => new(new HttpClient(), () => limitKiB, allowLoopbackHttp: true);
    private Uri Manifest => new(server.Url, "release/manifest.json");

    private static byte[] Data(int length)
    {
        var bytes = new byte[length];
        // Seeding with the length makes the bytes repeat for a given length and differ between
        // lengths, so Data(50_001) yields a hash that 50 000 bytes cannot match.
        new Random(length).NextBytes(bytes);
        return bytes;
    }

    private static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private ReleaseFile Serve(string name, byte[] body)
    {
        server.Files["/release/" + name] = body;
        return new() { File = name, Sha256 = Sha(body), Bytes = body.Length };
    }

    [Fact]
    public async Task BrokenTransferResumesFromItsPartData()
    {
        var body = Data(300_000);
        var file = Serve("game.zip", body);
        var destination = Path.Combine(dir, "game.zip");
        // The server drops the transfer after 100 000 of the 300 000 bytes, leaving part data on
        // disk.
        server.CutAfter = 100_000;
        await Assert.ThrowsAnyAsync<IOException>(() => Downloader().DownloadArchiveAsync(Manifest, file, destination, null, Cancel));
        // Part data sits in a folder named after the destination plus .parts- and the hash, in a
        // file named by the hash.
        var part = Path.Combine(destination + ".parts-" + file.Sha256, file.Sha256);
        long kept = new FileInfo(part).Length;
        Assert.True(kept > 0);

        await Downloader().DownloadArchiveAsync(Manifest, file, destination, null, Cancel);
        // The second request is marked from kept, so the resume asks only for the missing bytes;
        // afterwards the parts folder is gone.
        Assert.Equal(["/release/game.zip", $"/release/game.zip from {kept}"], server.Requests);
        Assert.Equal(body, File.ReadAllBytes(destination));
        Assert.False(Directory.Exists(destination + ".parts-" + file.Sha256));
    }

    [Fact]
    public async Task BytesThatDifferFromTheSignedHashAreRefusedAndDropped()
    {
        var file = Serve("tool.exe", Data(50_000));
        // The recorded hash belongs to 50 001 other bytes, so the served file can never match it.
        file.Sha256 = Sha(Data(50_001));
        var destination = Path.Combine(dir, "tool.exe");
        await Assert.ThrowsAsync<ChecksumException>(() => Downloader().DownloadArchiveAsync(Manifest, file, destination, null, Cancel));
        Assert.False(File.Exists(destination));
        Assert.False(File.Exists(Path.Combine(destination + ".parts-" + file.Sha256, file.Sha256)));
    }

    [Fact]
    public async Task SplitArchiveIsJoinedFromItsPartsWithProgress()
    {
        var body = Data(250_000);
        // Parts of 100 000, 100 000 and 50 000 bytes are served as big.zip.001 to .003, while the
        // whole file's hash covers the joined body.
        var parts = new[] { body[..100_000], body[100_000..200_000], body[200_000..] }
            .Select((bytes, i) => Serve($"big.zip.00{i + 1}", bytes))
            .Select(p => new ReleaseFilePart { File = p.File, Sha256 = p.Sha256, Bytes = p.Bytes }).ToList();
        var file = new ReleaseFile { File = "big.zip", Sha256 = Sha(body), Bytes = body.Length, Parts = parts };
        var reports = new List<TransferProgress>();
        var destination = Path.Combine(dir, "big.zip");
        await Downloader().DownloadArchiveAsync(Manifest, file, destination, new Reports(reports), Cancel);
        Assert.Equal(body, File.ReadAllBytes(destination));
        // The last report shows 250 000 of 250 000 bytes; speed and ETA are blanked for this
        // comparison, and speed is then checked to be above zero.
        Assert.Equal(new TransferProgress(body.Length, body.Length), reports[^1] with { BytesPerSecond = 0, Eta = null });
        Assert.True(reports[^1].BytesPerSecond > 0);
    }

    [Fact]
    public async Task BandwidthLimitSlowsATransfer()
    {
        var file = Serve("tool.exe", Data(512 * 1024));
        var downloader = Downloader();
        // The first transfer warms up the connection code, so the unlimited one is measured fairly.
        await downloader.DownloadArchiveAsync(Manifest, file, Path.Combine(dir, "warm"), null, Cancel);
        // The fastest of three unlimited transfers, so a busy machine does not inflate the baseline.
        var clock = new Stopwatch();
        // Starts at the maximum, so the first timed run always becomes the baseline.
        var unlimited = TimeSpan.MaxValue;
        for (var i = 0; i < 3; i++)
        {
            clock.Restart();
            await downloader.DownloadArchiveAsync(Manifest, file, Path.Combine(dir, "unlimited" + i), null, Cancel);
            if (clock.Elapsed < unlimited) unlimited = clock.Elapsed;
        }
        // 512 KiB per second, read live by the same downloader: 512 KiB need at least about 0.88 s.
        limitKiB = 512;
        clock.Restart();
        await downloader.DownloadArchiveAsync(Manifest, file, Path.Combine(dir, "limited"), null, Cancel);
        // Three times the fastest unlimited run leaves room for timing noise while still requiring
        // a clear slowdown.
        Assert.True(clock.Elapsed > unlimited * 3, $"limited {clock.Elapsed}, unlimited {unlimited}");
    }

    [Fact]
    public async Task ObjectsAreFetchedByHashAndVerified()
    {
        byte[] a = Data(1_000), b = Data(2_000);
        server.Files["/objects/" + Sha(a)] = a;
        server.Files["/objects/" + Sha(b)] = b;
        var cache = Path.Combine(dir, "objects");
        Directory.CreateDirectory(cache);
        File.WriteAllBytes(Path.Combine(cache, Sha(a)), a);
        var objects = new Uri(server.Url, "objects/");
        await Downloader().DownloadObjectsAsync(objects, [Sha(a), Sha(b)], cache, null, Cancel);
        // Object a is already in the cache, so only b is requested.
        Assert.Equal(["/objects/" + Sha(b)], server.Requests);
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(cache, Sha(b))));

        // Bytes served under another object's name are refused and not kept.
        var wrong = Sha(Data(3_000));
        server.Files["/objects/" + wrong] = b;
        await Assert.ThrowsAsync<ChecksumException>(() => Downloader().DownloadObjectsAsync(objects, [wrong], cache, null, Cancel));
        // The cache still holds only a and b; the mismatched bytes were not kept under the
        // requested name.
        Assert.Equal(new[] { Sha(a), Sha(b) }.Order(), Directory.GetFiles(cache).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task StalePartsGoByAgeAndBudgetWithinTheirScopeOnly()
    {
        // Starts a download in the given scope, cuts it after 10 000 bytes and backdates its part
        // files by daysOld days; distinct lengths give each file its own hash and folder.
        async Task<string> Interrupted(string name, int length, string scope, int daysOld)
        {
            var file = Serve(name, Data(length));
            var destination = Path.Combine(dir, name);
            server.CutAfter = 10_000;
            await Assert.ThrowsAnyAsync<IOException>(() => Downloader().DownloadArchiveAsync(Manifest, file, destination, null, Cancel, scope));
            var folder = destination + ".parts-" + file.Sha256;
            foreach (var path in Directory.GetFiles(folder)) File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
            return folder;
        }
        await Interrupted("old.zip", 20_001, "pack:hd", 15);
        var active = await Interrupted("active.zip", 20_002, "pack:hd", 15);
        var otherScope = await Interrupted("game.zip", 20_003, "game", 15);
        var newest = await Interrupted("new.zip", 20_004, "pack:hd", 1);
        await Interrupted("older.zip", 20_005, "pack:hd", 2);

        // Past 14 days part data goes unless active; another scope is left alone; 15 000 bytes hold the newest only.
        Evnomex.Net.Downloader.CollectStaleParts(dir, TimeSpan.FromDays(14), null, 15_000, "pack:hd", [active]);
        Assert.Equal(new[] { active, otherScope, newest }.Order(), Directory.GetDirectories(dir).Order());
    }

    private sealed class Reports(List<TransferProgress> list) : IProgress<TransferProgress>
    {
        /// <summary>
        /// Keeps every report in order, so the last one can be inspected.
        /// </summary>
        public void Report(TransferProgress value) => list.Add(value);
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(dir, true);
    }
}
