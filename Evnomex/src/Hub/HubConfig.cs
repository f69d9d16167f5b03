using System.Text.Json;
using Evnomex.Model;

namespace Evnomex.Hub;

/// <summary>
/// The launcher's shipped configuration: hub.json beside the executable, or the file the
/// EVNOMEX_CONFIG environment variable names. Read once at start and never written.
/// </summary>
public sealed class HubConfig
{
    /// <summary>The launcher's display name, also the Steam entry name.</summary>
    public string Name { get; set; } = "Evnomex";
    /// <summary>Names the per-user data folder and the desktop entries.</summary>
    public string AppId { get; set; } = "evnomex";
    /// <summary>URL of the signed catalog.</summary>
    public string Catalog { get; set; } = "";
    /// <summary>Base64 SubjectPublicKeyInfo of the key that signs the catalog and the games' release manifests.</summary>
    public string CatalogKey { get; set; } = "";
    public AuthConfig Auth { get; set; } = new();
    /// <summary>Base URL of the betas service (branches, codes, invites, tickets); null switches betas off.</summary>
    public string? Betas { get; set; }
    /// <summary>Base URL of the social API (friends, presence, invites); null leaves friends unavailable.</summary>
    public string? Social { get; set; }
    /// <summary>Null switches self-update off.</summary>
    public SelfUpdateConfig? SelfUpdate { get; set; }
    /// <summary>Crash report endpoint; null hides the consent question.</summary>
    public string? CrashReports { get; set; }
    /// <summary>Bug report endpoint; null hides bug reports.</summary>
    public string? BugReports { get; set; }
    public DevConfig Dev { get; set; } = new();

    /// <summary>Reads the file EVNOMEX_CONFIG names, else hub.json beside the executable.</summary>
    public static HubConfig Load(string? path = null)
    {
        path ??= Environment.GetEnvironmentVariable("EVNOMEX_CONFIG") is { Length: > 0 } named
            ? named : Path.Combine(AppContext.BaseDirectory, "hub.json");
        return JsonSerializer.Deserialize<HubConfig>(File.ReadAllBytes(path), Json.Options)
            ?? throw new InvalidDataException("empty config " + path);
    }
}

public sealed class AuthConfig
{
    public bool Enabled { get; set; }
    /// <summary>Base URL of the account service; account pages live under it.</summary>
    public string Issuer { get; set; } = "";
    public List<SignInProvider> Providers { get; set; } = new();
}

public sealed class SelfUpdateConfig
{
    /// <summary>Hours between update checks; null means every 4 hours.</summary>
    public double? CheckHours { get; set; }
    /// <summary>Per update channel ("stable", "beta") the URL of its signed launcher manifest, signed with CatalogKey.</summary>
    public Dictionary<string, string> Channels { get; set; } = new();
}

public sealed class DevConfig
{
    /// <summary>Lets plain http through to loopback addresses, for the stand-in server.</summary>
    public bool AllowLoopbackHttp { get; set; }
}
