using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Evnomex.Model;

namespace Evnomex.Avalonia.Theming;

/// <summary>
/// A theme is a flat colour map plus typography, a logo and the corner radius.
/// A key missing from a palette falls back to the default, so an older theme without newer
/// fields keeps working.
/// </summary>
public sealed class HubTheme
{
    /// <summary>The dark palette.</summary>
    public const string Dark = "dark";

    /// <summary>The light palette.</summary>
    public const string Light = "light";

    /// <summary>Follow the OS theme; <see cref="ThemeManager.Effective"/> resolves it.</summary>
    public const string System = "system";

    /// <summary>The theme's name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Palettes by name: "dark" and "light"; any other name falls back to the dark one.</summary>
    public Dictionary<string, Dictionary<string, string>> Palettes { get; set; } = new();

    /// <summary>Font families; see <see cref="ThemeFonts"/> for each.</summary>
    public ThemeFonts Fonts { get; set; } = new();

    /// <summary>The logo's colours and geometry, and the wordmark.</summary>
    public ThemeLogo Logo { get; set; } = new();

    /// <summary>Corner radius of the cards.</summary>
    public double Radius { get; set; } = 12;

    public sealed class ThemeFonts
    {
        public string Body { get; set; } = "fonts:Inter#Inter";
        public string Display { get; set; } = "fonts:Inter#Inter";
    }

    public sealed class ThemeLogo
    {
        public string Mark { get; set; } = "";
        public string Glyph { get; set; } = "";
        public string From { get; set; } = "#7c8cff";
        public string To { get; set; } = "#5a3dff";
        public string Ink { get; set; } = "#ffffff";
        public string Wordmark { get; set; } = "";
        public string WordmarkAccent { get; set; } = "";
    }

    /// <summary>Loads the theme from the assets; an empty file gives the default theme.</summary>
    public static HubTheme Load(Uri uri)
    {
        using var stream = AssetLoader.Open(uri);
        return JsonSerializer.Deserialize<HubTheme>(stream, Json.Options) ?? new HubTheme();
    }

    /// <summary>A known variant name stays; anything else becomes dark.</summary>
    public static string Normalize(string variant) =>
        variant is Light or Dark or System ? variant : Dark;

    static readonly byte[] AlphaSteps = [0, 13, 20, 26, 31, 38, 51, 64, 102, 153, 179, 184, 204, 217, 230, 238, 240, 242, 255];

    /// <summary>
    /// The default colours; a key the theme's palette lacks is taken from here.
    /// </summary>
    public static readonly Dictionary<string, Dictionary<string, string>> Defaults = new()
    {
        ["dark"] = new()
        {
            ["Background"] = "#0a0d13",
            ["Surface"] = "#11151e",
            ["SurfaceRaised"] = "#171c28",
            ["SurfaceHover"] = "#1e2433",
            ["Stroke"] = "#1fffffff",
            ["StrokeStrong"] = "#33ffffff",
            ["Text"] = "#eef1f7",
            ["TextMuted"] = "#a3acbf",
            ["TextFaint"] = "#6c7589",
            ["Accent"] = "#6d7cff",
            ["AccentText"] = "#ffffff",
            ["Success"] = "#3ddc97",
            ["Warning"] = "#ffb547",
            ["Danger"] = "#ff5c7a",
            ["Scrim"] = "#cc07090d",
            ["Fill"] = "#ffffff",
            ["Vignette"] = "#8c000000",
        },
        ["light"] = new()
        {
            ["Background"] = "#fcfcfd",
            ["Surface"] = "#f5f6f9",
            ["SurfaceRaised"] = "#ffffff",
            ["SurfaceHover"] = "#f1f5f9",
            ["Stroke"] = "#1a0f172a",
            ["StrokeStrong"] = "#330f172a",
            ["Text"] = "#0f172a",
            ["TextMuted"] = "#475569",
            ["TextFaint"] = "#64748b",
            ["Accent"] = "#4f46e5",
            ["AccentText"] = "#ffffff",
            ["Success"] = "#15803d",
            ["Warning"] = "#b45309",
            ["Danger"] = "#be123c",
            ["Scrim"] = "#990f172a",
            ["Fill"] = "#0f172a",
            ["Vignette"] = "#330f172a",
        },
    };

