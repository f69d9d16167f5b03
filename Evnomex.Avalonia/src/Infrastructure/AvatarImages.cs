using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Evnomex.Hub;

namespace Evnomex.Avalonia.Infrastructure;

/// <summary>
/// Avatar pictures by URL, shared by every surface that shows people. A picture is fetched through the
/// hub's image cache and decoded small off the UI thread; until it lands, and for good after a failure,
/// <see cref="Get"/> returns null and the avatar shows its initial.
/// </summary>
public sealed class AvatarImages(HubServices hub)
{
    private const int DecodeWidth = 96;
    private readonly Dictionary<string, Bitmap?> images = new();

    /// <summary>Bumped on the UI thread whenever a picture lands, so cached renders know to redraw.</summary>
    public int Revision { get; private set; }

    /// <summary>Raised on the UI thread after <see cref="Revision"/> changed.</summary>
    public event Action? Changed;

    /// <summary>The picture for a URL, or null while it loads or when it failed. The first call starts the load.</summary>
    public Bitmap? Get(string url)
    {
        if (images.TryGetValue(url, out var image)) return image;
        // The null entry marks the load as started, and stays when it fails, so a broken URL is not
        // fetched again every time a row is drawn.
        images[url] = null;
        _ = LoadAsync(url);
        return null;
    }

    private async Task LoadAsync(string url)
    {
        try
        {
            var data = await hub.CachedImageAsync(url, TimeSpan.FromDays(1), CancellationToken.None);
            var bitmap = await Task.Run(() =>
            {
                using var stream = new MemoryStream(data);
                return Bitmap.DecodeToWidth(stream, DecodeWidth);
            });
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                images[url] = bitmap;
                Revision++;
                Changed?.Invoke();
            });
        }
        catch (Exception error)
        {
            hub.Log.Warn($"avatar {url}: {error.Message}");
        }
    }
}
