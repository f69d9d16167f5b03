/*
 * Hosts the overlay view in a borderless, topmost, transparent window and feeds keyboard and
 * gamepad input into it while the model is open. The constructor configures the window, builds the
 * view through Rebuild and starts the gamepad poll only if the model is already open; otherwise
 * AnimateOpen starts it later. OnKeyDown, Poll and Handle all do nothing useful once the model is
 * closed, and Poll then stops its own timer so a later open can start a fresh one. Arrow keys and
 * pad directions share Move, which walks focus directionally inside the view.
 */
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Avalonia.Views;
using Evnomex.Platform;

namespace Evnomex.Avalonia.Overlay;

/// <summary>
/// The in-game overlay surface: one borderless transparent window hosting the entrance and
/// exit, opened over the running game and resuming the game when dismissed.
/// </summary>
public sealed class OverlayWindow : Window
{
    private readonly OverlayViewModel model;
    private readonly Action resume;
    private readonly GamepadInput? gamepad;
    private IDisposable? padTimer;
    private OverlayView view = null!;
    private PadButton? held;
    private DateTimeOffset repeatAt;

    public OverlayWindow(OverlayViewModel model, GamepadInput? gamepad = null, Action? resume = null)
    {
        this.model = model;
        this.gamepad = gamepad;
        // Without an explicit resume action, Escape and the B button fall back to executing the
        // model's Resume command.
        this.resume = resume ?? (() => model.Resume.Execute(null));
        Title = Localizer.Current["overlay.windowTitle"];
        WindowDecorations = WindowDecorations.None;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        // The window appears without taking activation, and Poll ignores pad presses until
        // IsActive is true.
        ShowActivated = false;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        WindowStartupLocation = WindowStartupLocation.Manual;
        Rebuild();
        if (model.IsOpen)
        {
            StartPad();
        }
        // Disposing the timer on close stops polling for a window that will not be shown again.
        Closed += (_, _) => padTimer?.Dispose();
    }

    /// <summary>Rebuilds the surface for the model's current language and open state.</summary>
    public void Rebuild()
    {
        FlowDirection = LocaleTypography.Direction(Localizer.Current.Language);
        // Each call builds a fresh view, so an open model has Open replayed on the new instance
        // below.
        view = new OverlayView { DataContext = model };
        Content = view;
        if (model.IsOpen)
        {
            view.Open();
        }
    }

    /// <summary>Plays the entrance for an opening model.</summary>
    public void AnimateOpen()
    {
        view.Open();
        StartPad();
    }

    private void StartPad()
    {
        // The null check keeps AnimateOpen from starting a second timer while one is already
        // polling; no gamepad means no timer at all.
        if (gamepad is not null && padTimer is null)
        {
            padTimer = DispatcherTimer.Run(Poll, TimeSpan.FromMilliseconds(16));
        }
    }

    /// <summary>Plays the fade-out before the post-exit window hide.</summary>
    public void AnimateClose() => view.Fade();

    /// <summary>Hides the window at the end of the fade.</summary>
    public void FinishClose() => view.FinishClose();

    /// <summary>Renders the overlay toast snapshot for the backend compositor.</summary>
    public OverlayToastBitmap RenderToasts(double scale) => view.RenderToasts(scale);

    /// <summary>Places focus on the open surface's current card.</summary>
    public void FocusDefault() => Dispatcher.UIThread.Post(view.FocusDefault, DispatcherPriority.Loaded);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!model.IsOpen)
        {
            return;
        }
        if (e.Key == Key.Escape)
        {
            resume();
            e.Handled = true;
        }
        else if (e.KeyModifiers == KeyModifiers.Control && e.Key >= Key.D1 && e.Key <= Key.D4)
        {
            // Ctrl+1 to Ctrl+4 map to panel indices 0 to 3 by offset from Key.D1, e.g. Ctrl+3
            // selects (OverlayPanel)2.
            model.Select((OverlayPanel)(e.Key - Key.D1));
            e.Handled = true;
        }
        else if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            Move(e.Key switch
            {
                Key.Left => NavigationDirection.Left,
                Key.Right => NavigationDirection.Right,
                Key.Up => NavigationDirection.Up,
                _ => NavigationDirection.Down,
            });
            e.Handled = true;
        }
    }

    private bool Poll()
    {
        if (!model.IsOpen)
        {
            // Returning false ends this DispatcherTimer, and clearing padTimer lets StartPad
            // create a new one on the next open.
            held = null;
            padTimer = null;
            return false;
        }
        // The timer only runs when a gamepad was supplied, so gamepad is non-null here.
        foreach (var evt in gamepad!.Poll())
        {
            if (evt.Pressed)
            {
                if (IsActive)
                {
                    if (evt.Button is PadButton.Left or PadButton.Right or PadButton.Up or PadButton.Down)
                    {
                        // A held direction repeats first 380 ms after the press, then every 110 ms
                        // while the window stays active, checked at the 16 ms poll rate; releasing
                        // that button clears held and stops the repeat.
                        held = evt.Button;
                        repeatAt = DateTimeOffset.UtcNow.AddMilliseconds(380);
                    }
                    Handle(evt.Button);
                }
            }
            else if (held == evt.Button)
            {
                held = null;
            }
        }
        if (IsActive && held is { } button && DateTimeOffset.UtcNow >= repeatAt)
        {
            repeatAt = DateTimeOffset.UtcNow.AddMilliseconds(110);
            Handle(button);
        }
        return true;
    }

    /// <summary>Drives the surface from a pad button: navigation, page turns, resume, and A.</summary>
    public void Handle(PadButton button)
    {
        if (!model.IsOpen)
        {
            return;
        }
        switch (button)
        {
            case PadButton.B:
                resume();
                break;
            case PadButton.LeftShoulder:
                model.NavigatePanel(-1);
                // After a page turn, focus is placed on the new panel's default card.
                FocusDefault();
                break;
            case PadButton.RightShoulder:
                model.NavigatePanel(1);
                FocusDefault();
                break;
            case PadButton.Left:
                Move(NavigationDirection.Left);
                break;
            case PadButton.Right:
                Move(NavigationDirection.Right);
                break;
            case PadButton.Up:
                Move(NavigationDirection.Up);
                break;
            case PadButton.Down:
                Move(NavigationDirection.Down);
                break;
            // A invokes the focused control through its automation peer's invoke provider; a
            // control without one ignores the press.
            case PadButton.A when FocusManager?.GetFocusedElement() is Control focused:
                ControlAutomationPeer.CreatePeerForElement(focused).GetProvider<IInvokeProvider>()?.Invoke();
                break;
            case PadButton.A:
                // With nothing focused, A only places the default focus.
                FocusDefault();
                break;
        }
    }

    private void Move(NavigationDirection direction)
    {
        var focused = FocusManager?.GetFocusedElement();
        // With no focus yet, the first direction press places the default focus instead of moving.
        if (focused is null)
        {
            FocusDefault();
            return;
        }
        // The search is confined to the view; when no neighbour exists in that direction, focus
        // stays where it is.
        var next = FocusManager?.FindNextElement(direction,
            new FindNextElementOptions { SearchRoot = view, FocusedElement = focused }) as Control;
        next?.Focus(NavigationMethod.Directional, KeyModifiers.None);
        if (next is not null)
        {
            next.BringIntoView();
        }
    }
}
