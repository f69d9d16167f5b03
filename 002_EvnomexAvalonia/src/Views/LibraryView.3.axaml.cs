using System;
using System.ComponentModel;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
namespace Evnomex.Avalonia.Views
{
    public partial class LibraryView : global::Avalonia.Controls.UserControl
    {
        private static global::System.Action<object> Populate_1;

        static void Populate(LibraryView view)
        {
            // A preset delegate replaces the built-in population entirely, and the fallback below
            // never runs.
            if (Populate_1 != null)
            {
                Populate_1(view);
                return;
            }

            // A null parent provider gives a root provider with no outer root object, so
            // CreateContext leaves RootObject unset.
            Populate_2(global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
        }

        private partial class XamlClosure_8
        {
            public static object Build_1(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                // IntermediateRoot is assigned before initialization so anything provided during
                // the build can reach the element under construction.
                var root = new global::Avalonia.Controls.Presenters.ContentPresenter();
                context.IntermediateRoot = root;
                var contentPresenter = root;
                ((global::System.ComponentModel.ISupportInitialize)(root)).BeginInit();
                {
                    // This shows whatever the templated ContentControl holds as its Content. It
                    // follows later changes to that property.
                    contentPresenter.Bind(
                        global::Avalonia.Controls.Presenters.ContentPresenter.ContentProperty,
                        new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentProperty).ProvideValue());
                }

                ((global::System.ComponentModel.ISupportInitialize)(root)).EndInit();
                return root;
            }

            public static global::CompiledAvaloniaXaml.XamlIlContext.Context<LibraryView> CreateContext(global::System.IServiceProvider serviceProvider)
            {
                var context = new global::CompiledAvaloniaXaml.XamlIlContext.Context<LibraryView>(
                    serviceProvider,
                    new object[] { global::CompiledAvaloniaXaml.NamespaceInfo.LibraryViewAxaml.Singleton },
                    "avares://Evnomex.Avalonia/Views/LibraryView.axaml");
                {
                    var parentRootProvider = serviceProvider?.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider));
                    if (parentRootProvider is not null)
                    {
                        var rootObject = ((global::Avalonia.Markup.Xaml.IRootObjectProvider)parentRootProvider).RootObject;
                        // The hard cast means a parent root object that is not a LibraryView
                        // throws InvalidCastException rather than leaving RootObject unset. With
                        // no parent root provider, RootObject stays unassigned.
                        context.RootObject = (LibraryView)rootObject;
                    }
                }
                return context;
            }

            public static object Build_2(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                var root = new global::Avalonia.Controls.StackPanel();
                context.IntermediateRoot = root;
                var stackPanel = root;
                ((global::System.ComponentModel.ISupportInitialize)(root)).BeginInit();
                {
                    global::Avalonia.StyledProperty<global::Avalonia.Layout.Orientation> targetProperty = global::Avalonia.Controls.StackPanel.OrientationProperty;
                    // Template priority ranks below a local value, so a value set directly on the
                    // panel still overrides this orientation.
                    stackPanel.SetValue(targetProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.Template);
                }

                {
                    global::Avalonia.StyledProperty<double> targetProperty = global::Avalonia.Controls.StackPanel.SpacingProperty;
                    stackPanel.SetValue(targetProperty, 6d, global::Avalonia.Data.BindingPriority.Template);
                }

                ((global::System.ComponentModel.ISupportInitialize)(root)).EndInit();
                return root;
            }

