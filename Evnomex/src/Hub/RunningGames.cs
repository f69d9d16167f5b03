using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Evnomex.Auth;
using Evnomex.Model;
using Evnomex.Platform;
using Evnomex.Runtime.Models;
using Evnomex.Social;

namespace Evnomex.Hub;

/// <summary>A game the launcher started, keyed in hub.RunningGames by its root process id.</summary>
public sealed class RunningGame
{
    public string Game { get; init; } = "";
    public ProcessSet Processes { get; } = new();
    public GameHandshake Handshake { get; } = new();
    /// <summary>Where overlay requests are answered: the thread that started the game.</summary>
    internal SynchronizationContext? Context { get; init; }
    internal string Token { get; } = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

    /// <summary>Tells the game whom the player invited from the overlay, so it can let them in.</summary>
    public void RecordInvites(IEnumerable<string> userIds) =>
        Handshake.Events.Enqueue("invites.sent", new { userIds = userIds.ToList() });
}

/// <summary>The processes of one running game: the root, its descendants and any process that
/// connected to the bridge with the game's token (which only the game's environment holds).</summary>
public sealed class ProcessSet
{
    private readonly HashSet<int> adopted = [];
    public int Root { get; internal set; }

    internal void Adopt(int processId) { lock (adopted) adopted.Add(processId); }

    public bool Owns(int processId)
    {
        lock (adopted) if (processId == Root || adopted.Contains(processId)) return true;
        // On Linux a descendant is found through its parents in /proc.
        for (int pid = processId, depth = 0; pid > 1 && depth < 64 && OperatingSystem.IsLinux(); depth++)
        {
            try { var stat = File.ReadAllText($"/proc/{pid}/stat"); pid = int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException) { return false; }
            if (pid == Root) return true;
        }
        return false;
    }
}

/// <summary>The game's side of the bridge: connected once the game said hello with its token.</summary>
public sealed class GameHandshake
{
    public GameEvents Events { get; } = new();
    public bool Connected { get; internal set; }
}

/// <summary>Events queued for the game, sent in order while it is connected.</summary>
public sealed class GameEvents
{
    internal Channel<string> Queue { get; } = Channel.CreateUnbounded<string>();

    public void Enqueue(string name, object? payload = null) =>
        Queue.Writer.TryWrite(JsonSerializer.Serialize(new { type = "event", name, payload }, Json.Options));
}

/// <summary>
/// The bridge games talk to the launcher over: a loopback TCP port (EVNOMEX_BRIDGE, "127.0.0.1:port"),
/// reachable from a Windows build under Proton too. One JSON object per line. The game opens with
/// {"type":"hello","token":EVNOMEX_BRIDGE_TOKEN,"pid":n}, then sends {"type":"overlay","pid":n,"panel",
/// "target","join":{kind,realm,id}} (answered {"type":"overlay.result","opened","reason"}) or
/// {"type":"screenshot","png":base64}, and receives {"type":"event","name","payload"}.
/// </summary>
internal sealed class GameBridge(HubServices hub)
{
    private TcpListener? listener;

    /// <summary>The bridge's address, listening from the first call on.</summary>
    public string Address
    {
        get
        {
            lock (this)
            {
                if (listener is null)
                {
                    listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    _ = AcceptAsync(listener);
                }
                return "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            }
        }
    }

    private async Task AcceptAsync(TcpListener server)
    {
        while (true)
        {
            var client = await server.AcceptTcpClientAsync();
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var connection = client;
        using var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.UTF8);
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        var gate = new SemaphoreSlim(1);
        async Task Send(string line) { await gate.WaitAsync(); try { await writer.WriteLineAsync(line); } finally { gate.Release(); } }
        RunningGame? game = null;
        using var closed = new CancellationTokenSource();
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                var message = JsonNode.Parse(line)?.AsObject();
                var type = (string?)message?["type"];
                if (game is null)
                {
                    // Only a hello with a running game's token opens the bridge.
                    game = type == "hello" ? hub.Running.Values.FirstOrDefault(g => g.Token == (string?)message!["token"]) : null;
                    if (game is null) return;
                    game.Processes.Adopt((int?)message!["pid"] ?? 0);
                    game.Handshake.Connected = true;
                    _ = PumpAsync(game, Send, closed.Token);
                    continue;
                }
                if (type == "screenshot" && (string?)message!["png"] is { } png)
                    hub.RaiseBugScreenshot(game.Game, Convert.FromBase64String(png));
                else if (type == "overlay")
                {
                    var result = await OpenOverlayAsync(game, (int?)message!["pid"] ?? 0, new OverlayOpenRequest(
                        (string?)message["panel"] ?? "", (string?)message["target"] ?? "",
                        message["join"]?.Deserialize<JoinInfo>(Json.Options) ?? new JoinInfo()));
                    await Send(JsonSerializer.Serialize(new { type = "overlay.result", opened = result.Reason is null, reason = result.Reason }));
                }
            }
        }
        catch (Exception error) when (error is IOException or JsonException or FormatException or InvalidOperationException)
        {
            hub.Log.Warn("game bridge: " + error.Message);
        }
        finally
        {
            closed.Cancel();
            if (game is not null) game.Handshake.Connected = false;
        }
    }

    /// <summary>Sends queued events while the connection lasts; an event read as the game leaves is lost with it.</summary>
    private static async Task PumpAsync(RunningGame game, Func<string, Task> send, CancellationToken closed)
    {
        try { await foreach (var line in game.Handshake.Events.Queue.Reader.ReadAllAsync(closed)) await send(line); }
        catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException) { }
    }

    /// <summary>Asks the overlay on the thread that started the game; without an overlay it is unavailable.</summary>
    private async Task<OverlayOpenResult> OpenOverlayAsync(RunningGame game, int caller, OverlayOpenRequest request)
    {
        var done = new TaskCompletionSource<OverlayOpenResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        async void Open()
        {
            try { done.SetResult(hub.OpenOverlay is { } open ? await open(game.Game, game.Processes.Root, caller, request) : OverlayOpenResult.Unavailable("overlay_unavailable")); }
            catch (Exception error) { done.SetException(error); }
        }
        if (game.Context is { } context) context.Post(_ => Open(), null); else Open();
        return await done.Task;
    }
}

