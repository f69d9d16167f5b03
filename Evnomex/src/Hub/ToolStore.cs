/*
 * Starts tool executables directly as processes. The outer task completes once the process has
 * started, and the inner task completes when the process exits.
 */
namespace Evnomex.Hub;

using Evnomex.Install;
using Evnomex.Model;
using System.Diagnostics;

/// <summary>A catalog tool paired with its release manifest.</summary>
public sealed record VerifiedTool(CatalogTool Catalog, ReleaseManifest Manifest, bool Available = true);

/// <summary>Hub presentation state of a tool.</summary>
public sealed record ToolSnapshot(ToolActivity Activity, string? Version = null, double Progress = 0, long InstalledBytes = 0, string? UninstallCommand = null);

public sealed class NativeToolRuntime : IToolRuntime
{
   public bool IsRunning(InstallLayout layout) => InstallProcessGuard.IsRunning(layout);
   public Task<Task> StartAsync(string executable, IReadOnlyList<string> arguments, string workingDirectory) {
      var info = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = workingDirectory };
      // Each argument is added on its own, so the runtime quotes it and no manual escaping is
      // needed.
      foreach (var argument in arguments) info.ArgumentList.Add(argument);
      // A null process makes this method throw at once, rather than return a faulted task.
      return Task.FromResult(WaitAsync(Process.Start(info) ?? throw new InvalidOperationException("tool could not start")));
   }
   internal static async Task WaitAsync(Process process) {
      // The process is disposed after exit, even when the exit-code check throws.
      using (process) {
         await process.WaitForExitAsync();
         if (process.ExitCode != 0) throw new InvalidOperationException("tool exited unsuccessfully");
      }
   }
}