    /// <summary>
    /// Expands the theme into resources: palette colours, alpha steps, shadows,
    /// corner radii, accent, fonts and logo.
    /// </summary>
    public void Apply(IResourceDictionary resources, string variant)
    {
        // Anything other than light, including "system", draws the dark palette; the caller
        // resolves "system" to light or dark before calling.
        variant = variant == Light ? Light : Dark;
        // A theme without a palette for this variant uses an empty map, so every key below comes
        // from Defaults.
        var palette = Palettes.GetValueOrDefault(variant) ?? new();

        // A palette value wins over the default; a key absent from both throws, and a value that
        // is not a colour makes Color.Parse throw.
        Color Get(string name) =>
            Color.Parse(palette.GetValueOrDefault(name) ?? Defaults[variant][name]);

        // Only keys listed in Defaults are published, so an extra key in a theme palette is
        // ignored.
        foreach (var name in Defaults[variant].Keys)
        {
            var color = Get(name);
            resources[$"Lk.{name}"] = color;
            resources[$"Lk.{name}Brush"] = new SolidColorBrush(color);
        }

        var background = Get("Background");
        var glass = Get("SurfaceRaised");
        var fill = Get("Fill");
        // Each step publishes keys named by the alpha in two-digit hex, e.g. 51 gives "Lk.Bg33"
        // and 255 gives "Lk.Bgff".
        foreach (var alpha in AlphaSteps)
        {
            // The step scales the colour's own alpha rather than replacing it, so a translucent
            // base stays fainter at every step.
            resources[$"Lk.Bg{alpha:x2}"] = WithAlpha(background, alpha);
            resources[$"Lk.Glass{alpha:x2}Brush"] = new SolidColorBrush(WithAlpha(glass, alpha));
            resources[$"Lk.Fill{alpha:x2}Brush"] = new SolidColorBrush(WithAlpha(fill, alpha));
        }

        var dark = variant == Dark;
        resources["Lk.Elevation1"] = BoxShadows.Parse(dark
            ? "0 1 2 0 #59000000, 0 4 12 -2 #40000000"
            : "0 1 2 0 #0f0f172a, 0 4 12 -4 #1a0f172a");
        resources["Lk.Elevation2"] = BoxShadows.Parse(dark
            ? "0 2 6 0 #66000000, 0 16 40 -12 #99000000"
            : "0 2 6 0 #140f172a, 0 16 40 -16 #330f172a");
        resources["Lk.Elevation3"] = BoxShadows.Parse(dark
            ? "0 4 12 0 #80000000, 0 32 72 -16 #cc000000"
            : "0 4 12 0 #1a0f172a, 0 32 72 -24 #470f172a");
        resources["Lk.RadiusLarge"] = new CornerRadius(16);

        // The palette accent falls back to the default, but the accent text colour is passed only
        // from the palette, so when it is unset ApplyAccent picks it by luminance.
        ApplyAccent(resources, palette.GetValueOrDefault("Accent") ?? Defaults[variant]["Accent"],
            palette.GetValueOrDefault("AccentText"));
        // Fonts follow the current UI language here; ThemeManager.ApplyLocaleFonts refreshes them
        // alone when the language changes.
        ApplyLocaleFonts(resources, Localization.Localizer.Current.Language);

        resources["Lk.Radius"] = new CornerRadius(Radius);
        resources["Lk.RadiusSmall"] = new CornerRadius(8);

        resources["Lk.LogoFrom"] = Color.Parse(Logo.From);
        resources["Lk.LogoTo"] = Color.Parse(Logo.To);
        resources["Lk.LogoInkBrush"] = new SolidColorBrush(Color.Parse(Logo.Ink));
        // An empty mark or glyph leaves any earlier value of that key in place instead of clearing
        // it.
        if (Logo.Mark.Length > 0)
            resources["Lk.LogoMark"] = Geometry.Parse(Logo.Mark);
        if (Logo.Glyph.Length > 0)
            resources["Lk.LogoGlyph"] = Geometry.Parse(Logo.Glyph);
        resources["Lk.Wordmark"] = Logo.Wordmark;
        resources["Lk.WordmarkAccent"] = Logo.WordmarkAccent;
    }


    /// <summary>The colour with its alpha multiplied by alpha/255.</summary>
    static Color WithAlpha(Color c, byte alpha) =>
        Color.FromArgb((byte)(c.A * alpha / 255), c.R, c.G, c.B);

