namespace Evnomex.Avalonia.Views;

using global::Avalonia.Controls;
using global::Avalonia.Controls.Documents;
using global::Avalonia.Controls.Presenters;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Controls.Shapes;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Layout;
using global::Avalonia.Media;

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
        statusDot.Bind(Shape.FillProperty, statusDot.GetResourceObservable(FaintBrushKey));
        // Each class follows its own flag, so more than one can be set at once.
        statusDot.BindClass("up", new Binding("IsUp"), null);
        statusDot.BindClass("busy", new Binding("IsBusy"), null);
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

        // The separator always shows, even when Region or Status is empty.
        subtitle.Inlines.Add(new Run { Text = " · " });

        var secondDetail = new Run();
        secondDetail.Bind(Run.TextProperty, new Binding("Status"));
        subtitle.Inlines.Add(secondDetail);

        return row;
    }
}
