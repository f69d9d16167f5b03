/*
 * Turns a game's cached artwork, or drawn brand artwork for the launcher itself, into PNG byte
 * arrays sized for Steam's library slots. ForGameAsync fetches each image through the hub cache
 * and resizes it with Fill, which draws an Image control through Render. ForHub builds Avalonia
 * controls (Ground, Card, Lockup) and passes each to Render. Render lays a control out off-screen
 * in a clipped host and encodes it with Png. The brand controls read logo and font resources from
 * the running Application, so the theme must already be applied.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Evnomex.Avalonia.Controls;
using Evnomex.Hub;
using Evnomex.Model;

namespace Evnomex.Avalonia.Steam;

/// <summary>
/// Prepares a game's pictures for the Steam library: takes the cached images and redraws
/// them at the sizes of Steam's capsules as PNG.
/// </summary>
public static class SteamArtwork
{
    /// <summary>
    /// Pixel sizes of the target slots; Fill and Render draw at exactly these sizes, so the PNGs
    /// come out at these dimensions.
    /// </summary>
    public static readonly PixelSize PortraitSize = new(600, 900);
    public static readonly PixelSize WideSize = new(920, 430);
    public static readonly PixelSize HeroSize = new(1920, 620);
    public static readonly PixelSize LogoSize = new(1280, 360);
    public static readonly PixelSize IconSize = new(256, 256);
    /// <summary>
    /// Passed to the hub cache as the maximum age of a cached image.
    /// </summary>
    static readonly TimeSpan ArtMaxAge = TimeSpan.FromDays(1);

    /// <summary>
    /// Pictures come from the cache when no older than a day; a picture that cannot be had leaves its slot in the set empty.
    /// </summary>
    public static async Task<SteamArtSet> ForGameAsync(HubServices hub, CatalogGame game,
        CancellationToken cancel = default)
    {
        // Any failure listed below is logged and gives null, so one missing image leaves only its
        // slot empty; the caller's own cancel ends the whole set.
        async Task<Bitmap?> Fetch(string? url)
        {
            if (url is null) return null;
            try
            {
                // The cached bytes are wrapped in a stream and decoded into a Bitmap; undecodable
                // data lands in the catch below.
                return new(new MemoryStream(await hub.CachedImageAsync(url, ArtMaxAge, cancel)));
            }
            catch (Exception e) when (e is HttpRequestException or InvalidDataException or IOException
                or TaskCanceledException or ArgumentException or NullReferenceException && !cancel.IsCancellationRequested)
            {
                hub.Log.Warn($"steam art {game.Id}: {e.Message}");
                return null;
            }
        }

        // The five fetches run one after another; each bitmap is disposed when the method returns,
        // after the PNG bytes below have been produced.
        using var cover = await Fetch(game.Art.Cover);
        using var capsule = await Fetch(game.Art.Capsule);
        using var hero = await Fetch(game.Art.Hero);
        using var logo = await Fetch(game.Art.Logo);
        using var icon = await Fetch(game.Art.Icon);

        // The wide slot uses the capsule, or the hero when there is no capsule; the logo is
        // re-encoded at its own size, while every other slot is resized.
        return new(
            cover is null ? null : Fill(cover, PortraitSize),
            (capsule ?? hero) is { } wide ? Fill(wide, WideSize) : null,
            hero is null ? null : Fill(hero, HeroSize),
            logo is null ? null : Png(logo),
            icon is null ? null : Fill(icon, IconSize));
    }

    /// <summary>
    /// The launcher's own entry: its mark and wordmark on the brand ground. The hero is the ground
    /// alone, the logo the lockup without ground, and the icon the mark.
    /// </summary>
    public static SteamArtSet ForHub(string wordmark, string accent, string tagline) => new(
        Render(Card(PortraitSize, 220, 64, Orientation.Vertical, wordmark, accent, tagline), PortraitSize),
        Render(Card(WideSize, 150, 72, Orientation.Horizontal, wordmark, accent, tagline), WideSize),
        Render(Ground(HeroSize), HeroSize),
        Render(Lockup(240, 140, wordmark, accent, null, Orientation.Horizontal), LogoSize),
        Render(new BrandMark { Size = 200, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, IconSize));

    /// <summary>
    /// A dark base Border holding an inner Border with a radial glow centred slightly above the
    /// middle (y 0.42), fading to transparent at 75% of the size.
    /// </summary>
    static Control Ground(PixelSize size) => new Border
    {
        Width = size.Width,
        Height = size.Height,
        Background = new SolidColorBrush(Color.Parse("#08090f")),
        Child = new Border
        {
            Background = new RadialGradientBrush
            {
                Center = new RelativePoint(0.5, 0.42, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.5, 0.42, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.75, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.75, RelativeUnit.Relative),
                GradientStops =
                {
                    new(Color.Parse("#40ff7a1a"), 0),
                    new(Colors.Transparent, 1),
                },
            },
        },
    };

    /// <summary>
    /// Depends on Ground's shape of outer Border around inner Border: the lockup goes into the
    /// inner one and the outer one is returned, so changing Ground's nesting breaks these casts.
    /// </summary>
    static Control Card(PixelSize size, double mark, double font, Orientation orientation,
        string wordmark, string accent, string? tagline)
    {
        var ground = (Border)((Border)Ground(size)).Child!;
        ground.Child = Lockup(mark, font, wordmark, accent, tagline, orientation);
        return (Border)ground.Parent!;
    }

    /// <summary>
    /// The mark and wordmark with an optional tagline; in the vertical layout the text is
    /// centred under the mark.
    /// </summary>
    static Control Lockup(double mark, double font, string wordmark, string accent,
        string? tagline, Orientation orientation)
    {
        // Letter spacing tightens with size: at font 64 it is -1.28. The display font comes from
        // the application's Lk.Display resource when present, otherwise the default family.
        var name = new TextBlock
        {
            FontSize = font,
            FontWeight = FontWeight.ExtraBold,
            LetterSpacing = -font * 0.02,
            Foreground = new SolidColorBrush(Color.Parse("#f7f8fb")),
            FontFamily = Application.Current?.TryGetResource("Lk.Display", null, out var value) == true
                && value is FontFamily family ? family : FontFamily.Default,
            Inlines = new InlineCollection
            {
                new Run(wordmark),
                new Run(accent) { Foreground = new SolidColorBrush(Color.Parse("#ff7a1a")) },
            },
        };
        // The gap between wordmark and tagline is 10% of the font size, 6.4 at font 64.
        var block = new StackPanel { Spacing = font * 0.1, VerticalAlignment = VerticalAlignment.Center, Children = { name } };
        if (orientation == Orientation.Vertical)
            block.HorizontalAlignment = HorizontalAlignment.Center;
        // At font 64 the tagline is 19.2 high with 3.84 letter spacing; ForHub's logo passes null,
        // so it has no tagline.
        if (tagline is not null)
            block.Children.Add(new TextBlock
            {
                Text = tagline.ToUpperInvariant(),
                FontSize = font * 0.3,
                FontWeight = FontWeight.SemiBold,
                LetterSpacing = font * 0.06,
                Foreground = new SolidColorBrush(Color.Parse("#9ba5b9")),
                HorizontalAlignment = orientation == Orientation.Horizontal
                    ? HorizontalAlignment.Left : HorizontalAlignment.Center,
                FontFamily = name.FontFamily,
            });
        // The gap between mark and text is 22% of the mark size: a 220 mark gives 48.4.
        return new StackPanel
        {
            Orientation = orientation,
            Spacing = mark * 0.22,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new BrandMark
                {
                    Size = mark,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                block,
            },
        };
    }

    /// <summary>
    /// The logo resources that Render copies onto its off-screen host; keys the application lacks
    /// are skipped.
    /// </summary>
    static readonly string[] BrandResources =
        ["Lk.LogoMark", "Lk.LogoGlyph", "Lk.LogoFrom", "Lk.LogoTo", "Lk.LogoInkBrush"];

    /// <summary>
    /// UniformToFill scales to cover the whole slot and the host clips the overflow: a 1200x1600
    /// cover into 600x900 scales by 0.5625 to 675x900, and 75 pixels of width are cut.
    /// </summary>
    static byte[] Fill(Bitmap source, PixelSize size) => Render(new Image
    {
        Source = source,
        Stretch = Stretch.UniformToFill,
        Width = size.Width,
        Height = size.Height,
    }, size);

    /// <summary>
    /// Encodes at the bitmap's own pixel size; the bytes are copied out before the stream is
    /// disposed.
    /// </summary>
    static byte[] Png(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, PngBitmapEncoderOptions.Default);
        return stream.ToArray();
    }

    /// <summary>
    /// The host fixes the size, clips overflow and holds the brand resources, since the control is
    /// drawn outside any window.
    /// </summary>
    static byte[] Render(Control control, PixelSize size)
    {
        var host = new Border { Width = size.Width, Height = size.Height, ClipToBounds = true, Child = control };
        foreach (var key in BrandResources)
            if (Application.Current?.TryGetResource(key, null, out var value) == true)
                host.Resources[key] = value;
        // Layout has to run by hand before rendering, because no window measures or arranges this
        // host.
        host.Measure(new Size(size.Width, size.Height));
        host.Arrange(new Rect(0, 0, size.Width, size.Height));
        var buffer = new RenderTargetBitmap(size);
        try
        {
            buffer.Render(host);
            return Png(buffer);
        }
        finally
        {
            // The PNG bytes are already copied into an array, so releasing the render buffer here
            // leaves the result intact.
            buffer.Dispose();
        }
    }
}
