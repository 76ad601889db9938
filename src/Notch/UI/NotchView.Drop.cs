/*
 * Turns a link dragged onto the notch into an offer for the user. ExtractLinkAsync gathers
 * candidate strings from the drag formats and any dragged `.url`/`.website` shortcuts in a fixed
 * priority order, and returns the first absolute http, https or data address after unwrapping
 * known redirect links. OnLinkDropped then routes that address through ordered checks (data image,
 * streaming service, stream sniffer, video site, probed content type, page scan, media tools) and
 * stops at the first that applies. LinkActivity wraps ShowActivity and sets how long the resulting
 * activity is held.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Notch.Core;
using Notch.Shell;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using Point = Windows.Foundation.Point;
using IoFile = System.IO.File;

namespace Notch.UI;

public sealed partial class NotchView
{
    // ---------- Links reinziehen: Text / Seite öffnen ---------------------

    static string ToolsDir => Path.Combine(Notch.Core.Log.Dir, "tools");

    /// <summary>
    /// Shows a link activity without the other ShowActivity options. `_linkHoldMs` becomes -1 for
    /// progress activities or ones with no buttons at all, otherwise 9000.
    /// </summary>
    void LinkActivity(string title, string sub, float height, Mood mood, (string, Action)? primary = null,
        (string, Action)? secondary = null, bool progress = false, IReadOnlyList<(string, Action)>? extra = null)
    {
        ShowActivity(title, sub, height, mood, primary, secondary, progress, false, false, 0d, false, extra);
        _linkHoldMs = (progress || (primary == null && secondary == null && extra == null)) ? -1 : 9000;
    }

    /// <summary>
    /// Plain Text and Html count as possible carriers too; whether they actually hold an address is
    /// decided later in ExtractLinkAsync.
    /// </summary>
    static bool HasLink(DataPackageView view) =>
        view.Contains(StandardDataFormats.WebLink) || view.Contains(StandardDataFormats.Uri) ||
        view.Contains(StandardDataFormats.Text) || view.Contains(StandardDataFormats.Html) ||
        view.Contains("UniformResourceLocatorW") || view.Contains("text/x-moz-url");

    /// <summary>Verknüpfungen („.url“, „.website“) tragen
    /// die Ziel-URL in ihrem Text.</summary>
    static bool IsShortcut(string name) =>
        name.EndsWith(".url", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".website", StringComparison.OrdinalIgnoreCase);

    /// <summary>Sucht die Adresse in den Link-Formaten des Drops und in
    /// mitgezogenen '.url'-Verknüpfungen.</summary>
    static async Task<DroppedLink?> ExtractLinkAsync(DataPackageView view, IReadOnlyList<IStorageItem> items)
    {
        // A title can only come from a dragged shortcut's file name; other formats supply just the
        // address.
        string? title = null;
        var found = new List<string>();

        // Reads one format and keeps its value when non-blank. Any exception is swallowed so a
        // failing format does not stop the remaining ones.
        async Task Take(Func<DataPackageView, Task<object?>> read)
        {
            try
            {
                var s = (await read(view))?.ToString();
                if (!string.IsNullOrWhiteSpace(s)) found.Add(s!);
            }
            catch { /* Format war da, als es geprüft wurde – dann halt nicht */ }
        }

        // Call order sets priority: web link, URI, the two URL formats, text, HTML, then
        // shortcuts. A faulted read throws from t.Result inside the continuation, which Take
        // catches.
        await Take(v => v.GetWebLinkAsync().AsTask().ContinueWith(t => (object?)t.Result?.ToString()));
        await Take(v => v.GetUriAsync().AsTask().ContinueWith(t => (object?)t.Result?.ToString()));
        foreach (var fmt in new[] { "text/x-moz-url", "UniformResourceLocatorW" })
            await Take(async v => await ReadFormatAsync(v, fmt));
        await Take(v => v.GetTextAsync().AsTask().ContinueWith(t => (object?)t.Result));
        await Take(v => v.GetHtmlFormatAsync().AsTask().ContinueWith(t => (object?)t.Result));
        // Mitgezogene '.url'-Verknüpfungen: Titel aus dem Dateinamen, die Adresse aus der Zeile „URL=“
        foreach (var f in items.Where(i => IsShortcut(i.Name)))
        {
            // `??=` keeps the name of the first shortcut as the title.
            title ??= Path.GetFileNameWithoutExtension(f.Name);
            // `[4..]` drops the "URL=" prefix; a file without such a line yields null and adds
            // nothing.
            await Take(async _ => IoFile.ReadLines(f.Path).FirstOrDefault(l => l.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))?[4..]);
        }

        // The first candidate that parses as an accepted absolute address wins; later ones are
        // ignored.
        foreach (var raw in found)
        {
            var s = raw.Trim();
            if (s.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) s = "https://" + s;
            if (Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme is "http" or "https" or "data"))
                return new DroppedLink(Unwrap(u), title is { Length: > 0 } t ? CleanTitle(t) : null);
        }
        // Logs the candidate count and available formats; any exception from that is ignored.
        try { Log.Info($"Kein Link erkannt ({found.Count} Kandidaten); Formate: {string.Join(", ", view.AvailableFormats)}"); } catch { }
        return null;
    }

    /// <summary>
    /// Reads a custom format as text, at most 16 KB. Typed streams over 2048 bytes with a binary
    /// content type throw instead, and Take discards them.
    /// </summary>
    static async Task<string> ReadFormatAsync(DataPackageView view, string format)
    {
        using var stream = (IRandomAccessStream)await view.GetDataAsync(format).AsTask().ConfigureAwait(false);
        if (stream is IRandomAccessStreamWithContentType typed && stream.Size > 2048)
        {
            var type = typed.ContentType.ToLowerInvariant();
            if (type.StartsWith("image/", StringComparison.Ordinal) ||
                type.StartsWith("video/", StringComparison.Ordinal) ||
                type.StartsWith("audio/", StringComparison.Ordinal) ||
                type is "application/pdf" or "application/zip" or "application/x-7z-compressed" or
                    "application/x-rar-compressed" or "application/octet-stream" or
                    "application/vnd.android.package-archive" or "application/x-msdownload")
                throw new InvalidOperationException("Binärer Drop-Wert ist kein Link");
        }
        bool wide = format.EndsWith('W');   // „…W“-Formate tragen UTF-16
        using var reader = new DataReader(stream.GetInputStreamAt(0))
            { InputStreamOptions = InputStreamOptions.None, UnicodeEncoding = wide ? UnicodeEncoding.Utf16LE : UnicodeEncoding.Utf8 };
        // The byte count is capped at 16 × 1024 = 16384.
        uint n = (uint)Math.Min(stream.Size, 16L * 1024);
        // An empty stream gives "", which Take skips as blank.
        if (n == 0) return "";
        await reader.LoadAsync(n).AsTask().ConfigureAwait(false);
        // For UTF-16 the count is in bytes, so 200 bytes read 100 characters; trailing NUL
        // terminators are trimmed.
        return reader.ReadString(wide ? n / 2 : n).TrimEnd('\0');
    }

    /// <summary>Folgt Link-Weiterleitungen: Suchtreffer,
    /// Bildersuche (google.com/imgres?imgurl=…), Facebooks
    /// l.php?u=…, YouTubes /redirect?q=… bis zum eigentlichen Ziel.</summary>
    internal static Uri Unwrap(Uri uri)
    {
        // Follows at most three nested redirect layers; for example, a search redirect pointing at
        // a Facebook redirect takes two passes.
        for (int depth = 0; depth < 3; depth++)
        {
            var host = uri.Host.ToLowerInvariant();
            var path = uri.AbsolutePath.ToLowerInvariant();
            // Query keys that hold the target for each known redirect host and path; an empty
            // array means nothing matches and the address is returned unchanged.
            string[] keys =
                host.Contains("google.") && path == "/imgres" ? new[] { "imgurl" } :
                host.Contains("google.") && path == "/url" ? new[] { "q", "url" } :
                host is "l.facebook.com" or "lm.facebook.com" or "l.instagram.com" ? new[] { "u" } :
                host.EndsWith("youtube.com") && path == "/redirect" ? new[] { "q" } :
                host == "out.reddit.com" ? new[] { "url" } :
                host == "steamcommunity.com" && path.StartsWith("/linkfilter") ? new[] { "u", "url" } :
                Array.Empty<string>();
            string? target = null;
            // The query is split by hand, and the first pair whose key matches wins; '+' becomes a
            // space before unescaping.
            foreach (var kv in uri.Query.TrimStart('?').Split('&'))
            {
                int i = kv.IndexOf('=');
                // Pairs with no '=' or an empty key are skipped.
                if (i <= 0) continue;
                if (keys.Contains(kv[..i])) { target = Uri.UnescapeDataString(kv[(i + 1)..].Replace('+', ' ')); break; }
            }
            // Stops at the current address when there is no target or it is not http/https, so
            // other schemes are never followed.
            if (target == null || !Uri.TryCreate(target, UriKind.Absolute, out var inner) ||
                inner.Scheme is not ("http" or "https")) return uri;
            uri = inner;
        }
        return uri;
    }

    /// <summary>
    /// Replaces tags with spaces, collapses whitespace runs, then decodes HTML entities and trims.
    /// </summary>
    static string Plain(string html) =>
        System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, @"<[^>]+>", " "), @"\s+", " ")).Trim();

    /// <summary>„(12) Titel - YouTube“ → „Titel“: Mitteilungszähler
    /// und abgehängter Seitenname weg, lange Titel knapp gekürzt.</summary>
    internal static string CleanTitle(string title)
    {
        // Strips a leading counter such as "(12) ".
        title = Regex.Replace(title.Trim(), @"^\(\d+\)\s*", "");
        // Removes one trailing " - Site", " – Site" or " | Site" suffix for the listed sites,
        // case-insensitively.
        title = Regex.Replace(title, @"\s+[-–|]\s+(YouTube|Vimeo|TikTok|Twitch|Instagram|Facebook|X|Reddit|SoundCloud)$",
            "", RegexOptions.IgnoreCase);
        // Titles longer than 90 characters are cut to 90, trailing spaces are trimmed, and "…" is
        // appended.
        return title.Length <= 90 ? title : title[..90].TrimEnd() + "…";
    }

    /// <summary>
    /// Each branch below returns after making its offer, so order decides precedence when several
    /// would match.
    /// </summary>
    async void OnLinkDropped(DroppedLink link)
    {
        var uri = link.Uri;
        // Without a title from the drop, the host serves as the label.
        string label = link.Title ?? uri.Host;
        Log.Info($"Link reingezogen: {uri.Scheme}://{uri.Host}");
        _blob.Gulp();
        // No buttons and no progress, so `_linkHoldMs` becomes -1 for this waiting state.
        LinkActivity("Ich schaue mir den Link an …", label, 72, Mood.Curious, null, null);
        _dismissTimer.Stop();

        try
        {
            // data:-URI: nur eingebettete Bilder werden angeboten.
            if (uri.Scheme == "data")
            {
                // Takes the media type from the data: prefix, for example "image/png"; the
                // Extension of that type is appended to the file name.
                var t = Regex.Match(uri.OriginalString, @"^data:([\w/+.-]+)").Groups[1].Value.ToLowerInvariant();
                if (t.StartsWith("image/", StringComparison.Ordinal))
                    OfferImage(uri, SafeFileName(link.Title ?? "Bild") + Extension(t), t);
                else Toast("Unbekannter Inhalt", t, Mood.Curious, 2400);
                return;
            }

            // Bekannter Streamingdienst: eigenes Angebot
            var service = StreamingService(uri);
            if (service != null) { await OfferStreamingAsync(uri, service, link.Title); return; }

            // Stream-Sniffer (optional): Stream-Adressen direkt erkennen.
            if (_settings.StreamSniffer)
            {
                // This first check uses the address alone, before any network request; the check
                // at 417 repeats it with the probed content type.
                var kind = ClassifyStreamUrl(uri);
                if (kind != null) { OfferDetectedStream(new DetectedStream(uri.AbsoluteUri, kind, link.Title,
                    uri.AbsoluteUri, uri.AbsoluteUri, null, DateTime.Now)); return; }
            }

            // Bekannte Video-Seiten gleich als Video anbieten.
            if (IsVideoSite(uri)) { await OfferVideoAsync(uri, link.Title); return; }

            // Inhaltstyp und Größe der Adresse erfragen.
            var (ct, name) = await ProbeAsync(uri);
            if (_settings.StreamSniffer)
            {
                var kind = ClassifyStreamUrl(uri, ct);
                if (kind != null)
                {
                    OfferDetectedStream(new DetectedStream(uri.AbsoluteUri, kind, link.Title ?? name,
                        uri.AbsoluteUri, uri.AbsoluteUri, null, DateTime.Now));
                    return;
                }
            }

            // Images are checked before files. application/xhtml+xml and application/json count as
            // pages, while other application types such as application/pdf count as files.
            bool looksLikeImage = ct.StartsWith("image/", StringComparison.Ordinal);
            bool looksLikeFile = ct.StartsWith("video/", StringComparison.Ordinal) ||
                                 ct.StartsWith("audio/", StringComparison.Ordinal) ||
                                 (ct.StartsWith("application/", StringComparison.Ordinal) &&
                                  ct is not ("application/xhtml+xml" or "application/json"));

            if (looksLikeImage)
            {
                OfferImage(uri, name, ct);
                return;
            }
            if (looksLikeFile)
            {
                OfferFile(uri, name);
                return;
            }

            // Eine ganz normale Webseite: Bild und Text lesen, mit Videosuche weitermachen.
            var page = await ReadPageAsync(uri);
            // Title preference: the dropped title, then the page title, then the host.
            string title = link.Title ?? page.Title ?? uri.Host;
            // With the sniffer enabled, streams found on the page end the routing here.
            if (_settings.StreamSniffer && await ScanTabStreamsAsync(uri, title)) return;

            // When tools are found, a media probe decides between a media offer and a page offer
            // (with a note on copy protection); without tools, the page's own video flag decides.
            switch (FindTools())
            {
                case { } tools:
                    LinkActivity("Suche nach Video oder Audio …", title, 72, Mood.Curious, null, null);
                    var mi = await ProbeMediaAsync(tools, uri);
                    if (mi.Found) OfferMedia(tools, uri, mi, title);
                    else OfferPage(uri, title, page.Image, mi.Drm ? "Video ist kopiergeschützt – nur Text oder Link" : null);
                    break;
                default:
                    if (page.HasVideo) await OfferVideoAsync(uri, title);
                    else OfferPage(uri, title, page.Image, null);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure while checking falls back to offering the plain page under the original
            // label, without an image.
            Log.Warn("Link prüfen: " + ex.Message);
            OfferPage(uri, label, null, null);
        }
    }
}
