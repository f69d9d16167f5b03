/*
 * Describes host checks and the read of one installer's uninstall entry.
 */
using Evnomex.Model;

namespace Evnomex.Platform;

public sealed record UninstallRegistration(string DisplayName, string Publisher, string DisplayVersion, string InstallLocation, string UninstallString);

public interface IInstallerPlatform
{
    bool IsWindows { get; }
    /// <summary>
    /// Defaults to false for implementations that don't override it.
    /// </summary>
    bool IsElevated => false;
    bool IsCompatibilityLayer { get; }
    UninstallRegistration? Read(InstallerDetection detection);
}
