using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Evnomex.Avalonia.Localization;

namespace Evnomex.Avalonia.Views;

public partial class ToolsView : UserControl
{
    public ToolsView() => InitializeComponent();

    /// <summary>Items panel for the tool lists: a vertical stack with a small gap.</summary>
    internal static readonly FuncTemplate<Panel?> ListPanel = new(() => {
        var panel = new StackPanel();
        // Template priority lets a style or local value override this spacing without fighting the
        // template.
        panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
        return panel;
    });

    /// <summary>Bullet line: a small dot followed by the wrapped item text.</summary>
    internal static readonly FuncDataTemplate<object> BulletTemplate = new((_, _) => {
        var dot = new Ellipse { Width = 4, Height = 4 };
        // Bound through the resource observable so the dot recolours when the theme resource
        // changes.
        dot.Bind(Shape.FillProperty, dot.GetResourceObservable("Lk.TextFaintBrush"));
        dot.VerticalAlignment = VerticalAlignment.Top;
        dot.HorizontalAlignment = HorizontalAlignment.Left;
        // Top offset of 8 roughly centres the 4px dot on the first 20px text line, not on wrapped
        // lines.
        dot.Margin = new Thickness(1, 8, 0, 0);

        var text = new TextBlock();
        Grid.SetColumn(text, 1);
        // Empty path binds to the item itself, so bullet items are plain strings or anything whose
        // ToString is the text.
        text.Bind(TextBlock.TextProperty, new Binding());
        text.FontSize = 13;
        text.LineHeight = 20;
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("Lk.TextMutedBrush"));
        text.TextWrapping = TextWrapping.Wrap;

        // Fixed 14px first column keeps wrapped lines aligned under each other, clear of the dot.
        return new Grid { ColumnDefinitions = new ColumnDefinitions("14,*"), Children = { dot, text } };
    });

    /// <summary>Tool row: name, latest/installed tags and a caption, separated by a bottom rule.</summary>
    internal static readonly FuncDataTemplate<object> ToolRowTemplate = new((_, _) => {
        var row = new Border();
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("Lk.StrokeBrush"));
        // Bottom border only, so consecutive rows read as separated by a single rule.
        row.BorderThickness = new Thickness(0, 0, 0, 1);
        row.Padding = new Thickness(0, 9, 0, 9);

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.FontSize = 13;
        name.FontWeight = FontWeight.SemiBold;
        name.VerticalAlignment = VerticalAlignment.Center;

        var tags = new StackPanel {
            Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(tags, 1);
        tags.Children.Add(Tag("IsLatest", "tools.latestTag"));
        tags.Children.Add(Tag("IsInstalled", "tools.status.installed"));

        var caption = new TextBlock();
        Grid.SetColumn(caption, 2);
        caption.Bind(TextBlock.TextProperty, new Binding("Version"));
        caption.Classes.Add("caption");
        caption.VerticalAlignment = VerticalAlignment.Center;

        // Star middle column pushes the version caption to the right edge whatever the name
        // length.
        row.Child = new Grid {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Children = { name, tags, caption }
        };
        return row;
    });

    private static Border Tag(string visibleWhen, string key)
    {
        var tag = new Border();
        tag.Classes.Add("tag");
        // Visibility follows a bool property on the row item; a missing property leaves the tag in
        // its default state.
        tag.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        var label = new TextBlock();
        // Passing a null provider gives the converter no target element, so the label resolves
        // against the singleton localizer.
        label.Bind(TextBlock.TextProperty, (Binding)new TrExtension(key) { Upper = true }.ProvideValue(null!));
        tag.Child = label;
        return tag;
    }
}
