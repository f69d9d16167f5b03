using System.Text.Json;
using Evnomex.Model;
using Evnomex.Net;

namespace Evnomex.Install;

/// <summary>
/// One install folder: the live tree in current, the version kept for rollback in previous, the
/// tree being built in staging, a rolled-back version in failed, and the state file beside them.
/// </summary>
public sealed class InstallLayout(string root, string? expectedBranch = null) {
    public string Root { get; } = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    public string Current => Path.Combine(Root, "current");
    public string Previous => Path.Combine(Root, "previous");
    public string Staging => Path.Combine(Root, "staging");
    public string Failed => Path.Combine(Root, "failed");
    public string Downloads => Path.Combine(Root, "downloads");
    public string StateFile => Path.Combine(Root, "install.json");
    /// <summary>The branch the folder belongs to ("stable" for the main line), or null when any may install here.</summary>
    public string? ExpectedBranch { get; } = expectedBranch;
    public bool IsInstalled => Directory.Exists(Current) && File.Exists(StateFile);

    public InstallState? LoadState() => File.Exists(StateFile)
        ? JsonSerializer.Deserialize<InstallState>(File.ReadAllBytes(StateFile), Json.Options) : null;

    // Written beside and renamed over the old file, so a crash leaves either state whole.
    public void SaveState(InstallState state) => WriteAtomic(StateFile, Json.Serialize(state));

    internal static void WriteAtomic(string path, byte[] bytes) {
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write)) {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        File.Move(path + ".tmp", path, overwrite: true);
    }
}

public sealed class InstallState {
    public string Version { get; set; } = "";
    public string? Branch { get; set; }
    public string Platform { get; set; } = "";
    /// <summary>SHA-256 of the archive the tree came from.</summary>
    public string Sha256 { get; set; } = "";
    public bool PendingConfirm { get; set; }
    public InstallState? Previous { get; set; }
    public List<string> MutablePaths { get; set; } = [];
    /// <summary>The tree's files (relative path → SHA-256), directories and links, as installed.</summary>
    public Dictionary<string, string> Files { get; set; } = [];
    public List<string> Directories { get; set; } = [];
    public Dictionary<string, string> Links { get; set; } = [];
    public Dictionary<string, PackState> Packs { get; set; } = [];
}

public sealed class PackState {
    public string Target { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>Files relative to Target → SHA-256.</summary>
    public Dictionary<string, string> Files { get; set; } = [];
    /// <summary>The pack's player-owned paths, relative to Current.</summary>
    public List<string> MutablePaths { get; set; } = [];
}

/// <summary>Called with a step name before each durable step of a transaction.</summary>
public delegate void CommitBoundary(string step);

public sealed class InstallOptions {
    public long DiskReserveBytes { get; init; } = 1073741824L;
    public Func<string, long> AvailableSpace { get; init; } = path => new DriveInfo(path).AvailableFreeSpace;
    public CommitBoundary? Boundary { get; init; }
}

public enum InstallPhase { Downloading, Scanning, Extracting }

public readonly record struct InstallProgress(InstallPhase Phase, TransferProgress Transfer);

/// <summary>Repaired is negative when the game was reinstalled instead.</summary>
public readonly record struct RepairResult(int Checked, int Repaired);
