using Evnomex.Avalonia.Infrastructure;
using Evnomex.Avalonia.Localization;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>
/// The serial download queue, plus the small transfer model used by tool jobs.
/// One instance per shell.
/// </summary>
public sealed class DownloadQueue : Observable
{
    /// <summary>
    /// Summary reads this shell's update count and Refresh pushes status back to it.
    /// </summary>
    private ShellViewModel shell;
    private readonly LinkedList<ToolJob> toolJobs;

    public DownloadQueue(ShellViewModel shell)
    {
        this.shell = shell;
        Items = new System.Collections.ObjectModel.ObservableCollection<GameViewModel>();
        ToolItems = new System.Collections.ObjectModel.ObservableCollection<ToolViewModel>();
        toolJobs = new LinkedList<ToolJob>();
    }

    public System.Collections.ObjectModel.ObservableCollection<GameViewModel> Items { get; }

    public GameViewModel? Active { get; private set; }

    public System.Collections.ObjectModel.ObservableCollection<ToolViewModel> ToolItems { get; }

    /// <summary>The serial tool transfer currently running, if any.</summary>
    public ToolViewModel? ActiveTool { get; private set; }

    /// <summary>
    /// Unlike Count, this counts every listed game, busy or not.
    /// </summary>
    public bool IsEmpty => Items.Count == 0 && ToolItems.Count == 0;

    /// <summary>How much work the queue holds: busy games plus queued or running tools.</summary>
    public int Count => Items.Count(i => i.IsBusy) + ToolItems.Count;

    public bool HasActivity => Count > 0;

    /// <summary>Games whose last job ended this session, newest first; queuing a game again takes it off.</summary>
    public System.Collections.ObjectModel.ObservableCollection<GameViewModel> Finished { get; } = new();

    public bool HasFinished => Finished.Count > 0;

    /// <summary>A game's job ended, done or failed: it moves to the top of the finished list.</summary>
    internal void Finish(GameViewModel game)
    {
        Finished.Remove(game);
        Finished.Insert(0, game);
        Raise(nameof(HasFinished));
    }

    /// <summary>Queue a game and start pumping.</summary>
    public void Enqueue(GameViewModel game)
    {
        if (!Items.Contains(game)) Items.Add(game);
        if (Finished.Remove(game)) Raise(nameof(HasFinished));
        Refresh();
        _ = PumpAsync();
    }

    /// <summary>Take a game off the queue.</summary>
    public void Remove(GameViewModel game)
    {
        Items.Remove(game);
        Refresh();
    }

    /// <summary>
    /// Game jobs take priority: a tool job starts only when no game is queued.
    /// </summary>
    private async Task PumpAsync()
    {
        if (Active != null) return;          // one transfer at a time
        if (ActiveTool != null) return;      // tools are serial too

        // Only queued games start on their own; tool jobs run when no game is queued.
        var next = Items.FirstOrDefault(i => i.State == GameState.Queued);
        if (next == null)
        {
            // The job is unlinked and its registration disposed before it runs, so a later cancel
            // no longer removes it; the token is checked only once, just below.
            var first = toolJobs.First;
            if (first == null) return;
            var job = first.Value;
            toolJobs.Remove(first);
            job.Registration.Dispose();
            ActiveTool = job.Tool;
            Refresh();
            try
            {
                job.Cancel.ThrowIfCancellationRequested();
                await job.Run();
                job.Done.TrySetResult();
            }
            catch (OperationCanceledException)
            {
                job.Done.TrySetCanceled(job.Cancel);
            }
            catch (Exception ex)
            {
                job.Done.TrySetException(ex);
            }
            finally
            {
                // Runs on success, failure or cancel, so the tool never stays listed after it
                // ends.
                ToolItems.Remove(job.Tool);
                ActiveTool = null;
                Refresh();
            }
            // Each finished transfer pumps again until both queues are drained.
            await PumpAsync();
            return;
        }

        // Set before the await so a PumpAsync call made meanwhile returns early.
        Active = next;
        Refresh();

        await next.RunJobAsync();

        Active = null;
        // A game that is no longer busy leaves the queue; busy ones stay listed.
        if (!next.IsBusy) Items.Remove(next);

        Refresh();
        await PumpAsync();
    }

