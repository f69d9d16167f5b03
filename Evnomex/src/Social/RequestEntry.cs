using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evnomex.Social;

/// <summary>
/// One pending friend request — either incoming (<c>To.Id</c> is the current user) or outgoing (<c>From.Id</c> is).
/// The response doesn't carry a flag, so the client disambiguates by comparing the ids.
/// </summary>
/// <param name="Id">Server-assigned request id.</param>
/// <param name="From">Sender summary; useful for the incoming-request UI row.</param>
/// <param name="To">Recipient summary.</param>
/// <param name="CreatedAt">When the request was sent (UTC).</param>
/// <param name="ExpiresAt">When the request expires.</param>
public sealed record RequestEntry(
    string Id,
    UserSummary From,
    UserSummary To,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt)
{
    /// <summary>Set by the service when <c>To.Id</c> is the current user.</summary>
    public bool Incoming { get; init; }
    /// <summary>The other party: the sender of an incoming request, the recipient of an outgoing one.</summary>
    public UserSummary Other => Incoming ? From : To;
    public string DisplayName => Other.DisplayName;
    public string? FriendCode => Other.FriendCode;
    public string AvatarUrl => Other.AvatarUrl ?? "";
}
