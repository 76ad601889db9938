/*
 * Runs several interactive features of the notch view on the UI dispatcher. A timed demo walks
 * through pages, toasts and activities and logs each step. A colour picker polls the pixel under
 * the cursor every 50 ms, copies clicked colours as hex and reports the contrast after a second
 * click. Pointer handlers on the blob drive cheek pulling, shyness and tickling. Media checks
 * decide when the blob listens to music or eats popcorn, and the quick-notes panel lists, selects
 * and edits notes. State is shared through fields: _mouse.Picking gates both the picker timer and
 * the click handler, _pickFirst holds the first colour, and _quick with _quickEditing tracks the
 * note being edited.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Microsoft.UI.Input;
using Microsoft.Graphics.Canvas;
using Windows.Storage.Streams;
using Windows.UI.Input.Preview.Injection;
using Notch.Core;
using Notch.Native;

namespace Notch.UI;

public sealed partial class NotchView : UserControl
{
    /// <summary>Test druck zeigt jede Ansicht kurz nacheinander.</summary>
    private async void RunPageDiagnostics()
    {
        // The method is async void, so the catch below is the only place a failure anywhere in the
        // sequence is handled; it is logged instead of escaping.
        try
        {
            await Task.Delay(2500);
            _pinned = true; // Blick bleibt nach der Fahrt offen
            // Six pages at 2.5 s each, so this loop alone takes about 15 s.
            foreach (Page p in new[] { Page.Start, Page.Stash, Page.Chat, Page.Notes, Page.Dashboard, Page.Music })
            {
                _page = p;
                // Only the first pass has to expand the notch; once it is Expanded, later pages
                // switch in place without animation.
                if (_state != NotchState.Expanded) Go(NotchState.Expanded, immediate: true);
                else ShowPage(p, animate: false);
                PlaceBlobForState(immediate: true);
                Log.Info($"Ansicht: Seite {p}");
                await Task.Delay(2500);
            }
            // The pin is cleared before the toast so the remaining states can close the notch
            // again.
            _pinned = false;
            Toast("Kurze Meldung", "Untertitel mit etwas Text", Mood.Happy, 2400);
            Log.Info("Ansicht: Meldung");
            await Task.Delay(2500);
            // Both buttons only end the activity.
            ShowActivity("Screenshot", "An Testhandy senden?", 72, Mood.Ask,
                ("Senden", () => EndActivity()), ("Ablage", () => EndActivity()));
            Log.Info("Ansicht: Frage");
            await Task.Delay(2500);
            ShowActivity("Eine sehr lange Überschrift, die garantiert nicht in eine Zeile passt und umbrechen muss, damit nichts abgeschnitten wird",
                "Und ein ebenso langer Untertitel mit Details, damit man sieht, ob alles lesbar bleibt und nichts überläuft.",
                72, Mood.Idle, ("Okay", () => EndActivity()));
            Log.Info("Ansicht: Lange Meldung");
            await Task.Delay(2500);
            Answer("Das ist eine längere Antwort von Mochi in der Sprechblase. Sie soll zeigen, ob der Text sauber umbricht, gut lesbar ist und ob man scrollen kann, wenn er länger wird als der Platz in der Notch.", "„Wie geht es dir?“");
            Log.Info("Ansicht: Sprechblase");
            await Task.Delay(2500);
            // Ends the speech bubble and waits 600 ms before switching to the Drop state, so the
            // two transitions don't overlap.
            EndActivity();
            await Task.Delay(600);
            Go(NotchState.Drop);
            ShowConvertRing(Core.ConvertKind.Video);
            Log.Info("Ansicht: Konvertier-Ring");
            await Task.Delay(2500);
            Go(NotchState.Compact);
            await Task.Delay(600);
            Log.Info("Ansicht: Klein");
            await Task.Delay(2000);
            // Nothing changes between the compact step and this log line; it only marks the time
            // before the side panel is opened.
            Log.Info("Ansicht: Leiste zu");
            await Task.Delay(1500);
            _side?.Open();
            // Precedence is (IsOpen ?? false) ? "offen" : "zu". A null _side therefore logs "zu"
            // and also skips Open and Collapse.
            Log.Info("Ansicht: Leiste offen (" + (_side?.IsOpen ?? false ? "offen" : "zu") + ")");
            await Task.Delay(3500);
            // Reads the panel state again after 3.5 s to show whether it stayed open on its own.
            Log.Info("Leiste nach 3,5 s: " + (_side?.IsOpen ?? false ? "offen" : "zu"));
            _side?.Collapse();
            await Task.Delay(400);
            Log.Info("Ansichten fertig");
        }
        catch (Exception e) { Log.Error("Ansichten-Test", e); }
    }

    #region Farbpipette

    /// <summary>Pipette: die nächsten Klicks kleben die angeklickte Farbe in die Zwischenablage. Nach zwei Klicks steht der Kontrast in einer Meldung.</summary>
    private void StartColorPicker()
    {
        // Does not start while a pick is already running, during enrolment, or while a question is
        // waiting for an answer.
        if (_mouse.Picking || _enrolling || _askTcs is not null) return;
        if (_sleeping) Wake();
        // The start time feeds the 90 s give-up check in PickTick.
        _pickFirst = null; _pickSince = Environment.TickCount64;
        // The Picked handler is attached only once, however often the picker starts. It queues
        // OnPick on the UI dispatcher, so the UI is touched from that queue whatever thread raises
        // Picked.
        if (!_pickHooked)
        {
            _pickHooked = true;
            _mouse.Picked += (x, y, right) => _ui.TryEnqueue(() => Safe(() => OnPick(x, y, right)));
        }
        ShowActivity("Farbpipette", "Klick übernimmt die Farbe · Rechtsklick oder Esc beendet", 72, Mood.Curious, null, null, false, false, false, 30);
        // The dismiss timer is stopped so the activity stays open. PickTick quits as soon as the
        // state leaves Activity.
        _dismissTimer.Stop(); _mouse.Picking = true;
        if (_pickTimer is null)
        {
            // 50 ms means about 20 pixel reads per second. The timer is created once and reused on
            // later starts.
            _pickTimer = _ui.CreateTimer(); _pickTimer.Interval = TimeSpan.FromMilliseconds(50);
            _pickTimer.Tick += (_, _) => Safe(PickTick);
        }
        // The direct call shows the first swatch without waiting for the first tick.
        _pickTimer.Start(); PickTick();
    }

    private void PickTick()
    {
        // Once Picking is cleared elsewhere, the timer stops itself on its next tick.
        if (!_mouse.Picking) { _pickTimer?.Stop(); return; }
        // The high bit 0x8000 of GetAsyncKeyState is set while the key is down, so holding Esc
        // ends the picker and shows the result.
        if ((Win32.GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0) { StopColorPicker(showResult: true); return; }
        // Aufgeben wenn die Notch zugeklappt wurde oder niemand eine Farbe gebraucht hat
        if (_state != NotchState.Activity || Environment.TickCount64 - _pickSince > 90_000) { StopColorPicker(showResult: false); return; }
        // If the cursor can't be read, or the pixel is off screen, the tick is skipped and the
        // last swatch stays.
        if (!Win32.GetCursorPos(out var p) || ReadPixel(p.X, p.Y) is not { } c) return;
        // An unchanged colour is not redrawn. StopColorPicker clears _blobHoldsSwatch, so a
        // restart redraws even the same colour.
        if (c == _pickCurrent && _blobHoldsSwatch) return;
        _pickCurrent = c;
        _blobHoldsSwatch = true;
        _blob.HoldSwatch(Windows.UI.Color.FromArgb(255, c.R, c.G, c.B)); // in der Notch spiegelt sich, was gerade geschluckt wird
        string hex = ColorContrast.Hex(c.R, c.G, c.B);
        // Before the first click the title shows only the hex. After it, the title shows the hex
        // and the contrast to the first colour with one decimal, e.g. "<hex>  ·  4.5 : 1".
        ActivityTitle.Text = _pickFirst is { } first ? $"{hex}  ·  {ColorContrast.Ratio(first, c):0.0} : 1" : hex;
    }

    private void OnPick(int x, int y, bool right)
    {
        // Clicks still queued after the picker stopped are dropped here.
        if (!_mouse.Picking) return;
        if (right) { StopColorPicker(showResult: true); return; }
        // If the pixel can't be read at the click point, the colour from the last poll is copied
        // instead.
        var c = ReadPixel(x, y) ?? _pickCurrent;
        string hex = ColorContrast.Hex(c.R, c.G, c.B);
        ClipboardWatcher.IgnoreNext(1500);
        ClipboardWatcher.SetText(hex);
        Sounds.Play(Sfx.Tick);
        _blob.SwatchTaken(); // einmal schlucken, dann kann weiter gepipettet werden
        // Zweiter Klick: Kontrast der beiden Farben melden
        if (_pickFirst is not { } first) { _pickFirst = c; ActivitySub.Text = hex + " kopiert · zweite Farbe klicken für den Kontrast"; return; }
        double ratio = ColorContrast.Ratio(first, c);
        // The result goes into the toast below, so the stop itself shows nothing.
        StopColorPicker(showResult: false);
        Toast($"Kontrast {ratio:0.0} : 1 – {ColorContrast.Verdict(ratio)}",
              $"{ColorContrast.Hex(first.R, first.G, first.B)} und {hex} · {hex} ist kopiert",
              ratio >= 4.5 ? Mood.Happy : Mood.Idle, 6000);
    }

    private void StopColorPicker(bool showResult)
    {
        // With Picking false, both PickTick and OnPick return at once.
        _mouse.Picking = false;
        _pickTimer?.Stop();
        _blobHoldsSwatch = false;
        _blob.HoldSwatch(null);
        // A stop by Esc or right-click after one taken colour shows a short toast with that
        // colour. With no colour taken, it just closes the activity.
        if (!showResult) return;
        if (_pickFirst is { } first) Toast("Farbe kopiert", ColorContrast.Hex(first.R, first.G, first.B), Mood.Happy, 2200);
        else EndActivity();
    }

    /// <summary>Farbe unter dem Punkt vom Bildschirm lesen.</summary>
    private static (byte R, byte G, byte B)? ReadPixel(int x, int y)
    {
        // GetDC(0) returns the screen's device context; the finally block releases it on every
        // path after a successful get.
        var dc = GetDC(0); if (dc == 0) return null;
        try
        {
            uint px = GetPixel(dc, x, y);
            // GetPixel returns CLR_INVALID (all bits set) for points outside the screen area.
            if (px == 0xFFFFFFFFu) return null; // außerhalb des Bildschirms
            // A COLORREF is laid out as 0x00BBGGRR, so red is the low byte. For example,
            // 0x00336699 gives R=0x99, G=0x66, B=0x33.
            return ((byte)px, (byte)(px >> 8), (byte)(px >> 16));
        }
        finally { _ = ReleaseDC(0, dc); }
    }
    #endregion

    /// <summary>Kommt die Maus der Notch nahe, spielt Mochi einen warmen Ton.</summary>
    private void MochiNoticesMouse(double x, double y)
    {
        // Triggers within 60 units below the shape's bottom edge and within half its width plus 60
        // of the centre Cx. For a 200-wide shape, that is x within 160 of Cx.
        if (y < _shapeSize.Y + 60 && Math.Abs(x - Cx) < _shapeSize.X / 2 + 60) Sounds.Warm();
    }

    /// <summary>Drückt jemand seitlich auf den Blob, wird die Wange gepackt; gezogen wird erst beim Bewegen.</summary>
    private void MaybeStartCheek(Windows.Foundation.Point p)
    {
        // Reset on every press, so later moves ignore the cheek unless this press armed it.
        _cheekSide = 0; _cheekActive = false;
        // half is 32 × _blobScale. At scale 1 the press must be at least 14.4 from the centre, and
        // below scale 0.15 no cheek is grabbed.
        float half = 64f * _blobScale / 2f;
        float dx = (float)p.X - _blobCenter.X;
        if (_blobScale < 0.15f || Math.Abs(dx) < half * 0.45f)
            return;
        _cheekSide = Math.Sign(dx);
        // Screen coordinates are refreshed so _cheekStart matches the sx, sy that MoveCheek
        // receives.
        _mouse.RefreshPosition();
        _cheekStart = new Vector2(_mouse.Position.Item1, _mouse.Position.Item2);
    }

    /// <summary>Zerrt an der Kante. Schwelle: unter 6 Punkten zählt der Klick noch als Tippen.</summary>
    private bool MoveCheek(int sx, int sy, bool left)
    {
        if (_cheekSide == 0) return false;
        // A move without the left button counts as a release and ends the grab.
        if (!left) { EndCheek(); return false; }
        var raw = new Vector2(sx, sy) - _cheekStart;
        // The screen delta is divided by the window scale and projected onto the grabbed side, so
        // pulling outward is positive. Example: left side (−1), 10 px left at scale 1 gives a pull
        // of 10.
        float pull = (raw / (float)_win.Scale).X * _cheekSide;
        if (!_cheekActive)
        {
            if (pull < 6) return false;
            // Past the threshold, the press stops counting as a press on the blob, and the hold
            // timer and hugging end.
            _cheekActive = true; _pressOnBlob = false; _holdTimer.Stop(); _hugging = false;
        }
        // Inward pulls clamp to 0. Dividing by _blobScale makes the same screen pull stronger on a
        // smaller blob.
        _blob.CheekPull(_cheekSide, Math.Max(0, pull) / _blobScale);
        return true;
    }

    private void EndCheek()
    {
        // CheekRelease is sent only if a drag actually started, not for a grab that stayed under
        // the threshold.
        if (_cheekActive) _blob.CheekRelease();
        _cheekActive = false; _cheekSide = 0;
    }

    /// <summary>Bleibt die Maus lange auf Mochi, wird er schüchtern; schnelles Hin und Her kitzelt ihn.</summary>
    private void MochiFeelsPointer(double x, bool over)
    {
        // The one-shot 4 s timer is created lazily. It acts only if the mouse hasn't moved since
        // the timer started and is still over the blob, the state is Compact or Expanded, 60 s
        // have passed since the last shy reaction, and the mood is Idle or Listen.
        _stareTimer ??= CreateOneShot(4000, () =>
        {
            var (sx, sy) = _mouse.Position;
            var (lx, ly)  = _win.ScreenToLocal(sx, sy);
            // standing still
            if (_mouse.Position != _stareAt || !IsOverBlob(new(lx, ly))) return;
            if (_state is not (NotchState.Compact or NotchState.Expanded)) return;
            if (Environment.TickCount64 - _lastShy < 60000 || _blob.Mood is not (Mood.Idle or Mood.Listen)) return;
            _lastShy = Environment.TickCount64; _blob.Pet(false); _blob.Shy();
        });
        // Each pointer event restarts the timer, so it needs 4 s of stillness after the last one.
        _stareTimer.Stop();
        if (!over) { _tickleFlips.Clear(); return; }
        _stareAt = _mouse.Position; _stareTimer.Start();
        double dx = x - _tickleX; _tickleX = x;
        // Moves under 2 units don't count as a direction, but _tickleX is still updated above.
        if (Math.Abs(dx) < 2) return;
        int dir = Math.Sign(dx);
        // Only changes of direction are recorded.
        if (dir == _tickleDir) return;
        _tickleDir = dir;
        long now = Environment.TickCount64;
        _tickleFlips.Enqueue(now);
        while (_tickleFlips.Count > 0 && now - _tickleFlips.Peek() > 600) _tickleFlips.Dequeue();
        // Vier Richtungswechsel binnen 600 ms kitzeln, höchstens alle 4 s.
        if (_tickleFlips.Count < 4 || now - _lastTickle < 4000) return;
        // Clearing the queue means the next tickle needs four fresh flips.
        _lastTickle = now; _tickleFlips.Clear();
        _blob.Pet(false); _blob.Tickle();
    }

    private Microsoft.UI.Dispatching.DispatcherQueueTimer CreateOneShot(int ms, Action tick)
    {
        // Non-repeating, so each Start fires the action at most once; Safe wraps the action.
        var t = _ui.CreateTimer(); t.IsRepeating = false;
        t.Interval = TimeSpan.FromMilliseconds(ms);
        t.Tick += (_, _) => Safe(tick);
        return t;
    }

    /// <summary>
    /// 600_000 ms means at most one bonk every ten minutes.
    /// </summary>
    internal void OnWindowMoved(nint hwnd) { if (Environment.TickCount64 - _lastBonk >= 600_000) BonkWindow(hwnd); }

    #region Mediathek

    /// <summary>Art der Wiedergabe bestimmen; einmal erkannte Arten bleiben je App und Titel gemerkt.</summary>
    private Notch.Media.MediaKind KindOf(Notch.Media.NowPlaying np)
    {
        // Missing foreground process or title values are passed as empty strings.
        var kind = Notch.Media.MediaPolicy.Classify(np.IsVideo, np.AppId, np.Title, _foregroundMedia.Process ?? "", _foregroundMedia.Title ?? "");
        string key = np.AppId + "|" + np.Title;
        if (kind != Notch.Media.MediaKind.Other)
        {
            // Past 64 entries the whole cache is dropped instead of trimmed.
            if (_mediaKinds.Count > 64) _mediaKinds.Clear();
            _mediaKinds[key] = kind;
        }
        // When the current guess is Other, a remembered kind for the same app and title wins. An
        // unknown key yields MediaKind's default value.
        return kind == Notch.Media.MediaKind.Other ? _mediaKinds.GetValueOrDefault(key) : kind;
    }

    /// <summary>Läuft im Vordergrundfenster gerade ein Video?</summary>
    private bool IsForegroundVideo()
    {
        (string? proc, string? title) = _foregroundMedia;
        if (string.IsNullOrEmpty(proc)) return false;
        // True only if a playing source is classed as video and matches the foreground process and
        // title.
        return _media.Sources.Any(np => np.IsPlaying && KindOf(np) == Notch.Media.MediaKind.Video &&
                                       Notch.Media.MediaPolicy.MatchesForeground(np.AppId, np.Title, proc, title));
    }

    private bool CanEatPopcorn() =>
        _settings.Popcorn && !_fullscreen && !_gameFullscreen && !_enrolling && !_listening &&
        _state <= NotchState.Compact &&
        _blobScale >= 0.05f && _blob.Mood == Mood.Idle && IsForegroundVideo();

    /// <summary>Film übernehmen wo die Spur läuft; alles andere neu prüfen.</summary>
    internal void UpdatePopcorn()
    {
        nint hwnd = Win32.GetForegroundWindow();
        // The foreground process name without extension and the window title are cached here.
        // KindOf and IsForegroundVideo read them from this cache.
        string? proc = Notch.Shell.GameDetector.ProcessPath(hwnd, out uint pid);
        _foregroundMedia = (proc is null ? "" : System.IO.Path.GetFileNameWithoutExtension(proc),
                            Notch.Shell.GameDetector.WindowTitle(hwnd));
        // _np is read once into a local so all checks below see the same snapshot.
        var np = _np;
        bool music =
            np is { IsPlaying: true } && KindOf(np) == Notch.Media.MediaKind.Music &&
            !IsForegroundVideo() && !_fullscreen && !_gameFullscreen && !_enrolling && !_listening && _blobScale > 0.05f &&
            _blob.Mood == Mood.Idle && _state <= NotchState.Compact;
        // The second flag is true when a known source exists but is paused.
        _blob.SetMusicListening(music, np is not null && !np.IsPlaying && !_enrolling && !_gameFullscreen && !_fullscreen);
        // When popcorn isn't allowed, the timer and the animation stop together.
        if (!CanEatPopcorn()) { _popcornTimer?.Stop(); _blob.StopPopcorn(); return; }
        if (_popcornTimer is null)
        {
            _popcornTimer = _ui.CreateTimer();
            _popcornTimer.Tick += (_, _) => Safe(() =>
            {
                // Each later bite is scheduled 6000 to 9999 ms apart. When popcorn is no longer
                // allowed, the full re-check runs and stops the timer.
                if (CanEatPopcorn()) { _blob.EatPopcorn(); _popcornTimer.Interval = TimeSpan.FromMilliseconds(6000 + Random.Shared.Next(4000)); }
                else UpdatePopcorn();
            });
        }
        // The first bite happens at once and the next follows after 5 s. A call while the timer is
        // running keeps the current rhythm.
        if (!_popcornTimer.IsRunning)
        {
            _blob.EatPopcorn();
            _popcornTimer.Interval = TimeSpan.FromMilliseconds(5000);
            _popcornTimer.Start();
        }
    }
    #endregion
    #region Quick notes

    private void InitQuickNotes()
    {
        // One-shot 500 ms timer that calls SaveQuickNote.
        _quickSave = _ui.CreateTimer(); _quickSave.Interval = TimeSpan.FromMilliseconds(500); _quickSave.IsRepeating = false;
        _quickSave.Tick += (_, _) => Safe(SaveQuickNote);

        // handledEventsToo is true, so the press still arrives even though the TextBox marks
        // pointer presses as handled.
        QuickNoteBox.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => Safe(BeginQuickEdit)), true);
        QuickNoteBox.GotFocus += (_, _) => Safe(BeginQuickEdit); // Tab ist Eingabe wie der Klick
        QuickNoteBox.TextChanged += (_, _) => Safe(OnQuickChanged);
        QuickNoteBox.KeyDown += (_, e) => Safe(() =>
        {
            if (e.Key != VirtualKey.Escape) return;
            e.Handled = true; EndQuickEdit(collapse: true);
        });
        // Deactivating the window ends editing but leaves the notch as it is.
        _win.Activated += (_, e) => Safe(() => { if (e.WindowActivationState == WindowActivationState.Deactivated) EndQuickEdit(collapse: false); });

        // The delete button's original font and glyph are stored before anything changes them.
        _deleteFont = QuickNoteDelete.FontFamily; _deleteGlyph = QuickNoteDelete.Content;
        QuickNoteDelete.Click += (_, _) => Safe(OnQuickDelete);
        // A one-shot 3 s timer that disarms the delete button.
        _deleteDisarm = _ui.CreateTimer(); _deleteDisarm.Interval = TimeSpan.FromSeconds(3); _deleteDisarm.IsRepeating = false;
        _deleteDisarm.Tick += (_, _) => Safe(() => ArmQuickDelete(false));
    }

    private void OnTabNotes(object s, RoutedEventArgs e) => SwitchPage(Page.Notes);
    private void OnQuickNoteOpen(object s, RoutedEventArgs e)
    {
        Sounds.Play(Sfx.Tap);
        // _quick is captured before EndQuickEdit, and it is opened only if it is still among the
        // stored items.
        MemoryItem? open = _quick; EndQuickEdit(collapse: false);
        OpenNotesWindow(open is not null && _mem.Items.Contains(open) ? open : null);
    }

    /// <summary>Klappe auf Schnellnotiz aus dem Stand, der Cursor ist schon drin.</summary>
    internal void OpenQuickNote()
    {
        // Blocked while a question waits for an answer or during enrolment.
        if (_askTcs is not null || _enrolling) return;
        if (_sleeping) Wake();
        _page = Page.Notes;
        if (_state != NotchState.Expanded) Go(NotchState.Expanded); else ShowPage(Page.Notes, animate: true);
        PlaceBlobForState(immediate: true);
        // Selecting null saves and cleans up the previous note, then starts a new empty one.
        SelectQuick(null);
        BeginQuickEdit();
        Sounds.Play(Sfx.Open);
    }

    /// <summary>Liste der Schnellnotizen: „Neue Notiz“ und bis zu acht nicht leere Notizen; alle stehen im Notizfenster.</summary>
    private void RenderQuickNotes()
    {
        QuickNoteList.Children.Clear();
        QuickNoteList.Children.Add(QuickRow(null, "\uE710", "Neue Notiz"));
        // Blank notes are hidden; at most eight are listed, and pinned ones get a pin glyph.
        foreach (var note in _mem.Notes.Where(n => n.Text.Trim().Length > 0).Take(8))
            QuickNoteList.Children.Add(QuickRow(note, note.Pinned ? "\uE718" : null, note.Title));
        if (_quick is not null && !_mem.Items.Contains(_quick)) _quick = null; // gerade gelöschte Notiz
        if (!_quickEditing) ShowQuickText(); // während des Tippens würde der Cursor springen
        QuickNoteDelete.IsEnabled = _quick is not null;
        // Any rebuild disarms a pending delete confirmation.
        if (_deleteArmed) ArmQuickDelete(false);
        QuickNoteOpen.IsEnabled = true;
    }

    /// <summary>Eine Zeile der Notizliste; die aktuelle Notiz ist hinterlegt.</summary>
    private UIElement QuickRow(MemoryItem? note, string? glyph, string title)
    {
        // Compares references, so the "new note" row (null) is current whenever no note is
        // selected.
        bool current = ReferenceEquals(note, _quick);
        var row = new Grid { Height = 26, ColumnSpacing = 6, Padding = new Thickness(8, 0, 6, 0),
            Background = new SolidColorBrush(current ? Windows.UI.Color.FromArgb(36, 255, 255, 255) : Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            CornerRadius = new CornerRadius(7) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (glyph is not null)
            row.Children.Add(new TextBlock { Text = glyph, FontFamily = Res.IconFont, FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center, Foreground = Res.InkPrimary, Opacity = 0.75 });
        var t = new TextBlock { Text = title, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = current || note is null ? Res.InkPrimary : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 152, 152, 159)) };
        Grid.SetColumn(t, 1);
        row.Children.Add(t);
        // The hover tint skips the current row. _quick is checked when the event fires, not when
        // the row was built.
        row.PointerEntered += (_, _) => { if (!ReferenceEquals(note, _quick)) row.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(20, 255, 255, 255)); };
        row.PointerExited += (_, _) => { if (!ReferenceEquals(note, _quick)) row.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)); };
        row.PointerPressed += (_, e) => Safe(() =>
        {
            e.Handled = true; Sounds.Play(Sfx.Tab);
            SelectQuick(note);
            if (note is null) BeginQuickEdit(); // „Neue Notiz“ → direkt schreiben
        });
        AutomationProperties.SetName(row, note is null ? "Neue Schnellnotiz" : "Notiz " + title);
        return row;
    }

    /// <summary>Notiz wählen (null = neue Notiz); vorher wird gespeichert und eine leere Notiz verworfen.</summary>
    private void SelectQuick(MemoryItem? note)
    {
        // The old note is saved first, so the switch below loses no typed text.
        FlushQuickNote();
        DropEmptyQuick(); // leere Notiz, zu der jemand nicht zurückkehrt, ist erledigt
        _quick = note; ShowQuickText();
        RenderQuickNotes();
    }

    /// <summary>Zeigt den Text der gewählten Notiz im Eingabefeld.</summary>
    private void ShowQuickText()
    {
        // The flag covers only the programmatic Text assignment below.
        _quickRendering = true;
        QuickNoteBox.Text = _quick?.Text ?? "";
        QuickNoteBox.SelectionStart = 0; // erste Zeile, und jeder Wechsel beginnt oben
        _quickRendering = false;
    }

    private void BeginQuickEdit()
    {
        // Returns at once when editing is already running, so repeated clicks and focus events do
        // nothing more.
        if (_quickEditing) return;
        // Pins the notch and stops the leave timer so it stays open while typing, then prepares
        // the window for input before focusing the box.
        _quickEditing = true; _pinned = true; _leaveTimer.Stop();
        _win.BeginInput();
        QuickNoteBox.Focus(FocusState.Programmatic);
    }
    #endregion
}
