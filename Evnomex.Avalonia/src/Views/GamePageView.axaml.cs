namespace Evnomex.Avalonia.Views;

using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Documents;
using global::Avalonia.Controls.Presenters;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Controls.Shapes;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using global::Avalonia.Media.Immutable;
using global::Avalonia.Media.Imaging;
using Evnomex.Avalonia.Theming;
using Evnomex.Avalonia.ViewModels;

public partial class GamePageView : UserControl
{
    /// <summary>
    /// One resource key serves both the status dot's default fill and the subtitle's colour.
    /// </summary>
    private const string FaintBrushKey = "Lk.TextFaintBrush";

    /// <summary>
    /// Stretching the presenter's content lets each item fill its whole list or grid cell.
    /// </summary>
    private static readonly FuncControlTemplate<ContentControl> StretchedItemTemplate = new((_, _) =>
        new ContentPresenter
        {
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        });

    /// <summary>
    /// The bindings here resolve by name against the item's DataContext, so any item type that
    /// exposes these properties works.
    /// </summary>
    private static readonly FuncDataTemplate<object> ServerItemTemplate = new((_, _) => BuildServerItem());

    private static readonly FuncDataTemplate<object> LabelItemTemplate = new((_, _) =>
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        return label;
    });

    /// <summary>
    /// Rows follow the item count. For example, 7 items give 3 rows, with one item in the last row.
    /// </summary>
    private static readonly FuncTemplate<Panel?> ThreeColumnPanelTemplate = new(() =>
        new UniformGrid
        {
            Columns = 3,
            ColumnSpacing = 20.0,
        });

    public GamePageView()
    {
        InitializeComponent();
        // The pickers and the news list take the templates above.
        BranchPicker.ItemTemplate = BuildPicker.ItemTemplate = HostPicker.ItemTemplate = LabelItemTemplate;
        RealmPicker.ItemTemplate = ServerItemTemplate;
        NewsList.ItemsPanel = ThreeColumnPanelTemplate;
        NewsList.ItemTemplate = new FuncDataTemplate<NewsCardViewModel>((_, _) => BuildNewsCard());
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The page's accent is the game's; another DataContext keeps the inherited one.
        AccentScope.Apply(this, DataContext as GameViewModel);
    }

    private static Control BuildServerItem()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10.0,
        };

        var statusDot = new Ellipse
        {
            Width = 8.0,
            Height = 8.0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(statusDot);
        // The resource observable tracks the brush's lookup, so the fill follows changes to it.
        // Bound at style priority, so the up, busy and down classes below paint over it.
        statusDot.Bind(Shape.FillProperty, statusDot.GetResourceObservable(FaintBrushKey), BindingPriority.Style);
        // Each class follows its own flag, so more than one can be set at once.
        statusDot.BindClass("up", new Binding("IsUp"), null);
        statusDot.BindClass("busy", new Binding("IsBusyState"), null);
        statusDot.BindClass("down", new Binding("IsDown"), null);

        var texts = new StackPanel();
        row.Children.Add(texts);

        var title = new TextBlock();
        texts.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.FontSize = 14.0;
        title.FontWeight = FontWeight.SemiBold;

        var subtitle = new TextBlock();
        texts.Children.Add(subtitle);
        subtitle.FontSize = 11.0;
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable(FaintBrushKey));

        var firstDetail = new Run();
        firstDetail.Bind(Run.TextProperty, new Binding("Region"));
        subtitle.Inlines!.Add(firstDetail);

        // The separator always shows, even when Region or StateText is empty.
        subtitle.Inlines.Add(new Run { Text = " · " });

        var secondDetail = new Run();
        secondDetail.Bind(Run.TextProperty, new Binding("StateText"));
        subtitle.Inlines.Add(secondDetail);

        return row;
    }

    /// <summary>Builds one news card: hero image with loading shimmer and date chip, then title and body.</summary>
    internal static Button BuildNewsCard()
    {
        var button = new Button();
        button.Classes.Add("news");
        // The card binds against its DataContext, a NewsCardViewModel: Open, Image, HasImage, Date,
        // Title and Body.
        button.Bind(Button.CommandProperty, new Binding("Open"));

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
        // Visible only until the image loads; the binding negates HasImage, so this
        // placeholder and the picture are never shown loaded and unloaded together.
        shimmer.Bind(Visual.IsVisibleProperty, new Binding("!HasImage"));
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
        chipText.Bind(TextBlock.TextProperty, new Binding("Date"));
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
        body.Bind(TextBlock.TextProperty, new Binding("Body"));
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
        // With no game or an empty accent, the control drops an earlier game's accent and takes the
        // one it inherits.
        if (string.IsNullOrEmpty(accent)) { control.Resources.Clear(); return; }
        HubTheme.ApplyAccent(control.Resources, game!.Accent!, game.AccentText);
    }
}
