using Avalonia.Media;
using Evnomex.Localization;

namespace Evnomex.Avalonia.Localization;

/// <summary>
/// Per-locale typography and direction policy: the script fallback chain that every surface primary
/// is wrapped with so CJK, Devanagari, Bengali, and Arabic resolve on every supported OS, and the flow
/// direction asked of the windows.
/// </summary>
public static class LocaleTypography
{
    private const string Root = "avares://Evnomex.Avalonia/Assets/Fonts#";
    private static readonly string[] Fonts = ["Noto Sans SC", "Noto Sans JP", "Noto Sans Devanagari", "Noto Sans Bengali", "Noto Sans Arabic"];

    /// <summary>The reading direction the locale needs (only Arabic is right-to-left, so a locale switch mirrors the surfaces).</summary>
    public static FlowDirection Direction(string locale) =>
        LocalePolicy.All.First(item => item.Code == locale).Dir == "rtl" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>A primary family followed by the vendored fallback chain with the locale script first (an explicit primary stays first so theme typography is preserved).</summary>
    public static FontFamily WithFallback(string primary, string locale)
    {
        // The preferred script font is placed first so that, for example, Han characters under ja
        // use the Japanese glyph forms rather than the Simplified Chinese ones.
        string preferred = locale switch
        {
            "ja" => "Noto Sans JP",
            "zh-Hans" => "Noto Sans SC",
            "hi" => "Noto Sans Devanagari",
            "bn" => "Noto Sans Bengali",
            "ar" => "Noto Sans Arabic",
            _ => "",
        };
        // Locales without their own script font get the chain in its declared order.
        var ordered = Fonts.Where(name => name == preferred).Concat(Fonts.Where(name => name != preferred));
        // Example: primary "Inter" under "ar" gives Inter, then the Arabic font, then the
        // remaining four from the assets root.
        return new FontFamily(string.Join(',', new[] { primary }.Concat(ordered.Select(name => $"{Root}{name}"))));
    }
}
