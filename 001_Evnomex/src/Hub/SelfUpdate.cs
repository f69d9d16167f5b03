using Evnomex.Model;
using Evnomex.Net;

namespace Evnomex.Hub;

/// <summary>A launcher build downloaded and verified into the data folder, waiting for a restart.</summary>
public sealed class PendingUpdate;

// [N] replaces these bodies: launcher self-update.
public static class SelfUpdate
{
    public static Task<PendingUpdate> StageAsync(HubServices hub, ReleaseManifest manifest, string channel, Uri source,
        IProgress<TransferProgress>? progress, CancellationToken cancel) =>
        throw new NotImplementedException("launcher self-update");
    public static void LaunchUpdater(PendingUpdate update, string dataRoot, string appDirectory, string currentVersion) =>
        throw new NotImplementedException("launcher self-update");
}

// [N] replaces these bodies: the crash report queue in the data folder.
public sealed class CrashReports
{
    public void ClearPending() => throw new NotImplementedException("crash reports");
    public Task SendPendingAsync(HttpClient http, Uri endpoint, CancellationToken cancel) =>
        throw new NotImplementedException("crash reports");
}
