using Avalonia.Media.Imaging;
using Evnomex.Net;

namespace Evnomex.Avalonia.Tools;

/// <summary>
/// Loads remote tool icons: the manifest validator checks the descriptor, the cache fetches the bytes pinned by
/// their hash, and a square PNG or WebP no larger than 512 pixels is decoded at display size.
/// </summary>
internal static class ToolIcons
{
    public static async Task<Bitmap?> LoadAsync(HttpCache cache, Model.ToolIcon icon, System.Threading.CancellationToken cancel)
    {
        // The descriptor is checked before any network access, so a bad manifest never triggers a
        // fetch.
        Model.Manifests.ValidateToolIcon(icon);
        byte[] bytes = await cache
            .GetAsync(icon.Url, System.TimeSpan.FromDays(1), icon.Sha256, cancel: System.Threading.CancellationToken.None, validate: ValidateRaster)
            .WaitAsync(cancel);
        return await Task.Run(
            () =>
            {
                using var stream = new System.IO.MemoryStream(bytes);
                // Decoding is done off the UI thread and scaled to 112 pixels wide, so even a
                // 512-pixel icon is held only at display size.
                return Bitmap.DecodeToWidth(stream, 112, BitmapInterpolationMode.HighQuality);
            },
            cancel);
    }

    private static void ValidateRaster(byte[] bytes)
    {
        using SkiaSharp.SKData data = SkiaSharp.SKData.CreateCopy(bytes);
        using SkiaSharp.SKCodec? codec = SkiaSharp.SKCodec.Create(data);
        // Width must be 1 to 512 and height equal to it, so 512×512 passes while 513×513 or
        // 256×255 throws.
        bool ok = codec is not null
            && (codec.EncodedFormat == SkiaSharp.SKEncodedImageFormat.Png || codec.EncodedFormat == SkiaSharp.SKEncodedImageFormat.Webp)
            && codec.Info.Width >= 1 && codec.Info.Width <= 512
            && codec.Info.Height == codec.Info.Width;
        if (!ok)
        {
            throw new System.IO.InvalidDataException("tool icon must be a square PNG/WebP no larger than 512 pixels");
        }
    }
}
