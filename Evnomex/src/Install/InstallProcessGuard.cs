/*
 * Reports whether any running process executes from an install's current release directory.
 * IsRunning collects the file names found under that directory and matches them against running
 * process names. For each match it checks the main module path, and on Linux the script path,
 * against the directory. Resolve turns both into canonical paths before the comparison. Whenever a
 * path cannot be resolved, or a live process cannot be inspected, the answer is that something is
 * running.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Evnomex.Install;

internal static class InstallProcessGuard
{
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, System.Text.StringBuilder path, uint size, uint flags);
    [DllImport("libc", EntryPoint = "realpath", SetLastError = true)]
    private static extern nint RealPath([MarshalAs(UnmanagedType.LPUTF8Str)] string path, nint buffer);
    [DllImport("libc", EntryPoint = "free")]
    private static extern void Free(nint pointer);

    internal static bool IsRunning(InstallLayout layout)
    {
        if (!Directory.Exists(layout.Current)) return false;
        // An unresolvable release directory is treated as in use rather than guessed about.
        if (Resolve(layout.Current) is null) return true;
        // Reparse points are skipped, so names come only from entries that are really inside the
        // release.
        var names = CandidateNames(Directory.EnumerateFiles(layout.Current, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }), OperatingSystem.IsWindows());
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // HasExited is checked again after a match, so a process that ended during the
                // check does not count.
                try { if (!names.Contains(process.ProcessName) || process.HasExited) continue; if ((CandidateBlocksMutation(layout.Current, process.MainModule?.FileName, Resolve) || Script(process) is { } script && CandidateBlocksMutation(layout.Current, script, Resolve)) && !process.HasExited) return true; continue; }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException) { try { if (process.HasExited) continue; } catch (Exception exited) when (exited is Win32Exception or InvalidOperationException or NotSupportedException) { } return true; }
            }
        }
        return false;
    }
    /// <summary>
    /// A script started through its #! line runs as its interpreter, with the script's path as the
    /// first argument; on Linux that path tells whether the process runs from the release.
    /// </summary>
    private static string? Script(Process process)
    {
        if (!OperatingSystem.IsLinux()) return null;
        // cmdline holds NUL-separated arguments, so "/usr/bin/python3\0/opt/app/current/run.py\0"
        // yields "/opt/app/current/run.py".
        try { return File.ReadAllText($"/proc/{process.Id}/cmdline").Split('\0') is [_, var script, ..] && Path.IsPathFullyQualified(script) && File.Exists(script) ? script : null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }
    internal static HashSet<string> CandidateNames(IEnumerable<string> files, bool windows)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Windows process names drop ".exe". Unix names may be cut to 15 characters, so
        // "evnomex-updater-daemon" also adds "evnomex-updater".
        foreach (var file in files) { var full = Path.GetFileName(file); names.Add(full); if (!windows) { names.Add(Path.GetFileNameWithoutExtension(full)); if (full.Length > 15) names.Add(full[..15]); } else if (full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) names.Add(full[..^4]); }
        return names;
    }
    internal static bool CandidateBlocksMutation(string root, string? executable, Func<string, string?> resolve)
    {
        var resolvedRoot = resolve(root); var resolvedExecutable = executable is null ? null : resolve(executable);
        if (resolvedRoot is null || resolvedExecutable is null) return true;
        // The trailing separator keeps "/opt/app/current2/x" from matching root
        // "/opt/app/current".
        var prefix = resolvedRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return resolvedExecutable.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
    internal static string? Resolve(string path)
    {
        // Access 0 with sharing 7 opens without locking, 3 is OPEN_EXISTING, and 0x02000000 allows
        // directories. Flag 2 asks for the NT volume name, and a size at or above capacity means
        // the buffer was too small.
        if (OperatingSystem.IsWindows()) { using var handle = CreateFileW(path, 0, 7, 0, 3, 0x02000000, 0); if (handle.IsInvalid) return null; var builder = new System.Text.StringBuilder(32768); var size = GetFinalPathNameByHandleW(handle, builder, (uint)builder.Capacity, 2); return size > 0 && size < builder.Capacity ? builder.ToString() : null; }
        // With a null buffer realpath allocates the result, which must be freed here. A zero
        // pointer means the path could not be resolved.
        nint pointer = RealPath(path, 0); if (pointer == 0) return null; try { return Marshal.PtrToStringUTF8(pointer); } finally { Free(pointer); }
    }
}
