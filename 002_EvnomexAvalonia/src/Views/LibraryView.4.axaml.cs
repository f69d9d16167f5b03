using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using System;

namespace Evnomex.Avalonia.Views;

public partial class LibraryView : global::Avalonia.Controls.UserControl
{
    private partial class XamlClosure_8
    {
        public static object Build_7(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 20d, BindingPriority.Template);
            return panel;
        }

        public static object Build_8(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("poster");
            button.Bind(Button.CommandProperty, new Binding("LaunchCommand"));

            var frame = new Border
            {
                Width = 320d,
                Height = 180d
            };
            frame.Classes.Add("frame");
            button.Content = frame;
            // A resource observable follows theme changes instead of keeping the first value
            // looked up.
            frame.Bind(Border.CornerRadiusProperty, frame.GetResourceObservable("Lk.RadiusLarge"));
            // Keeps the cropped art from spilling past the frame.
            frame.ClipToBounds = true;
            frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable("Lk.SurfaceRaisedBrush"));

            var layers = new Panel();
            frame.Child = layers;

            var art = new Image();
            art.Classes.Add("art");
            art.Bind(Image.SourceProperty, new Binding("Artwork"));
            // UniformToFill scales the art to cover the whole 320x180 frame and crops the
            // overflow, e.g. a 600x900 cover becomes 320x480 with 300 px cut away.
            art.Stretch = Stretch.UniformToFill;
            RenderOptions.SetBitmapInterpolationMode(art, BitmapInterpolationMode.HighQuality);
            layers.Children.Add(art);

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
            // Panel children draw in the order added, so the shade must come after the art and
            // before the caption.
            layers.Children.Add(shade);

            var caption = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(16d, 0d, 16d, 14d),
                Spacing = 2d
            };
            layers.Children.Add(caption);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            title.FontSize = 16d;
            title.FontWeight = FontWeight.Bold;
            title.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
            caption.Children.Add(title);

            var subtitle = new TextBlock();
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitle.FontSize = 12d;
            subtitle.Foreground = new ImmutableSolidColorBrush(0xCCFFFFFF);
            caption.Children.Add(subtitle);

            return button;
        }

        public static object Build_9(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            // Template priority lets a local value set later override these spacings.
            panel.SetValue(WrapPanel.ItemSpacingProperty, 24d, BindingPriority.Template);
            panel.SetValue(WrapPanel.LineSpacingProperty, 32d, BindingPriority.Template);
            return panel;
        }
    }
}
