/*
 * Checks GameWindowSelection.Select over three windows, two of them in the game's processes. With
 * no current handle it takes the larger game window. A current game window is kept even when it is
 * smaller, a current window outside the game is replaced, and null comes back when no window
 * matches.
 */
using Evnomex.Platform;
using Xunit;

namespace Evnomex.Tests.Overlay;

public class GameWindowSelectionTests
{
    [Fact]
    public void KeepsTheCurrentWindowElseTakesTheLargestOfTheGamesProcesses()
    {
        var launcher = new GameWindow(1, 10, 0, 0, 1920, 1080);
        var splash = new GameWindow(2, 20, 0, 0, 400, 300);
        var main = new GameWindow(3, 21, 0, 0, 1280, 720);
        GameWindow[] windows = [launcher, splash, main];
        var game = new HashSet<int> { 20, 21 };

        Assert.Equal(main, GameWindowSelection.Select(windows, game, 0));
        Assert.Equal(splash, GameWindowSelection.Select(windows, game, splash.Handle));
        Assert.Equal(main, GameWindowSelection.Select(windows, game, launcher.Handle));
        Assert.Null(GameWindowSelection.Select(windows, new HashSet<int> { 99 }, 0));
    }
}
