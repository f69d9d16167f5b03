using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using Evnomex.Install;
using Evnomex.Model;
using Evnomex.Net;

namespace Evnomex.Hub;

/// <summary>A launcher build downloaded and verified into the data folder, waiting for a restart.</summary>
public sealed record PendingUpdate(string Version, string Folder);

/// <summary>
/// The launcher's own updates: a channel's signed manifest names per platform a zip of the whole
/// build (relative to the manifest's URL, with its size and SHA-256); it is staged under
/// DataRoot/updates and put in place by a small script once the launcher has exited.
/// </summary>
public static class SelfUpdate
{
    private const int MaxEntries = 100_000;

    /// <summary>Downloads this platform's build, checks it against the signed size and SHA-256 and extracts it.</summary>
    public static async Task<PendingUpdate> StageAsync(HubServices hub, ReleaseManifest manifest, string channel, Uri source,
        IProgress<TransferProgress>? progress, CancellationToken cancel)
    {
        var file = manifest.Files.GetValueOrDefault(hub.Platform)
            ?? throw new InvalidDataException("the launcher update has no build for " + hub.Platform);
        var updates = Path.Combine(hub.DataRoot, "updates");
        var folder = Path.Combine(updates, channel + "-" + manifest.Version);
        // A build staged by an earlier check stays staged; its marker names the archive it came from.
        var staged = folder + ".sha256";
        if (Directory.Exists(folder) && File.Exists(staged) && File.ReadAllText(staged) == file.Sha256) return new PendingUpdate(manifest.Version, folder);
        var archive = folder + ".zip";
        await hub.Downloader.DownloadArchiveAsync(source, file, archive, progress, cancel, "launcher");
        File.Delete(staged);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        // The archive is checked again from the handle it is extracted from.
        using (var opened = new DownloadedArchive(new ArchiveRecord(manifest, file, source, "launcher"), archive))
            Archives.Extract(opened, folder, MaxEntries);
        File.Delete(archive);
        File.WriteAllText(staged, file.Sha256);
        hub.Log.Info($"launcher {manifest.Version} ({channel}) staged in {folder}");
        return new PendingUpdate(manifest.Version, folder);
    }

