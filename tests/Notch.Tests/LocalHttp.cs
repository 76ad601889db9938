/*
 * Minimal HTTP/1.1 server on loopback for tests. A background loop accepts connections and runs
 * Serve for each one on its own task; Serve parses one request, records it in Seen and writes the
 * reply that Handle returns. Port 0 lets the system choose a free port, which Url reports.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Notch.Tests;

/// <summary>Kleiner HTTP-Server auf 127.0.0.1 (freier Port) für Tests: eine Anfrage je Verbindung, Antwort aus Handle.</summary>
internal sealed class LocalHttp : IDisposable
{
    public sealed record Request(string Method, string Path, Dictionary<string, string> Headers, string Body);

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public Func<Request, (int Status, string Body)> Handle;
    public readonly List<Request> Seen = [];
    public string Url => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

    public LocalHttp(Func<Request, (int Status, string Body)> handle)
    {
        Handle = handle;
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var c = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(c));
            }
        });
    }

    private async Task Serve(TcpClient c)
    {
        using var _ = c;
        var s = c.GetStream();
        // Headers and body go through the same StreamReader because it reads ahead; taking the
        // body from the raw stream would miss bytes already buffered.
        var r = new StreamReader(s, Encoding.UTF8);
        var start = (await r.ReadLineAsync())!.Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (string? l; !string.IsNullOrEmpty(l = await r.ReadLineAsync());)
            headers[l[..l.IndexOf(':')]] = l[(l.IndexOf(':') + 1)..].Trim();
        // Testkörper sind ASCII (JSON mit \u-Escapes): Zeichen = Bytes
        var body = new StringBuilder();
        if (headers.TryGetValue("Transfer-Encoding", out var te) && te == "chunked")
            for (int n; (n = Convert.ToInt32((await r.ReadLineAsync())!.Trim(), 16)) > 0; await r.ReadLineAsync())
            {
                var part = new char[n];
                await r.ReadBlockAsync(part);
                body.Append(part);
            }
        else if (int.Parse(headers.GetValueOrDefault("Content-Length", "0")) is var n and > 0)
        {
            var part = new char[n];
            await r.ReadBlockAsync(part);
            body.Append(part);
        }
        var req = new Request(start[0], start[1], headers, body.ToString());
        // Connections are served in parallel, so Seen is locked.
        lock (Seen) Seen.Add(req);
        var (status, text) = Handle(req);
        var bytes = Encoding.UTF8.GetBytes(text);
        // Content-Length counts UTF-8 bytes, not characters, and the client is closed after this
        // single reply.
        await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\n" +
            $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
        await s.WriteAsync(bytes);
    }

    public void Dispose() => _listener.Stop();
}
