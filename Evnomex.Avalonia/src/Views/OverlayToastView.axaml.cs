/*
 * Code-behind for a user control whose only work is loading its layout from markup when
 * constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Evnomex.Avalonia.Views;

public partial class OverlayToastView : UserControl
{
    public OverlayToastView()
    {
        // Loads the paired AXAML layout, so child controls exist only after this call.
        InitializeComponent();
    }
}
