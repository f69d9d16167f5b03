namespace Evnomex.Platform;

/// <summary>
/// The desktop under the in-game overlay: the shortcut, the game's processes and windows, and the
/// overlay and toast windows' placement. Window sizes and positions are physical pixels.
/// </summary>
public interface IOverlayDesktop : IDisposable
{
    /// <summary>False when windows cannot be drawn over the game (no desktop composition).</summary>
    bool CompositionAvailable { get; }
    nint Foreground { get; }
    /// <summary>How the game window is shown; "exclusive" (exclusive full screen) cannot be drawn over.</summary>
    string Presentation(GameWindow window);
    /// <summary>Registers the global shortcut, replacing an earlier one; false when another program holds it.</summary>
    bool Register(OverlayShortcut shortcut, Action pressed);
    void Unregister();
    /// <summary>The process and its descendants.</summary>
    IEnumerable<int> ProcessTree(int root);
    /// <summary>The visible top-level windows of these processes.</summary>
    IEnumerable<GameWindow> Windows(IReadOnlySet<int> processes);
    /// <summary>Whether the overlay window takes input, or lets clicks through to the game.</summary>
    void SetInteractive(nint overlay, bool interactive);
    /// <summary>Shows the toast image at a screen position, or hides it when the image is null.</summary>
    void PresentToasts(OverlayToastBitmap? image, int x, int y);
    /// <summary>Puts the overlay window over the game window, topmost, without activating it.</summary>
    void Place(nint overlay, GameWindow game);
    /// <summary>Brings a window to the foreground; false when the system refused it.</summary>
    bool Focus(nint window);
    /// <summary>The whole overlay window's opacity while it does not take input (fading out).</summary>
    void PassiveOpacity(nint overlay, byte alpha);
}

/// <summary>Rendered toasts: physical pixels, premultiplied BGRA, rows of Width * 4 bytes.</summary>
public sealed record OverlayToastBitmap(int Width, int Height, byte[] Pixels);

public static class GameWindowSelection
{
    /// <summary>
    /// The game's window among the candidates: only windows of the given processes count. The current
    /// window is kept while it is still one of them; otherwise the largest wins.
    /// </summary>
    public static GameWindow? Select(IEnumerable<GameWindow> candidates, IReadOnlySet<int> processes, nint current)
    {
        GameWindow? best = null;
        foreach (var window in candidates)
        {
            if (!processes.Contains(window.ProcessId)) continue;
            if (current != 0 && window.Handle == current) return window;
            if (best is not { } b || (long)window.Width * window.Height > (long)b.Width * b.Height) best = window;
        }
        return best;
    }
}