    /// <summary>
    /// Run one tool transfer through the same serial queue as game downloads. Cancelling
    /// before it starts removes it at once; once running, the token is checked before the job runs.
    /// </summary>
    public Task RunToolAsync(ToolViewModel tool, Func<Task> run, CancellationToken cancel)
    {
        // An already cancelled token never enters the queue.
        if (cancel.IsCancellationRequested) return Task.FromCanceled(cancel);
        var job = new ToolJob(tool, run, cancel);
        ToolItems.Add(tool);
        // The node is stored before registering, so a callback that fires at once can find and
        // unlink it.
        job.Node = toolJobs.AddLast(job);
        job.Registration = cancel.Register(() =>
        {
            // Queue state is touched only on the UI thread; a posted cancel that arrives after the
            // job started finds it unlinked and does nothing.
            if (global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) CancelQueued(job);
            else global::Avalonia.Threading.Dispatcher.UIThread.Post(() => CancelQueued(job));
        });
        // If cancellation won the race, the callback already removed the job
        // before the registration was stored, so dispose the registration here.
        if (job.Node.List == null) job.Registration.Dispose();
        Refresh();
        _ = PumpAsync();
        // Completes when the job finishes, faults or is cancelled.
        return job.Done.Task;
    }

    private void CancelQueued(ToolJob job)
    {
        // A null list means the job was already started or cancelled.
        if (job.Node?.List == null) return;
        toolJobs.Remove(job.Node);
        job.Registration.Dispose();
        ToolItems.Remove(job.Tool);
        job.Done.TrySetCanceled(job.Cancel);
        Refresh();
    }

    /// <summary>The one-line status summary of the queue.</summary>
    public string Summary
    {
        get
        {
            var active = Active;
            // Priority: active game, then active tool, paused games, updates, idle.
            if (active == null)
            {
                var tool = ActiveTool;
                if (tool != null) return tool.Name + "  ·  " + tool.StatusText;
                var paused = Items.Any(i => i.IsPaused);
                return paused
                    ? Localizer.Current.Format("downloads.paused", Items.Count(i => i.IsPaused))
                    : shell.AvailableUpdates > 0
                        ? Localizer.Current.Plural("status.updates", shell.AvailableUpdates)
                        : Localizer.Current["downloads.idle"];
            }

            // Detail is shown only while transferring and when there is text.
            var detail = active.DetailText.Length > 0 && active.IsTransferring
                ? "  ·  " + active.DetailText
                : "";
            return $"{active.Name}  ·  {active.PrimaryLabel}" +
                   $"{(active.ProgressText.Length > 0 ? " " + active.ProgressText : "")}{detail}";
        }
    }

    /// <summary>0..1. The active game's progress, otherwise the active tool's.</summary>
    public double ActiveProgress => Active?.Progress ?? ActiveTool?.Progress ?? 0;

    /// <summary>
    /// Every derived property is computed, so all of them are raised together, plus the shell's
    /// status.
    /// </summary>
    public void Refresh()
    {
        Raise(nameof(IsEmpty), nameof(Count), nameof(HasActivity), nameof(Summary),
            nameof(ActiveProgress), nameof(Active), nameof(ActiveTool));
        shell.RaiseStatus();
    }

    private sealed class ToolJob
    {
        public ToolJob(ToolViewModel tool, Func<Task> run, CancellationToken cancel)
        {
            Tool = tool;
            Run = run;
            Cancel = cancel;
            // Awaiters resume asynchronously, not inline while queue state is being changed.
            Done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public ToolViewModel Tool { get; }
        public Func<Task> Run { get; }
        public CancellationToken Cancel { get; }
        public TaskCompletionSource Done { get; }
        /// <summary>
        /// A field, not a property, so Dispose acts on the stored registration.
        /// </summary>
        public CancellationTokenRegistration Registration;
        public LinkedListNode<ToolJob>? Node;
    }
}
