/*
 * Simulates the tool service entirely in memory, with a catalog and per-tool statuses that exist
 * only while this object lives. LoadAsync acts out the chosen scenario, and in the sample case it
 * publishes the static catalog and seeds a starting status for each tool. Install, update and
 * uninstall all go through RunAsync, which steps a tool through a busy state with progress and
 * then applies a final status, or restores the earlier one on cancellation. Every status change
 * goes through Set, which raises StatusChanged. Install and update look up the newest version in
 * the loaded catalog, so they only record a version after LoadAsync has returned the sample.
 */
using System.Net.Http;
using Evnomex.Diagnostics;
using Evnomex.Hub;
using Evnomex.Model;

namespace Evnomex.Avalonia.Tools;

/// <summary>
/// Offline sample service for previews and tests. Nothing is downloaded, written to disk or started:
/// install, update, uninstall and open only move a simulated status forward.
/// </summary>
public sealed class PreviewToolService : IToolService
{
    /// <summary>
    /// Used only for debug and info traces of the simulated actions.
    /// </summary>
    private readonly ILog log;
    private readonly PreviewScenario scenario;

    /// <summary>
    /// Wait per progress step; with the default of 90 ms, twenty steps take about 1.8 s, and tests
    /// can pass a shorter span.
    /// </summary>
    private readonly System.TimeSpan step;
    /// <summary>
    /// Simulated status keyed by tool id; LoadAsync seeds it and Set changes it.
    /// </summary>
    private readonly Dictionary<string, ToolStatus> status;

    // Twenty 90 ms steps give every running state a visible progress bar, yet a whole install still completes
    // in under two seconds, so the preview never looks mired.
    private const int Steps = 20;
    private static readonly System.TimeSpan DefaultStep = System.TimeSpan.FromMilliseconds(90);

    /// <summary>
    /// Empty until a load, so Latest finds no version before then.
    /// </summary>
    private IReadOnlyList<ToolEntry> entries;

    /// <summary>
    /// Nothing is loaded here; statuses stay empty until LoadAsync runs the sample scenario.
    /// </summary>
    public PreviewToolService(ILog log, PreviewScenario scenario = PreviewScenario.Sample, System.TimeSpan? step = null)
    {
        this.log = log;
        this.scenario = scenario;
        this.step = step ?? DefaultStep;
        status = [];
        entries = [];
    }

    public event System.Action<string>? StatusChanged;

