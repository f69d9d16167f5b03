using Avalonia.Controls;
using Evnomex.Avalonia.Input;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.Overlay;
using Evnomex.Avalonia.Theming;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Platform;

namespace Evnomex.Avalonia.Views;

/// <summary>
/// The main window. It has no system title bar: ShellView draws its own, with the window buttons.
/// The content is built anew for a language or theme change, since Tr texts are read once per view.
/// </summary>
public sealed class ShellWindow : Window
{
    private readonly ShellViewModel shell;
    private GamepadNavigator? navigator;
    private LauncherOverlay? overlay;

    public ShellWindow(ShellViewModel shell)
    {
        this.shell = shell;
        DataContext = shell;
        Title = shell.HubName;
        Width = 1280;
        Height = 800;
        MinWidth = 960;
        MinHeight = 600;
        // BorderOnly keeps the resize border and drops the caption.
        WindowDecorations = WindowDecorations.BorderOnly;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        shell.LanguageChanged = Rebuild;
        shell.ConsoleModeChanged = () => { ApplyConsoleMode(); Rebuild(); };
        ApplyConsoleMode();
        Rebuild();
        Opened += OnOpened;
        Closing += (_, _) =>
        {
            // The overlay goes first: the navigator disposes the controller input they share.
            overlay?.Dispose();
            navigator?.Dispose();
            shell.Shutdown();
        };
    }

    /// <summary>The shell view for the current language: its fonts, its direction and its texts.</summary>
    private void Rebuild()
    {
        var language = Localizer.Current.Language;
        ThemeManager.ApplyLocaleFonts(language);
        FlowDirection = LocaleTypography.Direction(language);
        Content = new ShellView { DataContext = shell };
        overlay?.Rebuild();
    }

    /// <summary>Console mode fills the screen; the desktop shell is a normal window.</summary>
    private void ApplyConsoleMode() =>
        WindowState = shell.IsConsoleMode ? WindowState.FullScreen : WindowState.Normal;

    private async void OnOpened(object? sender, EventArgs e)
    {
        // One controller input for both; while the overlay is open it reads the pad, not the navigator.
        var pad = GamepadInput.Open();
        overlay = LauncherOverlay.Desktop() is { } desktop ? new LauncherOverlay(shell, desktop, pad) : null;
        navigator = new GamepadNavigator(this, shell, pad, shell.Hub.Log) { Suspend = () => overlay?.Model.IsOpen == true };
        await shell.InitializeAsync();
        // Reports queued by an earlier run go out once the user has agreed to send them.
        if (shell.CrashReportsOn) _ = shell.SendCrashReportsAsync();
        // The Steam entries are checked against the games, so only after the first catalog.
        await shell.InitializeSteamAsync();
    }
}
