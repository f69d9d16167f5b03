using Evnomex.Model;

namespace Evnomex.Hub;

/// <summary>A verified release manifest, the URL its files are relative to, and whether each archive needs a download ticket.</summary>
public sealed record GameRelease(ReleaseManifest Manifest, Uri ReleaseUrl, bool Ticketed);

/// <summary>A game's news feed: {"items": [...]}.</summary>
public sealed record NewsFeed(List<NewsItem> Items);

/// <summary>An online game's realms: {"realms": [...]}.</summary>
public sealed record RealmList(List<Realm> Realms);

/// <summary>Each realm's status by realm id: {"realms": {"eu-1": {"state": "online"}}}.</summary>
public sealed record RealmStatusList(Dictionary<string, RealmStatus> Realms);

public static class NewsIdentity
{
    /// <summary>A stable id for the seen-news list: the item's link, else its date and English title.</summary>
    public static string For(string gameId, NewsItem item) =>
        gameId + ":" + (item.Url ?? item.Date + ":" + item.Title.Get("en"));
}