    // Portable, single-file and nightly entries, so every badge is reviewable.
    private static readonly ToolEntry[] Sample =
    [
        new()
        {
            // Each sample id has a matching entry in InitialStatus; an id without one would start
            // as NotInstalled through the fallback in StatusOf.
            Id = "winmux",
            Glyph = "Icon.Panes",
            Package = ToolPackage.PortableZip,
            Name = LocalizedText.Of("WinMux"),
            Summary = T("Split panes, tabs and saved sessions for any Windows app.",
                "Geteilte Bereiche, Tabs und gespeicherte Sitzungen für jede Windows-App."),
            Description = T(
                "WinMux arranges your Windows apps and terminals in tiled panes and tabs and restores the whole layout as a saved session. The portable build runs from its own folder.",
                "WinMux ordnet Windows-Apps und Terminals in gekachelten Bereichen und Tabs an und stellt das ganze Layout als gespeicherte Sitzung wieder her. Die portable Version läuft aus ihrem eigenen Ordner."),
            SourceRepo = new System.Uri("https://github.com/example-dev/winmux"),
            DownloadBytes = 57_083_287,
            InstalledBytes = 148_200_000,
            Releases =
            [
                new(
                    "0.8.1",
                    new System.DateOnly(2026, 10, 12),
                    [T("Maintenance release on top of 0.8.0.", "Wartungsversion auf Basis von 0.8.0.")]),
                new(
                    "0.8.0",
                    new System.DateOnly(2026, 10, 12),
                    [
                        T("Tabs join the pane surface; the top tabs sit in the window caption.",
                          "Tabs sind Teil der Bereichsfläche; die oberen Tabs sitzen in der Titelleiste."),
                        T("Terminal frames are paced at 60 Hz and use less CPU.",
                          "Terminal-Frames laufen mit 60 Hz und brauchen weniger CPU."),
                        T("Faster startup.", "Schnellerer Start."),
                    ]),
                new(
                    "0.7.9",
                    new System.DateOnly(2026, 10, 9),
                    [T("Maintenance release.", "Wartungsversion.")]),
                new(
                    "0.7.8",
                    new System.DateOnly(2026, 10, 9),
                    [T("Maintenance release.", "Wartungsversion.")]),
            ],
        },
        new()
        {
            Id = "mdview",
            Glyph = "Icon.Document",
            Package = ToolPackage.SingleExe,
            Nightly = true,
            Name = LocalizedText.Of("mdview"),
            Summary = T("Fast Markdown viewer with live reload and a table of contents.",
                "Schneller Markdown-Betrachter mit Live-Aktualisierung und Inhaltsverzeichnis."),
            Description = T(
                "mdview opens Markdown files in a calm reading view, follows changes on disk while you edit and keeps a table of contents beside the text.",
                "mdview öffnet Markdown-Dateien in einer ruhigen Leseansicht, übernimmt Änderungen beim Bearbeiten sofort und zeigt ein Inhaltsverzeichnis neben dem Text."),
            SourceRepo = new System.Uri("https://github.com/example-dev/mdview"),
            DownloadBytes = 13_500_000,
            InstalledBytes = 13_500_000,
            Releases =
            [
                new(
                    "nightly.20261008",
                    new System.DateOnly(2026, 10, 8),
                    [T("Rolling build from the main branch.", "Fortlaufender Build aus dem Hauptzweig.")]),
            ],
        },
        new()
        {
            Id = "toss-share",
            Glyph = "Icon.Clipboard",
            Package = ToolPackage.PortableZip,
            Nightly = true,
            Name = LocalizedText.Of("Toss Share"),
            Summary = T("End-to-end encrypted clipboard sharing between your devices.",
                "Ende-zu-Ende-verschlüsselte Zwischenablage zwischen deinen Geräten."),
            Description = T(
                "Copy on one computer, paste on another. Toss Share pairs your devices once and sends clipboard text and images encrypted end to end.",
                "Auf einem Rechner kopieren, auf dem anderen einfügen. Toss Share koppelt deine Geräte einmal und überträgt Text und Bilder aus der Zwischenablage Ende-zu-Ende-verschlüsselt."),
            SourceRepo = new System.Uri("https://github.com/example-dev/toss-share"),
            DownloadBytes = 17_400_000,
            InstalledBytes = 41_800_000,
            Releases =
            [
                new(
                    "nightly.20261011",
                    new System.DateOnly(2026, 10, 11),
                    [T("Rolling build from the main branch.", "Fortlaufender Build aus dem Hauptzweig.")]),
            ],
        },
        new()
        {
            Id = "subtide",
            Glyph = "Icon.Captions",
            Package = ToolPackage.SingleExe,
            Name = LocalizedText.Of("Subtide"),
            Summary = T("Subtitle transcription and translation for online videos.",
                "Untertitel-Transkription und -Übersetzung für Online-Videos."),
            Description = T(
                "Subtide transcribes and translates the subtitles of online videos. This package is the local backend that its browser extension talks to.",
                "Subtide transkribiert und übersetzt die Untertitel von Online-Videos. Dieses Paket ist das lokale Backend, mit dem die Browser-Erweiterung spricht."),
            SourceRepo = new System.Uri("https://github.com/example-dev/subtide"),
            DownloadBytes = 53_400_000,
            InstalledBytes = 53_400_000,
            Releases =
            [
                new(
                    "1.1.1",
                    new System.DateOnly(2026, 9, 28),
                    [T("Fixes for long videos.", "Korrekturen für lange Videos.")]),
                new(
                    "1.1.0",
                    new System.DateOnly(2026, 9, 14),
                    [T("Faster transcription on the local backend.",
                        "Schnellere Transkription im lokalen Backend.")]),
            ],
        },
        new()
        {
            Id = "bifrost-proxy",
            Glyph = "Icon.Route",
            Package = ToolPackage.SingleExe,
            Nightly = true,
            Name = LocalizedText.Of("Bifrost Proxy"),
            Summary = T("HTTP and SOCKS5 proxy with domain-based routing.",
                "HTTP- und SOCKS5-Proxy mit Routing nach Domain."),
            Description = T(
                "Bifrost sends chosen domains through other servers and everything else directly. The build contains the client and the server.",
                "Bifrost leitet ausgewählte Domains über andere Server und schickt alles andere direkt. Der Build enthält Client und Server."),
            SourceRepo = new System.Uri("https://github.com/example-dev/bifrost-proxy"),
            DownloadBytes = 24_600_000,
            InstalledBytes = 24_600_000,
            Releases =
            [
                new(
                    "nightly.20261010",
                    new System.DateOnly(2026, 10, 10),
                    [T("Rolling build from the main branch.", "Fortlaufender Build aus dem Hauptzweig.")]),
            ],
        },
    ];

