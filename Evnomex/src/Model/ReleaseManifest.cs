namespace Evnomex.Model;

/// <summary>A signed release of a game, add-on, tool or the launcher.</summary>
public sealed class ReleaseManifest
{
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>Null means "stable".</summary>
    public string? Branch { get; set; }
    /// <summary>Rises with every signed manifest; a lower one than cached is a rollback.</summary>
    public long Serial { get; set; }
    /// <summary>"yyyy-MM-dd" or a full date and time.</summary>
    public string Date { get; set; } = "";
    public LocalizedText? ReleaseNotes { get; set; }
    /// <summary>Keyed by platform ("windows-x64", "linux-x64" ...) or, for an add-on, by flavour file key or "any".</summary>
    public Dictionary<string, ReleaseFile> Files { get; set; } = new();
    /// <summary>Keyed by pack id.</summary>
    public Dictionary<string, ReleaseFile> Packs { get; set; } = new();
    /// <summary>Only an add-on's manifest has it.</summary>
    public AddonRelease? Addon { get; set; }
}

/// <summary>The host game an add-on installs into, and per host flavour id the key of its file in Files.</summary>
public sealed class AddonRelease
{
    public string Host { get; set; } = "";
    public Dictionary<string, AddonFlavour> Flavours { get; set; } = new();
}

public sealed class AddonFlavour
{
    public string File { get; set; } = "";
    /// <summary>The host versions it was made for (see HostDetector.IsCompatible); null or empty means any.</summary>
    public List<string>? HostVersions { get; set; }
}

public sealed class ReleaseFile
{
    /// <summary>Archive or installer name, relative to the manifest's URL; it is also the staged file's name.</summary>
    public string File { get; set; } = "";
    /// <summary>Lowercase hex.</summary>
    public string Sha256 { get; set; } = "";
    public long Bytes { get; set; }
    /// <summary>Non-null for a split archive: the parts joined in order give the archive File, Sha256 and Bytes describe.</summary>
    public List<ReleaseFilePart>? Parts { get; set; }
    /// <summary>Player-owned paths an update keeps.</summary>
    public List<string>? MutablePaths { get; set; }
    /// <summary>The executable, relative to the install location.</summary>
    public string Entry { get; set; } = "";
    /// <summary>Non-null when File is an installer to run rather than an archive.</summary>
    public InstallerSpec? Installer { get; set; }
}

public sealed class ReleaseFilePart
{
    /// <summary>Relative to the manifest's URL.</summary>
    public string File { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Bytes { get; set; }
}

public sealed class InstallerSpec
{
    public InstallerDetection Detection { get; set; } = new();
    public List<string> Args { get; set; } = new();
    public bool OpenAfterInstall { get; set; }
}

/// <summary>The Windows uninstall entry an installer leaves: its key name under ...\CurrentVersion\Uninstall and the exact name and publisher.</summary>
public sealed class InstallerDetection
{
    public string Key { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Publisher { get; set; } = "";
}