public static class LaunchSession
{
    /// <summary>
    /// Starts the installed build of the game's selected branch: a Windows build on Linux through the
    /// selected Proton tool. The game's environment holds the account token, realm, invite and the
    /// bridge's address (EVNOMEX_*), then the extra environment of a relayed request.
    /// </summary>
    public static async Task<Process> StartAsync(HubServices hub, CatalogGame game, IAuthProvider? auth, Realm? realm,
        InviteJoin? invite, IReadOnlyDictionary<string, string>? environment)
    {
        var branch = hub.SelectedBranch(game.Id);
        var manifest = hub.ReadCachedManifest(game);
        var platform = hub.PlatformFor(game, manifest, branch);
        var layout = hub.BranchLayout(game.Id, branch, platform);
        if (!layout.IsInstalled) throw new InvalidOperationException(game.Id + " is not installed");
        if (manifest?.Files.GetValueOrDefault(platform)?.Entry is not { Length: > 0 } entry)
            throw new InvalidOperationException(game.Id + ": the release names no executable for " + platform);
        var executable = Path.GetFullPath(Path.Combine(layout.Current, entry));
        var start = new ProcessStartInfo { WorkingDirectory = Path.GetDirectoryName(executable)!, UseShellExecute = false };
        if (platform.StartsWith("windows-", StringComparison.Ordinal) && !OperatingSystem.IsWindows())
        {
            var proton = hub.SelectedProton ?? throw new InvalidOperationException("no Proton tool for " + game.Id);
            start.FileName = proton.Path;
            start.ArgumentList.Add("run");
            start.ArgumentList.Add(executable);
            // The prefix is the game's own; Proton finds Steam's files from the tool's folder up.
            start.Environment["STEAM_COMPAT_DATA_PATH"] = Directory.CreateDirectory(Path.Combine(hub.DataRoot, "proton", game.Id)).FullName;
            start.Environment["STEAM_COMPAT_CLIENT_INSTALL_PATH"] = SteamFolderOf(proton.Path);
        }
        else start.FileName = executable;

        var running = new RunningGame { Game = game.Id, Context = SynchronizationContext.Current };
        start.Environment["EVNOMEX_GAME"] = game.Id;
        start.Environment["EVNOMEX_BRIDGE"] = hub.Bridge.Address;
        start.Environment["EVNOMEX_BRIDGE_TOKEN"] = running.Token;
        if (auth is not null)
        {
            start.Environment["EVNOMEX_AUTH"] = auth.Name;
            start.Environment["EVNOMEX_TOKEN"] = await auth.TokenAsync(CancellationToken.None);
        }
        if (realm is not null) start.Environment["EVNOMEX_REALM"] = realm.Id;
        if (invite is not null) start.Environment["EVNOMEX_INVITE"] = JsonSerializer.Serialize(invite, Json.Options);
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;

        // A pending update is confirmed once its build has started, and rolled back when it cannot start.
        Process process;
        try { process = Process.Start(start) ?? throw new InvalidOperationException("could not start " + executable); }
        catch { hub.Installer.Rollback(layout); throw; }
        hub.Installer.Confirm(layout);
        hub.Settings.For(game.Id).LastPlayed = DateTimeOffset.UtcNow;
        hub.SaveSettings();
        running.Processes.Root = process.Id;
        hub.Running[process.Id] = running;
        var pid = process.Id;
        hub.Log.Info($"{game.Id}: started {platform} build as process {pid}");
        _ = process.WaitForExitAsync().ContinueWith(exit => { hub.Running.TryRemove(pid, out _); running.Handshake.Connected = false; });
        return process;
    }

