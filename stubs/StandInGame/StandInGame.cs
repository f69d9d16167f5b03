// Stands in for a game, which is not rebuilt here: the stand-in content's builds (game.sh, game.cmd)
// run it, and the stand-in server puts it into every build's archive under stand-in/. It runs until it
// is closed. Started by the launcher, it connects to the launcher's game bridge (EVNOMEX_BRIDGE,
// EVNOMEX_BRIDGE_TOKEN) and prints each event it receives; a line on its input asks for the overlay
// ("overlay [panel]"), sends a bug screenshot ("screenshot") or ends it ("quit").
using System.Net.Sockets;
using System.Text.Json;

var name = args.FirstOrDefault() ?? "Stand-in game";
Console.WriteLine($"{name} is running; close it to quit, or type overlay [panel], screenshot or quit.");
foreach (var variable in new[] { "EVNOMEX_GAME", "EVNOMEX_AUTH", "EVNOMEX_REALM", "EVNOMEX_INVITE", "STEAM_COMPAT_DATA_PATH" })
    if (Environment.GetEnvironmentVariable(variable) is { } value) Console.WriteLine($"{variable}={value}");
if (Environment.GetEnvironmentVariable("EVNOMEX_TOKEN") is not null) Console.WriteLine("EVNOMEX_TOKEN is set");

StreamWriter? bridge = null;
if (Environment.GetEnvironmentVariable("EVNOMEX_BRIDGE") is { } address && address.Split(':') is [var host, var port])
{
    var client = new TcpClient();
    await client.ConnectAsync(host, int.Parse(port));
    bridge = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
    await Send(new { type = "hello", token = Environment.GetEnvironmentVariable("EVNOMEX_BRIDGE_TOKEN"), pid = Environment.ProcessId });
    Console.WriteLine("connected to the launcher at " + address);
    _ = Task.Run(async () =>
    {
        using var reader = new StreamReader(client.GetStream());
        while (await reader.ReadLineAsync() is { } line) Console.WriteLine("from the launcher: " + line);
        Console.WriteLine("the launcher closed the bridge");
    });
}

// Without input (started from a desktop or by Steam) it simply runs until it is closed.
while (Console.ReadLine() is { } command)
{
    var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case "quit": return;
        case "overlay":
            await Send(new { type = "overlay", pid = Environment.ProcessId, panel = words.ElementAtOrDefault(1) ?? "friends", target = "",
                join = new { kind = "party", realm = Environment.GetEnvironmentVariable("EVNOMEX_REALM"), id = "party-" + Environment.ProcessId } });
            break;
        case "screenshot":
            await Send(new { type = "screenshot", png = Convert.ToBase64String(HubServer.Png.Draw(name, 640, 360, "#1d2b3a", "#f2a541")) });
            Console.WriteLine("screenshot sent");
            break;
    }
}
await Task.Delay(Timeout.Infinite);

async Task Send(object message)
{
    if (bridge is null) Console.WriteLine("not started by the launcher: no bridge");
    else await bridge.WriteLineAsync(JsonSerializer.Serialize(message));
}
