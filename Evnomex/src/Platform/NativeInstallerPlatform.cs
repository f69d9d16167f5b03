/*
 * Answers IInstallerPlatform's host questions from the Windows registry and native loader, and
 * returns false or null off Windows. The compatibility-layer check first probes an ntdll export,
 * then a registry key across four hive and view pairs. It treats any probe failure as a positive
 * result.
 */
using System.Runtime.InteropServices; using System.Security.Principal; using Microsoft.Win32;
using Evnomex.Model;
namespace Evnomex.Platform;
public sealed partial class NativeInstallerPlatform : IInstallerPlatform
{
    public bool IsWindows => OperatingSystem.IsWindows();
    /// <summary>
    /// Off Windows it returns before touching Windows-only APIs; the token identity is disposed
    /// after the role check.
    /// </summary>
    public bool IsElevated { get { if (!OperatingSystem.IsWindows()) return false; using var identity = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); } }
    public bool IsCompatibilityLayer => IsWindows && CompatibilityLayer(ExportPresent, RegistryPresent);
    /// <summary>
    /// The probes come in as delegates so they can be swapped. The order is the export, then HKCU
    /// 64, HKCU 32, HKLM 64 and HKLM 32, stopping at the first hit. Any exception, such as ntdll
    /// failing to load, yields true.
    /// </summary>
    internal static bool CompatibilityLayer(Func<bool> export, Func<string, int, bool> registry) { try { if (export()) return true; foreach (var scope in new[]{"HKCU","HKLM"}) foreach (var view in new[]{64,32}) if (registry(scope, view)) return true; return false; } catch { return true; } }
    /// <summary>
    /// Loads ntdll only to look up the export by name, and frees the handle even if the lookup
    /// throws.
    /// </summary>
    private static bool ExportPresent() { if (!OperatingSystem.IsWindows()) return false; if (!NativeLibrary.TryLoad("ntdll.dll", out var handle)) throw new InvalidOperationException("native runtime unavailable"); try { return NativeLibrary.TryGetExport(handle, "wine_get_version", out _); } finally { NativeLibrary.Free(handle); } }
    /// <summary>
    /// Only whether the key exists matters; both the root and the subkey handles are disposed.
    /// </summary>
    private static bool RegistryPresent(string scope, int view) { if (!OperatingSystem.IsWindows()) return false; using var root = RegistryKey.OpenBaseKey(scope == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, view == 64 ? RegistryView.Registry64 : RegistryView.Registry32); using var wine = root.OpenSubKey(@"Software\Wine"); return wine != null; }
    /// <summary>
    /// The detection's key under the Uninstall list of HKLM (64-bit, then 32-bit view), then HKCU; null when none has
    /// it, and off Windows. Missing values read as "".
    /// </summary>
    public UninstallRegistration? Read(InstallerDetection detection) { if (!OperatingSystem.IsWindows() || detection.Key.Length == 0) return null; foreach (var (hive, view) in new[]{(RegistryHive.LocalMachine, RegistryView.Registry64),(RegistryHive.LocalMachine, RegistryView.Registry32),(RegistryHive.CurrentUser, RegistryView.Default)}) { using var root = RegistryKey.OpenBaseKey(hive, view); using var key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + detection.Key); if (key == null) continue; string Value(string name) => key.GetValue(name) as string ?? ""; return new(Value("DisplayName"), Value("Publisher"), Value("DisplayVersion"), Value("InstallLocation"), Value("UninstallString")); } return null; }
}
