using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Evnomex.Model;

namespace Evnomex.Net;

/// <summary>
/// Fetches signed archives and content-addressed objects, created once by the hub. Only addresses
/// DownloadHttp allows are requested; the bandwidth limit (KiB per second, 0 = unlimited) is read
/// again at every read, so a changed setting applies to transfers already running.
/// </summary>
public sealed class Downloader(HttpClient http, Func<int> bandwidthLimitKiB, bool allowLoopbackHttp)
{
    private const string ScopeFile = ".scope";

    /// <summary>
    /// Writes the file (each part of a split archive, relative to the manifest URL, joined in order)
    /// to destination and returns only once its size and SHA-256 match the signed ones. Part data
    /// lives in "destination.parts-sha256" until then, so a cancelled or broken transfer resumes
    /// where it stopped; scope names its owner for CollectStaleParts.
    /// </summary>
    public async Task DownloadArchiveAsync(Uri manifestUrl, ReleaseFile file, string destination,
        IProgress<TransferProgress>? progress, CancellationToken cancel, string scope = "")
    {
        RequireHash(file.Sha256);
        // An archive finished before an interruption is not fetched again.
        if (File.Exists(destination) && new FileInfo(destination).Length == file.Bytes && HashFile(destination) == file.Sha256) return;
        var parts = file.Parts ?? [new ReleaseFilePart { File = file.File, Sha256 = file.Sha256, Bytes = file.Bytes }];
        var folder = destination + ".parts-" + file.Sha256;
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, ScopeFile), scope);
        var meter = new Meter(parts.Sum(p => p.Bytes), progress, bandwidthLimitKiB);
        var paths = new List<string>();
        foreach (var part in parts)
        {
            // Parts are named by their hash, so a part shared by two positions is fetched once.
            var path = Path.Combine(folder, RequireHash(part.Sha256));
            paths.Add(path);
            await FetchAsync(new Uri(manifestUrl, part.File), path, part.Bytes, meter, cancel);
            if (file.Parts is not null) Verify(path, part.Bytes, part.Sha256);
        }
        var joined = file.Parts is null ? paths[0] : Path.Combine(folder, "joined");
        if (file.Parts is not null)
        {
            await using var output = new FileStream(joined, FileMode.Create, FileAccess.Write);
            foreach (var path in paths)
            {
                await using var input = File.OpenRead(path);
                await input.CopyToAsync(output, cancel);
            }
        }
        Verify(joined, file.Bytes, file.Sha256);
        File.Move(joined, destination, overwrite: true);
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// Fetches each object (a lowercase SHA-256 hex name) from baseUrl + name into
    /// cacheDirectory/name, verifying its hash. Objects already cached intact are skipped.
    /// </summary>
    public async Task DownloadObjectsAsync(Uri baseUrl, IReadOnlyCollection<string> objects, string cacheDirectory,
        IProgress<TransferProgress>? progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(cacheDirectory);
        var meter = new Meter(0, progress, bandwidthLimitKiB);
        int done = 0;
        foreach (var hash in objects)
        {
            var path = Path.Combine(cacheDirectory, RequireHash(hash));
            if (!File.Exists(path) || HashFile(path) != hash)
            {
                // Objects are small, so a leftover ".part" is fetched again rather than resumed.
                File.Delete(path + ".part");
                await FetchAsync(new Uri(baseUrl, hash), path + ".part", long.MaxValue, meter, cancel);
                Verify(path + ".part", null, hash);
                File.Move(path + ".part", path, overwrite: true);
            }
            // Object sizes are not signed, so the total is estimated from the average so far.
            meter.Total = meter.Received * objects.Count / ++done;
        }
    }

    /// <summary>
    /// Deletes the part data in directory that belongs to scope and is not in keep: all of it older
    /// than maxAge, and beyond maxBytes the oldest first.
    /// </summary>
    public static void CollectStaleParts(string directory, TimeSpan maxAge, DateTimeOffset? now, long maxBytes, string scope,
        IReadOnlyCollection<string> keep)
    {
        if (!Directory.Exists(directory)) return;
        var kept = keep.Select(Path.GetFullPath).ToHashSet();
        long budget = maxBytes;
        foreach (var (folder, time, bytes) in new DirectoryInfo(directory).EnumerateDirectories("*.parts-*")
            .Where(d => !kept.Contains(d.FullName) && ScopeOf(d) == scope)
            .Select(d => (Folder: d, Files: d.GetFiles()))
            .Select(x => (x.Folder, Time: x.Files.Select(f => f.LastWriteTimeUtc).DefaultIfEmpty(x.Folder.LastWriteTimeUtc).Max(),
                Bytes: x.Files.Sum(f => f.Length)))
            .OrderByDescending(x => x.Time).ToList())
            if ((now ?? DateTimeOffset.UtcNow) - time > maxAge || (budget -= bytes) < 0) folder.Delete(recursive: true);
    }

    /// <summary>Lowercase hex SHA-256 of a file.</summary>
    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static string ScopeOf(DirectoryInfo folder) =>
        File.Exists(Path.Combine(folder.FullName, ScopeFile)) ? File.ReadAllText(Path.Combine(folder.FullName, ScopeFile)) : "";

    // Hashes become file names, so anything but 64 lowercase hex digits is refused.
    private static string RequireHash(string sha256) =>
        Install.Inventories.IsHash(sha256) ? sha256 : throw new InvalidDataException("invalid SHA-256: " + sha256);

    // Bad data is deleted so the next attempt starts over.
    private static void Verify(string path, long? bytes, string sha256)
    {
        if ((bytes is null || new FileInfo(path).Length == bytes) && HashFile(path) == sha256) return;
        File.Delete(path);
        throw new ChecksumException("downloaded data differs from its signed size or SHA-256: " + Path.GetFileName(path));
    }

    private async Task FetchAsync(Uri uri, string path, long bytes, Meter meter, CancellationToken cancel)
    {
        DownloadHttp.RequireAllowed(uri, allowLoopbackHttp);
        long have = File.Exists(path) ? new FileInfo(path).Length : 0;
        if (have > bytes) { File.Delete(path); have = 0; }
        meter.Resume(have);
        if (have == bytes) return;
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // The part data on disk is kept and only the rest is asked for.
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        // A server that ignores the range sends everything, so the part starts over.
        if (have > 0 && response.StatusCode != HttpStatusCode.PartialContent) { meter.Resume(-have); have = 0; }
        await using var output = new FileStream(path, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
        await using var input = await response.Content.ReadAsStreamAsync(cancel);
        var buffer = new byte[65536];
        for (int n; (n = await input.ReadAsync(buffer, cancel)) > 0;)
        {
            if ((have += n) > bytes) throw new ChecksumException("download is larger than its signed size: " + uri);
            await output.WriteAsync(buffer.AsMemory(0, n), cancel);
            await meter.AddAsync(n, cancel);
        }
    }

    /// <summary>Counts the bytes of one call, reports progress at most every 100 ms and holds reads to the limit.</summary>
    private sealed class Meter(long total, IProgress<TransferProgress>? progress, Func<int> limitKiB)
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private TimeSpan reported = TimeSpan.FromSeconds(-1), windowStart;
        private long moved, windowBytes;
        private int windowLimit;
        public long Total { get; set; } = total;
        public long Received { get; private set; }

        public void Resume(long bytes) => Received += bytes;

        public async Task AddAsync(int bytes, CancellationToken cancel)
        {
            Received += bytes; moved += bytes;
            if (clock.Elapsed - reported >= TimeSpan.FromMilliseconds(100) || Received == Total)
            {
                reported = clock.Elapsed;
                // Speed and ETA count only the bytes moved by this call, not resumed part data.
                double speed = moved / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                progress?.Report(new TransferProgress(Received, Math.Max(Total, Received), speed,
                    Total > Received ? TimeSpan.FromSeconds((Total - Received) / speed) : null));
            }
            // A changed limit starts a new window, so it applies from now on.
            int limit = limitKiB();
            if (limit != windowLimit) { windowLimit = limit; windowStart = clock.Elapsed; windowBytes = 0; }
            windowBytes += bytes;
            if (limit <= 0) return;
            var wait = windowStart + TimeSpan.FromSeconds(windowBytes / (limit * 1024d)) - clock.Elapsed;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, cancel);
        }
    }
}
