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

/// <summary>A top-level window of a game's process, in physical pixels.</summary>
public readonly record struct GameWindow(nint Handle, int ProcessId, int X, int Y, int Width, int Height);

/// <summary>
/// The overlay's global shortcut: Ctrl, Alt, Shift and Win in that order, then one key, e.g.
/// "Shift+Tab". The key is a letter, a digit, F1 to F24 or one of the named keys.
/// </summary>
public sealed record OverlayShortcut(bool Ctrl, bool Alt, bool Shift, bool Win, string Key)
{
    private static readonly string[] Named = ["Tab", "Space", "Enter", "Escape", "Backspace", "Insert", "Delete", "Home", "End",
        "PageUp", "PageDown", "Up", "Down", "Left", "Right", "Pause", "PrintScreen"];

    /// <summary>The normalised text, as saved back to the settings.</summary>
    public string Label => string.Join("+", new[] { Ctrl ? "Ctrl" : null, Alt ? "Alt" : null, Shift ? "Shift" : null, Win ? "Win" : null, Key }.OfType<string>());

    /// <summary>Null for anything else than modifiers and exactly one known key, in any case and order.</summary>
    public static OverlayShortcut? Parse(string? text)
    {
        bool ctrl = false, alt = false, shift = false, win = false;
        string? key = null;
        foreach (var part in (text ?? "").Split('+', StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": ctrl = true; break;
                case "alt": alt = true; break;
                case "shift": shift = true; break;
                case "win" or "windows" or "meta": win = true; break;
                default:
                    if (key is not null || KeyName(part) is not { } name) return null;
                    key = name;
                    break;
            }
        }
        return key is null ? null : new(ctrl, alt, shift, win, key);
    }

    private static string? KeyName(string part) =>
        part.Length == 1 && char.IsAsciiLetterOrDigit(part[0]) ? part.ToUpperInvariant()
        : part.Length is 2 or 3 && part[0] is 'F' or 'f' && int.TryParse(part[1..], out var n) && n is >= 1 and <= 24 && part[1] != '0' ? "F" + n
        : Named.FirstOrDefault(k => k.Equals(part, StringComparison.OrdinalIgnoreCase));
}
