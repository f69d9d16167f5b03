using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Core.Models;

namespace Evnomex.Avalonia.Views;

public partial class LibraryView : UserControl
{
    public LibraryView() => InitializeComponent(true);

    private void OnFeaturedLoaded(object? sender, RoutedEventArgs e)
    {
        // Senders that are not controls are ignored.
        if (sender is Control c)
        {
            // The data context is passed as null when it is not a GameViewModel, so the tile is
            // still handed to AccentScope.
            AccentScope.Apply(c, c.DataContext as GameViewModel);
        }
    }
}
