// Stands in for the account service (Config.Auth.Issuer, an OpenID Connect provider) under /auth:
// authorize asks the browser for a user name and signs that user in (created on first use, linked to the
// provider it was hinted), then redirects to the launcher's loopback address with a code; token exchanges
// the code (PKCE S256) and refresh tokens; revoke ends a session, so its refresh is refused; userinfo gives
// the identity claims; plain account pages. The providers are those hub.dev.json lists. Users, codes and
// sessions live in memory.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace HubServer;

public static class Accounts {
    sealed record User(string Subject, string Name, ConcurrentDictionary<string, bool> Linked);
    sealed record Code(User User, string Challenge, string Redirect, DateTimeOffset Expires);
    sealed record Access(User User, string Session, DateTimeOffset Expires);

    const string Prefix = "/auth", Oidc = Prefix + "/protocol/openid-connect";
    const int AccessSeconds = 300;
    static readonly HttpClient Http = new();

    /// <summary>The claims userinfo gives for the request's bearer token (asked over HTTP, as another service would); null when it refuses it.</summary>
    internal static async Task<JsonNode?> ClaimsAsync(HttpRequest r) {
        using var ask = new HttpRequestMessage(HttpMethod.Get, $"{r.Scheme}://{r.Host}{Oidc}/userinfo");
        ask.Headers.TryAddWithoutValidation("Authorization", r.Headers.Authorization.ToString());
        using var answer = await Http.SendAsync(ask, r.HttpContext.RequestAborted);
        return answer.IsSuccessStatusCode ? JsonNode.Parse(await answer.Content.ReadAsStringAsync()) : null;
    }

    public static void MapAccounts(this WebApplication app) {
        var users = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        var codes = new ConcurrentDictionary<string, Code>();
        var sessions = new ConcurrentDictionary<string, User>(); // refresh token → user
        var access = new ConcurrentDictionary<string, Access>();
        var providers = (JsonNode.Parse(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "hub.dev.json")))!
            ["auth"]?["providers"]?.AsArray() ?? []).Where(p => p!["enabled"]?.GetValue<bool>() == true)
            .ToDictionary(p => p!["alias"]!.GetValue<string>(), p => p!["name"]!.GetValue<string>());
        static string Random() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        app.MapGet(Oidc + "/auth", (HttpRequest r) => {
            var q = r.Query;
            string redirect = q["redirect_uri"]!, state = q["state"].ToString(), provider = q["kc_idp_hint"].ToString();
            if (q["response_type"] != "code" || !Uri.TryCreate(redirect, UriKind.Absolute, out var back) || back.Scheme != "http" || !back.IsLoopback
                || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]))
                return Results.BadRequest("needs response_type=code, a loopback http redirect_uri and an S256 code_challenge");
            IResult Back(params (string Key, string Value)[] fields) => Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?")
                + string.Join("&", fields.Append((Key: "state", Value: state)).Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value))));
            if (provider.Length > 0 && !providers.ContainsKey(provider)) return Back(("error", "invalid_request"), ("error_description", "unknown provider " + provider));
            if (q.ContainsKey("cancel")) return Back(("error", "access_denied"));
            var create = q["prompt"] == "create";
            if (q["user"].ToString().Trim() is not { Length: > 0 } name) {
                var title = (create ? "Create an account" : "Sign in") + (provider.Length > 0 ? " with " + providers[provider] : "");
                var hidden = string.Concat(q.Where(p => p.Key != "user").Select(p =>
                    $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(p.Key)}\" value=\"{WebUtility.HtmlEncode(p.Value)}\">"));
                return Page(title, $"<form method=\"get\">{hidden}<p><label>User name <input name=\"user\" autofocus></label></p>" +
                    "<p><button>Continue</button> <button name=\"cancel\" value=\"1\">Cancel</button></p></form>");
            }
            var user = users.GetOrAdd(name, n => new User(Guid.NewGuid().ToString(), n, new()));
            if (provider.Length > 0) user.Linked[provider] = true;
            var code = Random();
            codes[code] = new Code(user, q["code_challenge"]!, redirect, DateTimeOffset.UtcNow.AddMinutes(5));
            return Back(("code", code));
        });

        app.MapPost(Oidc + "/token", async (HttpRequest r) => {
            var form = await r.ReadFormAsync();
            static IResult Refused(string error) => Results.Json(new { error }, statusCode: 400);
            User user;
            string session;
            switch (form["grant_type"].ToString()) {
                case "authorization_code":
                    // client_id is never checked here or at authorize; an OAuth provider checks
                    // that the code was issued to the client asking for the token.
                    if (!codes.TryRemove(form["code"].ToString(), out var code) || code.Expires < DateTimeOffset.UtcNow || code.Redirect != form["redirect_uri"])
                        return Refused("invalid_grant");
                    var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    if (challenge != code.Challenge) return Refused("invalid_grant");
                    (user, session) = (code.User, Random());
                    sessions[session] = user;
                    break;
                case "refresh_token":
                    session = form["refresh_token"].ToString();
                    if (!sessions.TryGetValue(session, out user!)) return Refused("invalid_grant");
                    break;
                default: return Refused("unsupported_grant_type");
            }
            var token = Random();
            access[token] = new Access(user, session, DateTimeOffset.UtcNow.AddSeconds(AccessSeconds));
            // There is no id_token, and the scope is fixed whatever was asked; an OpenID Connect
            // provider returns an id_token for the openid scope.
            return Results.Json(new Dictionary<string, object> {
                ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = AccessSeconds, ["refresh_token"] = session, ["scope"] = "openid profile offline_access",
            });
        });

        // A revoked refresh token ends its session and the access tokens it gave.
        app.MapPost(Oidc + "/revoke", async (HttpRequest r) => {
            var token = (await r.ReadFormAsync())["token"].ToString();
            sessions.TryRemove(token, out _);
            access.TryRemove(token, out _);
            foreach (var given in access.Where(a => a.Value.Session == token)) access.TryRemove(given.Key, out _);
            return Results.Ok();
        });

        app.MapGet(Oidc + "/userinfo", (HttpRequest r) => {
            var header = r.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ") || !access.TryGetValue(header[7..], out var given) || given.Expires < DateTimeOffset.UtcNow
                || !sessions.ContainsKey(given.Session))
                return Results.Unauthorized();
            return Results.Json(new Dictionary<string, object> {
                ["sub"] = given.User.Subject, ["name"] = given.User.Name, ["preferred_username"] = given.User.Name.ToLowerInvariant(),
                ["linked"] = given.User.Linked.Keys.ToArray(), // the providers the social stand-in suggests friends from
            });
        });

        app.MapGet(Prefix + "/account", () => Page("Account",
            $"<p>{users.Count} account(s) on this stand-in.</p><ul>{string.Concat(users.Values.Select(u => $"<li>{WebUtility.HtmlEncode(u.Name)}</li>"))}</ul>" +
            $"<p><a href=\"{Prefix}/account/account-security/linked-accounts\">Linked accounts</a></p>"));
        app.MapGet(Prefix + "/account/account-security/linked-accounts", () => Page("Linked accounts",
            $"<ul>{string.Concat(providers.Select(p => $"<li>{WebUtility.HtmlEncode(p.Value)}: " +
                Linked(p.Key) + "</li>"))}</ul>"));
        string Linked(string provider) => string.Join(", ", users.Values.Where(u => u.Linked.ContainsKey(provider)).Select(u => WebUtility.HtmlEncode(u.Name))) is { Length: > 0 } names ? names : "none linked";
    }

    static IResult Page(string title, string body) =>
        Results.Content($"<!doctype html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>", "text/html; charset=utf-8");
}
