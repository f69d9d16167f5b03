using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using Evnomex.Hub;
using Evnomex.Model;
using Evnomex.Net;

namespace Evnomex.Auth;

/// <summary>A way of signing in; Name is "garvetra" or "guest".</summary>
public interface IAuthProvider
{
    string Name { get; }
    /// <summary>The token a game is started with: the account's access token, a guest's local id.</summary>
    Task<string> TokenAsync(CancellationToken cancel);
}

/// <summary>
/// The account sign-in: an OpenID Connect authorization-code flow with PKCE in the system's browser,
/// redirected back to a loopback port (RFC 8252), against Config.Auth.Issuer with Config.AppId as the
/// client id. The tokens are kept in the data folder as account.json.
/// </summary>
public sealed class GarvetraSignIn(HubConfig config, SystemBrowser browser, HttpClient http, string dataRoot,
    Action<IAuthProvider> signedIn) : IAuthProvider
{
    private sealed class Tokens
    {
        public string Subject { get; set; } = "";
        public string? DisplayName { get; set; }
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTimeOffset Expires { get; set; }
    }

    private Tokens? tokens;
    public string Name => "garvetra";
    public Identity? CurrentIdentity { get; private set; }
    private string TokenFile => Path.Combine(dataRoot, "account.json");
    private Uri Endpoint(string name)
    {
        var url = new Uri(config.Auth.Issuer.TrimEnd('/') + "/protocol/openid-connect/" + name);
        DownloadHttp.RequireAllowed(url, config.Dev.AllowLoopbackHttp);
        return url;
    }

    /// <summary>Takes up the stored tokens; false when there are none.</summary>
    public bool Restore()
    {
        if (!File.Exists(TokenFile)) return false;
        SignedIn(JsonSerializer.Deserialize<Tokens>(File.ReadAllBytes(TokenFile), Json.Options)!);
        return true;
    }

    /// <summary>Renews the session; false when the service refused it (the tokens are dropped). Offline keeps the session.</summary>
    public async Task<bool> RefreshAsync(CancellationToken cancel)
    {
        if (tokens is null) return false;
        try { await RenewAsync(tokens, cancel); return true; }
        catch (AuthException) { return false; }
        catch (HttpRequestException) { return true; }
    }

    /// <summary>
    /// Opens the browser at the authorize page (a registration prompt when creating an account, the
    /// provider as a hint) and waits for its redirect, or for cancel.
    /// </summary>
    public async Task<Identity> SignInAsync(bool createAccount, CancellationToken cancel, string? provider = null)
    {
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var redirect = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            var query = Query(("response_type", "code"), ("client_id", config.AppId), ("redirect_uri", redirect),
                ("scope", "openid profile offline_access"), ("state", state), ("code_challenge_method", "S256"),
                ("code_challenge", Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))),
                ("prompt", createAccount ? "create" : null), ("kc_idp_hint", provider));
            browser.Open(new Uri(Endpoint("auth") + "?" + query));
            var answer = await WaitForRedirectAsync(listener, state, cancel);
            if (answer["error"] is { } error) throw new AuthException("sign-in refused: " + error);
            var fresh = await TokenRequestAsync(cancel, ("grant_type", "authorization_code"), ("code", answer["code"]),
                ("redirect_uri", redirect), ("client_id", config.AppId), ("code_verifier", verifier));
            var claims = await ClaimsAsync(fresh.AccessToken, cancel);
            fresh.Subject = claims["sub"]!.GetValue<string>();
            fresh.DisplayName = NameIn(claims);
            Keep(fresh);
            return SignedIn(fresh);
        }
        finally { listener.Stop(); }
    }

    /// <summary>Ends the session at the service (an unreachable one is not waited for) and forgets the tokens.</summary>
    public async Task SignOutAsync(CancellationToken cancel)
    {
        if (tokens is { } current)
            try { (await http.PostAsync(Endpoint("revoke"), Form(("token", current.RefreshToken), ("token_type_hint", "refresh_token"), ("client_id", config.AppId)), cancel)).Dispose(); }
            catch (HttpRequestException) { }
        Drop();
    }

    /// <summary>The access token, renewed when it has run out.</summary>
    public async Task<string> TokenAsync(CancellationToken cancel)
    {
        var current = tokens ?? throw new AuthException("not signed in");
        if (current.Expires <= DateTimeOffset.UtcNow.AddSeconds(30)) await RenewAsync(current, cancel);
        return current.AccessToken;
    }

    /// <summary>The account's display name as the service has it now.</summary>
    public async Task<string> DisplayNameAsync(CancellationToken cancel)
    {
        return NameIn(await ClaimsAsync(await TokenAsync(cancel), cancel)) ?? CurrentIdentity?.DisplayName ?? "";
    }

    private static string? NameIn(JsonNode claims) => (claims["name"] ?? claims["preferred_username"])?.GetValue<string>();

    /// <summary>A refused refresh drops the session and throws AuthException.</summary>
    private async Task RenewAsync(Tokens current, CancellationToken cancel)
    {
        Tokens fresh;
        try { fresh = await TokenRequestAsync(cancel, ("grant_type", "refresh_token"), ("refresh_token", current.RefreshToken), ("client_id", config.AppId)); }
        catch (AuthException) { if (tokens == current) Drop(); throw; }
        current.AccessToken = fresh.AccessToken;
        current.Expires = fresh.Expires;
        if (fresh.RefreshToken.Length > 0) current.RefreshToken = fresh.RefreshToken;
        if (tokens == current) Keep(current);
    }

    /// <summary>A refused grant throws AuthException; other failures throw HttpRequestException.</summary>
    private async Task<Tokens> TokenRequestAsync(CancellationToken cancel, params (string, string?)[] fields)
    {
        using var response = await http.PostAsync(Endpoint("token"), Form(fields), cancel);
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            throw new AuthException("token refused: " + await response.Content.ReadAsStringAsync(cancel));
        response.EnsureSuccessStatusCode();
        var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancel))!;
        return new Tokens
        {
            AccessToken = json["access_token"]!.GetValue<string>(),
            RefreshToken = json["refresh_token"]?.GetValue<string>() ?? "",
            Expires = DateTimeOffset.UtcNow.AddSeconds(json["expires_in"]?.GetValue<int>() ?? 300),
        };
    }

    private async Task<JsonNode> ClaimsAsync(string accessToken, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint("userinfo"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await http.SendAsync(request, cancel);
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new AuthException("identity claims refused");
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(cancel))!;
    }

    private void Keep(Tokens kept) => HubServices.WriteAtomic(TokenFile, Json.Serialize(kept));

    private Identity SignedIn(Tokens kept)
    {
        tokens = kept;
        CurrentIdentity = new Identity(kept.Subject, kept.DisplayName, false);
        signedIn(this);
        return CurrentIdentity;
    }

    private void Drop()
    {
        File.Delete(TokenFile);
        tokens = null;
        CurrentIdentity = null;
    }

    /// <summary>
    /// Answers the browser's requests on the loopback port until one carries this sign-in's state;
    /// returns its query (code, or error).
    /// </summary>
    private static async Task<System.Collections.Specialized.NameValueCollection> WaitForRedirectAsync(
        TcpListener listener, string state, CancellationToken cancel)
    {
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync(cancel);
            var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            // A browser's idle extra connection is given up after a while, so the next one is answered.
            using var reading = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            reading.CancelAfter(TimeSpan.FromSeconds(5));
            string? line;
            try { line = await reader.ReadLineAsync(reading.Token); }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { continue; }
            var target = line?.Split(' ') is [_, var path, ..] ? path : "/";
            var query = HttpUtility.ParseQueryString(new Uri(new Uri("http://127.0.0.1/"), target).Query);
            var mine = query["state"] == state;
            var body = Encoding.UTF8.GetBytes(mine ? "You can close this window and return to the launcher." : "Not found.");
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(mine ? "200 OK" : "404 Not Found")}\r\n" +
                $"Content-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"), cancel);
            await stream.WriteAsync(body, cancel);
            if (mine) return query;
        }
    }

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string Query(params (string Key, string? Value)[] fields) =>
        string.Join("&", fields.Where(f => f.Value is not null).Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value!)));
    private static FormUrlEncodedContent Form(params (string Key, string? Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value ?? "")));
}

