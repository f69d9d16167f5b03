using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Evnomex.Avalonia.Views;

public partial class FriendsView : UserControl
{
    /// <summary>
    /// Public parameterless constructor lets Avalonia's XAML loader and previewer instantiate the
    /// view.
    /// </summary>
    public FriendsView()
    {
        // Loads the paired AXAML layout; named controls stay null until this runs.
        InitializeComponent();
    }
}
