using Evnomex.Social;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>
/// A toast or notification line of the overlay: a friend who came online or an invite received,
/// with what the row shows of the person.
/// </summary>
public sealed record OverlayNotice(string Id, string Title, string Detail, DateTimeOffset CreatedAt, bool Invite,
    string Initial, string? AvatarUrl, string? GameName, string? PersonCode, Presence? PersonPresence);

/// <summary>A toast on screen since <paramref name="ShownAt"/>.</summary>
public sealed record OverlayToast(OverlayNotice Notice, DateTimeOffset ShownAt);

/// <summary>
/// The overlay's toasts: at most three on screen, each for six seconds, later ones waiting their
/// turn. Every accepted notice also goes into the history, newest first, capped at fifty. Time comes
/// only from the callers' clock.
/// </summary>
public sealed class OverlayToastQueue
{
    private static readonly TimeSpan Shown = TimeSpan.FromSeconds(6);
    private const int MaxVisible = 3, MaxHistory = 50;
    private readonly List<OverlayToast> visible = [];
    private readonly Queue<OverlayNotice> waiting = new();
    private readonly List<OverlayNotice> history = [];

    public IReadOnlyList<OverlayToast> Visible => visible;
    public IReadOnlyList<OverlayNotice> History => history;

    /// <summary>Queues a notice; false (nothing changed) when a notice with its id was already taken.</summary>
    public bool Enqueue(OverlayNotice notice, DateTimeOffset now)
    {
        if (history.Any(n => n.Id == notice.Id)) return false;
        history.Insert(0, notice);
        if (history.Count > MaxHistory) history.RemoveAt(MaxHistory);
        waiting.Enqueue(notice);
        Tick(now);
        return true;
    }

    /// <summary>Retires toasts whose time is up and shows waiting ones in their place.</summary>
    public void Tick(DateTimeOffset now)
    {
        visible.RemoveAll(t => now - t.ShownAt >= Shown);
        while (visible.Count < MaxVisible && waiting.TryDequeue(out var next)) visible.Add(new(next, now));
    }

    public void Clear()
    {
        visible.Clear();
        waiting.Clear();
        history.Clear();
    }
}
