using System.Text.Json;
using Evnomex.Model;

namespace Evnomex.Install;

/// <summary>
/// Swaps whole trees into current. A journal beside the state file holds the state to reach and
/// which folder comes in (source) and where the replaced tree goes (displaced). Every step after
/// it is written can be repeated, so the next exclusive Acquire finishes a swap a crash cut short.
/// </summary>
public static class InstallTransaction {
    private sealed record Journal(InstallState State, string Source, string Displaced);

    private static string JournalFile(InstallLayout layout) => layout.StateFile + ".commit";

    /// <summary>
    /// A lock file shared by readers that only settle state and held alone by anything that
    /// changes trees; it works across launcher processes. A busy folder throws IOException.
    /// </summary>
    public static IDisposable Acquire(InstallLayout layout, bool exclusive) {
        Directory.CreateDirectory(layout.Root);
        var lockFile = new FileStream(layout.StateFile + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
            exclusive ? FileShare.None : FileShare.ReadWrite);
        try {
            if (exclusive && File.Exists(JournalFile(layout)))
                Finish(layout, JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(JournalFile(layout)), Json.Options)!, null);
        } catch {
            lockFile.Dispose();
            throw;
        }
        return lockFile;
    }

    /// <summary>
    /// Brings the staged tree in. With keepPrevious the replaced tree stays in previous until
    /// Confirm or Rollback; otherwise it is deleted once the state is saved, if it holds only
    /// the old install's own files.
    /// </summary>
    public static void Commit(InstallLayout layout, InstallState state, InstallState? old, CancellationToken cancel,
        CommitBoundary? boundary, bool keepPrevious) {
        cancel.ThrowIfCancellationRequested();
        // A previous tree left from an earlier update goes first, and only when it is fully owned.
        if (Directory.Exists(layout.Previous)) {
            InstallOwnership.EnsureOwnedTree(layout.Previous, old?.Previous, old?.MutablePaths, null);
            GameInstaller.DeleteDirectory(layout.Previous);
        }
        bool replaces = old is not null && Directory.Exists(layout.Current);
        state.PendingConfirm = replaces && keepPrevious;
        state.Previous = replaces && keepPrevious ? old : null;
        if (state.Previous is not null) state.Previous.Previous = null;
        boundary?.Invoke("journal");
        InstallLayout.WriteAtomic(JournalFile(layout), Json.Serialize(new Journal(state, "staging", "previous")));
        // The journal now owns the staged tree, so a failing caller's cleanup leaves it alone.
        File.Delete(StagingOwnership.Marker(layout.Staging));
        Finish(layout, new Journal(state, "staging", "previous"), boundary);
        if (replaces && !keepPrevious) DeleteOwned(layout.Previous, old, state.MutablePaths);
    }

    /// <summary>Brings previous back into current; the failed tree moves to failed.</summary>
    public static void Rollback(InstallLayout layout, InstallState failed, InstallState previous, CommitBoundary? boundary) {
        previous.PendingConfirm = false;
        previous.Previous = null;
        // Player files made while the failed version ran go back with the previous one.
        previous.MutablePaths = InstallOwnership.Effective(previous.MutablePaths, null, failed.MutablePaths);
        boundary?.Invoke("journal");
        InstallLayout.WriteAtomic(JournalFile(layout), Json.Serialize(new Journal(previous, "previous", "failed")));
        Finish(layout, new Journal(previous, "previous", "failed"), boundary);
        DeleteOwned(layout.Failed, failed, previous.MutablePaths);
    }

    // A replaced tree goes once it holds only its owner's files; player data keeps it in place.
    private static void DeleteOwned(string dir, InstallState? owner, List<string> mutablePaths) {
        try {
            InstallOwnership.EnsureOwnedTree(dir, owner, mutablePaths, null);
            GameInstaller.DeleteDirectory(dir);
        } catch (InvalidDataException) {
        }
    }

    private static void Finish(InstallLayout layout, Journal journal, CommitBoundary? boundary) {
        var source = Path.Combine(layout.Root, journal.Source);
        var displaced = Path.Combine(layout.Root, journal.Displaced);
        if (Directory.Exists(source)) {
            if (Directory.Exists(layout.Current)) {
                boundary?.Invoke("displace");
                Directory.Move(layout.Current, displaced);
            }
            // Player-owned paths move from the replaced tree into the new one, replacing what the
            // archive shipped there.
            foreach (var rel in journal.State.MutablePaths.Concat(journal.State.Packs.Values.SelectMany(p => p.MutablePaths))) {
                string from = Path.Combine(displaced, rel), to = Path.Combine(source, rel);
                if (!File.Exists(from) && !Directory.Exists(from)) continue;
                boundary?.Invoke("carry");
                if (Directory.Exists(to)) GameInstaller.DeleteDirectory(to);
                else if (File.Exists(to)) File.Delete(to);
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                if (Directory.Exists(from)) Directory.Move(from, to);
                else File.Move(from, to);
            }
            boundary?.Invoke("current");
            Directory.Move(source, layout.Current);
        }
        boundary?.Invoke("state");
        layout.SaveState(journal.State);
        File.Delete(JournalFile(layout));
    }
}

public static class PackTransaction {
    /// <summary>
    /// Moves the staged pack files into target and records the pack. A protected path (relative
    /// to target) that already exists is the player's and keeps its file. The state is saved
    /// after the files are placed, so a crash leaves the pack recorded as it was before.
    /// </summary>
    public static void Commit(InstallLayout layout, string packId, string staging, string target, string sha256,
        Dictionary<string, string> files, CancellationToken cancel, CommitBoundary? boundary,
        List<string> packPaths, List<string> protect) {
        var state = layout.LoadState() ?? throw new InvalidOperationException("the game is not installed");
        foreach (var rel in files.Keys) {
            cancel.ThrowIfCancellationRequested();
            var path = Path.Combine(target, rel);
            if (File.Exists(path) && protect.Any(p => InstallOwnership.Overlaps(p, rel))) continue;
            boundary?.Invoke("file");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Move(Path.Combine(staging, rel), path, overwrite: true);
        }
        state.Packs[packId] = new PackState { Target = target, Sha256 = sha256, Files = files, MutablePaths = packPaths };
        boundary?.Invoke("state");
        layout.SaveState(state);
    }
}
