/*
 * Drives LauncherOverlay against a fake desktop that reports one 1600 by 900 game window, handle
 * 42, for this test's own process id. Each test builds a ShellViewModel on a new data root at the
 * shared StandInHub, and Dispose shuts that shell down and deletes the root. The shortcut is fired
 * by calling the callback the overlay registered with the desktop and then running the UI
 * dispatcher's queued jobs. Game requests go through hub.OpenOverlay. Toasts are checked from the
 * bitmaps and positions the overlay hands to the desktop.
 */
using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Evnomex.Avalonia.Overlay;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Hub;
using Evnomex.Platform;
using Evnomex.Social;
using Evnomex.Tests.Hub;
using Xunit;

namespace Evnomex.Tests.Overlay;

/// <summary>The overlay over a game window of this test's own process, on a desktop the test drives.</summary>
public sealed class LauncherOverlayTests(StandInHub server) : IClassFixture<StandInHub>, IDisposable
{
    /// <summary>
    /// This process stands in as the game, so the fake desktop's Windows returns the game window
    /// for it.
    /// </summary>
    private static readonly int Game = Environment.ProcessId;
    /// <summary>
    /// A unique config name per test instance gives each one its own data root, which Dispose
    /// removes.
    /// </summary>
    private readonly HubServices hub = new(server.Config("evnomex-test-" + Guid.NewGuid().ToString("N")));
    private readonly Desktop desktop = new();
    private ShellViewModel? shell;

    public void Dispose()
    {
        shell?.Shutdown();
        if (Directory.Exists(hub.DataRoot)) Directory.Delete(hub.DataRoot, true);
    }

    /// <summary>
    /// Keeps the shell it creates so Dispose can shut it down.
    /// </summary>
    private LauncherOverlay Overlay() => new(shell = new ShellViewModel(hub, "1.0.0"), desktop);

    /// <summary>
    /// An invite request for friend f1 with a party join; the tests expect it to open the overlay
    /// on the InviteFriend panel.
    /// </summary>
    private static readonly OverlayOpenRequest Invite = new("invite", "f1", new JoinInfo { Kind = "party", Id = "party-1" });

    /// <summary>Lantern Keep running as this test's process, as the game bridge knows it.</summary>
    private RunningGame Playing()
    {
        // Entered in hub.Running under this process id with this process as its root, which
        // OpenOverlay is expected to match against.
        var running = new RunningGame { Game = "lantern-keep" };
        running.Processes.Root = Game;
        return hub.Running[Game] = running;
    }

