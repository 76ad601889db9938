using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Notch.Core;

namespace Notch.Transfer;

/// <summary>
/// Gemeinsame Zwischenablage zwischen gekoppelten PCs (Notch-Erweiterung unter <c>/api/notch/v1/</c>).
/// Koppeln: <c>pair</c> mit einem Code, den beide Seiten anzeigen; die angefragte Seite bestätigt und
/// schickt ein gemeinsames Geheimnis zurück (<see cref="Settings.ClipPeers"/>: Fingerabdruck → Geheimnis).
/// Danach ist jede Anfrage <c>POST /api/notch/v1/{kind}?from=&lt;fp&gt;&amp;time=&lt;unixMs&gt;&amp;sig=&lt;hex&gt;</c>
/// mit HMAC-SHA256 über Art, Absender, Zeit und Rumpf signiert; eine falsche Signatur ergibt 401.
/// </summary>
internal sealed class ClipSync(LocalSendService svc)
{
    private const string Prefix = "/api/notch/v1/";
    /// <summary>So weit darf die Uhr des Absenders abweichen, bevor eine Nachricht als alt gilt.</summary>
    private static readonly TimeSpan MaxSkew = TimeSpan.FromMinutes(5);

    /// <summary>Fragt, ob ein Gerät koppeln darf (Anzeigename, Code).</summary>
    public Func<string, string, Task<bool>>? PairRequested;
    /// <summary>Text von einem gekoppelten PC (Anzeigename, Text).</summary>
    public Action<string, string>? TextArrived;
    /// <summary>Bild (PNG) von einem gekoppelten PC (Anzeigename, Bytes).</summary>
    public Action<string, byte[]>? ImageArrived;
    /// <summary>Kopierte Dateien werden angeboten (Fingerabdruck, Anzeigename, Angebot).</summary>
    public Action<string, string, ClipOffer>? OfferArrived;

    /// <summary>Das letzte eigene Angebot: erst wenn es jemand holt, werden die Dateien gesendet.</summary>
    private (string Id, List<ShelfFile> Files)? _offer;

    /// <summary>Fingerabdrücke der gekoppelten PCs.</summary>
    public IReadOnlyList<string> Peers
    {
        get { lock (svc.Settings) return svc.Settings.ClipPeers?.Keys.ToList() ?? []; }
    }

    // ----- Eingang ----------------------------------------------------------

    public async Task<bool> HandleAsync(HttpConn c, HttpRequest r, string path, CancellationToken ct)
    {
        // The path is expected to start with Prefix. Any remaining text, including further
        // slashes, falls through to 404.
        var kind = path[Prefix.Length..];
        // The body is read before verification because the signature covers it.
        var body = await c.ReadSmallBodyAsync(r, ct);
        // Pairing is the only unsigned kind. All other kinds must pass Verify.
        if (kind == "pair") return await PairAnswerAsync(c, body, ct);

        // Missing parameters become empty strings, and Verify rejects those with 401.
        string from = r.Query("from") ?? "", time = r.Query("time") ?? "", sig = r.Query("sig") ?? "";
        if (!Verify(from, kind, time, sig, body)) { await c.EmptyAsync(401, ct); return true; }
        var alias = svc.Find(from)?.Alias ?? "Anderer PC";

        try
        {
            switch (kind)
            {
                case "text":
                    TextArrived?.Invoke(alias, Encoding.UTF8.GetString(body));
                    break;
                case "image":
                    ImageArrived?.Invoke(alias, body);
                    break;
                case "offer":
                    // A literal JSON null gives 400. Malformed JSON throws and also ends in 400.
                    var offer = JsonSerializer.Deserialize(body, ClipJson.Default.ClipOffer);
                    if (offer == null) { await c.EmptyAsync(400, ct); return true; }
                    OfferArrived?.Invoke(from, alias, offer);
                    break;
                case "pull":
                    // Der Gekoppelte holt das Angebot: per LocalSend an ihn senden, er vertraut uns.
                    var want = JsonSerializer.Deserialize(body, ClipJson.Default.ClipPullRequest);
                    // Read the field once, because SendFilesAsync may replace it at any time. Only
                    // the latest offer can be pulled, and an older id gets 404.
                    var mine = _offer;
                    var dev = svc.Find(from);
                    if (want == null || mine == null || mine.Value.Id != want.Id || dev == null)
                    { await c.EmptyAsync(404, ct); return true; }
                    // Sending is only started, not awaited, so 200 means accepted, not delivered.
                    svc.Sender.Start(dev, mine.Value.Files);
                    break;
                default:
                    await c.EmptyAsync(404, ct);
                    return true;
            }
        }
        catch (JsonException) { await c.EmptyAsync(400, ct); return true; }
        await c.EmptyAsync(200, ct);
        return true;
    }

