/*
 * Turns a link from the front browser tab or a drop into a downloaded video, MP3 or text file
 * using yt-dlp and ffmpeg, and offers to fill or remember logins when a login mask is detected. On
 * the media path, OfferMedia builds the choice activity, and YtAsync or VideoTextAsync then run
 * yt-dlp through RunAsync. RunAsync hands each output line back so that SetLinkProgress can drive
 * the activity bar, the compact view and the header. Tools are located by Find (ToolsDir first,
 * then PATH), and EnsureToolsAsync downloads missing ones with FetchAsync after asking. On the
 * login path, InitLogin routes LoginWatcher detections to OnLogin, which gates and throttles the
 * offers. Saving a new login is a two-step input whose position is kept in _loginSaveStep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Notch.Core;
using Notch.Shell;

namespace Notch.UI;

public sealed partial class NotchView : Microsoft.UI.Xaml.Controls.UserControl
{
    void OfferMedia((string ytdlp, string ffmpeg) tools, Uri uri, MediaInfo media, string fallbackTitle, string[]? format = null)
    {
        // An item with more than one entry goes to AskWhichMedia instead. Zero or one entries are
        // offered as a single item.
        if (media.Entries is { Count: > 1 }) { AskWhichMedia(tools, uri, media, fallbackTitle); return; }   // Playlist oder Kanal

        string title = media.Title ?? fallbackTitle;
        // For a 185-second item the span formats as "0:03:05", and the Replace turns "title ·
        // 0:03:05" into "title · 03:05". A span of an hour or more, such as "1:02:05", is left
        // unchanged.
        string shown = media.Duration > 0
            ? $"{title} · {TimeSpan.FromSeconds(media.Duration):h\\:mm\\:ss}".Replace(" · 0:", " · ")
            : title;

        (string, Action) Choice(string key) => (ArtLabel(key), () => FetchMedia(tools, uri, title, key));
        (string, Action) AudioChoice() => Choice("mp3");
        (string, Action) VideoChoice() => ("MP4", () => FetchMedia(tools, uri, title, null));

        // Die zuletzt gewählte Art ist die vorausgewählte – meistens will man dieselbe wieder.
        string? pref = _settings.LastMediaChoice;
        // The remembered choice is used only while it is still a key of s_mediaChoices. For
        // audio-only media it must also start with "mp3", so a remembered video format falls back
        // to null there.
        string? chosen = pref != null && s_mediaChoices.ContainsKey(pref) && (media.Video || pref.StartsWith("mp3", StringComparison.Ordinal)) ? pref : null;
        (string, Action)? remembered = chosen == null ? null : ("↓ " + s_mediaChoices[chosen].Item1, Choice(chosen).Item2);

        // Audio-only media: the first button is the remembered choice or MP3. The second button is
        // MP3 when a remembered choice took the first slot, otherwise Text. Text moves to the
        // extra list only in the first case, so it is offered exactly once.
        if (!media.Video)
        {
            LinkActivity("Audio", shown, 72, Mood.Ask, remembered ?? AudioChoice(),
                remembered.HasValue ? AudioChoice() : ("Text", () => VideoTextAsync(tools, uri, title)),
                false, remembered.HasValue ? [("Text", () => VideoTextAsync(tools, uri, title))] : null);
            return;
        }

        // Both branches offer MP4, MP3 and Text; a remembered choice is only pushed in front of
        // them. The trailer check only changes the heading and the appended note.
        bool trailer = IsTrailer(title, media.Duration);
        // Der Text zu einem Video ist eine Untertiteldatei – er liegt als eigene Wahl obendrauf.
        LinkActivity(trailer ? "Nur der Trailer" : "Video", trailer ? shown + " – mehr ist hier nicht als Datei verfügbar" : shown, 72, Mood.Ask,
            remembered ?? VideoChoice(),
            remembered.HasValue ? VideoChoice() : AudioChoice(),
            false,
            remembered.HasValue ? [AudioChoice(), ("Text", () => VideoTextAsync(tools, uri, title))] : [("Text", () => VideoTextAsync(tools, uri, title))]);
    }

    /// <summary>
    /// Reads the address of the frontmost browser window through Uia.BrowserUrl and feeds it into
    /// the same path as a dropped link.
    /// </summary>
    void OnDownloadTab(object? s, RoutedEventArgs e)
    {
        Sounds.Play(Sfx.Tap);
        IntPtr win = BrowserWindows.Front();
        string? raw = win == 0 ? null : Uia.BrowserUrl(win);
        if (!(raw != null && Uri.TryCreate(raw.Contains("://") ? raw : "https://" + raw, UriKind.Absolute, out Uri? uri)
              && uri!.Scheme is "http" or "https"))
        { Toast("Adresse nicht lesbar", "Zieh den Link einfach auf die Notch.", Mood.Curious, 2600); return; }
        Log.Info("Video vom Tab: " + uri.Host);
        // The _np title is passed as the fallback title; it is null when _np is null.
        OnLinkDropped(new DroppedLink(uri, _np?.Title));
    }

    // Grundargumente für yt-dlp – mit Node oder Deno als JavaScript-Laufzeit, sofern vorhanden.
    static List<string> YtBase()
    {
        var a = new List<string> { "--no-playlist" };   // ein geteilter Link ist ein Video – watch?v=…&list=… öffnet sonst die Playlist mit
        // Node is preferred; Deno is only searched for when Node is not found. If neither is
        // found, no --js-runtimes argument is added.
        string? node = Find("node.exe");
        if (node != null) { a.Add("--js-runtimes"); a.Add("node:" + node); }
        else
        {
            string? deno = Find("deno.exe");
            if (deno != null) { a.Add("--js-runtimes"); a.Add("deno:" + deno); }
        }
        return a;
    }

    // ffmpeg ist, was das Ziel zu einer richtigen Datei macht: Ton und Bild kommen oft getrennt,
    // und ein MP3 ohne ffmpeg ist einfach die halbe Sache.
    static (string ytdlp, string ffmpeg)? FindTools()
    {
        // Both tools are required together; if either is missing the result is null.
        var y = Find("yt-dlp.exe"); var f = Find("ffmpeg.exe");
        return y != null && f != null ? (y, f) : null;
    }

    async Task YtAsync((string ytdlp, string ffmpeg) tools, Uri uri, string title, string[] format)
    {
        _linkJob?.Cancel();                                        // ein neuer Ersuch löst den alten ab
        // The token source is captured in a local, so the Cancel button and the checks below keep
        // referring to this run even after a newer request replaces _linkJob.
        var cts = _linkJob = new CancellationTokenSource();
        LinkActivity("Wird geladen …", title, 72, Mood.Busy, null, ("Abbrechen", () => cts.Cancel()), true);
        // The dismiss timer is stopped so the busy activity stays up for the whole download.
        _dismissTimer.Stop();

        // yt-dlp writes into TargetFolder, with the title cut to 120 bytes plus the extension.
        // "--print after_move:filepath" makes it emit the final path, which the rooted-path branch
        // in onLine captures as file.
        var args = new List<string>(YtBase()) { "--newline", "--progress", "--ffmpeg-location", Path.GetDirectoryName(tools.ffmpeg)!,
            "-o", Path.Combine(TargetFolder, "%(title).120B.%(ext)s"), "--print", "after_move:filepath" };
        // The format arguments come after the base arguments and before the URL, which must stay
        // the last element.
        args.AddRange(format);
        args.Add(uri.AbsoluteUri);

        string? file = null;
        // Bild und Ton getrennt (--merge-output-format) teilen sich den Balken; bei einem MP3 bleibt ein Teil des Balkens der Wandlung.
        int parts = Array.IndexOf(format, "--merge-output-format") >= 0 ? 2 : 1, part = 0;
        // Reads the value that follows --audio-quality, so "192K" yields 192. Without that option
        // kbps stays 0.
        int kbps = Array.IndexOf(format, "--audio-quality") is int ai && ai >= 0 && int.TryParse(format[ai + 1].TrimEnd('K', 'k'), out int k) ? k : 0;
        bool extract = Array.IndexOf(format, "-x") >= 0;
        // When audio is extracted with a bitrate, downloading fills only 45% of the bar and the
        // rest is left for the conversion. Otherwise downloading fills the whole bar.
        double download = extract && kbps > 0 ? 0.45 : 1, duration = 0;
        bool running = true;
        // Both inserts go in front of the URL, which is the last element, so the duration print
        // lands before it.
        args.Insert(args.Count - 1, "--print"); args.Insert(args.Count - 1, "video:NOTCH_DUR %(duration)s");
        // This first call creates the bar while _linkProgress is still null.
        SetLinkProgress(0);

        // Die Wandlung meldet keinen Fortschritt: ist der Anteil des Herunterladens erreicht, läuft der Balken unbestimmt weiter.
        async void TrackConversion()
        {
            // Polls every 400 ms. Once the bar has reached 99% of the download share, it switches
            // to indeterminate (-1) and stops. Clearing running ends the loop otherwise.
            while (running)
            {
                await Task.Delay(400);
                if (running && _linkProgress >= download * 0.99) { SetLinkProgress(-1); return; }
            }
        }

        if (extract && kbps > 0) TrackConversion();
        int code = -1;
        // Runs at most three attempts. Each attempt ends on success or cancellation, and may end
        // early when neither a 403 retry nor an update applies.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var errors = new StringBuilder();
            // part counts the streams already finished in this attempt. With two parts, part 1 and
            // "[download] 50.0%" give (1 + 0.5) / 2 = 0.75 of the download share. Each
            // "Destination" line moves on to the next part. Values that would reach 1 are dropped,
            // so the bar never jumps to full early.
            part = 0;
            (code, _) = await RunAsync(tools.ytdlp, args, TimeSpan.FromHours(2), onLine: line =>
            {
                // "NOTCH_DUR " is 10 characters long, and line[10..] is the number after it. A
                // value that does not parse leaves duration unchanged.
                if (line.StartsWith("NOTCH_DUR ", StringComparison.Ordinal)) { if (double.TryParse(line[10..], NumberStyles.Float, CultureInfo.InvariantCulture, out double sec)) duration = sec; }
                // [download] 50.0% ist der Anteil an der ganzen Einspielung
                else if (Regex.Match(line, @"\[download\]\s+([\d.]+)").Groups[1].Value is { Length: > 0 } pc && double.TryParse(pc, NumberStyles.Float, CultureInfo.InvariantCulture, out double p) && (part + p / 100) / parts < 1)
                { double value = (part + p / 100) / parts * download; _ui.TryEnqueue(() => SetLinkProgress(value)); }
                else if (line.Contains("Destination", StringComparison.Ordinal) && ++part < parts)
                { double value = (double)part / parts * download; _ui.TryEnqueue(() => SetLinkProgress(value)); }
                else if (!line.StartsWith('[') && Path.IsPathRooted(line)) file = line;
            }, ct: cts.Token, errors: errors);
            // Success or cancellation ends the retry loop at once.
            if (code == 0 || cts.IsCancellationRequested) break;
            // A 403 in the error output is retried as it is, without an update. The flash is
            // queued to the UI thread because this code may continue off it.
            if (errors.ToString().Contains("403"))
            {
                Log.Info("yt-dlp: 403 – neuer Versuch");
                _ui.TryEnqueue(() => Flash("Anfrage verworfen – neuer Versuch", TimeSpan.FromSeconds(5.5)));
            }
            else if (_ytUpdated || !tools.ytdlp.StartsWith(ToolsDir, StringComparison.OrdinalIgnoreCase)) break;
            else
            {
                // Only a yt-dlp inside ToolsDir is updated, and only while _ytUpdated is false. A
                // copy found on PATH ends the loop on its first failure.
                _ytUpdated = true;
                Log.Info("yt-dlp: Fehler – aktualisiere und versuche erneut");
                // The update's exit code is not checked; the next loop pass simply retries the
                // download.
                await RunAsync(tools.ytdlp, ["-U"], TimeSpan.FromMinutes(2));
            }
        }
        // Clearing running stops TrackConversion's polling.
        running = false;
        EndLinkProgress();
        // Cancellation is checked first, so a cancelled run never reports success or failure.
        if (cts.IsCancellationRequested) { Toast("Abgebrochen", title, Mood.Idle, 1600); return; }
        // Success needs both exit code 0 and a file path printed by yt-dlp.
        if (code == 0 && file != null) await Saved(file);
        else Toast("Laden fehlgeschlagen", "yt-dlp konnte das Video nicht laden (Protokoll)", Mood.Sad, 3200);
    }

    async Task VideoTextAsync((string ytdlp, string ffmpeg) tools, Uri uri, string title)
    {
        LinkActivity("Hole den Text …", title, 72, Mood.Busy);
        _dismissTimer.Stop();
        // A fresh temp folder named with the first 8 hex characters of a GUID keeps runs apart.
        // The finally block deletes it.
        string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Notch", "Subs", Guid.NewGuid().ToString("N")[..8])).FullName;
        try
        {
            string exe = tools.ytdlp;
            // Untertitel zuerst: von Hand erstellte oder automatisch erkannte, Deutsch vor Englisch.
            await RunAsync(exe, [.. YtBase(), "--skip-download", "--write-subs", "--write-auto-subs",
                "--sub-langs", "de.*,de,en.*,en", "--sub-format", "vtt", "-o", Path.Combine(temp, "sub.%(ext)s"), uri.AbsoluteUri], TimeSpan.FromMinutes(2));
            // Files whose name contains ".de" sort first. OrderBy is stable, so within each group
            // the order from GetFiles is kept.
            string? vtt = Directory.GetFiles(temp, "*.vtt").OrderBy(f => f.Contains(".de") ? 0 : 1).FirstOrDefault();
            string text;
            if (vtt != null)
                text = VttToText(await File.ReadAllTextAsync(vtt));
            else
            {
                // Keine Untertitel: die Beschreibung – nicht das Gespräch, aber immer etwas.
                var (code, body) = await RunAsync(exe, [.. YtBase(), "--skip-download",
                    "--print", "%(description)s", uri.AbsoluteUri], TimeSpan.FromSeconds(30));
                // A non-zero exit throws, which the catch below turns into a "Kein Text gefunden"
                // toast.
                if (code != 0) throw new InvalidOperationException("yt-dlp konnte die Videobeschreibung nicht holen.");
                text = "(Keine Untertitel – Videobeschreibung:)\n\n" + body.Trim();
            }
            // Unique avoids overwriting an earlier text saved for the same title.
            string path = Unique(Path.Combine(TargetFolder, SafeFileName(title) + ".txt"));
            // The file starts with the title, then the URL and a blank line, followed by the text.
            await File.WriteAllTextAsync(path, $"{title}\n{uri.AbsoluteUri}\n\n{text}\n", Encoding.UTF8);
            await Saved(path);
        }
        catch (Exception ex) { Log.Warn("Videotext: " + ex.Message); Toast("Kein Text gefunden", ex.Message, Mood.Sad, 3000); }
        finally { try { Directory.Delete(temp, true); } catch { } }
    }

    /// <summary>
    /// WebVTT in Fließtext: die Zeilen tragen oft den Satz in Stufen vor/zurück, also doppelte Fortsetzungen raus.
    /// </summary>
    internal static string VttToText(string vtt)
    {
        // Consecutive repeated caption lines are dropped, and the remaining lines are joined into
        // sentences.
        var lines = new List<string>();
        foreach (string raw in vtt.Split('\n'))
        {
            string l = raw.Trim();
            // Skips blank lines, the WEBVTT header, cue timing lines, the Kind and Language
            // metadata and NOTE blocks.
            if (l.Length == 0 || l.StartsWith("WEBVTT") || l.Contains("-->") || l.StartsWith("Kind:") || l.StartsWith("Language:") || l.StartsWith("NOTE")) continue;
            l = Regex.Replace(l, "<[^>]+>", "").Trim();   // Zeitmarken <00:00:01.000><c> und Betonungen
            if (l.Length == 0) continue;
            // Only a line equal to the one directly before it is dropped. "Hallo", "Hallo", "Welt"
            // keeps "Hallo" and "Welt".
            if (lines.Count == 0 || lines[^1] != l) lines.Add(l);
        }
        var sb = new StringBuilder();
        // A line ending in ".", "?" or "!" ends with a line break, and any other line is joined to
        // the next by a space. So "Hallo" and "Welt." give "Hallo Welt.".
        foreach (string l in lines) { sb.Append(l); sb.Append(l.EndsWith('.') || l.EndsWith('?') || l.EndsWith('!') ? "\n" : " "); }
        return sb.ToString().Trim();
    }

    // yt-dlp und ffmpeg sind kleine Programme – aber ein Herunterladen ohne Einladung wäre zu frech.

    async Task<(string ytdlp, string ffmpeg)?> EnsureToolsAsync()
    {
        // When both tools are already present, no question is shown.
        string? y = Find("yt-dlp.exe"), f = Find("ffmpeg.exe");
        if (y != null && f != null) return (y, f);
        // The two buttons complete this task; the method waits on it before downloading anything.
        var ask = new TaskCompletionSource<bool>();
        LinkActivity("Werkzeuge fürs Video laden?", "yt-dlp und ffmpeg (Open Source, ca. 100 MB) – einmalig, in den Notch-Ordner", 72, Mood.Ask,
            ("Laden", () => ask.TrySetResult(true)), ("Nein", () => { ask.TrySetResult(false); EndActivity(); }));
        _dismissTimer.Stop();
        // Answering "Nein" returns null, and that button has already ended the activity.
        if (!await ask.Task) return null;
        try
        {
            Directory.CreateDirectory(ToolsDir);
            LinkActivity("Lade Werkzeuge …", "yt-dlp", 72, Mood.Busy, null, null, true);
            // Only the missing tool is downloaded; a copy found elsewhere is kept.
            if (y == null)
            {
                y = Path.Combine(ToolsDir, "yt-dlp.exe");
                await FetchAsync("https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe", y);
            }
            if (f == null)
            {
                LinkActivity("Lade Werkzeuge …", "ffmpeg", 72, Mood.Busy, null, null, true);
                string zip = Path.Combine(ToolsDir, "ffmpeg.zip");
                await FetchAsync("https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip", zip);
                // Only ffmpeg.exe and ffprobe.exe are extracted. Using e.Name drops the archive's
                // folders, and existing files are overwritten.
                using (var arc = System.IO.Compression.ZipFile.OpenRead(zip))
                    foreach (var e in arc.Entries.Where(e => e.Name is "ffmpeg.exe" or "ffprobe.exe"))
                        e.ExtractToFile(Path.Combine(ToolsDir, e.Name), true);
                File.Delete(zip);
                f = Path.Combine(ToolsDir, "ffmpeg.exe");
            }
            // The finally block below removes the header progress on both success and failure.
            Log.Info("Video-Werkzeuge geladen");
            return (y, f);
        }
        catch (Exception ex)
        {
            Log.Warn("Werkzeuge laden: " + ex.Message);
            Toast("Werkzeuge nicht geladen", ex.Message, Mood.Sad, 3200);
            return null;
        }
        finally { EndLinkProgress(); }
    }

    async Task FetchAsync(string url, string path)
    {
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather than
        // buffered in memory.
        using var res = await http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
        res.EnsureSuccessStatusCode();
        // Without a Content-Length, total is -1 and no progress is reported.
        long total = res.Content.Headers.ContentLength ?? -1, done = 0;
        await using var src = await res.Content.ReadAsStreamAsync();
        await using var dst = File.Create(path);
        var buffer = new byte[81920];
        try
        {
            for (int n; (n = await src.ReadAsync(buffer)) > 0;)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n));
                done += n;
                if (total > 0) SetLinkProgress((double)done / total);
            }
        }
        catch { dst.Dispose(); File.Delete(path); throw; }   // abgebrochen: keine halbe Datei unter dem Zielnamen lassen
    }

    /// <summary>
    /// Looks in ToolsDir first, then in each PATH entry split on ';'. An entry that makes
    /// Path.Combine throw is skipped.
    /// </summary>
    static string? Find(string exe)
    {
        string local = Path.Combine(ToolsDir, exe);
        if (File.Exists(local)) return local;
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            try { string p = Path.Combine(dir.Trim(), exe); if (File.Exists(p)) return p; } catch { }
        return null;
    }

    /// <summary>Startet ein Werkzeug im Hintergrund und gibt seine Ausgabe zurück (die Fehlerausgabe landet in <paramref name="errors"/>) – mit Zeitlimit und Fortschritt.</summary>
    static async Task<(int code, string output)> RunAsync(string exe, IEnumerable<string> args, TimeSpan timeout, Action<string>? onLine = null, CancellationToken ct = default, StringBuilder? errors = null)
    {
        // Both output streams are redirected and read asynchronously, and no window is created.
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        // ArgumentList passes each argument separately, so titles and paths that contain spaces
        // need no quoting.
        foreach (string a in args) psi.ArgumentList.Add(a);
        // Makes Python-based tools such as yt-dlp write UTF-8, matching the decoding set above.
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        using var p = Process.Start(psi)!;
        var output = new StringBuilder();
        // These handlers run on the process's event threads rather than the UI thread. For that
        // reason YtAsync queues its UI updates through _ui.TryEnqueue.
        p.OutputDataReceived += (_, e) =>
        { if (e.Data == null) return; output.AppendLine(e.Data); onLine?.Invoke(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data is { } line) errors?.AppendLine(line); };
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        // The linked source fires on either the caller's token or the timeout. Both kill the whole
        // process tree and return -1 with the output collected so far.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try { await p.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        { try { p.Kill(entireProcessTree: true); } catch { } return (-1, output.ToString()); }
        return (p.ExitCode, output.ToString());
    }

    /// <summary>Zeigt den Fortschritt eines Ladevorgangs – in der Aktivität, der kompakten Ansicht und der Kopfzeile; negativ heißt unbestimmt.</summary>
    void SetLinkProgress(double fraction)
    {
        // The first call is the one made while _linkProgress is still null. Only then is the
        // compact view re-rendered.
        bool first = _linkProgress == null;
        _linkProgress = fraction;
        // The activity bar is updated while it is already visible in the Activity state. On the
        // first call in that state, it is also made visible.
        if (_state == NotchState.Activity && ActivityBar.Visibility == Visibility.Visible || first && _state == NotchState.Activity)   // der Balken entsteht, wo er zu sehen ist
        {
            ActivityBar.Visibility = Visibility.Visible;
            // A negative fraction fills the whole width; other values are clamped to 0–1.
            ActivityBarFill.Width = Math.Max(0, ActivityBar.ActualWidth * (fraction < 0 ? 1 : Math.Clamp(fraction, 0, 1)));
        }
        double e = fraction < 0 ? 1 : Math.Clamp(fraction, 0, 1);
        string label = fraction < 0 ? "…" : $"{e * 100:0} %";
        // The compact view shows this progress only while _job and _incoming are both null.
        if (_job == null && _incoming == null) { SetCompactProgress(e); CompactProgressText.Text = label; }   // die kompakte Ansicht macht denselben Lauf sichtbar
        HeaderLink.Visibility = Visibility.Visible;
        // The header fill is 36 pixels at 100%, so 0.5 gives 18.
        HeaderLinkFill.Width = 36 * e; HeaderLinkText.Text = label;
        if (first) RenderCompact();
    }

    void EndLinkProgress()
    {
        // Calling it again after the progress has ended does nothing.
        if (_linkProgress is null) return;
        _linkProgress = null;
        HeaderLink.Visibility = Visibility.Collapsed;
        RenderCompact();
    }

    /// <summary>Ein freier Dateiname: hängt " (2)", " (3)" … an, solange die Datei schon da ist.</summary>
    static string Unique(string path)
    {
        // If "a.txt" and "a (2).txt" both exist, the result is "a (3).txt".
        if (!File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path)!, name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
        for (int i = 2; ; i++)
        {
            string candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    // ── Login ────────────────────────────────────────────
    /// <summary>
    /// Erkennt Anmeldemasken: gespeicherte Zugangsdaten werden zum Einsetzen angeboten, neue zum Merken –
    /// nur solange kein anderer Vorgang offen steht.
    /// </summary>
    void InitLogin()
    {
        // Builds the vault and watcher; the watcher's Enabled flag follows the Logins setting.
        _vault = new Vault();
        _login = new LoginWatcher(_win, _ui) { Enabled = _settings.Logins };
        // Detections go through Safe before reaching OnLogin.
        _login.Detected += ctx => Safe(() => OnLogin(ctx));
    }

    void OnLogin(LoginContext ctx)
    {
        // Offers appear only in the Slim state, with no question, job, incoming item, open input
        // or login save running. A running save has _loginSaveStep 0 or 1.
        if (!_settings.Logins || IsQuiet || _fullscreen || _state != NotchState.Slim || _askTcs != null
            || _job != null || _incoming != null || _inputOpen || _loginSaveStep >= 0) return;
        // For a code step, stored codes come first, and the hint is shown only when OfferOtp
        // returns false.
        if (ctx.CodeStep) { if (!OfferOtp(ctx)) OfferCodeHint(ctx); return; }            // erst gespeicherte Codes, sonst der Hinweis auf das Handy

        var entry = _vault.Match(ctx.Title, ctx.Process);
        // Fill and save offers are throttled separately per app, for example "fill:" followed by
        // the lowercased app name.
        string key = (entry != null ? "fill:" : "save:") + ctx.App.ToLowerInvariant();
        long now = Environment.TickCount64;
        // 180,000 ms is three minutes.
        if (_lastLoginOffer.TryGetValue(key, out long last) && now - last < 180_000) return;   // nicht beim Laden mehrerer Seiten mehrfach fragen
        // _settings is locked here and in ClearIgnore; an ignore count of 3 or more silences this
        // key.
        lock (_settings) { if (_settings.SuggestionIgnores.TryGetValue(key, out int ig) && ig >= 3) return; }   // dreimal weggeklickt: nicht mehr fragen
        // The time is stored only after every check has passed, so a blocked offer does not
        // restart the three minutes.
        _lastLoginOffer[key] = now;

        if (entry != null)
        {
            // Records which suggestion is showing and that it has not been taken yet.
            _suggestionKind = key;
            _suggestionTaken = false;
            Sounds.Play(Sfx.Tick);
            // Nur ein Passwortfeld: der Benutzer steht schon da, nur das Passwort wird getippt.
            bool pwdOnly = ctx.PasswordField;
            // Falls back to an empty heading when Truncate returns null. Without a stored
            // username, the generic question is asked.
            ShowActivity(Truncate(entry.App, 60) ?? "", entry.Username != null ? $"Als {Truncate(entry.Username, 60)} anmelden?" : "Zugangsdaten einsetzen?", 72, Mood.Curious, ("Einsetzen", () =>
            {
                _suggestionTaken = true;
                ClearIgnore(key);
                EndActivity();
                FillLogin(entry, pwdOnly);
            }));
            // A fill offer stays up for 6 seconds and a save offer for 7.
            _dismissTimer.Interval = TimeSpan.FromSeconds(6);
        }
        else
        {
            _suggestionKind = key;
            _suggestionTaken = false;
            Sounds.Play(Sfx.Tick);
            string app = ctx.App;
            ShowActivity("Login merken?", $"Soll ich deinen Zugang für {Truncate(app, 60)} speichern?", 72, Mood.Ask, ("Merken", () =>
            {
                _suggestionTaken = true;
                ClearIgnore(key);
                BeginLoginSave(app);
            }), ("Nein", EndActivity));
            _dismissTimer.Interval = TimeSpan.FromSeconds(7);
        }
        _dismissTimer.Start();
    }

    void OfferCodeHint(LoginContext ctx)
    {
        // Code hints have their own three-minute throttle key and no ignore counter.
        string key = "code:" + ctx.App.ToLowerInvariant();
        long now = Environment.TickCount64;
        if (_lastLoginOffer.TryGetValue(key, out long last) && now - last < 180_000) return;
        _lastLoginOffer[key] = now;
        Sounds.Play(Sfx.Tick);
        Toast("Code vom Handy", $"{Truncate(ctx.App, 40)} fragt nach dem Zwei-Faktor-Code – nimm ihn aus deiner Authenticator-App.", Mood.Idle, 5000);
        _blob.Microphone();
    }

    void ClearIgnore(string key)
    {
        // Taking a suggestion resets its ignore count to 0 and saves the settings at once.
        lock (_settings) { _settings.SuggestionIgnores[key] = 0; _settings.Save(); }
    }

    void FillLogin(VaultEntry entry, bool pwdOnly)
    {
        // If Reveal returns null, nothing is typed and the user is asked to save the login again.
        string? pass = _vault.Reveal(entry);
        if (pass == null) { Toast("Konnte nicht entschlüsseln", "Bitte den Login neu speichern.", Mood.Sad, 3000); return; }
        _vault.NoteUsed(entry);
        // Mit niedriger Priorität und kurzer Pause, dann eintippen.
        _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
        {
            // Typing starts 350 ms later at low priority, after the click handler has already
            // ended the activity.
            await Task.Delay(350);
            // With pwdOnly the username is passed as null, so only the password is typed.
            AutoType.Type(pwdOnly ? null : entry.Username, pass);
        });
        Sounds.Play(Sfx.Toggle);
        _blob.Hop();
    }

    /// <summary>
    /// Neuen Login merken: erst den Benutzer abfragen, das Passwort kommt in einem zweiten Schritt.
    /// </summary>
    void BeginLoginSave(string app)
    {
        _loginSaveApp = app;
        _loginSaveUser = null;
        // Step 0 is the username input and step 1 the password input. Any value of 0 or more
        // blocks OnLogin.
        _loginSaveStep = 0;
        AskLoginUser();
    }

    void AskLoginUser()
    {
        // _inputOpen also blocks OnLogin while the box is open.
        _inputOpen = true;
        ShowActivity("", "", 60, Mood.Curious);
        _dismissTimer.Stop();
        // The activity is widened to 520 pixels before the window is resized, and its region and
        // blob are updated to match.
        Activity.Width = 520;
        Resize(520, 60, 24, Motion.Expand);
        UpdateRegion();
        PlaceBlobForState();
        ActivityText.Visibility = Visibility.Collapsed;
        AskPass.Visibility = Visibility.Collapsed;
        AskBox.Visibility = Visibility.Visible;
        AskBox.Text = "";
        AskBox.PlaceholderText = "E-Mail / Benutzer für " + Truncate(_loginSaveApp ?? "", 20);
        // Begins input on _win before the text box takes focus.
        _win.BeginInput();
        AskBox.Focus(FocusState.Programmatic);
        Sounds.Play(Sfx.Open);
    }

    void AskLoginPass()
    {
        // Step 1 hides the username box and shows the empty password box in its place.
        _loginSaveStep = 1;
        AskBox.Visibility = Visibility.Collapsed;
        AskPass.Visibility = Visibility.Visible;
        AskPass.Password = "";
        AskPass.Focus(FocusState.Programmatic);
    }

    /// <summary>Enter im Benutzerfeld: zum Passwortfeld.</summary>
    bool TryLoginUserEnter()
    {
        // Outside step 0 this returns false, so Enter is left to other handlers.
        if (_loginSaveStep != 0) return false;
        // The username is trimmed; an empty name still moves on to the password step.
        _loginSaveUser = AskBox.Text.Trim();
        AskLoginPass();
        return true;
    }
}
