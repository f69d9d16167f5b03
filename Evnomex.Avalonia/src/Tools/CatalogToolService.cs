namespace Evnomex.Avalonia.Tools;

using System.Globalization;
using Evnomex.Hub;
using Evnomex.Model;

/// <summary>
/// The installable apps the page shows, read from the verified hub catalog through the tool
/// manager, which also downloads, installs and removes them.
/// </summary>
/// <param name="manager">Loads the catalog and downloads, installs and removes the verified artifacts.</param>
public sealed class CatalogToolService(ToolManager manager) : IToolService
{
    public event Action<string>? StatusChanged
    {
        // The event forwards to the manager, so handlers receive its tool ids and are held by the
        // manager, not by this service.
        add => manager.StatusChanged += value;
        remove => manager.StatusChanged -= value;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<ToolEntry>> LoadAsync(CancellationToken cancel)
    {
        return Entries(await manager.LoadAsync(cancel));
    }

    /// <inheritdoc/>
    public IReadOnlyList<ToolEntry>? LoadCached() => manager.LoadCached() is { } tools ? Entries(tools) : null;

    /// <summary>
    /// Every entry is built from the catalog; the platform, availability and sizes come from the
    /// manager's current state, read once here.
    /// </summary>
    private IReadOnlyList<ToolEntry> Entries(IEnumerable<VerifiedTool> tools) => tools.Select(t => new ToolEntry
    {
        Id = t.Catalog.Id,
        Name = t.Catalog.Name,
        Summary = t.Catalog.Summary,
        Description = t.Catalog.Description,
        Glyph = t.Catalog.Glyph,
        Icon = t.Catalog.Icon,
        // The catalog names a repository as "owner/repo"; a full https address is taken as it is.
        SourceRepo = t.Catalog.SourceRepo is not { } repo ? null
            : Uri.TryCreate(repo, UriKind.Absolute, out Uri? url) ? url : new Uri("https://github.com/" + repo),
        Platform = manager.Platform,
        Package = t.Catalog.Package switch
        {
            "singleExe" => ToolPackage.SingleExe,
            "installer" => ToolPackage.Installer,
            _ => ToolPackage.PortableZip,
        },
        AvailableOnPlatform = manager.StatusOf(t.Catalog.Id).Activity is not (ToolActivity.Unavailable or ToolActivity.RequiresWindows),
        DownloadBytes = t.Manifest.Files.TryGetValue(manager.Platform, out ReleaseFile? file) ? file.Bytes : 0,
        // A tool whose release did not verify lists no releases.
        Releases = t.Available ? [new ToolRelease(t.Manifest.Version, ReleaseDate(t.Manifest.Date), t.Manifest.ReleaseNotes is { } n ? [n] : [])] : [],
    }).ToArray();

    /// <summary>The manifest's date, or <c>MinValue</c> when it does not parse.</summary>
    private static DateOnly ReleaseDate(string value) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date)
            ? date
            : DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset stamp)
                ? DateOnly.FromDateTime(stamp.DateTime)
                : DateOnly.MinValue;

    public ToolStatus StatusOf(string id)
    {
        ToolSnapshot snapshot = manager.StatusOf(id);

        // Maps the manager's activity into the page's status; the status object carries the
        // activity as its state.
        return new ToolStatus(snapshot.Activity, snapshot.Version, snapshot.Progress, snapshot.InstalledBytes, snapshot.UninstallCommand);
    }

    public Task InstallAsync(string id, IProgress<double>? progress, CancellationToken cancel) => manager.InstallAsync(id, update: false, progress, cancel);

    public Task UpdateAsync(string id, IProgress<double>? progress, CancellationToken cancel) => manager.InstallAsync(id, update: true, progress, cancel);

    public Task UninstallAsync(string id, CancellationToken cancel) => manager.UninstallAsync(id, cancel);

    public Task OpenAsync(string id, CancellationToken cancel) => manager.OpenAsync(id, cancel);
}