    private async Task<bool> PairAnswerAsync(HttpConn c, byte[] body, CancellationToken ct)
    {
        ClipPairRequest? req;
        try { req = JsonSerializer.Deserialize(body, ClipJson.Default.ClipPairRequest); }
        catch (JsonException) { req = null; }
        if (req == null || req.Fingerprint.Length == 0) { await c.EmptyAsync(400, ct); return true; }

        bool ok = false;
        if (PairRequested is { } ask)
        {
            var decision = ask(req.Alias, req.Code);
            // A reply after 90 s, or cancellation of ct, ends the delay first and counts as a
            // refusal (403). Result is read only after decision has completed.
            ok = await Task.WhenAny(decision, Task.Delay(TimeSpan.FromSeconds(90), ct)) == decision && decision.Result;
        }
        if (!ok) { await c.EmptyAsync(403, ct); return true; }

        // 32 random bytes become 64 hex characters. Sign decodes them back into a 32-byte HMAC
        // key.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // Stored under the fingerprint the requester sends about itself.
        Remember(req.Fingerprint, secret);
        Log.Info($"Zwischenablage gekoppelt mit {req.Alias}");
        await c.JsonAsync(200, JsonSerializer.Serialize(new ClipPairResponse(secret), ClipJson.Default.ClipPairResponse), ct);
        return true;
    }

