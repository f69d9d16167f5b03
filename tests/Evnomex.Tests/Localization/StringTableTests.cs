/*
 * Scans the Evnomex.Avalonia source for translation keys and checks that each embedded language
 * table defines all of them. Keys come from quoted dotted literals and from Tr in markup, minus
 * NotKeys and plural bases. Families adds the keys built at run time as a prefix plus a value.
 * Each plural base needs one key for every cardinal form the language yields for 0 to 999.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Evnomex.Avalonia.Localization;
using Xunit;

namespace Evnomex.Tests.Localization;

public class StringTableTests
{
    // Keys looked up as a prefix plus a value; the values are the ones the code passes.
    private static readonly Dictionary<string, string[]> Families = new()
    {
        ["status.choice."] = ["online", "away", "invisible"],
        ["theme."] = ["dark", "light", "system"],
        ["console."] = ["auto", "on", "off"],
        ["realm."] = ["online", "busy", "full", "maintenance", "offline", "unknown"],
        ["kind."] = ["game", "addon", "online"],
        ["privacy.requests."] = ["everyone", "friendsOfFriends", "nobody"],
        ["privacy.invites."] = ["friends", "nobody"],
        ["social."] = ["friend_code_invalid", "internal_error", "service_unavailable", "already_friends", "requests_closed", "invites_closed", "own_code", "not_found"],
        ["friends.provider."] = ["ready", "unlinked", "private"],
    };

    // Key-shaped literals that are not strings: the overlay handshake's event names.
    private static readonly string[] NotKeys = ["overlay.opened", "overlay.closed"];

    [Fact]
    public void EveryReleasedTableHoldsEveryKeyTheCodeUsesWithItsPluralForms()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Evnomex.slnx"))) root = root.Parent!;
        var source = string.Join("\n", Directory.EnumerateFiles(Path.Combine(root.FullName, "Evnomex.Avalonia", "src"), "*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".cs") || f.EndsWith(".axaml")).SelectMany(File.ReadLines).Where(l => !l.TrimStart().StartsWith("//")));

        var prefixes = Regex.Matches(source, @"""([a-z][\w.]*\.)"" *\+").Select(m => m.Groups[1].Value).ToHashSet();
        // Each family prefix must still appear in the source as a literal followed by +, so a
        // renamed prefix fails here instead of going unchecked.
        Assert.Subset(Families.Keys.ToHashSet(), prefixes);
        // Keys passed to Plural are bases; each base needs one key of the form base.form for every
        // form the language uses.
        var plurals = Regex.Matches(source, @"\.Plural\(""([\w.]+)""").Select(m => m.Groups[1].Value).ToHashSet();
        // The first pattern takes a quoted word starting lowercase followed by one or more dotted
        // segments; the second takes the key after :Tr in markup.
        var keys = Regex.Matches(source, @"""([a-z][a-zA-Z]*(?:\.[a-zA-Z_]+)+)""|:Tr ([a-z][\w.]*)")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
            .Except(NotKeys).Except(plurals)
            .Concat(Families.SelectMany(f => f.Value.Select(v => f.Key + v))).ToHashSet();

        Assert.Contains("en", Localizer.Supported);
        foreach (var language in Localizer.Supported)
        {
            using var stream = typeof(Localizer).Assembly.GetManifestResourceStream($"Evnomex.Avalonia.Localization.{language}.json")!;
            var table = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
            // Running Cardinal over 0 to 999 collects the distinct plural forms this language
            // uses.
            var forms = Enumerable.Range(0, 1000).Select(n => Localizer.Cardinal(language, n)).ToHashSet();
            var wanted = keys.Concat(plurals.SelectMany(p => forms.Select(f => $"{p}.{f}")));
            // Lists every missing key with its language, so one failure names all the gaps.
            Assert.Empty(wanted.Where(k => !table.ContainsKey(k)).Select(k => $"{language}: {k}"));
        }
    }
}
