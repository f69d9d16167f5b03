using Evnomex.Hub;
using Evnomex.Model;

namespace Evnomex.Avalonia.Tools;

/// <summary>
/// The tool service the Tools page drives: catalog, status, install, update, uninstall and open.
/// Behind an interface so the preview and tests never download anything or start a process.
/// </summary>
public interface IToolService
{
    /// <summary>
    /// The tool catalog; a tool that cannot run here carries <see cref="ToolEntry.AvailableOnPlatform"/> false.
    /// </summary>
    Task<IReadOnlyList<ToolEntry>> LoadAsync(System.Threading.CancellationToken cancel);

    /// <summary>Current status; an unknown tool is <see cref="ToolActivity.NotInstalled"/>.</summary>
    ToolStatus StatusOf(string id);

    /// <summary>
    /// Progress runs from 0 to 1; the status also moves through Installing or Updating, so
    /// listeners can follow either.
    /// </summary>
    Task InstallAsync(string id, IProgress<double> progress, System.Threading.CancellationToken cancel);
    Task UpdateAsync(string id, IProgress<double> progress, System.Threading.CancellationToken cancel);
    /// <summary>
    /// Uninstall and open report no progress; listeners follow the status instead.
    /// </summary>
    Task UninstallAsync(string id, System.Threading.CancellationToken cancel);
    Task OpenAsync(string id, System.Threading.CancellationToken cancel);

    /// <summary>Raised whenever a tool's status may have changed; listeners re-read <see cref="StatusOf"/>
    /// for that id.</summary>
    event System.Action<string>? StatusChanged;

    /// <summary>
    /// The most recently loaded catalog, or null when none is cached. Synchronous and network-free.
    /// </summary>
    IReadOnlyList<ToolEntry>? LoadCached() => null;
}