    /// <summary>
    /// Starts the step that waits for this process to exit, moves appDirectory aside, copies the
    /// staged build in its place (the old one comes back if that fails), starts the launcher again
    /// the way this one was started, and removes the old build and the staged copy.
    /// </summary>
    public static void LaunchUpdater(PendingUpdate update, string dataRoot, string appDirectory, string currentVersion)
    {
        var app = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDirectory));
        var old = app + ".previous-" + currentVersion;
        // A launcher run by a host (dotnet) is started again through that host with its main assembly.
        var command = Environment.ProcessPath ?? throw new InvalidOperationException("no launcher executable");
        var restart = command.StartsWith(app + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            ? [command] : new[] { command, Path.Combine(app, Path.GetFileName(Environment.GetCommandLineArgs()[0])) };
        var log = Path.Combine(dataRoot, "logs", "updater.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        var windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        var script = Path.Combine(dataRoot, "updates", windows ? "apply-update.ps1" : "apply-update.sh");
        File.WriteAllText(script, windows ? WindowsScript : UnixScript);
        var start = new ProcessStartInfo(windows ? "powershell.exe" : "/bin/sh") { UseShellExecute = false, WorkingDirectory = dataRoot };
        if (windows) foreach (var arg in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File" }) start.ArgumentList.Add(arg);
        foreach (var arg in new[] { script, Environment.ProcessId.ToString(), update.Folder, app, old, log }.Concat(restart))
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("the updater did not start");
    }

    // Arguments: launcher process id, staged build, app folder, folder for the old build, log file, restart command.
    private const string UnixScript = """
        pid=$1; staged=$2; app=$3; old=$4; log=$5; shift 5
        exec >>"$log" 2>&1
        while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
        echo "$(date -u) updating $app from $staged"
        rm -rf "$old"
        if ! mv "$app" "$old"; then echo "update failed, the old build stays"
        elif mkdir -p "$app" && cp -R "$staged/." "$app/"; then rm -rf "$old" "$staged" "$staged.sha256"
        else echo "update failed, the old build stays"; rm -rf "$app"; mv "$old" "$app"; fi
        nohup "$@" >/dev/null 2>&1 &
        """;
    private const string WindowsScript = """
        param($launcher, $staged, $app, $old, $log)
        $restart = $args
        Wait-Process -Id $launcher -ErrorAction SilentlyContinue
        "$((Get-Date).ToUniversalTime()) updating $app from $staged" | Add-Content $log
        Remove-Item $old -Recurse -Force -ErrorAction SilentlyContinue
        $moved = $false
        try { Move-Item $app $old -ErrorAction Stop; $moved = $true; Copy-Item $staged $app -Recurse -ErrorAction Stop; Remove-Item $old, $staged, "$staged.sha256" -Recurse -Force }
        catch { "update failed, the old build stays: $_" | Add-Content $log; if ($moved) { Remove-Item $app -Recurse -Force -ErrorAction SilentlyContinue; Move-Item $old $app } }
        if ($restart.Count -gt 1) { Start-Process $restart[0] -ArgumentList $restart[1..($restart.Count - 1)] } else { Start-Process $restart[0] }
        """;

    /// <summary>
    /// Compares "major.minor.patch[-prerelease][+build]": the numbers first, then a release before
    /// any prerelease of the same numbers, then prereleases by ordinal order; build data is ignored.
    /// </summary>
    public static bool IsNewer(string candidate, string current)
    {
        static (Version Numbers, string Pre) Parse(string version)
        {
            var core = version.Split('+')[0];
            var dash = core.IndexOf('-');
            return (Version.Parse(dash < 0 ? core : core[..dash]), dash < 0 ? "" : core[(dash + 1)..]);
        }
        var (a, preA) = Parse(candidate);
        var (b, preB) = Parse(current);
        if (a != b) return a > b;
        return preA != preB && (preA.Length == 0 || preB.Length > 0 && string.CompareOrdinal(preA, preB) > 0);
    }
}

/// <summary>
/// Crash reports waiting in the data folder, one JSON file each, written by the program's
/// unhandled-exception handler and sent once the user agreed.
/// </summary>
public sealed class CrashReports(string folder)
{
    /// <summary>Queues a report of the exception; it never throws, since it runs while the program dies.</summary>
    public void Record(Exception error, string version)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var id = Guid.NewGuid().ToString("N");
            File.WriteAllBytes(Path.Combine(folder, id + ".json"), Json.Serialize(new Dictionary<string, string>
            {
                ["id"] = id, ["time"] = DateTimeOffset.UtcNow.ToString("O"), ["version"] = version,
                ["os"] = RuntimeInformation.OSDescription, ["architecture"] = RuntimeInformation.OSArchitecture.ToString(),
                ["type"] = error.GetType().FullName ?? "", ["message"] = error.Message, ["details"] = error.ToString(),
            }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public IReadOnlyList<string> Pending =>
        Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal).ToList() : [];

    /// <summary>Deletes every queued report (the user said no).</summary>
    public void ClearPending()
    {
        foreach (var report in Pending) File.Delete(report);
    }

    /// <summary>Posts each queued report as JSON; one the endpoint accepted is deleted, a refusal throws HttpRequestException.</summary>
    public async Task SendPendingAsync(HttpClient http, Uri endpoint, CancellationToken cancel)
    {
        foreach (var report in Pending)
        {
            var content = new ByteArrayContent(await File.ReadAllBytesAsync(report, cancel));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await http.PostAsync(endpoint, content, cancel);
            response.EnsureSuccessStatusCode();
            File.Delete(report);
        }
    }
}
