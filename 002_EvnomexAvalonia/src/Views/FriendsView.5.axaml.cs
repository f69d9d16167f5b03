using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Evnomex.Avalonia.Controls;
using Evnomex.Avalonia.Localization;

namespace Evnomex.Avalonia.Views;

public partial class FriendsView : global::Avalonia.Controls.UserControl
{
    private partial class XamlClosure_4
    {
        /// <summary>
        /// Builds one friends-list row; the serviceProvider must be the XAML context, since the Tr
        /// and StaticResource lookups below resolve through it.
        /// </summary>
        public static object Build_6(IServiceProvider serviceProvider)
        {
            // Columns are avatar (Auto), activity text (* takes the leftover width) and action
            // buttons (Auto), so long activity text shrinks before the buttons do.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                MinHeight = 64,
                Margin = new Thickness(0, 0, 0, 8),
            };

            var avatar = new PersonAvatar
            {
                Width = 38,
                Height = 38,
            };
            grid.Children.Add(avatar);
            // Bound through a resource observable rather than read once, so the brush follows
            // theme changes while the row is alive.
            avatar.Bind(PersonAvatar.BackgroundProperty, avatar.GetResourceObservable("Lk.AccentSoftBrush"));
            avatar.Bind(PersonAvatar.InitialProperty, new Binding("Initial"));
            avatar.Bind(PersonAvatar.PictureUrlProperty, new Binding("PictureUrl"));

            var infoPanel = new StackPanel
            {
                Margin = new Thickness(12, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(infoPanel, 1);
            grid.Children.Add(infoPanel);
            infoPanel.Children.Add(new PersonActivityView());

            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(actionsPanel, 2);
            grid.Children.Add(actionsPanel);
            // The whole accept/decline pair hides together; "IsVisible" is read from the row's
            // data context, so only pending requests should set it true.
            actionsPanel.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

            var acceptButton = new Button();
            acceptButton.Classes.Add("accentSmall");
            actionsPanel.Children.Add(acceptButton);
            acceptButton.Bind(Button.CommandProperty, new Binding("AcceptCommand"));
            // Tooltip text is resolved once here from the "friends.accept" key.
            ToolTip.SetTip(acceptButton, new TrExtension("friends.accept").ProvideValue(serviceProvider));
            var acceptIcon = new Icon
            {
                Size = 15,
                Thickness = 2.2,
            };
            // Icon geometry is looked up as a static resource, so it must exist in scope when the
            // row is built.
            acceptIcon.SetValue(Icon.DataProperty, new StaticResourceExtension("Icon.Check").ProvideValue(serviceProvider));
            acceptButton.Content = acceptIcon;

            var declineButton = new Button();
            declineButton.Classes.Add("icon");
            declineButton.Classes.Add("small");
            actionsPanel.Children.Add(declineButton);
            declineButton.Bind(Button.CommandProperty, new Binding("DeclineCommand"));
            ToolTip.SetTip(declineButton, new TrExtension("friends.decline").ProvideValue(serviceProvider));
            var declineIcon = new Icon
            {
                Size = 14,
            };
            declineIcon.SetValue(Icon.DataProperty, new StaticResourceExtension("Icon.Close").ProvideValue(serviceProvider));
            declineButton.Content = declineIcon;

            return grid;
        }
    }
}
