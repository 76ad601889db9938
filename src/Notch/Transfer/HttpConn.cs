using System.Text;

namespace Notch.Transfer;

/// <summary>
/// Schlanker HTTP/1.1-Server-Teil für eine Verbindung (Keep-Alive): liest Anfragen samt Rumpf
/// aus einem Puffer und schreibt Antworten. Genug für das LocalSend-Protokoll und die Notch-Erweiterung.
/// </summary>
internal sealed class HttpConn(Stream stream)
{
    /// <summary>Obergrenze für Rümpfe, die ganz in den Speicher gelesen werden (JSON, Zwischenablage-Bilder).</summary>
    private const int MaxSmallBody = 32 << 20;

    private readonly byte[] _buf = new byte[256 * 1024];
    private int _pos, _len;

    /// <summary>Liest die nächste Anfrage; null, wenn die Gegenseite die Verbindung schließt.</summary>
    public async Task<HttpRequest?> ReadRequestAsync(CancellationToken ct)
    {
        var first = await ReadLineAsync(ct);
        while (first == "") first = await ReadLineAsync(ct);   // Leerzeilen vor der Anfragezeile sind erlaubt
        if (first == null) return null;
        var parts = first.Split(' ');
        if (parts.Length != 3) throw new IOException("Ungültige Anfragezeile");

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? line;
        while ((line = await ReadLineAsync(ct)) is { Length: > 0 })
        {
            var colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        if (line == null) return null;   // mitten im Kopf getrennt
        return new HttpRequest(parts[0], parts[1], parts[2], headers);
    }

    public Task JsonAsync(int status, string json, CancellationToken ct) =>
        WriteAsync(status, "application/json", Encoding.UTF8.GetBytes(json), ct);

    public Task EmptyAsync(int status, CancellationToken ct) => WriteAsync(status, null, [], ct);

    /// <summary>Liest den ganzen (kleinen) Rumpf.</summary>
    public async Task<byte[]> ReadSmallBodyAsync(HttpRequest r, CancellationToken ct)
    {
        if (r.Remaining > MaxSmallBody) throw new IOException("Anfrage zu groß");
        var ms = new MemoryStream((int)Math.Max(0, r.Remaining));
        await CopyBodyAsync(r, ms, _ => { }, ct, r.Remaining);
        return ms.ToArray();
    }

    /// <summary>Überliest den ungelesenen Rumpf, damit die nächste Anfrage sauber beginnt.</summary>
    public Task DrainAsync(HttpRequest r, CancellationToken ct) => CopyBodyAsync(r, Stream.Null, _ => { }, ct, r.Remaining);

    /// <summary>
    /// Kopiert den Rumpf nach <paramref name="dest"/> und meldet jeden Block. Ohne Content-Length gilt
    /// die angemeldete Größe <paramref name="expected"/>. Gibt die Zahl der Bytes zurück; bricht die
    /// Verbindung ab, sind es weniger.
    /// </summary>
    public async Task<long> CopyBodyAsync(HttpRequest r, Stream dest, Action<int> progress, CancellationToken ct, long expected)
    {
        if (r.Remaining < 0) r.Remaining = expected;
        long total = 0;
        while (r.Remaining > 0)
        {
            if (_pos == _len && !await FillAsync(ct)) break;
            var n = (int)Math.Min(r.Remaining, _len - _pos);
            await dest.WriteAsync(_buf.AsMemory(_pos, n), ct);
            _pos += n; r.Remaining -= n; total += n;
            progress(n);
        }
        return total;
    }

    private async Task WriteAsync(int status, string? contentType, byte[] body, CancellationToken ct)
    {
        var head = new StringBuilder($"HTTP/1.1 {status} {Reason(status)}\r\n");
        if (contentType != null) head.Append($"Content-Type: {contentType}\r\n");
        if (status != 204) head.Append($"Content-Length: {body.Length}\r\n");   // 204 trägt keine Länge
        head.Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()), ct);
        if (body.Length > 0) await stream.WriteAsync(body, ct);
        await stream.FlushAsync(ct);
    }

    private static string Reason(int status) => status switch
    {
        200 => "OK",
        204 => "No Content",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        409 => "Conflict",
        _ => "Status",
    };

    private async ValueTask<string?> ReadLineAsync(CancellationToken ct)
    {
        while (true)
        {
            var i = Array.IndexOf(_buf, (byte)'\n', _pos, _len - _pos);
            if (i >= 0)
            {
                var line = Encoding.Latin1.GetString(_buf, _pos, i - _pos).TrimEnd('\r');
                _pos = i + 1;
                return line;
            }
            if (_pos == 0 && _len == _buf.Length) throw new IOException("Kopfzeile zu lang");
            if (!await FillAsync(ct)) return null;
        }
    }

    /// <summary>Liest nach; der ungelesene Rest rückt an den Pufferanfang.</summary>
    private async ValueTask<bool> FillAsync(CancellationToken ct)
    {
        if (_pos > 0)
        {
            Buffer.BlockCopy(_buf, _pos, _buf, 0, _len - _pos);
            _len -= _pos;
            _pos = 0;
        }
        var n = await stream.ReadAsync(_buf.AsMemory(_len), ct);
        _len += n;
        return n > 0;
    }
}

/// <summary>Eine HTTP-Anfrage: Methode, Pfad ohne Query, Query-Werte; der Rumpf liegt noch im <see cref="HttpConn"/>.</summary>
internal sealed class HttpRequest
{
    private readonly string _query;

    public string Method { get; }
    public string Path { get; }
    /// <summary>Die Gegenseite will die Verbindung nach der Antwort schließen.</summary>
    public bool Close { get; }
    /// <summary>Noch ungelesene Bytes des Rumpfs; -1 ohne Content-Length.</summary>
    internal long Remaining;

    public HttpRequest(string method, string target, string version, Dictionary<string, string> headers)
    {
        Method = method.ToUpperInvariant();
        var q = target.IndexOf('?');
        Path = Uri.UnescapeDataString(q < 0 ? target : target[..q]);
        _query = q < 0 ? "" : target[(q + 1)..];
        headers.TryGetValue("Connection", out var connection);
        Close = version == "HTTP/1.0"
            ? !string.Equals(connection, "keep-alive", StringComparison.OrdinalIgnoreCase)
            : string.Equals(connection, "close", StringComparison.OrdinalIgnoreCase);
        Remaining = headers.TryGetValue("Content-Length", out var len) && long.TryParse(len, out var n) ? n : -1;
    }

    public string? Query(string name)
    {
        foreach (var pair in _query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            if (key == name) return eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
        }
        return null;
    }
}
