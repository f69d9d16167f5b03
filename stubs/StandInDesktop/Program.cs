// Runs the launcher (its own Main, unchanged) with the stand-in overlay desktop in place of the Windows one.
using Evnomex.Avalonia.Overlay;

LauncherOverlay.Desktop = () => new StandIn.StandInDesktop();
return Evnomex.Avalonia.Program.Main(args);