    /// <summary>Luminance by Rec. 709; the thresholds for contrasting text on the accent are tied to it.</summary>
    static double Luminance(Color c) =>
        (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255;

    /// <summary>
    /// Blends the RGB channels from a toward b by t, keeping a's alpha; t of 0 gives a and t of 1
    /// gives b's RGB.
    /// </summary>
    static Color Mix(Color a, Color b, double t) => Color.FromArgb(
        a.A, (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// The accent and the keys derived from it; the text colour on the accent, when not given,
    /// is picked by the accent's luminance.
    /// </summary>
    public static void ApplyAccent(IResourceDictionary resources,
        string accentHex, string? accentTextHex = null)
    {
        // Also called on its own to change the accent, so it writes only accent keys.
        var accent = Color.Parse(accentHex);
        // The dark text colour is used above luminance 0.55; for example "#ffb547" gives about
        // 0.75 and gets dark text, while "#6d7cff" gives about 0.52 and gets white.
        var on = accentTextHex is not null ? Color.Parse(accentTextHex) :
            Luminance(accent) > 0.55 ? Color.Parse("#0b0e14") : Color.FromRgb(255, 255, 255);

        resources["Lk.Accent"] = accent;
        resources["Lk.AccentBrush"] = new SolidColorBrush(accent);
        resources["Lk.AccentTextBrush"] = new SolidColorBrush(on);

        // These alphas scale the accent's own alpha: 0x28 of an opaque accent is 40 of 255, about
        // 16%.
        resources["Lk.AccentSoftBrush"] = new SolidColorBrush(WithAlpha(accent, 0x28));
        resources["Lk.AccentAmbient"] = WithAlpha(accent, 0x2a);
        resources["Lk.AccentAmbientEnd"] = WithAlpha(accent, 0x00);
        resources["Lk.AccentGlow"] = WithAlpha(accent, 0x96);
        resources["Lk.AccentGlowStrong"] = WithAlpha(accent, 0xdc);

        // The shadow string takes only RGB with a fixed alpha of 0x70, so an accent's own
        // transparency does not carry into the shadow.
        resources["Lk.AccentShadow"] = BoxShadows.Parse($"0 10 36 0 #70{accent.R:x2}{accent.G:x2}{accent.B:x2}");
        resources["Lk.AccentShadowHover"] = BoxShadows.Parse($"0 12 52 4 #b0{accent.R:x2}{accent.G:x2}{accent.B:x2}");

        resources["Lk.AccentHoverBrush"] = new SolidColorBrush(Mix(accent, Color.Parse("#ffffff"), 0.14));
        resources["Lk.AccentPressedBrush"] = new SolidColorBrush(Mix(accent, Color.Parse("#000000"), 0.12));
        resources["Lk.AccentGradient"] = new LinearGradientBrush
        {
            StartPoint = new(0, 0, RelativeUnit.Relative),
            EndPoint = new(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new(Mix(accent, Color.Parse("#ffffff"), 0.1), 0),
                new(Mix(accent, Color.Parse("#000000"), 0.08), 1),
            },
        };
    }

    /// <summary>
    /// The theme's fonts with the fallback stack for the given locale.
    /// </summary>
    public void ApplyLocaleFonts(IResourceDictionary resources, string locale)
    {
        resources["Lk.Body"] = Localization.LocaleTypography.WithFallback(Fonts.Body, locale);
        resources["Lk.Display"] = Localization.LocaleTypography.WithFallback(Fonts.Display, locale);
    }
}

/// <summary>
/// Holds the current theme and variant and expands them into the application's resources.
/// </summary>
public static class ThemeManager
{
    /// <summary>The loaded theme; the variant is chosen separately.</summary>
    public static HubTheme? Theme { get; private set; }

    /// <summary>The chosen variant (<see cref="HubTheme.Dark"/>/<see cref="HubTheme.Light"/>/<see cref="HubTheme.System"/>).</summary>
    public static string Variant { get; private set; } = HubTheme.Dark;

    /// <summary>The variant actually drawn: for <see cref="HubTheme.System"/>, the OS's.</summary>
    public static string Effective { get; private set; } = HubTheme.Dark;

    /// <summary>Keeps the theme and applies the variant.</summary>
    public static void Initialize(HubTheme theme, string variant)
    {
        Theme = theme;
        Use(variant);
    }

    /// <summary>
    /// Puts the variant into the application's resources. An unknown variant, or <see cref="HubTheme.System"/>
    /// without platform information, falls back to dark.
    /// </summary>
    public static void Use(string variant)
    {
        // Before Initialize, or with no running Application, this does nothing and Variant and
        // Effective stay unchanged.
        if (Theme is null || Application.Current is not { } app)
            return;

        Variant = HubTheme.Normalize(variant);
        // "system" is resolved once, at this call; a later OS theme change is seen only when Use
        // runs again.
        var effective = Variant == HubTheme.System ? SystemVariant(app) : Variant;
        Effective = effective;

        Theme.Apply(app.Resources, effective);
        // Keeps Avalonia's built-in control styles on the same light or dark base as the Lk
        // resources.
        app.RequestedThemeVariant = effective == HubTheme.Light ? ThemeVariant.Light : ThemeVariant.Dark;
    }

    /// <summary>Refreshes only the locale-dependent fonts, leaving the colours and accent alone.</summary>
    public static void ApplyLocaleFonts(string locale)
    {
        if (Theme is null || Application.Current is not { } app)
            return;

        Theme.ApplyLocaleFonts(app.Resources, locale);
    }

    /// <summary>
    /// Without platform settings, or with any OS value other than light, the result is dark.
    /// </summary>
    static string SystemVariant(Application app) =>
        app.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Light
            ? HubTheme.Light
            : HubTheme.Dark;
}
