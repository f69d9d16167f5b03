using Evnomex.Hub;
using Evnomex.Model;

namespace Evnomex.Avalonia.Tools;

/// <summary>
/// One catalog tool. Name and text are localizable; <see cref="Id"/>, versions and sizes are identifiers
/// or measured values and are never translated.
/// </summary>
public sealed class ToolEntry
{
    public required string Id { get; init; }

    /// <summary>A theme-resource key such as <c>Icon.Panes</c>.</summary>
    public string Glyph { get; init; } = "Icon.Package";

    public required LocalizedText Name { get; init; }
    public required LocalizedText Summary { get; init; }
    public required LocalizedText Description { get; init; }
    public ToolIcon? Icon { get; init; }
    public System.Uri? SourceRepo { get; init; }

    /// <summary>
    /// Defaults to windows-x64 when a catalog entry does not name a platform.
    /// </summary>
    public string Platform { get; init; } = "windows-x64";

    public ToolPackage Package { get; init; }

    /// <summary>Download size and installed footprint in bytes; 0 when unknown.</summary>
    public long DownloadBytes { get; init; }

    /// <summary>
    /// Catalog figure, which may differ from the measured size carried in
    /// ToolStatus.InstalledBytes.
    /// </summary>
    public long InstalledBytes { get; init; }

    /// <summary>Releases, newest first.</summary>
    public IReadOnlyList<ToolRelease> Releases { get; init; } = [];

    /// <summary>A rolling build rather than a versioned release.</summary>
    public bool Nightly { get; init; }

    /// <summary>False when the tool cannot run on this machine.</summary>
    public bool AvailableOnPlatform { get; init; } = true;
}

/// <summary>
/// Version is an opaque string such as a semantic version or nightly.20261008; it is compared only
/// for equality, never ordered.
/// </summary>
public sealed record ToolRelease(
    string Version,
    DateOnly Date,
    IReadOnlyList<LocalizedText> Notes);

/// <summary>
/// What the service knows about one tool on this machine. Installing, Updating and Uninstalling are
/// the busy states, during which Progress carries a value from 0 to 1.
/// </summary>
public sealed record ToolStatus(
    ToolActivity State,
    string? InstalledVersion = null,
    double Progress = 0,
    long InstalledBytes = 0,
    string? UninstallCommand = null);

/// <summary>How a tool is shipped; PortableZip is the catalog's default.</summary>
public enum ToolPackage { PortableZip, SingleExe, Installer }
