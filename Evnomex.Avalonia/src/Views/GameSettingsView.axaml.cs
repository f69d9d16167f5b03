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

    // The menu's presenter, made at its first opening, keeps the list its Items held then; it is
    // given the open game's targets at each opening.
    private void MoveMenuOpening(object? sender, System.EventArgs e) =>
        ((ItemsControl)((MenuFlyout)sender!).Popup.Child!).ItemsSource = (DataContext as GameViewModel)?.MoveTargets;
}
