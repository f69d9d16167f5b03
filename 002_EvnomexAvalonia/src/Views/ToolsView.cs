using System.Collections;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Evnomex.Avalonia.Controls;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.ViewModels;

namespace Evnomex.Avalonia.Views;

public partial class ToolsView : UserControl
{
    private void BuildLayout()
    {
        AddStyles();

        // The named elements (list area, search box, list, scrim, pane, details) are registered
        // here so they can be looked up by name on this view.
        var scope = new NameScope();

        var root = new Panel();

        // The "ListArea" name is what the margin rules at 374 and 378 match on. Renaming it drops
        // both margins.
        var listArea = new Grid { Name = "ListArea", RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        scope.Register("ListArea", listArea);
        root.Children.Add(listArea);

        // Header: title block and search box
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetRow(header, 0);
        listArea.Children.Add(header);

        var titleStack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Bottom };
        header.Children.Add(titleStack);

        var overline = new TextBlock { Classes = { "overline" } };
        // With upper set, the translated text is given in upper case.
        SetTranslated(overline, TextBlock.TextProperty, "tools.overline", upper: true);
        titleStack.Children.Add(overline);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        titleStack.Children.Add(titleRow);

        var title = new TextBlock
        {
            FontSize = 28,
            FontWeight = FontWeight.Bold,
            LetterSpacing = -0.4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(title, TextBlock.FontFamilyProperty, "Lk.Display");

        var titleRun = new Run();
        SetTranslated(titleRun, Run.TextProperty, "nav.tools");
        title.Inlines!.Add(titleRun);
        // The two-space run separates the title from the count, which uses a smaller font.
        title.Inlines.Add(new Run { Text = "  " });

        var countRun = new Run { FontSize = 14, FontWeight = FontWeight.SemiBold, LetterSpacing = 0 };
        // CountText comes from the view model. The run shows whatever string it holds.
        countRun.Bind(Run.TextProperty, new Binding("CountText"));
        BindResource(countRun, TextElement.ForegroundProperty, "Lk.TextFaintBrush");
        title.Inlines.Add(countRun);
        titleRow.Children.Add(title);

        var previewTag = new Border { Classes = { "tag" }, Margin = new Thickness(0, 4, 0, 0) };
        // The preview tag shows only while IsPreview is true. Its tooltip explains what preview
        // means.
        previewTag.Bind(Visual.IsVisibleProperty, new Binding("IsPreview"));
        SetTranslated(previewTag, ToolTip.TipProperty, "tools.previewHint");
        var previewText = new TextBlock();
        SetTranslated(previewText, TextBlock.TextProperty, "tools.preview", upper: true);
        previewTag.Child = previewText;
        titleRow.Children.Add(previewTag);

        var searchBox = new TextBox
        {
            Name = "SearchBox",
            Classes = { "search" },
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        scope.Register("SearchBox", searchBox);
        Grid.SetColumn(searchBox, 1);
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchText"));
        SetTranslated(searchBox, TextBox.PlaceholderTextProperty, "tools.search");
        // The same key is used for the placeholder and the accessible name, so screen readers read
        // the search hint.
        SetTranslated(searchBox, AutomationProperties.NameProperty, "tools.search");
        SetTranslated(searchBox, ToolTip.TipProperty, "tools.searchTip");
        var searchIcon = CreateIcon("Icon.Search", 16);
        BindResource(searchIcon, Icon.ForegroundProperty, "Lk.TextFaintBrush");
        searchIcon.Margin = new Thickness(10, 0, 6, 0);
        // The icon sits inside the text box on the left. Its 10 and 6 margins, together with the 4
        // left padding, set the gap before the text.
        searchBox.InnerLeftContent = searchIcon;
        header.Children.Add(searchBox);

        // Filter chips
        var filters = new ItemsControl
        {
            Margin = new Thickness(0, 16, 0, 14),
            ItemsPanel = new FuncTemplate<Panel?>(BuildFilterPanel),
            ItemTemplate = new FuncDataTemplate<ToolFilterChip>((chip, chipScope) => BuildFilterChip(chip, chipScope)),
        };
        Grid.SetRow(filters, 1);
        filters.Bind(ItemsControl.ItemsSourceProperty, new Binding("Filters"));
        // When CanFilter is false, the chips stay visible but cannot be used. ShowFilters controls
        // whether they appear at all.
        filters.Bind(InputElement.IsEnabledProperty, new Binding("CanFilter"));
        filters.Bind(Visual.IsVisibleProperty, new Binding("ShowFilters"));
        listArea.Children.Add(filters);

        // Tool table card
        var card = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 0, 24),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetRow(card, 2);
        // The card and the empty panel at 285 share row 2. IsEmpty and !IsEmpty keep exactly one
        // of them visible.
        card.Bind(Visual.IsVisibleProperty, new Binding("!IsEmpty"));
        listArea.Children.Add(card);

        var cardGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        // This grid is a shared-size scope, so every grid inside the card that uses the
        // "ToolAction" group gets the same auto width. That lets the header's action column line
        // up with any row that uses the group.
        Grid.SetIsSharedSizeScope(cardGrid, true);
        card.Child = cardGrid;

        var columnHeader = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(18, 0, 18, 0),
            Height = 36,
        };
        BindResource(columnHeader, Border.BorderBrushProperty, "Lk.StrokeBrush");
        // The column header has its own visibility flag, ShowColumns, which is separate from the
        // list's.
        columnHeader.Bind(Visual.IsVisibleProperty, new Binding("ShowColumns"));
        cardGrid.Children.Add(columnHeader);

        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition(54, GridUnitType.Pixel));
        columns.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        columns.ColumnDefinitions.Add(new ColumnDefinition(124, GridUnitType.Pixel));
        columns.ColumnDefinitions.Add(new ColumnDefinition(172, GridUnitType.Pixel));
        // The last column sizes to its content and never goes below 104. The SharedSizeGroup name
        // has to match exactly in every grid that should line up with it.
        columns.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { MinWidth = 104, SharedSizeGroup = "ToolAction" });
        columnHeader.Child = columns;

        // Title indices 1 to 3 point at the star, 124 and 172 columns. Column 0 (54) and the
        // action column have no header text.
        columns.Children.Add(CreateColumnTitle(1, "tools.column.name"));
        columns.Children.Add(CreateColumnTitle(2, "tools.column.version"));
        columns.Children.Add(CreateColumnTitle(3, "tools.column.status"));

        // The placeholder rows are a fixed source and are not bound. They show only while
        // IsLoading is true.
        var placeholders = new ItemsControl
        {
            ItemsSource = (IEnumerable)Placeholders.Rows,
            Margin = new Thickness(6),
            ItemTemplate = new FuncDataTemplate<object>((row, rowScope) => BuildPlaceholderRow(row, rowScope)),
        };
        Grid.SetRow(placeholders, 1);
        placeholders.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
        cardGrid.Children.Add(placeholders);

        var list = new ListBox
        {
            Name = "List",
            Classes = { "tools" },
            SelectionMode = SelectionMode.Single,
            ItemTemplate = new FuncDataTemplate<ToolViewModel>((tool, rowScope) => BuildToolRow(tool, rowScope)),
        };
        scope.Register("List", list);
        Grid.SetRow(list, 1);
        // The list, the no-matches panel, the placeholders and the error panel all share row 1.
        // Their visibility flags decide which of them shows.
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tools"));
        list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedTool"));
        list.Bind(Visual.IsVisibleProperty, new Binding("ShowList"));
        // The accessible name of the list reuses the navigation label for tools.
        SetTranslated(list, AutomationProperties.NameProperty, "nav.tools");
        cardGrid.Children.Add(list);

        // No matches for the current search and filters
        var noMatches = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(24, 40, 24, 40),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Grid.SetRow(noMatches, 1);
        // This panel appears when ShowNoMatches is true. Show all runs ShowAllCommand.
        noMatches.Bind(Visual.IsVisibleProperty, new Binding("ShowNoMatches"));
        cardGrid.Children.Add(noMatches);

        var noMatchesIcon = CreateIcon("Icon.Search", 28);
        BindResource(noMatchesIcon, Icon.ForegroundProperty, "Lk.TextFaintBrush");
        noMatchesIcon.HorizontalAlignment = HorizontalAlignment.Center;
        noMatches.Children.Add(noMatchesIcon);

        var noMatchesTitle = new TextBlock
        {
            Classes = { "title" },
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        noMatchesTitle.Bind(TextBlock.TextProperty, new Binding("NoMatchesTitle"));
        noMatches.Children.Add(noMatchesTitle);

        var noMatchesBody = new TextBlock
        {
            Classes = { "small" },
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        noMatchesBody.Bind(TextBlock.TextProperty, new Binding("NoMatchesBody"));
        noMatches.Children.Add(noMatchesBody);

        var showAll = new Button
        {
            Classes = { "secondary" },
            HorizontalAlignment = HorizontalAlignment.Center,
            MinHeight = 36,
            Margin = new Thickness(0, 8, 0, 0),
        };
        showAll.Bind(Button.CommandProperty, new Binding("ShowAllCommand"));
        SetTranslated(showAll, ContentControl.ContentProperty, "tools.showAll");
        noMatches.Children.Add(showAll);

        // Loading failed
        var error = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(28, 32, 28, 32),
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 520,
        };
        Grid.SetRow(error, 1);
        // The error panel shows ErrorMessage as it is, under a fixed translated title.
        error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        cardGrid.Children.Add(error);

        var errorBadge = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        BindResource(errorBadge, Border.BackgroundProperty, "Lk.Fill0dBrush");
        var errorIcon = CreateIcon("Icon.CloudOff", 22);
        BindResource(errorIcon, Icon.ForegroundProperty, "Lk.WarningBrush");
        errorBadge.Child = errorIcon;
        error.Children.Add(errorBadge);

        var errorTitle = new TextBlock { Classes = { "title" } };
        SetTranslated(errorTitle, TextBlock.TextProperty, "tools.errorTitle");
        error.Children.Add(errorTitle);

        var errorBody = new TextBlock { Classes = { "body" } };
        errorBody.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        error.Children.Add(errorBody);

        var retry = new Button
        {
            Classes = { "secondary" },
            HorizontalAlignment = HorizontalAlignment.Left,
            MinHeight = 36,
        };
        // The retry button runs RetryCommand, which is bound from the view model.
        retry.Bind(Button.CommandProperty, new Binding("RetryCommand"));
        var retryContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        retryContent.Children.Add(CreateIcon("Icon.Refresh", 16));
        var retryText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SetTranslated(retryText, TextBlock.TextProperty, "action.retry");
        // The label takes its foreground from the enclosing Button. Whatever brush the button's
        // style applies also applies to the text.
        retryText.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
        });
        retryContent.Children.Add(retryText);
        retry.Content = retryContent;
        error.Children.Add(retry);

        // No tools at all
        var empty = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(32),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            MaxWidth = 520,
        };
        Grid.SetRow(empty, 2);
        empty.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        listArea.Children.Add(empty);

        var emptyStack = new StackPanel { Spacing = 10 };
        empty.Child = emptyStack;

        var emptyBadge = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 4),
        };
        BindResource(emptyBadge, Border.BackgroundProperty, "Lk.Fill0dBrush");
        var emptyIcon = CreateIcon("Icon.Tools", 22);
        BindResource(emptyIcon, Icon.ForegroundProperty, "Lk.TextMutedBrush");
        emptyBadge.Child = emptyIcon;
        emptyStack.Children.Add(emptyBadge);

        var emptyTitle = new TextBlock { Classes = { "title" } };
        SetTranslated(emptyTitle, TextBlock.TextProperty, "tools.emptyTitle");
        emptyStack.Children.Add(emptyTitle);

        var emptyBody = new TextBlock { Classes = { "body" } };
        SetTranslated(emptyBody, TextBlock.TextProperty, "tools.emptyBody");
        emptyStack.Children.Add(emptyBody);

        // Overlay behind the details pane
        var scrim = new Border { Name = "Scrim", Opacity = 0.6, IsVisible = false };
        scope.Register("Scrim", scrim);
        BindResource(scrim, Border.BackgroundProperty, "Lk.ScrimBrush");
        root.Children.Add(scrim);

        // Details pane
        var pane = new Border
        {
            Name = "Pane",
            Width = 392,
            HorizontalAlignment = HorizontalAlignment.Right,
            BorderThickness = new Thickness(1, 0, 0, 0),
            IsVisible = false,
        };
        scope.Register("Pane", pane);
        BindResource(pane, Border.BackgroundProperty, "Lk.SurfaceBrush");
        BindResource(pane, Border.BorderBrushProperty, "Lk.StrokeBrush");
        root.Children.Add(pane);

        var paneContent = new Panel();
        pane.Child = paneContent;

        var skeleton = new StackPanel { Margin = new Thickness(28), Spacing = 16 };
        // The details skeleton and the table placeholders at 159 both follow IsLoading, so the two
        // loading states appear and disappear together.
        skeleton.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
        paneContent.Children.Add(skeleton);

        var skeletonHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        skeletonHeader.Children.Add(CreateShimmer(56, 56, 14, "Lk.Fill14Brush"));
        var skeletonLines = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        skeletonLines.Children.Add(CreateShimmer(150, 16, 8, "Lk.Fill14Brush"));
        skeletonLines.Children.Add(CreateShimmer(90, 10, 5, "Lk.Fill0dBrush"));
        skeletonHeader.Children.Add(skeletonLines);
        skeleton.Children.Add(skeletonHeader);

        // A width of NaN leaves the width unset, so the bar stretches across the pane instead of
        // having a fixed size.
        skeleton.Children.Add(CreateShimmer(double.NaN, 40, 8, "Lk.Fill0dBrush"));
        skeleton.Children.Add(CreateShimmer(double.NaN, 10, 5, "Lk.Fill0dBrush"));
        // A fixed-width line would be centred by default, so it is pinned to the left to look like
        // a short last line of text.
        var shortLine = CreateShimmer(240, 10, 5, "Lk.Fill0dBrush");
        shortLine.HorizontalAlignment = HorizontalAlignment.Left;
        skeleton.Children.Add(shortLine);
        skeleton.Children.Add(CreateShimmer(double.NaN, 168, 12, "Lk.Fill0dBrush"));

        var details = new ContentControl
        {
            Name = "Details",
            ContentTemplate = new FuncDataTemplate<ToolViewModel>((tool, detailScope) => BuildToolDetails(tool, detailScope)),
        };
        scope.Register("Details", details);
        // Details and the list at 172 bind to the same SelectedTool. Selecting a row fills the
        // pane, and the template only builds for a ToolViewModel.
        details.Bind(ContentControl.ContentProperty, new Binding("SelectedTool"));
        // The details stay hidden without a selection, even though the ContentControl is always
        // present.
        details.Bind(Visual.IsVisibleProperty, new Binding("HasSelection"));
        paneContent.Children.Add(details);

        Content = root;

        // The name scope is attached only after every Register call. Complete() then seals it, so
        // registering a name after this point fails.
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<Grid>().Name("ListArea"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(32, 24, 24, 0)) },
        });
        // The right margin of 416 leaves room for the docked details pane: its width of 392 plus a
        // 24 gap, which matches the 24 right margin of the undocked rule above. If the pane width
        // at 322 changes, change this value with it.
        Styles.Add(new Style(x => x.OfType<ToolsView>().Class("docked").Descendant().OfType<Grid>().Name("ListArea"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(32, 24, 416, 0)) },
        });
        Styles.Add(new Style(x => x.OfType<ToolsView>().Class("narrow").Descendant().OfType<Border>().Name("Pane"))
        {
            Setters =
            {
                new Setter(Border.BoxShadowProperty, Resource("Lk.Elevation3")),
                new Setter(Border.BackgroundProperty, Resource("Lk.SurfaceRaisedBrush")),
            },
        });
        // The close button is hidden by default. Only the narrow rule that follows shows it again.
        Styles.Add(new Style(x => x.OfType<Button>().Name("ClosePane"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) },
        });
        // This rule must stay after the ClosePane rule above it. Both set IsVisible, and when two
        // styles set the same property the later one wins, so the close button shows only when the
        // view has the "narrow" class.
        Styles.Add(new Style(x => x.OfType<ToolsView>().Class("narrow").Descendant().OfType<Button>().Name("ClosePane"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, true) },
        });

        // Horizontal scrolling is disabled, so row content is measured to the list width and does
        // not scroll sideways.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("tools"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6)),
                new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled),
            },
        });
        // The default focus adorner is removed here, and the chrome template replaces the item's
        // visuals. Focus is shown by PART_Ring on :focus-visible (435) instead.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("tools").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0, 12, 0)),
                new Setter(Layoutable.MinHeightProperty, 64d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 1, 0, 1)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Control.FocusAdornerProperty, null),
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<ListBoxItem>((item, itemScope) => BuildToolItemChrome(item, itemScope))),
            },
        });
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("tools").Descendant().OfType<ListBoxItem>().Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Resource("Lk.Fill0dBrush")) },
        });
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("tools").Descendant().OfType<ListBoxItem>().Class(":selected"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Resource("Lk.Fill14Brush")) },
        });
        // This matches only if the item chrome names a Border PART_Bar. Selection sets its opacity
        // to 1.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("tools").Descendant().OfType<ListBoxItem>().Class(":selected")
            .Template().OfType<Border>().Name("PART_Bar"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 1d) },
        });
        // As with PART_Bar, the ring appears only if the chrome contains a Border named PART_Ring.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("tools").Descendant().OfType<ListBoxItem>().Class(":focus-visible")
            .Template().OfType<Border>().Name("PART_Ring"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, true) },
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("toolIcon"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Lk.Fill0dBrush")),
                new Setter(Border.BorderBrushProperty, Resource("Lk.StrokeBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("toolAction"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 32d),
                new Setter(Layoutable.HeightProperty, 32d),
                new Setter(Layoutable.MinWidthProperty, 92d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 0, 14, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.CornerRadiusProperty, Resource("Lk.RadiusSmall")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("toolAction").Class("accent"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("Lk.AccentTextBrush")),
                new Setter(TemplatedControl.BackgroundProperty, Resource("Lk.AccentBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Lk.AccentBrush")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("toolAction").Class("accent").Class(":pointerover")
            .Template().OfType<Border>().Name("PART_Bg"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Resource("Lk.AccentHoverBrush")) },
        });
        // While the pointer is over the button, its render transform is held at scale(1).
        Styles.Add(new Style(x => x.OfType<Button>().Class("toolAction").Class(":pointerover"))
        {
            Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")) },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("paneAction"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 40d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.FontSizeProperty, 14d),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("paneAction").Class("accent"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("Lk.AccentTextBrush")),
                new Setter(TemplatedControl.BackgroundProperty, Resource("Lk.AccentBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Lk.AccentBrush")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("paneAction").Class("accent").Class(":pointerover")
            .Template().OfType<Border>().Name("PART_Bg"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Resource("Lk.AccentHoverBrush")) },
        });
        // Pane actions get the same scale(1) while hovered as the table actions do.
        Styles.Add(new Style(x => x.OfType<Button>().Class("paneAction").Class(":pointerover"))
        {
            Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")) },
        });

        Styles.Add(new Style(x => x.OfType<Ellipse>().Class("statusDot"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 8d),
                new Setter(Layoutable.HeightProperty, 8d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("status"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12.5d),
                new Setter(TextBlock.ForegroundProperty, Resource("Lk.TextMutedBrush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("status").Class("update"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("Lk.AccentBrush")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("status").Class("running"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("Lk.SuccessBrush")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("status").Class("none"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Resource("Lk.TextFaintBrush")) },
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("column"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, 1.2d),
                new Setter(TextBlock.ForegroundProperty, Resource("Lk.TextFaintBrush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("tag"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(Decorator.PaddingProperty, new Thickness(6, 1, 6, 1)),
                new Setter(Border.BackgroundProperty, Resource("Lk.Fill14Brush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // This rule sets the text style only for a TextBlock that is the direct child of a tag
        // Border.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tag").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.LetterSpacingProperty, 0.6d),
                new Setter(TextBlock.ForegroundProperty, Resource("Lk.TextMutedBrush")),
            },
        });

        // The search box has a fixed width of 280 and sits in the Auto header column, so the title
        // column takes the rest of the width.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("search"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 36d),
                new Setter(Layoutable.WidthProperty, 280d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0, 10, 0)),
                new Setter(TemplatedControl.BackgroundProperty, Resource("Lk.Fill0dBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Lk.Fill1aBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Lk.TextBrush")),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("search").Class(":pointerover")
            .Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Lk.Fill14Brush")),
                new Setter(Border.BorderBrushProperty, Resource("Lk.Fill26Brush")),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("search").Class(":focus")
            .Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Lk.SurfaceRaisedBrush")),
                new Setter(Border.BorderBrushProperty, Resource("Lk.AccentBrush")),
            },
        });
        // The focused search box already shows an accent border (604), so the separate focus
        // adorner is removed.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("search").Class(":focus-visible"))
        {
            Setters = { new Setter(Control.FocusAdornerProperty, null) },
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("factLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12.5d),
                new Setter(TextBlock.ForegroundProperty, Resource("Lk.TextFaintBrush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("factValue"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            },
        });
        Styles.Add(new Style(x => x.OfType<Grid>().Class("fact"))
        {
            Setters = { new Setter(Layoutable.MinHeightProperty, 30d) },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("link"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Lk.AccentBrush")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<Button>((button, buttonScope) => BuildLinkButtonChrome(button, buttonScope))),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("link").Class(":pointerover").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Underline) },
        });

        // The negative left margin cancels the 10 left padding, so the text lines up with the left
        // edge of the content above it: 10 minus 10 gives 0.
        Styles.Add(new Style(x => x.OfType<Button>().Class("dangerText"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("Lk.DangerBrush")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                new Setter(Layoutable.MarginProperty, new Thickness(-10, 0, 0, 0)),
            },
        });
        // While hovered, the foreground is set to the danger brush again, so hovering shows it in
        // that colour.
        Styles.Add(new Style(x => x.OfType<Button>().Class("dangerText").Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, Resource("Lk.DangerBrush")) },
        });
    }

    private static DynamicResourceExtension Resource(string key) => new(key);

    /// <summary>
    /// This binds to a resource observable rather than reading the resource once, so the property
    /// follows the resource if its value is replaced later.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key, bool upper = false)
    {
        // TrExtension is given no service provider. Depending on the key, it returns either a
        // binding or a plain value, and each case is handled separately below.
        var value = new TrExtension(key) { Upper = upper }.ProvideValue(null!);
        // A binding result is attached so the text can follow later changes. Any other result is
        // set once and stays fixed.
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    private static Icon CreateIcon(string dataKey, double size)
    {
        var icon = new Icon { Size = size };
        // If there is no current application, or the key is not found, Data is set to null and the
        // icon draws nothing.
        icon.SetValue(Icon.DataProperty, Application.Current?.FindResource(dataKey));
        return icon;
    }

    /// <summary>
    /// This builds a header label in the given grid column, with upper-case translated text.
    /// </summary>
    private static TextBlock CreateColumnTitle(int column, string key)
    {
        var columnTitle = new TextBlock { Classes = { "column" } };
        Grid.SetColumn(columnTitle, column);
        SetTranslated(columnTitle, TextBlock.TextProperty, key, upper: true);
        return columnTitle;
    }

    /// <summary>
    /// Every shimmer gets the "shimmer" class, and its brush is bound to the named resource. Its
    /// size and corner radius come from the caller.
    /// </summary>
    private static Border CreateShimmer(double width, double height, double radius, string brushKey)
    {
        var shimmer = new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(radius),
            Classes = { "shimmer" },
        };
        BindResource(shimmer, Border.BackgroundProperty, brushKey);
        return shimmer;
    }
}
