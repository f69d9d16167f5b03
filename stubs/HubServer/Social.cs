// Stands in for the social service (Config.Social) under /social: the caller's profile and friend code,
// friends with presence, requests, blocks, own status, privacy, game invites and suggestions from linked
// accounts, for every user who signs in at the account stand-in (a bearer token is checked at its userinfo,
// which also names the linked providers). Refusals answer {code, params}; GET changes?after=N waits (up to
// 20 s) until the caller's change counter passes N. State lives in memory.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace HubServer;

public static class Social {
    sealed class User(string id, string name, string code) {
        public readonly string Id = id, Code = code;
        public string Name = name, Status = "online";
        public string[] Linked = [];
        public DateTimeOffset Seen, Updated = DateTimeOffset.UtcNow;
        public bool Polling;
        public Privacy Privacy = new();
        public readonly Dictionary<string, DateTimeOffset> Friends = [];
        public readonly HashSet<string> Blocked = [];
        // The activity last sent to each recipient (by id), and until when it lasts.
        public readonly Dictionary<string, (JsonNode? Activity, DateTimeOffset Until)> Activities = [];
        public long Version;
        public TaskCompletionSource Change = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public object Summary => new { id = Id, displayName = Name, friendCode = Code, avatarUrl = (string?)null };
    }
    sealed class Privacy {
        public string FriendRequests { get; set; } = "everyone";
        public string Invites { get; set; } = "friends";
        public bool DiscoverableByFriendCode { get; set; } = true;
        public bool DiscoverableViaLinkedAccounts { get; set; } = true;
        public bool ShowPresence { get; set; } = true;
        public bool ShowActivity { get; set; } = true;
    }
    sealed record Request(string Id, User From, User To, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);
    sealed record Invite(string Id, User From, User To, string GameId, JsonNode? Join, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);

    const string Prefix = "/social/";

