/*
 * Tests the main window built by App.Compose on the StandInHub server for a guest. StartAsync
 * waits for the library to load, and the helpers read the visible texts and game card titles from
 * the visual tree. The tests check the default listing, favourite ordering, filter chips and
 * sorting, and switching the language to German. Dispose closes the window, restores English and
 * deletes the data root.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evnomex.Avalonia;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Avalonia.Views;
using Evnomex.Hub;
using Evnomex.Tests.Hub;
using Xunit;

namespace Evnomex.Tests.Views;

// The shell changes the process-wide language and theme, so these run alone.
[CollectionDefinition(nameof(ShellTests), DisableParallelization = true)]
public sealed class ShellCollection;

/// <summary>The main window on the stand-in hub, composed the way the program composes it.</summary>
[Collection(nameof(ShellTests))]
public sealed class ShellTests(StandInHub server) : IClassFixture<StandInHub>, IDisposable
{
    /// <summary>
    /// The three catalog titles. Listed uses them to pick each card's title out of its other texts.
    /// </summary>
    private const string Keep = "Lantern Keep", Tales = "Lantern Keep: Tales of the Watch", Skyreach = "Skyreach Online";
    private readonly string appId = "evnomex-test-" + Guid.NewGuid().ToString("N");
    private HubServices? hub;
    private ShellWindow? window;

    public void Dispose()
    {
        window?.Close();
        Localizer.Use("en");
        if (hub is not null && Directory.Exists(hub.DataRoot)) Directory.Delete(hub.DataRoot, true);
    }

    /// <summary>A guest's main window once the library has loaded from the stand-in.</summary>
    private async Task<ShellViewModel> StartAsync(Action<HubSettings>? settings = null)
    {
        hub = new HubServices(server.Config(appId));
        hub.Settings.Account = "guest";
        hub.Settings.Language = "en";
        settings?.Invoke(hub.Settings);
        // The shell is built the same way the program builds it, so the window sees the real
        // wiring.
        var shell = App.Compose(hub);
        window = new ShellWindow(shell);
        window.Show();
        var loaded = new TaskCompletionSource();
        // The handler is attached before checking IsLibraryReady, so readiness cannot be missed.
        // It is removed after the wait so it does not outlive the test.
        PropertyChangedEventHandler ready = (_, _) => { if (shell.IsLibraryReady) loaded.TrySetResult(); };
        shell.PropertyChanged += ready;
        if (shell.IsLibraryReady) loaded.TrySetResult();
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(30), TestContext.Current.CancellationToken);
        shell.PropertyChanged -= ready;
        return shell;
    }

    /// <summary>Every text the window shows.</summary>
    private List<string> Texts()
    {
        // Pending dispatcher jobs run and layout is updated before reading, so that bindings and
        // any new language are reflected in the texts.
        Dispatcher.UIThread.RunJobs();
        window!.UpdateLayout();
        return window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible)
            .Select(t => t.Text ?? "").ToList();
    }

    /// <summary>The games on the library page's cards, in the order shown.</summary>
    private List<string> Listed(ShellViewModel shell)
    {
        Texts();
        // Finds the library view's items control bound to VisibleGames. Reading only its realized
        // containers gives the cards in the order they are shown.
        var cards = window!.GetVisualDescendants().OfType<LibraryView>().Single()
            .GetVisualDescendants().OfType<ItemsControl>().Single(i => ReferenceEquals(i.ItemsSource, shell.VisibleGames));
        return cards.GetRealizedContainers().Select(card => card.GetVisualDescendants().OfType<TextBlock>()
            .Select(t => t.Text).First(t => t is Keep or Tales or Skyreach)!).ToList();
    }

    [AvaloniaFact]
    public async Task LibraryShowsTheCatalogsGames()
    {
        var shell = await StartAsync();
        Assert.Equal([Keep, Tales, Skyreach], Listed(shell));
    }

    [AvaloniaFact]
    public async Task FilterAndSortChangeWhatIsListed()
    {
        var shell = await StartAsync(settings =>
        {
            // A saved custom order combined with one favourite. The expected listing puts the
            // favourite Tales first, then follows the saved order.
            settings.GameOrder = ["skyreach-online", "lantern-keep-tales", "lantern-keep"];
            settings.For("lantern-keep-tales").Favorite = true;
        });
        // The custom order: favourites first, then the saved order.
        Assert.Equal([Tales, Skyreach, Keep], Listed(shell));

        shell.FilterChips.Single(c => c.Filter == LibraryFilter.Favorites).Select.Execute(null);
        Assert.Equal([Tales], Listed(shell));

        shell.FilterChips.Single(c => c.Filter == LibraryFilter.All).Select.Execute(null);
        // Going back to All and sorting by name lists the games alphabetically.
        shell.Sort = shell.Sorts.Single(s => s.Value == LibrarySort.Name);
        Assert.Equal([Keep, Tales, Skyreach], Listed(shell));
    }

    [AvaloniaFact]
    public async Task LanguageSwitchToGermanChangesTheShellsTexts()
    {
        var shell = await StartAsync();
        var english = Texts();
        Assert.Contains("Settings", english);
        Assert.DoesNotContain("Einstellungen", english);

        // Changing the language is expected to update the shown texts at once and save "de" to the
        // settings.
        shell.Language = shell.Languages.Single(l => l.Value == "de");

        var german = Texts();
        Assert.Contains("Einstellungen", german);
        Assert.Contains("Bibliothek", german);
        Assert.DoesNotContain("Settings", german);
        Assert.Equal("de", hub!.Settings.Language);
    }
}
