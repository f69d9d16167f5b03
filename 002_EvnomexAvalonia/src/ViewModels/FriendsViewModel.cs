using System;
using System.Collections.Generic;
using Evnomex.Avalonia.Infrastructure;
using Evnomex.Avalonia.Localization;
using Evnomex.Social;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>
/// A pending friend request, with the calls that resolve it.
/// </summary>
public sealed class RequestItem : PersonActivity
{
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
    /// Relative activity time uses the owner's clock, not the system clock directly.
    /// </summary>
    protected override DateTimeOffset ActivityNow => owner.Now();

    public string AvatarUrl => request.AvatarUrl;

    /// <summary>
    /// Uses "?" for an empty display name, because [..1] would throw on an empty string.
    /// </summary>
    public string Initial
        => request.DisplayName.Length > 0
            ? request.DisplayName[..1].ToUpperInvariant()
            : "?";

    public bool Incoming => request.Incoming;

    /// <summary>
    /// The text depends on request direction, and Detail shows the same text. Localizer.Current is
    /// read on every get.
    /// </summary>
    public string Label => Localizer.Current[request.Incoming ? "friends.wantsToBeFriends" : "friends.requestSent"];

    /// <summary>
    /// Every read builds a new Command. Accept and Decline differ only in the flag passed to
    /// AnswerAsync: true accepts and false declines. Both run through owner.RunAsync.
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
    private readonly string gameName;

    public InviteItem(FriendsViewModel owner, Invite invite, string gameName)
    {
        this.owner = owner;
        Invite = invite;
        this.gameName = gameName;
    }

    public Invite Invite { get; }

    public string AvatarUrl => Invite.AvatarUrl;

    public override string Title => Invite.FromName;

    public override string Detail => Localizer.Current.Format("invite.play", gameName);

    public override string GameName => gameName;

    public override string Discriminator => CodeDiscriminator(Invite.FromCode);

    protected override DateTimeOffset? ActivityAt => Invite.CreatedAt;

    protected override DateTimeOffset ActivityNow => owner.Now();

    /// <summary>
    /// Each presence flag asks the owner again on every read. A null presence makes this false and
    /// all the Is flags false.
    /// </summary>
    public bool HasPresence => owner.PersonPresence(Invite.FromCode) is not null;

    public bool IsInGame => owner.PersonPresence(Invite.FromCode) == Presence.InGame;

    public bool IsOnline => owner.PersonPresence(Invite.FromCode) == Presence.Online;

    /// <summary>
    /// Idle and DoNotDisturb both count as away.
    /// </summary>
    public bool IsAway => owner.PersonPresence(Invite.FromCode) is Presence.Idle or Presence.DoNotDisturb;

    public bool IsOffline => owner.PersonPresence(Invite.FromCode) == Presence.Offline;

    public string Initial => Invite.FromName.Length > 0 ? Invite.FromName[..1].ToUpperInvariant() : "?";

    public Command Join => new(() => owner.JoinAsync(Invite));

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
    private readonly string accountId;

    public SuggestionItem(FriendsViewModel owner, FriendSuggestion suggestion, string sourceLabel, string accountId)
    {
        this.owner = owner;
        this.suggestion = suggestion;
        this.sourceLabel = sourceLabel;
        this.accountId = accountId;
    }

    public string UserId => suggestion.UserId;

    public string AvatarUrl => suggestion.AvatarUrl;

    /// <summary>
    /// Prefers the friend code. When it is empty, the name falls back to DisplayName#Discriminator,
    /// for example "Ana" and "0042" give "Ana#0042".
    /// </summary>
    public string Name => suggestion.FriendCode.Length > 0
        ? suggestion.FriendCode
        : $"{suggestion.DisplayName}#{suggestion.Discriminator}";

    public string Initial => suggestion.DisplayName.Length > 0 ? suggestion.DisplayName[..1].ToUpperInvariant() : "?";

    public string Source => sourceLabel;

    /// <summary>
    /// Add and Dismiss pass the account id this item was built with.
    /// </summary>
    public Command Add => new(() => owner.AddSuggestionAsync(suggestion.UserId, accountId));

    public Command Dismiss => new(() => owner.Dismiss(suggestion.UserId, accountId));
}

public sealed record ProviderStatusItem(string Alias, string Name, string Status, string Label);

public sealed record FriendsSnapshot(
    IFriendsService Service,
    string Account,
    IReadOnlyList<Friend> Friends,
    IReadOnlyList<Invite> Invites
);
