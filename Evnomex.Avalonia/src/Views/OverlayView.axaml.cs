using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Evnomex.Avalonia.Controls;
using Evnomex.Avalonia.Input;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Platform;

namespace Evnomex.Avalonia.Views;

/// <summary>
/// The in-game overlay surface for an OverlayViewModel: the game and its session time, the clock, the
/// four tabs, friend-invitation cards (avatar, presence dot, activity and join / decline buttons),
/// notification cards, the friends list or invite picker, and the way back to the game.
/// </summary>
public partial class OverlayView : UserControl {
    public OverlayView() {
        InitializeComponent();
        this.FindControl<ItemsControl>("NotificationList")!.ItemTemplate =
            new FuncDataTemplate<OverlayNoticeViewModel>((_, _) => CreatePersonCard());
        Opacity = 0;
        Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(160) }];
    }

    /// <summary>Entrance: fades the surface in.</summary>
    public void Open() => Opacity = 1;

    /// <summary>Exit: fades the surface out before the window hides.</summary>
    public void Fade() => Opacity = 0;

    /// <summary>Hides the overlay window once the fade has played.</summary>
    public void FinishClose() => (TopLevel.GetTopLevel(this) as Window)?.Hide();

    /// <summary>Focuses the first gamepad target, else the first enabled button.</summary>
    public void FocusDefault() {
        var buttons = this.GetVisualDescendants().OfType<Button>().ToList();
        (GamepadNavigator.FirstUsable(buttons.Where(b => b.Classes.Contains(GamepadNavigator.DefaultFocusClass)))
            ?? GamepadNavigator.FirstUsable(buttons))?.Focus(NavigationMethod.Directional);
    }

    /// <summary>
    /// Draws the model's toast stack offscreen at the given scale: premultiplied BGRA pixels, rows
    /// of Width * 4 bytes.
    /// </summary>
    public OverlayToastBitmap RenderToasts(double scale) {
        // Laid out inside this view for the moment of drawing, so that it is styled and its list has its template.
        var toasts = new OverlayToastView();
        var host = (Panel)Content!;
        host.Children.Add(toasts);
        toasts.Measure(new Size(toasts.Width, double.PositiveInfinity));
        var size = new Size(toasts.Width, Math.Max(1, toasts.DesiredSize.Height));
        toasts.Arrange(new Rect(size));
        var pixels = PixelSize.FromSize(size, scale);
        using var bitmap = new RenderTargetBitmap(pixels, new Vector(96 * scale, 96 * scale));
        bitmap.Render(toasts);
        var stride = pixels.Width * 4;
        var data = new byte[stride * pixels.Height];
        var buffer = Marshal.AllocHGlobal(data.Length);
        try {
            bitmap.CopyPixels(new PixelRect(pixels), buffer, data.Length, stride);
            Marshal.Copy(buffer, data, 0, data.Length);
        } finally {
            Marshal.FreeHGlobal(buffer);
            host.Children.Remove(toasts);
        }
        return new OverlayToastBitmap(pixels.Width, pixels.Height, data);
    }

    /// <summary>
    /// Builds one card from code rather than markup; every data binding is relative, so the card
    /// shows nothing until its DataContext is set to a person item exposing Initial, AvatarUrl,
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
        avatar.Bind(PersonAvatar.PictureUrlProperty, new Binding("AvatarUrl"));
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
