/*
 * Keeps an in-game overlay window attached to launched games. It tracks each launched root process
 * and the descendants that started after it, and a 200 ms dispatcher tick picks the game window
 * and positions the overlay over it. Shell events drive it: a launch starts tracking, a preference
 * change re-registers the global shortcut, and a toast becomes the status line while the overlay
 * is open. The hub can ask it to open a panel for a game process, after the request is checked
 * against that game's owned processes. Opening and closing switch interactivity and focus and run
 * a 180 ms fade, and a generation counter cancels stale fades; while closed, toasts are drawn as a
 * bitmap in the game's lower-right corner.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Threading;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Hub;
using Evnomex.Platform;
using Evnomex.Social;

namespace Evnomex.Avalonia.Overlay;

public sealed class LauncherOverlay : IDisposable
{
    private readonly ShellViewModel shell;
    private readonly IOverlayDesktop desktop;
    private readonly IDisposable timer;
    /// <summary>
    /// Keyed by root pid. Each session maps every pid counted as part of the game to its start
    /// ticks, so a pid that is reused by a later process no longer matches and gets dropped.
    /// </summary>
    private readonly Dictionary<int, Session> sessions = new();
    /// <summary>
    /// Identifies the toast content last rendered to toastImage; an empty value forces a re-render
    /// on the next tick.
    /// </summary>
    private string toastKey = "";
    private GameWindow? tracked;
    /// <summary>
    /// Root pid whose session the model currently shows; PublishState reports open and close events
    /// to that game.
    /// </summary>
    private int? presentedProcess;

    /// <summary>The desktop the start-up opens the overlay on: Windows' own, where the overlay is offered; a stand-in may take its place.</summary>
    public static Func<IOverlayDesktop?> Desktop { get; set; } = () => OperatingSystem.IsWindows() ? new Win32OverlayDesktop() : null;

    public OverlayViewModel Model { get; }
    public OverlayWindow Window { get; }

    public LauncherOverlay(ShellViewModel shell, IOverlayDesktop desktop, GamepadInput? gamepad = null, FriendsViewModel? friends = null)
    {
        this.shell = shell;
        this.desktop = desktop;
        Model = new OverlayViewModel(friends ?? shell.Friends, () => Close(true));
        Window = new OverlayWindow(Model, gamepad, () => Close(true));
        shell.GameLaunched += Launched;
        shell.OverlayPreferencesChanged += PreferencesChanged;
        shell.ToastRaised += Toast;
        shell.Hub.OpenOverlay = OpenFromGameAsync;
        // DispatcherTimer.Run repeats while the callback returns true, and Tick returns false only
        // after disposal, which ends the loop.
        timer = DispatcherTimer.Run(Tick, TimeSpan.FromMilliseconds(200));
    }

    private void Launched(GameViewModel game, int pid) => Track(pid, game.Name);

    /// <summary>
    /// Checks run from cheapest to most specific and each returns its own reason. The root must be
    /// a running session for gameId whose processes own the caller, and Tick must then present that
    /// root's window.
    /// </summary>
    private async Task<OverlayOpenResult> OpenFromGameAsync(string gameId, int root, int caller, OverlayOpenRequest request)
    {
        if (disposed || !shell.OverlayEnabled) return OverlayOpenResult.Unavailable("overlay_unavailable");
        if (!desktop.CompositionAvailable) return OverlayOpenResult.Unavailable("overlay_composition_unavailable");
        if (!shell.Hub.RunningGames.TryGetValue(root, out var running) || running.Game != gameId || !running.Processes.Owns(caller))
            return OverlayOpenResult.Unavailable("game_not_launched");
        if (!sessions.ContainsKey(root)) Track(root, shell.Games.FirstOrDefault(g => g.Id == gameId)?.Name ?? gameId);
        // Ticks immediately, so a session tracked just above already has a window selected and
        // presented instead of waiting for the next timer tick.
        Tick();
        if (presentedProcess != root || tracked is not { } game || !running.Processes.Owns(game.ProcessId))
            return OverlayOpenResult.Unavailable("overlay_window_unavailable");
        var presentation = desktop.Presentation(game);
        shell.Hub.Log.Debug($"overlay_window {JsonSerializer.Serialize(new { game = gameId, caller, presentation })}");
        if (presentation == "exclusive") return OverlayOpenResult.Unavailable("overlay_exclusive_fullscreen");
        if (!Model.IsOpen) Open(game);
        Model.ShowPeople(request.Panel == "invite", request.Target, friend => SendInviteAsync(root, gameId, request.Join, friend), friend => shell.JoinFriendAsync(friend));
        // Any unrecognised or missing panel name falls back to Achievements.
        Model.Select(request.Panel switch { "friends" => OverlayPanel.Friends, "invite" => OverlayPanel.InviteFriend, "invites" => OverlayPanel.Invites, "notifications" => OverlayPanel.Notifications, _ => OverlayPanel.Achievements });
        return OverlayOpenResult.Opened;
    }

    /// <summary>
    /// Only social, HTTP and cancellation failures become a toast, and in that case no invite is
    /// recorded; any other exception propagates to the caller. On success the invite is recorded
    /// only if the root is still running.
    /// </summary>
    private async Task SendInviteAsync(int root, string game, JoinInfo join, Friend friend)
    {
        var activity = new Evnomex.Social.Activity { Game = game, Title = Localizer.Current.Format("overlay.inviteTitle", game), Summary = Localizer.Current.Format("overlay.inviteSummary", await shell.Hub.IdentityNameAsync()), Join = join };
        try { await shell.Hub.SendActivityAsync(friend.Id, activity, new Invitation { Join = join }); }
        catch (Exception ex) when (ex is SocialException or HttpRequestException or TaskCanceledException) { shell.Toast(FriendsViewModel.Describe(ex)); return; }
        if (shell.Hub.RunningGames.TryGetValue(root, out var session)) session.RecordInvites([friend.Id]);
        shell.Toast(Localizer.Current.Format("overlay.inviteSent", friend.DisplayName));
    }

    private void PublishState(bool opened)
    {
        // Skipped when nothing is presented or the presented root has left the hub's running
        // games.
        if (presentedProcess is { } pid && shell.Hub.RunningGames.TryGetValue(pid, out var session))
            session.Handshake.Events.Enqueue(opened ? "overlay.opened" : "overlay.closed");
    }

    /// <summary>
    /// Does nothing for a process that has exited or cannot be read, and replaces any existing
    /// session for the same pid. PreferencesChanged then registers the shortcut for the new
    /// session, which also closes an open overlay.
    /// </summary>
    public void Track(int pid, string name)
    {
        if (ProcessStarted(pid) is not { } started) return;
        sessions[pid] = new Session(name, DateTimeOffset.UtcNow, started, new Dictionary<int, long> { [pid] = started });
        PreferencesChanged();
    }

    /// <summary>
    /// Start ticks in UTC act as the identity check for a pid, and null covers both an exited
    /// process and a lookup that throws.
    /// </summary>
    private static long? ProcessStarted(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return process.HasExited ? null : process.StartTime.ToUniversalTime().Ticks; }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception) { return null; }
    }

    /// <summary>
    /// Toasts reach the status line only while the overlay is open.
    /// </summary>
    private void Toast(string message) { if (Model.IsOpen) Model.Status = message; }

    /// <summary>
    /// Nonzero while the shortcut is registered, so that Tick unregisters only once after the last
    /// session ends.
    /// </summary>
    private int registrationCount;

    private void PreferencesChanged()
    {
        Close(true);
        desktop.Unregister();
        registrationCount = 0;
        if (!shell.OverlayEnabled || sessions.Count == 0) return;
        // An unparsable setting falls back to Shift+Tab.
        var shortcut = OverlayShortcut.Parse(shell.Hub.Settings.OverlayShortcut) ?? OverlayShortcut.Parse("Shift+Tab")!;
        Model.Shortcut = shortcut.Label;
        // The hotkey callback posts Toggle, so Toggle runs on the UI thread whatever thread the
        // desktop calls it on.
        if (!desktop.Register(shortcut, () => Dispatcher.UIThread.Post(Toggle)))
            shell.Toast(Localizer.Current.Format("overlay.shortcutBusy", shortcut.Label));
        else registrationCount = sessions.Count;
    }

    public void Rebuild()
    {
        Window.Rebuild();
        // Forces the toast bitmap to be rendered again after the window rebuilds.
        toastKey = "";
    }

    public bool Tick()
    {
        if (disposed) return false;
        var processToRoot = new Dictionary<int, int>();
        foreach (var (pid, session) in sessions.ToArray())
        {
            // Descendant discovery still runs after the root has exited, but not when the root pid
            // now reports a different start time, so a new process reusing that pid is not
            // adopted.
            if (ProcessStarted(pid) is not { } rootStarted || rootStarted == session.RootStarted)
            {
                foreach (var candidate in desktop.ProcessTree(pid))
                {
                    if (session.Processes.ContainsKey(candidate) || ProcessStarted(candidate) is not { } candidateStarted) continue;
                    // A candidate older than the root is ignored: with the root started at tick
                    // 1000, a candidate at 900 is skipped.
                    if (candidateStarted >= session.RootStarted) session.Processes[candidate] = candidateStarted;
                }
            }
            foreach (var (process, started) in session.Processes.ToArray())
            {
                // The root is itself in Processes, so the session outlives the root while any
                // descendant still matches its recorded start.
                if (ProcessStarted(process) != started) session.Processes.Remove(process);
                else processToRoot[process] = pid;
            }
            if (session.Processes.Count == 0) sessions.Remove(pid);
        }
        // With nothing left to present, the overlay closes without handing focus back, hides, and
        // drops the shortcut.
        if (sessions.Count == 0 || !shell.OverlayEnabled)
        {
            Close(false);
            Hide();
            tracked = null;
            if (registrationCount != 0) { desktop.Unregister(); registrationCount = 0; }
            return true;
        }
        // Only hides; sessions and the model stay intact until composition returns.
        if (!desktop.CompositionAvailable)
        {
            Hide();
            return true;
        }
        if (Model.IsOpen && presentedProcess is { } presented && !sessions.ContainsKey(presented)) Close(false);
        // While open, only the presented root's processes are candidates, so the overlay stays on
        // the game it was opened for.
        var processes = processToRoot.Where(p => !Model.IsOpen || p.Value == presentedProcess).Select(p => p.Key).ToHashSet();
        var candidates = desktop.Windows(processes).Where(w => w.Handle != Handle);
        if (GameWindowSelection.Select(candidates, processes, tracked?.Handle ?? 0) is { } windowed) tracked = windowed;
        else { Hide(); tracked = null; return true; }
        var game = tracked.Value;
        // This always resolves, because the selection only returns windows whose process is in
        // processes, and processes is built from processToRoot.
        var owner = processToRoot[game.ProcessId];
        // Switching games closes the overlay and loads the other session's name and start time.
        if (presentedProcess != owner)
        {
            Close(false);
            var current = sessions[owner];
            Model.SetSession(current.Name, current.Started);
            presentedProcess = owner;
        }
        // The overlay hides while neither the game nor the overlay is foreground, unless the
        // overlay is open.
        if (desktop.Foreground != game.Handle && desktop.Foreground != Handle && !Model.IsOpen)
        {
            Hide();
            tracked = game;
            return true;
        }
        tracked = game;
        Model.Tick();
        Place(game);
        if (Model.IsOpen)
        {
            if (!Window.IsVisible)
            {
                Window.ShowActivated = false;
                Window.Show();
                desktop.SetInteractive(Handle, true);
                // Placed again after Show, because Place skips desktop placement while Handle is
                // 0.
                Place(game);
            }
        }
        else if (!closing) Window.Hide();
        PresentToasts(game);
        return true;
    }

    private bool closing;
    private OverlayToastBitmap? toastImage;
    private int closingGeneration;

    private void Hide()
    {
        // Bumping the generation stops any running fade before it can call FinishClose later.
        closingGeneration++;
        closing = false;
        Window.Hide();
        desktop.PresentToasts(null, 0, 0);
    }

    private void PresentToasts(GameWindow game)
    {
        if (Model.IsOpen || Model.Toasts.Count == 0)
        {
            desktop.PresentToasts(null, 0, 0);
            toastKey = "";
            return;
        }
        var scale = Window.Screens.ScreenFromPoint(new PixelPoint(game.X, game.Y))?.Scaling ?? Window.RenderScaling;
        // The avatar revision, screen scale and each toast's id and relative time decide whether
        // the bitmap is still current.
        var key = $"{Model.Avatars?.Revision}:{scale}:" + string.Join("|", Model.Toasts.Select(t => $"{t.Id}:{t.RelativeTime}"));
        if (key != toastKey)
        {
            toastImage = Window.RenderToasts(scale);
            toastKey = key;
        }
        // The bitmap is inset 32 and 24 pixels times scale from the right and bottom: with X 0,
        // width 1920, bitmap width 400 and scale 1.5, x = 1920 - 400 - 48 = 1472.
        if (toastImage is { } image) desktop.PresentToasts(image, game.X + game.Width - image.Width - (int)(32 * scale), game.Y + game.Height - image.Height - (int)(24 * scale));
    }

    private nint Handle => Window.TryGetPlatformHandle()?.Handle ?? 0;

    private void Place(GameWindow game)
    {
        // Uses the scale of the screen holding the game's top-left corner, falling back to the
        // window's own scaling.
        var scale = Window.Screens.ScreenFromPoint(new PixelPoint(game.X, game.Y))?.Scaling ?? Window.RenderScaling;
        Window.Position = new PixelPoint(game.X, game.Y);
        // Position is in pixels but Width and Height are scaled units: a 2560-pixel game at scale
        // 1.25 gives 2048.
        Window.Width = game.Width / scale;
        Window.Height = game.Height / scale;
        if (Handle != 0) desktop.Place(Handle, game);
    }

    public void Toggle()
    {
        if (disposed || !shell.OverlayEnabled) return;
        // Ticks first so that tracked and the foreground check use current windows.
        Tick();
        if (Model.IsOpen) { Close(true); return; }
        if (tracked is not { } game || (desktop.Foreground != game.Handle && desktop.Foreground != Handle)) return;
        Open(game);
    }

    private void Open(GameWindow game)
    {
        // Cancels any fade in progress so that it cannot hide the reopened window.
        closingGeneration++;
        closing = false;
        desktop.PresentToasts(null, 0, 0);
        Place(game);
        Window.ShowActivated = false;
        if (!Window.IsVisible) Window.Show();
        desktop.SetInteractive(Handle, true);
        Model.Status = "";
        Model.SetOpen(true);
        Window.AnimateOpen();
        Place(game);
        // Focus can fail; the window then stays visible and interactive until it is clicked.
        var focused = desktop.Focus(Handle);
        shell.Hub.Log.Debug($"overlay_focus {JsonSerializer.Serialize(new { pid = game.ProcessId, focused, reason = focused ? "focused" : "visible_waiting_for_click" })}");
        if (focused)
        {
            Window.Activate();
            Window.FocusDefault();
        }
        PublishState(true);
    }

    public void Close(bool returnFocus)
    {
        if (!Model.IsOpen) return;
        // Focus goes back to the game only when the overlay holds the foreground.
        if (returnFocus && desktop.Foreground == Handle && tracked is { } game) desktop.Focus(game.Handle);
        Model.SetOpen(false);
        PublishState(false);
        desktop.SetInteractive(Handle, false);
        var generation = ++closingGeneration;
        closing = true;
        var started = Stopwatch.StartNew();
        DispatcherTimer.Run(() =>
        {
            if (disposed || generation != closingGeneration || Model.IsOpen) return false;
            // Opacity falls linearly over 180 ms: at 90 ms progress is 0.5 and the byte is 127.
            var progress = Math.Clamp(started.Elapsed.TotalMilliseconds / 180, 0, 1);
            desktop.PassiveOpacity(Handle, (byte)(255 * (1 - progress)));
            if (progress < 1) return true;
            closing = false;
            Window.FinishClose();
            Window.Hide();
            // Toasts reappear once the fade ends, if the game is in front.
            if (tracked is { } trackedGame && desktop.Foreground == trackedGame.Handle) PresentToasts(trackedGame);
            return false;
        }, TimeSpan.FromMilliseconds(16));
    }

    private bool disposed;

    public void Dispose()
    {
        if (disposed) return;
        // Runs before disposed is set so that the closed event is still published; the fade timer
        // then sees disposed and stops.
        Close(false);
        disposed = true;
        timer.Dispose();
        desktop.Dispose();
        Window.Close();
        Model.Dispose();
        shell.GameLaunched -= Launched;
        shell.OverlayPreferencesChanged -= PreferencesChanged;
        shell.ToastRaised -= Toast;
        shell.Hub.OpenOverlay = null;
    }

    /// <summary>
    /// Started is when tracking began, as shown by the model; RootStarted and the Processes values
    /// are process start ticks, and the root pid is included.
    /// </summary>
    private sealed record Session(string Name, DateTimeOffset Started, long RootStarted, Dictionary<int, long> Processes);
}
