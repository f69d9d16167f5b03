using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Evnomex.Avalonia.Controls;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.ViewModels;

namespace Evnomex.Avalonia.Views;

public partial class LibraryView : UserControl
{
    private void InitializeLayout()
    {
        // Poster buttons get a bare template from BuildPosterButton, so padding and background are
        // reset here; the transparent background still lets the whole card take pointer hits,
        // which a null background would not.
        Styles.Add(new Style(x => x.OfType<Button>().Class("poster"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        // The transition runs only because the base style sets an explicit
                        // scale(1); without a starting transform there is nothing to interpolate
                        // from and the hover lift would jump.
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(220),
                        Easing = new CubicEaseOut()
                    }
                }),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(BuildPosterButton))
            }
        });
        // Hover lifts the card 6px and grows it 3%; this overrides the base RenderTransform, and
        // the 220ms transition above animates both directions.
        Styles.Add(new Style(x => x.OfType<Button>().Class("poster").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("translateY(-6px) scale(1.03)"))
            }
        });
        // The shadow is set on the inner "frame" border, not the button, because the bare template
        // has no shadow of its own; the dynamic resource follows theme changes.
        Styles.Add(new Style(x => x.OfType<Button>().Class("poster").Descendant().OfType<Border>().Class("frame"))
        {
            Setters =
            {
                new Setter(Border.BoxShadowProperty, new DynamicResourceExtension("Lk.Elevation2")),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BoxShadowsTransition
                    {
                        Property = Border.BoxShadowProperty,
                        Duration = TimeSpan.FromMilliseconds(220)
                    }
                })
            }
        });
        // Swapping to the accent shadow on hover is animated by the BoxShadowsTransition declared
        // on the base frame style.
        Styles.Add(new Style(x => x.OfType<Button>().Class("poster").Class(":pointerover").Descendant().OfType<Border>().Class("frame"))
        {
            Setters =
            {
                new Setter(Border.BoxShadowProperty, new DynamicResourceExtension("Lk.AccentShadowHover"))
            }
        });
        // Quick actions start fully transparent but stay in layout and hit testing, so they take
        // no space shift when they fade in.
        Styles.Add(new Style(x => x.OfType<Button>().Class("poster").Descendant().OfType<Panel>().Class("quick"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0d),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(180)
                    }
                })
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("poster").Class(":pointerover").Descendant().OfType<Panel>().Class("quick"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 1d)
            }
        });
        // The artwork zoom is slower (400ms) than the card lift (220ms), so the image keeps easing
        // after the card has settled.
        Styles.Add(new Style(x => x.OfType<Button>().Class("poster").Descendant().OfType<Image>().Class("art"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(400),
                        Easing = new CubicEaseOut()
                    }
                })
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("poster").Class(":pointerover").Descendant().OfType<Image>().Class("art"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.06)"))
            }
        });

        // Centre and origin share the same point, 20% across the top edge, so the glow falls off
        // evenly from the upper left; the radii are relative to the page size.
        var ambient = new RadialGradientBrush
        {
            Center = new RelativePoint(0.2, 0, RelativeUnit.Relative),
            GradientOrigin = new RelativePoint(0.2, 0, RelativeUnit.Relative),
            RadiusX = RelativeScalar.Parse("80%"),
            RadiusY = RelativeScalar.Parse("60%")
        };
        // Stop colours come from resources so the glow follows theme changes instead of being
        // fixed at build time.
        var ambientStart = new GradientStop { Offset = 0 };
        BindResource(ambientStart, GradientStop.ColorProperty, "Lk.AccentAmbient");
        ambient.GradientStops.Add(ambientStart);
        var ambientEnd = new GradientStop { Offset = 1 };
        BindResource(ambientEnd, GradientStop.ColorProperty, "Lk.AccentAmbientEnd");
        ambient.GradientStops.Add(ambientEnd);

        // The backdrop ignores hit tests so pointer input reaches the scroll viewer stacked above
        // it.
        var backdrop = new Border
        {
            IsHitTestVisible = false,
            Background = ambient
        };

        var overline = new TextBlock { Classes = { "overline" } };
        SetText(overline, TextBlock.TextProperty, new TrExtension("library.overline") { Upper = true });

        var title = new TextBlock
        {
            FontSize = 34,
            FontWeight = FontWeight.Bold,
            LetterSpacing = -0.6
        };
        BindResource(title, TextBlock.FontFamilyProperty, "Lk.Display");
        // Title and count are runs in one TextBlock so they share a baseline; the count is smaller
        // and fainter.
        var titleRun = new Run();
        SetText(titleRun, Run.TextProperty, new TrExtension("library.title"));
        var countRun = new Run
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0
        };
        countRun.Bind(Run.TextProperty, LibraryBinding("CountText"));
        BindResource(countRun, TextElement.ForegroundProperty, "Lk.TextFaintBrush");
        title.Inlines!.Add(titleRun);
        // Two spaces keep a gap between title and count without a separate control.
        title.Inlines.Add(new Run("  "));
        title.Inlines.Add(countRun);

        var heading = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Bottom,
            Children = { overline, title }
        };

        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildChipsPanel),
            ItemTemplate = new FuncDataTemplate<FilterChip>(BuildFilterChip)
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, LibraryBinding("Filters"));

        var sort = new ComboBox
        {
            MinWidth = 170,
            MinHeight = 34,
            Margin = new Thickness(8, 0, 0, 0)
        };
        sort.Bind(ItemsControl.ItemsSourceProperty, LibraryBinding("SortOptions"));
        sort.Bind(SelectingItemsControl.SelectedItemProperty, LibraryBinding("SelectedSort"));

        var tools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Bottom,
            Children = { chips, sort }
        };
        Grid.SetColumn(tools, 1);
        // Filters and sort hide with no games, as there would be nothing to filter.
        tools.Bind(Visual.IsVisibleProperty, LibraryBinding("HasGames"));

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { heading, tools }
        };

        // Placeholder cards use a fixed source instead of a binding, so they can show before any
        // library data arrives.
        var placeholders = new ItemsControl
        {
            ItemsSource = Placeholders.Cards,
            ItemsPanel = new FuncTemplate<Panel?>(BuildPlaceholderPanel),
            ItemTemplate = new FuncDataTemplate<object>(BuildPlaceholderCard)
        };
        placeholders.Bind(Visual.IsVisibleProperty, LibraryBinding("IsLoading"));

        var featured = new ContentControl
        {
            ContentTemplate = new FuncDataTemplate<GameViewModel>(BuildFeatured)
        };
        featured.Bind(ContentControl.ContentProperty, LibraryBinding("Featured"));
        featured.Bind(Visual.IsVisibleProperty, LibraryBinding("HasGames"));

        var recentTitle = new TextBlock { Classes = { "h2" } };
        SetText(recentTitle, TextBlock.TextProperty, new TrExtension("library.recent"));
        var recentItems = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildRecentPanel),
            ItemTemplate = new FuncDataTemplate<GameViewModel>(BuildRecentCard)
        };
        recentItems.Bind(ItemsControl.ItemsSourceProperty, LibraryBinding("Recent"));
        var recent = new StackPanel
        {
            Spacing = 16,
            Children = { recentTitle, recentItems }
        };
        recent.Bind(Visual.IsVisibleProperty, LibraryBinding("HasRecent"));

        var allTitle = new TextBlock { Classes = { "h2" } };
        SetText(allTitle, TextBlock.TextProperty, new TrExtension("library.all"));
        var allItems = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildGamesPanel),
            ItemTemplate = new FuncDataTemplate<GameViewModel>(BuildGameCard)
        };
        allItems.Bind(ItemsControl.ItemsSourceProperty, LibraryBinding("FilteredGames"));
        var noMatch = new TextBlock { Classes = { "body" } };
        SetText(noMatch, TextBlock.TextProperty, new TrExtension("library.noMatch"));
        noMatch.Bind(Visual.IsVisibleProperty, LibraryBinding("NoMatches"));
        var all = new StackPanel
        {
            Spacing = 16,
            Children = { allTitle, allItems, noMatch }
        };
        all.Bind(Visual.IsVisibleProperty, LibraryBinding("HasGames"));

        var emptyIcon = CreateIcon("Icon.Sparkle", 36);
        BindResource(emptyIcon, Icon.ForegroundProperty, "Lk.AccentBrush");
        emptyIcon.HorizontalAlignment = HorizontalAlignment.Left;
        var emptyTitle = new TextBlock { Classes = { "h2" } };
        SetText(emptyTitle, TextBlock.TextProperty, new TrExtension("library.emptyTitle"));
        var emptyBody = new TextBlock { Classes = { "body" } };
        SetText(emptyBody, TextBlock.TextProperty, new TrExtension("library.emptyBody"));
        var empty = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(48),
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 560,
            Child = new StackPanel
            {
                Spacing = 12,
                Children = { emptyIcon, emptyTitle, emptyBody }
            }
        };
        empty.Bind(Visual.IsVisibleProperty, LibraryBinding("IsEmpty"));

        var errorIcon = CreateIcon("Icon.CloudOff", 28);
        BindResource(errorIcon, Icon.ForegroundProperty, "Lk.WarningBrush");
        var errorBadge = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(16),
            Background = new ImmutableSolidColorBrush(0x1FFFB547u),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = errorIcon
        };
        var errorTitle = new TextBlock { Classes = { "h2" } };
        SetText(errorTitle, TextBlock.TextProperty, new TrExtension("library.errorTitle"));
        var errorMessage = new TextBlock { Classes = { "body" } };
        errorMessage.Bind(TextBlock.TextProperty, LibraryBinding("ErrorMessage"));

        // The text copies the foreground of the enclosing button so it tracks the "secondary"
        // style and its state changes.
        var retryText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SetText(retryText, TextBlock.TextProperty, new TrExtension("action.retry"));
        retryText.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
        });
        var retry = new Button
        {
            Classes = { "secondary" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children = { CreateIcon("Icon.Refresh", 18), retryText }
            }
        };
        retry.Bind(Button.CommandProperty, LibraryBinding("RetryCommand"));

        var error = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(48),
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 600,
            Child = new StackPanel
            {
                Spacing = 16,
                Children = { errorBadge, errorTitle, errorMessage, retry }
            }
        };
        error.Bind(Visual.IsVisibleProperty, LibraryBinding("HasError"));

        // Each section binds its own visibility, so order here is only visual order; loading,
        // empty, error and the game sections rely on the view model flags to avoid showing
        // together.
        var page = new StackPanel
        {
            Margin = new Thickness(40, 32, 40, 56),
            Spacing = 40,
            Classes = { "rise" },
            Children = { header, placeholders, featured, recent, all, empty, error }
        };

        // The backdrop sits outside the scroll viewer, so the glow stays fixed while the page
        // scrolls.
        Content = new Panel
        {
            Children =
            {
                backdrop,
                new ScrollViewer { Content = page }
            }
        };
    }

    /// <summary>
    /// All page bindings go through the "Library" property of the current DataContext; a name that
    /// does not match silently leaves the target unset.
    /// </summary>
    private static Binding LibraryBinding(string property) => new($"Library.{property}");

    /// <summary>
    /// Binding to the resource observable, not a one-time lookup, keeps the value current when the
    /// resource changes, such as on a theme switch.
    /// </summary>
    private void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, this.GetResourceObservable(key));

    private static void SetText(AvaloniaObject target, AvaloniaProperty property, TrExtension text)
    {
        // The extension is called outside XAML, so no service provider exists; it must not need
        // one.
        var value = text.ProvideValue(null!);
        // A binding keeps the text live across language changes; a plain value is set once.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private static Icon CreateIcon(string resourceKey, double size)
    {
        var icon = new Icon { Size = size };
        // Lookup goes through the application, not this control, so it works before the view is
        // attached; with no application or no matching key the icon gets null data.
        icon[Icon.DataProperty] = Application.Current?.FindResource(resourceKey);
        return icon;
    }
}
