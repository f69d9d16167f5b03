/*
 * Tests OverlayToastQueue against a single fixed start time. Four distinct notices are accepted
 * and a repeated id is refused. Only the first three show, while history lists the notices newest
 * first. Calls to Tick with later times then expire the visible toasts, and the waiting one moves
 * up in their place.
 */
using Evnomex.Avalonia.ViewModels;
using Xunit;

namespace Evnomex.Tests.ViewModels;

public class OverlayToastQueueTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Every notice is the same apart from its id, so the id is the only thing that affects the
    /// queue's duplicate check and ordering.
    /// </summary>
    private static OverlayNotice Notice(string id) => new(id, "Ana", "online", T0, false, "A", null, null, null, null);

    [Fact]
    public void ShowsThreeAtOnceLaterOnesWaitAndRepeatsAreRefused()
    {
        var queue = new OverlayToastQueue();
        foreach (var id in new[] { "a", "b", "c", "d" }) Assert.True(queue.Enqueue(Notice(id), T0));
        Assert.False(queue.Enqueue(Notice("b"), T0));

        Assert.Equal(["a", "b", "c"], queue.Visible.Select(t => t.Notice.Id));
        Assert.Equal(["d", "c", "b", "a"], queue.History.Select(n => n.Id));

        // At five seconds all three are still shown. By six seconds they have expired and "d"
        // takes a slot, and by twelve seconds "d" has expired too.
        queue.Tick(T0.AddSeconds(5));
        Assert.Equal(3, queue.Visible.Count);
        queue.Tick(T0.AddSeconds(6));
        Assert.Equal(["d"], queue.Visible.Select(t => t.Notice.Id));
        queue.Tick(T0.AddSeconds(12));
        Assert.Empty(queue.Visible);
    }
}
