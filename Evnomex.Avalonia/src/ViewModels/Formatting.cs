/*
 * Turns byte counts, transfer rates, remaining times, exceptions and friend presence into display
 * text through Localizer.Current, so the active culture's strings and number formats apply. The
 * Formatting helpers depend only on their inputs and the current localizer. FriendItem wraps one
 * friend for a list row: it derives presence flags and activity text, and sends block and remove
 * actions through the owning view model's RunAsync and Service.
 */
using Evnomex.Avalonia.Localization;
using Evnomex.Social;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>Display formatting shared by the views. No Avalonia dependencies.</summary>
public static class Formatting
{
    private static Localizer L => Localizer.Current;

    public static string Bytes(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var u = 0;
        // Units step by 1000 and stop at TB. For example, 1,500,000 becomes 1.5 with u=2, giving
        // "1.5 MB". 250,000 gives "250 KB". Plain bytes never show decimals.
        while (bytes >= 1000 && u < units.Length - 1) { bytes /= 1000; u++; }
        return $"{bytes.ToString(u == 0 ? "0" : bytes < 10 ? "0.0" : "0", L.Culture)} {units[u]}";
    }

    /// <summary>
    /// Written as !(x &gt; 0) so that zero, negative and NaN rates all give an empty string.
    /// </summary>
    public static string Speed(double bytesPerSecond) =>
        !(bytesPerSecond > 0) ? "" : $"{Bytes(bytesPerSecond)}/s";

    /// <summary>
    /// A null eta reaches the discard arm and gives "". Under a minute, seconds are truncated with
    /// a floor of 1, so 0.4s gives 1. Under 90 minutes, minutes round up, so 61.2 gives 62. Longer
    /// spans give hours to one decimal, so 2.24 gives 2.2.
    /// </summary>
    public static string Eta(TimeSpan? eta) => eta switch {
        { TotalSeconds: < 60 } e => L.Format("eta.seconds", Math.Max(1, (int)e.TotalSeconds)),
        { TotalMinutes: < 90 } e => L.Format("eta.minutes", (int)Math.Ceiling(e.TotalMinutes)),
        { } e => L.Format("eta.hours", Math.Round(e.TotalHours, 1)),
        _ => ""
    };

    /// <summary>Plain-language problem text; never raw exception dumps.</summary>
    public static string Problem(Exception e) => e switch {
        Net.ChecksumException => L["error.checksum"],
        System.IO.IOException io when io.Message.Contains("disk space") => L["error.diskFull"],
        Security.TrustException { Failure: Security.TrustFailure.Rollback } => L["error.rollback"],
        Security.TrustException => L["error.untrusted"],
        System.Net.Http.HttpRequestException or TaskCanceledException => L["error.offline"],
        PlatformNotSupportedException => L["error.platform"],
        Auth.AuthException => L["error.auth"],
        UnauthorizedAccessException => L["error.access"],
        _ => L["error.generic"],
    };
}

/// <summary>Friend list row: presence flags, activity text and actions.</summary>
public sealed class FriendItem(FriendsViewModel owner, Evnomex.Social.Friend friend) : Infrastructure.Observable
{
    public Evnomex.Social.Friend Friend { get; } = friend;
    public string? AvatarUrl => Friend.AvatarUrl;
    public string Name => Friend.DisplayName;
    public string Code => Friend.FriendCode ?? "";
    public string Initial => Friend.DisplayName.Length > 0 ? Friend.DisplayName[..1].ToUpperInvariant() : "?";
    public bool IsInGame => Friend.Presence == Presence.InGame;
    public bool IsOnline => Friend.Presence == Presence.Online;
    /// <summary>
    /// Busy also counts as away. Each flag tests distinct presence values, so at most one is true.
    /// </summary>
    public bool IsAway => Friend.Presence is Presence.Away or Presence.Busy;
    public bool IsOffline => Friend.Presence == Presence.Offline;
    /// <summary>
    /// Offline or any other presence shows the last-seen time when one is known, and plain offline
    /// text otherwise.
    /// </summary>
    public string Activity => Friend.Presence switch {
        Presence.InGame => Localizer.Current.Format("friends.playing", Friend.GameName ?? Friend.GameId ?? ""),
        Presence.Online => Localizer.Current["friends.online"],
        Presence.Away => Localizer.Current["friends.away"],
        Presence.Busy => Localizer.Current["friends.busy"],
        _ when Friend.LastSeen is { } seen => Localizer.Current.Format("friends.lastSeen", Ago(seen)),
        _ => Localizer.Current["friends.offline"],
    };
    /// <summary>
    /// Each read builds a new Command. RunAsync supplies the cancellation token.
    /// </summary>
    public Infrastructure.Command Block => new(() => owner.RunAsync(ct => owner.Service.BlockAsync(Friend.Id, ct)));
    public Infrastructure.Command Remove => new(() => owner.RunAsync(ct => owner.Service.RemoveAsync(Friend.Id, ct)));

    private string Ago(DateTimeOffset seen)
    {
        // Uses the owner's clock. For example, 30 seconds shows 1 minute, 5h20m shows 5 hours and
        // 3.9 days shows 3 days.
        var d = owner.Now() - seen;
        return d.TotalHours < 1 ? Localizer.Current.Format("ago.minutes", Math.Max(1, (int)d.TotalMinutes))
            : d.TotalDays < 1 ? Localizer.Current.Format("ago.hours", (int)d.TotalHours)
            : Localizer.Current.Format("ago.days", (int)d.TotalDays);
    }
}