            public static object Build_3(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                var root = new global::Avalonia.Controls.Button();
                context.IntermediateRoot = root;
                var button = root;
                ((global::System.ComponentModel.ISupportInitialize)(root)).BeginInit();
                context.PushParent(button);
                button.Classes.Add("filter");

                {
                    var activeExtension = new CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder()
                            .Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ActiveClassSourceProperty(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                            .Build());
                    // The target is set only around ProvideValue so the extension knows it is
                    // feeding the "active" class. It is cleared straight after so the next
                    // extension does not see a stale target.
                    context.ProvideTargetProperty = "class:active";
                    var activeBinding = activeExtension.ProvideValue((global::System.IServiceProvider)context);
                    context.ProvideTargetProperty = null;
                    // The class is added while the bound value is true and removed otherwise. It
                    // is not set once at build time.
                    global::Avalonia.StyledElementExtensions.BindClass(button, "active", activeBinding, null);
                }

                {
                    var commandExtension = new CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder()
                            .Property(global::CompiledAvaloniaXaml.XamlIlHelpers.CommandSourceProperty(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                            .Build());
                    context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
                    var commandBinding = commandExtension.ProvideValue((global::System.IServiceProvider)context);
                    context.ProvideTargetProperty = null;
                    button.Bind(global::Avalonia.Controls.Button.CommandProperty, commandBinding);
                }

                {
                    var textBlock = new global::Avalonia.Controls.TextBlock();
                    ((global::System.ComponentModel.ISupportInitialize)(textBlock)).BeginInit();
                    button.Content = textBlock;
                    // The TextBlock must be pushed before its bindings are provided, so the
                    // ancestor lookup below starts from it and finds this button.
                    context.PushParent(textBlock);

                    var textExtension = new CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder()
                            .Property(global::CompiledAvaloniaXaml.XamlIlHelpers.TextSourceProperty(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                            .Build());
                    context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                    var textBinding = textExtension.ProvideValue((global::System.IServiceProvider)context);
                    context.ProvideTargetProperty = null;
                    textBlock.Bind(global::Avalonia.Controls.TextBlock.TextProperty, textBinding);

                    // Ancestor level 0 means the nearest Button above the TextBlock. The label
                    // therefore takes the button's Foreground, so styles keyed on the "filter" and
                    // "active" classes recolour the text too.
                    var foregroundExtension = new CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder()
                            .Ancestor(typeof(global::Avalonia.Controls.Button), 0)
                            .Property(global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                            .Build());
                    context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                    var foregroundBinding = foregroundExtension.ProvideValue((global::System.IServiceProvider)context);
                    context.ProvideTargetProperty = null;
                    textBlock.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, foregroundBinding);

                    // PushParent and PopParent calls must stay balanced. An extra or missing pop
                    // would shift the parent stack seen by every later binding in this builder.
                    context.PopParent();
                    ((global::System.ComponentModel.ISupportInitialize)(textBlock)).EndInit();
                }

                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(root)).EndInit();
                return root;
            }

            public static object Build_4(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                var root = new global::Avalonia.Controls.WrapPanel();
                context.IntermediateRoot = root;
                var wrapPanel = root;
                ((global::System.ComponentModel.ISupportInitialize)(root)).BeginInit();
                {
                    global::Avalonia.StyledProperty<double> targetProperty = global::Avalonia.Controls.WrapPanel.ItemSpacingProperty;
                    // ItemSpacing is the 24 px horizontal gap between cards in a row. LineSpacing
                    // below is the 32 px gap between wrapped rows.
                    wrapPanel.SetValue(targetProperty, 24d, global::Avalonia.Data.BindingPriority.Template);
                }

                {
                    global::Avalonia.StyledProperty<double> targetProperty = global::Avalonia.Controls.WrapPanel.LineSpacingProperty;
                    wrapPanel.SetValue(targetProperty, 32d, global::Avalonia.Data.BindingPriority.Template);
                }

                ((global::System.ComponentModel.ISupportInitialize)(root)).EndInit();
                return root;
            }

