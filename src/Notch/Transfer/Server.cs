/*
 * Runs an HTTP server, plain or TLS on the same port, that takes file and text offers from peers
 * and writes accepted files into the receive folder. Start binds a listener and launches
 * AcceptLoop, which hands each socket to HandleConnection; that reads the first byte to choose TLS
 * or plain, then passes keep-alive requests to Route. A transfer takes two steps in order:
 * prepare-upload validates the offer, may ask the user through Ask, and stores one IncomingSession
 * in _session; each later upload must present that session's id, a per-file token and the sender's
 * IP. _session is shared by all connection tasks and is replaced under _lock, and the events
 * report a start, a text, a completion or a failure.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using Notch.Core;

namespace Notch.Transfer;

internal sealed class Server : IDisposable
{
    private readonly LocalSendService _svc;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Makes the check-then-set of _session atomic in PrepareUpload, Upload and EndSession, which
    /// run on different connection tasks.
    /// </summary>
    private readonly object _lock = new();
    private TcpListener _listener;
    /// <summary>
    /// Holds at most one incoming transfer and is null when idle. A session counts as busy while
    /// its LastActivity is less than 120000 ms (two minutes) old.
    /// </summary>
    private IncomingSession _session;
    /// <summary>
    /// Called for each offer that is not auto-accepted. The answer is awaited for at most 90
    /// seconds, and no answer counts as a refusal.
    /// </summary>
    public Func<IncomingRequest, Task<bool>> Ask;

    public event Action<IncomingSession> SessionStarted;
    public event Action<string, string> TextReceived;   // alias, text
    public event Action<IncomingSession> SessionCompleted;
    public event Action<IncomingSession, string> SessionFailed;

    public IncomingSession Active => _session;

    public Server(LocalSendService svc) => _svc = svc;

    /// <summary>
    /// Tries the given port and then the next two, and returns the first one that binds; for
    /// example, Start(5000) tries 5000, 5001 and 5002. If none bind, it logs an error and returns
    /// the requested port with no listener running.
    /// </summary>
    public int Start(int port)
    {
        foreach (var p in new[] { port, port + 1, port + 2 })
        {
            try
            {
                var l = new TcpListener(IPAddress.Any, p);
                l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                l.Start(64);
                _listener = l;
                // Start returns as soon as the loop has begun; the loop runs until _cts is
                // cancelled in Dispose.
                AcceptLoop(_cts.Token);   // fire-and-forget
                return p;
            }
            catch (Exception ex) { Log.Warn($"Port {p} belegt: {ex.Message}"); }
        }
        Log.Error("Kein freier Port für den Empfang", null);
        return port;
    }

    /// <summary>
    /// Accept errors other than cancellation are logged and the loop goes on, so one failed accept
    /// does not stop receiving.
    /// </summary>
    private async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Socket s;
            try { s = await _listener.AcceptSocketAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Log.Warn("Accept: " + ex.Message); continue; }
            s.NoDelay = true;
            s.ReceiveBufferSize = 4 * 1024 * 1024;
            // Each connection runs on its own task, so a slow sender does not hold up further
            // accepts.
            _ = Task.Run(() => HandleConnection(s, ct), ct);
        }
    }

    private async Task HandleConnection(Socket socket, CancellationToken ct)
    {
        var addr = (socket.RemoteEndPoint as IPEndPoint)?.Address;
        // IPv4-mapped IPv6 addresses are turned back into dotted IPv4, so this string matches
        // across connections when the session's SenderIp is compared.
        var ip = addr == null ? "" : (addr.IsIPv4MappedToIPv6 ? addr.MapToIPv4() : addr).ToString();
        // The NetworkStream owns the socket and this using disposes it; the finally block disposes
        // only a wrapping stream, such as the SslStream or the PrefixedStream.
        await using var ns = new NetworkStream(socket, ownsSocket: true);
        Stream stream = ns;
        try
        {
            // TLS-Erkennung: ein TLS-Handshake-Record beginnt mit 0x16 (TLSPlaintext.type),
            // HTTP/1.1-Methoden mit A-Z. Der PrefixedStream gibt das gelesene Byte wieder mit aus.
            var peek = new byte[1];
            // A connection that closes before sending any byte ends quietly.
            if (await stream.ReadAsync(peek, ct) == 0) return;
            var pre = new PrefixedStream(stream, peek[0]);
            bool isTls = peek[0] == 0x16;
            string? peer = null;   // SHA-256 des Client-Zertifikats, falls eins kam
            if (isTls)
            {
                var tls = new SslStream(pre, leaveInnerStreamOpen: false);
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = _svc.Identity.Certificate,
                    ClientCertificateRequired = true,        // erbeten, nicht verlangt: LocalSend-Apps senden keins
                    RemoteCertificateValidationCallback = static (_, _, _, _) => true,   // nur der Fingerabdruck zählt, keine PKI-Kette
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck
                }, ct);
                stream = tls;
                // peer stays null for plain HTTP and for TLS clients that send no certificate.
                // PrepareUpload compares it with the fingerprint the sender claims.
                if (tls.RemoteCertificate is { } cert) peer = Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
            }
            else
            {
                stream = pre;
            }
            var conn = new HttpConn(stream);
            // Serves requests on one connection until the stream ends, Route returns false (a
            // failed upload), or the request asks to close.
            while (!ct.IsCancellationRequested)
            {
                var req = await conn.ReadRequestAsync(ct);
                if (req == null) break;
                var keep = await Route(conn, req, ip, peer, ct);
                if (!keep || req.Close) break;
            }
        }
        catch (System.Security.Authentication.AuthenticationException ex) { Log.Warn($"TLS {ip}: {ex.Message} {ex.InnerException?.Message}"); }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
        {
            // Ordinary disconnects and cancellations are logged only when the NOTCH_DIAG
            // environment variable is set.
            if (Environment.GetEnvironmentVariable("NOTCH_DIAG") != null)
                Log.Warn($"Conn {ip}: {ex.GetType().Name} {ex.Message} {ex.InnerException?.Message}");
        }
        catch (Exception ex) { Log.Warn("HTTP " + ip + ": " + ex.Message); }
        finally { if (stream != ns) await stream.DisposeAsync(); }
    }

    /// <summary>
    /// Returns whether the connection may serve another request. Trailing slashes are removed, then
    /// v1 paths are rewritten by substring replacement, so /api/localsend/v1/send-request becomes
    /// /api/localsend/v2/prepare-upload. /send-request has to be replaced before /send; otherwise
    /// it would turn into /upload-request.
    /// </summary>
    private async Task<bool> Route(HttpConn c, HttpRequest r, string ip, string? peer, CancellationToken ct)
    {
        var path = r.Path.TrimEnd('/');
        // LocalSend v1 paths are mapped onto v2.
        path = path.Replace("/api/localsend/v1/", "/api/localsend/v2/")
                   .Replace("/send-request", "/prepare-upload")
                   .Replace("/send", "/upload");

        switch (r.Method)
        {
            case "GET" when path == "/api/localsend/v2/info":
                await c.JsonAsync(200, Info(), ct);
                return true;

            case "POST" when path == "/api/localsend/v2/register":
            {
                var body = await c.ReadSmallBodyAsync(r, ct);
                try
                {
                    // An empty or unparsable body is ignored, and the reply is still 200 with this
                    // device's info. Missing port and protocol get defaults before the sender is
                    // stored under its socket IP.
                    var info = body.Length > 0 ? JsonSerializer.Deserialize<LsInfo>(body, LsJson.Default.LsInfo) : null;
                    if (info != null)
                    {
                        if (info.Port == null) info.Port = LocalSendService.DefaultPort;
                        if (info.Protocol == null) info.Protocol = "https";
                        _svc.Upsert(info, ip);
                    }
                }
                catch { }
                await c.JsonAsync(200, Info(), ct);
                return true;
            }

            case "POST" when path == "/api/localsend/v2/prepare-upload":
                return await PrepareUpload(c, r, ip, peer, ct);

            case "POST" when path == "/api/localsend/v2/upload":
                return await Upload(c, r, ip, ct);

            case "POST" when path == "/api/localsend/v2/cancel":
                // The body is drained first so the connection can carry the next request. A cancel
                // takes effect only when both the sender IP and the sessionId match the active
                // session.
                await c.DrainAsync(r, ct);
                var s = _session;
                if (s != null && s.SenderIp == ip && r.Query("sessionId") == s.Id)
                {
                    s.Cts.Cancel();
                    EndSession(s, "Vom Absender abgebrochen");
                }
                await c.EmptyAsync(200, ct);
                return true;

            default:
                // Notch extension: clipboard
                if (path.StartsWith("/api/notch/v1/", StringComparison.Ordinal))
                    return await _svc.Clip.HandleAsync(c, r, path, ct);
                // Unknown paths get a 404, after draining the body so that keep-alive still works.
                await c.DrainAsync(r, ct);
                await c.EmptyAsync(404, ct);
                return true;
        }
    }

    /// <summary>
    /// Returns this device's info as JSON, with Port and Protocol set to null in the reply.
    /// </summary>
    private string Info() { var i = _svc.MyInfo(false, false); i.Port = null; i.Protocol = null; return JsonSerializer.Serialize(i, LsJson.Default.LsInfo); }

    // ---- prepare-upload ----
    private async Task<bool> PrepareUpload(HttpConn c, HttpRequest r, string ip, string? peer, CancellationToken ct)
    {
        // Replies 400 for bad JSON, no files, a negative size or a blank name; 409 while another
        // session is active; 204 for offers that are only text; 403 when refused; otherwise 200
        // with a session id and one token per file id.
        var body = await c.ReadSmallBodyAsync(r, ct);
        LsPrepareRequest req;
        try { req = JsonSerializer.Deserialize<LsPrepareRequest>(body, LsJson.Default.LsPrepareRequest); }
        catch { await c.EmptyAsync(400, ct); return true; }
        if (req == null || req.Files.Count == 0 || req.Files.Any(f => f.Value.Size < 0 || string.IsNullOrWhiteSpace(f.Value.FileName)))
        { await c.EmptyAsync(400, ct); return true; }

        bool busy;
        lock (_lock)
        {
            var current = _session;
            // A session idle for 120000 ms or more is treated as abandoned and dropped here, so a
            // stalled sender does not block new offers for good.
            busy = current != null && Environment.TickCount64 - current.LastActivity < 120000;
            if (!busy) _session = null;
        }
        if (busy) { await c.EmptyAsync(409, ct); return true; }   // LocalSend: recipient busy

        if (req.Info.Port == null) req.Info.Port = LocalSendService.DefaultPort;
        _svc.Upsert(req.Info, ip);

        var files = req.Files.Values.ToList();

        // Plain text from share sheet: no file transfer, straight to the notch preview
        if (files.All(f => f.FileType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) && f.Preview != null))
        {
            var text = string.Join(Environment.NewLine, files.Select(f => f.Preview));
            TextReceived?.Invoke(
                string.IsNullOrWhiteSpace(req.Info.Alias) ? "Unbekanntes Gerät" : req.Info.Alias,
                text);
            await c.EmptyAsync(204, ct);
            return true;
        }

        var incoming = new IncomingRequest
        {
            SenderAlias = string.IsNullOrWhiteSpace(req.Info.Alias) ? "Unbekanntes Gerät" : req.Info.Alias,
            SenderFingerprint = req.Info.Fingerprint,
            SenderType = req.Info.DeviceType,
            Files = files
        };
        bool trusted;
        // Vertraut nur mit passendem Client-Zertifikat: den Fingerabdruck im Rumpf kann jeder behaupten.
        lock (_svc.Settings) trusted = string.Equals(peer, req.Info.Fingerprint, StringComparison.OrdinalIgnoreCase) &&
                                       _svc.Settings.TrustedDevices.Contains(req.Info.Fingerprint, StringComparer.OrdinalIgnoreCase);
        bool accept = trusted;
        if (!accept && Ask != null)
        {
            var decision = Ask(incoming);
            // WhenAny races the answer against a 90-second delay, and a timeout or a false answer
            // both lead to 403. Cancelling the connection ends the delay early, which also counts
            // as a refusal.
            accept = await Task.WhenAny(decision, Task.Delay(TimeSpan.FromSeconds(90), ct)) == decision && decision.Result;
        }
        if (!accept) { await c.EmptyAsync(403, ct); return true; }

        var s = new IncomingSession
        {
            Id = Guid.NewGuid().ToString("N"),
            SenderAlias = incoming.SenderAlias,
            SenderIp = ip,
            Files = req.Files.ToDictionary(kv => kv.Key, kv => (kv.Value, Guid.NewGuid().ToString("N"))),
            TotalBytes = incoming.TotalBytes
        };
        lock (_lock)
        {
            // Während der Nachfrage kann ein anderes Angebot angenommen worden sein: dessen Sitzung bleibt.
            busy = _session != null && Environment.TickCount64 - _session.LastActivity < 120000;
            if (!busy) _session = s;
        }
        // A 409 here discards the new session without raising SessionStarted.
        if (busy) { await c.EmptyAsync(409, ct); return true; }
        SessionStarted?.Invoke(s);

        var resp = new LsPrepareResponse
        {
            SessionId = s.Id,
            Files = s.Files.ToDictionary(kv => kv.Key, kv => kv.Value.Token)
        };
        await c.JsonAsync(200, JsonSerializer.Serialize(resp, LsJson.Default.LsPrepareResponse), ct);
        return true;
    }

    // ---- upload ----
    private async Task<bool> Upload(HttpConn c, HttpRequest r, string ip, CancellationToken ct)
    {
        var s = _session;
        string fileId = r.Query("fileId"), token = r.Query("token");
        var sessionId = s != null ? r.Query("sessionId") : null;
        // Answers 403 unless a session is active, the file id and token match, and the request
        // comes from the session's IP. A missing sessionId query is accepted; a wrong one is not.
        if (s == null || (sessionId != null && sessionId != s.Id) || fileId == null ||
            !s.Files.TryGetValue(fileId, out var f) || f.Token != token || s.SenderIp != ip)
        { await c.DrainAsync(r, ct); await c.EmptyAsync(403, ct); return true; }

        var dir = _svc.Settings.ResolveReceiveFolder();
        var rel = SafeRelative(f.File.FileName);
        // The sender's name becomes a cleaned relative path under the receive folder and is
        // numbered if it is already taken, so photo.jpg becomes photo (2).jpg.
        var finalPath = UniquePath(Path.Combine(dir, rel));
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath));
        // Data goes to a .notchpart file next to the target and is renamed only once it is
        // complete.
        var partPath = finalPath + ".notchpart";

        // Linked so that either the connection shutting down or a session cancel from CancelActive
        // or /cancel stops the copy.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Cts.Token);
        try
        {
            await using (var fs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None,
                             bufferSize: 1 << 20, options: FileOptions.Asynchronous))
            {
                // Preallocates the announced size. A body whose byte count differs throws, and the
                // catch then deletes the part file.
                if (f.File.Size > 0) fs.SetLength(f.File.Size);
                var total = await c.CopyBodyAsync(r, fs, n =>
                {
                    // Received is added atomically because several files may upload at once over
                    // separate connections. Refreshing LastActivity keeps the session from
                    // counting as idle.
                    Interlocked.Add(ref s.Received, n);
                    s.LastActivity = Environment.TickCount64;
                }, cts.Token, f.File.Size);
                if (total != f.File.Size) throw new IOException("Unvollständige Datei empfangen");
                fs.SetLength(total);
            }

            // The name is checked again because another file may have taken it while this one was
            // copying.
            var dest = UniquePath(finalPath);
            File.Move(partPath, dest, overwrite: false);
            if (DateTime.TryParse(f.File.Metadata?.Modified, out var mod))
                try { File.SetLastWriteTime(dest, mod); } catch { }
            lock (s.Saved) s.Saved.Add(dest);

            await c.EmptyAsync(200, ct);
            // The upload that brings Done up to the file count clears _session if it still holds
            // this session, then raises SessionCompleted.
            if (Interlocked.Increment(ref s.Done) == s.Files.Count)
            {
                lock (_lock) if (_session == s) _session = null;
                SessionCompleted?.Invoke(s);
            }
            return true;
        }
        catch (Exception ex)
        {
            try { File.Delete(partPath); } catch { }
            // Cancellations do not end the session here, but other errors do. Returning false
            // closes the connection.
            if (ex is not OperationCanceledException) EndSession(s, "Verbindung unterbrochen");
            return false;
        }
    }

    /// <summary>
    /// Ends only the current session, and only once: a stale session or a second call returns
    /// without raising SessionFailed.
    /// </summary>
    private void EndSession(IncomingSession s, string reason)
    {
        lock (_lock) { if (_session != s) return; _session = null; }
        SessionFailed?.Invoke(s, reason);
    }

    public void CancelActive()
    {
        var s = _session;
        if (s == null) return;
        // Cancelling the session token stops any upload in progress through its linked source.
        s.Cts.Cancel();
        EndSession(s, "Abgebrochen");
    }

    /// <summary>
    /// Keeps the sender's folders but drops empty, "." and ".." segments, replaces invalid
    /// file-name characters with '_' and trims each segment; for example, ../docs/./x.txt becomes
    /// docs/x.txt. Falls back to "Datei" when nothing is left.
    /// </summary>
    private static string SafeRelative(string name)
    {
        var parts = name.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
                        .Where(p => p != "." && p != "..")
                        .Select(p => new string(p.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()).Trim())
                        .Where(p => p.Length > 0).ToArray();
        return parts.Length == 0 ? "Datei" : Path.Combine(parts);
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path);
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Counts up from 2 until it finds an unused name, with no upper bound.
        for (int i = 2; ; i++)
        {
            var p = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(p)) return p;
        }
    }

    /// <summary>
    /// Cancels the accept loop and the connection handlers through _cts and stops the listener. The
    /// active session is not ended here.
    /// </summary>
    public void Dispose() { _cts.Cancel(); _listener?.Stop(); }
}
