using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Diagnostics;
using Evnomex.Platform;

namespace Evnomex.Avalonia.Input;

/// <summary>
/// Drives the shell with a gamepad. Avalonia has no gamepad pipeline, so the pad is polled and its
/// buttons are translated here.
///
/// Navigation uses Avalonia's own directional search (FindNextElement), restricted to the current
/// scope: the last visible <c>navModal</c> control, otherwise the window.
/// </summary>
public sealed class GamepadNavigator : IDisposable
{
    public const string ModalClass = "navModal";
    public const string DefaultFocusClass = "padFocus";
    public const string ContentClass = "padContent";

    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(16);
    private static readonly TimeSpan InactivePollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// A held direction repeats 380 ms after the press, then every 110 ms.
    /// </summary>
    private static readonly TimeSpan RepeatDelay = TimeSpan.FromMilliseconds(380);
    private static readonly TimeSpan RepeatInterval = TimeSpan.FromMilliseconds(110);

    /// <summary>
    /// The first usable control in <paramref name="controls"/>, skipping scroll viewers.
    /// </summary>
    internal static Control? FirstUsable(IEnumerable<Control> controls) =>
        controls.FirstOrDefault(c => Usable(c) && c is not ScrollViewer);

    private readonly TopLevel top;
    private readonly ShellViewModel shell;
    private readonly GamepadInput? input;
    private readonly ILog log;
    private readonly DispatcherTimer? timer;
    private PadButton? held;
    private DateTime nextRepeat;

    /// <summary>Checked at the start of every tick; while it returns true the tick does nothing.</summary>
    public Func<bool>? Suspend { get; set; }

    public GamepadNavigator(TopLevel top, ShellViewModel shell, GamepadInput? input, ILog log)
    {
        this.top = top;
        this.shell = shell;
        this.input = input;
        this.log = log;

        // Without input no timer is created and no window events are subscribed, so the navigator
        // stays idle except for direct Handle calls.
        if (input is null)
            return;

        // Polls every 16 ms while the window is active and once a second otherwise, which still
        // drains the queue and updates HasGamepad.
        timer = new DispatcherTimer { Interval = Active ? PollInterval : InactivePollInterval };
        timer.Tick += OnTick;
        top.PropertyChanged += OnWindowChanged;
        timer.Start();
    }

    private bool Active =>
        top.IsVisible
        && (top is not WindowBase { IsActive: false })
        && top is not Window { WindowState: WindowState.Minimized };

