/*
 * Hosts the application shell with a custom title bar. The constructor can move the caption
 * buttons to the leading edge, then wires window dragging, the minimize, maximize and close
 * buttons, the editor scrim and arrow-key news paging. When a ShellViewModel becomes the
 * DataContext, the view gives it delegates for picking a folder, picking a PNG and copying text,
 * so the view model reaches platform services through this view's TopLevel. Window actions go
 * through the Window property, which is null when the view is not hosted in a Window, and those
 * actions then do nothing.
 */
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Evnomex.Avalonia.Controls;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Platform;

namespace Evnomex.Avalonia.Views;

public partial class ShellView : UserControl
{
    /// <summary>
    /// Leading-edge caption controls are chosen only when the platform family reports "macos".
    /// </summary>
    public ShellView() : this(PlatformInfo.OsFamily == "macos") { }

    public ShellView(bool macWindowControls)
    {
        InitializeComponent();
        if (macWindowControls)
        {
            // Move the custom minimize/maximize/close controls to the leading edge,
            // with the close button first.
            Classes.Add("macCaption");
            // The first column is 104 wide to hold the moved controls and the trailing column
            // collapses to zero. The same 104 is passed as ControlsReservation so the title
            // content stays clear of the buttons.
            this.FindControl<Grid>("TitleBar")!.ColumnDefinitions = new ColumnDefinitions("104,*,0");
            var titleBarContent = this.FindControl<TitleBarContent>("TitleBarContent")!;
            titleBarContent.ControlsReservation = 104;
            titleBarContent.ControlsLeading = true;
            var windowControls = this.FindControl<StackPanel>("WindowControls")!;
            Grid.SetColumn(windowControls, 0);
            windowControls.Margin = new global::Avalonia.Thickness(10, 0);
            var closeButton = this.FindControl<Button>("CloseButton")!;
            // Removing the close button and inserting it at index 0 puts it first while the other
            // buttons keep their relative order.
            windowControls.Children.Remove(closeButton);
            windowControls.Children.Insert(0, closeButton);
        }
        this.FindControl<Grid>("TitleBar")!.PointerPressed += OnDragAreaPressed;
        this.FindControl<Button>("MinimizeButton")!.Click += (_, _) => { if (Window is { } w) w.WindowState = WindowState.Minimized; };
        this.FindControl<Button>("MaximizeButton")!.Click += (_, _) => ToggleMaximize();
        this.FindControl<Button>("CloseButton")!.Click += (_, _) => Window?.Close();
        this.FindControl<Border>("EditorScrim")!
            .PointerPressed += (_, _) =>
                (DataContext as ShellViewModel)?.CloseEditor.Execute(null);
        KeyDown += OnNewsKeyDown;
    }

    private void OnNewsKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys pass through untouched unless a ShellViewModel is bound and its news view is open.
        if (DataContext is not ShellViewModel vm || !vm.NewsOpen) return;

        switch (e.Key)
        {
            case Key.Right:
                vm.NextNews.Execute(null);
                break;
            case Key.Left:
                vm.PreviousNews.Execute(null);
                break;
            case Key.Escape:
                vm.CloseNews.Execute(null);
                break;
            default:
                // Unlisted keys return before e.Handled is set, so they keep routing to other
                // handlers.
                return;
        }

        e.Handled = true;
    }

    private Window? Window => TopLevel.GetTopLevel(this) as Window;

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ShellViewModel vm)
        {
            // These delegates are set again each time a ShellViewModel arrives, so each one
            // captures this view. A DataContext that is not a ShellViewModel changes nothing.
            vm.FolderPicker = PickFolderAsync;
            vm.ScreenshotPicker = PickScreenshotAsync;
            vm.CopyToClipboard = async text =>
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                // With no top level or no clipboard, the copy is silently skipped.
                if (clipboard is not null) await clipboard.SetTextAsync(text);
            };
        }
    }

    // Drag only from the title bar itself, not from buttons placed on it.
    private void OnDragAreaPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press whose source is a Button, or lies inside one, is ignored so the button still
        // gets its click. The check is skipped when the source is the sender itself.
        if (e.Source is Control source && !ReferenceEquals(source, sender) && source.FindAncestorOfType<Button>() is not null)
            return;

        if (Window is not { } window) return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

        // A double left click on the TitleBar grid toggles maximize. Any other left press starts a
        // window move.
        if (e.ClickCount == 2 && sender is Grid { Name: "TitleBar" })
            ToggleMaximize();
        else
            window.BeginMoveDrag(e);
    }

    private void ToggleMaximize()
    {
        if (Window is not { } window) return;
        window.WindowState = window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private async Task<string?> PickFolderAsync()
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null || !provider.CanPickFolder) return null;
        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false });
        // The result is null when the user cancels, and TryGetLocalPath can also yield null for an
        // item without a local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    // Picks a PNG and returns its bytes; returns an empty array when a picked file is too large, null on cancel.
    private async Task<byte[]?> PickScreenshotAsync()
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null || !provider.CanOpen) return null;

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("PNG") { Patterns = ["*.png"], MimeTypes = ["image/png"] }],
        });

        if (files.Count == 0) return null;

        // The limit is 8 MiB, which is 8,388,608 bytes.
        const long maxScreenshotBytes = 8L * 1024 * 1024;
        await using var input = await files[0].OpenReadAsync();
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            // The size is checked before writing, so a file of exactly 8 MiB (128 full 64 KiB
            // reads) is accepted. One byte more returns an empty array, which callers can tell
            // apart from null on cancel.
            if (output.Length + read > maxScreenshotBytes) return [];
            output.Write(buffer, 0, read);
        }

        return output.ToArray();
    }
}

internal static class VisualExtensions
{
    /// <summary>
    /// The walk starts at the control itself and follows Parent, so a Button source matches itself.
    /// It returns null at the root.
    /// </summary>
    public static T? FindAncestorOfType<T>(this Control control) where T : Control
    {
        global::Avalonia.StyledElement? cur = control;
        while (cur is not null)
        {
            if (cur is T typed) return typed;
            cur = cur.Parent;
        }
        return null;
    }
}
