/*
 * Runs an end-to-end self-test of the view against a local test web server, covering media
 * downloads, OCR, audio and brightness, window pinning, login and one-time-code offers, QR
 * reading, media offers, chat, dashboard, plugins, appearance, download detection, file conversion
 * and the clipboard sync protocol, in one fixed order. Each step calls the view's own handlers or
 * services, then inspects the resulting UI state or side effects and records the outcome through
 * the local Check helper, which counts passes and failures and logs one line per step. Fixed
 * delays between steps let asynchronous updates take effect before they are read. Steps touch real
 * system and user state such as the microphone, output device, app volume, mouse settings and
 * clipboard, and mostly write back the value they just read. Sounds, the idle timer, login
 * detection and the test vault entry are restored in the finally block, which also runs when an
 * exception ends the sequence early.
 */
using System.Diagnostics;
using Notch.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using System.Runtime.InteropServices;
using System.IO.Compression;
using Notch.Native;
using Notch.Media;
using Notch.Shell;
using Notch.Transfer;
using Notch.Contracts;

namespace Notch.UI;

public sealed partial class NotchView : UserControl
{
    // Durchgehender Selbsttest gegen eine lokale Testseite
    async void RunE2e()
    {
        // Waits 2.5 seconds before the first step.
        await Task.Delay(2500);
        // Both counters are captured by Check and by the catch block, and are reported once in the
        // finally block.
        var pass = 0; var fail = 0;
        // Every check counts exactly once toward pass or fail, so the final summary equals the
        // number of Check calls reached.
        void Check(bool ok, string name, string extra = "")
        {
            if (ok) pass++; else fail++;
            // The bracketed detail is left out when extra is empty; for example, Check(false, "X",
            // "y") logs "E2E FAIL  X  [y]".
            Log.Info($"E2E {(ok ? "OK  " : "FAIL")}  {name}{(extra == "" ? "" : "  [" + extra + "]")}");
        }
        var baseUrl = (Environment.GetEnvironmentVariable("NOTCH_TESTURL") ?? "http://127.0.0.1:8765").TrimEnd('/');
        // Any NOTCH_DIAG value that contains "typing" anywhere, such as "typing,other", enables
        // the real browser typing test at the end.
        var typingDiag = (Environment.GetEnvironmentVariable("NOTCH_DIAG") ?? "").Contains("typing");
        // Während des Tests keine Töne und keine Idle-Aktionen
        Sounds.Enabled = false; _idleTimer.Stop();
        // The captured value is written back in the finally block, which runs even after the early
        // return below.
        var loginsBefore = _settings.Logins;   // die Login-Erkennung wird für den Test eingeschaltet und danach zurückgestellt
        try
        {
            // Erreichbarkeit der Testseite
            bool alive; try { alive = (await s_testHttp.GetAsync(baseUrl + "/login")).IsSuccessStatusCode; }
            catch { alive = false; }
            // A thrown request or a non-success status both count as unreachable.
            Check(alive, "Testseite erreichbar", baseUrl);
            // Without the test page, none of the later steps run; the finally block still restores
            // settings and logs the summary.
            if (!alive) return;
            // The probe returns the content type and file name; only a type starting with "video/"
            // (compared ordinally) counts as a direct video link.
            var (contentType, fileName) = await ProbeAsync(new Uri(baseUrl + "/media/test.mp4"));
            Check(contentType.StartsWith("video/", StringComparison.Ordinal), "Direktlink erkannt", contentType + " / " + fileName);
            // Find yields null for a missing tool, and the detail then shows "—" in its place.
            var ytdlp = Find("yt-dlp.exe"); var ffmpeg = Find("ffmpeg.exe");
            Check(ytdlp != null && ffmpeg != null, "yt-dlp und ffmpeg vorhanden", (ytdlp ?? "—") + " / " + (ffmpeg ?? "—"));
            (string Name, string Ext, string[] Format)[] dls =
            ytdlp == null || ffmpeg == null ? Array.Empty<(string, string, string[])>() : new[]
            {
                ("Link zu MP3", ".mp3", new[] { "-x", "--audio-format", "mp3", "--audio-quality", "192K" }),
                ("Link zu MP4", ".mp4", new[] { "-f", "bv*[height<=720][ext=mp4]+ba[ext=m4a]/bv*[height<=720]+ba/b[height<=720]/b",
                                                "--merge-output-format", "mp4" })
            };
            // When either tool is missing, the array is empty and both download checks are skipped
            // without counting.
            foreach (var (title, ext, format) in dls)
            {
                // Files written up to one second before the download started are still treated as
                // new.
                var started = DateTime.Now.AddSeconds(-1);
                // The null-forgiving operators are safe here only because the array is empty
                // whenever either tool is null.
                await YtAsync((ytdlp!, ffmpeg!), new Uri(baseUrl + "/media"), "Notch Testvideo", format);
                // Picks the newest file with the expected extension in TargetFolder, or null when
                // none was written since the start.
                var got = new DirectoryInfo(TargetFolder).EnumerateFiles("*" + ext).Where(f => f.LastWriteTime >= started).MaxBy(f => f.LastWriteTime);
                // The size in the detail is whole kilobytes from integer division; 51,200 bytes
                // show as 50 KB.
                var detail = got == null ? "keine neue " + ext + "-Datei in " + TargetFolder : $"{got.Name}, {got.Length / 1024} KB";
                // A result of 20,000 bytes or less counts as a failed download, even when a file
                // exists.
                Check(got != null && got.Length > 20000, title, detail);
                EndActivity(); await Task.Delay(800); // den Eintrag wieder aus der Leiste holen, damit der nächste Schritt sein Ergebnis kennt
            }
            // OCR gegen einen selbst gezeichneten Testsatz
            var ocrPng = Path.Combine(Log.Dir, "ocr-test.png");
            // Renders a 900×160 image at 96 DPI on the shared device; the target is disposed once
            // the PNG has been written.
            using (var shot = new CanvasRenderTarget(CanvasDevice.GetSharedDevice(), 900, 160, 96))
            {
                using (var ds = shot.CreateDrawingSession())
                {
                    ds.Clear(Colors.White);
                    ds.DrawText("Mochi liest diesen Testsatz", 30, 45, Colors.Black,
                        new CanvasTextFormat { FontSize = 48, FontFamily = "Segoe UI" });
                }
                // This PNG in Log.Dir is reused later as a chat attachment, a clipboard image, a
                // file offer and the source for image conversion.
                await shot.SaveAsync(ocrPng, CanvasBitmapFileFormat.Png);
            }
            // The result may be null, which the == true comparison below turns into a failure.
            var ocr = await TextScan.RecognizeAsync(ocrPng);
            // Only a case-insensitive substring of the drawn sentence has to be recognised, so
            // casing differences or a misread first word still pass.
            Check(ocr?.Contains("liest diesen Testsatz", StringComparison.OrdinalIgnoreCase) == true, "Texterkennung (OCR)", "„" + ocr + "“");
            // Mikro stumm und wieder an: beide Richtungen, ohne den eingestellten Zustand zu verändern
            if (VolumeService.MicsMuted() is { } mutedBefore)
            {
                // The mute state is flipped twice, so the device ends where it started and only
                // the intermediate state is checked.
                ToggleMic();
                // After the first toggle, both the device state and the CompactMicOff indicator
                // must show the opposite of the starting state.
                var toggled = VolumeService.MicsMuted() == !mutedBefore && (CompactMicOff.Visibility == Visibility.Visible) == !mutedBefore;
                ToggleMic();
                // A null from MicsMuted takes the else branch and counts as a pass.
                Check(toggled && VolumeService.MicsMuted() == mutedBefore, "Mikro stumm und wieder an (alle Mikrofone)");
                EndActivity();
                await Task.Delay(400);
            }
            else Check(true, "Mikro: keins angeschlossen, übersprungen");
            // Helligkeit: den aktuellen Wert erneut setzen und zurücklesen
            if (await Brightness.GetAsync() is int bNow)
            {
                // Writes back the same percentage, so the screen does not visibly change; a null
                // reading skips the step as a pass.
                await Brightness.SetAsync(bNow);
                Check(await Brightness.GetAsync() == bNow, "Helligkeit lesen und setzen", $"{bNow} %");
            }
            else Check(true, "Helligkeit: kein eingebauter Bildschirm, übersprungen");

            // Lautstärke: Ausgabeliste, Standard setzen, pro-App-Lautstärke
            var outs = AudioMixer.Outputs();
            // Passes only with exactly one default output; zero defaults or several defaults both
            // fail.
            Check(outs.Count(o => o.IsDefault) == 1, "Ausgabegeräte gelistet, genau eins aktiv",
                string.Join(", ", outs.Select(o => (o.IsDefault ? "*" : "") + o.Name)));
            if (outs.FirstOrDefault(o => o.IsDefault) is { } def)
                Check(AudioMixer.SetDefaultOutput(def.Id) && AudioMixer.Outputs().Single(o => o.IsDefault).Id == def.Id, "Ausgabe setzen (aktuelles Gerät erneut)");
            // Only a session with a nonzero Pid is used for the per-app check below.
            var apps = AudioMixer.Apps();
            // Pro-App-Lautstärke messend prüfen: Level zurücklesen und denselben Wert wieder setzen
            if (apps.FirstOrDefault(a => a.Pid != 0) is { } app)
            {
                // Re-applies the volume that was just read, so the app's level stays as it was.
                AudioMixer.SetAppVolume(app.Pid, app.Volume);
                // The session is looked up again by Pid, because the first list only holds the
                // values that were read before the write.
                var back = AudioMixer.Apps().FirstOrDefault(x => x.Pid == app.Pid);
                // A difference under 0.01 (one percentage point) is accepted as the same level.
                Check(back != null && Math.Abs(back.Volume - app.Volume) < 0.01, "Lautstärke pro App lesen und setzen", $"{apps.Count} Apps, {app.Name} {app.Volume:P0}");
            }
            else Check(true, "Lautstärke pro App: gerade keine App mit Ton, übersprungen", $"{apps.Count} Sitzungen");
            // Aufklappbarer Mixer
            Check(MixerContent().Children.Count >= 2, "Mixer-Fenster aufgebaut");

            // Pinnen: die Testseite öffnet ein eigenes Testfenster (per Mausrad
            // Transparenz kippen, dann lösen stellt alles wieder her)
            await s_testHttp.GetAsync(baseUrl + "/pin-window");
            // The request only asks the test page to open its window; the handle is then searched
            // by window title.
            nint pinWin = 0;
            // Polls up to 40 times at 100 ms, about 4 seconds, and stops as soon as the title is
            // found.
            for (int i = 0; i < 40 && pinWin == 0; i++) { await Task.Delay(100); pinWin = FindWindow(null, "Notch Pin-Test"); }
            if (pinWin != 0)
            {
                // The first element of the returned tuple is true when the window became pinned.
                Check(WindowPins.Toggle(pinWin) is (true, _), "Fenster anpinnen (immer im Vordergrund)");
                Native.Win32.GetWindowRect(pinWin, out var prc);
                // The wheel events are aimed at the window's centre, computed from its screen
                // rectangle.
                var px = (prc.Left + prc.Right) / 2; var py = (prc.Top + prc.Bottom) / 2;
                // Each call passes -120, one standard wheel notch, in the direction that lowers
                // opacity.
                WindowPins.OnWheel(px, py, -120); WindowPins.OnWheel(px, py, -120);   // 80 Prozent
                // Alpha and the TintPinned flag are read between the two wheel pairs, while the
                // window is translucent.
                var a80 = WindowPins.Alpha(pinWin); var t80 = _settings.TintPinned;
                WindowPins.OnWheel(px, py, 120); WindowPins.OnWheel(px, py, 120);     // zurück auf 100
                // Expects alpha 203 with TintPinned set while lowered, then 255 with it cleared;
                // the detail prints 203 * 100 / 255 = 79 by integer division.
                Check(a80 == 203 && t80 && WindowPins.Alpha(pinWin) == 255 && !_settings.TintPinned,
                    "Transparenz per Mausrad (80 % und zurück)", $"{a80 * 100 / 255} %");
                // Toggling again must unpin, shown by false in the tuple, and leave TintPinned
                // cleared.
                Check(WindowPins.Toggle(pinWin) is (false, _) && !_settings.TintPinned, "Fenster lösen stellt alles wieder her");
            }
            else Check(false, "Fenster anpinnen", "Testfenster nicht gefunden");

            // Login-Erkennung: eine echte Login-Seite und eine 2FA-Seite als Fenstertitel
            lock (_settings) _settings.Logins = true;
            // Login detection is enabled for the test; the finally block sets it back to the
            // captured setting.
            _login.Enabled = true;
            // This test entry is removed again in the finally block by matching App and Username.
            _vault.AddOrUpdate("Notch Testseite", TestUser, TestPass);
            // Cleared again before each offer the test expects: here, before the one-time-code
            // offer and before the typing test.
            _lastLoginOffer.Clear();
            // The simulated login page and the two code pages below differ only in the window
            // title and the last flag, which is false here and true for the code pages.
            OnLogin(new LoginContext("Notch Testseite", "Anmelden – Notch Testseite — Mozilla Firefox", "firefox", false, false));
            await Task.Delay(400);
            // An offer requires the Activity state, the test user in the subtitle and a primary
            // action to run.
            Check(_state == NotchState.Activity && ActivitySub.Text.Contains(TestUser) && _primaryAction != null,
                "Login-Seite: Mochi bietet Einsetzen an", $"„{ActivityTitle.Text}“ / „{ActivitySub.Text}“");
            EndActivity(); await Task.Delay(600);
            OnLogin(new LoginContext("Notch Testseite", "Bestätigungscode – Notch Testseite — Mozilla Firefox", "firefox", false, true));
            await Task.Delay(400);
            // With no code stored for the site yet, the code page yields only the title "Code vom
            // Handy".
            Check(ActivityTitle.Text == "Code vom Handy", "2FA-Seite: nur Erinnerung ans Handy, nichts eingetragen", $"„{ActivityTitle.Text}“");
            EndActivity(); await Task.Delay(600);
            // Hat Mochi dort einen Einmalcode im Tresor, wird der angeboten — Windows Hello wird dabei noch nicht gefragt
            _vault.AddOtp([new OtpSeed("Notch Testseite", TestUser, "12345678901234567890"u8.ToArray())]);
            _lastLoginOffer.Clear();
            OnLogin(new LoginContext("Notch Testseite", "Bestätigungscode – Notch Testseite — Mozilla Firefox", "firefox", false, true));
            await Task.Delay(400);
            // _otpUnlockedUntil must still be 0, meaning the offer appeared without any unlock
            // having happened.
            Check(_state == NotchState.Activity && ActivityTitle.Text == "Notch Testseite" && _primaryAction != null
                  && _otpUnlockedUntil == 0, "2FA-Seite mit Konto: Mochi bietet den Code an (Hello noch nicht gefragt)", $"„{ActivityTitle.Text}“ / „{ActivitySub.Text}“");
            EndActivity(); await Task.Delay(600);
            // ToList takes a snapshot first, so the removals do not change the sequence being
            // enumerated.
            foreach (var gone in _vault.Otp.Where(o => o.Issuer == "Notch Testseite" && o.Account == TestUser).ToList()) _vault.RemoveOtp(gone.Id);   // den Test-Einmalcode wieder aus dem Tresor nehmen
            // QR-Code erzeugen (ZXing) und ihn mit der eingebauten Erkennung zurücklesen
            var qrm = new ZXing.QrCode.QRCodeWriter().encode("otpauth://totp/Notch%20Testseite:test%40notch.local?secret=JBFHX9CSUMMI2IFV", ZXing.BarcodeFormat.QR_CODE, 300, 300);
            // Four bytes per pixel, for the Bgra8 format used when encoding.
            var qrpx = new byte[qrm.Width * qrm.Height * 4];
            for (int yy = 0; yy < qrm.Height; yy++) for (int xx = 0; xx < qrm.Width; xx++)
            {
                // Set modules become black and others white; for pixel (2, 1) in a 300-wide matrix
                // the index is (1 * 300 + 2) * 4 = 1208.
                byte v = qrm[xx, yy] ? (byte)0 : (byte)255; int i = (yy * qrm.Width + xx) * 4;
                // The three colour bytes get the same value and alpha is always 255, giving opaque
                // grey-scale pixels.
                qrpx[i] = qrpx[i + 1] = qrpx[i + 2] = v; qrpx[i + 3] = 255;
            }
            using (var qrImg = new Windows.Storage.Streams.InMemoryRandomAccessStream())
            {
                var qrEnc = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, qrImg);
                qrEnc.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore, (uint)qrm.Width, (uint)qrm.Height, 96, 96, qrpx);
                // Rewinding is needed because encoding leaves the stream position at the end,
                // where the decoder would find no data.
                await qrEnc.FlushAsync(); qrImg.Seek(0);
                var qrGot = await DecodeQrAsync(qrImg);
                // Passes only when the decoded text matches exactly and Totp.Parse returns exactly
                // one entry whose Issuer is taken from the label.
                Check(qrGot == "otpauth://totp/Notch%20Testseite:test%40notch.local?secret=JBFHX9CSUMMI2IFV" &&
                      Totp.Parse(qrGot!, "") is [{ Issuer: "Notch Testseite" }], "Authenticator: QR-Code wird gelesen", qrGot ?? "nichts erkannt");
            }

