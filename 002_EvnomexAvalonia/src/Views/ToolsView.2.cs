using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Evnomex.Avalonia.Views;

public partial class ToolsView : UserControl
{
    private static class Templates
    {
        public static IControlTemplate Chip { get; } = new FuncControlTemplate((parent, scope) =>
        {
            var content = new ContentPresenter
            {
                Name = "PART_Content",
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
                [!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            var background = new Border
            {
                Name = "PART_Bg",
                [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                CornerRadius = new CornerRadius(10.0),
                Transitions = new Transitions
                {
                    new BrushTransition
                    {
                        // Background changes fade over 120 ms instead of switching at once.
                        Property = Border.BackgroundProperty,
                        Duration = TimeSpan.FromMilliseconds(120.0)
                    }
                },
                Child = content
            };

            var ring = new Border
            {
                Name = "PART_Ring",
                CornerRadius = new CornerRadius(10.0),
                BorderThickness = new Thickness(2.0),
                IsVisible = false
            };
            // Binding to the resource observable rather than reading the resource once lets the
            // ring follow the resource when it changes. The ring starts hidden, so something else
            // has to set IsVisible for it to show.
            ring.Bind(Border.BorderBrushProperty, ring.GetResourceObservable("Lk.AccentBrush"));

            // The bar starts at opacity 0 and the opacity transition below makes any later change
            // fade over 150 ms rather than jump.
            var bar = new Border
            {
                Name = "PART_Bar",
                Width = 3.0,
                Height = 24.0,
                CornerRadius = new CornerRadius(2.0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(3.0, 0.0, 0.0, 0.0),
                Opacity = 0.0,
                Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(150.0)
                    }
                }
            };
            // Same resource as the ring, so the bar and ring always share one accent.
            bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("Lk.AccentBrush"));

            // These names must match each part's Name; lookups by name in the template scope find
            // only what is registered here.
            scope.Register("PART_Bg", background);
            scope.Register("PART_Content", content);
            scope.Register("PART_Ring", ring);
            scope.Register("PART_Bar", bar);

            // Children draw in order, so the ring paints over the background and the bar paints
            // over both, hugging the left edge.
            return new Panel
            {
                Children = { background, ring, bar }
            };
        });

        public static IControlTemplate Presenter { get; } = new FuncControlTemplate((parent, scope) =>
            new ContentPresenter
            {
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                Background = new ImmutableSolidColorBrush(16777215u),
                [!ContentPresenter.ForegroundProperty] = new TemplateBinding(TemplatedControl.ForegroundProperty)
            });

        public static ITemplate<Panel?> FilterPanel { get; } = new FuncTemplate<Panel?>(() =>
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6.0 });

        /// <summary>
        /// The data item is expected to expose Label, Active, Command, HasCount and CountDisplay; a
        /// missing property leaves its binding unset.
        /// </summary>
        public static IDataTemplate FilterItem { get; } = new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button();
            button.Classes.Add("filter");
            // The "active" class is on exactly while the item's Active is true.
            button.BindClass("active", new Binding("Active"), null);
            button.Bind(Button.CommandProperty, new Binding("Command"));
            button.MinHeight = 30.0;
            // The content is a panel rather than plain text, so the automation name is taken from
            // Label.
            button.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            button.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7.0,
                Children =
                {
                    new TextBlock
                    {
                        // The label's colour follows the enclosing Button's Foreground, so the
                        // button's styles drive the text colour.
                        [!TextBlock.TextProperty] = new Binding("Label"),
                        [!TextBlock.ForegroundProperty] = new Binding("Foreground")
                        {
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                            {
                                AncestorType = typeof(Button)
                            }
                        },
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new Border
                    {
                        Classes = { "count" },
                        [!Visual.IsVisibleProperty] = new Binding("HasCount"),
                        Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("CountDisplay") }
                    }
                }
            };
            return button;
        });
    }
}
