using Evnomex.Install;
using Evnomex.Platform;

namespace Evnomex.Hub;

/// <summary>
/// Stable nine-value state machine for the tool lifecycle.
/// </summary>
public enum ToolActivity {
  NotInstalled,
  Installing,
  Installed,
  UpdateAvailable,
  Updating,
  Running,
  Uninstalling,
  Unavailable,
  RequiresWindows,
}

/// <summary>
/// Port for the tool runtime.
/// </summary>
public interface IToolRuntime {
  bool IsRunning(InstallLayout layout);
  /// <summary>
  /// The outer task completes once the process has started; the inner task completes when it exits,
  /// so callers can await launch and exit separately.
  /// </summary>
  Task<Task> StartAsync(string executable, IReadOnlyList<string> arguments, string workingDirectory);
}
