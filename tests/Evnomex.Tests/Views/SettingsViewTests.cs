/*
 * Tests the settings page in a headless window on a shell over the StandInHub server. Theme and
 * language chosen in its combo boxes are read back by a new HubServices over the same config.
 * Library folders can be added and made the default, and one that holds an installed game cannot
 * be removed. The finally block restores the process-wide language and theme and deletes the data
 * root.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.Theming;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Avalonia.Views;
using Evnomex.Hub;
using Evnomex.Install;
using Evnomex.Tests.Hub;
using Xunit;

namespace Evnomex.Tests.Views;

public sealed class SettingsViewTests(StandInHub server) : IClassFixture<StandInHub>
{
    [AvaloniaFact]
    public async Task ChoicesAreKeptAndLibrariesManaged()
    {
        // A unique app id keeps this test's settings and data root apart from other tests.
        var config = server.Config("evnomex-test-" + Guid.NewGuid().ToString("N"));
        var hub = new HubServices(config);
        var window = new Window { Width = 1400, Height = 900 };
        try
        {
            var shell = new ShellViewModel(hub, "1.2.3");
            window.Show();
            await shell.InitializeAsync();
            shell.Navigate(Evnomex.Avalonia.ViewModels.Page.Settings);
            var view = new SettingsView { DataContext = new SettingsPage(shell) };
            window.Content = view;
            window.UpdateLayout();

            // Picked in the page's boxes, the theme and the language are there at the next start.
            ThemeManager.Initialize(HubTheme.Load(new Uri("avares://Evnomex.Avalonia/Assets/Theme.json")), "dark");
            Box(view, shell.Themes).SelectedItem = shell.Themes.Single(t => t.Value == "light");
            Box(view, shell.Languages).SelectedItem = shell.Languages.Single(l => l.Value == "de");
            // A second HubServices over the same config reads only what was saved, which proves
            // the choices were persisted.
            var saved = new HubServices(config).Settings;
            Assert.Equal("light", saved.Theme);
            Assert.Equal("de", saved.Language);

            // A folder added shows as a row; made default there, new installs go to it.
            var second = Path.Combine(hub.DataRoot, "second");
            hub.AddLibrary(second);
            shell.RefreshLibraries();
            window.UpdateLayout();
            Assert.Contains(second, view.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
            Row(shell, second).MakeDefault.Execute(null);
            Assert.Equal(second, new HubServices(config).LibraryFolder);

            // Once a game is installed there, the folder stays after the default moves back.
            var layout = hub.BranchLayout("lantern-keep", "stable", hub.Platform);
            Directory.CreateDirectory(layout.Current);
            layout.SaveState(new InstallState { Version = "1.1.0" });
            hub.RecordInstall("lantern-keep", hub.Layout("lantern-keep"));
            Row(shell, hub.BuiltInLibrary).MakeDefault.Execute(null);
            string? toast = null;
            shell.ToastRaised += text => toast = text;
            Assert.False(Row(shell, second).CanRemove);
            Row(shell, second).Remove.Execute(null);
            // Removing a folder that holds an install is refused with a localized toast, and the
            // row stays in the list.
            Assert.Equal(Localizer.Current["library.removeRefused"], toast);
            Assert.Contains(shell.LibraryFolders, l => l.Path == second);
            shell.Shutdown();
        }
        finally
        {
            // Language and theme are process-wide, so they are restored for the tests that follow.
            Localizer.Use("en");
            ThemeManager.Use("dark");
            window.Close();
            if (Directory.Exists(hub.DataRoot)) Directory.Delete(hub.DataRoot, true);
        }
    }

    /// <summary>
    /// A combo box is found by the exact collection bound to its items, which tells the theme box
    /// and the language box apart.
    /// </summary>
    private static ComboBox Box(Control view, object items) =>
        view.GetVisualDescendants().OfType<ComboBox>().Single(c => ReferenceEquals(c.ItemsSource, items));

    /// <summary>
    /// Rows are compared with HubServices.SamePath, which allows for differences in how the path is
    /// written.
    /// </summary>
    private static LibraryFolderViewModel Row(ShellViewModel shell, string path) =>
        shell.LibraryFolders.Single(l => HubServices.SamePath(l.Path, path));
}
