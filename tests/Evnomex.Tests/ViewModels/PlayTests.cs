/*
 * Runs the lantern-keep game end to end through HubServices and the StandInHub server. It installs
 * the game through ShellViewModel, plays it directly and on a request relayed from a second
 * process, and speaks the game's side of the TCP bridge by hand. It also covers the bridge's token
 * check, join events, screenshots that open a bug draft, and rolling an update back or confirming
 * it. Each test gets its own data root, and Dispose kills any game still running before removing
 * that root.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Hub;
using Evnomex.Platform;
using Evnomex.Tests.Hub;
using Xunit;

namespace Evnomex.Tests.ViewModels;

/// <summary>Playing the installed stand-in game (stubs/StandInGame), its bridge and play requests from another process.</summary>
public sealed class PlayTests(StandInHub server) : IClassFixture<StandInHub>, IDisposable
{
    /// <summary>
    /// The polling interval used by Until, by PlayRelay's listener and by its hand-over.
    /// </summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// A fresh app id per test instance gives each test its own data root, which Dispose deletes.
    /// Bug reports are pointed at the same server.
    /// </summary>
    private readonly HubServices hub = new(WithBugReports(server.Config("evnomex-test-" + Guid.NewGuid().ToString("N")), server.Url));
    private ShellViewModel? shell;

    private static HubConfig WithBugReports(HubConfig config, string url) { config.BugReports = url + "/bug-reports"; return config; }

    public void Dispose()
    {
        // Running games are killed before the shell shuts down and before the data root is
        // deleted, so no process still holds files in it.
        foreach (var pid in hub.RunningGames.Keys) End(pid);
        shell?.Shutdown();
        if (Directory.Exists(hub.DataRoot)) Directory.Delete(hub.DataRoot, true);
    }

    private const string OnePixelPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

    private static void End(int pid)
    {
        // GetProcessById throws ArgumentException when no process has that id, so a game that has
        // already exited is ignored. Kill(true) also ends the game's child processes.
        try { using var process = Process.GetProcessById(pid); process.Kill(true); process.WaitForExit(); }
        catch (ArgumentException) { }
    }

    /// <summary>Waits until the condition holds, letting the UI thread run; a minute at most.</summary>
    private static async Task Until(Func<bool> done)
    {
        // Each pass checks the condition, fails the test once the deadline has passed, and
        // otherwise awaits a short delay. Awaiting instead of blocking lets the headless UI thread
        // run the shell's posted work between checks.
        for (var deadline = DateTime.UtcNow.AddMinutes(1); !done(); await Task.Delay(Poll, TestContext.Current.CancellationToken))
            Assert.True(DateTime.UtcNow < deadline, "timed out");
    }

    /// <summary>lantern-keep installed through its page, so it is Ready.</summary>
    private async Task<GameViewModel> Installed()
    {
        shell = new ShellViewModel(hub, "1.0.0");
        await shell.InitializeAsync();
        var game = shell.Games.First(g => g.Id == "lantern-keep");
        game.Primary.Execute(null);
        // The install counts as finished only once the download queue has drained and the game
        // reports Ready.
        await Until(() => shell.Downloads.IsEmpty && game.State == GameState.Ready);
        return game;
    }

    /// <summary>Started without the bridge's address, so the test itself speaks for the game over the bridge.</summary>
    private async Task<(RunningGame Game, StreamReader Events, StreamWriter Send)> ConnectAsGame(GameViewModel game)
    {
        // An empty EVNOMEX_BRIDGE hides the bridge address from the started game, so only the
        // test's own connection speaks for it.
        var process = await LaunchSession.StartAsync(hub, game.Game, null, null, null, new Dictionary<string, string> { ["EVNOMEX_BRIDGE"] = "" });
        var running = hub.RunningGames[process.Id];
        // The bridge address is "host:port", split here into the two parts.
        var address = hub.Bridge.Address.Split(':');
        var client = new TcpClient();
        await client.ConnectAsync(address[0], int.Parse(address[1]), TestContext.Current.CancellationToken);
        var send = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        // The hello carries the running game's token and its pid. The hub matches the connection
        // to the game with these values.
        await send.WriteLineAsync(JsonSerializer.Serialize(new { type = "hello", token = running.Token, pid = process.Id }));
        // The test waits until the hub lists this very RunningGame as listening, so later events
        // go to this connection.
        await Until(() => hub.ListeningGame("lantern-keep") == running);
        // The reader and the writer share the one client stream: events arrive on the reader and
        // messages are sent on the writer.
        return (running, new StreamReader(client.GetStream()), send);
    }

    [AvaloniaFact]
    public async Task PlayedAloneTheGameRunsThenItsExitLeavesItReadyAndClosesTheLauncher()
    {
        var game = await Installed();
        var closed = false;
        // RequestShutdown is replaced so the test can see whether closeAfter closes the launcher,
        // without anything actually exiting.
        shell!.RequestShutdown = () => closed = true;
        Assert.Null(game.LastPlayed);

        await shell.RunPlayRequestAsync("lantern-keep", closeAfter: true);
        Assert.Equal(GameState.Running, game.State);
        Assert.NotNull(game.LastPlayed);
        var pid = game.RunningProcessId!.Value;
        Assert.Equal("lantern-keep", hub.RunningGames[pid].Game);
        // The stand-in game connects to the bridge by itself.
        await Until(() => hub.ListeningGame("lantern-keep") is not null);

        // Killing the process stands in for the game quitting. The test expects the game to return
        // to Ready, the running list to empty, and LastPlayed to be kept.
        End(pid);
        await Until(() => game.State == GameState.Ready);
        Assert.Empty(hub.RunningGames);
        Assert.NotNull(game.LastPlayed);
        Assert.True(closed);
    }

    [AvaloniaFact]
    public async Task PlayRequestFromASecondProcessIsRunByTheFirstAndFollowedUntilTheGameEnds()
    {
        var game = await Installed();
        // Claim returns an instance only to the first claimant for a data root. The second claim
        // returns null, which is how a later process learns that a launcher is already running.
        using var instance = PlayRelay.Claim(hub.DataRoot);
        Assert.NotNull(instance);
        Assert.Null(PlayRelay.Claim(hub.DataRoot));                // the second process sees the running launcher
        Assert.Equal("lantern-keep", PlayRelay.GameOf(["--play", "lantern-keep"]));
        // Relayed requests arrive off the UI thread, so they are posted to the dispatcher before
        // the shell runs them.
        using var requests = PlayRelay.Listen(hub.DataRoot, Poll, request =>
            Dispatcher.UIThread.Post(() => _ = shell!.RunPlayRequestAsync(request.GameId, false, request)));

        var second = PlayRelay.HandOverAsync(hub.DataRoot, "lantern-keep", Poll, TestContext.Current.CancellationToken);
        await Until(() => game.State == GameState.Running);
        Assert.False(second.IsCompleted);                          // it follows the game while it runs
        End(game.RunningProcessId!.Value);
        // The hand-over completes only after the game ends, and its result of 0 marks a run that
        // succeeded.
        Assert.Equal(0, await second.WaitAsync(TimeSpan.FromMinutes(1), TestContext.Current.CancellationToken));

        // An unknown game fails, and so does a request once no launcher runs.
        Assert.Equal(1, await PlayRelay.HandOverAsync(hub.DataRoot, "no-such-game", Poll, TestContext.Current.CancellationToken));
        requests.Dispose();
        instance!.Dispose();
        // Once the listener and the claim are disposed, no launcher answers the hand-over, and it
        // returns 1.
        Assert.Equal(1, await PlayRelay.HandOverAsync(hub.DataRoot, "lantern-keep", Poll, TestContext.Current.CancellationToken));
    }

    [AvaloniaFact]
    public async Task JoinEventReachesTheListeningGameAndAStrangerIsNotHeard()
    {
        var game = await Installed();
        Assert.Null(hub.ListeningGame("lantern-keep"));
        var (running, events, _) = await ConnectAsGame(game);

        // A connection without the game's token is closed unheard.
        var address = hub.Bridge.Address.Split(':');
        using var stranger = new TcpClient();
        await stranger.ConnectAsync(address[0], int.Parse(address[1]), TestContext.Current.CancellationToken);
        var strangerStream = stranger.GetStream();
        // A hello with a token that does not match. Reading 0 bytes means the hub closed the
        // connection without replying.
        await strangerStream.WriteAsync("{\"type\":\"hello\",\"token\":\"guess\",\"pid\":1}\n"u8.ToArray(), TestContext.Current.CancellationToken);
        Assert.Equal(0, await strangerStream.ReadAsync(new byte[16], TestContext.Current.CancellationToken));
        // The pid from the rejected hello must not be added to the game's processes.
        Assert.False(running.Processes.Owns(1));

        // An event queued on the listening game's handshake reaches the game as one JSON line,
        // with the event name and a camel-cased payload.
        hub.ListeningGame("lantern-keep")!.Handshake.Events.Enqueue("join", new InviteJoin { Kind = "party", Target = "session-1", From = "Ada" });
        var message = JsonNode.Parse((await events.ReadLineAsync(TestContext.Current.CancellationToken))!)!;
        Assert.Equal("join", (string?)message["name"]);
        Assert.Equal("session-1", (string?)message["payload"]!["target"]);
        Assert.Equal("Ada", (string?)message["payload"]!["from"]);
    }

    [AvaloniaFact]
    public async Task BugScreenshotFromTheGameOpensAReportDraft()
    {
        var game = await Installed();
        var (_, _, send) = await ConnectAsGame(game);
        Assert.Null(shell!.BugDraft);
        // A screenshot message carries base64 PNG data in its png field. The shell is expected to
        // open a bug draft for this game with an image editor.
        await send.WriteLineAsync(JsonSerializer.Serialize(new { type = "screenshot", png = OnePixelPng }));
        await Until(() => shell.BugDraft is not null);
        Assert.Equal(game, shell.BugDraft!.Game);
        Assert.NotNull(shell.BugDraft.Editor);
    }

    [Fact]
    public async Task AnUpdateIsRolledBackWhenItsBuildCannotStartAndConfirmedOnceItStarts()
    {
        var cancel = TestContext.Current.CancellationToken;
        var layout = hub.Layout("lantern-keep");
        // Publishes the version on the server, fetches the game's stable release, and installs it
        // into the game's layout.
        async Task Update(string version)
        {
            await server.Http.PostAsync($"{server.Url}/dev/games/lantern-keep/publish/{version}", null, cancel);
            var release = await hub.LoadGameReleaseAsync(await hub.FreshGameAsync("lantern-keep", cancel), "stable", cancel);
            await hub.Installer.InstallAsync(layout, release.ReleaseUrl, release.Manifest, hub.Platform, cancel: cancel);
        }
        await Update("1.0.0");
        // Installing 1.1.0 over 1.0.0 keeps 1.0.0 as the previous build, so there is something to
        // roll back to.
        await Update("1.1.0");
        var game = await hub.CurrentGameAsync("lantern-keep", cancel);

        // Deleting the launch script makes the start fail with Win32Exception. The layout state is
        // then expected to be back at 1.0.0 with no confirmation pending.
        File.Delete(Path.Combine(layout.Current, "game.sh"));
        await Assert.ThrowsAsync<System.ComponentModel.Win32Exception>(() => LaunchSession.StartAsync(hub, game, null, null, null, null));
        Assert.Equal("1.0.0", layout.LoadState()!.Version);
        Assert.False(layout.LoadState()!.PendingConfirm);

        await Update("1.1.0");
        // A start that succeeds confirms the update: the previous build's folder is removed and
        // PendingConfirm is cleared.
        await LaunchSession.StartAsync(hub, game, null, null, null, null);
        Assert.False(Directory.Exists(layout.Previous));
        Assert.False(layout.LoadState()!.PendingConfirm);
    }
}