    /// <summary>The Steam folder above a Proton tool: steamapps/common/&lt;tool&gt; or compatibilitytools.d/&lt;tool&gt;.</summary>
    private static string SteamFolderOf(string protonScript)
    {
        var parent = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(protonScript)))!;
        return Path.GetFileName(parent) == "steamapps" ? Path.GetDirectoryName(parent)! : parent;
    }
}

public enum PlayStatus { Waiting, Started, Running, Exited, Failed }

/// <summary>
/// Play requests handed from a second launcher process to the running one, through files under the
/// data folder: the running launcher holds play/instance.lock; a process started with --play writes
/// play/&lt;replyId&gt;.request, which the running launcher takes and answers in play/&lt;replyId&gt;.status.
/// </summary>
public static class PlayRelay
{
    private static string Folder(string dataRoot) => Directory.CreateDirectory(Path.Combine(dataRoot, "play")).FullName;

    public static void Report(string dataRoot, string replyId, PlayStatus status, int? processId = null) =>
        HubServices.WriteAtomic(Path.Combine(Folder(dataRoot), replyId + ".status"), Json.Serialize(new { status, processId }));

    /// <summary>The game of a "--play &lt;game&gt;" option (SteamIntegration.PlayOptions); null without one.</summary>
    public static string? GameOf(IReadOnlyList<string> args) =>
        args.Select((a, i) => a == "--play" && i + 1 < args.Count ? args[i + 1] : null).FirstOrDefault(g => g is not null);

    /// <summary>Makes this process the running launcher; null when another one already is.</summary>
    public static IDisposable? Claim(string dataRoot)
    {
        try { return new FileStream(Path.Combine(Folder(dataRoot), "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
    }

    /// <summary>Hands the request over to the running launcher, then follows it until the game ends (0) or
    /// the request fails or the running launcher goes away (1). Steam's and the overlay's environment
    /// travels with the request, so the game gets it.</summary>
    public static async Task<int> HandOverAsync(string dataRoot, string gameId, TimeSpan poll, CancellationToken cancel = default)
    {
        var replyId = Guid.NewGuid().ToString("N");
        var environment = System.Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
            .Where(e => e.Key is string name && (name.StartsWith("Steam", StringComparison.OrdinalIgnoreCase) || name == "LD_PRELOAD"))
            .ToDictionary(e => (string)e.Key, e => (string?)e.Value ?? "");
        var request = Path.Combine(Folder(dataRoot), replyId + ".request");
        File.WriteAllBytes(request + ".tmp", Json.Serialize(new PlayRequest { GameId = gameId, ReplyId = replyId, Environment = environment }));
        File.Move(request + ".tmp", request);
        var status = Path.Combine(Folder(dataRoot), replyId + ".status");
        try
        {
            while (true)
            {
                await Task.Delay(poll, cancel);
                var reply = File.Exists(status) ? JsonNode.Parse(File.ReadAllBytes(status)) : null;
                var state = reply?["status"]?.Deserialize<PlayStatus>(Json.Options);
                if (state is PlayStatus.Exited) return 0;
                if (state is PlayStatus.Failed) return 1;
                // A game that was already running is followed by its process.
                if (state is PlayStatus.Running && (int?)reply!["processId"] is { } pid && !Alive(pid)) return 0;
                if (Claim(dataRoot) is { } free) { free.Dispose(); return 1; }
            }
        }
        finally { File.Delete(request); File.Delete(status); }
    }

    private static bool Alive(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>The running launcher's side: polls for handed-over requests and passes each on once.</summary>
    public static IDisposable Listen(string dataRoot, TimeSpan poll, Action<PlayRequest> run)
    {
        var folder = Folder(dataRoot);
        return new Timer(_ =>
        {
            foreach (var path in Directory.GetFiles(folder, "*.request"))
            {
                var taken = Path.ChangeExtension(path, ".taken");
                try { File.Move(path, taken); }
                catch (IOException) { continue; }
                try { if (JsonSerializer.Deserialize<PlayRequest>(File.ReadAllBytes(taken), Json.Options) is { } request) run(request); }
                catch (JsonException) { }
                finally { File.Delete(taken); }
            }
        }, null, TimeSpan.Zero, poll);
    }
}