    private void Press()
    {
        // Invokes the shortcut handler the overlay registered, which throws if none is registered.
        // RunJobs then runs the UI work the handler queued, so the asserts see its result.
        desktop.Pressed!();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void TheShortcutOpensTheOverlayOverTheGameWindowAndClosesIt()
    {
        using var overlay = Overlay();
        // Tracks this process under the name the open overlay shows as GameName.
        overlay.Track(Game, "Lantern Keep");
        Press();
        Assert.True(overlay.Model.IsOpen);
        Assert.True(overlay.Window.IsVisible);
        Assert.Equal("Lantern Keep", overlay.Model.GameName);
        Press();
        Assert.False(overlay.Model.IsOpen);
        Assert.Equal(Desktop.GameWindow, desktop.Foreground);      // the game has the keyboard again
        // Over another program the shortcut does nothing.
        desktop.Foreground = 7;
        Press();
        Assert.False(overlay.Model.IsOpen);
    }

    [AvaloniaFact]
    public async Task TheGameOpensItOnAPanelButAnotherProcessOrGameIsRefused()
    {
        using var overlay = Overlay();
        var running = Playing();

        // Changing only the third argument to 1, or only the game id, gets game_not_launched, and
        // the overlay stays closed.
        Assert.Equal("game_not_launched", (await hub.OpenOverlay!("lantern-keep", Game, 1, Invite)).Reason);
        Assert.Equal("game_not_launched", (await hub.OpenOverlay!("skyreach-online", Game, Game, Invite)).Reason);
        Assert.False(overlay.Model.IsOpen);
        // With the right game and both ids set to this process the request succeeds with a null
        // Reason.
        Assert.Null((await hub.OpenOverlay!("lantern-keep", Game, Game, Invite)).Reason);
        Assert.True(overlay.Model.IsOpen);
        Assert.Equal(OverlayPanel.InviteFriend, overlay.Model.Panel);
        // The game hears of the opening through the handshake's event queue, whose message
        // contains "overlay.opened".
        Assert.True(running.Handshake.Events.Queue.Reader.TryRead(out var opened));
        Assert.Contains("overlay.opened", opened);
    }

    [AvaloniaFact]
    public async Task ARefusedInviteIsShownOnTheOverlayAndTheLauncherGoesOn()
    {
        using var overlay = Overlay();
        Playing();
        // One online friend, so People holds exactly the one entry the test acts on.
        shell!.Friends.Online.Add(new FriendItem(shell.Friends, new Friend("f1", "Ada", "Ada#1234", null, Presence.Online)));
        await hub.OpenOverlay!("lantern-keep", Game, Game, Invite);
        // This launcher is not signed in, so the social service refuses the invite.
        Assert.Single(overlay.Model.People).Act.Execute(null);
        // Runs the UI work the command queued, so Status is set when it is read.
        Dispatcher.UIThread.RunJobs();
        // The failure shows as the localized social.service_unavailable text, and the overlay
        // stays open rather than closing.
        Assert.Equal(Avalonia.Localization.Localizer.Current["social.service_unavailable"], overlay.Model.Status);
        Assert.True(overlay.Model.IsOpen);
    }

    [AvaloniaFact]
    public void AFriendComingOnlineIsToastedOverTheGameWhileTheOverlayIsClosed()
    {
        using var overlay = Overlay();
        overlay.Track(Game, "Lantern Keep");
        // The friends list's snapshots, as the friends service delivers them.
        var loaded = (Action<FriendsSnapshot>)typeof(FriendsViewModel).GetField(nameof(FriendsViewModel.SnapshotLoaded), BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(shell!.Friends)!;
        Friend Ada(Presence presence) => new("f1", "Ada", "Ada#1234", null, presence);
        loaded(new(shell.Friends.Service, "me", [Ada(Presence.Offline)], []));
        // After an offline snapshot a tick gives no toast; the later change to online gives one
        // titled with the friend's name.
        overlay.Tick();
        Assert.Empty(overlay.Model.Toasts);
        loaded(new(shell.Friends.Service, "me", [Ada(Presence.Online)], []));
        overlay.Tick();
        Assert.Equal("Ada", Assert.Single(overlay.Model.Toasts).Title);
        // The last presentation holds the rendered card and its screen position.
        var (image, x, y) = desktop.Toasts[^1];
        Assert.True(image!.Height > 40);                             // the toast's card, not an empty list
        // In the game window's bottom-right corner.
        Assert.Equal((1600 - image.Width - 32, 900 - image.Height - 24), (x, y));
        // Open, the overlay shows them itself.
        Press();
        // Once the overlay is open, the last call to PresentToasts carries no image.
        Assert.Null(desktop.Toasts[^1].Image);
    }

    /// <summary>
    /// Fake IOverlayDesktop: records the shortcut callback and each toast presentation, reports the
    /// 1600 by 900 window at handle 42 only for this test's process, and treats a process tree as
    /// its root alone. Focus sets Foreground; the remaining calls do nothing.
    /// </summary>
    private sealed class Desktop : IOverlayDesktop
    {
        public const nint GameWindow = 42;
        public Action? Pressed;
        public readonly List<(OverlayToastBitmap? Image, int X, int Y)> Toasts = [];
        /// <summary>
        /// Starts on the game window, so the shortcut works until a test moves focus elsewhere.
        /// </summary>
        public nint Foreground { get; set; } = GameWindow;
        public bool CompositionAvailable => true;
        public string Presentation(GameWindow window) => "windowed";
        public bool Register(OverlayShortcut shortcut, Action pressed) { Pressed = pressed; return true; }
        public void Unregister() => Pressed = null;
        public IEnumerable<int> ProcessTree(int root) => [root];
        public IEnumerable<GameWindow> Windows(IReadOnlySet<int> processes) => processes.Contains(Game) ? [new(GameWindow, Game, 0, 0, 1600, 900)] : [];
        public void SetInteractive(nint overlay, bool interactive) { }
        public void PresentToasts(OverlayToastBitmap? image, int x, int y) => Toasts.Add((image, x, y));
        public void Place(nint overlay, GameWindow game) { }
        public bool Focus(nint window) { Foreground = window; return true; }
        public void PassiveOpacity(nint overlay, byte alpha) { }
        public void Dispose() { }
    }
}
