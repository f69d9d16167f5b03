using Avalonia;
using Avalonia.Controls;

namespace Evnomex.Avalonia.Controls;

/// <summary>
/// Lays the title bar's content out over its width less ControlsReservation on the side away from
/// the window controls, so content centred here is centred on the window.
/// </summary>
public class TitleBarContent : Panel
{
    public static readonly StyledProperty<double> ControlsReservationProperty =
        AvaloniaProperty.Register<TitleBarContent, double>(nameof(ControlsReservation));
    public static readonly StyledProperty<bool> ControlsLeadingProperty =
        AvaloniaProperty.Register<TitleBarContent, bool>(nameof(ControlsLeading));

    static TitleBarContent() => AffectsMeasure<TitleBarContent>(ControlsReservationProperty, ControlsLeadingProperty);

    /// <summary>Width of the window controls beside this content (104 for the macOS controls).</summary>
    public double ControlsReservation { get => GetValue(ControlsReservationProperty); set => SetValue(ControlsReservationProperty, value); }

    /// <summary>True when the window controls sit on the leading edge.</summary>
    public bool ControlsLeading { get => GetValue(ControlsLeadingProperty); set => SetValue(ControlsLeadingProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        var inner = availableSize.WithWidth(Math.Max(0, availableSize.Width - ControlsReservation));
        var size = new Size();
        foreach (var child in Children)
        {
            child.Measure(inner);
            size = new Size(Math.Max(size.Width, child.DesiredSize.Width), Math.Max(size.Height, child.DesiredSize.Height));
        }
        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var reserve = Math.Min(ControlsReservation, finalSize.Width);
        var rect = new Rect(ControlsLeading ? 0 : reserve, 0, finalSize.Width - reserve, finalSize.Height);
        foreach (var child in Children) child.Arrange(rect);
        return finalSize;
    }
}
