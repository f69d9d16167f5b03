using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Evnomex.Platform;

/// <summary>
/// The overlay's desktop on Windows: the global shortcut (RegisterHotKey on a message thread of its own),
/// the game's process tree (a Toolhelp snapshot) and windows (EnumWindows, client areas on screen), the
/// overlay window made click-through while closed (a layered WS_EX_TRANSPARENT window) and the toasts
/// drawn into a layered window of their own (UpdateLayeredWindow).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class Win32OverlayDesktop : IOverlayDesktop
{
    private const int ExStyle = -20, ToolWindow = 0x80, Layered = 0x80000, Transparent = 0x20, NoActivate = 0x08000000, TopMost = 0x8;
    private static string? toastClass;
    private Thread? shortcutThread;
    private uint shortcutThreadId;
    private nint toasts;

    public bool CompositionAvailable => DwmIsCompositionEnabled(out var on) == 0 && on;

    public nint Foreground => GetForegroundWindow();

    public string Presentation(GameWindow window)
    {
        // The shell reports a Direct3D program in exclusive full screen; a window covering its monitor is borderless.
        if (SHQueryUserNotificationState(out var state) == 0 && state == 3) return "exclusive";
        var monitor = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        return GetMonitorInfoW(MonitorFromWindow(window.Handle, 2), ref monitor) && monitor.Area.Left == window.X && monitor.Area.Top == window.Y
            && monitor.Area.Right == window.X + window.Width && monitor.Area.Bottom == window.Y + window.Height ? "borderless" : "windowed";
    }

    public bool Register(OverlayShortcut shortcut, Action pressed)
    {
        Unregister();
        var registered = new TaskCompletionSource<bool>();
        shortcutThread = new Thread(() =>
        {
            shortcutThreadId = GetCurrentThreadId();
            var ok = RegisterHotKey(0, 1, Modifiers(shortcut) | 0x4000, VirtualKey(shortcut.Key));
            registered.SetResult(ok);
            if (!ok) return;
            // WM_HOTKEY arrives in this thread's queue; the WM_QUIT Unregister posts ends the loop.
            while (GetMessageW(out var message, 0, 0, 0) > 0) if (message.Message == 0x0312) pressed();
            UnregisterHotKey(0, 1);
        }) { IsBackground = true, Name = "overlay shortcut" };
        shortcutThread.Start();
        return registered.Task.Result;
    }

    public void Unregister()
    {
        if (shortcutThread is null) return;
        PostThreadMessageW(shortcutThreadId, 0x0012, 0, 0);
        shortcutThread.Join();
        shortcutThread = null;
    }

    internal static uint Modifiers(OverlayShortcut shortcut) => (shortcut.Alt ? 1u : 0) | (shortcut.Ctrl ? 2u : 0) | (shortcut.Shift ? 4u : 0) | (shortcut.Win ? 8u : 0);

    /// <summary>The virtual-key code of a shortcut's key (OverlayShortcut's names).</summary>
    internal static uint VirtualKey(string key) => key.Length == 1 ? key[0] : key[0] == 'F' && int.TryParse(key[1..], out var n) ? (uint)(0x6F + n) : key switch
    {
        "Tab" => 0x09, "Space" => 0x20, "Enter" => 0x0D, "Escape" => 0x1B, "Backspace" => 0x08, "Insert" => 0x2D, "Delete" => 0x2E, "Home" => 0x24,
        "End" => 0x23, "PageUp" => 0x21, "PageDown" => 0x22, "Up" => 0x26, "Down" => 0x28, "Left" => 0x25, "Right" => 0x27, "Pause" => 0x13, _ => 0x2C,
    };

    public IEnumerable<int> ProcessTree(int root)
    {
        var children = new Dictionary<int, List<int>>();
        var snapshot = CreateToolhelp32Snapshot(2, 0);
        if (snapshot == -1) return [root];
        try
        {
            var entry = new ProcessEntry { Size = Marshal.SizeOf<ProcessEntry>() };
            for (var more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                (children.TryGetValue(entry.ParentId, out var list) ? list : children[entry.ParentId] = []).Add(entry.ProcessId);
        }
        finally { CloseHandle(snapshot); }
        var tree = new List<int> { root };
        for (var i = 0; i < tree.Count; i++) if (children.TryGetValue(tree[i], out var list)) tree.AddRange(list.Where(c => !tree.Contains(c)));
        return tree;
    }

    public IEnumerable<GameWindow> Windows(IReadOnlySet<int> processes)
    {
        var found = new List<GameWindow>();
        EnumWindows((handle, _) =>
        {
            GetWindowThreadProcessId(handle, out var pid);
            // Visible, not minimized, not cloaked (on another virtual desktop), with a client area.
            if (processes.Contains(pid) && IsWindowVisible(handle) && !IsIconic(handle)
                && (DwmGetWindowAttribute(handle, 14, out var cloaked, 4) != 0 || cloaked == 0)
                && GetClientRect(handle, out var client) && client.Right > 0 && client.Bottom > 0)
            {
                var origin = new Point();
                ClientToScreen(handle, ref origin);
                found.Add(new(handle, pid, origin.X, origin.Y, client.Right, client.Bottom));
            }
            return true;
        }, 0);
        return found;
    }

    public void SetInteractive(nint overlay, bool interactive)
    {
        if (overlay == 0) return;
        // Closed, the overlay lets clicks through to the game and never takes activation.
        var style = GetWindowLongPtrW(overlay, ExStyle) | ToolWindow | Layered;
        SetWindowLongPtrW(overlay, ExStyle, interactive ? style & ~(Transparent | NoActivate) : style | Transparent | NoActivate);
        if (interactive) SetLayeredWindowAttributes(overlay, 0, 255, 2);
    }

    public void PresentToasts(OverlayToastBitmap? image, int x, int y)
    {
        if (image is null) { if (toasts != 0) ShowWindow(toasts, 0); return; }
        if (toasts == 0) toasts = CreateWindowExW(ToolWindow | Layered | Transparent | NoActivate | TopMost, ToastClass(), "", unchecked((int)0x80000000), 0, 0, 0, 0, 0, 0, 0, 0);
        var screen = GetDC(0);
        var memory = CreateCompatibleDC(screen);
        // A top-down 32-bit DIB takes the premultiplied BGRA rows as they are.
        var header = new BitmapInfoHeader { Size = 40, Width = image.Width, Height = -image.Height, Planes = 1, BitCount = 32 };
        var bitmap = CreateDIBSection(screen, ref header, 0, out var bits, 0, 0);
        try
        {
            Marshal.Copy(image.Pixels, 0, bits, image.Pixels.Length);
            var old = SelectObject(memory, bitmap);
            Point position = new() { X = x, Y = y }, size = new() { X = image.Width, Y = image.Height }, source = new();
            var blend = 0x01FF0000;   // AC_SRC_OVER, constant alpha 255, per-pixel alpha
            UpdateLayeredWindow(toasts, screen, ref position, ref size, memory, ref source, 0, ref blend, 2);
            SelectObject(memory, old);
            ShowWindow(toasts, 4);
        }
        finally { DeleteObject(bitmap); DeleteDC(memory); ReleaseDC(0, screen); }
    }

    private static string ToastClass()
    {
        if (toastClass is null)
        {
            var windowClass = new WindowClass { Size = Marshal.SizeOf<WindowClass>(), ClassName = "EvnomexOverlayToasts", Instance = GetModuleHandleW(null),
                WindowProc = NativeLibrary.GetExport(NativeLibrary.Load("user32.dll"), "DefWindowProcW") };
            RegisterClassExW(ref windowClass);
            toastClass = windowClass.ClassName!;
        }
        return toastClass;
    }

    public void Place(nint overlay, GameWindow game) => SetWindowPos(overlay, -1, game.X, game.Y, game.Width, game.Height, 0x10);

    /// <summary>Windows hands the foreground only to the program the user last used; false leaves the overlay waiting for a click.</summary>
    public bool Focus(nint window) => window != 0 && SetForegroundWindow(window) && GetForegroundWindow() == window;

    public void PassiveOpacity(nint overlay, byte alpha)
    {
        if (overlay == 0) return;
        SetWindowLongPtrW(overlay, ExStyle, GetWindowLongPtrW(overlay, ExStyle) | Layered);
        SetLayeredWindowAttributes(overlay, 0, alpha, 2);
    }

    public void Dispose()
    {
        Unregister();
        if (toasts != 0) DestroyWindow(toasts);
        toasts = 0;
    }

    [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct MonitorInfo { public int Size; public Rect Area, Work; public int Flags; }
    [StructLayout(LayoutKind.Sequential)] private struct Msg { public nint Window; public int Message; public nint W, L; public int Time; public Point Point; public int Private; }
    [StructLayout(LayoutKind.Sequential)] private struct BitmapInfoHeader { public int Size, Width, Height; public short Planes, BitCount; public int Compression, SizeImage, XPels, YPels, Used, Important; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry { public int Size, Usage, ProcessId; public nint HeapId; public int ModuleId, Threads, ParentId, PriorityBase, Flags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass { public int Size, Style; public nint WindowProc; public int ClassExtra, WindowExtra; public nint Instance, Icon, Cursor, Background; public string? MenuName, ClassName; public nint SmallIcon; }
    private delegate bool EnumWindowsProc(nint handle, nint data);

    [DllImport("dwmapi.dll")] private static extern int DwmIsCompositionEnabled(out bool enabled);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);
    [DllImport("shell32.dll")] private static extern int SHQueryUserNotificationState(out int state);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")] private static extern nint CreateToolhelp32Snapshot(int flags, int process);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32FirstW(nint snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32NextW(nint snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint window, int flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint window, int id);
    [DllImport("user32.dll")] private static extern int GetMessageW(out Msg message, nint window, int min, int max);
    [DllImport("user32.dll")] private static extern bool PostThreadMessageW(uint thread, int message, nint w, nint l);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint data);
    [DllImport("user32.dll")] private static extern int GetWindowThreadProcessId(nint window, out int process);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint window, out Rect rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint window, ref Point point);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtrW(nint window, int index);
    [DllImport("user32.dll")] private static extern nint SetWindowLongPtrW(nint window, int index, nint value);
    [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(nint window, int key, byte alpha, int flags);
    [DllImport("user32.dll")] private static extern bool UpdateLayeredWindow(nint window, nint screen, ref Point position, ref Point size, nint source, ref Point sourcePosition, int key, ref int blend, int flags);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, int flags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassExW(ref WindowClass windowClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(int exStyle, string className, string title, int style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern nint GetDC(nint window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint window, nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(nint dc, ref BitmapInfoHeader header, int usage, out nint bits, nint section, int offset);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint item);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint item);
}
