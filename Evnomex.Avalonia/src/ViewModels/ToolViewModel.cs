namespace Evnomex.Avalonia.ViewModels;

using global::Avalonia.Media.Imaging;
using Evnomex.Avalonia.Infrastructure;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.Tools;
using Evnomex.Hub;

/// <summary>
/// One installable app, as the Tools tab draws it: a row of controls, a progress bar while the
/// worker goes, and the confirmation before anything is taken away. The state and running work
/// come from the <see cref="IToolService"/>; this only turns them into what the page shows.
/// </summary>
public sealed class ToolViewModel : Observable
{
    // "11 May 2026".
    private const string DateFormat = "d MMM yyyy";

    /// <summary>
    /// Compared as is against the platform the catalog entry carries; any other platform string is
    /// shown raw as the row's platform text.
    /// </summary>
    private const string WindowsX64 = "windows-x64";

    private readonly ToolsViewModel page;
    private readonly IToolService service;
    private readonly Evnomex.Diagnostics.ILog log;
    private ToolStatus status;

    /// <summary>The running install, update or uninstall; <c>null</c> when nothing is going on.</summary>
    private CancellationTokenSource? job;
    private bool confirmingUninstall;
    private bool queued;

    /// <summary>
    /// The fetched release-icon image shown in the row, or <c>null</c> while loading and for
    /// tools that don't ship one. <see cref="ClearIcon"/> releases it.
    /// </summary>
    private Bitmap? iconImage;

    public Bitmap? IconImage
    {
        get => iconImage;
        private set
        {
            // HasIcon is derived from the image, so it only needs raising when the image actually
            // changes.
            if (Set(ref iconImage, value))
            {
                Raise(nameof(HasIcon));
            }
        }
    }

    /// <summary>True while the row has an icon image.</summary>
    public bool HasIcon => IconImage is not null;