    // One tool in each state, so the page starts with every kind of action to walk through.
    private static readonly (string id, ToolStatus status)[] InitialStatus =
    [
        ("winmux", new ToolStatus(ToolActivity.UpdateAvailable, "0.8.0")),
        ("mdview", new ToolStatus(ToolActivity.Running, "nightly.20261008")),
        ("toss-share", new ToolStatus(ToolActivity.Installed, "nightly.20261011")),
        ("subtide", new ToolStatus(ToolActivity.Installing, Progress: 0.42)),
        ("bifrost-proxy", new ToolStatus(ToolActivity.NotInstalled)),
    ];

    public async Task<IReadOnlyList<ToolEntry>> LoadAsync(System.Threading.CancellationToken cancel)
    {
        log.Debug($"tools preview: loading ({scenario})");

        // Sample, and any value not listed here, falls through to the catalog code after the
        // switch.
        switch (scenario)
        {
            case PreviewScenario.Loading:
                // An infinite delay ends only when the token is cancelled, and then it throws, so
                // the page stays in its loading state until it gives up.
                await Task.Delay(System.Threading.Timeout.Infinite, cancel);
                break;

            case PreviewScenario.Error:
                // One step of delay lets the loading state show before the failure; cancelling
                // during the delay throws a cancellation instead of the error.
                await Task.Delay(step, cancel);
                // An HttpRequestException mimics the kind of failure a real network load would
                // raise.
                throw new HttpRequestException("tools preview: simulated catalog failure");

            case PreviewScenario.Empty:
                // Only the catalog is cleared; statuses seeded by an earlier sample load stay in
                // the dictionary.
                entries = [];
                return entries;
        }

        entries = Sample;
        foreach ((string id, ToolStatus value) in InitialStatus)
        {
            // TryAdd keeps any status already changed, so a reload does not undo simulated work;
            // for example, a tool uninstalled after the first load stays NotInstalled.
            status.TryAdd(id, value);
        }

        return entries;
    }

    /// <summary>
    /// GetValueOrDefault yields null for a missing id, which the fallback turns into a NotInstalled
    /// status.
    /// </summary>
    public ToolStatus StatusOf(string id) =>
        status.GetValueOrDefault(id) ?? new ToolStatus(ToolActivity.NotInstalled);

    /// <summary>
    /// Install and update both end as Installed at the catalog's first release; for the tool seeded
    /// at 0.8.0 with UpdateAvailable, the result is Installed at 0.8.1.
    /// </summary>
    public Task InstallAsync(string id, System.IProgress<double> progress, System.Threading.CancellationToken cancel) =>
        RunAsync(id, ToolActivity.Installing, progress, cancel,
            () => new ToolStatus(ToolActivity.Installed, Latest(id)));

