/*
 * Keeps a history of copied images and shares the clipboard with paired PCs. Copied bitmaps go
 * into _clips. Snips also get a flash and a text scan. Screenshot files are dropped when a
 * clipboard image arrived within a few seconds, judged by two shared tick stamps. Whenever _clips
 * changes while the notch is expanded, the tile strip is rebuilt. InitClipSync hooks callbacks on
 * _ls.Clip for pairing, incoming text, images and file offers, and sends local copies out through
 * OnCopiedForSync. _lastSyncedHash is written on arrival and checked on copy so received content
 * is not sent straight back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Notch.Core;
using Notch.Transfer;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Streams;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Windows.Media.Playback;

namespace Notch.UI;

public sealed partial class NotchView
{
    // --- Zwischenablage ------------------------------------------------------

    private static Border TextBubble(ChatMessage m)
    {
        // User messages get dark text on the primary ink fill and the right-hand side. Mochi's
        // replies use the theme ink on the subtle fill and sit on the left. The small corner
        // mirrors accordingly.
        var text = new TextBlock
        {
            Text = m.Text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, FontSize = 13, LineHeight = 18,
            Foreground = m.FromUser ? new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x0B, 0x0B, 0x0D)) : (Brush)Application.Current.Resources["InkPrimaryBrush"],
        };
        var bubble = new Border
        {
            Child = text, Padding = new Thickness(10, 6, 10, 7), MaxWidth = 460,
            CornerRadius = m.FromUser ? new CornerRadius(12, 12, 4, 12) : new CornerRadius(12, 12, 12, 4),
            HorizontalAlignment = m.FromUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = m.FromUser ? (Brush)Application.Current.Resources["InkPrimaryBrush"] : Res.FillSubtle,
        };
        // A message from today shows only the clock time. Older ones get day and month in front.
        ToolTipService.SetToolTip(bubble, m.At.Date == DateTime.Today ? $"{m.At:HH:mm}" : $"{m.At:dd.MM. HH:mm}");
        // The speaker prefix tells screen reader users who wrote the message, since alignment and
        // colour carry that only visually.
        AutomationProperties.SetName(bubble, (m.FromUser ? "Du: " : "Mochi: ") + m.Text);
        return bubble;
    }

    /// <summary>
    /// Every handler goes through _ui.TryEnqueue, so tiles, toasts and suggestions are touched only
    /// from the dispatcher queue.
    /// </summary>
    private void InitClips()
    {
        // Ein eigens aufgenommener Ausschnitt (Windows-Logo + ⇧S) erzeugt ein
        // Clipboard-Bild – und weil er dann im Screenshot-Ordner landet, hätte
        // der Datei-Watcher ihn ein zweites Mal gesehen. Deshalb gilt jede
        // Datei, die wenige Sekunden nach der Bild-Kopie auftaucht, als Doublette.
        ClipboardWatcher.ImageCopied += bitmap => _ui.TryEnqueue(async () =>
        {
            // RememberScreenshot compares its own stamp against this value after its delay.
            _lastClipboardImage = Environment.TickCount64;
            bool snip = ClipboardWatcher.LastImageIsSnip;
            if (snip) Safe(ShotFlash);
            // The OCR step only runs for snips and only when AddAsync returned an item.
            var item = await _clips.AddAsync(bitmap);
            // Splitting with a null separator splits on whitespace. A scan must yield at least
            // three words to trigger a suggestion, so "OK Cancel" stays silent.
            if (snip && item != null && await TextScan.RecognizeAsync(item.Path) is { } text
                && text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).Length >= 3)
                Suggest("ocr", "Text im Ausschnitt", Truncate(text.ReplaceLineEndings(" "), 90), "Text kopieren", () => CopyRecognized(text));
        });
        _clips.Changed += () => _ui.TryEnqueue(() => Safe(() =>
        {
            // Collapsed or other pages skip the redraw. The next RenderClips or RenderStash call
            // reads the current items anyway.
            if (_state != NotchState.Expanded) return;
            if (_page == Page.Clips) RenderClips(); else if (_page == Page.Stash) RenderStash();
        }));

        // Mausrad dreht in der horizontalen Leiste ebenfalls – wie überall sonst.
        ClipsScroll.PointerWheelChanged += (_, e) =>
        {
            // Wheel-down reports a negative delta, so subtracting it moves the strip to the right.
            int d = e.GetCurrentPoint(ClipsScroll).Properties.MouseWheelDelta;
            ClipsScroll.ChangeView(ClipsScroll.HorizontalOffset - d, null, null);
            e.Handled = true;
        };
    }

    /// Neues Bild im Screenshot-Ordner – außer es kam gerade schon über die Zwischenablage.
    private void RememberScreenshot(string path)
    {
        // Stamped before the delayed check, so a clipboard image arriving during the wait can
        // still be compared against it.
        _lastScreenshotFile = Environment.TickCount64;
        _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
        {
            await Task.Delay(2500);
            // Example: clipboard image at 10000 ms and file at 11200 ms gives a gap of 1200, under
            // 3500, so the file is skipped as a duplicate.
            if (Math.Abs(_lastClipboardImage - _lastScreenshotFile) < 3500) return;
            await _clips.AddFileAsync(path);
        });
    }

    private void OnTabClips(object s, RoutedEventArgs e) => SwitchPage(Page.Clips);

    /// <summary>
    /// Clearing also resets paging to the first 60 tiles.
    /// </summary>
    private void OnClipsClear(object s, RoutedEventArgs e) { Sounds.Play(Sfx.Tap); _clips.Clear(); _clipsShown = 60; }

    private void RenderClips()
    {
        var items = _clips.Items;
        ClipsTitle.Text = items.Count == 0 ? "ZWISCHENABLAGE" : $"ZWISCHENABLAGE · {items.Count}";
        ClipsClear.IsEnabled = items.Count > 0;
        ClipsEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClipsScroll.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The strip is rebuilt from scratch on every call, so tiles never go stale against
        // _clips.Items.
        ClipsList.Children.Clear();
        foreach (var item in items.Take(_clipsShown)) ClipsList.Children.Add(ClipTile(item));
        // With 75 items and 60 shown, a "+15" button appears. Clicking it raises the limit by 60
        // and renders again.
        if (items.Count > _clipsShown)
        {
            var more = new Button
            {
                Content = $"+{items.Count - _clipsShown}", Width = 64, Height = 92, CornerRadius = new CornerRadius(10),
                Background = Res.FillSubtle, BorderThickness = new Thickness(0), FontSize = 13,
                Foreground = (Brush)Application.Current.Resources["InkSecondaryBrush"],
            };
            A11y.SetName(more, "Weitere Bilder anzeigen");
            more.Click += (_, __) => { _clipsShown += 60; RenderClips(); };
            ClipsList.Children.Add(more);
        }
    }

    private Button ClipTile(ClipImage item)
    {
        // UniformToFill crops the thumbnail to fill the 146×92 tile instead of letterboxing it.
        var thumb = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
        // The check badge sits over the thumbnail and starts fully transparent.
        var check = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Opacity = 0,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xE6, 0x30, 0xD1, 0x58)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new FontIcon { Glyph = "\uE73E", FontSize = 13, Foreground = new SolidColorBrush(Colors.White) },
        };
        var grid = new Grid { Width = 146, Height = 92 };
        grid.Children.Add(thumb);
        grid.Children.Add(check);

        var tile = new Button
        {
            Content = grid, Padding = new Thickness(0), BorderThickness = new Thickness(.5), CornerRadius = new CornerRadius(10),
            Background = Res.FillSubtle, BorderBrush = (Brush)Application.Current.Resources["HairlineBrush"],
        };
        tile.CanDrag = true;
        // Anything under one minute old reads "gerade eben"; older items show their clock time.
        string when = (DateTime.Now - item.Created).TotalMinutes < 1 ? "gerade eben" : $"um {item.Created:HH:mm}";
        ToolTipService.SetToolTip(tile, $"{when} · {item.Width} × {item.Height} – klicken zum Kopieren, ziehen zum Ablegen");
        A11y.SetName(tile, $"Bild von {when} kopieren");

        // Not awaited, so the tile appears at once and the thumbnail fills in later or not at all.
        _ = LoadThumbAsync(thumb, item.Path);

        tile.Click += (_, __) => _ = ClipboardWatcher.SetImageAsync(item.Path);
        // The deferral is taken synchronously inside the handler so the drag waits. ClipDragAsync
        // receives it to complete once the data is ready.
        tile.DragStarting += (s, e) => { var def = e.GetDeferral(); _ = ClipDragAsync(e, def, item); };

        var menu = new MenuFlyout();
        var rm = new MenuFlyoutItem { Text = "Entfernen", Icon = new FontIcon { Glyph = "\uE74D" } };
        rm.Click += (_, __) => _clips.Remove(item);
        var copy = new MenuFlyoutItem { Text = "Text kopieren", Icon = new FontIcon { Glyph = "\uE8C8" } };
        // Text recognition runs on demand each time. A null result means no text and shows a
        // confused toast instead.
        copy.Click += async (_, __) => { if (await TextScan.RecognizeAsync(item.Path) is { } t) CopyRecognized(t); else Toast("Kein Text gefunden", null, Mood.Confused, 2400); };
        var send = new MenuFlyoutItem { Text = "An Mochi schicken", Icon = new FontIcon { Glyph = "\uE8BD" } };
        send.Click += (_, __) => AskAttachment(item.Path);
        menu.Items.Add(send);
        menu.Items.Add(copy);
        menu.Items.Add(rm);
        tile.ContextFlyout = menu;
        return tile;
    }

    /// Erkannten Text in die Zwischenablage legen.
    private void CopyRecognized(string text)
    {
        ClipboardWatcher.SetText(text);
        Sounds.Play(Sfx.Tick);
        // Lines are newlines plus one. "a\nb" gives 2, so the toast shows "2 Zeilen" with the text
        // flattened and cut to 70 characters.
        int lines = text.Count(c => c == '\n') + 1;
        Toast("Text kopiert", lines > 1 ? $"{lines} Zeilen · {Truncate(text.ReplaceLineEndings(" "), 70)}" : Truncate(text, 90), Mood.Happy, 2400);
    }

    /// <summary>Die Vorschau klein und schnell rendern, ohne das Original dekodieren zu lassen.</summary>
    private static async Task LoadThumbAsync(Image target, string path)
    {
        try
        {
            const int edge = 120;
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            using var stream = await file.OpenReadAsync();
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            // The scale shrinks the longer side to about 120 px and never enlarges. Example:
            // 1920×1080 gives scale 16, so the thumbnail is 120×67 after truncating 67.5.
            double scale = Math.Max(1, Math.Max(decoder.PixelWidth, decoder.PixelHeight) / (double)edge);
            var transform = new Windows.Graphics.Imaging.BitmapTransform
            {
                ScaledWidth = Math.Max(1, (uint)(decoder.PixelWidth / scale)),
                ScaledHeight = Math.Max(1, (uint)(decoder.PixelHeight / scale)),
                InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Linear,
            };
            // Premultiplied BGRA8 is the layout WriteableBitmap's pixel buffer expects, so the
            // bytes can be copied in unchanged.
            var pixels = await decoder.GetPixelDataAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
                transform, Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
                Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
            var thumb = new WriteableBitmap((int)transform.ScaledWidth, (int)transform.ScaledHeight);
            using (var buffer = thumb.PixelBuffer.AsStream())
            {
                byte[] data = pixels.DetachPixelData();
                await buffer.WriteAsync(data, 0, data.Length);
            }
            // Any failure above lands in the catch, leaving the image without a source.
            target.Source = thumb;
        }
        catch { /* eine Vorschau ist Zierde – ohne bleibt die Kachel leer */ }
    }

    // --- Sync: die Zwischenablage mit meinen PCs teilen ----------

    private void InitClipSync()
    {
        var clip = _ls.Clip;
        clip.PairRequested = (alias, code) =>
        {
            // The callback must return a Task at once. The TaskCompletionSource stays open until
            // one of the two buttons resolves it.
            var tcs = new TaskCompletionSource<bool>();
            _ui.TryEnqueue(() => Safe(() =>
            {
                Sounds.Play(Sfx.Ask);
                ShowActivity($"{Truncate(alias, 40)} möchte die Zwischenablage teilen", $"Code {code} – steht derselbe Code auf dem anderen PC?", 72, Mood.Ask,
                    primary: ("Teilen", () => { tcs.TrySetResult(true); EndActivity(); Toast("Gekoppelt", $"Kopieren auf {Truncate(alias, 40)} landet jetzt auch hier.", Mood.Happy, 2600); }),
                    secondary: ("Nein", () => { tcs.TrySetResult(false); EndActivity(); }));
                _dismissTimer.Stop(); // so lange warten, wie man nachschauen muss
            }));
            return tcs.Task;
        };

        clip.TextArrived = (alias, text) => _ui.TryEnqueue(() => Safe(() =>
        {
            if (!_settings.ClipSync) return;
            // OnCopiedForSync hashes the UTF-8 bytes of each local text copy the same way and
            // stops when it matches this value.
            _lastSyncedHash = Hash(Encoding.UTF8.GetBytes(text)); // sonst liefe es gleich zurück
            ClipboardWatcher.SetText(text);
            Log.Info($"Zwischenablage von {alias}: Text ({text.Length} Zeichen)");
        }));

        clip.ImageArrived = (alias, png) => _ui.TryEnqueue(async () =>
        {
            if (!_settings.ClipSync) return;
            _lastSyncedHash = Hash(png);
            // Received images are written to a Notch\Clip folder under the temp path, because
            // SetImageAsync takes a file path.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Notch", "Clip"));
            // The stamp plus dash plus 32 hex digits is cut to 20 characters. That keeps the
            // six-digit time, the dash and 13 hex digits before ".png".
            string path = Path.Combine(dir.FullName, $"{DateTime.Now:HHmmss}-{Guid.NewGuid():N}".Substring(0, 20) + ".png");
            await File.WriteAllBytesAsync(path, png);
            await ClipboardWatcher.SetImageAsync(path);
            Log.Info($"Zwischenablage von {alias}: Bild ({png.Length / 1024} KB)");
        });

        // Nur ein Angebot: erst wenn du es holst, lädt dieser PC die Dateien.
        clip.OfferArrived = (fingerprint, alias, offer) => _ui.TryEnqueue(() => Safe(() =>
        {
            // With sync switched off, offers are dropped without any notice.
            if (!_settings.ClipSync) return;
            // A single file shows its name; several show a count.
            string what = offer.Files.Count == 1 ? offer.Files[0].Name : $"{offer.Files.Count} Dateien";
            long size = offer.Files.Sum(f => f.Size);
            Sounds.Play(Sfx.Tick);
            ShowActivity($"{Truncate(alias, 30)} hat {Truncate(what, 50)} kopiert", $"{SizeText(size)} · holen?", 72, Mood.Curious,
                primary: ("Holen", () => { EndActivity(); _ = PullOfferAsync(fingerprint, offer.Id); }), secondary: null);
            // Offers close by themselves after 10 seconds. The pairing prompt instead stops the
            // timer.
            _dismissTimer.Interval = TimeSpan.FromSeconds(10); _dismissTimer.Start();
        }));

        // Assignment, not +=, so this replaces any earlier Copied handler.
        ClipboardWatcher.Copied = OnCopiedForSync;
    }

    /// <summary>
    /// Thresholds are binary. 1,572,864 bytes reads "2 MB" because the "0" format rounds 1.5 up.
    /// Anything under 1024 bytes still shows "1 KB".
    /// </summary>
    private static string SizeText(long bytes) =>
        bytes >= 1L << 30 ? $"{bytes / (1024.0 * 1024 * 1024):0.0} GB"
        : bytes >= 1 << 20 ? $"{bytes / (1024.0 * 1024):0} MB"
        : $"{Math.Max(1, bytes / 1024)} KB";

    private static string Hash(byte[] data)
    {
        // Uppercase hex of SHA-256, used only for equality checks against _lastSyncedHash.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));
    }

    private async Task PullOfferAsync(string fingerprint, string id)
    {
        // Only a false result is reported; a successful pull needs nothing here.
        if (!await _ls.Clip.PullAsync(fingerprint, id))
        {
            Sounds.Play(Sfx.Error);
            Toast("Nicht geholt", "Der andere PC ist gerade nicht erreichbar.", Mood.Sad, 2600);
        }
    }

    private async Task OnCopiedForSync(DataPackageView c)
    {
        try
        {
            // Text wins over a bitmap, and a bitmap over files. The first matching format returns.
            if (c.Contains(StandardDataFormats.Text))
            {
                string text = await c.GetTextAsync();
                if (Hash(Encoding.UTF8.GetBytes(text)) == _lastSyncedHash) return;
                // Empty text and text longer than TextSizeLimit are not sent.
                if (text.Length is > 0 and <= TextSizeLimit) await _ls.Clip.SendTextAsync(text);
                return;
            }
            if (c.Contains(StandardDataFormats.Bitmap))
            {
                var stream = await c.GetBitmapAsync();
                using var src = await stream.OpenReadAsync();
                // The raw stream size is checked before encoding, so large images are never
                // converted. The PNG is checked again below.
                if (src.Size > ImageSizeLimit) return;
                byte[] png = await ToPngAsync(src);
                if (Hash(png) == _lastSyncedHash) return;
                if (png.Length <= ImageSizeLimit) await _ls.Clip.SendImageAsync(png);
                return;
            }
            if (c.Contains(StandardDataFormats.StorageItems))
            {
                // Items without a file path are dropped, and at most MaxFilesPerCopy paths are
                // offered.
                var items = (await c.GetStorageItemsAsync()).Select(i => i.Path)
                    .Where(p => !string.IsNullOrEmpty(p)).Take(MaxFilesPerCopy).ToList();
                if (items.Count > 0) await _ls.Clip.SendFilesAsync(items);
            }
        }
        catch (Exception ex) { Log.Info("Clip-Sync: " + ex.Message); }
    }

    /// Bild-Stream → PNG.
    private static async Task<byte[]> ToPngAsync(IRandomAccessStream source)
    {
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(source);
        source.Seek(0);
        using var ms = new InMemoryRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, ms);
        encoder.SetSoftwareBitmap(await decoder.GetSoftwareBitmapAsync());
        await encoder.FlushAsync();
        // The encoder leaves the stream at its end, so it is rewound before the whole PNG is read
        // into an array of exactly ms.Size bytes.
        ms.Seek(0);
        byte[] png = new byte[ms.Size];
        await ms.ReadAsync(png.AsBuffer(), (uint)png.Length, InputStreamOptions.None);
        return png;
    }
    private UIElement[] ClipSyncCards()
    {
        var paired = _ls.Clip.Peers;
        // Mobile devices are left out, so only PCs get pair cards.
        var devices = _ls.Devices.Where(d => !d.IsMobile).ToList();   // ans Handy teilt es nicht
        var children = new List<UIElement>
        {
            SettingsWindow.Group("Gemeinsame Zwischenablage"),
            SettingsWindow.Card("\uE8C8", "Mit meinen PCs teilen",
                "Text und Bilder, die du auf einem gekoppelten PC kopierst, liegen sofort auch hier – kopierte Dateien kannst du holen. Nur im gleichen Netz, verschlüsselt; Passwort-Manager-Inhalte bleiben ausgenommen.",
                SettingsWindow.Toggle(_settings.ClipSync, on => SaveSetting(() => _settings.ClipSync = on))),
        };

        foreach (var d in devices)
        {
            // Fingerprints are compared without regard to case.
            bool isPaired = paired.Contains(d.Fingerprint, StringComparer.OrdinalIgnoreCase);
            var status = new TextBlock { Style = Res.Style("SettingsDescription"), MaxWidth = 220 };
            var action = isPaired
                ? SettingsWindow.Action("Entkoppeln", () => { _ls.Clip.Unpair(d.Fingerprint); _settingsWindow?.Refresh(); }, true)
                : SettingsWindow.Action("Koppeln", () => { }, true);
            if (!isPaired)
                action.Click += async (_, __) =>
                {
                    // A four-digit code from 1000 to 9999, since the upper bound is exclusive.
                    // Both sides show it for the user to compare.
                    string code = RandomNumberGenerator.GetInt32(1000, 10000).ToString();
                    // The button stays disabled until PairAsync finishes. A thrown exception
                    // counts as not paired.
                    action.IsEnabled = false;
                    status.Text = $"Bestätige auf {d.Alias}: Code {code}";
                    bool ok;
                    try { ok = await _ls.Clip.PairAsync(d, code); }
                    catch (Exception ex) { ok = false; Log.Info("Koppeln: " + ex.Message); }
                    status.Text = ok ? "Gekoppelt ✓" : "Nicht gekoppelt – läuft dort Notch, und wurde bestätigt?";
                    Sounds.Play(ok ? Sfx.Success : Sfx.Error);
                    action.IsEnabled = true;
                    // Only success refreshes the window, so a failure message stays readable.
                    if (ok) _settingsWindow?.Refresh();
                };
            var right = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
            right.Children.Add(action);
            right.Children.Add(status);
            children.Add(SettingsWindow.Card("\uE7F8", d.Alias, isPaired ? "Gekoppelt – Zwischenablage wird geteilt." : "Gefunden im Netz.", right));
        }
        if (devices.Count == 0)
            children.Add(SettingsWindow.Card("\uE7F8", "Noch kein anderer PC gefunden",
                "Starte Notch auf deinem anderen PC im selben WLAN oder LAN – er erscheint dann hier."));
        return children.ToArray();
    }


    /// Der gespeicherte Schlüssel eines Cloud-Dienstes, entschlüsselt – oder null.
    private string? CloudKey(string name)
    {
        // Reads under a lock on _settings. Keys are stored protected and unwrapped by Vault. An
        // unknown name gives null.
        lock (_settings) return _settings.AiKeys.TryGetValue(name, out string? k) ? Vault.Unprotect(k) : null;
    }

}