            public static object Build_5(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                var root = new global::Avalonia.Controls.StackPanel();
                context.IntermediateRoot = root;
                var stackPanel = root;
                ((global::System.ComponentModel.ISupportInitialize)(root)).BeginInit();
                context.PushParent(stackPanel);
                // The placeholder stacks to 330 + 12 + 14 + 12 + 10 = 378 px tall and is as wide
                // as its 220 px poster block.
                stackPanel.Spacing = 12d;
                {
                    var border = new global::Avalonia.Controls.Border();
                    ((global::System.ComponentModel.ISupportInitialize)(border)).BeginInit();
                    // The child is added before its properties are set. BeginInit defers
                    // initialization until EndInit, so the order does not trigger early layout
                    // with defaults.
                    stackPanel.Children.Add(border);
                    context.PushParent(border);
                    border.Width = 220d;
                    border.Height = 330d;
                    {
                        global::Avalonia.StyledProperty<global::Avalonia.CornerRadius> targetProperty = global::Avalonia.Controls.Border.CornerRadiusProperty;
                        context.ProvideTargetProperty = targetProperty;
                        // A dynamic resource follows later changes to the resource, such as a
                        // theme switch, instead of copying its value once.
                        var radiusBinding = new DynamicResourceExtension("Lk.RadiusLarge").ProvideValue((global::System.IServiceProvider)context);
                        context.ProvideTargetProperty = null;
                        border.Bind(targetProperty, radiusBinding);
                    }

                    {
                        global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> targetProperty = global::Avalonia.Controls.Border.BackgroundProperty;
                        context.ProvideTargetProperty = targetProperty;
                        var backgroundBinding = new DynamicResourceExtension("Lk.SurfaceRaisedBrush").ProvideValue((global::System.IServiceProvider)context);
                        context.ProvideTargetProperty = null;
                        border.Bind(targetProperty, backgroundBinding);
                    }

                    // The "shimmer" class is what the loading-effect style targets. Each
                    // placeholder block carries it individually.
                    border.Classes.Add("shimmer");
                    context.PopParent();
                    ((global::System.ComponentModel.ISupportInitialize)(border)).EndInit();

                    var border_1 = new global::Avalonia.Controls.Border();
                    ((global::System.ComponentModel.ISupportInitialize)(border_1)).BeginInit();
                    stackPanel.Children.Add(border_1);
                    context.PushParent(border_1);
                    border_1.Width = 140d;
                    border_1.Height = 14d;
                    // A radius of half the 14 px height (7) gives the bar fully rounded ends. The
                    // 10 px bar below uses 5 for the same reason.
                    border_1.CornerRadius = new global::Avalonia.CornerRadius(7d, 7d, 7d, 7d);
                    {
                        global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> targetProperty = global::Avalonia.Controls.Border.BackgroundProperty;
                        context.ProvideTargetProperty = targetProperty;
                        var backgroundBinding = new DynamicResourceExtension("Lk.SurfaceRaisedBrush").ProvideValue((global::System.IServiceProvider)context);
                        context.ProvideTargetProperty = null;
                        border_1.Bind(targetProperty, backgroundBinding);
                    }

                    // Without this, the fixed-width bar would be centred inside the 220 px wide
                    // stack instead of lining up with the card's left edge.
                    border_1.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                    border_1.Classes.Add("shimmer");
                    context.PopParent();
                    ((global::System.ComponentModel.ISupportInitialize)(border_1)).EndInit();

                    var border_2 = new global::Avalonia.Controls.Border();
                    ((global::System.ComponentModel.ISupportInitialize)(border_2)).BeginInit();
                    stackPanel.Children.Add(border_2);
                    context.PushParent(border_2);
                    border_2.Width = 90d;
                    border_2.Height = 10d;
                    border_2.CornerRadius = new global::Avalonia.CornerRadius(5d, 5d, 5d, 5d);
                    {
                        global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> targetProperty = global::Avalonia.Controls.Border.BackgroundProperty;
                        context.ProvideTargetProperty = targetProperty;
                        var backgroundBinding = new DynamicResourceExtension("Lk.SurfaceRaisedBrush").ProvideValue((global::System.IServiceProvider)context);
                        context.ProvideTargetProperty = null;
                        border_2.Bind(targetProperty, backgroundBinding);
                    }

                    border_2.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                    border_2.Classes.Add("shimmer");
                    context.PopParent();
                    ((global::System.ComponentModel.ISupportInitialize)(border_2)).EndInit();
                }

                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(root)).EndInit();
                return root;
            }
        }
    }
}
