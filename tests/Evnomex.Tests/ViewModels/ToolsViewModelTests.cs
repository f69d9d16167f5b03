/*
 * Tests ToolsViewModel on PreviewToolService in each preview scenario: error, empty, still
 * loading, and sample data. With the sample data it checks the first selection, per-tool states,
 * filtering and searching, and how an install changes a tool's state and the Installed count.
 */
using Avalonia.Headless.XUnit;
using Evnomex.Avalonia.Tools;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Diagnostics;
using Evnomex.Hub;
using Xunit;

namespace Evnomex.Tests.ViewModels;

public class ToolsViewModelTests
{
    private static ToolsViewModel Page(PreviewScenario scenario) =>
        new(new PreviewToolService(NullLog.Instance, scenario, TimeSpan.Zero), NullLog.Instance, isPreview: true);

    [AvaloniaFact]
    public async Task PreviewScenariosShowTheirStates()
    {
        var failing = Page(PreviewScenario.Error);
        await failing.LoadAsync();
        Assert.True(failing.IsError);
        Assert.NotEmpty(failing.Error);

        var empty = Page(PreviewScenario.Empty);
        await empty.LoadAsync();
        Assert.True(empty.IsEmpty);
        Assert.False(empty.ShowList);

        var loading = Page(PreviewScenario.Loading);
        // The load is left running so that the loading state can be observed. Shutdown lets the
        // pending load finish so it can be awaited.
        var load = loading.LoadAsync();
        Assert.True(loading.IsLoading);
        loading.Shutdown();
        await load;

        var page = Page(PreviewScenario.Sample);
        await page.LoadAsync();
        Assert.True(page.IsReady);
        // A tool with an update is selected first.
        Assert.Equal("winmux", page.Selected?.Id);
        var tools = page.Visible.ToDictionary(t => t.Id);
        Assert.True(tools["mdview"].IsRunning);
        Assert.True(tools["subtide"].IsBusy);
        Assert.True(tools["bifrost-proxy"].PrimaryIsInstall);

        page.Filter = ToolFilter.Updates;
        Assert.Equal(["winmux"], page.Visible.Select(t => t.Id));
        page.Search = "no such tool";
        Assert.True(page.NothingMatches);
        page.ClearSearch.Execute(null);
        Assert.Equal(tools.Count, page.Visible.Count);

        // Installing bifrost-proxy moves it to Installed, which brings the Installed filter's
        // count to 4.
        tools["bifrost-proxy"].Primary.Execute(null);
        Assert.Equal(ToolActivity.Installed, tools["bifrost-proxy"].State);
        Assert.Equal(4, page.CountFor(ToolFilter.Installed));
    }
}
