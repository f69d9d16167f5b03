/*
 * Splits an uninstall command string into arguments using the Windows shell's own parsing.
 */
using System.Runtime.InteropServices;
namespace Evnomex.Platform;
internal static class WindowsCommandLine
{
    [DllImport("shell32.dll",EntryPoint="CommandLineToArgvW",CharSet=CharSet.Unicode,SetLastError=true)] private static extern IntPtr CommandLineToArgvW(string command,out int count);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr pointer);
    internal static string[] Split(string command) { if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(); if (string.IsNullOrWhiteSpace(command)||command.Any(char.IsControl)) throw new InvalidDataException("invalid uninstall command"); var argv=CommandLineToArgvW(command,out var count); if (argv==IntPtr.Zero) throw new InvalidDataException("invalid uninstall command"); try { return Enumerable.Range(0,count).Select(i=>Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv,i*IntPtr.Size))!).ToArray(); } finally { LocalFree(argv); } }
}
