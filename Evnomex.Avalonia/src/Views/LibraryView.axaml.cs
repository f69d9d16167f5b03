/*
 * Builds the whole library page in code and styles the "poster" buttons its cards use. A header
 * shows the title, a game count, filter chips and a sort box. Below it sit stacked sections:
 * loading placeholders, a featured tile, recent games, the all-games grid, an empty card and an
 * error card. Each section appears or hides through a boolean on the DataContext's "Shell" object.
 * All page data goes through LibraryBinding, theme resources go through BindResource or
 * GetResourceObservable so they follow later resource changes, and translated text goes through
 * SetText. The Build* methods are item templates that the ItemsControls call when their sources
 * produce items.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Evnomex.Avalonia.Controls;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.ViewModels;

namespace Evnomex.Avalonia.Views;

public partial class LibraryView : UserControl
{
    /// <summary>
    /// InitializeLayout assigns Content outright, so it must run after the markup loads; otherwise
    /// any content the markup declares would replace the code-built page.
    /// </summary>
    public LibraryView()
    {
        // The markup holds the poster template; the page itself is built in code.
        InitializeComponent(true);
        InitializeLayout();
    }

    /// <summary>
    /// Runs once the featured tile enters the visual tree, when its DataContext is the featured
    /// game. A DataContext that is not a GameViewModel reaches AccentScope.Apply as null through
    /// the "as" cast.
    /// </summary>
    private void OnFeaturedLoaded(object? sender, RoutedEventArgs e)
    {
        // Guards the cast; a sender that is not a Control is ignored.
        if (sender is Control c)
        {
            AccentScope.Apply(c, c.DataContext as GameViewModel);
        }
    }

    /// <summary>
    /// Registers the poster styles first and then builds the control tree from the top down, ending
    /// by setting Content.
    /// </summary>
    private void InitializeLayout()
    {
        // Base poster look: no padding, a transparent background and an explicit scale(1)
        // transform, so the transition has a starting value to animate from. The template is
        // replaced by BuildPosterButton, so only the content is drawn and none of the default
        // Button chrome appears.
        Styles.Add(new Style(x => x.OfType<Button>().Class("poster"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(220),
                        Easing = new CubicEaseOut()
                    }
                }),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(BuildPosterButton))
            }
        });
        // On hover the card lifts 6px and grows 3%. The transition set in the base style stays
        // active, so the move animates both in and out over 220 ms.
        Styles.Add(new Style(x => x.OfType<Button>().Class("poster").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("translateY(-6px) scale(1.03)"))
            }
        });
        // The frame Border inside a poster takes its shadow from a dynamic resource and animates
        // shadow changes over the same 220 ms as the lift, so both move together.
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
        // Hover swaps the frame shadow to another resource; the transition above blends between
        // the two.
        Styles.Add(new Style(x => x.OfType<Button>().Class("poster").Class(":pointerover").Descendant().OfType<Border>().Class("frame"))
        {
            Setters =
            {
                new Setter(Border.BoxShadowProperty, new DynamicResourceExtension("Lk.AccentShadowHover"))
            }
        });
        // Any Panel with the "quick" class inside a poster starts fully transparent and fades over
        // 180 ms.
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
        // Hover brings the quick panel to full opacity.
        Styles.Add(new Style(x => x.OfType<Button>().Class("poster").Class(":pointerover").Descendant().OfType<Panel>().Class("quick"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 1d)
            }
        });
        // The art image zooms over 400 ms, slower than the 220 ms lift, so the picture keeps
        // settling after the card has stopped moving.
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
        // Example: the 320x180 recent-card image grows to about 339x191 at 1.06. Its frame clips
        // to bounds, so the extra is cropped at the edges instead of spilling out.
        Styles.Add(new Style(x => x.OfType<Button>().Class("poster").Class(":pointerover").Descendant().OfType<Image>().Class("art"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.06)"))
            }
        });

        // Soft glow anchored at 20% across the top edge, reaching 80% of the width and 60% of the
        // height.
        var ambient = new RadialGradientBrush
        {
            Center = new RelativePoint(0.2, 0, RelativeUnit.Relative),
            GradientOrigin = new RelativePoint(0.2, 0, RelativeUnit.Relative),
            RadiusX = RelativeScalar.Parse("80%"),
            RadiusY = RelativeScalar.Parse("60%")
        };
        // Each stop is made on its own so that its Color can be bound to a resource and follow
        // accent changes.
        var ambientStart = new GradientStop { Offset = 0 };
        BindResource(ambientStart, GradientStop.ColorProperty, "Lk.AccentAmbient");
        ambient.GradientStops.Add(ambientStart);
        var ambientEnd = new GradientStop { Offset = 1 };
        BindResource(ambientEnd, GradientStop.ColorProperty, "Lk.AccentAmbientEnd");
        ambient.GradientStops.Add(ambientEnd);

        // The backdrop is the bottom layer; it ignores hit testing so pointer input goes to the
        // page above it.
        var backdrop = new Border
        {
            IsHitTestVisible = false,
            Background = ambient
        };

        var overline = new TextBlock { Classes = { "overline" } };
        // Upper makes the translated overline uppercase.
        SetText(overline, TextBlock.TextProperty, new TrExtension("library.overline") { Upper = true });

        // The title is built from inlines, so the count shares the title's line and baseline at a
        // smaller, fainter size.
        var title = new TextBlock
        {
            FontSize = 34,
            FontWeight = FontWeight.Bold,
            LetterSpacing = -0.6
        };
        BindResource(title, TextBlock.FontFamilyProperty, "Lk.Display");
        var titleRun = new Run();
        SetText(titleRun, Run.TextProperty, new TrExtension("library.title"));
        var countRun = new Run
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0
        };
        countRun.Bind(Run.TextProperty, LibraryBinding("GameCountText"));
        BindResource(countRun, TextElement.ForegroundProperty, "Lk.TextFaintBrush");
        title.Inlines!.Add(titleRun);
        // Two spaces separate the translated title from the count.
        title.Inlines.Add(new Run("  "));
        title.Inlines.Add(countRun);

        var heading = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Bottom,
            Children = { overline, title }
        };

        // One button per FilterChip, laid out in a horizontal row 6 apart.
        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildChipsPanel),
            ItemTemplate = new FuncDataTemplate<FilterChip>(BuildFilterChip)
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, LibraryBinding("FilterChips"));

        var sort = new ComboBox
        {
            MinWidth = 170,
            MinHeight = 34,
            Margin = new Thickness(8, 0, 0, 0)
        };
        // The sort options come from Shell.Sorts. SelectedItem binds two-way by default, so
        // picking an option writes back to Shell.Sort.
        sort.Bind(ItemsControl.ItemsSourceProperty, LibraryBinding("Sorts"));
        sort.Bind(SelectingItemsControl.SelectedItemProperty, LibraryBinding("Sort"));

        var tools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Bottom,
            Children = { chips, sort }
        };
        // The tools go in the Auto column at the right, and the heading takes the remaining star
        // width. They stay hidden until the library is ready.
        Grid.SetColumn(tools, 1);
        tools.Bind(Visual.IsVisibleProperty, LibraryBinding("IsLibraryReady"));

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { heading, tools }
        };

        // Skeleton cards, shown only while Shell.IsLoading is true. Their panel uses the same
        // spacing as the games grid, so the layout does not jump when real cards replace them.
        var placeholders = new ItemsControl
        {
            ItemsSource = Placeholders.Cards,
            ItemsPanel = new FuncTemplate<Panel?>(BuildPlaceholderPanel),
            ItemTemplate = new FuncDataTemplate<object>(BuildPlaceholderCard)
        };
        placeholders.Bind(Visual.IsVisibleProperty, LibraryBinding("IsLoading"));

        // At most one game is shown here; BuildFeatured draws it, and HasFeatured decides whether
        // the section takes up space at all.
        var featured = new ContentControl
        {
            ContentTemplate = new FuncDataTemplate<GameViewModel>(BuildFeatured)
        };
        featured.Bind(ContentControl.ContentProperty, LibraryBinding("Featured"));
        featured.Bind(Visual.IsVisibleProperty, LibraryBinding("HasFeatured"));

        var recentTitle = new TextBlock { Classes = { "h2" } };
        SetText(recentTitle, TextBlock.TextProperty, new TrExtension("library.recent"));
        // Recent games run in a single horizontal row, unlike the wrapping all-games grid.
        var recentItems = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildRecentPanel),
            ItemTemplate = new FuncDataTemplate<GameViewModel>(BuildRecentCard)
        };
        recentItems.Bind(ItemsControl.ItemsSourceProperty, LibraryBinding("RecentGames"));
        var recent = new StackPanel
        {
            Spacing = 16,
            Children = { recentTitle, recentItems }
        };
        recent.Bind(Visual.IsVisibleProperty, LibraryBinding("HasRecent"));

        var allTitle = new TextBlock { Classes = { "h2" } };
        SetText(allTitle, TextBlock.TextProperty, new TrExtension("library.all"));
        // Each game card comes from the markup's PosterTemplate, through BuildGameCard.
        var allItems = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildGamesPanel),
            ItemTemplate = new FuncDataTemplate<GameViewModel>(BuildGameCard)
        };
        allItems.Bind(ItemsControl.ItemsSourceProperty, LibraryBinding("VisibleGames"));
        var noMatch = new TextBlock { Classes = { "body" } };
        SetText(noMatch, TextBlock.TextProperty, new TrExtension("library.noMatch"));
        // The no-match text lives inside the all-games section, so it can show only while the
        // library is ready and the filters leave nothing visible.
        noMatch.Bind(Visual.IsVisibleProperty, LibraryBinding("NothingMatches"));
        var all = new StackPanel
        {
            Spacing = 16,
            Children = { allTitle, allItems, noMatch }
        };
        // Uses the same flag as the header tools, so the filters and the grid they act on appear
        // together.
        all.Bind(Visual.IsVisibleProperty, LibraryBinding("IsLibraryReady"));

        // Empty-library card: accent icon, title and body, capped at 560 wide.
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
        empty.Bind(Visual.IsVisibleProperty, LibraryBinding("IsLibraryEmpty"));

        // Error card: a 56x56 rounded badge holding the warning icon, a translated title, the
        // message from Shell.LibraryError, and a retry button.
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
        errorMessage.Bind(TextBlock.TextProperty, LibraryBinding("LibraryError"));

        var retryText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SetText(retryText, TextBlock.TextProperty, new TrExtension("action.retry"));
        // Same ancestor lookup as in BuildFilterChip: the label follows the Foreground of the
        // enclosing button, so "secondary" button styles recolour it.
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
        // Retry runs Shell.Retry.
        retry.Bind(Button.CommandProperty, LibraryBinding("Retry"));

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
        error.Bind(Visual.IsVisibleProperty, LibraryBinding("IsLibraryError"));

        // Children appear in this order. A section whose IsVisible is false takes no layout space,
        // so the 40px spacing falls only between the sections that are showing.
        var page = new StackPanel
        {
            Margin = new Thickness(40, 32, 40, 56),
            Spacing = 40,
            Classes = { "rise" },
            Children = { header, placeholders, featured, recent, all, empty, error }
        };

        // The backdrop and the scroller share one Panel cell. The backdrop sits outside the
        // ScrollViewer, so it stays fixed while the page scrolls over it.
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
    /// All page bindings go through the "Shell" property of the LibraryPage DataContext; a name
    /// that does not match silently leaves the target unset.
    /// </summary>
    private static Binding LibraryBinding(string property) => new($"Shell.{property}");

    /// <summary>
    /// Resolves the key from this view's place in the resource tree, not the target's. That also
    /// serves targets that are not in the tree themselves, such as the gradient stops, and the
    /// target follows later changes to the resource.
    /// </summary>
    private void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, this.GetResourceObservable(key));

    /// <summary>
    /// Lets a TrExtension be used from code: the value it provides is either a binding, which is
    /// attached, or a plain value, which is set directly.
    /// </summary>
    private static void SetText(AvaloniaObject target, AvaloniaProperty property, TrExtension text)
    {
        // The provided value decides which path runs below.
        var value = text.ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// The path data comes from a one-time lookup in the application's resources only. Later
    /// resource changes are not followed, and with no current Application the data is set to null.
    /// </summary>
    private static Icon CreateIcon(string resourceKey, double size)
    {
        var icon = new Icon { Size = size };
        icon[Icon.DataProperty] = Application.Current?.FindResource(resourceKey);
        return icon;
    }

    /// <summary>
    /// Poster template: a bare ContentPresenter whose Content follows the button's Content through
    /// a TemplateBinding. With no border in the template, the style's Background and Padding
    /// setters have nothing to draw into. Hover still registers because the presenter is the
    /// button's visual child.
    /// </summary>
    private static Control BuildPosterButton(Button button, INameScope scope)
    {
        var contentPresenter = new global::Avalonia.Controls.Presenters.ContentPresenter();
        {
            contentPresenter.Bind(
                global::Avalonia.Controls.Presenters.ContentPresenter.ContentProperty,
                new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentProperty));
        }

        return contentPresenter;
    }

    /// <summary>
    /// Values are set at Template priority, which outranks style setters but yields to local
    /// values.
    /// </summary>
    private static Panel BuildChipsPanel()
    {
        var stackPanel = new global::Avalonia.Controls.StackPanel();
        {
            stackPanel.SetValue(global::Avalonia.Controls.StackPanel.OrientationProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.Template);
        }

        {
            stackPanel.SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 6d, global::Avalonia.Data.BindingPriority.Template);
        }

        return stackPanel;
    }

    /// <summary>
    /// One chip per FilterChip: the "active" class follows IsActive, the command is the chip's
    /// Select, and the label is its Label.
    /// </summary>
    private static Control BuildFilterChip(FilterChip chip, INameScope scope)
    {
        var button = new global::Avalonia.Controls.Button();
        // The "filter" class, together with "active", is the hook for chip styling.
        button.Classes.Add("filter");

        {
            global::Avalonia.StyledElementExtensions.BindClass(button, "active", new Binding("IsActive"), null);
        }

        {
            button.Bind(global::Avalonia.Controls.Button.CommandProperty, new Binding("Select"));
        }

        {
            var textBlock = new global::Avalonia.Controls.TextBlock();
            button.Content = textBlock;
            textBlock.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new Binding("Label"));

            // The nearest Button above the TextBlock. The label therefore takes the
            // button's Foreground, so styles keyed on the "filter" and "active" classes
            // recolour the text too.
            textBlock.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            });
        }

        return button;
    }

    /// <summary>
    /// Wrapping grid with 24px between cards in a row and 32px between rows.
    /// </summary>
    private static Panel BuildGamesPanel()
    {
        var wrapPanel = new global::Avalonia.Controls.WrapPanel();
        {
            wrapPanel.SetValue(global::Avalonia.Controls.WrapPanel.ItemSpacingProperty, 24d, global::Avalonia.Data.BindingPriority.Template);
        }

        {
            wrapPanel.SetValue(global::Avalonia.Controls.WrapPanel.LineSpacingProperty, 32d, global::Avalonia.Data.BindingPriority.Template);
        }

        return wrapPanel;
    }

    /// <summary>
    /// A skeleton of one card: a 220x330 poster block and two text bars. Every part carries the
    /// "shimmer" class, and the same raised-surface brush is bound on all three.
    /// </summary>
    private static Control BuildPlaceholderCard(object card, INameScope scope)
    {
        var stackPanel = new global::Avalonia.Controls.StackPanel();
        stackPanel.Spacing = 12d;
        {
            var posterBlock = new global::Avalonia.Controls.Border();
            stackPanel.Children.Add(posterBlock);
            posterBlock.Width = 220d;
            posterBlock.Height = 330d;
            {
                // A resource observable follows later changes to the resource, such as a
                // theme switch, instead of copying its value once.
                posterBlock.Bind(global::Avalonia.Controls.Border.CornerRadiusProperty, posterBlock.GetResourceObservable("Lk.RadiusLarge"));
            }

            {
                posterBlock.Bind(global::Avalonia.Controls.Border.BackgroundProperty, posterBlock.GetResourceObservable("Lk.SurfaceRaisedBrush"));
            }

            posterBlock.Classes.Add("shimmer");

            var nameBar = new global::Avalonia.Controls.Border();
            stackPanel.Children.Add(nameBar);
            nameBar.Width = 140d;
            nameBar.Height = 14d;
            // A corner radius of half the height (7 of 14) turns the bar into a pill; the version
            // bar below uses 5 of 10 the same way.
            nameBar.CornerRadius = new global::Avalonia.CornerRadius(7d, 7d, 7d, 7d);
            {
                nameBar.Bind(global::Avalonia.Controls.Border.BackgroundProperty, nameBar.GetResourceObservable("Lk.SurfaceRaisedBrush"));
            }

            nameBar.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
            nameBar.Classes.Add("shimmer");

            var versionBar = new global::Avalonia.Controls.Border();
            stackPanel.Children.Add(versionBar);
            versionBar.Width = 90d;
            versionBar.Height = 10d;
            versionBar.CornerRadius = new global::Avalonia.CornerRadius(5d, 5d, 5d, 5d);
            {
                versionBar.Bind(global::Avalonia.Controls.Border.BackgroundProperty, versionBar.GetResourceObservable("Lk.SurfaceRaisedBrush"));
            }

            versionBar.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
            versionBar.Classes.Add("shimmer");
        }

        return stackPanel;
    }

    /// <summary>
    /// Horizontal row 20 apart at Template priority, so local values can still override it.
    /// </summary>
    private static Panel BuildRecentPanel()
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        panel.SetValue(StackPanel.SpacingProperty, 20d, BindingPriority.Template);
        return panel;
    }

    /// <summary>
    /// A recent game as a 320x180 landscape tile that runs the game's Primary command. The
    /// "poster", "frame" and "art" classes are the hooks the hover styles look for.
    /// </summary>
    private static Control BuildRecentCard(GameViewModel game, INameScope scope)
    {
        var button = new Button();
        button.Classes.Add("poster");
        button.Bind(Button.CommandProperty, new Binding("Primary"));

        var frame = new Border
        {
            Width = 320d,
            Height = 180d
        };
        frame.Classes.Add("frame");
        button.Content = frame;
        frame.Bind(Border.CornerRadiusProperty, frame.GetResourceObservable("Lk.RadiusLarge"));
        // Clipping keeps the zoomed art and the shade inside the rounded frame.
        frame.ClipToBounds = true;
        frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable("Lk.SurfaceRaisedBrush"));

        // A plain Panel stacks its children in one cell: the art at the bottom, then the shade,
        // then the caption.
        var layers = new Panel();
        frame.Child = layers;

        var art = new Image();
        art.Classes.Add("art");
        art.Bind(Image.SourceProperty, new Binding("FirstSlide"));
        art.Stretch = Stretch.UniformToFill;
        // High-quality scaling, since the slide is resized to fill the tile.
        RenderOptions.SetBitmapInterpolationMode(art, BitmapInterpolationMode.HighQuality);
        layers.Children.Add(art);

        // Vertical gradient whose first stop sits at 0.35. The top 35% keeps the first colour,
        // which then blends to the second colour at the bottom, behind the caption.
        var shade = new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0d, 1d, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0x00000000), 0.35),
                    new GradientStop(Color.FromUInt32(0xD9000000), 1d)
                }
            }
        };
        layers.Children.Add(shade);

        // The caption is pinned to the bottom, 16px in from the sides and 14px up.
        var caption = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(16d, 0d, 16d, 14d),
            Spacing = 2d
        };
        layers.Children.Add(caption);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.FontSize = 16d;
        title.FontWeight = FontWeight.Bold;
        title.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
        caption.Children.Add(title);

        var subtitle = new TextBlock();
        subtitle.Bind(TextBlock.TextProperty, new Binding("LastPlayedText"));
        subtitle.FontSize = 12d;
        subtitle.Foreground = new ImmutableSolidColorBrush(0xCCFFFFFF);
        caption.Children.Add(subtitle);

        return button;
    }

    /// <summary>
    /// Matches BuildGamesPanel so the skeleton lines up with the real grid. Example: at 960px
    /// available width, four 220px cards need 4x220+3x24 = 952 and fit on a row, while five would
    /// need 1196.
    /// </summary>
    private static Panel BuildPlaceholderPanel()
    {
        var panel = new WrapPanel();
        panel.SetValue(WrapPanel.ItemSpacingProperty, 24d, BindingPriority.Template);
        panel.SetValue(WrapPanel.LineSpacingProperty, 32d, BindingPriority.Template);
        return panel;
    }

    /// <summary>One poster of the all-games grid, from the markup's PosterTemplate.</summary>
    private Control? BuildGameCard(GameViewModel game, INameScope scope) =>
        ((IDataTemplate)Resources["PosterTemplate"]!).Build(game);

    /// <summary>The featured game: its first slide wide, with name, tagline and the primary action.</summary>
    private Control BuildFeatured(GameViewModel game, INameScope scope)
    {
        // The featured slide fills the tile and is cropped as needed; unlike the recent card, it
        // has no "art" class, so the hover zoom does not apply.
        var art = new Image { Stretch = Stretch.UniformToFill };
        art.Bind(Image.SourceProperty, new Binding("FirstSlide"));
        RenderOptions.SetBitmapInterpolationMode(art, BitmapInterpolationMode.HighQuality);
        // Horizontal gradient: the first colour at the left edge blends to the second by 70%
        // across, behind the text block at the bottom left.
        var shade = new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1d, 0d, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.FromUInt32(0xD9000000), 0), new GradientStop(Color.FromUInt32(0x00000000), 0.7) }
            }
        };
        var name = new TextBlock { FontSize = 30, FontWeight = FontWeight.Bold, Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF) };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var tagline = new TextBlock { FontSize = 14, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left, TextWrapping = TextWrapping.Wrap, Foreground = new ImmutableSolidColorBrush(0xCCFFFFFF) };
        tagline.Bind(TextBlock.TextProperty, new Binding("Tagline"));
        // The primary action is its own button inside the tile, bound to Primary, while the
        // surrounding tile runs OpenPage.
        var primary = new Button { Classes = { "primary" }, HorizontalAlignment = HorizontalAlignment.Left, MinHeight = 44, Margin = new Thickness(0, 8, 0, 0) };
        primary.Bind(Button.CommandProperty, new Binding("Primary"));
        primary.Bind(ContentControl.ContentProperty, new Binding("PrimaryLabel"));
        // The text block sits at the bottom of the tile with 40px margins.
        var text = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(40),
            VerticalAlignment = VerticalAlignment.Bottom,
            Children = { name, tagline, primary }
        };
        // The "poster" class gives the tile the hover lift and frame shadow; Stretch makes it span
        // the page width.
        var open = new Button { Classes = { "poster" }, HorizontalAlignment = HorizontalAlignment.Stretch };
        open.Bind(Button.CommandProperty, new Binding("OpenPage"));
        // Only the height is fixed; the width follows the stretched button.
        var frame = new Border { Classes = { "frame" }, Height = 340, ClipToBounds = true, Child = new Panel { Children = { art, shade, text } } };
        // Resources resolve from this view through BindResource, unlike the recent card, which
        // resolves them from its own frame.
        BindResource(frame, Border.CornerRadiusProperty, "Lk.RadiusLarge");
        BindResource(frame, Border.BackgroundProperty, "Lk.SurfaceRaisedBrush");
        open.Content = frame;
        // The tile takes the featured game's accent once it is in the tree.
        open.Loaded += OnFeaturedLoaded;
        // The tile goes back to the ContentControl, and OnFeaturedLoaded fires once it is
        // attached.
        return open;
    }
}
