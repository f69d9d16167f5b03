using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Evnomex.Avalonia.Controls;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.ViewModels;

namespace Evnomex.Avalonia.Views;

public partial class ToolsView : UserControl
{
    public ToolsView()
    {
        // The handlers below use the named controls PaneAction, ClosePane and PaneScroll, so they
        // must already exist once InitializeComponent returns.
        InitializeComponent();

        PaneAction.Click += OnPaneActionClick;
        // Clearing SelectedTool is what closes the pane; the close button also binds
        // CloseDetailsCommand, so both run on one click.
        ClosePane.Click += (_, _) => { if (DataContext is ToolsViewModel vm) vm.SelectedTool = null; };

        // Marks every wheel event as handled in the tunnel phase, before the scroll viewer or any
        // child sees it, so the wheel never scrolls this pane or anything inside it. Removing this
        // restores normal wheel scrolling.
        PaneScroll.AddHandler(PointerWheelChangedEvent, (_, e) => e.Handled = true, RoutingStrategies.Tunnel);
    }

    private void OnPaneActionClick(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the view model is set and a tool is selected.
        if (DataContext is not ToolsViewModel vm || vm.SelectedTool is not { } item) return;
        // When PrimaryAction is true the click cancels the running work for this item; otherwise
        // it starts the install, update or open action. The returned task is discarded, so
        // failures are not observed here.
        _ = item.PrimaryAction ? vm.CancelToolCommand.HandleAsync(item) : vm.HandleToolActionAsync(item);
    }

    /// <summary>
    /// Builds the detail pane in code. Its controls bind to the selected tool item, except the
    /// close button, which reaches the view's own DataContext through an ancestor lookup.
    /// </summary>
    private Control BuildDetailPane()
    {
        // A separate name scope is set on the scroll viewer, so PaneScroll, ClosePane, PaneAction,
        // WhatsNewSection and KeepButton resolve within the pane rather than the view's scope.
        var scope = new NameScope();

        var paneScroll = new ScrollViewer
        {
            Name = "PaneScroll",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        NameScope.SetNameScope(paneScroll, scope);
        scope.Register("PaneScroll", paneScroll);

        var content = new StackPanel { Margin = new Thickness(28, 26, 28, 28), Spacing = 20 };
        paneScroll.Content = content;

        // Section order is the top-to-bottom visual order of the pane.
        content.Children.Add(BuildPaneHeader(scope));
        content.Children.Add(BuildPaneActions(scope));

        var description = new TextBlock();
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("body");
        content.Children.Add(description);

        content.Children.Add(BuildPaneFacts());
        content.Children.Add(BuildWhatsNewSection(scope));
        content.Children.Add(BuildHistorySection());
        content.Children.Add(BuildUninstallSection(scope));

        return paneScroll;
    }

    /// <summary>
    /// Three columns: the icon frame, the title and status text taking the remaining width, then
    /// the close button.
    /// </summary>
    private Grid BuildPaneHeader(INameScope scope)
    {
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var glyph = new Icon { Size = 28, Thickness = 1.5 };
        glyph.Bind(Icon.DataProperty, new Binding("IconData"));
        BindResource(glyph, Icon.ForegroundProperty, "Lk.TextBrush");
        // The glyph shows only when there is no logo. The logo image stays in the panel and sits
        // on top of the glyph.
        glyph.Bind(IsVisibleProperty, new Binding("!HasLogo"));

        var logo = new Image { Stretch = Stretch.Uniform };
        logo.Bind(Image.SourceProperty, new Binding("Logo"));
        RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);

        var iconFrame = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(14),
            VerticalAlignment = VerticalAlignment.Top,
            ClipToBounds = true,
            Child = new Panel { Children = { glyph, logo } },
        };
        iconFrame.Classes.Add("toolIcon");
        header.Children.Add(iconFrame);