            // Medien-Angebot: mehrere Titel hinter einem Link
            var firstAsk = new MediaInfo(true, null, true, 0, false, false,
                new[] { (1, "Offizieller Trailer", 95.0), (2, "Vortrag", 3600.0), (3, "Interview", 600.0) });
            // The empty tool pair and the local address are enough here, since only the offer's
            // title and button text are checked.
            OfferMedia(("", ""), new Uri("http://127.0.0.1/videos"), firstAsk, "Testseite");
            await Task.Delay(400);
            // Checks the count in the title and that the primary button starts with the longest
            // title.
            Check(ActivityTitle.Text == "3 Videos gefunden – welches?" && ActionPrimary.Content is string s && s.StartsWith("Vortrag"),
                "Mehrere Videos: Mochi fragt welches (längstes zuerst)", $"„{ActivityTitle.Text}“ / „{ActionPrimary.Content}“");
            // Nur der Trailer: Mochi darf nicht so tun, als hätte man ein Video gefunden
            OfferMedia(("", ""), new Uri("http://127.0.0.1/trailer"),
                new MediaInfo(true, "Film – Official Trailer", true, 120, false, false, null), "Testseite");
            await Task.Delay(400);
            Check(ActivityTitle.Text == "Nur der Trailer", "Nur Trailer gefunden: Mochi sagt es ehrlich", $"„{ActivityTitle.Text}“");
            // Information only: the result is logged but not counted as a pass or fail.
            var b = BrowserWindows.Front();
            Log.Info(b != 0 ? $"E2E INFO Video vom Tab: Adresse lesbar = {Uia.BrowserUrl(b) is { Length: > 0 }}" : "E2E INFO Video vom Tab: kein Browser offen");
            EndActivity(); await Task.Delay(600);

