using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Evnomex.Net;

/// <summary>
/// Disk cache of remote content (images, news, tool icons) in one folder, a file per URL named by
/// the URL's SHA-256. An entry younger than maxAge is served without a request; an older one is
/// served as well and revalidated in the background, raising Updated(url) once the cache holds
/// changed bytes. Unreachable(url) reports a server that could not be reached.
/// </summary>
public sealed class HttpCache(HttpClient http, string directory, bool allowLoopbackHttp)
{
    private readonly ConcurrentDictionary<string, byte> revalidating = new();

    public event Action<string>? Updated;
    public event Action<string>? Unreachable;

    /// <summary>
    /// The bytes at url. A non-empty sha256 pins them: other bytes are never served or stored, and
    /// a matching entry never goes stale. validate runs before bytes are stored and rejects them by
    /// throwing. The fetch does not depend on which caller waits, so a caller's token only stops its wait.
    /// </summary>
    public async Task<byte[]> GetAsync(string url, TimeSpan maxAge, string? sha256 = null, CancellationToken cancel = default,
        Action<byte[]>? validate = null)
    {
        var uri = new Uri(url);
        DownloadHttp.RequireAllowed(uri, allowLoopbackHttp);
        var path = Path.Combine(directory, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url))));
        bool pinned = !string.IsNullOrEmpty(sha256);
        if (File.Exists(path))
        {
            var cached = await File.ReadAllBytesAsync(path, cancel);
            if (!pinned)
            {
                // One revalidation per entry at a time; the cached bytes are served meanwhile.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > maxAge && revalidating.TryAdd(path, 0))
                    _ = RevalidateAsync(url, uri, path, cached, validate);
                return cached;
            }
            if (Convert.ToHexStringLower(SHA256.HashData(cached)) == sha256) return cached;
        }
        return await FetchAsync(url, uri, path, sha256, validate).WaitAsync(cancel);
    }

    private async Task RevalidateAsync(string url, Uri uri, string path, byte[] cached, Action<byte[]>? validate)
    {
        try
        {
            var fresh = await FetchAsync(url, uri, path, null, validate);
            if (!fresh.AsSpan().SequenceEqual(cached)) Updated?.Invoke(url);
        }
        catch (Exception) { /* the cached bytes stay; an unreachable server was reported by FetchAsync */ }
        finally { revalidating.TryRemove(path, out _); }
    }

    private async Task<byte[]> FetchAsync(string url, Uri uri, string path, string? sha256, Action<byte[]>? validate)
    {
        byte[] bytes;
        try { bytes = await http.GetByteArrayAsync(uri); }
        // No status code means no answer at all; a timeout counts the same.
        catch (Exception e) when (e is HttpRequestException { StatusCode: null } or TaskCanceledException)
        {
            Unreachable?.Invoke(url);
            throw;
        }
        if (!string.IsNullOrEmpty(sha256) && Convert.ToHexStringLower(SHA256.HashData(bytes)) != sha256)
            throw new ChecksumException("content differs from its pinned SHA-256: " + url);
        validate?.Invoke(bytes);
        Directory.CreateDirectory(directory);
        // Written aside and moved in, so a reader never sees half an entry; the write time is the entry's age.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllBytesAsync(temp, bytes);
        File.Move(temp, path, overwrite: true);
        return bytes;
    }
}
