using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Evnomex.Avalonia.Controls;

/// <summary>
/// The bug report's screenshot, shown scaled to fit, with the annotations drawn on it by pointer:
/// pen strokes, arrows, text labels and a crop, each one edit that Undo takes back. Edits are kept
/// in the picture's own coordinates, so the export has them at full size.
/// </summary>
public sealed class BugImageEditor : Control, IDisposable
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private static readonly IBrush Ink = new SolidColorBrush(Color.FromRgb(0xFF, 0x3B, 0x30));
    private readonly Bitmap image;
    private readonly List<Edit> edits = [];
    private Edit? drawing;
    private Label? selected;
    private string annotationText = "";

    private abstract class Edit;
    private sealed class Stroke : Edit { public readonly List<Point> Points = []; }
    private sealed class Arrow(Point from) : Edit { public Point From = from, To = from; }
    private sealed class Label(Point at, string text) : Edit { public Point At = at; public string Text = text; }
    private sealed class Crop(Point from) : Edit { public Point From = from, To = from; public Rect Region => new Rect(From, To).Normalize(); }

    /// <summary>Throws ArgumentException for no data and InvalidDataException for data that is not a PNG image.</summary>
    public BugImageEditor(byte[] png)
    {
        if (png.Length == 0) throw new ArgumentException("The screenshot is empty or too large.", nameof(png));
        if (!png.AsSpan().StartsWith(PngSignature)) throw new InvalidDataException("The screenshot is not a PNG image.");
        try { image = new Bitmap(new MemoryStream(png)); }
        catch (Exception e) when (e is not OutOfMemoryException) { throw new InvalidDataException("The screenshot cannot be read.", e); }
    }

    public BugTool Tool { get; set; } = BugTool.Pen;

    /// <summary>Text of the selected text annotation: the one placed last with the text tool.</summary>
    public string AnnotationText
    {
        get => annotationText;
        set
        {
            annotationText = value;
            if (selected is null) return;
            selected.Text = value;
            InvalidateVisual();
        }
    }

    /// <summary>The part of the picture shown and exported: the last crop, else all of it.</summary>
    private Rect Region => edits.OfType<Crop>().LastOrDefault()?.Region ?? new Rect(image.Size);
    private double Thickness => Math.Max(3, Math.Max(Region.Width, Region.Height) / 250);

    public void Undo()
    {
        if (edits.Count == 0) return;
        if (edits[^1] == selected) selected = null;
        edits.RemoveAt(edits.Count - 1);
        Changed();
    }

    public void Clear()
    {
        edits.Clear();
        selected = null;
        Changed();
    }

    private void Changed()
    {
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>The shown part of the screenshot with its annotations, as PNG bytes at the picture's resolution.</summary>
    public byte[] ExportPng()
    {
        var region = Region;
        var pixels = image.PixelSize.Width / image.Size.Width;
        using var bitmap = new RenderTargetBitmap(new PixelSize(Math.Max(1, (int)Math.Round(region.Width * pixels)),
            Math.Max(1, (int)Math.Round(region.Height * pixels))));
        using (var context = bitmap.CreateDrawingContext())
        using (context.PushTransform(Matrix.CreateScale(pixels, pixels)))
            Draw(context, region, 1, onScreen: false);
        using var output = new MemoryStream();
        bitmap.Save(output, new PngBitmapEncoderOptions());
        return output.ToArray();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var size = Region.Size;
        var scale = Math.Min(1, Math.Min(availableSize.Width / size.Width, availableSize.Height / size.Height));
        return new Size(size.Width * scale, size.Height * scale);
    }

    public override void Render(DrawingContext context)
    {
        var region = Region;
        Draw(context, region, region.Width > 0 ? Bounds.Width / region.Width : 1, onScreen: true);
    }

    /// <summary>Draws the region scaled by scale at the origin, then the edits (and on screen the one being drawn).</summary>
    private void Draw(DrawingContext context, Rect region, double scale, bool onScreen)
    {
        context.DrawImage(image, region, new Rect(0, 0, region.Width * scale, region.Height * scale));
        using var _ = context.PushTransform(Matrix.CreateTranslation(-region.X, -region.Y) * Matrix.CreateScale(scale, scale));
        var pen = new Pen(Ink, Thickness, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        foreach (var edit in onScreen && drawing is not null ? edits.Append(drawing) : edits)
            switch (edit)
            {
                case Stroke stroke:
                    for (var i = 1; i < stroke.Points.Count; i++) context.DrawLine(pen, stroke.Points[i - 1], stroke.Points[i]);
                    break;
                case Arrow arrow:
                    context.DrawLine(pen, arrow.From, arrow.To);
                    var back = arrow.From - arrow.To;
                    var length = Math.Sqrt(back.X * back.X + back.Y * back.Y);
                    if (length < 1) break;
                    var head = back * (Thickness * 5 / length);
                    foreach (var turn in new[] { 0.45, -0.45 })
                        context.DrawLine(pen, arrow.To, arrow.To + new Point(head.X * Math.Cos(turn) - head.Y * Math.Sin(turn), head.X * Math.Sin(turn) + head.Y * Math.Cos(turn)));
                    break;
                case Label label:
                    var text = new FormattedText(label.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Typeface.Default,
                        Thickness * 7, Ink);
                    if (label.Text.Length > 0)
                    {
                        context.DrawRectangle(new SolidColorBrush(Colors.White, 0.85), null,
                            new Rect(label.At, new Size(text.Width, text.Height)).Inflate(Thickness));
                        context.DrawText(text, label.At);
                    }
                    if (onScreen && label == selected)
                        context.DrawRectangle(null, new Pen(Ink, 1 / scale, DashStyle.Dash),
                            new Rect(label.At, new Size(Math.Max(text.Width, Thickness * 4), text.Height)).Inflate(Thickness * 1.5));
                    break;
                case Crop crop when onScreen && crop == drawing:
                    context.DrawRectangle(null, new Pen(Brushes.White, 1 / scale, DashStyle.Dash), crop.Region);
                    break;
            }
    }

    private Point ImagePoint(PointerEventArgs e)
    {
        var region = Region;
        var scale = Bounds.Width > 0 ? region.Width / Bounds.Width : 1;
        var p = e.GetPosition(this);
        return new Point(Math.Clamp(region.X + p.X * scale, region.X, region.Right), Math.Clamp(region.Y + p.Y * scale, region.Y, region.Bottom));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var at = ImagePoint(e);
        switch (Tool)
        {
            case BugTool.Text:
                // A label takes the annotation text and stays selected, so later typing changes it.
                edits.Add(selected = new Label(at, AnnotationText));
                InvalidateVisual();
                return;
            case BugTool.Pen:
                var stroke = new Stroke();
                stroke.Points.Add(at);
                drawing = stroke;
                break;
            case BugTool.Arrow: drawing = new Arrow(at); break;
            case BugTool.Crop: drawing = new Crop(at); break;
        }
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (drawing is null) return;
        var at = ImagePoint(e);
        switch (drawing)
        {
            case Stroke stroke: stroke.Points.Add(at); break;
            case Arrow arrow: arrow.To = at; break;
            case Crop crop: crop.To = at; break;
        }
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (drawing is null) return;
        OnPointerMoved(e);
        // A click without a drag leaves no arrow and no crop smaller than a few pixels.
        if (drawing is Stroke || drawing is Arrow arrow && arrow.From != arrow.To
            || drawing is Crop crop && crop.Region.Width >= 4 && crop.Region.Height >= 4)
            edits.Add(drawing);
        drawing = null;
        e.Pointer.Capture(null);
        Changed();
    }

    public void Dispose() => image.Dispose();
}
