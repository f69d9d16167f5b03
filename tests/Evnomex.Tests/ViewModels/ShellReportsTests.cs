/*
 * Tests three shell features against the StandInHub server: the startup news pop-up, the staged
 * launcher update, and a bug report sent with an annotated screenshot. Each test starts a guest
 * shell through StartAsync. The bug report test draws on the screenshot in a headless window,
 * sends the report twice in a row, and then reads the server's report list and stored image to
 * check that exactly one annotated report arrived.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evnomex.Avalonia.Controls;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Avalonia.Views;
using Evnomex.Hub;
using Evnomex.Tests.Hub;
using Xunit;

namespace Evnomex.Tests.ViewModels;

/// <summary>The shell's news pop-up, launcher update and bug report against the stand-in.</summary>
public sealed class ShellReportsTests(StandInHub server) : IClassFixture<StandInHub>
{
    /// <summary>
    /// The unique app id gives each test its own settings. It is also appended to the bug report
    /// title so that the report can be found on the shared server.
    /// </summary>
    private readonly string appId = "evnomex-test-" + Guid.NewGuid().ToString("N");
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    /// <summary>A started shell of a guest who answered the crash question, so nothing covers the library.</summary>
    private async Task<ShellViewModel> StartAsync(Action<HubSettings>? settings = null)
    {
        var hub = server.Hub(SelfUpdateTests.Config(server, appId));
        hub.Settings.Account = "guest";
        // With the crash-report choice already made, no question covers the library at start.
        hub.Settings.CrashReports = false;
        settings?.Invoke(hub.Settings);
        var shell = new ShellViewModel(hub, "1.0.0");
        await shell.InitializeAsync();
        return shell;
    }

    /// <summary>
    /// The handler is attached before the first check, so a change between the check and the
    /// subscription cannot be missed. RunContinuationsAsynchronously keeps the awaiting code out of
    /// the PropertyChanged handler. The wait fails after 30 seconds.
    /// </summary>
    private static Task Until(INotifyPropertyChanged source, Func<bool> done)
    {
        var reached = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        source.PropertyChanged += (_, _) => { if (done()) reached.TrySetResult(); };
        if (done()) reached.TrySetResult();
        return reached.Task.WaitAsync(TimeSpan.FromSeconds(30), Cancel);
    }

    [AvaloniaFact]
    public async Task StartupNewsShowsOnlyUnseenItems()
    {
        var first = await StartAsync();
        Assert.True(first.NewsOpen);
        while (first.HasNextNews) first.NextNews.Execute(null);
        first.Shutdown();

        var again = await StartAsync();
        Assert.False(again.NewsOpen);
        Assert.True(again.HasNewsHighlights);
        again.Shutdown();

        // One item the user has not seen yet is the only one shown.
        var seen = new List<string>();
        // The seen ids are copied before the second one is removed, so the test knows which item
        // should now be the only unseen one, shown as "1 / 1".
        var shell = await StartAsync(s => { seen.AddRange(s.SeenNewsIds); s.SeenNewsIds.RemoveAt(1); });
        Assert.True(shell.NewsOpen);
        Assert.Equal("1 / 1", shell.NewsPosition);
        Assert.Equal(seen[1], shell.CurrentNews!.Identity);
        shell.Shutdown();
    }

    [AvaloniaFact]
    public async Task LauncherUpdateIsStagedAndOfferedInTheBell()
    {
        var shell = await StartAsync();
        await Until(shell, () => shell.UpdateState is HubUpdateState.Ready or HubUpdateState.Failed);
        Assert.Equal(HubUpdateState.Ready, shell.UpdateState);
        Assert.Equal("1.1.0", shell.HubUpdate);
        Assert.Contains(shell.Notifications, n => n.IsUpdate && n.Action == shell.RestartToUpdate);
        shell.Shutdown();
    }

    [AvaloniaFact]
    public async Task BugReportWithAnnotatedScreenshotReachesTheStandInOnce()
    {
        var shell = await StartAsync(s => s.SeenNewsIds.Add("none"));
        shell.CloseNews.Execute(null);
        shell.OnBugScreenshot("lantern-keep", WhitePng(160, 120));
        // Runs the dispatcher's pending jobs, so that the draft posted for the screenshot exists
        // before it is read.
        Dispatcher.UIThread.RunJobs();
        var draft = shell.BugDraft!;
        Assert.Equal("lantern-keep", draft.Game?.Id);

        var window = new Window { Width = 1000, Height = 800, Content = new BugReportView { DataContext = draft } };
        window.Show();
        window.UpdateLayout();
        var editor = window.GetVisualDescendants().OfType<BugImageEditor>().Single();
        // Converts points in the editor's own coordinates into window coordinates, where the
        // headless mouse input is delivered.
        Point At(double x, double y) => editor.TranslatePoint(new Point(x, y), window)!.Value;
        // A drag with the starting tool, then an arrow, then a text label "here". Together they
        // leave non-white pixels on the white image.
        window.MouseDown(At(10, 10), MouseButton.Left);
        window.MouseMove(At(60, 40));
        window.MouseUp(At(60, 40), MouseButton.Left);
        draft.Arrow.Execute(null);
        window.MouseDown(At(80, 80), MouseButton.Left);
        window.MouseUp(At(120, 30), MouseButton.Left);
        draft.Text.Execute(null);
        draft.AnnotationText = "here";
        window.MouseDown(At(20, 70), MouseButton.Left);
        window.MouseUp(At(20, 70), MouseButton.Left);

        var title = "Wall flickers " + appId;
        draft.Title = title;
        draft.Description = "The east wall flickers at dusk.";
        Assert.True(draft.CanSend);
        // A second press while the first send runs sends nothing more.
        draft.Send.Execute(null);
        draft.Send.Execute(null);
        await Until(draft, () => !draft.Sending);
        Assert.Null(shell.BugDraft);
        window.Close();
        shell.Shutdown();

        var reports = JsonNode.Parse(await server.Http.GetStringAsync(server.Url + "/dev/reports", Cancel))!["bugs"]!.AsArray();
        var report = Assert.Single(reports, r => (string?)r!["title"] == title)!;
        Assert.Equal("lantern-keep", (string?)report["game"]);
        Assert.Equal("1.0.0", (string?)report["version"]);
        var png = await server.Http.GetByteArrayAsync($"{server.Url}/dev/bug-reports/{report["id"]}/screenshot", Cancel);
        using var received = new Bitmap(new MemoryStream(png));
        // The stored screenshot keeps the source size of 160 by 120 pixels. More than 100 marked
        // pixels shows the annotations were drawn into it.
        Assert.Equal(new PixelSize(160, 120), received.PixelSize);
        Assert.True(MarkedPixels(received) > 100);
    }

    private static byte[] WhitePng(int width, int height)
    {
        // Renders a solid white image and encodes it as PNG, so any pixel that is not white
        // afterwards must have come from an annotation.
        using var bitmap = new RenderTargetBitmap(new PixelSize(width, height));
        using (var context = bitmap.CreateDrawingContext()) context.FillRectangle(Brushes.White, new Rect(0, 0, width, height));
        using var stream = new MemoryStream();
        bitmap.Save(stream, new PngBitmapEncoderOptions());
        return stream.ToArray();
    }

    /// <summary>Pixels that are no longer white.</summary>
    private static int MarkedPixels(Bitmap bitmap)
    {
        var size = bitmap.PixelSize;
        // Four bytes per pixel, so a 160 by 120 image needs 76800 bytes and each row is 640 bytes
        // wide.
        var data = new byte[size.Width * size.Height * 4];
        // The array is pinned so that the address passed to CopyPixels stays valid while it
        // writes.
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try { bitmap.CopyPixels(new PixelRect(size), handle.AddrOfPinnedObject(), data.Length, size.Width * 4); }
        finally { handle.Free(); }
        // A pixel counts as marked when any of its first three channels is below 200. The fourth
        // byte is not checked.
        return data.Chunk(4).Count(p => p[0] < 200 || p[1] < 200 || p[2] < 200);
    }
}
