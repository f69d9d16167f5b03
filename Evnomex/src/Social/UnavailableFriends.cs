using Evnomex.Platform;

namespace Evnomex.Social;

/// <summary>
/// The friends service while nobody is signed in: not available, every list empty, and every
/// change refused as service_unavailable.
/// </summary>
public sealed class UnavailableFriends : IFriendsService
{
    public bool Available => false;
    public string? FriendCode => null;
    public string? AvatarUrl => null;
    /// <summary>
    /// Listeners are dropped, so Changed is never raised.
    /// </summary>
    public event Action? Changed { add { } remove { } }
    /// <summary>
    /// Reads succeed with empty results, so lists simply show nothing.
    /// </summary>
    public Task<IReadOnlyList<Friend>> GetFriendsAsync(CancellationToken cancel = default) => Task.FromResult<IReadOnlyList<Friend>>([]);
    public Task<IReadOnlyList<RequestEntry>> GetRequestsAsync(CancellationToken cancel = default) => Task.FromResult<IReadOnlyList<RequestEntry>>([]);
    public Task<IReadOnlyList<Invite>> GetInvitesAsync(CancellationToken cancel = default) => Task.FromResult<IReadOnlyList<Invite>>([]);
    public Task<FriendSuggestions> GetSuggestionsAsync(CancellationToken cancel = default) => Task.FromResult(new FriendSuggestions([], [], []));
    public Task<PrivacySettings> GetPrivacyAsync(CancellationToken cancel = default) => Task.FromResult(new PrivacySettings());
    public Task SendRequestAsync(string friendCode, CancellationToken cancel = default) => Refused();
    public Task SendRequestToUserAsync(string userId, CancellationToken cancel = default) => Refused();
    public Task AnswerAsync(string requestId, bool accept, CancellationToken cancel = default) => Refused();
    public Task RemoveAsync(string userId, CancellationToken cancel = default) => Refused();
    public Task BlockAsync(string userId, CancellationToken cancel = default) => Refused();
    /// <summary>
    /// The exception is kept in the returned task, so callers see it when they await, not when they
    /// call.
    /// </summary>
    public Task<InviteJoin> AcceptInviteAsync(string inviteId, CancellationToken cancel = default) =>
        Task.FromException<InviteJoin>(new SocialException("service_unavailable"));
    public Task DeclineInviteAsync(string inviteId, CancellationToken cancel = default) => Refused();
    public Task SetStatusAsync(string status, CancellationToken cancel = default) => Refused();
    public Task SetPrivacyAsync(PrivacySettings privacy, CancellationToken cancel = default) => Refused();
    /// <summary>
    /// A faulted task rather than a throw; callers see the refusal on await.
    /// </summary>
    private static Task Refused() => Task.FromException(new SocialException("service_unavailable"));
}
