/*
 * Runs a small HTTP/1.1 server on the loopback port that takes one POST per connection and passes
 * its JSON body to the app through events: folder paths, detected browser streams and Claude Code
 * hook events. Start opens the listener, AcceptLoop hands each connection to HandleAsync, which
 * reads it with ReadAsync, dispatches with RouteAsync, then answers with JSON and closes. A
 * PermissionRequest hook awaits the PermissionRequested callback, and its answer becomes the hook
 * reply. The static part edits the Claude settings file so the hooks point at this server, using
 * the hook URL both as the entry and as the marker for finding it again.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Notch.Core;

/// <summary>Ein Hook-Ereignis von Claude Code: Sitzung, Projekt (Ordnername von cwd), Art und die ganze Nutzlast.</summary>
internal sealed record AgentEvent(string Session, string Project, string Kind, JsonObject Data);

/// <summary>Was die Notch über eine Claude-Sitzung weiß.</summary>
internal sealed class AgentSession
{
    public string Project { get; set; } = "";
    /// <summary>
    /// Set by the consumers of Event; nothing in this class reads or writes it.
    /// </summary>
    public bool Working { get; set; }

    /// <summary>Environment.TickCount64 beim Beginn der Arbeit</summary>
    public long Since { get; set; }
}

/// <summary>
/// Lokale Brücke auf 127.0.0.1:47812 (nur Loopback): Claude-Code-Hooks (HTTP-Hooks, von SetInstalled in
/// ~/.claude/settings.json eingetragen), die Browser-Erweiterung (erkannte Streams) und Ordner, die eine
/// zweite Notch-Instanz aus dem Explorer weiterreicht. Jede Art trägt ihren eigenen Kopf (X-Notch-…: 1),
/// den eine fremde Webseite ohne Erlaubnis nicht setzen kann.
/// </summary>
internal sealed class AgentBridge
{
    private const int Port = 47812;
    private const string HookPath = "/notch/claude";
    /// <summary>
    /// The same string is written into the settings file and searched for by IsInstalled and Ours,
    /// so changing Port or HookPath makes earlier entries unrecognisable.
    /// </summary>
    private static readonly string s_hookUrl = $"http://127.0.0.1:{Port}{HookPath}";

    /// <summary>die Hook-Ereignisse, die die Notch braucht; PermissionRequest wartet auf die Antwort in der Notch</summary>
    private static readonly string[] s_kinds =
        ["UserPromptSubmit", "PreToolUse", "Notification", "Stop", "SessionEnd", "PermissionRequest"];

    /// <summary>
    /// Raised for every hook kind except PermissionRequest, on the thread that handles the
    /// connection rather than a UI thread.
    /// </summary>
    public event Action<AgentEvent>? Event;
    public event Action<string>? FolderRequested;
    public event Action<DetectedStream, bool>? StreamDetected;

    /// <summary>Fragt den Nutzer: true = erlauben, false = ablehnen, null = Claude fragt selbst.</summary>
    public Func<AgentEvent, Task<bool?>>? PermissionRequested;

    /// <summary>
    /// Stays null if the port was taken, and nothing retries in that case.
    /// </summary>
    private TcpListener? _listener;

    public void Start()
    {
        try
        {
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
        }
        catch (SocketException e)
        {
            // The bridge then stays off for the whole run; the app keeps going without it.
            Log.Warn($"Agent-Brücke: Port {Port} nicht frei – {e.Message}");
            return;
        }
        // Fire-and-forget: the loop runs until accepting throws.
        _ = AcceptLoop(_listener);
        Log.Info($"Agent-Brücke hört auf 127.0.0.1:{Port}");
    }

    /// <summary>
    /// Any accept failure, including a stopped listener, logs once and ends the loop for good.
    /// </summary>
    private async Task AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception e) { Log.Warn("Agent-Brücke: " + e.Message); return; }
            // Each connection gets its own task, so a PermissionRequest waiting on the user does
            // not hold up other requests.
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    /// <summary>Eine Anfrage je Verbindung: lesen, verteilen, mit JSON antworten.</summary>
    private async Task HandleAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        // Non-POST requests and unknown or unmarked paths keep this 404 with an empty body.
        int status = 404;
        string reply = "";
        try
        {
            var (method, path, headers, body) = await ReadAsync(stream);
            if (method == "POST") (status, reply) = await RouteAsync(path, headers, body);
        }
        catch (Exception e)
        {
            Log.Warn("Agent-Brücke: " + e.Message);
            // Covers unreadable requests, a malformed Content-Length, bodies that are not a JSON
            // object, and exceptions thrown by event handlers.
            status = 400;
        }
        var bytes = Encoding.UTF8.GetBytes(reply);
        // Every status other than 200 gets the reason text "Error"; Connection: close matches the
        // one-request-per-connection handling.
        var head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: application/json\r\n" +
                   $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
        try
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
            await stream.WriteAsync(bytes);
        }
        catch (IOException) { /* Gegenseite schon weg */ }
    }

    /// <summary>Liest Startzeile, Köpfe und den Rumpf (Content-Length).</summary>
    private static async Task<(string Method, string Path, Dictionary<string, string> Headers, string Body)> ReadAsync(Stream s)
    {
        var buf = new MemoryStream();
        var chunk = new byte[8192];
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string[] start = [];
        int end = -1, length = 0;
        // Keeps reading until the header end is found and the body is complete; for example, a
        // blank line ending at offset 100 gives end 104, and Content-Length 20 reads on until 124
        // bytes are buffered. Any bytes past that are ignored.
        while (end < 0 || buf.Length < end + length)
        {
            int n = await s.ReadAsync(chunk);
            if (n == 0) throw new IOException("Anfrage unvollständig");
            buf.Write(chunk, 0, n);
            // Once the header is parsed, later chunks only need to fill the body.
            if (end >= 0) continue;
            var text = Encoding.ASCII.GetString(buf.GetBuffer(), 0, (int)buf.Length);
            int i = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (i < 0)
            {
                // Caps the buffer at 64 KiB while no header end has arrived.
                if (buf.Length > 64 * 1024) throw new IOException("Kopf zu groß");
                continue;
            }
            end = i + 4;
            var lines = text[..i].Split("\r\n");
            start = lines[0].Split(' ');
            foreach (var line in lines.Skip(1))
                if (line.IndexOf(':') is var c and > 0) headers[line[..c].Trim()] = line[(c + 1)..].Trim();
            // A missing header means an empty body; a non-numeric value makes int.Parse throw,
            // which becomes a 400.
            length = int.Parse(headers.GetValueOrDefault("Content-Length", "0"));
            // 4 << 20 is 4 MiB, so bodies of 4,194,304 bytes or more are rejected.
            if (length is < 0 or > 4 << 20) throw new IOException("Anfrage zu groß");
        }
        return (start[0], start.Length > 1 ? start[1] : "/", headers, Encoding.UTF8.GetString(buf.GetBuffer(), end, length));
    }

    private async Task<(int Status, string Reply)> RouteAsync(string path, Dictionary<string, string> headers, string body)
    {
        bool Marked(string header) => headers.TryGetValue(header, out var v) && v == "1";
        // An empty body or a JSON array also throws here and ends in a 400.
        var json = JsonNode.Parse(body) as JsonObject ?? throw new FormatException("kein JSON-Objekt");
        switch (path)
        {
            // Each route also needs its own marker header with exactly the value "1"; otherwise
            // the switch falls through to 404.
            case "/notch/folder" when Marked("X-Notch-Folder"):
                if ((string?)json["path"] is { Length: > 0 } folder) FolderRequested?.Invoke(folder);
                return (200, "{}");
            case "/notch/streams" when Marked("X-Notch-Stream"):
                // Only a positive size is kept; zero, negative or missing values become null.
                long? size = json["size"] is JsonValue sv && sv.TryGetValue(out long l) && l > 0 ? l : null;
                // The time is read as Unix milliseconds and turned into local time; without it,
                // the receive time is used.
                var seen = json["time"] is JsonValue tv && tv.TryGetValue(out long ms)
                    ? DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime : DateTime.Now;
                StreamDetected?.Invoke(new DetectedStream((string?)json["url"] ?? "", (string?)json["format"] ?? "",
                    (string?)json["title"] ?? "", (string?)json["pageUrl"] ?? "", (string?)json["referer"], size, seen),
                    (bool?)json["download"] ?? false);
                return (200, "{}");
            // The hook reply is the body Claude Code reads, so it must stay a JSON object string.
            case HookPath when Marked("X-Notch-Agent"):
                return (200, await HookAsync(json));
        }
        return (404, "");
    }

    /// <summary>
    /// Ein Claude-Code-Hook. PermissionRequest wartet auf die Entscheidung in der Notch und gibt sie als
    /// Hook-Antwort zurück; ohne Entscheidung („{}“) zeigt Claude seine eigene Rückfrage.
    /// </summary>
    private async Task<string> HookAsync(JsonObject data)
    {
        // The trailing separator is trimmed so that "C:\\src\\app\\" yields "app"; an empty
        // result, such as a missing cwd or a drive root, falls back to "Claude".
        var cwd = Path.TrimEndingDirectorySeparator((string?)data["cwd"] ?? "");
        var e = new AgentEvent((string?)data["session_id"] ?? "",
            Path.GetFileName(cwd) is { Length: > 0 } project ? project : "Claude",
            (string?)data["hook_event_name"] ?? "", data);
        if (e.Kind != "PermissionRequest")
        {
            Event?.Invoke(e);
            return "{}";
        }
        // With no handler attached, or when the handler returns null, the hook answers "{}".
        var allow = PermissionRequested is { } ask ? await ask(e) : null;
        if (allow is null) return "{}";
        // Produces
        // {"hookSpecificOutput":{"hookEventName":"PermissionRequest","decision":{"behavior":"allow"}}},
        // or "deny" when the user refuses.
        return new JsonObject
        {
            ["hookSpecificOutput"] = new JsonObject
            {
                ["hookEventName"] = "PermissionRequest",
                ["decision"] = new JsonObject { ["behavior"] = allow.Value ? "allow" : "deny" },
            },
        }.ToJsonString();
    }

    // ------------------------------------------------------------------
    // Hooks in ~/.claude/settings.json
    // ------------------------------------------------------------------

    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");

    /// <summary>Stehen die Notch-Hooks in den Claude-Einstellungen?</summary>
    public static bool IsInstalled()
    {
        // A plain text search for the hook URL, so any occurrence counts as installed; a file that
        // cannot be read counts as not installed.
        try { return File.Exists(SettingsPath) && File.ReadAllText(SettingsPath).Contains(s_hookUrl); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Trägt die Notch-Hooks ein oder wieder aus. Eigene Hooks des Nutzers bleiben unberührt; Austragen
    /// entfernt nur, was die Notch eingetragen hat, und leere Reste davon. false, wenn die Datei nicht ging.
    /// </summary>
    public static bool SetInstalled(bool on)
    {
        try
        {
            // Returns early when nothing would change, so repeated calls add no duplicate groups.
            if (on == IsInstalled()) return true;
            var path = SettingsPath;
            // A settings file whose root is not an object throws, and the catch returns false
            // without writing anything.
            var root = File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new FormatException("kein JSON-Objekt")
                : new JsonObject();
            if (on)
            {
                // Existing user groups in each hook kind are kept; one new group with the Notch
                // HTTP hook is appended per kind.
                if (root["hooks"] is not JsonObject hooks) root["hooks"] = hooks = new JsonObject();
                foreach (var kind in s_kinds)
                {
                    if (hooks[kind] is not JsonArray groups) hooks[kind] = groups = new JsonArray();
                    groups.Add(new JsonObject
                    {
                        ["hooks"] = new JsonArray(new JsonObject
                        {
                            ["type"] = "http",
                            ["url"] = s_hookUrl,
                            ["headers"] = new JsonObject { ["X-Notch-Agent"] = "1" },
                            ["timeout"] = kind == "PermissionRequest" ? 30 : 5,
                        }),
                    });
                }
            }
            else if (root["hooks"] is JsonObject hooks)
            {
                // Iterates over a snapshot so that keys can be removed from hooks during the loop.
                foreach (var (kind, node) in hooks.ToList())
                {
                    if (node is not JsonArray groups) continue;
                    var ours = groups.Where(Ours).ToList();
                    if (ours.Count == 0) continue;
                    foreach (var g in ours) groups.Remove(g);
                    // Kinds and the hooks object are removed only once emptied, leaving user
                    // entries in place.
                    if (groups.Count == 0) hooks.Remove(kind);
                }
                if (hooks.Count == 0) root.Remove("hooks");
            }
            // Creates the .claude folder on first install.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }));
            Log.Info("Claude-Hooks " + (on ? "eingetragen" : "ausgetragen"));
            return true;
        }
        catch (Exception e)
        {
            Log.Warn("Claude-Einstellungen: " + e.Message);
            return false;
        }
    }

    /// <summary>eine Hook-Gruppe, die die Notch eingetragen hat</summary>
    private static bool Ours(JsonNode? group) =>
        group?["hooks"] is JsonArray hs && hs.Any(h => h?["url"] is JsonValue v && v.TryGetValue(out string? u) && u == s_hookUrl);
}
