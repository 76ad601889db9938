/*
 * Finishes a Bluetooth device card, renders the header battery badge and formats byte sizes, and
 * holds a set of scripted self-tests that drive the view's own handlers and fields in a timed
 * order. Most Run…Diagnostics methods are async void: each waits a start delay, changes live state
 * shared with the rest of the view (_blob, _mem, _state, _page, _pinned and others), and logs each
 * step. A failed check throws InvalidOperationException, and a catch turns it into a logged error
 * that ends only that run.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Composition;
using Windows.UI;
using System.Collections.Generic;
using Windows.UI.Core;

namespace Notch.UI;

public sealed partial class NotchView
{
    /// <summary>
    /// Reads earbud details in the background if asked, picks an animation clip from whatever is
    /// known after 1.5 s, then applies the full details and shows the best icon. Icon lookup tries
    /// the exact model and color, then the model with "default", then the shape's standard icon.
    /// The icon and subtitle are only applied while this art is still the current _deviceArt,
    /// because another card may replace it during the awaits.
    /// </summary>
    async System.Threading.Tasks.Task CompleteDeviceCardAsync(Notch.Core.BluetoothDevice b, DeviceArt art,
        DeviceShape shape, Notch.Core.CatalogDevice model, string modelName, string modelKey,
        string colorKey, string shownIcon, bool readBuds, bool request)
    {
        try
        {
            // The update callback hops back to the UI thread through _ui.TryEnqueue and Safe. When
            // readBuds is false, the task is already completed with null, so the later await
            // returns at once and no details are applied.
            var read = readBuds ? System.Threading.Tasks.Task.Run(() =>
                Notch.Core.BudsInfo.ReadAsync(b.Id, d => _ui.TryEnqueue(() => Safe(
                    () => OnBudsChanged(b.Id, art, d))), 7000))
                : System.Threading.Tasks.Task.FromResult<Notch.Core.BudsDetails?>(null);
            if (readBuds)
            {
                // Racing the read against a 1500 ms delay lets the clip start within 1.5 s, even
                // if the read runs for its full 7000 ms.
                var first = await System.Threading.Tasks.Task.WhenAny(
                    read, System.Threading.Tasks.Task.Delay(1500));
                // read.Result is only touched when read won the race, so it is already complete
                // and does not block. Otherwise the clip gets an empty string, which the log line
                // reports as "allgemein".
                string outSides = first == read && read.Result != null ? read.Result!.OutSides : "";
                string buds = outSides.Length > 0 ? outSides : "allgemein";
                Notch.Core.Log.Info("Buds-Clip: " + buds);
                art.Play(outSides);
            }
            // Awaiting the same task again yields the same result. If it won the race, this
            // continues immediately.
            var details = await read;
            if (details != null)
            {
                // Cached per device id, and its model and color keys replace the caller's keys for
                // the icon lookup below.
                _budsDetails[b.Id] = details;
                modelKey = details.ModelKey;
                colorKey = details.ColorKey;
                if (_deviceArt == art && _hideMochiInActivity)
                    ActivitySub.Text = DeviceSub(b.Name, details.Model, b.Battery, details);
            }
            string shapeKey = DeviceArt.ShapeKey(shape);
            // The lookups run on the thread pool. With colorKey "black", this tries (model,
            // "black") and then (model, "default"). With colorKey "default", only one lookup is
            // made.
            var match = await System.Threading.Tasks.Task.Run(async () =>
            {
                return await _icons.FindAsync(modelKey, colorKey)
                    ?? (colorKey != "default" ? await _icons.FindAsync(modelKey, "default") : null);
            });
            // A new icon is requested only when request is set, there is no catalog model, and the
            // name has at least two characters. The request is not awaited, so the standard icon
            // for the shape is looked up right away.
            if (match == null)
            {
                // Ohne Antwort erscheint bis dahin vorübergehend Standard,
                // damit ein unbekanntes Gerät nie leer bleibt.
                if (request && model == null && modelName.Length >= 2)
                    System.Threading.Tasks.Task.Run(() => _icons.RequestAsync(modelKey, modelName, shapeKey));
                match = await System.Threading.Tasks.Task.Run(
                    () => _icons.FindAsync("standard-" + shapeKey, "default"));
            }
            // Comparing with shownIcon skips redrawing an icon that is already on screen.
            if (match != null && match != shownIcon && _deviceArt == art && _hideMochiInActivity)
                art.ShowIcon(match);
        }
        catch (Exception x) { Notch.Core.Log.Warn("Geräte-Karte: " + x.Message); }
    }
    /// <summary>
    /// Shows the first connected device in _btConnected that reports a battery level, in the
    /// dictionary's enumeration order. The badge collapses when none does.
    /// </summary>
    void RenderHeaderBuds()
    {
        var connected = _btConnected.Values.FirstOrDefault(v => v.Battery != null);
        if (connected.Battery is not int level) { HeaderBuds.Visibility = Visibility.Collapsed; return; }
        HeaderBudsGlyph.Text = DeviceArt.Glyph(connected.Shape);
        HeaderBudsText.Text = level + " %";
        // Levels below 20 turn red. For example, 19 gives red and 20 gives the secondary ink
        // brush.
        HeaderBudsText.Foreground = level < 20 ? new SolidColorBrush(Red)
                                   : (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["InkSecondaryBrush"];
        ToolTipService.SetToolTip(HeaderBuds, $"{connected.Name} · {level} %");
        HeaderBuds.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Uses binary units: 34359738368 bytes gives "32 GB" and 1610612736 gives "1.5 GB". 1500000
    /// bytes is about 1.43 MiB and rounds to "1 MB". Anything under 1 MiB is shown in whole KB, so
    /// 0 gives "0 KB".
    /// </summary>
    static string FormatSize(long bytes) =>
        bytes >= 1_073_741_824 ? $"{bytes / 1_073_741_824.0:0.#} GB" :
        bytes >= 1_048_576 ? $"{bytes / 1_048_576.0:0} MB" : $"{bytes / 1024.0:0} KB";
    /// <summary>
    /// Starts a timer on the UI dispatcher queue that calls ShapeTest.OnTick every 700 ms. Nothing
    /// in this method stops it.
    /// </summary>
    void RunShapeDiagnostics()
    {
        _shapeDiagnostics = true;
        var test = new ShapeTest { view = this, timer = _ui.CreateTimer() };
        test.timer.Interval = TimeSpan.FromMilliseconds(700);
        test.timer.Tick += test.OnTick;
        test.timer.Start();
    }

    /// <summary>
    /// Checks two things. First, that three overlapping Pokes leave the spin at rest after 2.2 s.
    /// Second, that a delayed mood revert does not override a newer mood.
    /// </summary>
    async void RunMochiDiagnostics()
    {
        try
        {
            await Task.Delay(2000);
            _blob.Hop();
            await Task.Delay(150);
            _blob.Bop(1.0f);
            await Task.Delay(450);
            _blob.Celebrate(Green);
            await Task.Delay(300);
            _blob.Poke();
            _blob.Poke();
            _blob.Poke();
            await Task.Delay(2200);
            if (!_blob.SpinAtRest) throw new InvalidOperationException("Drehpunkt nach überlappenden Drehungen nicht zurückgesetzt");
            // Happy is scheduled to revert to Idle after 900 ms. Curious is set at 200 ms and
            // checked at 1200 ms, after the revert would have fired, so Curious must still be
            // there.
            _blob.FlashMood(Mood.Happy, 900, Mood.Idle);
            await Task.Delay(200);
            _blob.SetMood(Mood.Curious);
            await Task.Delay(1000);
            if (_blob.Mood != Mood.Curious)
                throw new InvalidOperationException("Verspätetes Kichern hat neuere Stimmung überschrieben");
            _blob.SetMood(Mood.Idle);
            Notch.Core.Log.Info("Mochi-Test PASS: Drehpunkt und Stimmungsgeneration");
        }
        catch (Exception x) { Notch.Core.Log.Error("Mochi-Test", x); }
    }

    async void RunSettingsDiagnostics()
    {
        try
        {
            await Task.Delay(1500);
            OpenSettingsWindow(null);
            // GetEnvironmentVariable returns null when the variable is unset, so this run expects
            // NOTCH_DIAG to be set. Without it, the exception lands in the catch below.
            if (Environment.GetEnvironmentVariable("NOTCH_DIAG")!.Contains("settings-light"))
                _settingsWindow!.ForceTheme(ElementTheme.Light);
            string[] pages = ["Allgemein", "Mochi", "Sprache", "Dateien", "Datenschutz", "Animationen", "Erweiterungen"];
            // Each page stays up for 2.5 s, so the seven pages take about 17.5 s.
            for (int i = 0; i < pages.Length; i++)
            {
                _settingsWindow!.Show(pages[i]);
                Notch.Core.Log.Info("Settings-Seite: " + pages[i]);
                await Task.Delay(2500);
            }
            Notch.Core.Log.Info("Settings-Test PASS: alle Seiten aufgebaut");
        }
        catch (Exception x) { Notch.Core.Log.Error("Settings-Test", x); }
    }

    async void RunAssistantDiagnostics()
    {
        try
        {
            await Task.Delay(1500);
            // Lokal, also ohne Ollama.
            var localCases = new[]
            {
                "Wie wird das Wetter morgen?",
                "Regnet es heute?",
                "Brauche ich eine Jacke?",
                "Wie wird es am Wochenende?"
            };
            // These questions go straight to the weather tool, with no model involved, and each is
            // timed separately.
            foreach (var q in localCases)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var a = await RunToolAsync("wetter", new Dictionary<string, string> { ["frage"] = q });
                Notch.Core.Log.Info($"Assistent lokal „{q}“ → {a} ({sw.ElapsedMilliseconds} ms)");
            }
            // Mit Ollama: das eigentliche Modell antwortet und wählt selbst.
            string[] ollamaCases =
            {
                "Wird es übermorgen eher ungemütlich draußen?", "und am Freitag?",
                "Kannst du mir Discord aufmachen?", "Mach mir was Entspanntes von Lofi Girl an",
                "Wie viel sind 23 Prozent von 1840?", "Was ist die Hauptstadt von Kanada?"
            };
            foreach (var q in ollamaCases)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Wetter-Nachfragen werden gleich wie lokal beantwortet.
                string a;
                // Follow-up weather questions bypass the model and are tagged "lokal:" in the log.
                if (IsWeatherFollowUp(q))
                {
                    var w = await RunToolAsync("wetter", new Dictionary<string, string> { ["frage"] = q });
                    a = "lokal: " + w;
                }
                else a = await Notch.Voice.Assistant.AskAsync(q, _mem.FirstName,
                    (tool, args) => new[] { "wetter", "rechnen", "akku" }.Contains(tool)
                        ? RunToolAsync(tool, args)
                        : Task.FromResult($"[nicht ausgeführt: {tool}({string.Join(", ", args.Select(kv => kv.Key + "=" + kv.Value))})]")) ?? "(keine Antwort)";
                Notch.Core.Log.Info($"Assistent Ollama „{q}“ → {a} ({sw.ElapsedMilliseconds} ms)");
            }
            Notch.Core.Log.Info("Assistent-Test fertig");
        }
        catch (Exception x) { Notch.Core.Log.Error("Assistent-Test", x); }
    }

    async void RunNotesDiagnostics()
    {
        try
        {
            await Task.Delay(1200);
            // Sample lists and notes are added only when memory is empty, so existing items are
            // left as they are.
            if (_mem.Items.Count == 0)
            {
                _mem.AddToList("Einkaufsliste", ["Milch", "Haferflocken", "Bananen", "Zahnpasta"]);
                // Index 1 is the second entry, "Haferflocken", which gives the rendered list one
                // checked item.
                _mem.ListItems("Einkaufsliste")[1].Done = true;
                _mem.AddToList("To-do", ["Referat Folien fertig machen", "Mathe Seite 84"]);
                _mem.Items.Add(new Notch.Core.MemoryItem { Text = "Referat Klimawandel\nEinleitung mit Foto vom Gletscher\nQuellen: Umweltbundesamt, DWD", Pinned = true, Updated = DateTime.Now.AddMinutes(-20) });
                _mem.Items.Add(new Notch.Core.MemoryItem { Text = "Geschenkideen Mama\nBuch von Kling, Pflanze", Updated = DateTime.Now.AddDays(-1) });
                _mem.Save();
            }
            RenderMochiPage();
            Notch.Core.Log.Info($"Notizen-Test: Mochi-Seite {MemoryList.Children.Count} Einträge");
            // Opens the notes window first with no note and then with the first note, 2.5 s apart,
            // so both views get built.
            OpenNotesWindow(null);
            if (Environment.GetEnvironmentVariable("NOTCH_DIAG")!.Contains("notes-light"))
                _notesWindow!.ForceTheme(ElementTheme.Light);
            await Task.Delay(2500);
            OpenNotesWindow(_mem.Notes.First());
            await Task.Delay(2500);
            Notch.Core.Log.Info("Notizen-Test: liste_lesen → " +
                RunNotesTool("liste_lesen", k => k == "liste" ? "Einkaufsliste" : ""));
            Notch.Core.Log.Info("Notizen-Test PASS");
        }
        catch (Exception x) { Notch.Core.Log.Error("Notizen-Test", x); }
    }

    /// <summary>
    /// Checks the quick note flow in order: it opens expanded on the notes page, it saves typed
    /// text within 900 ms using the first line as the title, a toast does not collapse it while
    /// typing, cancelling with no text saves nothing, and the note reopens with the same text.
    /// </summary>
    async void RunQuickNoteDiagnostics()
    {
        try
        {
            await Task.Delay(1500);
            int before = _mem.Notes.Count();
            OpenQuickNote();
            await Task.Delay(500);
            if (_state != NotchState.Expanded || _page != Page.Notes || !_quickEditing)
                throw new InvalidOperationException("Schnellnotiz öffnet nicht");
            QuickNoteBox.Text = "Mathe Hausaufgaben\nS. 84 Nr. 3 und 5 bis Donnerstag";
            await Task.Delay(900);
            // The count must grow by exactly one, and the newest note must come first in Notes.
            if (_mem.Notes.Count() != before + 1 || _mem.Notes.First().Title != "Mathe Hausaufgaben")
                throw new InvalidOperationException("Schnellnotiz nicht gespeichert");
            if (_state != NotchState.Expanded)
                throw new InvalidOperationException("Notch klappt beim Schreiben zu");
            // Tippen hält die Meldung fern — sie kam mitten ins Wort.
            Toast("Test", "darf beim Schreiben nicht erscheinen", Mood.Happy, 1500);
            if (_state != NotchState.Expanded)
                throw new InvalidOperationException("Meldung unterbricht das Schreiben");
            await Task.Delay(1500);
            // Abbrechen ohne Text geht klar; danach bleibt die vorhandene Notiz.
            SelectQuick(null);
            EndQuickEdit(false);
            if (_mem.Notes.Count() != before + 1)
                throw new InvalidOperationException("Leere Notiz wurde gespeichert");
            SelectQuick(_mem.Notes.First());
            // The text box may return line breaks as \r or \r\n, so both are normalized to \n
            // before comparing. For example, "a\r\nb" becomes "a\nb".
            if (QuickNoteBox.Text.Replace("\r\n", "\n").Replace('\r', '\n') != _mem.Notes.First().Text)
                throw new InvalidOperationException("Notiz lässt sich nicht wieder öffnen");
            Notch.Core.Log.Info($"Schnellnotiz-Test PASS ({_mem.Notes.Count()} Notizen)");
        }
        catch (Exception x) { Notch.Core.Log.Error("Schnellnotiz-Test", x); }
    }

    async void RunReactionDiagnostics()
    {
        try
        {
            await Task.Delay(1500);
            // Pinning keeps the notch expanded while the reactions play.
            _page = Page.Files;
            _pinned = true;
            Go(NotchState.Expanded);
            var reactions = new (string Name, Action Play)[]
            {
                ("Ohren zu", _blob.CoverEars), ("Psst", _blob.Shush), ("Oh!", _blob.Startle),
                ("Müde", _blob.Tired), ("Stolz", _blob.Proud), ("Blitzlicht", _blob.CameraFlash),
                ("Brief senden", _blob.SendLetter), ("Brief fangen", _blob.CatchLetter),
                ("Offline", _blob.Offline), ("Online", _blob.Relieved),
                ("Regen", () => _blob.WeatherOutfit("rain")), ("Kalt", () => _blob.WeatherOutfit("cold")), ("Sonne", () => _blob.WeatherOutfit("sun")),
                ("Note", () => _blob.MusicNote()), ("Umschauen", () => _blob.IdleMoment(0)),
                ("Pfeifen", () => _blob.IdleMoment(1)), ("Seifenblase", () => _blob.IdleMoment(2)),
                ("Mütze", () => { _blob.SetMood(Mood.Sleepy); _blob.Nightcap(true); }),
                ("Wach", () => { _blob.Nightcap(false); _blob.SetMood(Mood.Idle); }),
                ("Laden", _blob.PlugIn), ("Drehwurm", _blob.Dizzy), ("Licht an", () => _blob.PullCord(true)), ("Licht aus", () => _blob.PullCord(false)), ("Mikrofon", _blob.Microphone),
                ("Jo-Jo", _blob.SneakToy), ("Erwischt", _blob.CaughtPlaying),
                ("Pipette", () => _blob.HoldSwatch(Windows.UI.Color.FromArgb(255, 90, 140, 255))), ("Pipette weg", () => _blob.HoldSwatch(null)),
                ("Freude", () => _blob.Celebrate(Green)),
                ("Einnicken", _blob.MicroNap), ("Geholfen", _blob.Helped), ("Bonk", _blob.Bonk), ("Falter", _blob.Butterfly),
                ("Schlaf", () => { _blob.SetMood(Mood.Sleepy); _blob.Nightcap(true); _blob.Breathe(); }), ("Aufwachen", () => { _blob.Nightcap(false); _blob.SetMood(Mood.Idle); }),
                ("Boop", _blob.Boop),
                ("Wange", () => { for (int i = 1; i <= 6; i++) { int s = i;
                    // Six low-priority steps pull the cheek further and further: step s waits s×60
                    // ms and pulls s×5, going from 60 ms and 5 up to 360 ms and 30.
                    _ui.TryEnqueue(DispatcherQueuePriority.Low, async () => { await Task.Delay(s * 60); _blob.CheekPull(1, s * 5); }); } }), ("Wange los", _blob.CheekRelease), ("Schüchtern", _blob.Shy), ("Kitzeln", _blob.Tickle)
            };
            foreach (var reaction in reactions)
            {
                Notch.Core.Log.Info("Reaktion: " + reaction.Name);
                reaction.Play();
                // The three weather outfits get 4600 ms each and every other reaction gets 2300
                // ms.
                await Task.Delay(reaction.Name is "Regen" or "Kalt" or "Sonne" ? 4600 : 2300);
            }
            _pinned = false;
            Go(NotchState.Compact);
            await Task.Delay(800);
            await Task.Delay(1500);
            Notch.Core.Log.Info("Reaktionen-Test PASS");
        }
        catch (Exception x) { Notch.Core.Log.Error("Reaktionen-Test", x); }
    }

    async void RunTipDiagnostics()
    {
        try
        {
            await Task.Delay(1500);
            // Jeder Tipp einzeln, mit der Geometrie, die der Layout-Durchlauf
            // gerade geliefert hat — also dem Text zugesehen, wo er liegt.
            foreach (var tip in s_tips)
            {
                Toast(tip.Item3, tip.Item4, Mood.Happy, 3600);
                // Waits 1.2 s for layout, then measures the text's bounds in Activity coordinates.
                await Task.Delay(1200);
                var r = ActivityText.TransformToVisual(Activity)
                    .TransformBounds(new Windows.Foundation.Rect(0, 0,
                        ActivityText.ActualWidth, ActivityText.ActualHeight));
                // Moves the blob's centre into Activity coordinates by subtracting the area's left
                // edge, Cx − W/2, then adds half of the 64 px blob scaled by _blobScale. With Cx
                // 200, W 300, a centre at 90 and scale 1, the result is 90 − 50 + 32 = 72.
                float mochiLeft = _blobCenter.X - (Cx - _target.W / 2f) + 64 * _blobScale / 2f;
                // The text counts as clear only with a 6 px gap past that value, a 12 px right
                // margin, and 4 px at the top and bottom. In the example above, text must start at
                // 78 or later.
                bool clear = r.Left >= mochiLeft + 6 && r.Right <= Activity.ActualWidth - 12
                          && r.Top >= 4 && r.Bottom <= Activity.ActualHeight - 4;
                Notch.Core.Log.Info($"Tipp {tip.Item1}: Text {r.Left:0}–{r.Right:0} × {r.Top:0}–{r.Bottom:0}, Mochi bis {mochiLeft:0}, Fläche {Activity.ActualWidth:0}×{Activity.ActualHeight:0} → {(clear ? "frei" : "VERDECKT")}");
                await Task.Delay(2800);
            }
            Notch.Core.Log.Info("Tipp-Test fertig");
        }
        catch (Exception x) { Notch.Core.Log.Error("Tipp-Test", x); }
    }

    async void RunDeviceDiagnostics()
    {
        try
        {
            await Task.Delay(1500);
            // Simulates a drive at E:\ with the two sizes 32 GiB and 12 GiB, then ends the
            // activity before the Bluetooth step.
            OnUsbArrived(new Notch.Core.UsbDrive(@"E:\", "SANDISK", 34359738368, 12884901888), true);
            await Task.Delay(4000);
            EndActivity();
            await Task.Delay(1200);
            // _lastBluetoothToast is zeroed before each Bluetooth event, and _lastNetReaction
            // before each network event, so every simulated event starts from a zero timestamp.
            _lastBluetoothToast = 0;
            OnBluetooth(new Notch.Core.BluetoothDevice(
                "diag", "Galaxy Buds2 Pro", true, 80, false, 0, 0));
            await Task.Delay(3600);
            _lastBluetoothToast = 0;
            OnBluetooth(new Notch.Core.BluetoothDevice(
                "diag", "Galaxy Buds2 Pro", false, null, false, 0, 0));
            await Task.Delay(2500);
            // Setting _online to true first makes OnNetwork(false) a change from online to
            // offline, followed by the return to online.
            _online = true; _lastNetReaction = 0;
            OnNetwork(false);
            await Task.Delay(3800);
            _lastNetReaction = 0;
            OnNetwork(true);
            await Task.Delay(3200);
            Notch.Core.Log.Info("Geräte-Test fertig");
        }
        catch (Exception x) { Notch.Core.Log.Error("Geräte-Test", x); }
    }

    async void RunDemoDiagnostics()
    {
        try
        {
            await Task.Delay(1500);
            OpenSettingsWindow("Animationen");
            await Task.Delay(2500);
            var only = Environment.GetEnvironmentVariable("NOTCH_DEMO");
            // When NOTCH_DEMO is unset or empty, every demo plays. Otherwise only the demo with
            // that exact name plays. Each one gets its own length plus 1.3 s.
            foreach (var d in AnimationCatalog().Where(d => string.IsNullOrEmpty(only) || d.Name == only))
            {
                Notch.Core.Log.Info("Vorführung: " + d.Name);
                PlayDemo(d);
                await Task.Delay(d.Ms + 1300);
            }
            Notch.Core.Log.Info("Vorführungen-Test PASS");
        }
        catch (Exception x) { Notch.Core.Log.Error("Vorführungen-Test", x); }
    }
    async void RunMediaDiagnostics()
    {
        try
        {
            // Polls for up to 40×250 ms, about 10 s, for any now-playing source. A second loop of
            // the same length then waits for an AppId containing ZuneMusic, ignoring case.
            for (int i = 0; i < 40 && _np == null; i++) await Task.Delay(250);
            for (int i = 0; i < 40 && _np?.AppId.Contains("ZuneMusic", StringComparison.OrdinalIgnoreCase) != true; i++) await Task.Delay(250);
            if (_np?.AppId.Contains("ZuneMusic", StringComparison.OrdinalIgnoreCase) != true) { Notch.Core.Log.Warn("Medien-Test: Testquelle nicht gewählt (" + _np?.AppId + ")"); return; }
            Notch.Core.Log.Info($"Medien-Test: {_np!.Title} ({_np.AppId}), spielt={_np.IsPlaying}; Quellen: " + string.Join(", ", _media.Sources.Select(x => AppName(x.AppId) + "=" + (x.IsPlaying ? "spielt" : "pausiert"))));
            OnPlayPause(PlayButton, new RoutedEventArgs());
            await ExpectMediaStateAsync("Pause");
            // Between the two toggles, the source must not switch away from ZuneMusic, or the run
            // logs a failure and stops before the second toggle.
            if (_np?.AppId.Contains("ZuneMusic", StringComparison.OrdinalIgnoreCase) != true) { Notch.Core.Log.Warn("Medien-Test FAIL: Quelle gewechselt zu " + _np?.AppId); return; }
            OnPlayPause(PlayButton, new RoutedEventArgs());
            await ExpectMediaStateAsync("Play");
            Notch.Core.Log.Info("Medien-Test fertig");
        }
        catch (Exception x) { Notch.Core.Log.Error("Medien-Test", x); }
    }
    async void RunSessionDiagnostics()
    {
        try
        {
            await Task.Delay(1500);
            OnSessionLock(true); Notch.Core.Log.Info($"Sitzung: gesperrt, schläft={_sleeping}, Stimmung={_blob.Mood}");
            await Task.Delay(1500);
            // Moving _lockedAt back 180000 ms makes the unlock see a 3-minute lock without
            // actually waiting that long.
            _lockedAt -= 180_000; OnSessionLock(false); Notch.Core.Log.Info($"Sitzung: entsperrt nach 3 min, schläft={_sleeping}");
            await Task.Delay(4000);
            OnSessionLock(true); await Task.Delay(1500);
            // The same idea with 12×60000 = 720000 ms gives a 12-minute lock, so the log shows
            // _sleeping for both the short and the long lock.
            _lockedAt -= 12 * 60_000; OnSessionLock(false); Notch.Core.Log.Info($"Sitzung: entsperrt nach 12 min, schläft={_sleeping}");
            await Task.Delay(6000);
            Notch.Core.Log.Info("Sitzungs-Test fertig");
        }
        catch (Exception x) { Notch.Core.Log.Error("Sitzungs-Test", x); }
    }
}
