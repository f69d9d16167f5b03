/*
 * Checks that LocalePolicy.Canonicalize maps a culture name to a supported locale, such as de-AT
 * to de or zh-CN to zh-Hans, and returns null for zh-TW, sv-SE or an empty name.
 */
using Evnomex.Localization;
using Xunit;

namespace Evnomex.Tests.Localization;

public class LocalePolicyTests
{
    [Theory]
    [InlineData("de-AT", "de")] [InlineData("en", "en")] [InlineData("pt-PT", "pt-BR")] [InlineData("zh-CN", "zh-Hans")] [InlineData("zh-Hans-HK", "zh-Hans")]
    [InlineData("zh-TW", null)] [InlineData("sv-SE", null)] [InlineData("", null)]
    public void Canonicalize(string culture, string? locale) => Assert.Equal(locale, LocalePolicy.Canonicalize(culture));
}
