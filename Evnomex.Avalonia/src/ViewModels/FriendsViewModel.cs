/*
 * Loads and shows a signed-in player's friends, friend requests, open game invites, friend
 * suggestions and privacy settings, all read from a friends service that is fetched through a
 * delegate on every use. RefreshAsync is the centre: it follows the current service's Changed
 * event, starts all five loads at once and fills the bound collections. It uses a generation
 * number and a cancellation token so that only the newest refresh is applied. Change notices are
 * collapsed by OnChanged into one refresh after a short delay. The item classes call back into
 * their owner: actions go through RunAsync, which reports an outcome in Message and then
 * refreshes. Dismissed suggestions are kept per account in a dictionary that the caller supplies,
 * and the caller persists it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using Evnomex.Avalonia.Infrastructure;
using Evnomex.Avalonia.Localization;
using Evnomex.Model;
using Evnomex.Social;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>
/// Friends list, friend requests and incoming game invites.
///
/// Change notifications are debounced: only the most recent state is worth
/// showing.
/// </summary>
public sealed partial class FriendsViewModel : Observable
{
    /// <summary>
    /// A factory, not an instance. Service calls it on every read, so a service replaced after
    /// sign-in is picked up, and RefreshAsync compares references to detect that swap.
    /// </summary>
    private readonly Func<IFriendsService> service;
    private readonly Func<Invite, Task> join;
    private readonly Func<string, string> gameName;
    private readonly Func<bool> signedIn;
    private readonly Func<string?> accountId;
    /// <summary>
    /// Maps an account id to the user ids hidden from its suggestions. Dismiss changes the
    /// dictionary in place and then calls saveDismissed. The defaults are a fresh dictionary and a
    /// save that does nothing, so dismissals then last only as long as this instance.
    /// </summary>
    private readonly Dictionary<string, List<string>> dismissed;
    private readonly Action saveDismissed;
    private readonly IReadOnlyList<SignInProvider> providers;
    private readonly Action openLinkedAccounts;
    /// <summary>
    /// The service whose Changed event currently has OnChanged attached. It stays null until the
    /// first RefreshAsync, so no change notice arrives before then.
    /// </summary>
    private IFriendsService? subscribed;
    /// <summary>
    /// True from the moment a delayed refresh is scheduled until its timer callback starts.
    /// </summary>
    private bool refreshQueued;
    /// <summary>
    /// Each refresh cancels the previous refresh's token and takes the next generation number. A
    /// refresh applies its results only if its number is still the latest.
    /// </summary>
    private CancellationTokenSource? refreshCancel;
    private int refreshGeneration;
    /// <summary>
    /// Guards refreshCancel and refreshGeneration together, so cancelling, replacing the source and
    /// taking the next number happen as one step.
    /// </summary>
    private readonly object refreshGate = new();

    public FriendsViewModel(
        Func<IFriendsService> service,
        Func<Invite, Task> join,
        Func<string, string> gameName,
        Func<bool> signedIn,
        Func<string?>? accountId = null,
        Dictionary<string, List<string>>? dismissed = null,
        Action? saveDismissed = null,
        IReadOnlyList<SignInProvider>? providers = null,
        Action? openLinkedAccounts = null,
        AvatarImages? avatars = null,
        Func<DateTimeOffset>? now = null)
    {
        Avatars = avatars;
        // The clock used for invite expiry and for time labels. It defaults to UTC.
        Now = now ?? (() => DateTimeOffset.UtcNow);
        this.signedIn = signedIn;
        this.service = service;
        this.join = join;
        this.gameName = gameName;
        // With no account id, the hidden list is empty and Dismiss ignores every call.
        this.accountId = accountId ?? (() => null);
        this.dismissed = dismissed ?? new();
        this.saveDismissed = saveDismissed ?? (() => {});
        this.providers = providers ?? [];
        this.openLinkedAccounts = openLinkedAccounts ?? (() => {});

        // The command can run only when Code holds a non-whitespace character. The Code setter
        // calls Add.Refresh so that this check is made again.
        Add = new Command(AddAsync, () => Code.Trim().Length > 0);
        // Labels are looked up once, at construction. The values are the strings compared against
        // the privacy settings' fields.
        FriendRequestOptions =
            new[] { "everyone", "friendsOfFriends", "nobody" }
                .Select(v => new Choice<string>(Localizer.Current["privacy.requests." + v], v)).ToList();
        InviteOptions =
            new[] { "friends", "nobody" }
                .Select(v => new Choice<string>(Localizer.Current["privacy.invites." + v], v)).ToList();
    }

    /// <summary>
    /// Now, for time labels. Read at bind time, so the label keeps ageing
    /// between refreshes.
    /// </summary>
    internal Func<DateTimeOffset> Now { get; }

    /// <summary>
    /// The presence a person was last seen with, for choosing their
    /// activity icon -- none when they are not on the list.
    /// </summary>
    internal Presence? PersonPresence(string? code) =>
        code is null ? null
            : InGame.Concat(Online).Concat(Offline).FirstOrDefault(f => f.Code == code)?.Friend.Presence;

    public AvatarImages? Avatars { get; }

    /// <summary>The signed-in profile's own picture.</summary>
    public string? SelfAvatarUrl => Available ? Service.AvatarUrl : null;

    /// <summary>
    /// Read at call time, not bound at construction.
    /// </summary>
    internal IFriendsService Service => service();

    /// <summary>
    /// Friends are split by presence, and each list is sorted by display name. A presence other
    /// than the five values tested in RefreshAsync puts a friend in none of the three lists.
    /// </summary>
    public ObservableCollection<FriendItem> InGame { get; } = [];
    public ObservableCollection<FriendItem> Online { get; } = [];
    public ObservableCollection<FriendItem> Offline { get; } = [];
    /// <summary>
    /// Incoming requests come first.
    /// </summary>
    public ObservableCollection<RequestItem> Requests { get; } = [];
    public ObservableCollection<InviteItem> Invites { get; } = [];
    /// <summary>
    /// Suggestions leave out existing friends and anyone dismissed under the current account.
    /// </summary>
    public ObservableCollection<SuggestionItem> Suggestions { get; } = [];
    /// <summary>
    /// One entry for each provider that the suggestion response reports.
    /// </summary>
    public ObservableCollection<ProviderStatusItem> ProviderStatuses { get; } = [];

    public bool HasSuggestions => Suggestions.Count > 0;
    /// <summary>
    /// Shown only when providers are configured; with none, neither the empty-state prompt nor the
    /// no-match prompt appears.
    /// </summary>
    public bool ShowSuggestionEmpty => Available && Suggestions.Count == 0 && providers.Count > 0;
    /// <summary>
    /// Requires a provider that reports "unlinked" or "private" and is also enabled in the
    /// configured list. A provider that is disabled or unconfigured never asks to be linked.
    /// </summary>
    public bool ShowLinkPrompt => ShowSuggestionEmpty &&
        ProviderStatuses.Any(p => p.Status is "unlinked" or "private" &&
            providers.Any(config => config.Enabled && config.Alias == p.Alias));
    /// <summary>
    /// Shown when some provider reports "ready" yet no suggestions remain after filtering.
    /// </summary>
    public bool ShowNoMatches => ShowSuggestionEmpty && ProviderStatuses.Any(p => p.Status == "ready");

    /// <summary>
    /// Refresh on demand.
    /// </summary>
    public Command Refresh => new(async () => await RefreshAsync());

    /// <summary>
    /// The getter builds a new Command each time it is read.
    /// </summary>
    public Command OpenLinkedAccounts => new(() => openLinkedAccounts());

    /// <summary>
    /// True only while there is an account to have friends with.
    /// </summary>
    public bool Available => signedIn() && Service.Available;

    public bool Unavailable => !Available;

    /// <summary>
    /// The signed-in account's own code, to show and copy.
    /// </summary>
    public string? FriendCode => Available ? Service.FriendCode : null;

    /// <summary>
    /// In-game friends count as online. Example: 2 in game, 3 online and 4 offline give OnlineCount
    /// 5, and the summary is formatted with 5 and 9.
    /// </summary>
    public int OnlineCount => InGame.Count + Online.Count;
    public bool HasAnyOnline => OnlineCount > 0;
    public bool HasAnyFriends => InGame.Count + Online.Count + Offline.Count > 0;

    public string OnlineSummary => Localizer.Current.Format(
        "friends.summary", OnlineCount, InGame.Count + Online.Count + Offline.Count);

    /// <summary>
    /// Unlike OnlineCount, this counts only the Online list.
    /// </summary>
    public string OnlineHeader => Localizer.Current.Format("friends.onlineHeader", Online.Count);
    public string InGameHeader => Localizer.Current.Format("friends.inGameHeader", InGame.Count);
    public string OfflineHeader => Localizer.Current.Format("friends.offlineHeader", Offline.Count);
    public string RequestsHeader => Localizer.Current.Format("friends.requestsHeader", Requests.Count);
    public string InvitesHeader => Localizer.Current.Format("friends.invitesHeader", Invites.Count);

    /// <summary>
    /// These derived flags raise no notices of their own. RefreshAsync raises them all after
    /// filling the lists, and Dismiss raises the suggestion flags.
    /// </summary>
    public bool HasInGame => InGame.Count > 0;
    public bool HasOnline => Online.Count > 0;
    public bool HasOffline => Offline.Count > 0;
    public bool HasRequests => Requests.Count > 0;
    public bool HasInvites => Invites.Count > 0;

    /// <summary>
    /// What the nav calls for your attention: invites, plus requests that
    /// came to you rather than ones you sent.
    /// </summary>
    public int IncomingCount => Requests.Count(r => r.Incoming) + Invites.Count;

    private string code = "";
    public string Code
    {
        get => code;
        // The command's enabled state depends on Code, so it is refreshed on every edit.
        set { Set(ref code, value); Add.Refresh(); }
    }

    private string message = "";
    public string Message
    {
        get => message;
        // An empty string means there is nothing to report. AddAsync relies on this to tell
        // success from failure.
        private set { Set(ref message, value); Raise(nameof(HasMessage)); }
    }

    public bool HasMessage => Message.Length > 0;

    public Command Add { get; }

    public IReadOnlyList<Choice<string>> FriendRequestOptions { get; }
    /// <summary>
    /// Holds the last loaded settings. The Privacy setters change this object in place and send the
    /// whole of it. RefreshAsync replaces it with the loaded copy.
    /// </summary>
    private PrivacySettings privacy = new();
    /// <summary>
    /// Raised only by a refresh whose results were applied.
    /// </summary>
    public event Action<FriendsSnapshot>? SnapshotLoaded;

    public IReadOnlyList<Choice<string>> InviteOptions { get; }
    public Choice<string>? PrivacyFriendRequests
    {
        get => FriendRequestOptions.FirstOrDefault(c => c.Value == privacy.FriendRequests);
        // A null choice, or the value already held, is ignored, so selecting the current option
        // again does not save.
        set { if (value != null && value.Value != privacy.FriendRequests) { privacy.FriendRequests = value.Value; SavePrivacy(); } }
    }
    public Choice<string>? PrivacyInvites
    {
        get => InviteOptions.FirstOrDefault(c => c.Value == privacy.Invites);
        set { if (value != null && value.Value != privacy.Invites) { privacy.Invites = value.Value; SavePrivacy(); } }
    }
    /// <summary>
    /// Unlike the choice setters, these boolean setters save on every set, even when the value is
    /// unchanged.
    /// </summary>
    public bool PrivacyDiscoverable { get => privacy.DiscoverableByFriendCode; set { privacy.DiscoverableByFriendCode = value; SavePrivacy(); } }
    public bool PrivacyDiscoverableViaLinkedAccounts { get => privacy.DiscoverableViaLinkedAccounts; set { privacy.DiscoverableViaLinkedAccounts = value; SavePrivacy(); } }
    public bool PrivacyShowPresence { get => privacy.ShowPresence; set { privacy.ShowPresence = value; SavePrivacy(); } }
    public bool PrivacyShowActivity { get => privacy.ShowActivity; set { privacy.ShowActivity = value; SavePrivacy(); } }

    /// <summary>
    /// Ask again shortly. A refresh that is already queued is not queued
    /// a second time.
    /// </summary>
    private void OnChanged()
    {
        // While a refresh is pending, further notices are absorbed. A burst of changes within 300
        // ms therefore gives one refresh.
        if (refreshQueued)
        {
            return;
        }

        refreshQueued = true;
        global::Avalonia.Threading.DispatcherTimer.RunOnce(async () =>
        {
            // The flag is cleared before awaiting, so a change during the refresh schedules
            // another one.
            refreshQueued = false;
            await RefreshAsync();
        }, TimeSpan.FromMilliseconds(300));
    }

    /// <summary>
    /// Loads friends, requests, invites, suggestions and privacy from the current service, then
    /// raises SnapshotLoaded. Of overlapping refreshes only the latest is shown.
    /// </summary>
    internal async Task RefreshAsync()
    {
        // Change notices follow the service in use, so a swapped service after sign-in or an
        // account change is listened to instead of the old one.
        var service = Service;
        // Only on a new instance is the old handler removed and the new one attached. This keeps
        // the handler from being added twice.
        if (!ReferenceEquals(service, subscribed))
        {
            if (subscribed is not null)
            {
                subscribed.Changed -= OnChanged;
            }
            subscribed = service;
            service.Changed += OnChanged;
        }

        CancellationToken cancel;
        int generation;
        lock (refreshGate)
        {
            // Cancelling makes the older refresh's loads stop. Incrementing under the lock gives
            // every refresh a distinct number.
            refreshCancel?.Cancel();
            refreshCancel = new CancellationTokenSource();
            cancel = refreshCancel.Token;
            generation = ++refreshGeneration;
        }

        IReadOnlyList<Friend> friends = [];
        IReadOnlyList<RequestEntry> requests = [];
        IReadOnlyList<Invite> invites = [];
        var suggestions = new FriendSuggestions([], [], []);
        var loaded = new PrivacySettings();
        // Signed out, every list is emptied.
        if (Available)
        {
            try
            {
                // All five loads start before any is awaited, so they run at the same time. After
                // WhenAll succeeds, reading Result does not block.
                var friendsLoad = service.GetFriendsAsync(cancel);
                var requestsLoad = service.GetRequestsAsync(cancel);
                var invitesLoad = service.GetInvitesAsync(cancel);
                var suggestionsLoad = service.GetSuggestionsAsync(cancel);
                var privacyLoad = service.GetPrivacyAsync(cancel);
                await Task.WhenAll(friendsLoad, requestsLoad, invitesLoad, suggestionsLoad, privacyLoad);
                (friends, requests, invites, suggestions, loaded) =
                    (friendsLoad.Result, requestsLoad.Result, invitesLoad.Result, suggestionsLoad.Result, privacyLoad.Result);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // A newer refresh cancelled this one and will do the showing, so nothing is
                // reported.
                return;
            }
            catch (Exception e) when (e is SocialException or HttpRequestException or TaskCanceledException)
            {
                // The lists keep what they showed; only the newest refresh reports.
                if (generation == refreshGeneration)
                {
                    Message = Describe(e);
                }
                return;
            }
        }

        // A newer refresh, or a swapped service, has the say.
        if (generation != refreshGeneration || !ReferenceEquals(service, Service))
        {
            // The check runs even when nothing was loaded. A stale signed-out pass therefore
            // cannot empty lists that a newer pass filled.
            return;
        }

        var account = accountId();
        var now = Now();
        var friendIds = friends.Select(f => f.Id).ToHashSet();
        // Only the current account's dismissals apply. With no account, nothing is hidden.
        var hidden = account is not null && dismissed.TryGetValue(account, out var list) ? list : [];
        // An invite whose ExpiresAt equals now already counts as expired and is dropped.
        var open = invites.Where(i => i.ExpiresAt > now).ToList();
        // Sorted once with case-insensitive comparison in the current culture. The three presence
        // lists keep this order.
        var sorted = friends.OrderBy(f => f.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        Fill(InGame, sorted.Where(f => f.Presence == Presence.InGame).Select(f => new FriendItem(this, f)));
        // Away and Busy are online too: OnlineCount counts them.
        Fill(Online, sorted.Where(f => f.Presence is Presence.Online or Presence.Away or Presence.Busy).Select(f => new FriendItem(this, f)));
        Fill(Offline, sorted.Where(f => f.Presence == Presence.Offline).Select(f => new FriendItem(this, f)));
        // Ordering on a bool puts true first, so incoming requests lead. Requests of the same kind
        // keep the service's order.
        Fill(Requests, requests.OrderByDescending(r => r.Incoming).Select(r => new RequestItem(this, r)));
        Fill(Invites, open.Select(i => new InviteItem(this, i, gameName(i.GameId))));
        // Each item carries the account it was built for. AddSuggestionAsync and Dismiss can then
        // ignore an item left over from an earlier account.
        Fill(Suggestions, suggestions.Suggestions.Where(s => !friendIds.Contains(s.UserId) && !hidden.Contains(s.UserId))
            .Select(s => new SuggestionItem(this, s, Localizer.Current.Format("friends.suggestedFrom", string.Join(", ", s.Sources.Select(ProviderName))), account!)));
        Fill(ProviderStatuses, suggestions.Providers.Select(p =>
            new ProviderStatusItem(p.Alias, ProviderName(p.Alias), p.Status, Localizer.Current["friends.provider." + p.Status])));
        // The settings are replaced before the notices below, so the bound controls read the new
        // values.
        privacy = loaded;
        Raise(nameof(SelfAvatarUrl), nameof(Available), nameof(Unavailable), nameof(FriendCode), nameof(OnlineCount), nameof(HasAnyOnline),
            nameof(HasAnyFriends), nameof(OnlineSummary), nameof(OnlineHeader), nameof(InGameHeader), nameof(OfflineHeader),
            nameof(RequestsHeader), nameof(InvitesHeader), nameof(HasInGame), nameof(HasOnline), nameof(HasOffline), nameof(HasRequests),
            nameof(HasInvites), nameof(IncomingCount), nameof(HasSuggestions), nameof(ShowSuggestionEmpty), nameof(ShowLinkPrompt),
            nameof(ShowNoMatches), nameof(PrivacyFriendRequests), nameof(PrivacyInvites), nameof(PrivacyDiscoverable),
            nameof(PrivacyDiscoverableViaLinkedAccounts), nameof(PrivacyShowPresence), nameof(PrivacyShowActivity));
        // Raised after the lists are filled: the overlay reads them in its handler.
        SnapshotLoaded?.Invoke(new FriendsSnapshot(service, account ?? "", friends, open));
    }

    /// <summary>
    /// A provider that is not configured is shown by its alias.
    /// </summary>
    private string ProviderName(string alias) => providers.FirstOrDefault(p => p.Alias == alias)?.Name ?? alias;

    /// <summary>
    /// Clears the collection, then adds items one at a time, so every item raises its own
    /// collection notice. All items are new objects on each refresh.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Run a friend action, show what happened, then refresh so the result
    /// shows at once.
    /// </summary>
    internal async Task RunAsync(Func<CancellationToken, Task> action)
    {
        try
        {
            // No token is passed, so a later refresh does not cancel the person's action.
            await action(CancellationToken.None);
            // Success clears any earlier message.
            Message = "";
        }
        catch (SocialException e)
        {
            Message = Describe(e);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Network failures show a generic unavailable message. Any other exception escapes,
            // and the refresh below is skipped.
            Message = Localizer.Current["social.service_unavailable"];
        }

        // The refresh runs after both success and a handled failure.
        await RefreshAsync();
    }

    /// <summary>
    /// Accept an invite.
    /// </summary>
    internal Task JoinAsync(Invite invite) => join(invite);

    internal async Task AddSuggestionAsync(string userId, string? itemAccount)
    {
        // The item must belong to the current account, and a service must be available.
        if (itemAccount != accountId() || !Available)
        {
            return;
        }

        // The service is captured so that a swap during the await can be detected.
        var service = Service;
        try
        {
            await service.SendRequestToUserAsync(userId);
        }
        catch (SocialException e)
        {
            // The error is shown only while the same account and service are still current.
            if (itemAccount == accountId() && ReferenceEquals(service, Service))
            {
                Message = Describe(e);
            }

            return;
        }
        catch (HttpRequestException)
        {
            if (itemAccount == accountId() && ReferenceEquals(service, Service))
            {
                Message = Localizer.Current["social.service_unavailable"];
            }

            return;
        }

        // The checks are repeated after the await: a sign-out or swap during the send hides the
        // confirmation and skips the refresh.
        if (itemAccount != accountId() || !ReferenceEquals(service, Service) || !Available)
        {
            return;
        }
        Message = Localizer.Current["friends.sent"];
        await RefreshAsync();
    }

    internal void Dismiss(string userId, string? itemAccount)
    {
        // Items from another account are ignored, and so are calls when there is no account.
        if (itemAccount != accountId() || string.IsNullOrEmpty(itemAccount))
        {
            return;
        }

        if (!dismissed.TryGetValue(itemAccount, out var hidden))
        {
            // The list is created on the first dismissal for that account.
            dismissed[itemAccount] = hidden = [];
        }

        // A user id is stored only once, and the save is called only when the list actually
        // changes.
        if (!hidden.Contains(userId))
        {
            hidden.Add(userId);
            saveDismissed();
        }

        // The item is removed from the visible list at once, without waiting for a refresh.
        if (Suggestions.FirstOrDefault(s => s.UserId == userId) is { } suggestion)
        {
            Suggestions.Remove(suggestion);
        }
        Raise(nameof(HasSuggestions), nameof(ShowSuggestionEmpty), nameof(ShowLinkPrompt), nameof(ShowNoMatches));
    }

    private async Task AddAsync()
    {
        // The code's format is checked locally before any request is sent.
        if (!FriendCodes.IsValid(Code))
        {
            Message = Localizer.Current["social.friend_code_invalid"];
            return;
        }

        await RunAsync(ct => Service.SendRequestAsync(Code, ct));
        // RunAsync clears Message on success. A failing send, or a failing refresh after it,
        // leaves a message, and then the code stays in the box.
        if (!HasMessage)
        {
            Message = Localizer.Current["friends.sent"];
            Code = "";
        }
    }

    /// <summary>
    /// Runs without being awaited. It sends the whole privacy object, and RunAsync's refresh then
    /// reloads the settings from the service.
    /// </summary>
    private void SavePrivacy() => _ = RunAsync(ct => Service.SetPrivacyAsync(privacy, ct));

    /// <summary>
    /// Present an error to the person. Prefer the local catalogue over the
    /// server-supplied string: a newer service must not put untranslated text in
    /// front of someone. Unknown codes fall back to a generic message.
    /// </summary>
    public static string Describe(SocialException e)
    {
        // A lookup that comes back as the key itself is treated as missing.
        var key = "social." + e.Code;
        var message = Localizer.Current[key];
        if (message == key)
        {
            message = Localizer.Current["social.internal_error"];
        }
        // Each parameter replaces its "{name}" placeholder. The generic fallback is also
        // substituted. Example: the pair ("count", "3") turns "{count}" into "3".
        foreach (var (k, v) in e.Params)
        {
            message = message.Replace("{" + k + "}", v);
        }
        return message;
    }

    /// <summary>A failed call to the social service: its own error as above, else the service being unreachable.</summary>
    public static string Describe(Exception e) => e is SocialException social ? Describe(social) : Localizer.Current["social.service_unavailable"];
}

/// <summary>
/// A pending friend request, with the calls that resolve it.
/// </summary>
public sealed class RequestItem : PersonActivity
{
    /// <summary>
    /// Every action goes back through the owner, so it sets Message and refreshes.
    /// </summary>
    private readonly FriendsViewModel owner;
    private readonly RequestEntry request;

    public RequestItem(FriendsViewModel owner, RequestEntry request)
    {
        this.owner = owner;
        this.request = request;
    }

    public string Name => request.DisplayName;

    public override string Title => Name;

    public override string Detail => Label;

    public override string Discriminator => CodeDiscriminator(request.FriendCode);

    protected override DateTimeOffset? ActivityAt => request.CreatedAt;

    /// <summary>
    /// Reads the owner's clock each time, so the age shown keeps moving between refreshes.
    /// </summary>
    protected override DateTimeOffset ActivityNow => owner.Now();

    public string? AvatarUrl => request.AvatarUrl;

    /// <summary>
    /// The first character, upper-cased, or "?" for an empty name.
    /// </summary>
    public string Initial
        => request.DisplayName.Length > 0
            ? request.DisplayName[..1].ToUpperInvariant()
            : "?";

    public bool Incoming => request.Incoming;

    public string Label => Localizer.Current[request.Incoming ? "friends.wantsToBeFriends" : "friends.requestSent"];

    /// <summary>
    /// Accept and Decline make the same call with true or false.
    /// </summary>
    public Command Accept => new(() => owner.RunAsync(t => owner.Service.AnswerAsync(request.Id, true, t)));

    public Command Decline => new(() => owner.RunAsync(t => owner.Service.AnswerAsync(request.Id, false, t)));
}

/// <summary>
/// An incoming game invite, with accept and decline.
/// </summary>
public sealed class InviteItem : PersonActivity
{
    private readonly FriendsViewModel owner;
    /// <summary>
    /// The display name, resolved by the owner when the item was built.
    /// </summary>
    private readonly string gameName;

    public InviteItem(FriendsViewModel owner, Invite invite, string gameName)
    {
        this.owner = owner;
        Invite = invite;
        this.gameName = gameName;
    }

    public Invite Invite { get; }

    public string? AvatarUrl => Invite.AvatarUrl;

    public override string Title => Invite.FromName;

    public override string Detail => Localizer.Current.Format("invite.play", gameName);

    public override string GameName => gameName;

    public override string Discriminator => CodeDiscriminator(Invite.FromCode);

    protected override DateTimeOffset? ActivityAt => Invite.CreatedAt;

    protected override DateTimeOffset ActivityNow => owner.Now();

    /// <summary>
    /// The sender is looked up by friend code in the friend lists. If the sender is not a friend,
    /// this and every Is flag below are false.
    /// </summary>
    public bool HasPresence => owner.PersonPresence(Invite.FromCode) is not null;

    public bool IsInGame => owner.PersonPresence(Invite.FromCode) == Presence.InGame;

    /// <summary>
    /// Only plain Online: Away and Busy fall under IsAway.
    /// </summary>
    public bool IsOnline => owner.PersonPresence(Invite.FromCode) == Presence.Online;

    /// <summary>
    /// Away and Busy both count as away.
    /// </summary>
    public bool IsAway => owner.PersonPresence(Invite.FromCode) is Presence.Away or Presence.Busy;

    public bool IsOffline => owner.PersonPresence(Invite.FromCode) == Presence.Offline;

    public string Initial => Invite.FromName.Length > 0 ? Invite.FromName[..1].ToUpperInvariant() : "?";

    /// <summary>
    /// Joining bypasses RunAsync, so it sets no message and starts no refresh.
    /// </summary>
    public Command Join => new(() => owner.JoinAsync(Invite));

    /// <summary>
    /// Declining goes through RunAsync, so the invite's removal shows after the refresh.
    /// </summary>
    public Command Decline => new(() => owner.RunAsync(t => owner.Service.DeclineInviteAsync(Invite.Id, t)));
}

/// <summary>
/// A suggested person, with the calls that add or dismiss them.
/// </summary>
public sealed class SuggestionItem : Observable
{
    private readonly FriendsViewModel owner;
    private readonly FriendSuggestion suggestion;
    private readonly string sourceLabel;
    /// <summary>
    /// The account this suggestion was built for, checked by the owner before it acts.
    /// </summary>
    private readonly string accountId;

    public SuggestionItem(FriendsViewModel owner, FriendSuggestion suggestion, string sourceLabel, string accountId)
    {
        this.owner = owner;
        this.suggestion = suggestion;
        this.sourceLabel = sourceLabel;
        this.accountId = accountId;
    }

    public string UserId => suggestion.UserId;

    public string? AvatarUrl => suggestion.AvatarUrl;

    /// <summary>
    /// The friend code when there is one, otherwise name and discriminator. Example: "Player" and
    /// "0042" give "Player#0042".
    /// </summary>
    public string Name => suggestion.FriendCode.Length > 0
        ? suggestion.FriendCode
        : $"{suggestion.DisplayName}#{suggestion.Discriminator}";

    public string Initial => suggestion.DisplayName.Length > 0 ? suggestion.DisplayName[..1].ToUpperInvariant() : "?";

    public string Source => sourceLabel;

    public Command Add => new(() => owner.AddSuggestionAsync(suggestion.UserId, accountId));

    public Command Dismiss => new(() => owner.Dismiss(suggestion.UserId, accountId));
}

/// <summary>
/// Label is the localized text for Status, and Name is the configured name or the alias.
/// </summary>
public sealed record ProviderStatusItem(string Alias, string Name, string Status, string Label);

/// <summary>
/// Account is an empty string when nobody is signed in. Invites holds only those that had not
/// expired.
/// </summary>
public sealed record FriendsSnapshot(
    IFriendsService Service,
    string Account,
    IReadOnlyList<Friend> Friends,
    IReadOnlyList<Invite> Invites
);