    public static void MapSocial(this WebApplication app, HubContent hub) {
        var gate = new object();
        var users = new Dictionary<string, User>();
        var requests = new List<Request>();
        var invites = new List<Invite>();
        var providers = (JsonNode.Parse(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "hub.dev.json")))!
            ["auth"]?["providers"]?.AsArray() ?? []).Select(p => p!["alias"]!.GetValue<string>()).ToArray();
        static IResult No(string code, int status = 409, object? parameters = null) => Results.Json(new { code, @params = parameters }, statusCode: status);
        static DateTimeOffset Now() => DateTimeOffset.UtcNow;
        static void Bump(params User[] changed) {
            foreach (var user in changed) { user.Version++; var waiting = user.Change; user.Change = new(TaskCreationOptions.RunContinuationsAsynchronously); waiting.SetResult(); }
        }
        bool Blocks(User a, User b) => a.Blocked.Contains(b.Id) || b.Blocked.Contains(a.Id);
        IEnumerable<User> FriendsOf(User user) => user.Friends.Keys.Select(id => users[id]);
        // What others see: nothing of an invisible user or one who hides presence; online while the launcher keeps asking,
        // in game with the activity they sent the viewer while it lasts, unless they hide what they play.
        object Presence(User u, User viewer) {
            var shown = u.Status != "invisible" && u.Privacy.ShowPresence;
            var online = shown && Now() - u.Seen < TimeSpan.FromMinutes(2);
            var activity = online && u.Privacy.ShowActivity && u.Activities.TryGetValue(viewer.Id, out var sent) && sent.Until > Now() ? sent.Activity : null;
            return new { status = !online ? "offline" : activity is not null && u.Status == "online" ? "inGame" : u.Status, activity, updatedAt = u.Updated, lastSeenAt = shown ? u.Seen : (DateTimeOffset?)null };
        }
        // A user whose launcher stopped asking goes offline, their activities end, and their friends hear of it.
        _ = Task.Run(async () => {
            using var tick = new PeriodicTimer(TimeSpan.FromSeconds(10));
            while (await tick.WaitForNextTickAsync(app.Lifetime.ApplicationStopping))
                lock (gate)
                    foreach (var user in users.Values.Where(u => u.Polling && Now() - u.Seen >= TimeSpan.FromMinutes(2))) {
                        (user.Polling, user.Updated) = (false, Now());
                        user.Activities.Clear();
                        Bump([user, .. FriendsOf(user)]);
                    }
        });

        // The caller, known from the account service; the first call makes them known here with a friend code.
        async Task<User?> CallerAsync(HttpRequest r) {
            if (await Accounts.ClaimsAsync(r) is not { } claims) return null;
            string id = claims["sub"]!.GetValue<string>(), name = claims["name"]?.GetValue<string>() ?? id;
            lock (gate) {
                if (!users.TryGetValue(id, out var user)) {
                    string code;
                    do code = name.Trim().Replace("#", "") + "#" + Random.Shared.Next(10000).ToString("D4");
                    while (users.Values.Any(u => u.Code.Equals(code, StringComparison.OrdinalIgnoreCase)));
                    users[id] = user = new User(id, name, code);
                }
                user.Name = name;
                user.Linked = claims["linked"]?.AsArray().Select(p => p!.GetValue<string>()).ToArray() ?? [];
                (user.Seen, user.Polling) = (Now(), true);
                return user;
            }
        }
        void On(string method, string pattern, Func<User, HttpRequest, JsonNode?, IResult> handle) =>
            app.MapMethods(Prefix + pattern, [method], async (HttpRequest r) => {
                if (await CallerAsync(r) is not { } me) return No("unauthorized", 401);
                var body = await new StreamReader(r.Body).ReadToEndAsync() is { Length: > 0 } text ? JsonNode.Parse(text) : null;
                lock (gate) {
                    requests.RemoveAll(q => q.ExpiresAt < Now());
                    invites.RemoveAll(i => i.ExpiresAt < Now());
                    return handle(me, r, body);
                }
            });

        // The launcher reads the profile as it starts: a session starts online, with no activity yet.
        On("GET", "me", (me, _, _) => {
            me.Activities.Clear();
            SetStatus(me, "online");
            return Results.Json(new { user = me.Summary, status = me.Status });
        });
        On("GET", "friends", (me, _, _) => Results.Json(FriendsOf(me).Select(f => new { user = f.Summary, since = me.Friends[f.Id], presence = Presence(f, me) })));
        On("GET", "requests", (me, _, _) => Results.Json(requests.Where(q => q.From == me || q.To == me)
            .Select(q => new { id = q.Id, from = q.From.Summary, to = q.To.Summary, createdAt = q.CreatedAt, expiresAt = q.ExpiresAt })));

        // By friend code (only users discoverable by it) or by user id; a request the other side already sent is accepted.
        On("POST", "requests", (me, _, body) => {
            string? code = body?["friendCode"]?.GetValue<string>(), id = body?["userId"]?.GetValue<string>();
            var to = code is not null ? users.Values.FirstOrDefault(u => u.Code.Equals(code.Trim(), StringComparison.OrdinalIgnoreCase) && u.Privacy.DiscoverableByFriendCode)
                : id is not null ? users.GetValueOrDefault(id) : null;
            if (to is null || Blocks(me, to)) return code is not null ? No("friend_code_invalid", 404, new { code }) : No("not_found", 404);
            if (to == me) return No("own_code");
            if (me.Friends.ContainsKey(to.Id)) return No("already_friends", parameters: new { name = to.Name });
            if (requests.FirstOrDefault(q => q.From == to && q.To == me) is { } theirs) return Befriend(theirs);
            if (requests.Any(q => q.From == me && q.To == to)) return Results.Ok();
            if (to.Privacy.FriendRequests == "nobody" || to.Privacy.FriendRequests == "friendsOfFriends" && !me.Friends.Keys.Intersect(to.Friends.Keys).Any())
                return No("requests_closed", 403, new { name = to.Name });
            requests.Add(new Request(Guid.NewGuid().ToString("N"), me, to, Now(), Now().AddDays(30)));
            Bump(me, to);
            return Results.Ok();
        });
        IResult Befriend(Request request) {
            requests.Remove(request);
            request.From.Friends[request.To.Id] = request.To.Friends[request.From.Id] = Now();
            Bump(request.From, request.To);
            return Results.Ok();
        }
        // The recipient accepts or declines; the sender may withdraw (decline) their own.
        On("POST", "requests/{id}/{answer}", (me, r, _) => {
            var request = requests.FirstOrDefault(q => q.Id == (string?)r.RouteValues["id"] && (q.To == me || q.From == me && (string?)r.RouteValues["answer"] == "decline"));
            if (request is null) return No("not_found", 404);
            if ((string?)r.RouteValues["answer"] == "accept") return Befriend(request);
            requests.Remove(request);
            Bump(request.From, request.To);
            return Results.Ok();
        });
        On("DELETE", "friends/{id}", (me, r, _) => {
            if (users.GetValueOrDefault((string)r.RouteValues["id"]!) is not { } other || !me.Friends.Remove(other.Id)) return No("not_found", 404);
            other.Friends.Remove(me.Id);
            Bump(me, other);
            return Results.Ok();
        });
        // Blocking ends the friendship and drops the requests and invites between the two.
        On("PUT", "blocks/{id}", (me, r, _) => {
            if (users.GetValueOrDefault((string)r.RouteValues["id"]!) is not { } other || other == me) return No("not_found", 404);
            me.Blocked.Add(other.Id);
            me.Friends.Remove(other.Id);
            other.Friends.Remove(me.Id);
            requests.RemoveAll(q => q.From == other && q.To == me || q.From == me && q.To == other);
            invites.RemoveAll(i => i.From == other && i.To == me || i.From == me && i.To == other);
            Bump(me, other);
            return Results.Ok();
        });

        On("GET", "invites", (me, _, _) => Results.Json(invites.Where(i => i.To == me)
            .Select(i => new { id = i.Id, gameId = i.GameId, from = i.From.Summary, createdAt = i.CreatedAt, expiresAt = i.ExpiresAt })));
        On("POST", "invites/{id}/{answer}", (me, r, _) => {
            if (invites.FirstOrDefault(i => i.Id == (string?)r.RouteValues["id"] && i.To == me) is not { } invite) return No("not_found", 404);
            invites.Remove(invite);
            Bump(me, invite.From);
            return (string?)r.RouteValues["answer"] != "accept" ? Results.Ok() : Results.Json(new {
                kind = invite.Join?["kind"]?.GetValue<string>() ?? "", realm = invite.Join?["realm"]?.GetValue<string>(),
                target = invite.Join?["id"]?.GetValue<string>() ?? "", from = invite.From.Name });
        });
        // An activity sent to a friend invites them to the session it names, and shows the sender in game to them while the invite lasts.
        On("POST", "users/{id}/activity", (me, r, body) => {
            if (users.GetValueOrDefault((string)r.RouteValues["id"]!) is not { } to || !me.Friends.ContainsKey(to.Id)) return No("not_found", 404);
            if (to.Privacy.Invites == "nobody") return No("invites_closed", 403, new { name = to.Name });
            invites.Add(new Invite(Guid.NewGuid().ToString("N"), me, to, body?["activity"]?["game"]?.GetValue<string>() ?? "",
                body?["invitation"]?["join"]?.DeepClone(), Now(), Now().AddHours(1)));
            // The recipient sees the sender playing the game by its catalog name, with the session to join.
            me.Activities[to.Id] = (new JsonObject { ["game"] = invites[^1].GameId, ["title"] = hub.GameName(invites[^1].GameId),
                ["join"] = body?["activity"]?["join"]?.DeepClone() }, invites[^1].ExpiresAt);
            Bump(to);
            return Results.Ok();
        });

        On("PUT", "status", (me, _, body) => {
            var status = body?["status"]?.GetValue<string>();
            if (status is not ("online" or "away" or "invisible")) return No("bad_request", 400);
            SetStatus(me, status);
            return Results.Ok();
        });
        void SetStatus(User me, string status) {
            (me.Status, me.Updated) = (status, Now());
            Bump([me, .. FriendsOf(me)]);
        }
        On("GET", "privacy", (me, _, _) => Results.Json(me.Privacy));
        On("PUT", "privacy", (me, _, body) => {
            var privacy = System.Text.Json.JsonSerializer.Deserialize<Privacy>(body, System.Text.Json.JsonSerializerOptions.Web);
            if (privacy is null || privacy.FriendRequests is not ("everyone" or "friendsOfFriends" or "nobody") || privacy.Invites is not ("friends" or "nobody"))
                return No("bad_request", 400);
            (me.Privacy, me.Updated) = (privacy, Now());
            Bump([me, .. FriendsOf(me)]);
            return Results.Ok();
        });

        // People who share a linked provider with the caller and let themselves be found that way.
        On("GET", "suggestions", (me, _, _) => Results.Json(new {
            suggestions = users.Values.Where(u => u != me && !me.Friends.ContainsKey(u.Id) && !Blocks(me, u) && u.Privacy.DiscoverableViaLinkedAccounts
                    && !requests.Any(q => q.From == me && q.To == u || q.From == u && q.To == me))
                .Select(u => (User: u, Sources: me.Linked.Intersect(u.Linked).ToList())).Where(s => s.Sources.Count > 0)
                .Select(s => new { userId = s.User.Id, displayName = s.User.Name, discriminator = s.User.Code[^4..], friendCode = s.User.Code, sources = s.Sources }),
            linkedSources = me.Linked,
            providers = providers.Select(alias => new { alias, status = me.Linked.Contains(alias) ? "ready" : "unlinked",
                lastSyncedAt = me.Linked.Contains(alias) ? Now() : (DateTimeOffset?)null, nextSyncAt = (DateTimeOffset?)null }),
        }));

        app.MapGet(Prefix + "changes", async (HttpRequest r, long after) => {
            if (await CallerAsync(r) is not { } me) return No("unauthorized", 401);
            Task change;
            lock (gate) change = me.Change.Task;
            using var done = CancellationTokenSource.CreateLinkedTokenSource(r.HttpContext.RequestAborted, app.Lifetime.ApplicationStopping);
            if (me.Version == after) await Task.WhenAny(change, Task.Delay(TimeSpan.FromSeconds(20), done.Token));
            return Results.Json(new { version = me.Version });
        });
    }
}
