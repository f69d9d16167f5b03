/*
 * Builds the settings view's library list in code. The constructor loads the markup, then gives
 * the Libraries list a template that calls BuildLibraryRow for each item. Each row shows a folder
 * icon, the folder's path and summary, a badge that shows only on the default library, and four
 * command buttons, all bound by name to the row's data context. Labels and tooltips go through
 * SetLocalized, which turns a key into either a binding or a fixed value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Evnomex.Avalonia.Controls;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.ViewModels;

namespace Evnomex.Avalonia.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Loads the layout from the markup when the view is created; each library folder gets a row
    /// from BuildLibraryRow.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
        // The template ignores both of its arguments, the item and the name scope, so a row gets
        // its content only through bindings on the data context that the list passes down.
        Libraries.ItemTemplate = new FuncDataTemplate<LibraryFolderViewModel>((_, _) => BuildLibraryRow());
    }

    // One library row in the manager.

    /// <summary>
    /// Builds one library row each time it is called; every control is created fresh, so
    /// instances are never shared between rows. Bindings resolve against the row's data
    /// context, a LibraryFolderViewModel: Path, Summary, IsDefault and the four commands.
    /// </summary>
    private static Control BuildLibraryRow()
    {
        var row = new Border();
        row.Classes.Add("row");

        // The icon and the actions take their natural width, and the info column takes the rest,
        // so a long path is the part that gets trimmed.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        row.Child = grid;

        var icon = new Icon { Size = 22d, VerticalAlignment = VerticalAlignment.Center };
        // The icon data is looked up once, when the row is built; if Application.Current is null,
        // null is set.
        icon.SetValue(Icon.DataProperty, Application.Current?.FindResource("Icon.Folder"));
        // GetResourceObservable pushes a new value whenever the resource changes, so the brush
        // follows theme switches, unlike the one-time lookup above.
        icon.Bind(Icon.ForegroundProperty, icon.GetResourceObservable("Lk.TextMutedBrush"));
        grid.Children.Add(icon);

        var info = new StackPanel { Margin = new Thickness(16d, 0d, 16d, 0d), Spacing = 2d };
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        // The text always runs left to right, even in a right-to-left layout, so the path segments
        // stay in order; long paths are trimmed by whole segments.
        var title = new TextBlock
        {
            FlowDirection = FlowDirection.LeftToRight,
            FontSize = 14d,
            TextTrimming = TextTrimming.PathSegmentEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Path"));
        title.Classes.Add("title");
        // The full path is also the tooltip, so a trimmed title can still be read in full.
        title.Bind(ToolTip.TipProperty, new Binding("Path"));
        info.Children.Add(title);

        var details = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8d };
        info.Children.Add(details);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(6d),
            Padding = new Thickness(7d, 1d, 7d, 1d),
            VerticalAlignment = VerticalAlignment.Center,
        };
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("Lk.AccentBrush"));
        badge.Bind(Visual.IsVisibleProperty, new Binding("IsDefault"));
        details.Children.Add(badge);

        var badgeText = new TextBlock { FontSize = 11d, FontWeight = FontWeight.SemiBold };
        SetLocalized(badgeText, TextBlock.TextProperty, "library.default");
        badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("Lk.AccentTextBrush"));
        badge.Child = badgeText;

        var caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        caption.Bind(TextBlock.TextProperty, new Binding("Summary"));
        caption.Classes.Add("caption");
        details.Children.Add(caption);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var open = new Button();
        open.Classes.Add("ghost");
        SetLocalized(open, ContentControl.ContentProperty, "action.open");
        open.Bind(Button.CommandProperty, new Binding("Open"));
        actions.Children.Add(open);

        var move = new Button();
        move.Classes.Add("ghost");
        SetLocalized(move, ContentControl.ContentProperty, "action.move");
        move.Bind(Button.CommandProperty, new Binding("Move"));
        SetLocalized(move, ToolTip.TipProperty, "library.moveHint");
        actions.Children.Add(move);

        var makeDefault = new Button();
        makeDefault.Classes.Add("secondary");
        SetLocalized(makeDefault, ContentControl.ContentProperty, "action.makeDefault");
        makeDefault.Bind(Button.CommandProperty, new Binding("MakeDefault"));
        // The "!" prefix negates the bound value, so this button and the default badge never show
        // in the same row.
        makeDefault.Bind(Visual.IsVisibleProperty, new Binding("!IsDefault"));
        actions.Children.Add(makeDefault);

        var remove = new Button();
        remove.Classes.Add("ghost");
        SetLocalized(remove, ContentControl.ContentProperty, "action.remove");
        remove.Bind(Button.CommandProperty, new Binding("Remove"));
        actions.Children.Add(remove);

        return row;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue gets a null service provider. If the result is a BindingBase, it is bound
        // as a live binding; any other value is set once.
        var value = new TrExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
