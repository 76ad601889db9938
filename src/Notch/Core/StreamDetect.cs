using System.Text.RegularExpressions;

namespace Notch.Core;

/// <summary>Ein im Browser beobachteter Medienstrom.</summary>
public sealed record DetectedStream(
    string Url, string Format, string Title, string PageUrl, string? Referer,
    long? Size, DateTime SeenAt);

/// <summary>
/// Erkennt Medienströme anhand von URL-Endung und Content-Type. Adaptive
/// Streams (m3u8/mpd) sind das eigentliche Ziel; direkte Dateien und
/// Segmente werden ebenfalls angeboten.
/// </summary>
public static class StreamDetector
{
    /// <summary>Liefert das Format (kleingeschrieben) oder null, wenn der
    /// Request kein Medienstrom ist.</summary>
    public static string? Classify(Uri uri, string? contentType = null)
    {
        // Unescaped and lowercased, so "%2Em3u8" and ".M3U8" both match.
        var path = Uri.UnescapeDataString(uri.AbsolutePath).ToLowerInvariant();
        var query = uri.Query.ToLowerInvariant();
        var ct = (contentType ?? "").ToLowerInvariant();

        if (path.EndsWith(".m3u8") || query.Contains(".m3u8") ||
            ct is "application/vnd.apple.mpegurl" or "application/x-mpegurl" or "audio/mpegurl")
            return "m3u8";
        if (path.EndsWith(".mpd") || query.Contains(".mpd") || ct == "application/dash+xml")
            return "mpd";
        // Segmente werden ebenfalls gemeldet, damit der Nutzer sie als Quelle
        // prüfen kann. Die Playlist bleibt der Empfehlungsweg.
        if (path.EndsWith(".m4s") || query.Contains(".m4s") || ct == "video/iso.segment")
            return "m4s";
        // ts, webm and mp4 count in the query only at the end of a value. m3u8, mpd and m4s count
        // anywhere, so a manifest link wins over segment checks.
        if (path.EndsWith(".ts") || EndsIn(query, ".ts") || ct == "video/mp2t")
            return "ts";
        // The ".webm0" ending is reported as plain "webm".
        if (path.EndsWith(".webm") || path.EndsWith(".webm0") || EndsIn(query, ".webm") ||
            ct is "video/webm" or "audio/webm")
            return "webm";
        if (path.EndsWith(".mp4") || EndsIn(query, ".mp4") || ct == "video/mp4")
            return "mp4";
        return null;
    }

    // Im Query zählt eine Endung nur am Ende eines Werts („?datei=film.mp4&…“), nicht in „tabelle.tsv“.
    private static bool EndsIn(string query, string ext) => Regex.IsMatch(query, Regex.Escape(ext) + "(?:&|$)");

    /// <summary>
    /// Unknown formats are shown uppercased.
    /// </summary>
    public static string Badge(string format) => format.ToLowerInvariant() switch {
        "m3u8" => "HLS (.m3u8)",
        "mpd" => "DASH (.mpd)",
        "ts" => "TS-Segment (.ts)",
        "m4s" => "DASH-Segment (.m4s)",
        "webm" or "webm0" => "WebM (.webm)",
        "mp4" => "MP4 (.mp4)",
        var f => f.ToUpperInvariant(),
    };

    /// <summary>Kleinere Werte sind bessere Quellen: Playlists vor
    /// Einzeldateien vor Segmenten.</summary>
    public static int Priority(string format) => format.ToLowerInvariant() switch {
        "m3u8" => 0,
        "mpd" => 1,
        "mp4" => 2,      // einzelne Datei
        "webm" or "webm0" => 3,
        "ts" => 4,       // Segmente – nur Bausteine
        "m4s" => 5,
        _ => 6,
    };

    // URL-fähige Zeichen UND JSON-Escaping: Streams stecken oft in
    // "url":"https:\/\/…". Ohne "\" lief der Treffer in die schließenden
    // Anführungszeichen, und die Datei wurde nie gefunden. Die Endung muss den Pfad beenden:
    // „cdn.tsinghua…“ oder „…/mp4:film.mp4/playlist.m3u8“ enden dort nicht.
    private static readonly Regex s_streamUrlRx = new(
        """https?://[^\s<>"'\\]+?\.(?:m3u8|mpd|m4s|ts|mp4|webm0?)(?![\w./%-])(?:\?[^\s<>"'\\]*)?""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Sucht direkt referenzierte Medienströme im HTML – bei manchen Seiten
    /// stehen die mp4-Varianten als Klartext im Markup
    /// und kommen nicht über die Netzwerk-Beobachtung.
    /// </summary>
    public static List<DetectedStream> ScanHtml(Uri pageUri, string html, string title)
    {
        var found = new List<DetectedStream>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The regex excludes backslashes, so "\/" must become "/" before matching.
        var text = html.Replace("\\/", "/"); // JSON-Escaping aufheben
        foreach (Match m in s_streamUrlRx.Matches(text))
        {
            // HTML-Entities wie &amp; werden vor dem Parsen aufgelöst.
            var raw = System.Net.WebUtility.HtmlDecode(m.Value.TrimEnd(',', ';', ')', ']'));
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https")) continue;
            var fmt = Classify(u);
            // Classify runs again on the parsed URI. Duplicates are dropped by absolute URI,
            // ignoring case.
            if (fmt == null || !seen.Add(u.AbsoluteUri)) continue;
            // The page URL serves as both page and referer; the size stays unknown.
            found.Add(new(u.AbsoluteUri, fmt, title, pageUri.AbsoluteUri,
                pageUri.AbsoluteUri, null, DateTime.Now));
        }
        // OrderBy is stable, so streams of equal priority keep their order in the page.
        return found.OrderBy(s => Priority(s.Format)).ToList();
    }
}
