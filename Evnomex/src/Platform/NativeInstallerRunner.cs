/*
 * Starts an installer through the shell on Windows and reports its exit code asynchronously, first
 * passing the process id to an optional callback.
 */
using System.Diagnostics;
namespace Evnomex.Platform;
public sealed class NativeInstallerRunner(Action<int>? started = null, bool hidden = false) : IInstallerRunner
{
    /// <summary>
    /// The callback runs before waiting starts, so callers get the id while the installer is still
    /// running.
    /// </summary>
    public Task<int> RunAsync(string executable, IReadOnlyList<string> arguments) { if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(); var info = new ProcessStartInfo(executable) { UseShellExecute = true, Verb = "open", WorkingDirectory = Path.GetDirectoryName(executable)!, WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal }; foreach (var item in arguments) info.ArgumentList.Add(item); var process = Process.Start(info) ?? throw new InvalidOperationException("installer did not start"); started?.Invoke(process.Id); return Watch(process); }
    /// <summary>
    /// Disposes the process once it has exited and its exit code has been read.
    /// </summary>
    internal static async Task<int> Watch(Process process) { using (process) { await process.WaitForExitAsync(); return process.ExitCode; } }
}
