/*
 * Backs the in-game overlay, the relative timestamps shown on activity rows, and the bug report
 * form. OverlayViewModel listens for FriendsViewModel snapshots and compares each one with the
 * presence map and invite set it kept from the previous snapshot, which decides what goes into an
 * OverlayToastQueue. Each Tick mirrors the queue's visible toasts and history into observable
 * collections of OverlayNoticeViewModel, which inherits its time formatting from PersonActivity.
 * BugReportDraft holds the text fields and an image editor, enables Send once the input limits are
 * met, and posts a multipart form. It keeps the same report id for as long as the payload hash
 * stays the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Evnomex.Platform;
using Evnomex.Social;

namespace Evnomex.Avalonia.ViewModels;

public sealed class OverlayViewModel : Infrastructure.Observable, IDisposable
{
    /// <summary>
    /// Every time-dependent value reads this clock, so a test can pass a fixed clock. Without one
    /// it uses UtcNow.
    /// </summary>
    private readonly Func<DateTimeOffset> now;
    private readonly FriendsViewModel friends;
    /// <summary>
    /// Together with snapshotAccount, this records which service instance and account the cached
    /// presence, invites and people belong to. SocialChanged resets all of them when either one
    /// changes.
    /// </summary>
    private object? snapshotOwner;
    private string? snapshotAccount;
    private readonly OverlayToastQueue queue = new();
    /// <summary>
    /// Stays false until the first snapshot for an owner has been recorded. That snapshot only sets
    /// the baseline and raises no notices.
    /// </summary>
    private bool seeded;
    private Dictionary<string, Presence> presence = new();
    private HashSet<string> invites = new();
    private bool open;
    private string gameName = "";
    private DateTimeOffset started;
    private string shortcut = "Shift+Tab";
    private string status = "";
    private OverlayPanel panel;
    /// <summary>
    /// A counter that gives every online notice its own id, even when the same friend comes online
    /// more than once.
    /// </summary>
    private int transition;
    private string? peopleTarget;
    /// <summary>
    /// Set by ShowPeople and cleared when the account changes. RefreshPeople shows no rows while
    /// either one is null.
    /// </summary>
    private Func<Friend, Task>? sendFriend, joinFriend;
    private bool picking;
    public System.Collections.ObjectModel.ObservableCollection<OverlayFriendAction> People { get; } = [];
    public System.Collections.ObjectModel.ObservableCollection<OverlayNoticeViewModel> Toasts { get; } = [];
    public System.Collections.ObjectModel.ObservableCollection<OverlayNoticeViewModel> Notifications { get; } = [];
    public OverlayViewModel(FriendsViewModel friends, Action resume, Func<DateTimeOffset>? now = null)
    {
        this.friends = friends;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        Resume = new Infrastructure.Command(resume);
        // Dispose removes this subscription.
        friends.SnapshotLoaded += SocialChanged;
    }
    public FriendsViewModel Friends => friends;
    public Infrastructure.AvatarImages Avatars => friends.Avatars;
    public bool IsOpen { get => open; private set => Set(ref open, value); }
    public string GameName => gameName;
    public string Shortcut
    {
        get => shortcut;
        set { Set(ref shortcut, value); Raise(nameof(ReturnHint)); }
    }
    public string ReturnHint => Localization.Localizer.Current.Format("overlay.returnHint", Shortcut);
    public string Status
    {
        get => status;
        set { Set(ref status, value); Raise(nameof(HasStatus)); }
    }
    public bool HasStatus => Status.Length > 0;
    /// <summary>
    /// Whole elapsed hours plus the minutes part. For example, 26h07m elapsed gives 26 and 7.
    /// </summary>
    public string SessionTime => Localization.Localizer.Current.Format(
        "overlay.sessionTime", (int)(now() - started).TotalHours, (now() - started).Minutes);
    /// <summary>
    /// Clock and Date are computed on every read. Tick raises change notifications for them so
    /// bound views refresh.
    /// </summary>
    public string Clock => now().ToLocalTime().ToString("t", Localization.Localizer.Current.Culture);
    public string Date => now().ToLocalTime().ToString("D", Localization.Localizer.Current.Culture);
    public Infrastructure.Command Resume { get; }
    public Infrastructure.Command Overview => new(() => Select(OverlayPanel.Overview));
    public Infrastructure.Command ShowInvites => new(() => Select(OverlayPanel.Invites));
    public Infrastructure.Command ShowNotifications => new(() => Select(OverlayPanel.Notifications));
    public Infrastructure.Command ShowAchievements => new(() => Select(OverlayPanel.Achievements));
    public OverlayPanel Panel => panel;
    public bool IsOverview => panel == OverlayPanel.Overview;
    public bool IsInvites => panel == OverlayPanel.Invites;
    public bool IsNotifications => panel == OverlayPanel.Notifications;
    public bool IsAchievements => panel == OverlayPanel.Achievements;
    public bool IsPeople => panel is OverlayPanel.Friends or OverlayPanel.InviteFriend;
    public bool IsPicker => panel == OverlayPanel.InviteFriend;
    /// <summary>
    /// Any panel value not listed here uses the overview title.
    /// </summary>
    public string PanelTitle => Localization.Localizer.Current[panel switch
    {
        OverlayPanel.Invites => "overlay.invites",
        OverlayPanel.Notifications => "overlay.notifications",
        OverlayPanel.Achievements => "overlay.achievements",
        OverlayPanel.Friends => "friends.title",
        OverlayPanel.InviteFriend => "overlay.inviteFriends",
        _ => "overlay.overview",
    }];
    /// <summary>
    /// The invite flag chooses the row action: send an invite (picker mode) or join the friend.
    /// This method does not change the selected panel.
    /// </summary>
    public void ShowPeople(bool invite, string target, Func<Friend, Task> send, Func<Friend, Task> join)
    {
        peopleTarget = target;
        sendFriend = send;
        joinFriend = join;
        picking = invite;
        RefreshPeople();
    }
    private void RefreshPeople()
    {
        People.Clear();
        if (sendFriend == null || joinFriend == null)
            return;
        // Rows go in-game first, then online, then offline. OrderByDescending on the bool moves
        // the target friend to the top, and because LINQ ordering is stable, the other rows keep
        // their group order.
        var people = friends.InGame.Concat(friends.Online).Concat(friends.Offline)
            .OrderByDescending(f => f.Friend.Id == peopleTarget);
        foreach (var person in people)
            People.Add(new OverlayFriendAction(person, picking, picking ? sendFriend : joinFriend));
    }
    public bool HasNotifications => Notifications.Count > 0;
    public bool NoNotifications => !HasNotifications;
    public void SetSession(string name, DateTimeOffset since)
    {
        gameName = name;
        started = since;
        Raise(nameof(GameName), nameof(SessionTime));
    }
    public void SetOpen(bool value) => IsOpen = value;
    public void Select(OverlayPanel value)
    {
        panel = value;
        Raise(nameof(Panel), nameof(IsOverview), nameof(IsInvites), nameof(IsNotifications), nameof(IsAchievements),
            nameof(IsPeople), nameof(IsPicker), nameof(PanelTitle));
    }
    /// <summary>
    /// Cycles through enum values 0 to 3. Adding 4 keeps a negative step from producing a negative
    /// remainder, so from 0 with direction -1 it gives (0 - 1 + 4) % 4 = 3.
    /// </summary>
    public void NavigatePanel(int direction) => Select((OverlayPanel)(((int)panel + direction + 4) % 4));
    private void SocialChanged(FriendsSnapshot snapshot)
    {
        // The service is compared by reference and the account by value. Any difference drops all
        // per-account state.
        if (!ReferenceEquals(snapshotOwner, snapshot.Service) || snapshotAccount != snapshot.Account)
        {
            queue.Clear();
            presence.Clear();
            invites.Clear();
            seeded = false;
            People.Clear();
            sendFriend = null;
            joinFriend = null;
            // The people rows were just cleared and their callbacks dropped, so the overlay leaves
            // the people panels.
            if (IsPeople)
                Select(OverlayPanel.Overview);
            snapshotOwner = snapshot.Service;
            snapshotAccount = snapshot.Account;
        }
        if (seeded)
        {
            foreach (var friend in snapshot.Friends)
                if (presence.TryGetValue(friend.Id, out var old) && old == Presence.Offline && friend.Presence != Presence.Offline)
                    Notify(new OverlayNotice($"online:{friend.Id}:{++transition}", friend.DisplayName,
                        friend.GameName is { } game
                            ? Localization.Localizer.Current.Format("friends.playing", game)
                            : Localization.Localizer.Current["overlay.nowOnline"],
                        now(), false, Initial(friend.DisplayName), friend.AvatarUrl, null, friend.FriendCode, friend.Presence));
            foreach (var invite in snapshot.Invites)
                if (!invites.Contains(invite.Id) && invite.ExpiresAt > now())
                    Notify(new OverlayNotice($"invite:{invite.Id}",
                        invite.FromName,
                        friends.Invites.FirstOrDefault(i => i.Invite.Id == invite.Id)?.Detail
                            ?? Localization.Localizer.Current.Format("invite.play", invite.GameId),
                        invite.CreatedAt ?? now(), true, Initial(invite.FromName), invite.AvatarUrl,
                        friends.Invites.FirstOrDefault(i => i.Invite.Id == invite.Id)?.GameName ?? invite.GameId,
                        invite.FromCode,
                        friends.PersonPresence(invite.FromCode)));
        }
        // The baseline is replaced only after the comparison, so the next snapshot is compared
        // with this one.
        presence = snapshot.Friends.ToDictionary(f => f.Id, f => f.Presence);
        invites = snapshot.Invites.Select(i => i.Id).ToHashSet();
        seeded = true;
        RefreshPeople();
        // Tick runs even when nothing was queued, so the collections and clock bindings refresh
        // after every snapshot.
        Tick();
    }
    /// <summary>
    /// Takes the first text element rather than the first char, so a surrogate pair or combining
    /// sequence stays whole. An empty name gives "?".
    /// </summary>
    private static string Initial(string name) => name.Length > 0 ? System.Globalization.StringInfo.GetNextTextElement(name).ToUpperInvariant() : "?";
    public void Notify(OverlayNotice notice)
    {
        // Tick runs only when the queue reports that it accepted the notice.
        if (queue.Enqueue(notice, now()))
            Tick();
    }
    public void Tick()
    {
        // The queue advances to the current time first, so the visible list reflects expiry before
        // it is copied.
        queue.Tick(now());
        Sync(Toasts, queue.Visible.Select(t => t.Notice));
        Sync(Notifications, queue.History);
        Raise(nameof(Clock), nameof(SessionTime), nameof(Date), nameof(HasNotifications), nameof(NoNotifications));
    }
    private void Sync(System.Collections.ObjectModel.ObservableCollection<OverlayNoticeViewModel> target, IEnumerable<OverlayNotice> source)
    {
        var desired = source.ToList();
        // When the notice sequence is unchanged under default equality, the existing rows are kept
        // and only their times are refreshed. Otherwise the whole collection is rebuilt.
        if (target.Select(item => item.Notice).SequenceEqual(desired))
        {
            foreach (var item in target)
                item.UpdateTime();
            return;
        }
        target.Clear();
        foreach (var notice in desired)
            target.Add(new OverlayNoticeViewModel(notice, now));
    }
    public void Dispose() => friends.SnapshotLoaded -= SocialChanged;
}
public sealed class OverlayFriendAction
{
    private readonly FriendItem person;
    private readonly bool invite;
    public OverlayFriendAction(FriendItem person, bool invite, Func<Friend, Task> action)
    {
        this.person = person;
        this.invite = invite;
        Act = new(() => action(person.Friend));
    }
    public FriendItem Person => person;
    public string ActionLabel => Localization.Localizer.Current[invite ? "overlay.sendInvite" : "invite.join"];
    /// <summary>
    /// Inviting is always allowed. Joining needs the friend's Join value to pass ValidJoin.
    /// </summary>
    public bool CanAct => invite || person.Friend.Join is { } join && OverlayOpenSession.ValidJoin(join);
    public Infrastructure.Command Act { get; }
}

/// <summary>A compact relative timestamp that refreshes independently from the person.</summary>
public abstract class PersonActivity : Infrastructure.Observable
{
    /// <summary>
    /// A private-use character that the translated invite text is split around.
    /// </summary>
    private const string GameMarker = "\uFFF0";

    private string? previousTime;
    public abstract string Title { get; }
    public abstract string Detail { get; }
    public virtual string Discriminator => "";
    public string DiscriminatorCaption => Discriminator.Length == 0 ? "" : " " + Discriminator;
    public virtual string GameName => "";
    /// <summary>
    /// Formats the invite template with the marker and splits on it. With a template such as "Play
    /// {0} now", BeforeGame is "Play " and AfterGame is " now", so a view can style the game name
    /// between them.
    /// </summary>
    public string BeforeGame => GameName.Length == 0
        ? Detail
        // Translators must preserve this internal marker exactly; it only splits the text
        // around the game name and is never shown.
        : Localization.Localizer.Current.Format("invite.play", GameMarker).Split(GameMarker)[0];
    public string AfterGame => GameName.Length == 0
        ? ""
        : Localization.Localizer.Current.Format("invite.play", GameMarker).Split(GameMarker)[1];
    public string RelativeTime => ActivityAt is { } at ? Ago(at, ActivityNow) : "";
    public string TimeCaption => RelativeTime.Length == 0 ? "" : " · " + RelativeTime;
    protected abstract DateTimeOffset? ActivityAt { get; }
    protected abstract DateTimeOffset ActivityNow { get; }
    /// <summary>
    /// Raises change notifications only when the text actually changes, so refreshing every row on
    /// each tick does not notify rows that stayed the same. Because previousTime starts as null,
    /// the first call always raises.
    /// </summary>
    public void UpdateTime()
    {
        var value = RelativeTime;
        if (value == previousTime)
            return;
        previousTime = value;
        Raise(nameof(RelativeTime), nameof(TimeCaption));
    }
    /// <summary>
    /// Returns the last five characters when they are '#' followed by four ASCII digits and
    /// something comes before them. For example, "abc#1234" gives "#1234", while "#1234" alone
    /// (length 5) gives "".
    /// </summary>
    public static string CodeDiscriminator(string? code) => code is { Length: > 5 } && code[^5] == '#' && code[^4..].All(char.IsAsciiDigit)
        ? code[^5..] : "";
    /// <summary>
    /// For example, 45 minutes gives minutes 45, 3h20 gives hours 3, and 50 hours gives days 2. An
    /// at value in the future makes the age negative, which falls into "just now".
    /// </summary>
    public static string Ago(DateTimeOffset at, DateTimeOffset now)
    {
        var age = now - at;
        return age.TotalMinutes < 1 ? Localization.Localizer.Current["ago.justNow"]
            : age.TotalHours < 1 ? Localization.Localizer.Current.Format("ago.minutes", (int)age.TotalMinutes)
            : age.TotalDays < 1 ? Localization.Localizer.Current.Format("ago.hours", (int)age.TotalHours)
            : Localization.Localizer.Current.Format("ago.days", (int)age.TotalDays);
    }
}

public sealed class OverlayNoticeViewModel : PersonActivity
{
    private OverlayNotice notice;
    private Func<DateTimeOffset> now;

    public OverlayNoticeViewModel(OverlayNotice notice, Func<DateTimeOffset> now)
    {
        this.notice = notice;
        this.now = now;
    }
    public OverlayNotice Notice => notice;
    public string Id => notice.Id;
    public override string Title => notice.Title;
    public override string Detail => notice.Detail;
    /// <summary>
    /// Only invite notices expose a game name. Online notices always return an empty one.
    /// </summary>
    public override string GameName => notice.Invite ? notice.GameName ?? "" : "";
    public override string Discriminator => CodeDiscriminator(notice.PersonCode);
    public string Initial => notice.Initial;
    public string? AvatarUrl => notice.AvatarUrl;
    public bool Invite => notice.Invite;
    public bool HasPresence => notice.PersonPresence.HasValue;
    public bool IsInGame => notice.PersonPresence == Presence.InGame;
    public bool IsOnline => notice.PersonPresence == Presence.Online;
    /// <summary>
    /// Away and Busy share a single flag.
    /// </summary>
    public bool IsAway => notice.PersonPresence is Presence.Away or Presence.Busy;
    public bool IsOffline => notice.PersonPresence == Presence.Offline;
    protected override DateTimeOffset? ActivityAt => notice.CreatedAt;
    protected override DateTimeOffset ActivityNow => now();
}

/// <summary>User-controlled report: local screenshot + edits, editable text, sent only on confirmation.</summary>
public sealed partial class BugReportDraft : Infrastructure.Observable, IDisposable
{
    private readonly ShellViewModel shell;
    private string title, description, comment, error;
    private bool sending, hasImage;
    private System.Guid reportId;
    /// <summary>
    /// The hash of the last payload that was attempted. SendAsync compares it with the new hash to
    /// decide whether reportId must change.
    /// </summary>
    private byte[]? lastPayloadHash;
    private Infrastructure.Command? send;

    public BugReportDraft(ShellViewModel shell, GameViewModel? game, byte[]? image, bool hasScreenshot)
    {
        this.shell = shell;
        title = "";
        description = "";
        comment = "";
        error = "";
        hasImage = hasScreenshot;
        reportId = System.Guid.NewGuid();
        Game = game;
        // An editor is created only when hasScreenshot is true, and in that case image must be
        // non-null.
        Editor = hasScreenshot ? new Controls.BugImageEditor(image!) : null;
    }
    public GameViewModel? Game { get; }
    public Controls.BugImageEditor? Editor { get; private set; }
    public void Dispose() => Editor?.Dispose();
    public string Title
    {
        get => title;
        // Each text setter refreshes Send so the bound command re-evaluates CanSend.
        set { Set(ref title, value); Send.Refresh(); }
    }
    public string Description
    {
        get => description;
        set { Set(ref description, value); Send.Refresh(); }
    }
    public string Comment
    {
        get => comment;
        set { Set(ref comment, value); Send.Refresh(); }
    }
    public string Error
    {
        get => error;
        private set { Set(ref error, value); Raise(nameof(HasError)); }
    }
    public bool HasError => Error.Length > 0;
    public bool Sending
    {
        get => sending;
        private set { Set(ref sending, value); Send.Refresh(); }
    }
    /// <summary>
    /// Title and description are checked after trimming: 1–120 and 1–4000 characters. The comment
    /// is not trimmed, may be empty, and is capped at 2000.
    /// </summary>
    public bool CanSend => !Sending && hasImage && Editor is not null && Title.Trim() is { Length: > 0 and <= 120 }
                           && Description.Trim() is { Length: > 0 and <= 4000 } && Comment.Length <= 2_000;

    public bool HasScreenshot => hasImage;
    public bool IsMissingScreenshot => !hasImage;

    /// <summary>In-place annotation text bound to the selected on-image text element.</summary>
    public string AnnotationText
    {
        get => Editor?.AnnotationText ?? "";
        set
        {
            // Without an editor the text is discarded, but the change notification is still
            // raised.
            if (Editor is not null)
                Editor.AnnotationText = value;
            Raise();
        }
    }

    public bool IsCrop => Editor?.Tool == Controls.BugTool.Crop;
    public bool IsPen => Editor?.Tool == Controls.BugTool.Pen;
    public bool IsArrow => Editor?.Tool == Controls.BugTool.Arrow;
    public bool IsText => Editor?.Tool == Controls.BugTool.Text;
    private void SelectTool(Controls.BugTool tool)
    {
        if (Editor is not null)
            Editor.Tool = tool;
        Raise(nameof(IsCrop), nameof(IsPen), nameof(IsArrow), nameof(IsText));
    }
    public Infrastructure.Command Crop => new(() => SelectTool(Controls.BugTool.Crop));
    public Infrastructure.Command Pen => new(() => SelectTool(Controls.BugTool.Pen));
    public Infrastructure.Command Arrow => new(() => SelectTool(Controls.BugTool.Arrow));
    public Infrastructure.Command Text => new(() => SelectTool(Controls.BugTool.Text));
    public Infrastructure.Command Undo => new(() => Editor?.Undo());
    public Infrastructure.Command Clear => new(() => Editor?.Clear());
    public Infrastructure.Command Import => new(ImportAsync);
    public Infrastructure.Command Close => new(shell.CloseBugReport);
    /// <summary>
    /// Created once and cached, so Refresh calls reach the same instance the view bound to.
    /// </summary>
    public Infrastructure.Command Send => send ??= new(SendAsync,
        () => CanSend);
    /// <summary>
    /// Posts title, description, comment, game, launcher version, report id and the annotated
    /// screenshot to hub.Config.BugReports. The report id stays while the payload does, so a
    /// retry after a lost answer is the same report to the service; a changed payload is a new one.
    /// </summary>
    private async Task SendAsync()
    {
        var hub = shell.Hub;
        // CanSend is checked again here because the command can be invoked directly. With no
        // configured endpoint, nothing happens.
        if (!CanSend || hub.Config.BugReports is not { } endpoint) return;
        Sending = true;
        Error = "";
        try
        {
            var png = Editor!.ExportPng();
            var fields = new Dictionary<string, string> { ["title"] = Title.Trim(), ["description"] = Description.Trim(),
                ["comment"] = Comment, ["game"] = Game?.Id ?? "", ["version"] = shell.HubVersion };
            // The hash covers the newline-joined field values followed by the PNG bytes. The first
            // attempt keeps the constructor's id, and a later attempt gets a fresh id only if this
            // hash differs from the previous one.
            var hash = System.Security.Cryptography.SHA256.HashData([.. System.Text.Encoding.UTF8.GetBytes(string.Join("\n", fields.Values)), .. png]);
            if (lastPayloadHash is not null && !hash.AsSpan().SequenceEqual(lastPayloadHash)) reportId = System.Guid.NewGuid();
            lastPayloadHash = hash;
            var uri = new Uri(endpoint);
            // The URI must pass the download policy check before anything is posted. Loopback HTTP
            // is allowed only through the dev setting.
            Net.DownloadHttp.RequireAllowed(uri, hub.Config.Dev.AllowLoopbackHttp);
            using var form = new System.Net.Http.MultipartFormDataContent { { new System.Net.Http.StringContent(reportId.ToString()), "reportId" } };
            foreach (var (name, value) in fields) form.Add(new System.Net.Http.StringContent(value), name);
            var screenshot = new System.Net.Http.ByteArrayContent(png);
            screenshot.Headers.ContentType = new("image/png");
            form.Add(screenshot, "screenshot", "bug-report.png");
            using var response = await hub.Http.PostAsync(uri, form);
            response.EnsureSuccessStatusCode();
            hub.Log.Info("bug report " + reportId + " sent");
            // Sending is cleared before the shell completes the draft, so the command state is
            // settled before the draft is handed back.
            Sending = false;
            shell.CompleteBugReport(this);
            shell.Toast(Localization.Localizer.Current["bug.sent"]);
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException or UriFormatException
            or InvalidOperationException or System.IO.IOException)
        {
            hub.Log.Warn("bug report: " + e.Message);
            Error = Formatting.Problem(e);
            Sending = false;
        }
    }
    private async Task ImportAsync()
    {
        if (shell.ScreenshotPicker is null || Sending)
            return;
        try
        {
            var bytes = await shell.ScreenshotPicker();
            // These checks run again after the await because the picker may stay open while a send
            // starts or the shell swaps in a different draft.
            if (bytes is null || Sending || shell.BugDraft != this)
                return;
            var previous = Editor;
            // Replacing the editor resets the tool selection that the IsCrop–IsText flags read, so
            // those are raised along with it.
            Editor = new Controls.BugImageEditor(bytes);
            hasImage = true;
            Raise(nameof(Editor), nameof(HasScreenshot), nameof(IsMissingScreenshot),
                nameof(IsCrop), nameof(IsPen), nameof(IsArrow), nameof(IsText));
            // The old editor is disposed only after the views have been told about the new one.
            previous?.Dispose();
            Send.Refresh();
            Error = "";
        }
        catch (Exception e) when (e is ArgumentException or System.IO.InvalidDataException
            or System.IO.IOException or UnauthorizedAccessException)
        {
            Error = Localization.Localizer.Current["bug.invalidImage"];
        }
    }
}