        var titleBlock = new StackPanel
        {
            Margin = new Thickness(16, 2, 8, 0),
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(titleBlock, 1);

        var name = new TextBlock { TextWrapping = TextWrapping.Wrap };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Classes.Add("h2");
        titleBlock.Children.Add(name);

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each dot is visible only while its flag is true. If more than one flag is true at once,
        // more than one dot shows.
        statusRow.Children.Add(CreateStatusDot("Lk.SuccessBrush", "IsUpToDate"));
        statusRow.Children.Add(CreateStatusDot("Lk.AccentBrush", "HasUpdate"));
        statusRow.Children.Add(CreateStatusDot("Lk.SuccessBrush", "IsRunning"));

        var status = new TextBlock();
        status.Classes.Add("status");
        // The status classes follow the flags so that styles can colour the text. With a null
        // fallback, a failed binding leaves the class off.
        status.BindClass("update", new Binding("HasUpdate"), null);
        status.BindClass("running", new Binding("IsRunning"), null);
        status.BindClass("none", new Binding("IsNotInstalled"), null);
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusRow.Children.Add(status);

        titleBlock.Children.Add(statusRow);
        header.Children.Add(titleBlock);

        var closePane = new Button
        {
            Name = "ClosePane",
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -4, -8, 0),
            Content = CreateIcon("Icon.Close", 16),
        };
        scope.Register("ClosePane", closePane);
        Grid.SetColumn(closePane, 2);
        closePane.Classes.Add("icon");
        closePane.Classes.Add("small");
        // Binds through the ToolsView ancestor because this button's own DataContext is the tool
        // item, not the view model.
        closePane.Bind(Button.CommandProperty, FromAncestor(typeof(ToolsView), "DataContext.CloseDetailsCommand"));
        Translate(closePane, ToolTip.TipProperty, "tools.closeDetails");
        Translate(closePane, AutomationProperties.NameProperty, "tools.closeDetails");
        header.Children.Add(closePane);

