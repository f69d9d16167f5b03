using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evnomex.Social;

/// <summary>A user's current rich presence — online state plus optional activity tile and last-seen.</summary>
/// <param name="Status">The user's online state as sent by the server.</param>
/// <param name="Activity"><c>null</c> when the user has no current activity.</param>
/// <param name="UpdatedAt">When the presence last changed.</param>
/// <param name="LastSeenAt">When the user was last seen; null when unknown.</param>
public sealed record PresenceInfo(
    string Status,
    Activity? Activity = null,
    DateTimeOffset? UpdatedAt = null,
    DateTimeOffset? LastSeenAt = null);

/// <summary>One entry in the friends list with their presence snapshot attached.</summary>
/// <param name="User">Friend's profile summary (display name, avatar).</param>
/// <param name="Since">When the friendship was accepted (UTC).</param>
/// <param name="Presence">Current online state and activity if any.</param>
public sealed record FriendEntry(
    UserSummary User,
    DateTimeOffset Since,
    PresenceInfo Presence);

/// <summary>
/// One person who turned up on a friend-suggestion source (Twitch, Steam, …). The
/// <see cref="Sources"/> list is every platform where this person also matched your linked
/// accounts — a single row may overlap multiple providers, which is why the list is plural.
/// </summary>
/// <param name="UserId">The matched user's account id. Send the friend request by id.</param>
/// <param name="DisplayName">The matched user's display name.</param>
/// <param name="Discriminator">The public tag for disambiguation.</param>
/// <param name="FriendCode">Shareable friend code.</param>
/// <param name="Sources">Platform aliases (e.g. <c>"twitch"</c>, <c>"steam"</c>).</param>
/// <param name="AvatarUrl">Optional avatar URL for the row; may be <c>null</c>.</param>
public sealed record FriendSuggestion(
    string UserId,
    string DisplayName,
    string Discriminator,
    string FriendCode,
    List<string> Sources,
    string? AvatarUrl = null);

/// <summary>
/// Status of one friend-suggestion provider. Pair with <see cref="FriendSuggestions.Providers"/>
/// to render one row per provider.
/// </summary>
/// <param name="Alias">Platform slug identifying the provider.</param>
/// <param name="Status">The provider's sync status as sent by the server.</param>
/// <param name="LastSyncedAt">UTC of the latest successful sync; <c>null</c> before the first one.</param>
/// <param name="NextSyncAt">UTC of the next scheduled sync; <c>null</c> when none is scheduled.</param>
public sealed record SuggestionProvider(
    string Alias,
    string Status,
    DateTimeOffset? LastSyncedAt,
    DateTimeOffset? NextSyncAt);

/// <summary>
/// Suggested friends from the caller's linked social accounts, plus a per-provider status
/// snapshot. Each entry's <see cref="SuggestionProvider.Alias"/> identifies the provider.
/// </summary>
/// <param name="Suggestions">The suggested friends.</param>
/// <param name="LinkedSources">Provider aliases currently connected for this user.</param>
/// <param name="Providers">One entry per provider the server knows about.</param>
public sealed record FriendSuggestions(
    List<FriendSuggestion> Suggestions,
    List<string> LinkedSources,
    List<SuggestionProvider> Providers);