    internal async Task LoadIconAsync(Evnomex.Net.HttpCache cache, CancellationToken cancel)
    {
        if (Entry.Icon is null)
        {
            return;
        }

        try
        {
            // This loads off the UI thread; the bitmap is handed to the UI thread below because
            // the view binds to IconImage.
            Bitmap image = await ToolIcons.LoadAsync(cache, Entry.Icon, cancel);

            await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The tools page may have pulled the list from under this by now: an image
                // finishing after the page is gone must not outlive the view model.
                if (cancel.IsCancellationRequested)
                {
                    image.Dispose();
                    return;
                }

                // Disposes any image a previous load left behind before the new one takes its
                // place, so reloading the icon never leaks a bitmap.
                ClearIcon();
                IconImage = image;
            });
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A row without its icon is fine; say why, so a missing icon is explained in the log.
            log.Warn($"{Id}: icon unavailable: {ex.Message}");
        }
    }

    /// <summary>Releases the fetched icon image.</summary>
    internal void ClearIcon()
    {
        // The property is cleared before the bitmap is disposed, so the view is never bound to a
        // disposed image.
        Bitmap? image = IconImage;
        IconImage = null;
        image?.Dispose();
    }

    public ToolViewModel(ToolsViewModel page, IToolService service, Evnomex.Diagnostics.ILog log, ToolEntry entry)
    {
        this.page = page;
        this.service = service;
        this.log = log;
        Entry = entry;
        // The first status is taken at construction; after that it only changes through Refresh.
        status = service.StatusOf(entry.Id);

        // While busy the button cancels, so it is enabled only when a cancel token exists.
        // Otherwise an unavailable tool stays clickable only if installed, where the button opens
        // it.
        Primary = new(RunPrimary, () => IsBusy ? CanCancel : State is not ToolActivity.RequiresWindows && (State is not ToolActivity.Unavailable || IsInstalled));
        AskUninstall = new(() => ConfirmingUninstall = true, () => CanUninstall);
        KeepInstalled = new(() => ConfirmingUninstall = false);
        ConfirmUninstall = new(UninstallAsync, () => CanUninstall);
        OpenSource = new(OpenSourceRepo, () => Entry.SourceRepo is { Scheme: "https" });
    }

    private static Localizer L => Localizer.Current;

    public ToolEntry Entry { get; }

    /// <summary>The catalog id of the tool.</summary>
    public string Id => Entry.Id;

    public string Name => Entry.Name.Get(L.Language);
    public string Summary => Entry.Summary.Get(L.Language);
    public string Description => Entry.Description.Get(L.Language);

    /// <summary>The geometry the row paints its icon frame with, from the catalog's glyph name.</summary>
    public global::Avalonia.Media.Geometry? Glyph
    {
        get
        {
            // A name the catalog knows but that isn't a geometry gives no glyph; an unknown
            // name falls back to the package icon.
            if (!(global::Avalonia.Application.Current?.TryGetResource(Entry.Glyph, null, out var resource) ?? false) &&
                !(global::Avalonia.Application.Current?.TryGetResource("Icon.Package", null, out resource) ?? false))
            {
                return null;
            }

            return resource as global::Avalonia.Media.Geometry;
        }
    }

    /// <summary>
    /// While the job waits in the download queue the service still reports the old state. The row
    /// shows it as installing, or as updating if a version is already on disk, so the button turns
    /// into Cancel at once.
    /// </summary>
    public ToolActivity State => queued
        ? status.InstalledVersion is null ? ToolActivity.Installing : ToolActivity.Updating
        : status.State;

    /// <summary>What is on the disk and what version it is; <c>null</c> when nothing is installed.</summary>
    public string? InstalledVersion => status.InstalledVersion;

    /// <summary>Whether it is on the disk; not while it is still being installed.</summary>
    public bool IsInstalled => InstalledVersion is { } && State is not ToolActivity.Installing;

    public bool HasUpdate => State is ToolActivity.UpdateAvailable;
    public bool IsRunning => State is ToolActivity.Running;

    public bool IsBusy => State is ToolActivity.Installing or ToolActivity.Updating or ToolActivity.Uninstalling;
    public bool IsIdle => !IsBusy;
    public bool IsNotInstalled => State is ToolActivity.NotInstalled;
    public bool IsUpToDate => State is ToolActivity.Installed;

    /// <summary>The running job's progress, 0–1.</summary>
    public double Progress => status.Progress;

    /// <summary>True while uninstalling, which reports no progress.</summary>
    public bool IsIndeterminate => State is ToolActivity.Uninstalling;

    /// <summary>Whether the running job has a token to cancel.</summary>
    public bool CanCancel => IsBusy && job is not null && State is not ToolActivity.Uninstalling;

    public string ProgressText => Progress.ToString("P0", L.Culture);

    /// <summary>
    /// The newest release, the one an update would install; <c>null</c> when there is none.
    /// </summary>
    public ToolRelease? Latest => Entry.Releases.FirstOrDefault();

    /// <summary>The newest release's version label; empty when there is none.</summary>
    public string LatestVersionText => Latest is not { } r ? "" : VersionLabel(r.Version);

    /// <summary>What the row shows as its version: what is installed, or what installing would give.</summary>
    public string VersionText => InstalledVersion is { } installed ? VersionLabel(installed) : LatestVersionText;

    /// <summary>
    /// Whether the tool ships nightly builds, whose releases are told apart by their date.
    /// </summary>
    public bool IsNightly => Entry.Nightly;

    /// <summary>
    /// The row's state line: "Installed", "Update available 1.5.0" or the like.
    /// </summary>
    public string StatusText => State switch
    {
        ToolActivity.Installing => L.Format("tools.status.installing", ProgressText),
        ToolActivity.Updating => L.Format("tools.status.updating", ProgressText),
        ToolActivity.Uninstalling => L["tools.status.removing"],
        ToolActivity.UpdateAvailable => L.Format("tools.status.update", LatestVersionText),
        ToolActivity.Running => L["tools.status.running"],
        ToolActivity.Installed => L["tools.status.installed"],
        ToolActivity.Unavailable => L["tools.status.unavailable"],
        ToolActivity.RequiresWindows => L["tools.status.requiresWindows"],
        _ => L["status.notInstalled"],
    };

    /// <summary>The row's secondary label, like the app page's version line: what it is, in prose.</summary>
    public string ListStatusText => State == ToolActivity.Unavailable
        ? L["state.unavailable"]
        : StatusText;

    /// <summary>
    /// What a row reads out as one element: "Tray helper, 1.4.0, Update available 1.4.0", so a
    /// screen reader announces the name, version and state together.
    /// </summary>
    public string AutomationName => L.Format("tools.rowName", Name, VersionText, StatusText);

    public string PrimaryLabel => State switch
    {
        ToolActivity.NotInstalled => L["action.install"],
        ToolActivity.Unavailable => IsInstalled ? L["action.open"] : L["state.unavailable"],
        ToolActivity.RequiresWindows => L["tools.status.requiresWindows"],
        ToolActivity.UpdateAvailable => L["action.update"],
        ToolActivity.Installing or ToolActivity.Updating => L["action.cancel"],
        ToolActivity.Uninstalling => L["tools.status.removing"],
        _ => L["action.open"],
    };

    /// <summary>Whether the primary action is an update.</summary>
    public bool PrimaryIsUpdate => HasUpdate;

    /// <summary>Whether the primary action is an install.</summary>
    public bool PrimaryIsInstall => IsNotInstalled;

    /// <summary>Whether the primary action opens the installed app.</summary>
    public bool PrimaryIsOpen => IsInstalled && !HasUpdate && !IsBusy;

    public Command Primary { get; }

    /// <summary>The download size for this platform, or unavailable when there is no build for it.</summary>
    public string DownloadSizeText => Entry.AvailableOnPlatform ? Formatting.Bytes(Entry.DownloadBytes) : L["state.unavailable"];

    /// <summary>
    /// On disk: the size the installed copy reports, or the catalog's figure when it reports none.
    /// </summary>
    public string InstalledSizeText => Formatting.Bytes(status.InstalledBytes is > 0 ? status.InstalledBytes : Entry.InstalledBytes);

    public string PackageText => L[Entry.Package switch
    {
        ToolPackage.SingleExe => "tools.package.exe",
        ToolPackage.Installer => "tools.package.installer",
        _ => "tools.package.zip",
    }];

    public string PlatformText => Entry.Platform == WindowsX64 ? L["tools.platform.windows"] : Entry.Platform;

    /// <summary>The repository or homepage the app is published from, for the Source section.</summary>
    public string SourceText => Entry.SourceRepo is not { } uri
        ? ""
        : uri.Host + uri.AbsolutePath.TrimEnd('/');

    public bool HasSource => Entry.SourceRepo is not null;

    public string ReleasedText => Latest is not { } r ? "" : r.Date.ToString(DateFormat, L.Culture);

    /// <summary>The newest release's notes in the UI language, empty ones skipped.</summary>
    public IReadOnlyList<string> LatestNotes => Latest?.Notes
        .Select(n => n.Get(L.Language))
        .Where(n => !string.IsNullOrWhiteSpace(n))
        .ToList() ?? [];

    public bool HasLatestNotes => LatestNotes.Count > 0;

    public string WhatsNewTitle => L.Format("tools.whatsNew", LatestVersionText);

    /// <summary>Every release in the catalog, the installed and the newest one flagged.</summary>
    public IReadOnlyList<ToolReleaseItem> Releases => Entry.Releases.Select((r, i) =>
    {
        string version = VersionLabel(r.Version);
        string date = r.Date.ToString(DateFormat, L.Culture);
        List<string> notes = [.. r.Notes.Select(n => n.Get(L.Language))];
        // A release is flagged as installed by exact string match against the installed version,
        // and as newest by being first in the list.
        return new ToolReleaseItem(version, date, notes, r.Version == InstalledVersion, i == 0);
    }).ToList();

    public bool HasHistory => Entry.Releases.Count > 1;

    public Command OpenSource { get; }

    /// <summary>Whether its files can be taken down; a running tool is never taken away under you.</summary>
    public bool CanUninstall => IsInstalled && !IsBusy && !IsRunning;

    public bool ShowRunningHint => IsRunning;

    public string RunningHint => L.Format("tools.closeToUninstall", Name);

    /// <summary>Above the buttons while the question is asked; the command area shows one or the other.</summary>
    public string UninstallQuestion => L.Format("tools.uninstallQuestion", Name)
        + (status.UninstallCommand is { Length: > 0 } command ? "\n" + command : "");

    public bool ConfirmingUninstall
    {
        get => confirmingUninstall;
        // The flag can only be set while uninstalling is allowed; setting true on a busy or
        // running tool leaves it false.
        set => Set(ref confirmingUninstall, value && CanUninstall);
    }

    public Command AskUninstall { get; }
    public Command KeepInstalled { get; }
    public Command ConfirmUninstall { get; }

    private string problem = "";

    /// <summary>
    /// A nightly release is a build of a day, and a date is what tells one from another;
    /// showing its version would make two different days look like the same thing twice over.
    /// </summary>
    private string VersionLabel(string version)
    {
        // The label takes the date of the catalog release with this version. A nightly version not
        // in the catalog still shows as its raw version string.
        if (Entry.Nightly && Entry.Releases.FirstOrDefault(r => r.Version == version) is { } release)
        {
            // Only day and month, e.g. "11 May", since nightlies are told apart by day.
            return L.Format("tools.nightly", release.Date.ToString("d MMM", L.Culture));
        }

        return version;
    }

    /// <summary>The last failure, for the row to show; empty when there is none.</summary>
    public string Problem
    {
        get => problem;
        private set
        {
            // HasProblem is raised even when Set reports no change; this is harmless and keeps the
            // view in step.
            Set(ref problem, value);
            Raise(nameof(HasProblem));
        }
    }

    public bool HasProblem => Problem.Length > 0;

    private void RunPrimary()
    {
        // A second press while a job runs is a cancel, whatever the state shows.
        if (job is not null)
        {
            log.Debug($"tools: cancel {Id}");
            job.Cancel();
            return;
        }

        switch (State)
        {
            case ToolActivity.NotInstalled:
                _ = RunJobAsync("install", (progress, cancel) => service.InstallAsync(Id, progress, cancel));
                break;

            case ToolActivity.UpdateAvailable:
                _ = RunJobAsync("update", (progress, cancel) => service.UpdateAsync(Id, progress, cancel));
                break;

            case ToolActivity.Unavailable when IsInstalled:
                _ = OpenAsync();
                break;

            // Opening a tool that is already running still goes to the service.
            case ToolActivity.Installed or ToolActivity.Running:
                _ = OpenAsync();
                break;
        }
    }

    private async Task OpenAsync()
    {
        log.Debug($"tools: open {Id}");

        try
        {
            // Opening takes no token; it cannot be cancelled from the row.
            await service.OpenAsync(Id, CancellationToken.None);
            Problem = "";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Fail("open", ex);
        }

        // Refreshes even after a failure, since opening may have changed the running state.
        Refresh();
    }

    private async Task RunJobAsync(string what, Func<IProgress<double>, CancellationToken, Task> run)
    {
        // The token source exists before the job is queued, so Cancel works while the job is still
        // waiting.
        job = new CancellationTokenSource();
        Problem = "";
        ConfirmingUninstall = false;
        log.Debug($"tools: {what} {Id}");

        try
        {
            // Uninstalls skip the download queue and run at once; installs and updates queue
            // behind others when the page has a queue.
            if (what != "uninstall" && page.Downloads is { } queue)
            {
                queued = true;
                Refresh();
                // The return still runs the finally block, which clears the queued flag and
                // disposes the token source.
                await queue.RunToolAsync(this, () => Work(), job.Token);
                return;
            }

            await Work();
        }
        catch (OperationCanceledException)
        {
            log.Info($"tools: {what} {Id} cancelled");
        }
        catch (Exception ex)
        {
            Fail(what, ex);
        }
        finally
        {
            // The finally block runs whether the job succeeds, is cancelled or fails, so the row
            // always leaves its busy state.
            queued = false;
            job.Dispose();
            job = null;
            Refresh();
        }

        async Task Work()
        {
            // The job has left the queue, so State goes back to what the service reports from now
            // on.
            queued = false;
            // Progress callbacks only trigger a refresh; the value itself is read back from the
            // service status.
            await run(new Progress<double>(_ => Refresh()), job!.Token);
        }
    }

    private async Task UninstallAsync()
    {
        ConfirmingUninstall = false;
        await RunJobAsync("uninstall", (_, cancel) => service.UninstallAsync(Id, cancel));
    }

    private void Fail(string what, Exception ex)
    {
        log.Warn($"tools: {what} {Id} failed: {ex.Message}");
        Problem = Formatting.Problem(ex);
    }

    private void OpenSourceRepo()
    {
        if (Entry.SourceRepo is not { Scheme: "https" } uri)
        {
            return;
        }

        log.Debug($"tools: open source {uri}");

        try
        {
            // Only https links reach here. The shell opens the link in the default handler, and
            // the process handle, if any, is disposed right away.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Fail("open source", ex);
        }
    }

    /// <summary>Pick up the service's current status for this tool and tell the view.</summary>
    internal void Refresh()
    {
        status = service.StatusOf(Id);

        // A pending question to uninstall is dropped once uninstalling stops being allowed, e.g.
        // when the tool starts running. The backing field is written directly so the raise below
        // covers it.
        if (!CanUninstall)
        {
            confirmingUninstall = false;
        }

        // Everything that depends on the status, including the version the state line names.
        Raise(nameof(State), nameof(InstalledVersion), nameof(IsInstalled), nameof(HasUpdate), nameof(IsRunning),
            nameof(IsBusy), nameof(IsIdle), nameof(IsNotInstalled), nameof(IsUpToDate), nameof(Progress),
            nameof(IsIndeterminate), nameof(CanCancel), nameof(ProgressText), nameof(VersionText), nameof(StatusText),
            nameof(ListStatusText), nameof(AutomationName), nameof(PrimaryLabel), nameof(PrimaryIsUpdate), nameof(PrimaryIsInstall), nameof(PrimaryIsOpen),
            nameof(Releases), nameof(CanUninstall), nameof(ShowRunningHint), nameof(ConfirmingUninstall),
            nameof(InstalledSizeText), nameof(UninstallQuestion));
        // Each command's enabled state depends on status, so it is re-evaluated after the status
        // changes.
        Primary.Refresh();
        AskUninstall.Refresh();
        ConfirmUninstall.Refresh();
        page.OnToolChanged(this);
    }

    /// <summary>Cancel the running job, if any. No effect while nothing is going on.</summary>
    internal void Cancel() => job?.Cancel();
}