    public Task UpdateAsync(string id, System.IProgress<double> progress, System.Threading.CancellationToken cancel) =>
        RunAsync(id, ToolActivity.Updating, progress, cancel,
            () => new ToolStatus(ToolActivity.Installed, Latest(id)));

    /// <summary>
    /// The interface gives uninstall no progress sink, so a throwaway Progress takes the reports;
    /// the final status drops the installed version.
    /// </summary>
    public Task UninstallAsync(string id, System.Threading.CancellationToken cancel) =>
        RunAsync(id, ToolActivity.Uninstalling, new System.Progress<double>(), cancel,
            () => new ToolStatus(ToolActivity.NotInstalled));

    public Task OpenAsync(string id, System.Threading.CancellationToken cancel)
    {
        ToolStatus current = StatusOf(id);
        // The test is on the version, not the state, so the seeded Installing tool, which has no
        // version, cannot be opened, nor can any NotInstalled one.
        if (current.InstalledVersion is null)
        {
            throw new System.InvalidOperationException($"tools preview: {id} is not installed");
        }

        log.Info($"tools preview: open {id} (simulated, nothing started)");
        // The with expression keeps the version and other fields and changes only the state;
        // nothing here later moves a tool out of Running.
        Set(id, current with { State = ToolActivity.Running });
        return Task.CompletedTask;
    }

    private async Task RunAsync(
        string id,
        ToolActivity busy,
        System.IProgress<double> progress,
        System.Threading.CancellationToken cancel,
        System.Func<ToolStatus> done)
    {
        // Captured once, so each busy step is built from it and carries the installed version
        // through, and cancellation has a state to return to.
        ToolStatus before = StatusOf(id);
        log.Info($"tools preview: {busy} {id} (simulated)");
        try
        {
            // Reports 0, 0.05, 0.10 and so on up to 0.95 before each wait; the value 1 only comes
            // after the last wait.
            for (int i = 1; i <= Steps; i++)
            {
                // The status is stored before the progress report, so a listener reading StatusOf
                // sees the same fraction as the reporter.
                Set(id, before with { State = busy, Progress = (i - 1) / (double)Steps });
                progress.Report((i - 1) / (double)Steps);
                // A cancelled token makes this throw, which leaves the loop at the current step
                // and reaches the catch below.
                await Task.Delay(step, cancel);
            }

            progress.Report(1);
            // done runs only now, so Latest reads whichever catalog is loaded when the work
            // finishes.
            Set(id, done());
        }
        catch (System.OperationCanceledException)
        {
            // Back to the state the operation started from.
            log.Info($"tools preview: {busy} {id} cancelled");
            // For an id that had no status, this stores an explicit NotInstalled entry taken from
            // the fallback.
            Set(id, before);
            // Rethrown so the caller still sees the operation as cancelled, not completed.
            throw;
        }
    }

    private void Set(string id, ToolStatus value)
    {
        // Indexer assignment adds or replaces, so Set works for ids that have no entry yet.
        status[id] = value;
        // Handlers run synchronously on the thread that called Set, inside the running operation.
        StatusChanged?.Invoke(id);
    }

    /// <summary>
    /// Releases are listed newest first, so the first one is the latest; the result is null for an
    /// unknown id or a tool with no releases.
    /// </summary>
    private string? Latest(string id) =>
        entries.FirstOrDefault(e => e.Id == id)?.Releases.FirstOrDefault()?.Version;

    /// <summary>
    /// Builds text with English and German variants, keyed by the language codes en and de.
    /// </summary>
    private static LocalizedText T(string en, string de) =>
        new(new Dictionary<string, string> { ["en"] = en, ["de"] = de });
}

/// <summary>What the preview service plays: the sample catalog, a load that never ends, a failing load or an empty catalog.</summary>
public enum PreviewScenario { Sample, Loading, Error, Empty }
