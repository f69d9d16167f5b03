namespace Evnomex.Avalonia.Views;

using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Data;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using Evnomex.Avalonia.Controls;
using Evnomex.Avalonia.Localization;

/// <summary>Friends tab.</summary>
public partial class FriendsView : UserControl
{
    public FriendsView()
    {
        this.InitializeComponent();
    }

    /// <summary>Wrapped caption line shown above a list.</summary>
    internal static Control BuildCaption()
    {
        // Both builders only bind by path, so each control picks up its values from whatever
        // DataContext it inherits; nothing is set directly.
        var caption = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4),
        };
        caption.Bind(TextBlock.TextProperty, new Binding("Message"));
        caption.Classes.Add("caption");
        return caption;
    }

    /// <summary>Card for one suggested person with add and dismiss buttons.</summary>
    internal static Control BuildSuggestionCard()
    {
        var card = new Border
        {
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 6),
        };
        card.Classes.Add("inset");

        // Auto,*,Auto lets the middle text column absorb width changes, so long names trim with an
        // ellipsis instead of pushing the buttons off the card.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
        };
        card.Child = grid;

        var avatar = new PersonAvatar
        {
            Width = 36,
            Height = 36,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Binding to the resource observable, not a one-time lookup, makes the avatar background
        // follow theme changes.
        avatar.Bind(PersonAvatar.BackgroundProperty, avatar.GetResourceObservable("Lk.AccentSoftBrush"));
        avatar.Bind(PersonAvatar.InitialProperty, new Binding("Initial"));
        avatar.Bind(PersonAvatar.PictureUrlProperty, new Binding("PictureUrl"));
        grid.Children.Add(avatar);

        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var name = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        texts.Children.Add(name);

        var subtitle = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Classes.Add("caption");
        texts.Children.Add(subtitle);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var add = new Button();
        add.Classes.Add("accentSmall");
        add.Bind(Button.CommandProperty, new Binding("AddCommand"));
        // ProvideValue is called outside XAML, so no service provider is available and null is
        // passed in its place.
        ToolTip.SetTip(add, new TrExtension("friends.addSuggested").ProvideValue(null!));
        var plus = new Icon { Size = 14 };
        // This lookup runs once at build time; if Application.Current is null or the key is
        // missing, the icon gets null data and does not follow later resource changes.
        plus.SetValue(Icon.DataProperty, Application.Current?.FindResource("Icon.Plus"));
        add.Content = plus;
        actions.Children.Add(add);

        var dismiss = new Button();
        dismiss.Classes.Add("icon");
        dismiss.Classes.Add("small");
        dismiss.Bind(Button.CommandProperty, new Binding("DismissCommand"));
        ToolTip.SetTip(dismiss, new TrExtension("friends.dismiss").ProvideValue(null!));
        var close = new Icon { Size = 13 };
        // Same one-time lookup as the add icon.
        close.SetValue(Icon.DataProperty, Application.Current?.FindResource("Icon.Close"));
        dismiss.Content = close;
        actions.Children.Add(dismiss);

        return card;
    }
}
