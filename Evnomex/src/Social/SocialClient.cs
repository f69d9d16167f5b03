using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Evnomex.Model;
using Evnomex.Net;
using Evnomex.Platform;

namespace Evnomex.Social;

/// <summary>
/// The friends service of the signed-in account over the social API (Config.Social), each call with the
/// account's access token. A refusal answers <c>{"code": "...", "params": {...}}</c>, thrown as SocialException.
/// Changes are long-polled (<c>changes?after=version</c>) while anybody listens to Changed.
/// </summary>
public sealed class SocialClient(HttpClient http, Uri api, Func<CancellationToken, Task<string>> token, bool allowLoopbackHttp) : IFriendsService
{
    private sealed record Profile(UserSummary User, string Status);
    private sealed record InviteEntry(string Id, string GameId, UserSummary From, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);
    private sealed record ChangeNotice(long Version);
    private sealed record Refusal(string Code, Dictionary<string, string>? Params);

    /// <summary>
    /// Set by LoadProfileAsync; until then FriendCode, AvatarUrl and UserId are null.
    /// </summary>
    private Profile? profile;
    private Action? changed;
    private CancellationTokenSource? watching;
    private readonly object gate = new();

    public bool Available => true;
    public string? FriendCode => profile?.User.FriendCode;
    public string? AvatarUrl => profile?.User.AvatarUrl;
    /// <summary>The account's own id on the social service; null until the profile is loaded.</summary>
    public string? UserId => profile?.User.Id;

    public event Action? Changed
    {
        // Raised on the context of the first listener (the UI thread's).
        add { lock (gate) { changed += value; if (watching is null) _ = WatchAsync(SynchronizationContext.Current, (watching = new()).Token); } }
        // When the last listener leaves, the watch stops. A new listener starts a new one at
        // version -1, so changes made while nobody listened raise nothing.
        remove { lock (gate) { changed -= value; if (changed is null) { watching?.Cancel(); watching = null; } } }
    }

    /// <summary>Loads the own profile: id, friend code and avatar.</summary>
    public async Task LoadProfileAsync(CancellationToken cancel) => profile = await SendAsync<Profile>(HttpMethod.Get, "me", null, cancel);

    public async Task<IReadOnlyList<Friend>> GetFriendsAsync(CancellationToken cancel = default)
    {
        var entries = await SendAsync<List<FriendEntry>>(HttpMethod.Get, "friends", null, cancel);
        // The status is parsed ignoring case, and an unknown status counts as Offline.
        return entries.Select(e => new Friend(e.User.Id, e.User.DisplayName, e.User.FriendCode, e.User.AvatarUrl,
            Enum.TryParse<Presence>(e.Presence.Status, true, out var presence) ? presence : Presence.Offline,
            e.Presence.Activity?.Game, e.Presence.Activity?.Title, e.Presence.LastSeenAt, e.Presence.Activity?.Join)).ToList();
    }

    public async Task<IReadOnlyList<RequestEntry>> GetRequestsAsync(CancellationToken cancel = default)
    {
        // Incoming is judged against the own id, so the profile must be loaded first.
        if (profile is null) await LoadProfileAsync(cancel);
        var entries = await SendAsync<List<RequestEntry>>(HttpMethod.Get, "requests", null, cancel);
        // A request whose receiver is this account is incoming; any other is one this account
        // sent.
        return entries.Select(r => r with { Incoming = r.To.Id == profile!.User.Id }).ToList();
    }

    public async Task<IReadOnlyList<Invite>> GetInvitesAsync(CancellationToken cancel = default) =>
        (await SendAsync<List<InviteEntry>>(HttpMethod.Get, "invites", null, cancel)).Select(i => new Invite(i.Id, i.GameId,
            i.From.DisplayName, i.From.FriendCode, i.From.AvatarUrl ?? "", i.CreatedAt, i.ExpiresAt)).ToList();

    public Task<FriendSuggestions> GetSuggestionsAsync(CancellationToken cancel = default) =>
        SendAsync<FriendSuggestions>(HttpMethod.Get, "suggestions", null, cancel);

    public Task<PrivacySettings> GetPrivacyAsync(CancellationToken cancel = default) =>
        SendAsync<PrivacySettings>(HttpMethod.Get, "privacy", null, cancel);

    public Task SendRequestAsync(string friendCode, CancellationToken cancel = default) =>
        SendAsync(HttpMethod.Post, "requests", new { friendCode }, cancel);

    public Task SendRequestToUserAsync(string userId, CancellationToken cancel = default) =>
        SendAsync(HttpMethod.Post, "requests", new { userId }, cancel);