/// <summary>A local identity kept in the data folder as guest.json.</summary>
public sealed class GuestSignIn(string dataRoot, Action<IAuthProvider> signedIn) : IAuthProvider
{
    public string Name => "guest";
    public Identity? Identity { get; private set; }

    public async Task<Identity> SignInAsync(CancellationToken cancel)
    {
        var path = Path.Combine(dataRoot, "guest.json");
        if (File.Exists(path))
            Identity = JsonSerializer.Deserialize<Identity>(await File.ReadAllBytesAsync(path, cancel), Json.Options)
                ?? throw new InvalidDataException("empty guest identity");
        else
        {
            Identity = new Identity("guest-" + Guid.NewGuid().ToString("N"), "Guest", true);
            await File.WriteAllBytesAsync(path, Json.Serialize(Identity), cancel);
        }
        signedIn(this);
        return Identity;
    }

    /// <summary>A guest has no account; the game gets the local id.</summary>
    public Task<string> TokenAsync(CancellationToken cancel) =>
        Task.FromResult(Identity?.Subject ?? throw new AuthException("not signed in"));
}

/// <summary>
/// Opens pages with the system's opener and remembers the last one, for "copy link": BROWSER (its
/// first command, %s standing for the URL, else the URL appended) or xdg-open on Linux, open on macOS,
/// the shell on Windows.
/// </summary>
public sealed class SystemBrowser
{
    public Uri? LastUrl { get; private set; }

    public void Open(Uri url)
    {
        LastUrl = url;
        var start = new ProcessStartInfo { UseShellExecute = OperatingSystem.IsWindows() };
        if (OperatingSystem.IsWindows()) start.FileName = url.AbsoluteUri;
        else if (Environment.GetEnvironmentVariable("BROWSER")?.Split(':')[0] is { Length: > 0 } command)
        {
            var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            start.FileName = words[0];
            foreach (var word in words.Skip(1)) start.ArgumentList.Add(word.Replace("%s", url.AbsoluteUri));
            if (!command.Contains("%s")) start.ArgumentList.Add(url.AbsoluteUri);
        }
        else
        {
            start.FileName = OperatingSystem.IsMacOS() ? "open" : "xdg-open";
            start.ArgumentList.Add(url.AbsoluteUri);
        }
        // Without an opener the waiting sign-in still offers its link to copy.
        try { Process.Start(start)?.Dispose(); }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
