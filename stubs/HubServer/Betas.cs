// Stands in for the betas service (Config.Betas) under /betas: for each user (a bearer token checked at the
// account stand-in's userinfo) the beta branches granted and the invites pending; codes that grant a branch
// once; each branch's signed manifest for those granted it; and download tickets: a folder-style URL under
// /betas/tickets/ that serves the one file (and its parts) it was asked for, to anyone holding it, for ten
// minutes. The branches are content/games/<id>/branches/<branch>/release.json, built like a release (its
// "name" is the branch's display name). Codes and invites are made by the operators' endpoints under
// /dev/betas. State lives in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace HubServer;

public static class Betas {
    sealed record Branch(string Game, string Id, string Name, JsonObject Manifest, Dictionary<string, byte[]> Files);
    sealed record Invite(string Id, string User, Branch Branch);
    sealed record Ticket(string File, DateTimeOffset Expires);

    const string Prefix = "/betas";

    public static void MapBetas(this WebApplication app, HubContent hub) {
        var branches = new List<Branch>();
        foreach (var game in Directory.GetDirectories(Path.Combine(app.Environment.ContentRootPath, "content", "games")))
            foreach (var dir in Directory.Exists(Path.Combine(game, "branches")) ? Directory.GetDirectories(Path.Combine(game, "branches")) : [])
                branches.Add(Build(Path.GetFileName(game), game, dir));
        var grants = new ConcurrentDictionary<string, ConcurrentDictionary<Branch, bool>>(); // user subject → branches
        var codes = new ConcurrentDictionary<string, Branch>(StringComparer.OrdinalIgnoreCase);
        var invites = new ConcurrentDictionary<string, Invite>(); // for a user name, lowercased
        var tickets = new ConcurrentDictionary<string, Ticket>();
        static string Random() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        static IResult No(string error, int status) => Results.Json(new { error }, statusCode: status);
        static string Base(HttpRequest r) => r.Scheme + "://" + r.Host;
        Branch? Find(string game, string id) => branches.FirstOrDefault(b => b.Game == game && b.Id == id);

        // The caller's subject and lowercased name, as the account stand-in knows the bearer token; null when it does not.
        async Task<(string Subject, string Name)?> CallerAsync(HttpRequest r) {
            if (await Accounts.ClaimsAsync(r) is not { } claims) return null;
            return ((string)claims["sub"]!, ((string?)claims["name"] ?? "").ToLowerInvariant());
        }
        bool Granted(string subject, Branch branch) => grants.TryGetValue(subject, out var mine) && mine.ContainsKey(branch);
        void Grant(string subject, Branch branch) => grants.GetOrAdd(subject, _ => new())[branch] = true;

        app.MapGet(Prefix + "/access", async (HttpRequest r) => {
            if (await CallerAsync(r) is not var (subject, name)) return No("sign in first", 401);
            return Results.Json(new {
                games = branches.GroupBy(b => b.Game).Select(g => new {
                    gameId = g.Key, branches = g.Select(b => new { id = b.Id, name = b.Name, enabled = true, access = Granted(subject, b),
                        artifactAvailable = b.Files.Count > 0 }) }),
                invites = invites.Values.Where(i => i.User == name).Select(i => new { id = i.Id, gameId = i.Branch.Game, branchId = i.Branch.Id }),
            });
        });

        app.MapPost(Prefix + "/codes", async (HttpRequest r) => {
            if (await CallerAsync(r) is not var (subject, _)) return No("sign in first", 401);
            var code = (string?)(await JsonNode.ParseAsync(r.Body))?["code"] ?? "";
            if (!codes.TryRemove(code.Trim(), out var branch)) return No("That beta code is unknown or already used.", 404);
            Grant(subject, branch);
            return Results.Json(new { gameId = branch.Game, branchId = branch.Id });
        });

        app.MapPost(Prefix + "/invites/{id}/{answer}", async (string id, string answer, HttpRequest r) => {
            if (await CallerAsync(r) is not var (subject, name)) return No("sign in first", 401);
            if (answer is not ("accept" or "decline") || !invites.TryGetValue(id, out var invite) || invite.User != name || !invites.TryRemove(id, out _))
                return No("no such invite", 404);
            if (answer == "accept") Grant(subject, invite.Branch);
            return Results.Ok();
        });

        app.MapGet(Prefix + "/games/{game}/branches/{id}/manifest.json", async (string game, string id, HttpRequest r) => {
            if (await CallerAsync(r) is not var (subject, _)) return No("sign in first", 401);
            if (Find(game, id) is not { } branch) return No("no such branch", 404);
            return Granted(subject, branch) ? Results.Bytes(hub.Sign(branch.Manifest, ""), "application/json") : No("this branch is not yours", 403);
        });

        app.MapPost(Prefix + "/games/{game}/branches/{id}/tickets", async (string game, string id, HttpRequest r) => {
            if (await CallerAsync(r) is not var (subject, _)) return No("sign in first", 401);
            if (Find(game, id) is not { } branch) return No("no such branch", 404);
            if (!Granted(subject, branch)) return No("this branch is not yours", 403);
            var file = (string?)(await JsonNode.ParseAsync(r.Body))?["file"] ?? "";
            if (!branch.Files.ContainsKey(file)) return No("no such file in this branch", 404);
            var token = Random();
            tickets[token] = new Ticket(game + "/" + file, DateTimeOffset.UtcNow.AddMinutes(10));
            return Results.Json(new { url = $"{Base(r)}{Prefix}/tickets/{token}/" });
        });

        app.MapGet(Prefix + "/tickets/{token}/{**path}", (string token, string path) =>
            tickets.TryGetValue(token, out var ticket) && ticket.Expires > DateTimeOffset.UtcNow && ticket.File.Split('/', 2) is [var game, var file]
            && file == path && branches.FirstOrDefault(b => b.Game == game && b.Files.ContainsKey(file)) is { } branch
                ? Results.Bytes(branch.Files[file], "application/zip", enableRangeProcessing: true) : Results.NotFound());

        // The operators: a fresh single-use code for a branch, an invite of a user (by name) to a branch.
        app.MapPost("/dev/betas/codes", (string game, string branch) => {
            if (Find(game, branch) is not { } found) return Results.NotFound();
            var code = Random()[..12].ToUpperInvariant();
            codes[code] = found;
            return Results.Json(new { code });
        });
        app.MapPost("/dev/betas/invites", (string user, string game, string branch) => {
            if (Find(game, branch) is not { } found) return Results.NotFound();
            var id = Random();
            invites[id] = new Invite(id, user.ToLowerInvariant(), found);
            return Results.Json(new { id });
        });
    }

    /// <summary>A branch's release.json with each "folder" zipped into "file", "sha256" and "bytes", as HubContent builds releases.</summary>
    static Branch Build(string game, string gameDir, string dir) {
        var manifest = JsonNode.Parse(File.ReadAllBytes(Path.Combine(dir, "release.json")))!.AsObject();
        var name = (string?)manifest["name"] ?? Path.GetFileName(dir);
        manifest.Remove("name");
        var files = new Dictionary<string, byte[]>();
        foreach (var (_, node) in (manifest["files"]?.AsObject() ?? []).Concat(manifest["packs"]?.AsObject() ?? [])) {
            var folder = (string)node!["folder"]!;
            var zip = files[folder + ".zip"] = HubContent.Zip(Path.Combine(gameDir, folder));
            node.AsObject().Remove("folder");
            HubContent.Describe(node.AsObject(), folder + ".zip", zip);
        }
        return new Branch(game, Path.GetFileName(dir), name, manifest, files);
    }
}
