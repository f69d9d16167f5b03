using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evnomex.Avalonia.ViewModels;

namespace Evnomex.Avalonia.Views;

// The sidebar game list, reordered by dragging. A drag is committed on release by asking
// ShellViewModel.MoveGameTo to do the actual move. The ghost follows the finger, the untouched rows slide aside
// to show where the drop would land, and release snaps to that spot or back. Everything runs off the geometry
// captured when the drag begins, never off the reordering collection, so a commit cannot fight the animation.
public partial class GameListView : UserControl
{
    static readonly TimeSpan Slide = TimeSpan.FromMilliseconds(180);

    // Movement past this counts as a drag; below it the press stays a click and opens the game.
    const double DragThreshold = 5;

    GameViewModel? pressed;
    Point start;
    bool dragging;
    // True while a released row still slides to its place; no new drag begins until it has landed.
    bool settling;

    // The dragged game's original index, the index it would land on, and the range it may land in.
    int from, to, low, high;

    // Geometry of the rows while a drag is live: top edge and height of each row, captured when the drag begins.
    double[] tops = [];
    double[] heights = [];
    Control?[] containers = [];

    public GameListView()
    {
        InitializeComponent();
        // Tunnel routing lets the list see pointer events before the row buttons handle them.
        List.AddHandler(PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel);
        List.AddHandler(PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel);
        List.AddHandler(PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel);
        List.AddHandler(PointerCaptureLostEvent, (_, _) =>
        {
            // Settle clears dragging before the release handler drops capture, so the capture-lost
            // event that follows finds no live drag and cannot turn a commit into a cancel.
            if (dragging) Settle(commit: false);
        }, RoutingStrategies.Tunnel);
        List.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (dragging && e.Key == Key.Escape)
            {
                Settle(commit: false);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
    }

    ShellViewModel? Shell => DataContext as ShellViewModel;

    void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only left presses start a drag; other buttons are left to the context menu.
        if (e.GetCurrentPoint(List).Properties.IsLeftButtonPressed is not true || Shell is null) return;
        // The press has to land on a game row.
        pressed = (e.Source as Visual)?.GetSelfAndVisualAncestors().OfType<Control>().Select(c => c.DataContext)
            .OfType<GameViewModel>().FirstOrDefault();
        start = e.GetPosition(List);
    }

    void OnMoved(object? sender, PointerEventArgs e)
    {
        if (pressed is null || Shell is not { } shell) return;
        var here = e.GetPosition(List);
        if (!dragging)
        {
            // Only vertical travel counts; sideways jitter stays a click.
            if (settling || Math.Abs(here.Y - start.Y) < DragThreshold) return;
            Begin(shell, e);
        }

        if (!dragging) return;

        var dy = here.Y - start.Y;
        if (containers[from] is { } lifted) lifted.RenderTransform = TransformOperations.Parse(Invariant($"translateY({dy}px) scale(1.03)"));

        // The dragged row's centre names whichever row the finger is over.
        var center = tops[from] + heights[from] / 2 + dy;
        var over = from;
        for (var i = 0; i < tops.Length; i++)
        {
            if (i == from) continue;
            var mid = tops[i] + heights[i] / 2;
            // Keeps the furthest row the centre has passed. Dragging row 3 above the midpoints of
            // rows 2 and 1 gives 1.
            if (i < from && center < mid) over = Math.Min(over, i);
            if (i > from && center > mid) over = Math.Max(over, i);
        }

        // The clamp stops a favourite from landing below the favourites and any other game from
        // landing among them.
        to = Math.Clamp(over, low, high);

        // Row pitch, including panel spacing: tops 0 and 56 give 56 for a 52-high row. The last
        // row has no successor and falls back to its own height.
        var gap = from + 1 < tops.Length ? tops[from + 1] - tops[from] : heights[from];
        for (var i = 0; i < containers.Length; i++)
        {
            if (i == from || containers[i] is not { } other) continue;
            // Only rows between the old and new slot move, one pitch toward the vacated slot.
            var down = from < to && i > from && i <= to;
            var up   = to < from && i >= to && i < from;
            var shift = down ? -gap : up ? gap : 0;
            other.RenderTransform = TransformOperations.Parse(Invariant($"translateY({shift}px)"));
        }

        e.Handled = true;
    }

    void Begin(ShellViewModel shell, PointerEventArgs e)
    {
        from = to = shell.Games.IndexOf(pressed!);
        // A game no longer in the list aborts the drag before it starts.
        if (from < 0) { pressed = null; return; }

        var count = shell.Games.Count;
        var favorites = shell.Games.Count(g => g.IsFavorite);
        // A favourite stays among the favourites; any other game stays below them.
        if (pressed!.IsFavorite) { low = 0; high = favorites - 1; } else { low = favorites; high = count - 1; }
        // Snapshot rows and their geometry once, so the drag never reads a layout that is changing under it.
        containers = Enumerable.Range(0, count).Select(i => List.ContainerFromIndex(i)).ToArray();
        tops = containers.Select(c => c?.Bounds.Y ?? 0).ToArray();
        heights = containers.Select(c => c?.Bounds.Height ?? 0).ToArray();
        for (var i = 0; i < count; i++)
            if (containers[i] is { } row)
            {
                // The held row gets no transition, so it tracks the pointer without lag.
                row.Transitions = i == from ? null : SlideTransitions();   // untouched rows glide aside
                row.RenderTransformOrigin = RelativePoint.Center;
            }
        if (containers[from] is { } held)
        {
            held.ZIndex = 10;
            held.Classes.Add("dragging");
        }
        dragging = true;
        // Capture keeps move and release events arriving when the pointer leaves the list.
        e.Pointer.Capture(List);

        // The list takes the keyboard focus so Escape can cancel the drag.
        List.Focus();
    }

    void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (dragging)
        {
            e.Handled = true;
            Settle(commit: true);
            e.Pointer.Capture(null);
        }

        pressed = null;
    }

    void Settle(bool commit)
    {
        if (!dragging) return;
        dragging = false;
        var target = commit ? to : from;
        var game = pressed;
        pressed = null;

        // The held row glides from its ghost to its landing place.
        if (containers[from] is { } held)
        {
            held.Transitions = SlideTransitions();
            held.RenderTransform = TransformOperations.Parse(Invariant($"translateY({tops[target] - tops[from]}px)"));
        }

        // A cancelled drag sends every other row back home on the same curve.
        if (!commit)
            for (var i = 0; i < containers.Length; i++)
                if (i != from && containers[i] is { } other) other.RenderTransform = TransformOperations.Identity;

        // Reset and commit after the animation so the move does not tear down rows mid-slide.
        var snapshot = containers;
        // The snapshot and the 20 ms margin past Slide let the slide finish; a new drag waits for it.
        settling = true;
        DispatcherTimer.RunOnce(() =>
        {
            settling = false;
            foreach (var row in snapshot)
                if (row is not null)
                {
                    row.Transitions = null;
                    row.RenderTransform = TransformOperations.Identity;
                    row.ZIndex = 0;
                    row.Classes.Remove("dragging");
                }
            // A cancel or a drop on the original slot moves nothing.
            if (commit && game is not null && target != from) Shell?.MoveGameTo(game, target);
        }, Slide + TimeSpan.FromMilliseconds(20));
    }

    static Transitions SlideTransitions() => new()
    {
        new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = Slide, Easing = new CubicEaseOut() }
    };

    /// <summary>
    /// Invariant culture keeps the decimal point a dot in transform strings, so 12.5 never becomes
    /// "12,5" and fails to parse.
    /// </summary>
    static string Invariant(FormattableString s) => FormattableString.Invariant(s);
}
