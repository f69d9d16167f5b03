/*
 * Tests HttpCache against a LoopbackServer whose files the test swaps, with a new temp directory
 * as the cache store for each test instance. Entries are aged by backdating the cache files' write
 * times, which makes them older than the one-day freshness the tests pass without any waiting. The
 * tests expect a stale entry to be returned at once while a background request refreshes it. That
 * request reports through the Updated or Unreachable events, which the tests turn into awaitable
 * tasks. Dispose stops the server and deletes the cache directory.
 */
using Evnomex.Net;
using Xunit;

namespace Evnomex.Tests.Net;

public sealed class HttpCacheTests : IDisposable
{
    private readonly LoopbackServer server = new();
    private readonly string dir = Directory.CreateTempSubdirectory("evnomex-cache").FullName;

    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    /// <summary>
    /// Backdates every file in the cache directory by two days, past the one-day freshness each
    /// GetAsync call asks for.
    /// </summary>
    private void Age() { foreach (var path in Directory.GetFiles(dir)) File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-2)); }

    [Fact]
    public async Task FreshEntryIsServedAndStaleOneRevalidatedWithUpdated()
    {
        var cache = new HttpCache(new HttpClient(), dir, allowLoopbackHttp: true);
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on whatever
        // thread raises the event.
        var updated = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        cache.Updated += url => updated.TrySetResult(url);
        var url = new Uri(server.Url, "news.json").ToString();
        server.Files["/news.json"] = "v1"u8.ToArray();
        Assert.Equal("v1"u8.ToArray(), await cache.GetAsync(url, TimeSpan.FromDays(1), cancel: Cancel));
        server.Files["/news.json"] = "v2"u8.ToArray();
        Assert.Equal("v1"u8.ToArray(), await cache.GetAsync(url, TimeSpan.FromDays(1), cancel: Cancel));
        // Only one request reached the server, so the second read came from the cache, which is
        // why it still returns v1 after the file changed.
        Assert.Single(server.Requests);

        // A day-old entry is still served at once; Updated says when the changed bytes are in.
        Age();
        Assert.Equal("v1"u8.ToArray(), await cache.GetAsync(url, TimeSpan.FromDays(1), cancel: Cancel));
        // The refresh raises Updated with the URL; the 30-second bound fails the test instead of
        // hanging if it never comes.
        Assert.Equal(url, await updated.Task.WaitAsync(TimeSpan.FromSeconds(30), Cancel));
        Assert.Equal("v2"u8.ToArray(), await cache.GetAsync(url, TimeSpan.FromDays(1), cancel: Cancel));
    }

    [Fact]
    public async Task UnreachableServerIsReportedAndTheCachedBytesStay()
    {
        var cache = new HttpCache(new HttpClient(), dir, allowLoopbackHttp: true);
        var unreachable = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        cache.Unreachable += url => unreachable.TrySetResult(url);
        var url = new Uri(server.Url, "cover.png").ToString();
        server.Files["/cover.png"] = [1, 2, 3];
        await cache.GetAsync(url, TimeSpan.FromDays(1), cancel: Cancel);
        // Stops the listener, so the refresh of the aged entry cannot connect.
        server.Dispose();

        Age();
        Assert.Equal([1, 2, 3], await cache.GetAsync(url, TimeSpan.FromDays(1), cancel: Cancel));
        Assert.Equal(url, await unreachable.Task.WaitAsync(TimeSpan.FromSeconds(30), Cancel));
        // A URL that was never cached has no bytes to fall back on, so the failed fetch surfaces
        // as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => cache.GetAsync(new Uri(server.Url, "logo.png").ToString(), TimeSpan.FromDays(1), cancel: Cancel));
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(dir, true);
    }
}