        return header;
    }

    private StackPanel BuildPaneActions(INameScope scope)
    {
        var section = new StackPanel { Spacing = 8 };

        var actionContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actionContent.Children.Add(CreateActionIcon("Icon.Download", "ActionIsInstall"));
        actionContent.Children.Add(CreateActionIcon("Icon.Refresh", "ActionIsUpdate"));
        actionContent.Children.Add(CreateActionIcon("Icon.External", "ActionIsOpen"));

        var actionLabel = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        actionLabel.Bind(TextBlock.TextProperty, new Binding("ActionLabel"));
        // Takes the foreground from the enclosing Button, so the label follows the button's style
        // states such as accent, hover and disabled.
        actionLabel.Bind(TextBlock.ForegroundProperty, FromAncestor(typeof(Button), "Foreground"));
        actionContent.Children.Add(actionLabel);

        var paneAction = new Button { Name = "PaneAction", Content = actionContent };
        scope.Register("PaneAction", paneAction);
        paneAction.Classes.Add("secondary");
        paneAction.Classes.Add("paneAction");
        // The accent style applies only when the action is an update.
        paneAction.BindClass("accent", new Binding("ActionIsUpdate"), null);
        paneAction.Bind(Button.CommandProperty, new Binding("PrimaryCommand"));
        paneAction.Bind(IsVisibleProperty, new Binding("ShowAction"));
        paneAction.Bind(AutomationProperties.NameProperty, new Binding("ActionLabel"));
        section.Children.Add(paneAction);

        // Maximum is 1, so Progress is read as a fraction: 0.42 fills 42% of the bar.
        var progress = new ProgressBar { Maximum = 1, Height = 6, VerticalAlignment = VerticalAlignment.Center };
        progress.Bind(RangeBase.ValueProperty, new Binding("Progress"));
        progress.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsProgressIndeterminate"));

        var cancel = new Button
        {
            MinHeight = 32,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(cancel, 1);
        cancel.Classes.Add("ghost");
        // Cancel binds the same PrimaryCommand as the main action button; it appears only while
        // CanCancel is true.
        cancel.Bind(Button.CommandProperty, new Binding("PrimaryCommand"));
        cancel.Bind(IsVisibleProperty, new Binding("CanCancel"));
        Translate(cancel, ContentControl.ContentProperty, "action.cancel");

        var progressBox = new Border
        {
            Padding = new Thickness(14, 12),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                MinHeight = 32,
                Children = { progress, cancel },
            },
        };
        progressBox.Classes.Add("inset");
        progressBox.Bind(IsVisibleProperty, new Binding("IsBusy"));
        section.Children.Add(progressBox);

        var error = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        error.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
        error.Bind(IsVisibleProperty, new Binding("HasError"));
        BindResource(error, TextBlock.ForegroundProperty, "Lk.DangerBrush");
        section.Children.Add(error);

        return section;
    }

    private Border BuildPaneFacts()
    {
        // The installed version row shows only when the tool is installed. The other facts always
        // show, even if their text is empty.
        var installed = CreateFact("tools.fact.installed", "InstalledVersion");
        installed.Bind(IsVisibleProperty, new Binding("IsInstalled"));

        var sourceLabel = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        sourceLabel.Bind(TextBlock.TextProperty, new Binding("SourceLabel"));
        // As with the action label, the link text takes its colour from the containing button.
        sourceLabel.Bind(TextBlock.ForegroundProperty, FromAncestor(typeof(Button), "Foreground"));

        var sourceIcon = CreateIcon("Icon.External", 13);
        sourceIcon.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(sourceIcon, 1);

        var sourceLink = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { sourceLabel, sourceIcon },
            },
        };
        sourceLink.Classes.Add("link");
        sourceLink.Bind(Button.CommandProperty, new Binding("OpenSourceCommand"));
        Translate(sourceLink, ToolTip.TipProperty, "tools.sourceHint");
        sourceLink.Bind(AutomationProperties.NameProperty, new Binding("SourceLabel"));

        var source = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 6),
            Children = { CreateFactLabel("tools.fact.source"), sourceLink },
        };
        // The whole source block, label and link, is hidden when there is no source.
        source.Bind(IsVisibleProperty, new Binding("HasSource"));

        var facts = new StackPanel
        {
            Children =
            {
                CreateFact("tools.fact.version", "LatestVersion"),
                installed,
                CreateFact("tools.fact.released", "ReleasedText"),
                CreateFact("tools.fact.download", "DownloadSizeText"),
                CreateFact("tools.fact.disk", "DiskSizeText"),
                CreateFact("tools.fact.package", "PackageText"),
                CreateFact("tools.fact.platform", "PlatformText"),
                source,
            },
        };

        var box = new Border { Padding = new Thickness(16, 8), Child = facts };
        box.Classes.Add("inset");
        return box;
    }

    private StackPanel BuildWhatsNewSection(INameScope scope)
    {
        var title = new TextBlock { FontSize = 15 };
        title.Bind(TextBlock.TextProperty, new Binding("WhatsNewTitle"));
        title.Classes.Add("title");

        var notes = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(BuildWhatsNewItemsPanel),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildWhatsNewItem()),
        };
        notes.Bind(ItemsControl.ItemsSourceProperty, new Binding("WhatsNew"));

        var section = new StackPanel { Name = "WhatsNewSection", Spacing = 10, Children = { title, notes } };
        scope.Register("WhatsNewSection", section);
        section.Bind(IsVisibleProperty, new Binding("HasWhatsNew"));
        return section;
    }

    private StackPanel BuildHistorySection()
    {
        var heading = new TextBlock();
        Translate(heading, TextBlock.TextProperty, "tools.history", upper: true);
        heading.Classes.Add("overline");

        var releases = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ToolReleaseItem>((_, _) => BuildReleaseItem()),
        };
        releases.Bind(ItemsControl.ItemsSourceProperty, new Binding("History"));

        var section = new StackPanel { Spacing = 8, Children = { heading, releases } };
        section.Bind(IsVisibleProperty, new Binding("HasHistory"));
        return section;
    }

    private StackPanel BuildUninstallSection(INameScope scope)
    {
        var uninstallLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Translate(uninstallLabel, TextBlock.TextProperty, "action.uninstall");
        uninstallLabel.Bind(TextBlock.ForegroundProperty, FromAncestor(typeof(Button), "Foreground"));

        var uninstall = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { CreateIcon("Icon.Trash", 16), uninstallLabel },
            },
        };
        uninstall.Classes.Add("ghost");
        uninstall.Classes.Add("dangerText");
        uninstall.Bind(Button.CommandProperty, new Binding("RequestUninstallCommand"));
        // The uninstall button is hidden during confirmation, and the confirmation box is shown
        // only then, so exactly one of the two appears at a time.
        uninstall.Bind(IsVisibleProperty, new Binding("!IsConfirmingUninstall"));
        uninstall.Bind(IsEnabledProperty, new Binding("CanUninstall"));

        var note = new TextBlock { TextWrapping = TextWrapping.Wrap };
        note.Bind(TextBlock.TextProperty, new Binding("UninstallNote"));
        note.Bind(IsVisibleProperty, new Binding("HasUninstallNote"));
        note.Classes.Add("caption");

        var prompt = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        prompt.Bind(TextBlock.TextProperty, new Binding("UninstallPrompt"));

        var keeps = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Translate(keeps, TextBlock.TextProperty, "tools.uninstallKeeps");
        keeps.Classes.Add("caption");

        var keepButton = new Button { Name = "KeepButton", MinHeight = 34 };
        scope.Register("KeepButton", keepButton);
        keepButton.Classes.Add("ghost");
        keepButton.Bind(Button.CommandProperty, new Binding("CancelUninstallCommand"));
        Translate(keepButton, ContentControl.ContentProperty, "tools.keep");

        var confirm = new Button { MinHeight = 34, Padding = new Thickness(16, 0) };
        confirm.Classes.Add("danger");
        confirm.Bind(Button.CommandProperty, new Binding("ConfirmUninstallCommand"));
        Translate(confirm, ContentControl.ContentProperty, "action.uninstall");

        // The colours are ARGB values: the same hue at 0x14 alpha for the fill and 0x55 for the
        // border.
        var confirmation = new Border
        {
            Padding = new Thickness(16, 14),
            Background = new ImmutableSolidColorBrush(0x14FF5C7Au),
            BorderBrush = new ImmutableSolidColorBrush(0x55FF5C7Au),
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new StackPanel { Spacing = 4, Children = { prompt, keeps } },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { keepButton, confirm },
                    },
                },
            },
        };
        confirmation.Bind(IsVisibleProperty, new Binding("IsConfirmingUninstall"));
        BindResource(confirmation, Border.CornerRadiusProperty, "Lk.Radius");

        var section = new StackPanel { Spacing = 10, Children = { uninstall, note, confirmation } };
        // The whole uninstall area, including any open confirmation, is hidden once the tool is
        // not installed.
        section.Bind(IsVisibleProperty, new Binding("IsInstalled"));
        return section;
    }

    /// <summary>
    /// A small dot filled from a theme brush, visible only while the bound flag is true.
    /// </summary>
    private static Ellipse CreateStatusDot(string brushKey, string visiblePath)
    {
        var dot = new Ellipse();
        dot.Classes.Add("statusDot");
        BindResource(dot, Shape.FillProperty, brushKey);
        dot.Bind(IsVisibleProperty, new Binding(visiblePath));
        return dot;
    }

    private Icon CreateActionIcon(string resourceKey, string visiblePath)
    {
        var icon = CreateIcon(resourceKey, 16);
        icon.Thickness = 2;
        icon.Bind(IsVisibleProperty, new Binding(visiblePath));
        return icon;
    }

    private Icon CreateIcon(string resourceKey, double size)
    {
        var icon = new Icon { Size = size };
        // The icon geometry is resolved once, when the control is built. Later theme or resource
        // changes do not update it, unlike BindResource.
        icon.SetValue(Icon.DataProperty, this.FindResource(resourceKey));
        return icon;
    }

    private static Grid CreateFact(string labelKey, string valuePath)
    {
        var value = new TextBlock();
        Grid.SetColumn(value, 1);
        value.Classes.Add("factValue");
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));

        var fact = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Children = { CreateFactLabel(labelKey), value },
        };
        fact.Classes.Add("fact");
        return fact;
    }

    private static TextBlock CreateFactLabel(string key)
    {
        var label = new TextBlock();
        label.Classes.Add("factLabel");
        Translate(label, TextBlock.TextProperty, key);
        return label;
    }

    /// <summary>
    /// Creates a binding to a property of the nearest ancestor of the given type, measured from the
    /// control it is bound to.
    /// </summary>
    private static Binding FromAncestor(Type ancestorType, string path) =>
        new(path) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = ancestorType } };

    /// <summary>
    /// Binds to the resource as an observable, so the value updates when the resource changes, for
    /// example on a theme switch.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Applies a translation. If TrExtension returns a binding, the text follows language changes;
    /// otherwise the value is set once. When upper is true, the text is shown in upper case.
    /// </summary>
    private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key, bool upper = false)
    {
        // ProvideValue is called with a null service provider, so this path works only if
        // TrExtension does not use the provider.
        var value = new TrExtension(key) { Upper = upper }.ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
