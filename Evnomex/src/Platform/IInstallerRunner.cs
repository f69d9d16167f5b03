namespace Evnomex.Platform;

/// <summary>
/// Runs an installer executable with the supplied arguments and returns its exit code.
/// </summary>
public interface IInstallerRunner
{
    /// <summary>
    /// The result is the installer's raw exit code; interpreting success or failure is left to the
    /// caller.
    /// </summary>
    Task<int> RunAsync(string executable, IReadOnlyList<string> arguments);
}
