using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Evnomex.Avalonia.Controls;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.Models;
using Evnomex.Avalonia.ViewModels;

namespace Evnomex.Avalonia.Views;

public partial class ToolsView : UserControl
{
    /// <summary>
    /// Each row is built in code rather than XAML. The true flag lets the list recycle built rows,
    /// so every per-item value must come through a binding and never be set once from the item.
    /// </summary>
    public static FuncDataTemplate<object> ToolRowTemplate { get; } =
        new((_, _) => BuildToolRow(), true);

    public ToolsView() => AvaloniaXamlLoader.Load(this);

    private static Control BuildToolRow()
    {
        var row = new Grid();
        // The whole row is announced by the item's AccessibleName.
        BindTo(row, AutomationProperties.NameProperty, "AccessibleName");
        row.ColumnDefinitions.Add(new ColumnDefinition(54, GridUnitType.Pixel));
        row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(124, GridUnitType.Pixel));
        row.ColumnDefinitions.Add(new ColumnDefinition(172, GridUnitType.Pixel));
        // Rows share this column's width through the ToolAction group, so action buttons line up
        // across rows. This only works when an ancestor sets Grid.IsSharedSizeScope. The column is
        // at least 104 wide.
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto,
            MinWidth = 104,
            SharedSizeGroup = "ToolAction"
        });

        row.Children.Add(BuildIcon());
        row.Children.Add(BuildTitle());
        row.Children.Add(BuildVersion());
        row.Children.Add(BuildStatus());
        row.Children.Add(BuildAction());

        return row;
    }

    private static Control BuildIcon()
    {
        var frame = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Left,
            ClipToBounds = true
        };
        frame.Classes.Add("toolIcon");

        var host = new Panel();
        frame.Child = host;

        var glyph = new Icon();
        host.Children.Add(glyph);
        BindTo(glyph, Icon.DataProperty, "IconData");
        glyph.Size = 20;
        BindResource(glyph, Icon.ForegroundProperty, "Lk.TextBrush");
        glyph.Thickness = 1.6;
        // The leading ! negates the value, so the vector glyph shows only when there is no bitmap.
        // The image is added after the glyph, so it draws on top.
        BindTo(glyph, Visual.IsVisibleProperty, "!HasImage");

        var image = new Image();
        host.Children.Add(image);
        BindTo(image, Image.SourceProperty, "IconImage");
        image.Stretch = Stretch.Uniform;
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);

        return frame;
    }

    private static Control BuildTitle()
    {
        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Margin = new Thickness(0, 0, 16, 0)
        };
        Grid.SetColumn(stack, 1);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        stack.Children.Add(header);

        var name = new TextBlock();
        header.Children.Add(name);
        BindTo(name, TextBlock.TextProperty, "Name");
        name.FontSize = 14;
        name.FontWeight = FontWeight.SemiBold;
        name.TextTrimming = TextTrimming.CharacterEllipsis;

        var tag = new Border();
        header.Children.Add(tag);
        tag.Classes.Add("tag");
        BindTo(tag, Visual.IsVisibleProperty, "IsNightly");

        var tagText = new TextBlock();
        tag.Child = tagText;
        // A localisation lookup can come back as a binding, which follows language changes, or as
        // a plain string. Both cases are handled.
        var nightlyText = new TrExtension("tools.nightlyTag") { Upper = true }.ProvideValue(null!);
        if (nightlyText is BindingBase textBinding)
            tagText.Bind(TextBlock.TextProperty, textBinding);
        else
            tagText.Text = nightlyText as string;

        var description = new TextBlock();
        stack.Children.Add(description);
        BindTo(description, TextBlock.TextProperty, "Description");
        description.FontSize = 12.5;
        BindResource(description, TextBlock.ForegroundProperty, "Lk.TextMutedBrush");
        description.TextTrimming = TextTrimming.CharacterEllipsis;

        return stack;
    }

    private static Control BuildVersion()
    {
        var version = new TextBlock();
        Grid.SetColumn(version, 2);
        BindTo(version, TextBlock.TextProperty, "VersionText");
        version.FontSize = 13;
        BindResource(version, TextBlock.ForegroundProperty, "Lk.TextMutedBrush");
        version.VerticalAlignment = VerticalAlignment.Center;
        version.TextTrimming = TextTrimming.CharacterEllipsis;
        version.Margin = new Thickness(0, 0, 12, 0);
        return version;
    }

    private static Control BuildStatus()
    {
        var status = new Panel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(status, 3);

        var idle = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        status.Children.Add(idle);
        BindTo(idle, Visual.IsVisibleProperty, "IsIdle");

        var dots = new Panel();
        idle.Children.Add(dots);
        // The coloured dots are hidden for tools that are not installed. Those rows show only the
        // status text.
        BindTo(dots, Visual.IsVisibleProperty, "!IsNotInstalled");

        var upToDateDot = new Ellipse();
        dots.Children.Add(upToDateDot);
        upToDateDot.Classes.Add("statusDot");
        BindResource(upToDateDot, Shape.FillProperty, "Lk.SuccessBrush");
        BindTo(upToDateDot, Visual.IsVisibleProperty, "IsUpToDate");

        var updateDot = new Ellipse();
        dots.Children.Add(updateDot);
        updateDot.Classes.Add("statusDot");
        BindResource(updateDot, Shape.FillProperty, "Lk.AccentBrush");
        BindTo(updateDot, Visual.IsVisibleProperty, "HasUpdate");

        // The running indicator sits in the same panel as the other dots. The view model is
        // expected to make only one of IsUpToDate, HasUpdate and IsRunning true, or the dots
        // overlap.
        var running = new Panel();
        dots.Children.Add(running);
        BindTo(running, Visual.IsVisibleProperty, "IsRunning");

        // The 14-pixel translucent halo draws behind the solid dot to mark the running state.
        var halo = new Ellipse { Width = 14, Height = 14 };
        running.Children.Add(halo);
        BindResource(halo, Shape.FillProperty, "Lk.SuccessBrush");
        halo.Opacity = 0.25;

        var runningDot = new Ellipse();
        running.Children.Add(runningDot);
        runningDot.Classes.Add("statusDot");
        BindResource(runningDot, Shape.FillProperty, "Lk.SuccessBrush");
        // This keeps the dot centred over the halo.
        runningDot.HorizontalAlignment = HorizontalAlignment.Center;

        var idleText = new TextBlock();
        idle.Children.Add(idleText);
        idleText.Classes.Add("status");
        // These toggle style classes on the text, so its colour follows the state without swapping
        // elements.
        idleText.BindClass("update", new Binding("HasUpdate"), null);
        idleText.BindClass("running", new Binding("IsRunning"), null);
        idleText.BindClass("none", new Binding("IsNotInstalled"), null);
        BindTo(idleText, TextBlock.TextProperty, "StatusText");

        // The busy view and the idle view share one panel. IsBusy and IsIdle decide which one is
        // visible.
        var busy = new StackPanel { Spacing = 6 };
        status.Children.Add(busy);
        BindTo(busy, Visual.IsVisibleProperty, "IsBusy");

        var busyText = new TextBlock();
        busy.Children.Add(busyText);
        busyText.Classes.Add("status");
        BindTo(busyText, TextBlock.TextProperty, "StatusText");

        var progress = new ProgressBar();
        busy.Children.Add(progress);
        progress.Classes.Add("thin");
        BindTo(progress, ProgressBar.ValueProperty, "Progress");
        // Progress is a fraction from 0 to 1, not a percentage. For example, 0.5 fills half the
        // bar.
        progress.Maximum = 1;
        BindTo(progress, ProgressBar.IsIndeterminateProperty, "IsProgressIndeterminate");

        return status;
    }

    private static Control BuildAction()
    {
        var action = new Button();
        Grid.SetColumn(action, 4);
        action.Classes.Add("secondary");
        action.Classes.Add("toolAction");
        action.BindClass("accent", new Binding("IsActionAccent"), null);
        // While busy, the button takes the ghost style.
        action.BindClass("ghost", new Binding("IsBusy"), null);
        action.HorizontalAlignment = HorizontalAlignment.Right;
        BindTo(action, Button.CommandProperty, "ActionCommand");
        // The button is skipped in keyboard tab order.
        action.IsTabStop = false;
        BindTo(action, ContentControl.ContentProperty, "ActionText");
        // The button's accessible name follows its visible label, so screen readers announce the
        // current action.
        BindTo(action, AutomationProperties.NameProperty, "ActionText");
        return action;
    }

    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new Binding(path));

    /// <summary>
    /// Binding to the resource observable re-applies the brush when the resource changes, for
    /// example on a theme switch. The key resolves only once the control is in a tree that defines
    /// it.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