            // Chat: eine Frage abschicken, eine Antwort kommt zurück
            EndActivity(); await Task.Delay(400);
            // The check expects the Expanded state, the chat page and an active input field.
            OpenChat(); await Task.Delay(700);
            Check(_state == NotchState.Expanded && _page == Page.Chat && _chatEditing, "Chat öffnet mit Eingabefeld (Strg+Alt+M)");
            // The reply must mention the timer and the timer must actually be running.
            var reply = await ChatAsync("Timer 1 Minute");
            Check(reply?.Contains("Timer") == true && TimerRunning, "Chat: Timer stellen", $"„{reply}“");
            _timerEnd = null; _countdown.Stop(); RenderCompact(); // übrigen Timer nicht in den nächsten Tests laufen lassen
            // The note must be stored with exactly the text after the command, and the reply must
            // begin with "Gemerkt".
            var memReply = await ChatAsync("merk dir E2E-Testnotiz");
            var note = _mem.Items.FirstOrDefault(i => i.Text == "E2E-Testnotiz");
            Check(note != null && memReply?.StartsWith("Gemerkt") == true, "Chat: „merk dir …“ wird zur Notiz", $"„{memReply}“");
            // The note is removed and saved right away, so the test leaves no memory behind.
            if (note != null) { _mem.Items.Remove(note); _mem.Save(); }
            // The count taken before an ordinary sentence must be unchanged after it is answered.
            var memories = _mem.Items.Count;
            var hello = await ChatAsync("Hallo Mochi");
            Check(hello?.Length > 0 && _mem.Items.Count == memories, "Chat: normaler Satz wird beantwortet, nicht als Notiz gespeichert", $"„{Truncate(hello ?? "", 80)}“");
            // Three questions with three replies give at least six bubbles.
            Check(ChatList.Children.Count >= 6, "Chat: Verlauf zeigt alle Nachrichten", $"{ChatList.Children.Count} Blasen");
            // Anhang: Bild an Mochi, Vorschau erscheint, Versand mit dem Bild
            await AttachPathsAsync(new List<string> { ocrPng });
            // Exactly one pending attachment and a visible preview strip are expected.
            Check(_chatPending.Count == 1 && ChatAttachments.Visibility == Visibility.Visible, "Chat: Bild angehängt, Vorschau sichtbar");
            var visionProviders = Providers();
            // Only the check's label depends on this; the reply must contain the drawn word either
            // way.
            var hasVision = visionProviders.Any(p => p.VisionModel != null);
            var visionReply = await ChatAsync("Was steht auf dem Bild?");
            // Images attached to the last message sent by the user, or null when there is none.
            var asked = _chat.Items.LastOrDefault(m => m.FromUser)?.Images;
            // After sending, the stored image must exceed 1000 bytes and the pending list must be
            // empty.
            Check(asked != null && asked.Count == 1 && _chat.Image(asked[0]) is { Length: > 1000 } && _chatPending.Count == 0,
                "Chat: Bild mit der Nachricht verschickt");
            Check(visionReply?.Contains("Testsatz", StringComparison.OrdinalIgnoreCase) == true,
                hasVision ? "Chat: Bildmodell liest das Bild" : "Chat: ohne Schlüssel liest Mochi den Text im Bild", $"„{Truncate(visionReply ?? "", 140)}“");
            // Chatverlauf: nur mit Zustimmung, verschlüsselt, löschbar
            _chat.SetPersist(true);
            var chatFile = Path.Combine(Log.Dir, "chat.dat"); var chatFolder = Path.Combine(Log.Dir, "chat-images");
            // Verschlüsselt: der Klartext der Nachricht darf nicht in der Datei stehen
            bool wrote = File.Exists(chatFile) && !File.ReadAllText(chatFile).Contains("Hallo Mochi");
            // A separate log instance with persistence on loads its content from disk, which shows
            // what was actually saved.
            var reread = new ChatLog(true);
            // The reloaded image bytes must equal the in-memory image byte for byte.
            var kept = asked?.Count == 1 && reread.Image(asked[0]) is { } kept2 && kept2.SequenceEqual(_chat.Image(asked[0])!);
            Check(wrote && reread.Items.Count == _chat.Items.Count && kept, "Chatverlauf samt Bild verschlüsselt gespeichert und wieder geladen");
            _chat.SetPersist(false);
            // Switching off must delete both the chat file and the image folder.
            Check(!File.Exists(chatFile) && !Directory.Exists(chatFolder), "Chatverlauf: Ausschalten löscht Verlauf und Bilder");
            if (_settings.ChatHistory) _chat.SetPersist(true);   // behält der Nutzer den Verlauf, kommt er samt Bildern (noch im Speicher) zurück auf die Platte
            EndChatEdit(true);
            // Zugeklappt räumt Notch die Ansicht weg und baut sie beim nächsten Aufklappen neu
            Go(NotchState.Compact); await Task.Delay(500);
            _page = Page.Dashboard;
            Go(NotchState.Expanded); await Task.Delay(700);
            Check(_tiles.Count >= 20 && DashboardContent.Children.Count > 3, "Dashboard: alle Kacheln aufgebaut", $"{_tiles.Count} Kacheln");
            // The first four tile ids must equal FavoriteTiles in order, so any other number of
            // favourites fails this check.
            var front = _tiles.Take(4).Select(t => t.Plugin.Id).ToList();
            Check(front.SequenceEqual(_settings.FavoriteTiles), "Dashboard: Favoriten stehen oben", string.Join(", ", front));
            // First throws when no "ports" tile exists, which ends the test through the catch
            // block.
            var ports = _tiles.First(t => t.Plugin.Id == "ports").Plugin;
            Check(ports.QuickStateText.Length > 0, "Dashboard: Ports gelesen (IPv4/IPv6)", ports.QuickStateText);
            // Maus: Geschwindigkeit und Beschleunigung schreiben und zurücklesen (gleicher Wert, also nichts verstellt)
            var msNow = SystemTweaks.MouseSpeed; var acNow = SystemTweaks.MouseAcceleration;
            // Writes back the values just read, so the user's mouse settings stay unchanged.
            SystemTweaks.MouseSpeed = msNow; SystemTweaks.MouseAcceleration = acNow;
            // The speed must also be within 1 to 20.
            Check(SystemTweaks.MouseSpeed == msNow && SystemTweaks.MouseAcceleration == acNow && msNow is >= 1 and <= 20,
                "Maus: Geschwindigkeit und Beschleunigung lesen/setzen", $"{msNow}/20, Beschleunigung {(acNow ? "an" : "aus")}");
            // Netzwerk-Geschwindigkeit: zwei Messungen im Abstand
            SystemTweaks.DownloadRate();
            await Task.Delay(1100);
            // Passes for any non-null rate of zero or more.
            Check(SystemTweaks.DownloadRate() is { } dl1 && dl1 >= 0, "Netzwerk-Tempo messbar", "");
            Go(NotchState.Compact); await Task.Delay(900);
            // Collapsing must empty the tile list, the dashboard and the chat list.
            Check(_tiles.Count == 0 && DashboardContent.Children.Count == 0 && ChatList.Children.Count == 0, "Zugeklappt: große Ansichten aus dem Speicher genommen");
            // Plugin aus der Vorlage: exportieren, lesen, Aktionstyp prüfen, installieren, ausführen, entfernen
            var exported = CustomPlugins.ExportTemplate(Path.Combine(Log.Dir, "plugin-test"));
            var pm = CustomPlugins.Read(exported, out var readError);
            Check(pm != null && pm.Name == "Notizblock öffnen", "Plugin-Vorlage exportiert und lesbar", readError ?? Path.GetFileName(exported));
            var bad = Path.Combine(Log.Dir, "plugin-test", "kaputt.json");
            // A manifest whose action type is unknown must be rejected, with Read returning null.
            File.WriteAllText(bad, "{\"name\":\"x\",\"action\":{\"type\":\"format-c\",\"target\":\"x\"}}");
            Check(CustomPlugins.Read(bad, out _) == null, "Plugin mit unbekanntem Aktionstyp abgelehnt");
            // An "http" action pointed at the test page, so running it needs no external service.
            var webhook = new PluginManifest("E2E Webhook", new PluginAction("http", baseUrl + "/typed"));
            CustomPlugins.Install(webhook);
            var inst = CustomPlugins.Installed();
            var mine = inst.FirstOrDefault(x => x.Manifest.Name == "E2E Webhook");
            // A null File means the plugin was not found; running it must return exactly "Gesendet
            // ✓".
            Check(mine.File != null && await CustomPlugins.RunAsync(mine.Manifest) == "Gesendet ✓",
                "Eigenes Plugin installiert und auf Klick ausgeführt");
            if (mine.File != null) CustomPlugins.Remove(mine.File);
            // The removed plugin must no longer be listed by name.
            Check(!CustomPlugins.Installed().Any(x => x.Manifest.Name == "E2E Webhook"), "Eigenes Plugin entfernt");
            // Erscheinungsbild: ruhig beruhigt Blob, Bewegung und Klang, pure blendet den Blob aus
            var appearanceBefore = _settings.Appearance;
            _settings.Appearance = "calm"; ApplyAppearance();
            // Calm mode must calm the blob, motion and sound, and raise the damping of the bouncy
            // motion above 0.9.
            var calm = _blob.Calm && Motion.Calm && Sounds.Pro && Motion.Bouncy.Damping > 0.9f;
            _settings.Appearance = "pure"; ApplyAppearance(); await Task.Delay(300);
            // Read after 300 ms, once the scale has had time to animate towards zero.
            var pureSize = _blobScale < 0.01f; // pure blendet den Blob aus
            _settings.Appearance = appearanceBefore; ApplyAppearance();
            await Task.Delay(300);
            // After restoring, the blob is calm unless the previous appearance was "lively", and
            // it must be visible again with a scale above 0.1.
            Check(calm && pureSize && !_blob.Calm == (appearanceBefore == "lively") && _blobScale > 0.1f,
                "Erscheinungsbild: ruhig, Pure Pro und zurück");
            // Vorfahrt: Meldungen unterbrechen nichts, Fragen erzwingen sich
            ShowActivity("E2E-Frage", "Bitte antworten", 72, Mood.Ask, ("OK", EndActivity));
            _dismissTimer.Stop(); await Task.Delay(300); // die Frage bleibt offen, bis der Test sie schließt
            // A lower-priority message sent while the question is open must not replace its title.
            Toast("Unwichtige Meldung", "darf nicht dazwischen", Mood.Idle, 2000);
            Check(ActivityTitle.Text == "E2E-Frage", "Vorfahrt: Meldung verdrängt offene Frage nicht");
            EndActivity();
            await Task.Delay(500);
            // A growing ".part" file in TargetFolder mimics a download in progress.
            var probe = Path.Combine(TargetFolder, "E2E-Testdatei.zip.part");
            // FileShare.ReadWrite lets other readers open the file while it is still being
            // written.
            await using (var fs = new FileStream(probe, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                var buf = new byte[262144];
                // 14 writes of 262,144 bytes give 3,670,016 bytes over about 3.5 seconds, about 1
                // MB per second, well above both thresholds.
                for (int i = 0; i < 14; i++) { await fs.WriteAsync(buf); await fs.FlushAsync(); await Task.Delay(250); }
            }
            // The download is found by name prefix, since the entry's name may differ from the
            // file name.
            var dl = _dl.FirstOrDefault(d => d.Name.StartsWith("E2E-Testdatei", StringComparison.Ordinal));
            Check(dl != null && dl.Received > 1_000_000 && dl.BytesPerSecond > 100_000 && HeaderDownloads.Visibility == Visibility.Visible,
                "Download erkannt mit Tempo", dl == null ? "nicht erkannt" : dl.Name + ": " + Line(dl));
            // Removing the last five characters strips ".part", leaving "E2E-Testdatei.zip".
            var finished = probe[..^5];
            // Overwrites any earlier finished file of the same name.
            File.Move(probe, finished, true);
            await Task.Delay(1600);
            // After 1.6 seconds, the entry and the header indicator must both be gone.
            Check(!_dl.Any(d => d.Name.StartsWith("E2E-Testdatei", StringComparison.Ordinal)) && HeaderDownloads.Visibility == Visibility.Collapsed,
                "Download fertig: Anzeige verschwindet");
            // Konvertier-Ring und Umwandlung von Bildern und Videos
            ShowConvertRing(FileConvert.KindOf(new List<string> { ocrPng }));
            Check(ConvertRing.Children.Count == FileConvert.Formats(ConvertKind.Image).Length, "Konvertier-Ring für Bilder aufgebaut", $"{ConvertRing.Children.Count} Ziele");
            HideConvertRing();
            // A mix of an image and an audio file must yield no ring at all.
            Check(FileConvert.KindOf(new List<string> { "a.png", "b.mp3" }) == ConvertKind.None, "Gemischte Dateien bekommen keinen Ring");
            var ffmpegForConvert = Find("ffmpeg.exe");
            foreach (var (from, to) in new[] { (ocrPng, "jpg"), (ocrPng, "webp") })
            {
                string? got = null; string error = "";
                // A failed conversion is recorded as that step's failure with its message, and the
                // loop continues.
                try { got = await FileConvert.ConvertAsync(from, to, ffmpegForConvert); } catch (Exception e) { error = e.Message; }
                Check(got != null && new FileInfo(got).Length > 1000, $"Bild → {to.ToUpperInvariant()}", got == null ? error : $"{Path.GetFileName(got)}, {new FileInfo(got).Length / 1024} KB");
            }
            // Uses the newest MP4 in TargetFolder of any age; when there is none, the video
            // conversions are skipped and not counted.
            var video = new DirectoryInfo(TargetFolder).EnumerateFiles("*.mp4").MaxBy(f => f.LastWriteTime);
            if (video != null)
                foreach (var to in new[] { "mp3", "gif" })
                {
                    string? got = null; string error = "";
                    try { got = await FileConvert.ConvertAsync(video.FullName, to, ffmpegForConvert); } catch (Exception e) { error = e.Message; }
                    Check(got != null && new FileInfo(got).Length > 1000, $"Video → {to.ToUpperInvariant()}", got == null ? error : $"{Path.GetFileName(got)}, {new FileInfo(got).Length / 1024} KB");
                }
            // LocalSend-Protokoll: Gegenstelle auf demselben Rechner öffnen und anbieten
            var clipSync = _ls.Clip; var ownFingerprint = _ls.Identity.Fingerprint; var baseAddr = $"https://127.0.0.1:{_ls.Port}";
            var peer = new Device { Fingerprint = ownFingerprint, Ip = "127.0.0.1", Port = _ls.Port, Protocol = "https", Alias = "Test-PC" };
            // Koppeln mit Kopplungscode, signierter Text, echter Bild-Inhalt, Klopftest, Entkoppeln
            string? clipBeforeProbe = null; try { var dvProbe = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent(); if (dvProbe.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text)) clipBeforeProbe = await dvProbe.GetTextAsync(); } catch { }
            var pairBefore = clipSync.PairRequested;
            // The pairing handler is replaced for this step and accepts only the same code that is
            // sent.
            clipSync.PairRequested = (_, code) => Task.FromResult(code == "4821");
            var paired = await clipSync.PairAsync(peer, "4821");
            clipSync.PairRequested = pairBefore;
            // Pairing must add the fingerprint both to the sync peers and to the trusted devices
            // in settings.
            Check(paired && clipSync.Peers.Contains(ownFingerprint) && _settings.TrustedDevices.Contains(ownFingerprint), "Zwischenablage: koppeln mit Code");
            // The random marker ensures that a match cannot come from older clipboard content.
            var clipMarker = "Notch-Test " + Guid.NewGuid().ToString("N");
            var textArrived = await clipSync.PostSignedAsync(ownFingerprint, "text", System.Text.Encoding.UTF8.GetBytes(clipMarker), baseAddr);
            await Task.Delay(600);
            // A read failure leaves the value null and fails the check.
            string? clipAfterPull = null; try { clipAfterPull = await Windows.ApplicationModel.DataTransfer.Clipboard.GetContent().GetTextAsync(); } catch { }
            Check(textArrived && clipAfterPull == clipMarker, "Zwischenablage: Text kommt signiert an und liegt in der Zwischenablage");
            // The image payload is the raw bytes of the OCR PNG; after 900 ms the clipboard must
            // offer a bitmap.
            var imgArrived = await clipSync.PostSignedAsync(ownFingerprint, "image", await File.ReadAllBytesAsync(ocrPng), baseAddr);
            await Task.Delay(900);
            bool imgOnClip = false;
            try { imgOnClip = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent().Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap); }
            catch { }
            Check(imgArrived && imgOnClip, "Zwischenablage: Bild kommt an");
            // Dateien ziehen: der Empfänger fragt die angebotenen Ziele an
            ClipOffer? offered = null;
            // The offer handler is replaced so the test can capture the parsed offer; it is
            // restored after the wait.
            var offerBefore = clipSync.OfferArrived; clipSync.OfferArrived = (_, _, o) => offered = o;
            // The offer lists the OCR PNG with its file size and is serialised with the ClipJson
            // context, like a real offer.
            var offerBody = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new ClipOffer("e2e", new List<ClipOfferFile> { new(Path.GetFileName(ocrPng), new FileInfo(ocrPng).Length) }), ClipJson.Default.ClipOffer);
            await clipSync.PostSignedAsync(ownFingerprint, "offer", offerBody, baseAddr);
            await Task.Delay(400);
            clipSync.OfferArrived = offerBefore;
            Check(offered is { Files.Count: 1 } && offered.Files[0].Name == Path.GetFileName(ocrPng), "Zwischenablage: Dateien werden angeboten", $"{offered?.Files.FirstOrDefault()?.Name ?? "—"}");
            // Klopftest eines fremden Absenders wird abgewiesen
            using (var cli = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }))
            {
                // The request carries a current millisecond timestamp but the signature "00"; it
                // must be answered with 401 Unauthorized.
                using var rsp = await cli.PostAsync($"{baseAddr}/api/notch/v1/text?from={ownFingerprint}&time={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}&sig=00",
                    new System.Net.Http.StringContent("Fremder Text"));
                Check(rsp.StatusCode == System.Net.HttpStatusCode.Unauthorized, "Zwischenablage: gefälschte Nachricht abgewiesen", $"HTTP {(int)rsp.StatusCode}");
            }
            clipSync.Unpair(ownFingerprint);
            // Unpairing must remove the fingerprint from both the peer list and the trusted
            // devices.
            Check(!clipSync.Peers.Contains(ownFingerprint) && !_settings.TrustedDevices.Contains(ownFingerprint), "Zwischenablage: entkoppeln");
            if (clipBeforeProbe != null) Core.ClipboardWatcher.SetText(clipBeforeProbe); // den eigenen Inhalt zurück, ein Live-Test stört sonst den Nutzer
            if (typingDiag)
            {
                // Echter Tipptest: Notch muss die Login-Seite im Browser erkennen
                // und Benutzer und Passwort ins Formular eintragen
                _lastLoginOffer.Clear();
                // Opens the login page in the default browser through the shell.
                Process.Start(new ProcessStartInfo(baseUrl + "/login") { UseShellExecute = true });
                bool logged = false;
                // Polls every 250 ms for up to 15 seconds until the view offers the test user.
                for (int i = 0; i < 60 && !logged; i++)
                {
                    await Task.Delay(250);
                    logged = _state == NotchState.Activity && ActivitySub.Text.Contains(TestUser);
                }
                Check(logged, "Tipptest: Notch erkennt die echte Login-Seite im Browser");
                if (logged)
                {
                    // Runs the offer's primary action, which should fill the browser form.
                    _primaryAction?.Invoke();
                    string tu = "", tp = "";
                    // Polls the test page's record of the typed values every 250 ms for up to 6
                    // seconds; request or parse errors are ignored and retried.
                    for (int i = 0; i < 24 && (tu != TestUser || tp != TestPass); i++)
                    {
                        await Task.Delay(250);
                        try
                        {
                            var dbg = await s_testHttp.GetStringAsync(baseUrl + "/typed");
                            using var doc = System.Text.Json.JsonDocument.Parse(dbg);
                            tu = doc.RootElement.TryGetProperty("user", out var u) ? u.GetString() ?? "" : "";
                            tp = doc.RootElement.TryGetProperty("pass", out var p) ? p.GetString() ?? "" : "";
                        }
                        catch { }
                    }
                    // The detail shows the password only as "korrekt" or by its length, never as
                    // typed text.
                    Check(tu == TestUser && tp == TestPass, "Tipptest: Benutzer und Passwort stehen richtig im Formular",
                        $"Benutzer „{tu}“, Passwort {(tp == TestPass ? "korrekt" : $"{tp.Length} Zeichen")}");
                }
            }
        }
        catch (Exception x)
        {
            Log.Error("E2E-Test", x);
            // One extra failure is counted for the aborted run; the remaining steps are skipped.
            fail++;
        }
        finally
        {
            // Sounds go back to the user's setting rather than to a captured value.
            Sounds.Enabled = _settings.Sounds;
            _idleTimer.Start();
            // Restores the login-detection setting captured before the test, through the view's
            // normal settings save.
            SaveSetting(() => _settings.Logins = loginsBefore);
            _login.Enabled = loginsBefore;
            // Removes every vault entry for the test site and user, including any left by an
            // aborted run.
            foreach (var gone in _vault.Entries.Where(e => e.App == "Notch Testseite" && e.Username == TestUser).ToList()) _vault.Remove(gone.Id);   // Test-Login wieder aus dem Tresor nehmen
            // The final line reports the totals from the pass and fail counters.
            Log.Info($"E2E-Test fertig: {pass} OK, {fail} FAIL");
        }
    }

}
