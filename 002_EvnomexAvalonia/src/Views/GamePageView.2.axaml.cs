using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Evnomex.Avalonia.Theming;
using Evnomex.Avalonia.ViewModels;

namespace Evnomex.Avalonia.Views;

public partial class GamePageView : UserControl
{
    /// <summary>Builds one news card: hero image with loading shimmer and category chip, then title and summary.</summary>
    internal static Button BuildNewsCard()
    {
        var button = new Button();
        button.Classes.Add("news");
        // The card binds against its DataContext, so each item is expected to expose OpenCommand,
        // Image, IsImageLoaded, Category, Title and Summary.
        button.Bind(Button.CommandProperty, new Binding("OpenCommand"));

        var card = new Border();
        card.Classes.Add("card");
        card.Classes.Add("newsCard");
        // Bound as a resource observable so the corner radius follows theme changes instead of
        // being read once.
        card.Bind(Border.CornerRadiusProperty, card.GetResourceObservable("Lk.RadiusLarge"));
        button.Content = card;

        var stack = new StackPanel();
        card.Child = stack;

        var hero = new Panel
        {
            Height = 176,
            ClipToBounds = true,
        };
        stack.Children.Add(hero);

        var shimmer = new Border();
        shimmer.Bind(Border.BackgroundProperty, shimmer.GetResourceObservable("Lk.SurfaceRaisedBrush"));
        shimmer.Classes.Add("shimmer");
        // Visible only until the image loads; the binding negates IsImageLoaded, so this
        // placeholder and the picture are never shown loaded and unloaded together.
        shimmer.Bind(Visual.IsVisibleProperty, new Binding("!IsImageLoaded"));
        hero.Children.Add(shimmer);

        var image = new Image();
        image.Bind(Image.SourceProperty, new Binding("Image"));
        image.Stretch = Stretch.UniformToFill;
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        // Added after the shimmer so the picture paints over it once loaded; UniformToFill can
        // overflow the fixed 176-high panel, which ClipToBounds trims.
        hero.Children.Add(image);

        var chip = new Border();
        chip.Classes.Add("chip");
        chip.Margin = new Thickness(14);
        chip.VerticalAlignment = VerticalAlignment.Top;
        var chipText = new TextBlock();
        chipText.Bind(TextBlock.TextProperty, new Binding("Category"));
        chipText.Foreground = new ImmutableSolidColorBrush(Colors.White);
        chip.Child = chipText;
        // Added last so the chip stays above the picture; its white text does not follow the
        // theme, so it relies on the chip's own background.
        hero.Children.Add(chip);

        var text = new StackPanel
        {
            Margin = new Thickness(20, 18, 20, 22),
            Spacing = 8,
        };
        stack.Children.Add(text);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Classes.Add("title");
        title.TextWrapping = TextWrapping.Wrap;
        title.MaxLines = 2;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(title);

        var body = new TextBlock();
        body.Bind(TextBlock.TextProperty, new Binding("Summary"));
        body.Classes.Add("body");
        body.FontSize = 13;
        body.LineHeight = 20;
        body.MaxLines = 3;
        body.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(body);

        return button;
    }
}

/// <summary>Apply the selected game's accent / accent-text to a control's own resources, so accent
/// references inside it render in that game's identity colour.</summary>
public static class AccentScope
{
    public static void Apply(Control control, GameViewModel? game)
    {
        var accent = game?.Accent;
        // With no game or an empty accent, the control keeps the accent it already inherits.
        if (string.IsNullOrEmpty(accent)) return;
        HubTheme.ApplyAccent(control.Resources, game!.Accent!, game.AccentText);
    }
}
