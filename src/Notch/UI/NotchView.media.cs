/*
 * Probes a link by running the executable in tools.Item1 with the YtBase arguments plus -J, then
 * parses the JSON it prints into a MediaInfo with success, cleaned title, video flag, duration,
 * DRM and sign-in hints and optional playlist entries. The same partial class also decodes raw
 * chat image bytes into a BitmapImage for an Image control, and fills _mem.FirstName once from the
 * Windows user accounts. Each method catches its own exceptions and logs a warning instead of
 * throwing to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Notch.UI;

// Medien per yt-dlp prüfen, Chatbilder anzeigen und den Vornamen aus dem Windows-Konto übernehmen.
public sealed partial class NotchView
{
    // Fragt yt-dlp nach Titel, Dauer und Art (Video/Audio) eines Links; bei Playlists auch die Einträge.
    static async Task<MediaInfo> ProbeMediaAsync((string, string) tools, Uri uri)
    {
        var err = new StringBuilder();
        // The run is limited to 40 seconds, and the tool's error output is collected in err so a
        // failure can be classified below.
        var (code, output) = await RunAsync(tools.Item1, [.. YtBase(), "-J", "--no-warnings", uri.AbsoluteUri],
            TimeSpan.FromSeconds(40), null, default, err);
        var log = err.ToString();
        // Output shorter than two characters cannot even hold an empty JSON object, so it counts
        // as a failed probe.
        if (code != 0 || output.Length < 2)
        {
            // The DRM check wins over the sign-in check: if both match, only DRM is named in the
            // log, though both flags are returned.
            bool drm = log.Contains("DRM", StringComparison.OrdinalIgnoreCase);
            // "log ?in" matches both "login" and "log in".
            bool login = Regex.IsMatch(log, "sign in|log ?in|cookies|members|premium|private", RegexOptions.IgnoreCase);
            Notch.Core.Log.Info("Medien: keine (" + (drm ? "DRM" : login ? "Anmeldung" : "nicht unterstützt") + ")");
            return new MediaInfo(false, null, false, 0d, drm, login, null);
        }

        try
        {
            using var doc = JsonDocument.Parse(output);
            var root = doc.RootElement;
            List<(int, string, double)>? entries = null;
            // An empty entries array falls through and the root object itself is read.
            if (root.TryGetProperty("entries", out var list) && list.ValueKind == JsonValueKind.Array && list.GetArrayLength() > 0)
            {
                // A single-entry list is only unwrapped; the entries list stays null unless there
                // are at least two entries.
                if (list.GetArrayLength() > 1)
                {
                    entries = new List<(int, string, double)>();
                    var index = 0;
                    foreach (var entry in list.EnumerateArray())
                    {
                        // The index is 1-based, so the third untitled entry becomes "Video 3".
                        index++;
                        string? entryTitle = entry.TryGetProperty("title", out var titleProp) ? titleProp.GetString() : null;
                        var name = string.IsNullOrEmpty(entryTitle) ? $"Video {index}" : CleanTitle(entryTitle);
                        // A missing or non-numeric duration becomes 0.
                        var entryDuration = entry.TryGetProperty("duration", out var durationProp) && durationProp.ValueKind == JsonValueKind.Number
                            ? durationProp.GetDouble() : 0d;
                        entries.Add((index, name, entryDuration));
                    }
                }
                // Title, duration and video detection for a playlist all come from its first
                // entry.
                root = list[0];
            }

            var title = root.TryGetProperty("title", out var titleElement) ? titleElement.GetString() : null;
            var duration = root.TryGetProperty("duration", out var durationElement) && durationElement.ValueKind == JsonValueKind.Number
                ? durationElement.GetDouble() : 0d;
            var video = HasCodec(root, "vcodec")
                || root.TryGetProperty("width", out var width) && width.ValueKind == JsonValueKind.Number;
            // If the top level showed no video, any format with a video codec or a positive height
            // switches to video, and the scan stops at the first match.
            if (root.TryGetProperty("formats", out var formats) && formats.ValueKind == JsonValueKind.Array)
            {
                foreach (var format in formats.EnumerateArray())
                {
                    if (HasCodec(format, "vcodec")
                        || format.TryGetProperty("height", out var height) && height.ValueKind == JsonValueKind.Number && height.GetDouble() > 0d)
                    {
                        video = true;
                        break;
                    }
                }
            }
            Notch.Core.Log.Info($"Medien: {(video ? "Video" : "Audio")}, {duration:0} s");
            // An empty title is returned as null rather than cleaned.
            return new MediaInfo(true, string.IsNullOrEmpty(title) ? null : CleanTitle(title), video, duration, false, false, entries);
        }
        catch (Exception ex)
        {
            // Malformed JSON or a property of an unexpected kind, such as a non-string title,
            // lands here and is reported as not usable with both hint flags false.
            Notch.Core.Log.Warn("Medien lesen: " + ex.Message);
            return new MediaInfo(false, null, false, 0d, false, false, null);
        }
    }

    // Zeigt ein Chatbild aus Rohdaten in der angegebenen Image-Kachel.
    static async Task ShowChatImageAsync(byte[] img, Image target, int decodeHeight)
    {
        try
        {
            // With only the height set, the bitmap keeps its aspect ratio, and the height is in
            // logical pixels rather than physical ones.
            var bitmap = new BitmapImage { DecodePixelHeight = decodeHeight, DecodePixelType = DecodePixelType.Logical };
            using var stream = new MemoryStream(img).AsRandomAccessStream();
            // The bitmap is assigned only after decoding succeeds, so bad bytes leave the tile's
            // previous image in place.
            await bitmap.SetSourceAsync(stream);
            target.Source = bitmap;
        }
        catch (Exception ex)
        {
            Notch.Core.Log.Warn("Chatbild anzeigen: " + ex.Message);
        }
    }

    // Übernimmt einmalig den Vornamen aus dem Windows-Konto (sonst das erste Wort des Anzeigenamens).
    async Task LoadFirstNameAsync()
    {
        // An already stored first name skips the account lookup entirely.
        if (_mem.FirstName != null) return;
        try
        {
            // The first account yielding a non-empty name wins; the first-name property is
            // preferred over the display name for each account.
            foreach (var user in await Windows.System.User.FindAllAsync())
            {
                var first = (await user.GetPropertyAsync(Windows.System.KnownUserProperties.FirstName) as string)?.Trim();
                if (!string.IsNullOrEmpty(first))
                {
                    _mem.FirstName = first;
                    _mem.Save();
                    return;
                }
                var display = await user.GetPropertyAsync(Windows.System.KnownUserProperties.DisplayName) as string;
                if (!string.IsNullOrEmpty(display))
                {
                    // Only a plain space splits the display name, so a two-word name yields its
                    // first word.
                    _mem.FirstName = display.Split(' ')[0];
                    _mem.Save();
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Notch.Core.Log.Warn("Vorname: " + ex.Message);
        }
    }
}