    private bool Verify(string from, string kind, string time, string sig, byte[] body)
    {
        string? secret = null;
        lock (svc.Settings) svc.Settings.ClipPeers?.TryGetValue(from, out secret);
        // An unknown sender or a non-numeric time fails before any hashing.
        if (secret == null || !long.TryParse(time, out var ms)) return false;
        // Duration() rejects both old and future timestamps that lie more than 5 minutes from this
        // clock.
        if ((DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(ms)).Duration() > MaxSkew) return false;
        try
        {
            // Malformed hex throws FormatException and is rejected. A signature of the wrong
            // length compares as unequal.
            return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(sig), Sign(secret, kind, from, time, body));
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// The signed bytes are "kind\nfrom\ntime\n" followed by the raw body. The receiver rebuilds
    /// exactly this sequence, so the order and separators must match on both sides.
    /// </summary>
    private static byte[] Sign(string secret, string kind, string from, string time, byte[] body) =>
        HMACSHA256.HashData(Convert.FromHexString(secret), (byte[])[.. Encoding.UTF8.GetBytes($"{kind}\n{from}\n{time}\n"), .. body]);

    // ----- Ausgang ----------------------------------------------------------

    /// <summary>Bittet <paramref name="d"/> ums Koppeln; dort muss derselbe Code bestätigt werden.</summary>
    public async Task<bool> PairAsync(Device d, string code)
    {
        var req = new ClipPairRequest(svc.Identity.Fingerprint, svc.Settings.DeviceName, code);
        // 95 s is longer than the 90 s the other side waits, so its 403 arrives before this
        // request times out.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(95));   // dort wartet ein Mensch
        using var r = await svc.Http(d.Fingerprint).PostAsync(d.BaseUrl + Prefix + "pair",
            LocalSendService.Json(req, ClipJson.Default.ClipPairRequest), cts.Token);
        if (!r.IsSuccessStatusCode) return false;
        var resp = JsonSerializer.Deserialize(await r.Content.ReadAsByteArrayAsync(cts.Token), ClipJson.Default.ClipPairResponse);
        if (string.IsNullOrEmpty(resp?.Secret)) return false;
        Remember(d.Fingerprint, resp.Secret);
        return true;
    }

    /// <summary>Entkoppelt: Geheimnis weg, und das Gerät fragt beim Senden wieder nach.</summary>
    public void Unpair(string fingerprint)
    {
        lock (svc.Settings)
        {
            svc.Settings.ClipPeers?.Remove(fingerprint);
            // Removing trust as well means LocalSend transfers from this device ask again.
            svc.Settings.TrustedDevices.RemoveAll(f => string.Equals(f, fingerprint, StringComparison.OrdinalIgnoreCase));
            svc.Settings.Save();
        }
    }

    /// <summary>Gekoppelt heißt auch vertraut: Dateien vom Partner kommen ohne Nachfrage an.</summary>
    private void Remember(string fingerprint, string secret)
    {
        lock (svc.Settings)
        {
            (svc.Settings.ClipPeers ??= [])[fingerprint] = secret;
            // The contains check keeps the trusted list free of duplicates that differ only in
            // case.
            if (!svc.Settings.TrustedDevices.Contains(fingerprint, StringComparer.OrdinalIgnoreCase))
                svc.Settings.TrustedDevices.Add(fingerprint);
            svc.Settings.Save();
        }
    }

    public Task SendTextAsync(string text) => ToAllAsync("text", Encoding.UTF8.GetBytes(text));

    public Task SendImageAsync(byte[] png) => ToAllAsync("image", png);

    /// <summary>Bietet kopierte Dateien an; geholt werden sie erst mit <see cref="PullAsync"/>.</summary>
    public Task SendFilesAsync(IReadOnlyList<string> paths)
    {
        // Paths that no longer exist are silently dropped. Sizes are taken at offer time.
        var files = paths.Where(File.Exists)
            .Select(p => new ShelfFile(p, Path.GetFileName(p), new FileInfo(p).Length)).ToList();
        if (files.Count == 0) return Task.CompletedTask;
        var id = Guid.NewGuid().ToString("N");
        // Replaces the previous offer, so its id can no longer be pulled.
        _offer = (id, files);
        var offer = new ClipOffer(id, files.Select(f => new ClipOfferFile(f.Name, f.Size)).ToList());
        return ToAllAsync("offer", JsonSerializer.SerializeToUtf8Bytes(offer, ClipJson.Default.ClipOffer));
    }

    /// <summary>Holt ein Angebot: der andere PC sendet die Dateien dann per LocalSend.</summary>
    public Task<bool> PullAsync(string fingerprint, string id) =>
        PostSignedAsync(fingerprint, "pull", JsonSerializer.SerializeToUtf8Bytes(new ClipPullRequest(id), ClipJson.Default.ClipPullRequest));

    /// <summary>An alle gekoppelten PCs, die gerade im Netz sind; nichts, solange der Abgleich aus ist.</summary>
    private Task ToAllAsync(string kind, byte[] body) => !svc.Settings.ClipSync ? Task.CompletedTask :
        Task.WhenAll(Peers.Where(fp => svc.Find(fp) != null).Select(fp => PostSignedAsync(fp, kind, body)));

    /// <summary>Signierte Nachricht an einen gekoppelten PC; <paramref name="baseUrl"/> statt der bekannten Adresse.</summary>
    public async Task<bool> PostSignedAsync(string fingerprint, string kind, byte[] body, string? baseUrl = null)
    {
        string? secret = null;
        lock (svc.Settings) svc.Settings.ClipPeers?.TryGetValue(fingerprint, out secret);
        baseUrl ??= svc.Find(fingerprint)?.BaseUrl;
        if (secret == null || baseUrl == null) return false;

        var from = svc.Identity.Fingerprint;
        // The same time string is signed and sent, so both sides hash identical text.
        var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        var sig = Convert.ToHexString(Sign(secret, kind, from, time, body));
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var r = await svc.Http(fingerprint).PostAsync($"{baseUrl}{Prefix}{kind}?from={from}&time={time}&sig={sig}",
                new ByteArrayContent(body), cts.Token);
            return r.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // The log shows at most the first 12 characters of the fingerprint.
            Log.Info($"Zwischenablage an {fingerprint[..Math.Min(12, fingerprint.Length)]}: {ex.Message}");
            return false;
        }
    }
}
