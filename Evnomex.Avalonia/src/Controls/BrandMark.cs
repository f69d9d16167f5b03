using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Evnomex.Avalonia.Controls;

/// <summary>
/// The hub's logo from the theme: Lk.LogoMark filled with the Lk.LogoFrom to Lk.LogoTo gradient and
/// Lk.LogoGlyph in Lk.LogoInkBrush over it; without a mark, a rounded square stands in for it.
/// </summary>
public class BrandMark : Control
{
    public static readonly StyledProperty<double> SizeProperty = AvaloniaProperty.Register<BrandMark, double>(nameof(Size), 48);
    private static readonly StyledProperty<object?> MarkProperty = AvaloniaProperty.Register<BrandMark, object?>("Mark");
    private static readonly StyledProperty<object?> GlyphProperty = AvaloniaProperty.Register<BrandMark, object?>("Glyph");
    private static readonly StyledProperty<object?> FromProperty = AvaloniaProperty.Register<BrandMark, object?>("From");
    private static readonly StyledProperty<object?> ToProperty = AvaloniaProperty.Register<BrandMark, object?>("To");
    private static readonly StyledProperty<object?> InkProperty = AvaloniaProperty.Register<BrandMark, object?>("Ink");

    static BrandMark()
    {
        AffectsMeasure<BrandMark>(SizeProperty);
        AffectsRender<BrandMark>(MarkProperty, GlyphProperty, FromProperty, ToProperty, InkProperty);
    }

    public BrandMark()
    {
        // Followed as resources so a theme switch recolours the mark.
        Bind(MarkProperty, this.GetResourceObservable("Lk.LogoMark"));
        Bind(GlyphProperty, this.GetResourceObservable("Lk.LogoGlyph"));
        Bind(FromProperty, this.GetResourceObservable("Lk.LogoFrom"));
        Bind(ToProperty, this.GetResourceObservable("Lk.LogoTo"));
        Bind(InkProperty, this.GetResourceObservable("Lk.LogoInkBrush"));
    }

    public double Size { get => GetValue(SizeProperty); set => SetValue(SizeProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    public override void Render(DrawingContext context)
    {
        var size = Size;
        var fill = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(GetValue(FromProperty) as Color? ?? Colors.SlateBlue, 0),
                new GradientStop(GetValue(ToProperty) as Color? ?? Colors.DarkSlateBlue, 1),
            },
        };
        var mark = GetValue(MarkProperty) as Geometry;
        var glyph = GetValue(GlyphProperty) as Geometry;
        // Mark and glyph share the mark's coordinates, scaled to fit Size; a glyph alone is fitted
        // into the middle 60% of the stand-in square.
        var box = mark?.Bounds ?? glyph?.Bounds.Inflate(Math.Max(glyph.Bounds.Width, glyph.Bounds.Height) / 3) ?? new Rect(0, 0, size, size);
        var scale = size / Math.Max(1e-6, Math.Max(box.Width, box.Height));
        var transform = Matrix.CreateTranslation(-box.X, -box.Y) * Matrix.CreateScale(scale, scale);
        if (mark is null) context.DrawRectangle(fill, null, new Rect(0, 0, size, size), size * 0.3, size * 0.3);
        using (context.PushTransform(transform))
        {
            if (mark is not null) context.DrawGeometry(fill, null, mark);
            if (glyph is not null) context.DrawGeometry(GetValue(InkProperty) as IBrush ?? Brushes.White, null, glyph);
        }
    }
}
