using Avalonia.Media.Imaging;
using Evnomex.Avalonia.Infrastructure;
using Evnomex.Avalonia.Localization;
using Evnomex.Model;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>A news card with its text, date, link and an optional image.</summary>
public sealed class NewsCardViewModel : Observable
{
    private readonly NewsItem _item;
    private Bitmap? _image;

    public NewsCardViewModel(NewsItem item, string language)
    {
        _item = item;
        Title = item.Title.Get(language);
        // Body is optional, so null becomes an empty string and the view always binds a string.
        Body = item.Body?.Get(language) ?? "";
        // A missing or unparseable date shows as an empty string instead of failing the card, and
        // a valid one is formatted in the current UI culture.
        Date = DateTime.TryParse(item.Date, out var when)
            ? when.ToString("d MMM yyyy", Localizer.Current.Culture)
            : "";
        IsPatch = item.Kind == "patch";
        // Only ever https. A manifest is a remote document; it does not get to choose where
        // a click leads.
        var url = item.Url;
        Url = url is not null && Manifests.IsHttps(url) ? url : null;
        ImageUrl = item.Image;
    }

    public string Title { get; }
    public string Body { get; }
    public string Date { get; }
    public bool IsPatch { get; }
    public string? Url { get; }
    public string? ImageUrl { get; }

    /// <summary>The news record the card was built from.</summary>
    public NewsItem Item => _item;

    public Bitmap? Image
    {
        get => _image;
        // HasImage is derived from Image, so it is raised only when the stored value actually
        // changed.
        set { if (Set(ref _image, value)) Raise(nameof(HasImage)); }
    }

    public bool HasImage => Image is not null;

    public Command Open => new(() =>
    {
        if (Url is not null)
        {
            // Handed to the system's default browser.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(Url) { UseShellExecute = true })?.Dispose();
        }
    });
}
