using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Evnomex.Avalonia.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Loads the layout from the markup when the view is created.
    /// </summary>
    public SettingsView()
    {
        // Must run before any named control from the markup is accessed.
        InitializeComponent();
    }
}
