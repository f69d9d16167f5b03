using Avalonia.Controls;
using Evnomex.Avalonia.ViewModels;

namespace Evnomex.Avalonia.Views;

public partial class GameSettingsView : UserControl
{
    public GameSettingsView() => InitializeComponent();

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Re-runs on every DataContext swap; non-GameViewModel contexts pass null.
        AccentScope.Apply(this, DataContext as GameViewModel);
    }
}
