using System.Text.Json.Nodes;
using Evnomex.Hub;
using Evnomex.Net;
using Evnomex.Security;
using Xunit;

namespace Evnomex.Tests.Hub;

public sealed class SelfUpdateTests(StandInHub server) : IClassFixture<StandInHub>
{
    private readonly string appId = "evnomex-test-" + Guid.NewGuid().ToString("N");
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    /// <summary>hub.dev.json's update, crash and bug report endpoints moved to this server.</summary>
    internal static HubConfig Config(StandInHub server, string appId)
    {
        var config = server.Config(appId);
        // Swaps the fixed base URL written in hub.dev.json for this server's actual URL.
        string Moved(string url) => url.Replace("http://127.0.0.1:5080", server.Url);
        config.SelfUpdate!.Channels = config.SelfUpdate.Channels.ToDictionary(c => c.Key, c => Moved(c.Value));
        config.CrashReports = Moved(config.CrashReports!);
        config.BugReports = Moved(config.BugReports!);
        return config;
    }

    private HubServices Hub(Action<HubConfig>? change = null)
    {
        var config = Config(server, appId);
        change?.Invoke(config);
        return server.Hub(config);
    }

    /// <summary>
    /// Keeps only the latest fraction reported, so after a finished stage it holds 1.
    /// </summary>
    private sealed class Recorded : IProgress<TransferProgress>
    {
        public double Last;
        public void Report(TransferProgress value) => Last = value.Fraction;
    }

    [Fact]
    public async Task UpdateIsFoundStagedAndVerified()
    {
        var hub = Hub();
        // From 1.1.0 nothing newer is offered on stable. From 1.0.0 the check returns the 1.1.0
        // manifest together with its source.
        Assert.Null(await hub.CheckHubUpdateAsync("1.1.0", Cancel));
        var (manifest, source) = (await hub.CheckHubUpdateAsync("1.0.0", Cancel))!.Value;
        Assert.Equal("1.1.0", manifest.Version);

        var progress = new Recorded();
        var pending = await SelfUpdate.StageAsync(hub, manifest, "stable", source, progress, Cancel);
        Assert.Equal(1, progress.Last);
        Assert.Equal("1.1.0", pending.Version);
        Assert.Equal(File.ReadAllText(Path.Combine(StandInHub.Folder, "content", "launcher", "build", "README.txt")),
            File.ReadAllText(Path.Combine(pending.Folder, "README.txt")));

        // Changing the saved channel changes which manifests are checked: beta offers 1.2.0-beta.1
        // over 1.1.0.
        hub.Settings.UpdateChannel = "beta";
        Assert.Equal("1.2.0-beta.1", (await hub.CheckHubUpdateAsync("1.1.0", Cancel))?.Manifest.Version);
    }

    [Fact]
    public async Task TamperedUpdateIsRefused()
    {
        // The build differs from the signed hash: nothing is staged.
        var hub = Hub();
        var (manifest, source) = (await hub.CheckHubUpdateAsync("1.0.0", Cancel))!.Value;
        // The current platform's expected hash is replaced with zeros. Staging then throws
        // ChecksumException and leaves no updates/stable-1.1.0 folder behind.
        manifest.Files[hub.Platform].Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<ChecksumException>(() => SelfUpdate.StageAsync(hub, manifest, "stable", source, null, Cancel));
        Assert.False(Directory.Exists(Path.Combine(hub.DataRoot, "updates", "stable-1.1.0")));

        // A manifest signed with another key is not trusted.
        using var other = System.Security.Cryptography.ECDsa.Create();
        // Replacing CatalogKey with a fresh ECDsa public key makes the update manifest's signature
        // fail, so this key also checks update manifests.
        var untrusting = Hub(c => c.CatalogKey = Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()));
        var refused = await Assert.ThrowsAsync<TrustException>(() => untrusting.CheckHubUpdateAsync("1.0.0", Cancel));
        Assert.Equal(TrustFailure.Untrusted, refused.Failure);
    }

    [Fact]
    public void VersionsCompareByNumbersThenPrerelease()
    {
        // Versions are compared number by number, so 10 beats 9. Build metadata after + is
        // ignored. A release outranks its own prerelease, and beta.2 outranks beta.1.
        Assert.True(SelfUpdate.IsNewer("1.10.0", "1.9.3"));
        Assert.False(SelfUpdate.IsNewer("1.1.0", "1.1.0+abc"));
        Assert.True(SelfUpdate.IsNewer("1.2.0", "1.2.0-beta.1"));
        Assert.False(SelfUpdate.IsNewer("1.2.0-beta.1", "1.2.0"));
        Assert.True(SelfUpdate.IsNewer("1.2.0-beta.2", "1.2.0-beta.1"));
    }

    [Fact]
    public async Task QueuedCrashReportIsSentAndRemovedAndClearedOnOptOut()
    {
        var hub = Hub();
        // The app id in the message lets the assertion pick out this test's report among
        // everything the server has received.
        hub.Crashes.Record(new InvalidOperationException("sent " + appId), "1.0.0");
        Assert.Single(hub.Crashes.Pending);
        await hub.Crashes.SendPendingAsync(hub.Http, new Uri(hub.Config.CrashReports!), Cancel);
        Assert.Empty(hub.Crashes.Pending);
        var received = JsonNode.Parse(await server.Http.GetStringAsync(server.Url + "/dev/reports", Cancel))!["crashes"]!.AsArray();
        Assert.Single(received, c => (string?)c!["message"] == "sent " + appId);

        // A refused report stays queued; opting out clears the queue.
        hub.Crashes.Record(new InvalidOperationException("kept"), "1.0.0");
        // Sending to an endpoint that does not exist throws, and the report stays queued.
        await Assert.ThrowsAsync<HttpRequestException>(() => hub.Crashes.SendPendingAsync(hub.Http, new Uri(server.Url + "/no-such-endpoint"), Cancel));
        Assert.Single(hub.Crashes.Pending);
        hub.Crashes.ClearPending();
        Assert.Empty(hub.Crashes.Pending);
    }
}
