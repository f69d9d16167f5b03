using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Evnomex.Avalonia.Controls;

/// <summary>
/// The bug report's screenshot, shown scaled to fit, with the tool and annotation text the report
/// form edits. Drawing annotations on it is [N]'s.
/// </summary>
public sealed class BugImageEditor : Control, IDisposable
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private readonly Bitmap image;

    /// <summary>Throws ArgumentException for no data and InvalidDataException for data that is not a PNG image.</summary>
    public BugImageEditor(byte[] png)
    {
        if (png.Length == 0) throw new ArgumentException("The screenshot is empty or too large.", nameof(png));
        if (!png.AsSpan().StartsWith(PngSignature)) throw new InvalidDataException("The screenshot is not a PNG image.");
        try { image = new Bitmap(new MemoryStream(png)); }
        catch (Exception e) when (e is not OutOfMemoryException) { throw new InvalidDataException("The screenshot cannot be read.", e); }
    }

    public BugTool Tool { get; set; } = BugTool.Pen;

    /// <summary>Text of the selected text annotation.</summary>
    public string AnnotationText { get; set; } = "";

    // [N] replaces this: removing the last annotation needs the annotation drawing.
    public void Undo() => throw new NotImplementedException("[N] draws the annotations this undoes.");

    // [N] replaces this: clearing the annotations needs the annotation drawing.
    public void Clear() => throw new NotImplementedException("[N] draws the annotations this clears.");

    /// <summary>The screenshot as PNG bytes for the report (with its annotations once [N] draws them).</summary>
    public byte[] ExportPng()
    {
        using var output = new MemoryStream();
        image.Save(output, new PngBitmapEncoderOptions());
        return output.ToArray();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var size = image.Size;
        var scale = Math.Min(1, Math.Min(availableSize.Width / size.Width, availableSize.Height / size.Height));
        return new Size(size.Width * scale, size.Height * scale);
    }

    public override void Render(DrawingContext context) => context.DrawImage(image, new Rect(Bounds.Size));

    public void Dispose() => image.Dispose();
}
