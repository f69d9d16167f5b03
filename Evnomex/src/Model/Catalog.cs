namespace Evnomex.Model;

/// <summary>The signed list of games and tools.</summary>
public sealed class Catalog
{
    /// <summary>Rises with every signed catalog; a lower one than cached is a rollback.</summary>
    public long Serial { get; set; }
    public List<CatalogGame> Games { get; set; } = new();
    public List<CatalogTool> Tools { get; set; } = new();
    /// <summary>The programs add-ons go into, by the host id an add-on's manifest names.</summary>
    public Dictionary<string, Evnomex.Addons.HostDefinition> Hosts { get; set; } = new();
}

public sealed class CatalogGame
{
    public string Id { get; set; } = "";
    /// <summary>"game", "addon" or "online".</summary>
    public string Kind { get; set; } = "game";
    public LocalizedText Name { get; set; } = LocalizedText.Of("");
    public LocalizedText? Tagline { get; set; }
    public GameArt Art { get; set; } = new();
    public GameTheme? Theme { get; set; }
    /// <summary>URL of the release manifest.</summary>
    public string Manifest { get; set; } = "";
    /// <summary>URL of the news feed.</summary>
    public string? News { get; set; }
    /// <summary>Empty means every platform.</summary>
    public List<string> Platforms { get; set; } = new();
    /// <summary>The Windows build may run through Proton on Linux.</summary>
    public bool Proton { get; set; }
    /// <summary>Announced but not released ("coming soon").</summary>
    public bool Unpublished { get; set; }
    public bool RequiresSignIn { get; set; }
    public bool DeltaPatching { get; set; }
    public List<string> MutablePaths { get; set; } = new();
    public List<PackDefinition> Packs { get; set; } = new();
}

/// <summary>Image URLs; a missing one leaves its place empty.</summary>
public sealed class GameArt
{
    public string? Cover { get; set; }
    public string? Icon { get; set; }
    public string? Logo { get; set; }
    public string? Capsule { get; set; }
    public string? Hero { get; set; }
    public List<string> Screenshots { get; set; } = new();
}

/// <summary>Accent colours; the Light ones are for the light theme.</summary>
public sealed class GameTheme
{
    public string? Accent { get; set; }
    public string? AccentLight { get; set; }
    public string? AccentText { get; set; }
    public string? AccentTextLight { get; set; }
}

/// <summary>An optional content pack.</summary>
public sealed class PackDefinition
{
    public string Id { get; set; } = "";
    public LocalizedText Name { get; set; } = LocalizedText.Of("");
    public LocalizedText? Description { get; set; }
    /// <summary>OS family ("windows", "linux", "macos") → target folder template (see PathTokens).</summary>
    public Dictionary<string, string> Target { get; set; } = new();
}

public sealed class NewsItem
{
    public LocalizedText Title { get; set; } = LocalizedText.Of("");
    public LocalizedText? Body { get; set; }
    public string Date { get; set; } = "";
    /// <summary>"patch" marks patch notes.</summary>
    public string? Kind { get; set; }
    public string? Url { get; set; }
    public string? Image { get; set; }
}

public sealed class Realm
{
    public string Id { get; set; } = "";
    public LocalizedText Name { get; set; } = LocalizedText.Of("");
    public string Region { get; set; } = "";
    public bool Recommended { get; set; }
}

public sealed class RealmStatus
{
    /// <summary>"online", "busy", "full", "maintenance", "offline" or "unknown".</summary>
    public string State { get; set; } = "unknown";
}

/// <summary>A sign-in provider the account service offers (Alias is passed to sign-in).</summary>
public sealed record SignInProvider(string Alias, string Name, bool Enabled);
