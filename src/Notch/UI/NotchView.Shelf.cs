/*
 * Runs the notch's media, shelf and sending side: it names the media source, draws the track
 * position and a four-bar level meter from two timers, and forwards playback buttons to _media.
 * Drag events put the notch into the Drop state, and dropped files or folders land in _shelf,
 * which RenderShelf lists. Nearby devices from _ls become target buttons that start one send job
 * at a time through SendTo. The fields _np, _state, _page, _shelf and _job are shared across these
 * paths, and UpdateMeterTimer must be called after any of them changes so the timers match what is
 * visible.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Path = System.IO.Path;
using Notch.Core;
using Notch.Transfer;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;

namespace Notch.UI;

/// <summary>
/// Die Notch. Ein Oberflächenglied.
///
/// Skelett, Fenster, Animationen und Verdrahtung – der Transfer, die Vorschau,
/// die Worte und die Kreise sind in eigenen Dateien, damit jede Regel ihren Platz hat.
///
/// Zustände: Ruhe, Drop, Expanded, Preview. Eingehend nimmt nur aus Ruhe/Expanded
/// (sonst Toast) und fragt vor dem Annehmen – von beiden Seiten der Verbindung.
/// </summary>
public sealed partial class NotchView : UserControl
{
    /// <summary>Ein lesbarer Name für die Medienquelle aus ihrer App-Kennung.</summary>
    private static string AppName(string aumid)
    {
        // An id of at least 12 hex digits carries no readable name, so it gets the generic label.
        if (aumid.Length >= 12 && aumid.All(char.IsAsciiHexDigit)) return "Medienquelle";
        var a = aumid.ToLowerInvariant();
        if (a.Contains("spotify")) return "Spotify";
        if (a.Contains("chrome")) return "Chrome";
        if (a.Contains("msedge")) return "Edge";
        if (a.Contains("firefox")) return "Firefox";
        if (a.Contains("zunemusic") || a.Contains("media")) return "Medienwiedergabe";
        // For other ids the first piece longer than two characters is used, e.g. "Foo.Bar_x!App"
        // gives "Foo"; with no such piece the name is empty.
        return aumid.Split('!', '.', '_').FirstOrDefault(p => p.Length > 2) ?? "";
    }

    // ── Indikatoren ────────────────────────────────────────────────────────

    private void UpdateTrack()
    {
        var np = _np;
        // Without a track or with zero duration the texts and fill are cleared, which also keeps
        // the division below from dividing by zero.
        if (np == null || np.Duration <= TimeSpan.Zero) { TimeNow.Text = ""; TimeLeft.Text = ""; TrackFill.Width = 0; return; }
        var pos = np.LivePosition;
        // Example: 90 s of 180 s gives p = 0.5, so a 200-pixel track fills 100 pixels.
        var p = Math.Clamp(pos.TotalSeconds / np.Duration.TotalSeconds, 0, 1);
        TimeNow.Text = Fmt(pos);
        TimeLeft.Text = "-" + Fmt(np.Duration - pos);
        TrackFill.Width = Math.Max(0, Track.ActualWidth * p);
    }
    /// <summary>
    /// Under one hour this prints whole minutes and seconds, 95 s as "1:35"; from one hour on, 3725
    /// s becomes "1:02:05".
    /// </summary>
    private static string Fmt(TimeSpan t) => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : $"{(int)t.TotalMinutes}:{t.Seconds:00}";
    private void OnTrackPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // A zero track width would divide by zero, so the press is ignored then.
        if (_np == null || _np.Duration <= TimeSpan.Zero || Track.ActualWidth <= 0) return;
        // Example: a press at x = 50 on a 200-pixel track of a 180 s song seeks to 45 s; the fill
        // is set at once instead of waiting for the next tick.
        var p = Math.Clamp(e.GetCurrentPoint(Track).Position.X / Track.ActualWidth, 0, 1);
        _media.Seek(TimeSpan.FromSeconds(_np.Duration.TotalSeconds * p));
        TrackFill.Width = Track.ActualWidth * p;
        e.Handled = true;
    }
    private void OnPlayPause(object s, RoutedEventArgs e)
    {
        Sounds.Play(Sfx.Tap);
        _media.PlayPause();
        // The glyph is chosen from IsPlaying as read right after the PlayPause call.
        if (_np != null) PlayButton.Content = _np.IsPlaying ? "\uF5B0" : "\uF8AE";
    }
    private void OnNext(object s, RoutedEventArgs e) { Sounds.Play(Sfx.Tap); _media.Next(); }
    private void OnPrev(object s, RoutedEventArgs e) { Sounds.Play(Sfx.Tap); _media.Previous(); }

    private void Pop(UIElement e)                          // ein kleiner Druck, wie eine Taste
    {
        // Under reduced motion the press effect is skipped entirely.
        if (Motion.Reduced) return;
        // The center point at half the size makes the 0.92 scale shrink toward the middle before
        // it springs back to 1.
        e.CenterPoint = new System.Numerics.Vector3(e.ActualSize.X / 2, e.ActualSize.Y / 2, 0);
        e.Scale = new System.Numerics.Vector3(0.92f, 0.92f, 1);
        Motion.ElSpring(e, "Scale", System.Numerics.Vector3.One, Motion.Bouncy);
    }

    // ── Lebendigkeit ───────────────────────────────────────────────────────

    private void UpdateMeterTimer()
    {
        // The meter runs only while something plays, no fullscreen or hidden game blocks it,
        // metering is not disabled, and the meter is on screen: compact music at rest or the
        // expanded music page.
        bool meter = _np is { IsPlaying: true } && !_fullscreen && !(_gameFullscreen && _settings.HideInGames)
                     && !s_noMeter
                     && ((_state == NotchState.Ruhe && IsMusicCompact)
                         || (_state == NotchState.Expanded && _page == Page.Music));
        if (meter && !_meterTimer.IsRunning) _meterTimer.Start();
        else if (!meter && _meterTimer.IsRunning)
        {
            _meterTimer.Stop();
            // Stopping clears the smoothed bars and springs each level to 0.22, close to the 0.2
            // floor used while running.
            for (int i = 0; i < 4; i++) { _bars[i] = 0; Motion.SpringScalar(_levels, "b" + i, 0.22f, Motion.Soft); }   // sinkt glatt zurück
        }

        // The slower tick is needed for the track position on the music page and for progress
        // while an outgoing or incoming transfer exists.
        bool pos = (_state == NotchState.Expanded && _page == Page.Music && _np is { IsPlaying: true })
                   || _job != null || _incoming != null;
        if (pos && !_tickTimer.IsRunning) _tickTimer.Start();
        else if (!pos && _tickTimer.IsRunning) _tickTimer.Stop();
    }

    private void OnMeterTick()
    {
        // A failed read counts as silence.
        if (!_meter.Read(out float left, out float right)) left = right = 0;
        _meterFrame++;
        float v = MathF.Max(left, right);

        OnBeat(v);

        // The peak decays by 1.5 % per frame, never below 0.04, and jumps to any louder value; the
        // exponent 2.2 pushes quiet parts down, e.g. v = 0.25 against a peak of 0.5 gives 0.5^2.2
        // ≈ 0.22.
        _peak = MathF.Max(v, MathF.Max(0.04f, _peak * 0.985f));
        float norm = MathF.Pow(MathF.Min(1f, v / _peak), 2.2f);

        // ein Verlauf aus vier Stufen – schnell und frisch vorn, langsam und eckig hinten
        for (int i = 3; i > 0; i--) _hist[i] = _hist[i - 1];
        // The history is shifted one step before the new value goes in front, so index 3 is the
        // oldest of four frames.
        _hist[0] = norm;
        // Bar i reads the history index w[i]: bar 0 the previous frame, bar 1 the current one,
        // bars 2 and 3 older ones; the outer bars are scaled to 0.82.
        ReadOnlySpan<float> w = [1.0f, 0f, 2f, 3f];
        for (int i = 0; i < 4; i++)
        {
            float h = _hist[(int)w[i]] * (i is 1 or 2 ? 1f : 0.82f);
            // Bars rise by 80 % of the gap and fall by 35 %, e.g. from 0.2 toward 0.7 a bar
            // reaches 0.6 in one tick.
            _bars[i] += (h - _bars[i]) * (h > _bars[i] ? 0.8f : 0.35f);
        }
        for (int i = 0; i < 4; i++)
        {
            // Bars map to 0.2–1 and snap to sixteenths, e.g. 0.5 gives 9.6/16, rounded to 0.625;
            // unchanged values skip the property write.
            float want = MathF.Round((0.2f + 0.8f * _bars[i]) * 16) / 16f;  // Raster: kein Gleiten nötig
            if (want == _shown[i]) continue;
            _shown[i] = want;
            _levels.InsertScalar("b" + i, want);
        }
    }

    private void OnTick()                                   // langsam, nur bei sichtbarem Fortschritt
    {
        // The track is refreshed only when its page is visible; transfer progress is drawn on
        // every tick.
        if (_state == NotchState.Expanded && _page == Page.Music) UpdateTrack();
        RenderTransferProgress();
    }

    // ── Drag & Drop ────────────────────────────────────────────────────────

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        if (_stashDraggingOut || (!e.DataView.Contains(StandardDataFormats.StorageItems) && !HasLink(e.DataView))) return;
        // The direct target is set only on first entry into Drop, so repeated enter events during
        // one drag keep it.
        if (_state != NotchState.Drop)
        {
            // Von einer Seite aus direkt dorthin, wohin der Cursor zeigt – also in den
            // gerade offenen Reiter. Aus der geschlossenen Notch heraus ist der Cursor
            // dagegen in Sendenähe, ohne eine Seite zu meinen: dann fragt die Notch.
            _dropDirect = _state == NotchState.Expanded && (_page == Page.Files || _page == Page.Stash) ? _page : null;
        }
        // Copy is accepted and the caption and glyph hidden, and the leave timer is stopped so a
        // pending leave does not fire while the cursor is back.
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.IsCaptionVisible = false; e.DragUIOverride.IsGlyphVisible = false;
        _dragLeaveTimer.Stop();
        if (_state != NotchState.Drop && _askTcs == null)   // beim Annehmen muss die Breite stehen bleiben
        {
            Go(NotchState.Drop);
            _blob.SetMood(Mood.Hungry);
            Sounds.Play(Sfx.Tick);
            PrepareConvertRing(e);
        }
    }
    /// <summary>
    /// Each drag-over must set the accepted operation again, or the platform treats the drop as
    /// refused.
    /// </summary>
    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (_stashDraggingOut || (!e.DataView.Contains(StandardDataFormats.StorageItems) && !HasLink(e.DataView))) return;
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.IsCaptionVisible = false; e.DragUIOverride.IsGlyphVisible = false;
        _dragLeaveTimer.Stop();
    }
    private void OnDragLeave(object sender, DragEventArgs e)
    {
        // Stop then Start restarts the countdown, so a leave takes effect only if no enter or over
        // event follows before the timer ends.
        _dragLeaveTimer.Stop(); _dragLeaveTimer.Start();
        if (_blob.Mood == Mood.Hungry) _blob.SetMood(Mood.Idle);
    }

    private int AddToShelf(string path, string name)
    {
        // Returns 1 for a newly added file and 0 for a path already on the shelf (compared
        // case-insensitively) or one whose size cannot be read; AddFolder sums these.
        if (_shelf.Any(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase))) return 0;
        try { _shelf.Add(new ShelfFile(path, name, new FileInfo(path).Length)); return 1; }
        catch { return 0; }
    }

    /// <summary>Einen Ordner mit allen Dateien darunter aufnehmen, höchstens 2000, benannt relativ zum Elternordner.
    /// Rückgabe: Anzahl der neu aufgenommenen Dateien.</summary>
    private int AddFolder(string root)
    {
        int took = 0;
        // Names are made relative to the parent, so they keep the folder's own name: root
        // "C:\Docs\" with file "C:\Docs\a\b.txt" gives "Docs/a/b.txt"; without a parent the root
        // itself is used.
        string parent = Path.GetDirectoryName(root.TrimEnd('\\')) ?? root;
        try
        {
            var opt = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            foreach (var file in Directory.EnumerateFiles(root, "*", opt))
            {
                took += AddToShelf(file, Path.GetRelativePath(parent, file).Replace('\\', '/'));
                // The cap counts only newly added files, so duplicates do not use it up.
                if (took >= 2000) break;
            }
        }
        catch (Exception ex) { Log.Warn($"Ordner {root}: {ex.Message}"); }
        // After an enumeration error the files added before it stay on the shelf.
        return took;
    }

    private void OnClearShelf(object s, RoutedEventArgs e)
    {
        // While a job runs, the clear button cancels that job and leaves the shelf as it is.
        if (_job != null) { _job.Cts.Cancel(); return; }
        _shelf.Clear();
        RenderShelf(); PlaceBlobForState();
        Sounds.Play(Sfx.Close);
    }

    // ── Ziele ──────────────────────────────────────────────────────────────

    private void RenderShelf()
    {
        // An empty shelf shows the drop zone instead of the list.
        bool has = _shelf.Count > 0;
        DropZone.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        ShelfView.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        if (!has) return;
        long total = _shelf.Sum(f => f.Size);
        ShelfTitle.Text = _shelf.Count == 1 ? "1 Datei" : $"{_shelf.Count} Dateien";
        ShelfSub.Text = ShelfFile.Format(total);
        ShelfList.Children.Clear();
        // The list is rebuilt each time with at most two rows, and the rest counted, e.g. five
        // files give two rows and "+ 3 weitere".
        foreach (var f in _shelf.Take(2)) ShelfList.Children.Add(FileRow(f));
        if (_shelf.Count > 2) ShelfList.Children.Add(new TextBlock
        {
            Text = $"+ {_shelf.Count - 2} weitere",
            Style = TargetsTitle.Style, Margin = new Thickness(30, 2, 0, 0),
        });
    }

    /// <summary>Eine Zeile mit dem dateitypabhängigen Symbol, dem Namen und der Größe.</summary>
    private UIElement FileRow(ShelfFile f)
    {
        string ext = Path.GetExtension(f.Name).ToLowerInvariant();
        // Directories get their own glyph; files are picked by the lowercased extension of the
        // shown name.
        string glyph = Directory.Exists(f.Path) ? "\uE8B7" : ext switch
        {
            ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".heic" or ".webp" => "\uEB9F",
            ".mp4" or ".mov" or ".mkv" or ".webm" => "\uE714",
            ".mp3" or ".wav" or ".m4a" or ".flac" => "\uE8D6",
            ".zip" or ".rar" or ".7z" => "\uF012",
            ".pdf" => "\uEA90",
            _ => "\uE8A5",
        };
        // Three columns: a fixed 22-pixel icon, the name taking the remaining width, and the size
        // at its natural width.
        var box = new Grid { ColumnSpacing = 8, Height = 22 };
        box.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        box.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        box.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        box.Children.Add(new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
            Background = Res.FillSubtle,
            Child = new TextBlock { Text = glyph, FontFamily = Res.IconFont, FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Foreground = Res.InkPrimary },
        });

        var name = new TextBlock { Text = Path.GetFileName(f.Name), Style = ShelfSub.Style,
            FontSize = 12, Foreground = Res.InkPrimary, VerticalAlignment = VerticalAlignment.Center };
        ToolTipService.SetToolTip(name, name.Text);
        Grid.SetColumn(name, 1);
        box.Children.Add(name);

        var size = new TextBlock { Text = f.SizeText, Style = TargetsTitle.Style, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(size, 2);
        box.Children.Add(size);

        return box;
    }

    private void DiscoverDevices()
    {
        // Announce and refresh run without waiting; the previous scan is cancelled so only the
        // latest one waits 2.2 s and then scans subnets if no device has answered.
        _ls.Discovery.AnnounceBurstAsync();
        _ls.RefreshKnownAsync();
        _scanCts?.Cancel(); _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;
        _ = Task.Run(async () =>
        {
            await Task.Delay(2200, ct);                        // ein Lauschvorgang zuerst, dann das dickere Mittel
            if (_ls.Devices.Count == 0) await _ls.ScanSubnetsAsync(ct);
        }, ct);
    }

    private void RenderTargets()
    {
        // At most three devices are shown, and the hint names up to the first two, e.g. "Dann an
        // A, B senden".
        var show = _ls.Devices.Take(3).ToList();
        Searching.Visibility = show.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TargetsTitle.Visibility = show.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        DropHint.Text = show.Count == 0 ? "Dann direkt an Handy oder Laptop senden"
                                        : "Dann an " + string.Join(", ", show.Select(d => d.Alias).Take(2)) + " senden";

        var keep = show.Select(d => d.Fingerprint).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keys are copied to a list first so entries can be removed from the dictionary while
        // looping.
        foreach (var key in _targetViews.Keys.Where(k => !keep.Contains(k)).ToList())
        { Targets.Children.Remove(_targetViews[key].root); _targetViews.Remove(key); }

        // New views are inserted at their position, clamped to the panel size, and appear
        // staggered by 40 ms (30, 70, 110); existing views only get their alias text refreshed.
        for (int i = 0; i < show.Count; i++)
        {
            var d = show[i];
            if (!_targetViews.TryGetValue(d.Fingerprint, out var v))
            {
                v = TargetButton(d);
                _targetViews[d.Fingerprint] = v;
                Targets.Children.Insert(Math.Min(i, Targets.Children.Count), v.root);
                Motion.Appear(v.root, 30 + i * 40, 0.96f);
            }
            ((TextBlock)((Panel)((Panel)v.root.Content).Children[1]).Children[1]).Text = d.Alias;
        }
        RenderTransferProgress();
    }

    /// <summary>
    /// The fill rectangle and percent text are returned along with the button so progress drawing
    /// can change them later.
    /// </summary>
    private (Button, Rectangle, TextBlock) TargetButton(Device d)
    {
        // Fülle hinter dem Namen
        var fill = new Rectangle { Fill = new SolidColorBrush(Color.FromArgb(58, 48, 209, 88)),
            HorizontalAlignment = HorizontalAlignment.Left, Width = 0, RadiusX = 8, RadiusY = 8 };
        var pct = new TextBlock { Style = TargetsTitle.Style, VerticalAlignment = VerticalAlignment.Center };

        var caption = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
        caption.Children.Add(new TextBlock { Text = d.Glyph, FontFamily = Res.IconFont, FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center });
        caption.Children.Add(new TextBlock { Text = d.Alias, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis });

        // The child order matters: the alias refresh in RenderTargets reaches the name as child 1
        // of the caption, which is child 1 of this grid.
        var stack = new Grid { Height = 32, HorizontalAlignment = HorizontalAlignment.Stretch };
        stack.Children.Add(fill);
        stack.Children.Add(caption);
        pct.HorizontalAlignment = HorizontalAlignment.Right;
        pct.Margin = new Thickness(0, 0, 12, 0);
        stack.Children.Add(pct);

        var disc = new Button { Style = ActionSecondary.Style, Content = stack,
            Padding = new Thickness(0), Height = 32, CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        SetAutomationName(disc, "An " + d.Alias + " senden");
        ToolTipService.SetToolTip(disc, d.Alias);    // gekürzte Namen sagt der Zeiger, was sie verschweigen
        disc.Click += (_, _) =>
        {
            // A filled shelf is sent as a whole; otherwise other held files are used, and with
            // none the user gets an error sound and a 2.4 s notice.
            if (_shelf.Count > 0) { SendTo(d.Fingerprint); return; }

            // Die Ablage ist leer: statt still nichts zu senden, sagt die Notch, was fehlt.
            var held = AblageFiles();
            if (held.Count == 0)
            {
                Sounds.Play(Sfx.Error);
                Toast("Nichts zu senden",
                    "Zieh zuerst Dateien in die Ablage oder wähle welche aus.", Mood.Idle, 2400);
                return;
            }
            SendTo(d.Fingerprint, held);
        };
        return (disc, fill, pct);
    }

    private static void SetAutomationName(UIElement e, string name)
        => Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(e, name);

    private void SendTo(string fingerprint, IReadOnlyList<ShelfFile>? files = null)
    {
        // Without a list the shelf is copied, so a later change to the shelf does not change the
        // running job.
        files ??= _shelf.ToArray();
        // Only one job runs at a time; an empty list or an unknown fingerprint starts nothing.
        if (_job != null || files.Count == 0) return;
        var d = _ls.Find(fingerprint);
        if (d == null) return;
        // Ablage-Gegenstände gehören der Notch — da wird gemeldet, wenn sie verrutschen.
        // Rohe Pfade oder Duplikat-Belege gehören nicht dazu.
        _jobFromShelf = ReferenceEquals(files, _shelf) || files.All(_shelf.Contains);
        _job = _ls.Sender.Start(d, files);
        Sounds.Play(Sfx.Send);
        _blob.SendLetter(); _blob.SetMood(Mood.Busy);
        GlowTo(0.8f, Color.FromArgb(255, 48, 209, 88));
        _pinned = false;
        // Now that _job is set, this starts the tick timer that keeps the progress drawn.
        UpdateMeterTimer();
        RenderTransferProgress();
    }
}