    private void OnWindowChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != WindowBase.IsActiveProperty
            && e.Property != Visual.IsVisibleProperty
            && e.Property != Window.WindowStateProperty)
            return;

        // A button held while the window's state changed is finished by now. If we keep it as
        // held, the first tick afterwards replays whatever it pointed at.
        held = null;

        if (input is not null)
        {
            // And drain what's still queued, so buffered presses are not replayed.
            input.Poll();
            // The connected state is refreshed here as well, so the shell sees a change of
            // controller without waiting for the next tick.
            shell.HasGamepad = input.Connected > 0;
        }

        if (timer is not null)
            timer.Interval = Active ? PollInterval : InactivePollInterval;
    }

    private void OnTick(object? sender, EventArgs e) => Tick();

    private void Tick()
    {
        if (Suspend?.Invoke() == true)
            return;

        // Input is non-null here because the timer that calls Tick is only created when input was
        // supplied.
        var drained = input!.Poll();
        shell.HasGamepad = input.Connected > 0;

        var inert = !Active;
        // Clearing held here stops the repeat below from firing while the window is inactive,
        // hidden or minimized.
        if (inert)
            held = null;

        // Buttons are taken from the queued events rather than the current state, so taps that
        // land between two ticks are not lost.
        foreach (var padEvent in drained)
        {
            if (!padEvent.Pressed)
            {
                // A release only clears held when it matches the held button, so releasing an
                // older direction does not stop the newer one.
                if (held == padEvent.Button)
                    held = null;
                continue;
            }

            // Presses while the window is inactive are dropped.
            if (inert)
                continue;

            if (IsDirection(padEvent.Button))
            {
                held = padEvent.Button;
                // Every new direction press restarts the initial delay, so pressing a second
                // direction replaces the held one and its timing.
                nextRepeat = DateTime.UtcNow + RepeatDelay;
            }
            Handle(padEvent.Button);
        }

        // Synthesized repeat for a held direction.
        if (inert)
            return;

        // Only one repeat fires per tick; after a long stall the deadline moves forward from now
        // instead of firing the missed repeats.
        if (held is { } button && DateTime.UtcNow >= nextRepeat)
        {
            nextRepeat = DateTime.UtcNow + RepeatInterval;
            Handle(button);
        }
    }

    private static bool IsDirection(PadButton b) => b is
        PadButton.DpadUp
        or PadButton.DpadDown
        or PadButton.DpadLeft
        or PadButton.DpadRight;

    public void Handle(PadButton button)
    {
        log.Debug($"gamepad: {button} on {Focused?.GetType().Name ?? "nothing"}");
        switch (button)
        {
            case PadButton.DpadUp: Move(NavigationDirection.Up); break;
            case PadButton.DpadDown: Move(NavigationDirection.Down); break;
            case PadButton.DpadLeft: Move(NavigationDirection.Left); break;
            case PadButton.DpadRight: Move(NavigationDirection.Right); break;
            case PadButton.South: Activate(); break;
            case PadButton.East: Back(); break;
            case PadButton.LeftShoulder: shell.NavigateTab(-1); Refocus(); break;
            case PadButton.RightShoulder: shell.NavigateTab(1); Refocus(); break;
            case PadButton.West: shell.OpenOptions(); Refocus(); break;
            case PadButton.North: shell.ToggleFriends.Execute(null); Refocus(); break;
            case PadButton.Select: shell.ToggleProfile.Execute(null); Refocus(); break;
            case PadButton.Start: shell.ToggleNotifications.Execute(null); Refocus(); break;
        }
    }

    private Control? Focused => top.FocusManager?.GetFocusedElement() as Control;

    /// <summary>
    /// The last visible <c>navModal</c> control in the tree; otherwise the window.
    /// </summary>
    private Control Scope()
    {
        Control? scope = null;
        foreach (var v in top.GetVisualDescendants())
        {
            // Scope is overwritten on every match, so with several modals open the last one in
            // tree order wins.
            if (v is Control { } c && v.IsEffectivelyVisible && c.Classes.Contains(ModalClass))
                scope = c;
        }
        return scope ?? top;
    }

    private static bool Usable(Control? c) =>
        c is not null && c.Focusable && c.IsEffectivelyVisible && c.IsEffectivelyEnabled && c.IsAttachedToVisualTree();

    private void Move(NavigationDirection direction)
    {
        var focused = Focused;

        if (focused is ComboBox { IsDropDownOpen: true } combo
            && direction is NavigationDirection.Up or NavigationDirection.Down)
        {
            // Stepping is clamped to the list, so Down on the last item and Up on the first do
            // nothing; an empty list changes nothing.
            var count = combo.ItemCount;
            if (count > 0)
                combo.SelectedIndex = Math.Clamp(
                    combo.SelectedIndex + (direction == NavigationDirection.Down ? 1 : -1), 0, count - 1);
            return;
        }

        // Step a slider's value directly instead of relying on its own arrow handling.
        if (focused is Slider slider
            && direction is NavigationDirection.Left or NavigationDirection.Right)
        {
            // The new value is clamped to the slider's range, so stepping past either end holds at
            // the limit.
            slider.Value = Math.Clamp(
                slider.Value + (direction == NavigationDirection.Right ? slider.SmallChange : -slider.SmallChange),
                slider.Minimum, slider.Maximum);
            return;
        }

        var scope = Scope();

        // Nothing usable focused, or focus is outside the current scope: start from the default.
        if (focused is null || !Usable(focused)
            || (!scope.IsVisualAncestorOf(focused) && scope != focused))
        {
            FocusDefault(scope);
            return;
        }

        var next = top.FocusManager?.FindNextElement(direction, new FindNextElementOptions
        {
            SearchRoot = scope,
            FocusedElement = focused,
        }) as Control;

        // FindNextElement can return null or a disabled or hidden control; focus then stays where
        // it is.
        if (next is not null && Usable(next))
            Focus(next);
    }

    private void Focus(Control c)
    {
        // Directional is passed so the control shows the keyboard-style focus ring.
        c.Focus(NavigationMethod.Directional);
        c.BringIntoView();
    }

    /// <summary>
    /// Focuses a default control within the scope, in this order:
    /// 1. the first usable <c>padFocus</c> control;
    /// 2. the first usable descendant of the first visible <c>padContent</c> control;
    /// 3. the first usable control of the scope.
    /// </summary>
    public void FocusDefault(Control? scope = null)
    {
        scope ??= Scope();

        // All visual descendants of the scope, in tree order.
        var children = scope.GetVisualDescendants().OfType<Control>().ToList();

        // Only the first visible padContent control is used, even when there are more.
        var content = children.FirstOrDefault(c => c.Classes.Contains(ContentClass) && c.IsEffectivelyVisible);

        // padFocus first, then padContent's own focusable descendants, then anything usable.
        var preferred = children.Where(c => c.Classes.Contains(DefaultFocusClass));
        // Each step skips scroll viewers and unusable controls; if none of the three finds a
        // control, focus is left unchanged.
        var winner = FirstUsable(preferred)
            ?? (content is not null
                ? FirstUsable(content.GetVisualDescendants().OfType<Control>())
                : null)
            ?? FirstUsable(children);

        if (winner is not null)
            Focus(winner);
    }

    /// <summary>After an action, keep the ring where it is unless the focused control is gone or outside the scope.</summary>
    private void Refocus() => Dispatcher.UIThread.Post(() =>
    {
        var scope = Scope();
        var focused = Focused;
        // Scope is compared with the window first, so when no modal is open any control still
        // focused in the window is kept as it is.
        if (focused is null || !Usable(focused) || (scope != top && !scope.IsVisualAncestorOf(focused)))
            FocusDefault(scope);
    }, DispatcherPriority.Loaded);

    private void Activate()
    {
        var focused = Focused;
        // With nothing usable focused, the first press only places focus and activates nothing.
        if (focused is null || !Usable(focused))
        {
            FocusDefault();
            return;
        }

        // ComboBox consumes Enter in its own OnKeyDown, so South toggles its dropdown directly.
        if (focused is ComboBox combo)
        {
            combo.IsDropDownOpen = !combo.IsDropDownOpen;
            return;
        }

        // A text box gets the on-screen keyboard during a Steam gaming session.
        if (focused is TextBox)
        {
            // Outside a gaming session a press on a text box does nothing.
            if (shell.Hub.SteamSession.IsGamingSession)
                SteamInstall.OpenKeyboard();
            return;
        }

        // Use exactly one automation pattern of the control: toggle, invoke, expand/collapse or select.
        var peer = ControlAutomationPeer.CreatePeerForElement(focused);

        if (peer.GetProvider<IToggleProvider>() is { } toggle)
            toggle.Toggle();
        else if (peer.GetProvider<IInvokeProvider>() is { } invoke)
            invoke.Invoke();
        else if (peer.GetProvider<IExpandCollapseProvider>() is { } expand)
        {
            if (expand.ExpandCollapseState == ExpandCollapseState.Expanded)
                expand.Collapse();
            else
                expand.Expand();
        }
        else if (peer.GetProvider<ISelectionItemProvider>() is { } select)
            select.Select();

        // An action that changed what is on screen may have unfocused the control.
        // Put the ring back somewhere sensible.
        Refocus();
    }

    /// <summary>B is back: close a dropdown first, then the modal.</summary>
    private void Back()
    {
        if (Focused is ComboBox { IsDropDownOpen: true, } combo)
        {
            combo.IsDropDownOpen = false;
            return;
        }
        // Refocus only runs when the shell reports that Back closed something.
        if (shell.Back())
            Refocus();
    }

    public void Dispose()
    {
        top.PropertyChanged -= OnWindowChanged;
        if (timer is not null)
        {
            timer.Stop();
            timer.Tick -= OnTick;
        }
        // The navigator disposes the input it was given, so the caller must not use it afterwards.
        input?.Dispose();
    }
}
