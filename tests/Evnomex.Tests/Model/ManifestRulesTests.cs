/*
 * Tests the manifest rules. IsSafeRelativePath accepts plain relative paths with either slash; it
 * rejects parent steps, absolute and drive paths, empty and dot segments, a trailing dot and
 * space, and NUL. IsValidId accepts lowercase ids with digits, hyphens and underscores and rejects
 * capitals, dots, slashes, a leading hyphen and the empty string. LocalizedText falls back to
 * English and serializes as a plain language map.
 */
using System.Text.Json;
using Evnomex.Model;
using Xunit;

namespace Evnomex.Tests.Model;

public class ManifestRulesTests
{
    [Theory]
    [InlineData("bin/game.exe", true)] [InlineData(@"data\save", true)] [InlineData("a/../b", false)] [InlineData("../x", false)] [InlineData("/etc/passwd", false)]
    [InlineData(@"C:\x", false)] [InlineData("a//b", false)] [InlineData("", false)] [InlineData("a/./b", false)] [InlineData("name. ", false)] [InlineData("a\0b", false)]
    public void SafeRelativePath(string path, bool safe) => Assert.Equal(safe, Manifests.IsSafeRelativePath(path));

    [Theory]
    [InlineData("beta", true)] [InlineData("public-test_2", true)] [InlineData("Beta", false)] [InlineData("..", false)] [InlineData("-x", false)] [InlineData("a/b", false)] [InlineData("", false)]
    public void ValidId(string id, bool valid) => Assert.Equal(valid, Manifests.IsValidId(id));

    [Fact]
    public void LocalizedTextFallsBackToEnglishAndRoundTrips()
    {
        var text = new LocalizedText(new() { ["en"] = "Play", ["de"] = "Spielen" });
        Assert.Equal("Spielen", text.Get("de"));
        Assert.Equal("Play", text.Get("ja"));
        // Round-trips through the shared options, so Title survives and a Body never set comes
        // back null.
        var read = JsonSerializer.Deserialize<NewsItem>(Json.Serialize(new NewsItem { Title = text }), Json.Options)!;
        Assert.Equal("Spielen", read.Title.Get("de"));
        Assert.Null(read.Body);
        Assert.Equal("""{"en":"Play","de":"Spielen"}""", JsonSerializer.Serialize(text, Json.Options));
    }
}
