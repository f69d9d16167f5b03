using Evnomex.Platform;

namespace Evnomex.Social;

/// <summary>Another user's public profile.</summary>
public sealed record UserSummary(string Id, string DisplayName, string? FriendCode = null, string? AvatarUrl = null);

/// <summary>A friend's online state; Idle and DoNotDisturb are other names for Away and Busy.</summary>
public enum Presence { Offline, Online, InGame, Away, Busy, Idle = Away, DoNotDisturb = Busy }

/// <summary>One friend as the list shows it.</summary>
public sealed record Friend(string Id, string DisplayName, string? FriendCode, string? AvatarUrl, Presence Presence,
    string? GameId = null, string? GameName = null, DateTimeOffset? LastSeen = null, JoinInfo? Join = null);

/// <summary>An invitation to play, from another user.</summary>
public sealed record Invite(string Id, string GameId, string FromName, string? FromCode, string AvatarUrl, DateTimeOffset? CreatedAt, DateTimeOffset ExpiresAt);

/// <summary>A joinable session a user publishes: its kind, realm and session id.</summary>
public sealed class JoinInfo
{
    public string Kind { get; init; } = "";
    public string? Realm { get; init; }
    public string Id { get; init; } = "";
}

/// <summary>The rich-presence activity tile: the game, a title and summary, and the session others may join.</summary>
public sealed class Activity
{
    public string? Game { get; init; }
    public string? Title { get; init; }
    public string? Summary { get; init; }
    public JoinInfo? Join { get; init; }
}

public sealed class Invitation
{
    public JoinInfo? Join { get; init; }
}

/// <summary>Who may reach the user; the whole object is sent on every change.</summary>
public sealed class PrivacySettings
{
    /// <summary>"everyone", "friendsOfFriends" or "nobody".</summary>
    public string FriendRequests { get; set; } = "everyone";
    /// <summary>"friends" or "nobody".</summary>
    public string Invites { get; set; } = "friends";
    public bool DiscoverableByFriendCode { get; set; } = true;
    public bool DiscoverableViaLinkedAccounts { get; set; } = true;
    public bool ShowPresence { get; set; } = true;
    public bool ShowActivity { get; set; } = true;
}

/// <summary>The social service refused a call: Code names the reason (shown as "social." + Code), Params fill its {placeholders}.</summary>
public sealed class SocialException(string code, IReadOnlyDictionary<string, string>? parameters = null, string? message = null) : Exception(message ?? code)
{
    public string Code { get; } = code;
    public IReadOnlyDictionary<string, string> Params { get; } = parameters ?? new Dictionary<string, string>();
}

public static class FriendCodes
{
    /// <summary>"Name#1234": a name without '#', control characters or surrounding spaces, '#', then four digits.</summary>
    public static bool IsValid(string code) => code.Length > 5 && code[^5] == '#' && code[^4..].All(char.IsAsciiDigit)
        && code[..^5] is var name && name.Trim() == name && !name.Any(c => c == '#' || char.IsControl(c));
}

/// <summary>Friends, requests, invites and presence of the signed-in account.</summary>
public interface IFriendsService
{
    /// <summary>False while there is no account to have friends with (guest, signed out, or the service is off).</summary>
    bool Available { get; }
    string? FriendCode { get; }
    string? AvatarUrl { get; }
    /// <summary>Raised when friends, requests, invites or presence may have changed.</summary>
    event Action? Changed;
    Task<IReadOnlyList<Friend>> GetFriendsAsync(CancellationToken cancel = default);
    /// <summary>Pending requests both ways, each with Incoming set.</summary>
    Task<IReadOnlyList<RequestEntry>> GetRequestsAsync(CancellationToken cancel = default);
    Task<IReadOnlyList<Invite>> GetInvitesAsync(CancellationToken cancel = default);
    Task<FriendSuggestions> GetSuggestionsAsync(CancellationToken cancel = default);
    Task<PrivacySettings> GetPrivacyAsync(CancellationToken cancel = default);
    Task SendRequestAsync(string friendCode, CancellationToken cancel = default);
    Task SendRequestToUserAsync(string userId, CancellationToken cancel = default);
    Task AnswerAsync(string requestId, bool accept, CancellationToken cancel = default);
    Task RemoveAsync(string userId, CancellationToken cancel = default);
    Task BlockAsync(string userId, CancellationToken cancel = default);
    /// <summary>Accepts an invite; the join data goes to the game.</summary>
    Task<InviteJoin> AcceptInviteAsync(string inviteId, CancellationToken cancel = default);
    Task DeclineInviteAsync(string inviteId, CancellationToken cancel = default);
    /// <summary>"online", "away" or "invisible".</summary>
    Task SetStatusAsync(string status, CancellationToken cancel = default);
    Task SetPrivacyAsync(PrivacySettings privacy, CancellationToken cancel = default);
}