    public Task AnswerAsync(string requestId, bool accept, CancellationToken cancel = default) =>
        SendAsync(HttpMethod.Post, $"requests/{Uri.EscapeDataString(requestId)}/{(accept ? "accept" : "decline")}", null, cancel);

    public Task RemoveAsync(string userId, CancellationToken cancel = default) =>
        SendAsync(HttpMethod.Delete, "friends/" + Uri.EscapeDataString(userId), null, cancel);

    public Task BlockAsync(string userId, CancellationToken cancel = default) =>
        SendAsync(HttpMethod.Put, "blocks/" + Uri.EscapeDataString(userId), null, cancel);

    public Task<InviteJoin> AcceptInviteAsync(string inviteId, CancellationToken cancel = default) =>
        SendAsync<InviteJoin>(HttpMethod.Post, $"invites/{Uri.EscapeDataString(inviteId)}/accept", null, cancel);

    public Task DeclineInviteAsync(string inviteId, CancellationToken cancel = default) =>
        SendAsync(HttpMethod.Post, $"invites/{Uri.EscapeDataString(inviteId)}/decline", null, cancel);

    public Task SetStatusAsync(string status, CancellationToken cancel = default) =>
        SendAsync(HttpMethod.Put, "status", new { status }, cancel);

    public Task SetPrivacyAsync(PrivacySettings privacy, CancellationToken cancel = default) =>
        SendAsync(HttpMethod.Put, "privacy", privacy, cancel);

    /// <summary>Shows a user what this account is doing, with the session they are invited to join.</summary>
    public Task SendActivityAsync(string userId, Activity activity, Invitation invitation, CancellationToken cancel = default) =>
        SendAsync(HttpMethod.Post, $"users/{Uri.EscapeDataString(userId)}/activity", new { activity, invitation }, cancel);

    /// <summary>Asks for changes past the last version seen until nobody listens; a failure waits a little and asks again.</summary>
    private async Task WatchAsync(SynchronizationContext? context, CancellationToken cancel)
    {
        // The first answer only sets the base version and raises nothing. For example, versions 7
        // then 7 then 9 raise Changed once, on the 9.
        long version = -1;
        while (!cancel.IsCancellationRequested)
            try
            {
                var notice = await SendAsync<ChangeNotice>(HttpMethod.Get, "changes?after=" + version, null, cancel);
                // Any different version counts as a change, a lower one too.
                if (version >= 0 && notice.Version != version)
                    if (context is null) changed?.Invoke(); else context.Post(_ => changed?.Invoke(), null);
                version = notice.Version;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
            catch (Exception e) when (e is HttpRequestException or SocialException or OperationCanceledException)
            {
                // A cancelled wait falls through, and the loop's condition then ends it.
                try { await Task.Delay(TimeSpan.FromSeconds(10), cancel); } catch (OperationCanceledException) { }
            }
    }

    private async Task SendAsync(HttpMethod method, string path, object? body, CancellationToken cancel) =>
        (await RequestAsync(method, path, body, cancel)).Dispose();

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancel)
    {
        using var response = await RequestAsync(method, path, body, cancel);
        // A JSON null body is treated as a service error.
        return await response.Content.ReadFromJsonAsync<T>(Json.Options, cancel) ?? throw new SocialException("internal_error");
    }

    private async Task<HttpResponseMessage> RequestAsync(HttpMethod method, string path, object? body, CancellationToken cancel)
    {
        var url = new Uri(api, path);
        // Checked before the token is asked for, so the token is attached only to a URL that
        // passed.
        DownloadHttp.RequireAllowed(url, allowLoopbackHttp);
        using var request = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body, options: Json.Options) };
        // Without a session (signed out elsewhere, refresh refused) the friends are unavailable.
        try { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await token(cancel)); }
        catch (Auth.AuthException e) { throw new SocialException("service_unavailable", null, e.Message); }
        var response = await http.SendAsync(request, cancel);
        // On success the caller owns the response and disposes it.
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            Refusal? refusal = null;
            // A body that is not JSON leaves refusal null and falls to the status code.
            try { refusal = await response.Content.ReadFromJsonAsync<Refusal>(Json.Options, cancel); }
            catch (Exception e) when (e is JsonException or NotSupportedException) { }
            // A refusal code decides over the status code.
            if (refusal?.Code is { Length: > 0 } code) throw new SocialException(code, refusal.Params);
            // Server errors without a code become HttpRequestException, which WatchAsync waits out
            // and retries.
            if (response.StatusCode >= HttpStatusCode.InternalServerError) throw new HttpRequestException(response.ReasonPhrase, null, response.StatusCode);
            throw new SocialException("internal_error", null, $"{(int)response.StatusCode} {response.ReasonPhrase}");
        }
    }
}
