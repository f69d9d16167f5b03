using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Evnomex.Avalonia.Controls;
using Evnomex.Avalonia.Localization;

namespace Evnomex.Avalonia.Views;

public partial class FriendsView : UserControl
{
    private partial class XamlClosure_4
    {
        /// <summary>
        /// Builds one friend row per call. Every binding is relative to the row's DataContext, so
        /// the item must expose Initial, PictureUrl, DisplayName, StatusText, the four presence
        /// flags and RemoveCommand and BlockCommand.
        /// </summary>
        public static object Build_1(IServiceProvider serviceProvider)
        {
            // A transparent background, rather than a null one, makes the empty parts of the row
            // hit-testable for hover styles on "friendRow".
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0, 0, 0, 2),
                Background = Brushes.Transparent
            };
            row.Classes.Add("friendRow");

            // Avatar with presence indicator
            var avatarHost = new Panel
            {
                Width = 38,
                Height = 38
            };
            row.Children.Add(avatarHost);

            var avatar = new PersonAvatar();
            avatarHost.Children.Add(avatar);
            avatar.Bind(PersonAvatar.BackgroundProperty, avatar.GetResourceObservable("Lk.SurfaceHoverBrush"));
            avatar.Bind(PersonAvatar.InitialProperty, new Binding("Initial"));
            avatar.Bind(PersonAvatar.PictureUrlProperty, new Binding("PictureUrl"));

            // The negative right and bottom margins push the dot one pixel past the 38-pixel
            // avatar edge. Its 2.5 stroke in the surface brush reads as a cut-out ring against the
            // row background.
            var presenceDot = new Ellipse
            {
                Width = 12,
                Height = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -1, -1)
            };
            avatarHost.Children.Add(presenceDot);
            presenceDot.Bind(Shape.StrokeProperty, presenceDot.GetResourceObservable("Lk.SurfaceBrush"));
            presenceDot.StrokeThickness = 2.5;
            // Each flag toggles its own class independently. If two flags are true at once, the
            // style defined later for those classes decides the dot colour.
            presenceDot.BindClass("inGame", new Binding("IsInGame"), null);
            presenceDot.BindClass("online", new Binding("IsOnline"), null);
            presenceDot.BindClass("away", new Binding("IsAway"), null);
            presenceDot.BindClass("offline", new Binding("IsOffline"), null);

            // Name and status
            var textStack = new StackPanel
            {
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1
            };
            Grid.SetColumn(textStack, 1);
            row.Children.Add(textStack);

            var nameText = new TextBlock();
            textStack.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            nameText.FontSize = 14;
            nameText.FontWeight = FontWeight.SemiBold;

            var statusText = new TextBlock();
            textStack.Children.Add(statusText);
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusText.FontSize = 12;
            // The status line trims with an ellipsis while the name does not, so a long status
            // cannot push the action buttons out of the Auto column.
            statusText.TextTrimming = TextTrimming.CharacterEllipsis;
            statusText.Bind(TextBlock.ForegroundProperty, statusText.GetResourceObservable("Lk.TextFaintBrush"));
            // The foreground is set locally to the faint brush. That local value outranks style
            // setters, so the "accent" class can only recolour the text if its style targets
            // something other than Foreground.
            statusText.BindClass("accent", new Binding("IsInGame"), null);

            // Row actions
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2
            };
            Grid.SetColumn(actions, 2);
            actions.Classes.Add("rowActions");
            actions.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(actions);

            actions.Children.Add(CreateActionButton("RemoveCommand", "friends.remove", "Icon.Trash"));
            actions.Children.Add(CreateActionButton("BlockCommand", "friends.block", "Icon.Block"));

            return row;

            Button CreateActionButton(string commandPath, string tipKey, string iconKey)
            {
                var button = new Button();
                button.Classes.Add("icon");
                button.Classes.Add("small");
                button.Bind(Button.CommandProperty, new Binding(commandPath));
                // The tooltip and icon are resolved once, when the row is built, through the
                // supplied service provider. They are not live bindings.
                ToolTip.SetTip(button, new TrExtension(tipKey).ProvideValue(serviceProvider));

                var icon = new Icon();
                button.Content = icon;
                icon.SetValue(Icon.DataProperty, new StaticResourceExtension(iconKey).ProvideValue(serviceProvider));
                icon.Size = 14;

                return button;
            }
        }
    }
}
