/*
 * Serves byte arrays from Files over raw TCP, so HTTP clients can be tested against exact
 * responses, partial ranges and cut-off bodies. The constructor starts listening and begins an
 * accept loop that hands each connection to its own ServeAsync without awaiting it. Each request
 * is parsed, logged in Requests and answered, and then the connection is disposed. ServeAsync logs
 * to Requests, reads Files and takes CutAfter under a lock on the server.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Evnomex.Tests.Net;

/// <summary>
/// A minimal HTTP/1.1 file server on 127.0.0.1 and a free port: GET of a path in Files, honouring
/// "Range: bytes=N-", one connection per request. CutAfter makes the next response stop after that
/// many body bytes, as a dropped connection does.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, which the constructor reads back into Url
    /// after Start.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    public Dictionary<string, byte[]> Files { get; } = new();
    public List<string> Requests { get; } = [];
    public int? CutAfter { get; set; }
    public Uri Url { get; }

    public LoopbackServer()
    {
        listener.Start();
        Url = new($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        // Connections are not awaited, so a slow response does not hold up accepting; the
        // listener.Stop in Dispose makes the pending accept throw, which ends the loop.
        try { while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync()); }
        catch (Exception) { /* stopped */ }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
        // The path is the request line's second token: "GET /news.json HTTP/1.1" gives
        // "/news.json". A connection that closes before sending a line gets "/".
        var path = (await reader.ReadLineAsync())?.Split(' ')[1] ?? "/";
        long from = 0;
        // Reads headers up to the blank line and parses only the start of an open-ended range:
        // "Range: bytes=4-" sets from to 4.
        for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());)
            if (line.StartsWith("Range: bytes=", StringComparison.OrdinalIgnoreCase)) from = long.Parse(line[13..].TrimEnd('-'));
        int? cut;
        byte[]? body;
        lock (this)
        {
            Requests.Add(from > 0 ? $"{path} from {from}" : path);
            body = Files.GetValueOrDefault(path);
            // CutAfter is taken and cleared in one step, so it applies to only the next response.
            cut = CutAfter; CutAfter = null;
        }
        var head = body is null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n"
            : from > 0 ? $"HTTP/1.1 206 Partial Content\r\nContent-Range: bytes {from}-{body.Length - 1}/{body.Length}\r\nContent-Length: {body.Length - from}\r\n"
            : $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head + "Connection: close\r\n\r\n"));
        if (body is null) return;
        var rest = body.AsMemory((int)from);
        // With a cut, only the first n bytes of the remainder are written while the head still
        // announces the full length, so the body ends early as on a dropped connection.
        await stream.WriteAsync(cut is { } n ? rest[..n] : rest);
    }

    public void Dispose() => listener.Stop();
}
