/*
 * Shows every view in one headless window, bound to a view model from a shell that has been
 * started against the shared test hub server. Each view must lay out, and some must show the
 * expected text or controls. TestApp registers the program's real App as the assembly's Avalonia
 * test application, so views get its resources and styles. Show swaps the window content and
 * forces layout. Texts reads what the resulting visual tree displays. The run's data root is
 * deleted in the finally block.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Evnomex.Avalonia.Theming;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Avalonia.Views;
using Evnomex.Hub;
using Evnomex.Tests.Hub;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Evnomex.Tests.Views.TestApp))]

namespace Evnomex.Tests.Views;

/// <summary>The program's App, with its resources and styles, on the headless platform drawing with Skia.</summary>
public static class TestApp
{
    /// <summary>
    /// With headless drawing turned off, rendering goes through Skia, so real bitmaps such as the
    /// one in Png can be drawn and encoded.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Evnomex.Avalonia.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

public sealed class ViewsTests(StandInHub server) : IClassFixture<StandInHub>
{
    [AvaloniaFact]
    public async Task EveryViewShowsItsViewModel()
    {
        var hub = new HubServices(server.Config("evnomex-test-" + Guid.NewGuid().ToString("N")));
        try
        {
            var shell = new ShellViewModel(hub, "1.2.3");
            var window = new Window { Width = 1400, Height = 900 };
            window.Show();
            await shell.InitializeAsync();
            // First throws if the server's catalogue has no "lantern-keep" entry, which fails the
            // test early.
            var game = shell.Games.First(g => g.Id == "lantern-keep");

            Assert.Contains(shell.HubName, Texts(Show(window, new ShellView(false), shell)));
            Assert.Contains(game.Name, Texts(Show(window, new GameListView(), shell)));
            Assert.Contains(game.Name, Texts(Show(window, new LibraryView(), new LibraryPage(shell))));
            Assert.Contains(game.PrimaryLabel, Texts(Show(window, new GamePageView(), game)));
            Assert.Contains(game.Name, Texts(Show(window, new GameSettingsView(), game)));
            // An online realm's dot takes the success colour of the program's theme over the faint default.
            ThemeManager.Initialize(HubTheme.Load(new Uri("avares://Evnomex.Avalonia/Assets/Theme.json")), "dark");
            var online = Show(window, new GamePageView(), shell.Games.First(g => g.Id == "skyreach-online"));
            // Assert.Same checks that the fill is the exact brush from the theme resource, not
            // just an equal colour. Single requires exactly one ellipse with the "up" class.
            Assert.Same(online.FindResource("Lk.SuccessBrush"), online.GetVisualDescendants().OfType<Ellipse>().Single(e => e.Classes.Contains("up")).Fill);
            Show(window, new ToolsView(), shell.Tools);
            Show(window, new DownloadsView(), shell.Downloads);
            Show(window, new SettingsView(), new SettingsPage(shell));
            Show(window, new SignInView(), shell);
            Show(window, new FriendsView(), shell);
            // The PNG bytes stand in as a screenshot for the draft. The using disposes the draft
            // when the test ends.
            using var draft = new BugReportDraft(shell, game, Png(), true);
            Assert.NotNull(Show(window, new BugReportView(), draft).GetVisualDescendants().OfType<Evnomex.Avalonia.Controls.BugImageEditor>().SingleOrDefault());
            using var overlay = new OverlayViewModel(shell.Friends, () => { });
            var overlayView = (OverlayView)Show(window, new OverlayView(), overlay);
            Show(window, new OverlayToastView(), overlay);
            // The toast render for a count of 1 must come out 360 wide.
            Assert.Equal(360, overlayView.RenderToasts(1).Width);
            window.Close();
            shell.Shutdown();
        }
        finally
        {
            // This runs even when an assert throws, so no data folder is left behind.
            if (Directory.Exists(hub.DataRoot)) Directory.Delete(hub.DataRoot, true);
        }
    }

    /// <summary>
    /// The DataContext is set before the view joins the window, so the first layout already binds
    /// to the model. UpdateLayout measures and arranges at once, and IsArrangeValid confirms that
    /// this finished without error.
    /// </summary>
    private static Control Show(Window window, Control view, object? model)
    {
        view.DataContext = model;
        window.Content = view;
        window.UpdateLayout();
        Assert.True(view.IsArrangeValid);
        return view;
    }

    /// <summary>
    /// The sequence can contain null for TextBlocks that have no text. That does no harm to
    /// Contains checks for non-null strings.
    /// </summary>
    private static IEnumerable<string?> Texts(Control view) => view.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);

    /// <summary>
    /// Encodes a blank 8×8 render target as a small but valid PNG for the bug-report draft.
    /// </summary>
    private static byte[] Png()
    {
        using var bitmap = new RenderTargetBitmap(new PixelSize(8, 8));
        using var stream = new MemoryStream();
        bitmap.Save(stream, new PngBitmapEncoderOptions());
        return stream.ToArray();
    }
}
