using System.Diagnostics;
using System.Text.Json;
using Evnomex.Model;

namespace Evnomex.Auth;

/// <summary>A way of signing in; Name is "garvetra" or "guest".</summary>
public interface IAuthProvider
{
    string Name { get; }
}

// [I] replaces these bodies: the account sign-in through the browser.
public sealed class GarvetraSignIn : IAuthProvider
{
    public string Name => "garvetra";
    public Identity? CurrentIdentity { get; private set; }
    public bool Restore() => throw new NotImplementedException("accounts");
    public Task<bool> RefreshAsync(CancellationToken cancel) => throw new NotImplementedException("accounts");
    public Task<Identity> SignInAsync(bool createAccount, CancellationToken cancel, string? provider = null) =>
        throw new NotImplementedException("accounts");
    public Task SignOutAsync(CancellationToken cancel) => throw new NotImplementedException("accounts");
}

/// <summary>A local identity kept in the data folder as guest.json.</summary>
public sealed class GuestSignIn(string dataRoot) : IAuthProvider
{
    public string Name => "guest";
    public Identity? Identity { get; private set; }

    public async Task<Identity> SignInAsync(CancellationToken cancel)
    {
        var path = Path.Combine(dataRoot, "guest.json");
        if (File.Exists(path))
            return Identity = JsonSerializer.Deserialize<Identity>(await File.ReadAllBytesAsync(path, cancel), Json.Options)
                ?? throw new InvalidDataException("empty guest identity");
        Identity = new Identity("guest-" + Guid.NewGuid().ToString("N"), "Guest", true);
        await File.WriteAllBytesAsync(path, Json.Serialize(Identity), cancel);
        return Identity;
    }
}

/// <summary>Opens pages with the system's opener and remembers the last one, for "copy link".</summary>
public sealed class SystemBrowser
{
    public Uri? LastUrl { get; private set; }

    public void Open(Uri url)
    {
        LastUrl = url;
        Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })?.Dispose();
    }
}
