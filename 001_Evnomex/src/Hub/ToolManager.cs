using Evnomex.Platform;

namespace Evnomex.Hub;

/// <summary>
/// The catalog's tools on this machine: the verified tool catalog, each tool's state, and installing,
/// updating, removing and opening them. Null parts pick the native tool runtime, installer platform
/// and runner and the system clock, as InstallerTools takes them.
/// </summary>
public sealed class ToolManager(HubServices hub, IToolRuntime? runtime = null, IInstallerPlatform? platform = null, IInstallerRunner? runner = null, TimeProvider? time = null)
{
    /// <summary>Raised with a tool's id when its state changed.</summary>
    public event Action<string>? StatusChanged;

    /// <summary>The platform whose release file the tools install, e.g. "windows-x64".</summary>
    public string Platform => hub.Platform;

    // [H] replaces the members below: the verified catalog, the tools' states and their jobs. Until
    // then there is no cached catalog and every tool reads as not installed.
    public Task<IReadOnlyList<VerifiedTool>> LoadAsync(CancellationToken cancel) => throw new NotImplementedException("[H] tool catalog");
    public IReadOnlyList<VerifiedTool>? LoadCached() => null;
    public ToolSnapshot StatusOf(string id) => new(ToolActivity.NotInstalled);
    public Task InstallAsync(string id, bool update, IProgress<double>? progress, CancellationToken cancel) => throw new NotImplementedException("[H] tool installs");
    public Task UninstallAsync(string id, CancellationToken cancel) => throw new NotImplementedException("[H] tool removal");
    public Task OpenAsync(string id, CancellationToken cancel) => throw new NotImplementedException("[H] opening tools");
}
