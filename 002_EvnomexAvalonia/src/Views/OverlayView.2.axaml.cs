using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Evnomex.Avalonia.Controls;
using Evnomex.Core.Models;
using Evnomex.Core.Services;
using Evnomex.Core.Utility;
using Evnomex.Core.ViewModels;

namespace Evnomex.Avalonia.Views;

public partial class OverlayView : UserControl {
    /// <summary>
    /// Builds one card from code rather than markup; every data binding is relative, so the card
    /// shows nothing until its DataContext is set to a person item exposing Initial, PictureUrl,
    /// HasPresence and the four Is* flags.
    /// </summary>
    private static Control CreatePersonCard() {
        var card = new Border {
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 8),
            BorderThickness = new Thickness(1, 1, 1, 1)
        };
        // Brushes and radius come from resource observables, so a theme or resource change
        // restyles existing cards without rebuilding them.
        card.Bind(Border.CornerRadiusProperty, card.GetResourceObservable("Lk.Radius"));
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("Lk.Fill0dBrush"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("Lk.Fill14Brush"));

        var grid = new Grid {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        card.Child = grid;

        // A Panel stacks its children in the same 36 by 36 cell, which lets the dot sit over the
        // avatar's bottom-right corner.
        var avatarHost = new Panel {
            Width = 36,
            Height = 36
        };
        grid.Children.Add(avatarHost);

        var avatar = new PersonAvatar {
            Width = 36,
            Height = 36,
            VerticalAlignment = VerticalAlignment.Center
        };
        avatar.Bind(PersonAvatar.BackgroundProperty, avatar.GetResourceObservable("Lk.AccentSoftBrush"));
        avatar.Bind(PersonAvatar.InitialProperty, new Binding("Initial"));
        avatar.Bind(PersonAvatar.PictureUrlProperty, new Binding("PictureUrl"));
        avatarHost.Children.Add(avatar);

        var statusDot = new Ellipse {
            Width = 12,
            Height = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            StrokeThickness = 3
        };
        // The thick stroke in the raised-surface colour outlines the dot against the avatar.
        statusDot.Bind(Shape.StrokeProperty, statusDot.GetResourceObservable("Lk.SurfaceRaisedBrush"));
        statusDot.Bind(Visual.IsVisibleProperty, new Binding("HasPresence"));
        // The dot's colour is left to styles keyed on these classes; if more than one flag is
        // true, several classes apply at once.
        statusDot.BindClass("inGame", new Binding("IsInGame"), null);
        statusDot.BindClass("online", new Binding("IsOnline"), null);
        statusDot.BindClass("away", new Binding("IsAway"), null);
        statusDot.BindClass("offline", new Binding("IsOffline"), null);
        avatarHost.Children.Add(statusDot);

        var details = new StackPanel {
            Margin = new Thickness(12, 0, 0, 0),
            Spacing = 5
        };
        // The Auto column sizes to the avatar host and the star column gives the details the
        // remaining width.
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);
        details.Children.Add(new PersonActivityView());

        return card;
    }
}
