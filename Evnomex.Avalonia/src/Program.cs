using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Hub;

namespace Evnomex.Avalonia;

internal static class Program
{
    private static readonly TimeSpan PlayPoll = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// One launcher runs per user. Started with play options ("--play &lt;game&gt;", a Steam entry's) while
    /// another runs, this process hands the request over and follows the game until it ends (PlayRelay);
    /// started alone with them, it plays the game itself and closes when the game exits.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var play = PlayRelay.GameOf(args);
        var dataRoot = HubServices.DataRootOf(HubConfig.Load());
        using var instance = PlayRelay.Claim(dataRoot);
        if (instance is null && play is not null) return PlayRelay.HandOverAsync(dataRoot, play, PlayPoll).GetAwaiter().GetResult();
        IDisposable? requests = null;
        var code = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, lifetime => lifetime.Startup += (_, _) =>
        {
            if (lifetime.MainWindow?.DataContext is not ShellViewModel shell) return;
            // An unhandled exception is queued as a crash report unless the user declined; queued
            // reports go out at a start once the user agreed.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (shell.Hub.Settings.CrashReports != false && e.ExceptionObject is Exception error) shell.Hub.Crashes.Record(error, shell.HubVersion);
            };
            if (instance is not null)
                requests = PlayRelay.Listen(dataRoot, PlayPoll, request =>
                    Dispatcher.UIThread.Post(() => _ = shell.RunPlayRequestAsync(request.GameId, false, request)));
            if (play is not null) _ = shell.RunPlayRequestAsync(play, true);
        });
        requests?.Dispose();
        return code;
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont();
}
