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
    /// <summary>
    /// Row for a pending invite: avatar with a presence dot, the person's
    /// activity, and Join / Decline buttons bound to the row's data context.
    /// </summary>
    private static Control BuildInviteRow(IServiceProvider services)
    {
        var row = new Border
        {
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 6),
        };
        row.Classes.Add("inset");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        row.Child = grid;

        // The host Panel stacks avatar and dot in the same 34x34 cell, which lets the dot's
        // Right/Bottom alignment pin it to the avatar's corner.
        var avatarHost = new Panel { Width = 34, Height = 34 };
        grid.Children.Add(avatarHost);

        var avatar = new PersonAvatar
        {
            Width = 34,
            Height = 34,
            VerticalAlignment = VerticalAlignment.Center,
        };
        avatarHost.Children.Add(avatar);
        SetMarkupValue(avatar, PersonAvatar.BackgroundProperty,
            new DynamicResourceExtension("Lk.AccentSoftBrush").ProvideValue(services));
        avatar.Bind(PersonAvatar.InitialProperty, new Binding("Initial"));
        avatar.Bind(PersonAvatar.PictureUrlProperty, new Binding("PictureUrl"));

        // Presence dot in the avatar's bottom-right corner.
        var presenceDot = new Ellipse
        {
            Width = 12,
            Height = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            StrokeThickness = 3,
        };
        avatarHost.Children.Add(presenceDot);
        // The stroke uses the raised-surface brush, presumably the row background, so the 3px ring
        // separates the dot from the avatar underneath.
        SetMarkupValue(presenceDot, Shape.StrokeProperty,
            new DynamicResourceExtension("Lk.SurfaceRaisedBrush").ProvideValue(services));
        presenceDot.Bind(Visual.IsVisibleProperty, new Binding("ShowPresence"));
        // Each class is toggled by its own boolean, so styles assume the view model sets exactly
        // one of these at a time; if two are true, whichever style wins decides the colour.
        presenceDot.BindClass("inGame", new Binding("IsInGame"), null);
        presenceDot.BindClass("online", new Binding("IsOnline"), null);
        presenceDot.BindClass("away", new Binding("IsAway"), null);
        presenceDot.BindClass("offline", new Binding("IsOffline"), null);

        var activity = new PersonActivityView
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(activity, 1);
        grid.Children.Add(activity);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // Actions sit under the activity in column 1, row 1, so they align with the text rather
        // than spanning the avatar column.
        Grid.SetColumn(actions, 1);
        Grid.SetRow(actions, 1);
        grid.Children.Add(actions);

        var joinButton = new Button
        {
            MinHeight = 32,
            Padding = new Thickness(12, 0, 12, 0),
        };
        joinButton.Classes.Add("accentPill");
        joinButton.Bind(Button.CommandProperty, new Binding("JoinCommand"));
        actions.Children.Add(joinButton);

        var joinLabel = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
        };
        SetMarkupValue(joinLabel, TextBlock.TextProperty,
            new TrExtension("invite.join").ProvideValue(services));
        // The label takes its colour from the enclosing Button's Foreground, so the "accentPill"
        // class styling decides the text colour; a local Foreground here would override that.
        joinLabel.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
        });
        joinButton.Content = joinLabel;

        var declineButton = new Button();
        declineButton.Classes.Add("icon");
        declineButton.Classes.Add("small");
        declineButton.Bind(Button.CommandProperty, new Binding("DeclineCommand"));
        SetMarkupValue(declineButton, ToolTip.TipProperty,
            new TrExtension("friends.decline").ProvideValue(services));
        actions.Children.Add(declineButton);

        // The icon's geometry is looked up once with StaticResource; it won't follow later
        // resource changes the way the dynamic brushes do.
        var closeIcon = new Icon { Size = 14 };
        SetMarkupValue(closeIcon, Icon.DataProperty,
            new StaticResourceExtension("Icon.Close").ProvideValue(services));
        declineButton.Content = closeIcon;

        return row;
    }

    /// <summary>Applies a markup-extension result: bindings are bound, plain values set.</summary>
    private static void SetMarkupValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // A DynamicResourceExtension or TrExtension may yield a binding rather than a value;
        // binding it keeps the property following theme or language changes, while SetValue would
        // only store the binding object.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
