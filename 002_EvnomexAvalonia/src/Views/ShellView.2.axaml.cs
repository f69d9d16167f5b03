using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Evnomex.Avalonia.Pages;

namespace Evnomex.Avalonia.Views;

public partial class ShellView : UserControl
{
    private void OnNavTap(object? sender, TappedEventArgs e)
    {
        // Tag carries each sidebar button's page key; taps are ignored until a ShellViewModel is
        // the DataContext.
        if (sender is Control { Tag: string tag } && DataContext is ShellViewModel vm)
            vm.NavigateTo(tag);
    }
}

internal static class VisualExtensions
{
    public static T? FindAncestorOfType<T>(this Control control) where T : Control
    {
        // The control itself can match; typed as StyledElement because Parent follows the logical
        // tree and needn't be a Control.
        global::Avalonia.StyledElement? cur = control;
        while (cur is not null)
        {
            if (cur is T typed) return typed;
            cur = cur.Parent;
        }
        return null;
    }
}
