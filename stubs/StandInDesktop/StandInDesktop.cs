// Stands in for the Windows desktop under the in-game overlay (Win32OverlayDesktop: user32 hot keys, windows,
// layered windows), which these machines lack. The stand-in game (stubs/StandInGame) is a console program, so
// this desktop opens a window for it: every running process of a game whose command line names
// StandInGame.dll gets one, titled after it. The shortcut is heard while that window has the keyboard;
// processes are found in /proc; focus (X11's input focus), opacity, click-through and the toast window are the launcher's own
// Avalonia windows, found by their native handles.
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Evnomex.Platform;

namespace StandIn;

public sealed class StandInDesktop : IOverlayDesktop
{
    private readonly Dictionary<int, Window> games = [];
    private (OverlayShortcut Shortcut, Action Pressed)? registered;
    private Window? toasts;
    private nint focused;

    public bool CompositionAvailable => true;

    /// <summary>The active window of this program, else the one last given the focus.</summary>
    public nint Foreground => Open().FirstOrDefault(w => w.IsActive) is { } active ? Handle(active) : focused;

    public string Presentation(GameWindow window) => "windowed";

    public bool Register(OverlayShortcut shortcut, Action pressed)
    {
        registered = (shortcut, pressed);
        return true;
    }

    public void Unregister() => registered = null;

    public IEnumerable<int> ProcessTree(int root)
    {
        var parents = new Dictionary<int, List<int>>();
        foreach (var folder in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(folder), out var pid)) continue;
            try
            {
                var stat = File.ReadAllText(Path.Combine(folder, "stat"));
                var parent = int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]);
                (parents.TryGetValue(parent, out var list) ? list : parents[parent] = []).Add(pid);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException) { }
        }
        var tree = new List<int> { root };
        for (var i = 0; i < tree.Count; i++) if (parents.TryGetValue(tree[i], out var children)) tree.AddRange(children);
        return tree;
    }

    public IEnumerable<GameWindow> Windows(IReadOnlySet<int> processes)
    {
        foreach (var (pid, window) in games.ToArray())
            if (!File.Exists($"/proc/{pid}/cmdline")) { games.Remove(pid); window.Close(); }
        foreach (var pid in processes)
            if (!games.ContainsKey(pid) && CommandLine(pid) is { } line && line.Contains("StandInGame.dll")) games[pid] = GameWindowFor(pid, line);
        return games.Where(g => processes.Contains(g.Key) && Handle(g.Value) != 0).Select(g => new GameWindow(Handle(g.Value), g.Key,
            g.Value.Position.X, g.Value.Position.Y, (int)(g.Value.ClientSize.Width * g.Value.RenderScaling), (int)(g.Value.ClientSize.Height * g.Value.RenderScaling))).ToList();
    }

    private static string? CommandLine(int pid)
    {
        try { return File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' '); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    private Window GameWindowFor(int pid, string commandLine)
    {
        var name = commandLine.Split("StandInGame.dll", 2)[1].Trim();
        var window = new Window
        {
            Title = $"{name} (stand-in game window)", Width = 960, Height = 540, Position = new PixelPoint(80, 60), CanResize = true,
            Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#1d2b3a"), 0), new GradientStop(Color.Parse("#3a2440"), 1) } },
            Content = new TextBlock
            {
                Text = $"{name}\nprocess {pid}\n\nThe overlay's shortcut works while this window has the keyboard.",
                Foreground = Brushes.White, FontSize = 22, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // Tunnelling, so that the shortcut is heard before keyboard navigation takes a Tab.
        window.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (registered is not { } r || OverlayShortcut.Parse(Label(e)) != r.Shortcut) return;
            e.Handled = true;
            r.Pressed();
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        window.Activated += (_, _) => focused = Handle(window);
        window.Show();
        Focus(Handle(window));
        return window;
    }

    /// <summary>The pressed keys as a shortcut text, e.g. "Shift+Tab".</summary>
    private static string Label(KeyEventArgs e) => string.Join("+", new[]
    {
        e.KeyModifiers.HasFlag(KeyModifiers.Control) ? "Ctrl" : null, e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? "Alt" : null,
        e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? "Shift" : null, e.KeyModifiers.HasFlag(KeyModifiers.Meta) ? "Win" : null,
        e.Key switch { >= Key.D0 and <= Key.D9 => ((char)('0' + (e.Key - Key.D0))).ToString(), Key.Return => "Enter", Key.Back => "Backspace", Key.Next => "PageDown", Key.Prior => "PageUp", Key.Snapshot => "PrintScreen", _ => e.Key.ToString() },
    }.OfType<string>());

    public void SetInteractive(nint overlay, bool interactive)
    {
        if (Find(overlay) is not { } window) return;
        window.IsHitTestVisible = interactive;
        // Taking input again, it is whole again after a fade (PassiveOpacity).
        if (interactive) window.Opacity = 1;
    }

    public void PresentToasts(OverlayToastBitmap? image, int x, int y)
    {
        if (image is null) { toasts?.Hide(); return; }
        toasts ??= new Window { WindowDecorations = WindowDecorations.None, ShowInTaskbar = false, Topmost = true, ShowActivated = false, CanResize = false,
            Background = Brushes.Transparent, TransparencyLevelHint = [WindowTransparencyLevel.Transparent], IsHitTestVisible = false, Title = "overlay toasts" };
        var bitmap = new WriteableBitmap(new PixelSize(image.Width, image.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var buffer = bitmap.Lock())
            for (var row = 0; row < image.Height; row++) Marshal.Copy(image.Pixels, row * image.Width * 4, buffer.Address + row * buffer.RowBytes, image.Width * 4);
        toasts.Content = new Image { Source = bitmap, Stretch = Stretch.None };
        toasts.Width = image.Width / toasts.RenderScaling;
        toasts.Height = image.Height / toasts.RenderScaling;
        toasts.Position = new PixelPoint(x, y);
        if (!toasts.IsVisible) toasts.Show();
    }

    public void Place(nint overlay, GameWindow game)
    {
        if (Find(overlay) is { } window) { window.Position = new PixelPoint(game.X, game.Y); window.Topmost = true; }
    }

    public bool Focus(nint window)
    {
        if (Find(window) is not { } found) return false;
        found.Activate();
        // Without a window manager X gives the keyboard only to a window that asks for it itself.
        if (OperatingSystem.IsLinux() && (display != 0 || (display = XOpenDisplay(null)) != 0)) { XSetInputFocus(display, window, 2, 0); XFlush(display); }
        focused = window;
        return true;
    }

    private static nint display;
    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] private static extern int XSetInputFocus(nint display, nint window, int revertTo, nint time);
    [DllImport("libX11.so.6")] private static extern int XFlush(nint display);

    public void PassiveOpacity(nint overlay, byte alpha)
    {
        if (Find(overlay) is { } window) window.Opacity = alpha / 255.0;
    }

    public void Dispose()
    {
        registered = null;
        foreach (var window in games.Values) window.Close();
        games.Clear();
        toasts?.Close();
    }

    private static IEnumerable<Window> Open() =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows ?? [];

    private static Window? Find(nint handle) => handle == 0 ? null : Open().FirstOrDefault(w => Handle(w) == handle);

    private static nint Handle(Window window) => window.TryGetPlatformHandle()?.Handle ?? 0;
}
