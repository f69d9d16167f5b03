/*
 * Drives the shell window with gamepad presses in a headless Avalonia session on Linux. A
 * temporary folder holds an empty js0 file, which is passed to LinuxJoysticks as the device
 * directory. The pad.sh script is run against js0 for each press. After each press the test polls
 * the focus manager or the shell view model until the press takes effect. The d-pad moves focus on
 * the sign-in screen, A activates the focused button, the shoulder buttons change pages and B
 * closes open layers one at a time.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Evnomex.Avalonia.Input;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Avalonia.Views;
using Evnomex.Hub;
using Evnomex.Platform;
using Evnomex.Tests.Hub;
using Xunit;
using Page = Evnomex.Avalonia.ViewModels.Page;

namespace Evnomex.Tests.Input;

/// <summary>The shell driven through the stand-in controller (stubs/pad.sh) read as a Linux joystick device.</summary>
public sealed class GamepadNavigatorTests(StandInHub server) : IClassFixture<StandInHub>, IDisposable
{
    private readonly HubServices hub = new(server.Config("evnomex-test-" + Guid.NewGuid().ToString("N")));
    /// <summary>
    /// Passed to LinuxJoysticks as the folder to look in for devices, so only the js0 made here is
    /// found.
    /// </summary>
    private readonly string devices = Directory.CreateTempSubdirectory("evnomex-pads").FullName;

    public void Dispose()
    {
        Directory.Delete(devices, true);
        if (Directory.Exists(hub.DataRoot)) Directory.Delete(hub.DataRoot, true);
    }

    private static async Task Until(Func<bool> done)
    {
        // Checks done before every wait and then every 20 ms, and fails after one minute; a
        // condition already true returns at once.
        for (var deadline = DateTime.UtcNow.AddMinutes(1); !done(); await Task.Delay(20, TestContext.Current.CancellationToken))
            Assert.True(DateTime.UtcNow < deadline, "timed out");
    }

    /// <summary>Presses and releases the buttons on the stand-in controller.</summary>
    private async Task Pad(params string[] buttons)
    {
        // The device path follows -d and the button names are spread as further arguments, so one
        // call can press several buttons.
        using var pad = Process.Start("sh", [Path.Combine(Path.GetDirectoryName(StandInHub.Folder)!, "pad.sh"), "-d", Path.Combine(devices, "js0"), .. buttons]);
        await pad.WaitForExitAsync(TestContext.Current.CancellationToken);
        // A nonzero exit fails the test here, not through a later UI timeout.
        Assert.Equal(0, pad.ExitCode);
    }

    [AvaloniaFact]
    public async Task DpadMovesFocusAActivatesBBacksOutAndShouldersChangeTabs()
    {
        if (!OperatingSystem.IsLinux()) return;
        var shell = new ShellViewModel(hub, "1.0.0");
        var window = new Window { Width = 1280, Height = 800, Content = new ShellView { DataContext = shell } };
        window.Show();
        window.Activate();
        await shell.InitializeAsync();
        Assert.True(shell.ShowSignIn);
        // js0 is created only after the shell has started; the navigator must then find it and set
        // HasGamepad.
        File.WriteAllBytes(Path.Combine(devices, "js0"), []);
        using var navigator = new GamepadNavigator(window, shell, new LinuxJoysticks(devices), hub.Log);
        await Until(() => shell.HasGamepad);
        Control? Focused() => window.FocusManager?.GetFocusedElement() as Control;

        // The first press puts focus on the account screen's default; the next moves it.
        await Pad("down");
        // Waits for the element carrying DefaultFocusClass, not just any focus change, since the
        // first press only places focus.
        await Until(() => Focused() is { } f && f.Classes.Contains(GamepadNavigator.DefaultFocusClass));
        var first = Focused();
        await Pad("down");
        await Until(() => Focused() != first);
        Assert.True(Focused()!.FindAncestorOfType<SignInView>() is not null);

        // Focuses the guest button directly, so A activates ContinueAsGuest and hides the sign-in
        // screen.
        window.GetVisualDescendants().OfType<Button>().First(b => b.Command == shell.ContinueAsGuest).Focus();
        await Pad("a");
        await Until(() => !shell.ShowSignIn);

        await Pad("rb");
        await Until(() => shell.Page != Page.Library);
        await Pad("lb");
        await Until(() => shell.Page == Page.Library);

        // B closes the innermost layer: the news that greets a new guest, then the profile menu.
        shell.ToggleProfile.Execute(null);
        // The news layer may not open, so the extra B press happens only when it does, and the
        // profile menu must still be open after that press.
        if (shell.NewsOpen)
        {
            await Pad("b");
            await Until(() => !shell.NewsOpen);
            Assert.True(shell.ProfileOpen);
        }
        await Pad("b");
        await Until(() => !shell.ProfileOpen);
        // Closes the window and shuts the shell down before Dispose deletes the data folder.
        window.Close();
        shell.Shutdown();
    }
}
