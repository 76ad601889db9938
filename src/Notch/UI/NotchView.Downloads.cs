/*
 * Builds the downloads flyout shown under the header button and holds two diagnostic routines that
 * drive the blob character through its animations. OpenDownloads creates the flyout and its list
 * panel once, then refills the list through FillDownloadList before every showing. While the
 * flyout is open `_pinned` is true; when it closes, the leave timer restarts if the pointer is
 * outside and the notch is still expanded. RunE2EDiagnostics plays every blob move once in a fixed
 * order. RunInterruptDiagnostics runs 70 seeded random pairs of moves, then checks that the blob
 * has returned to rest and logs each round.
 */
using System.Diagnostics;
using Windows.Storage;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Notch.Core;
using Notch.Shell;
using WinRT.Interop;
using Application = Microsoft.UI.Xaml.Application;
using WinKeyboard = Notch.Shell.Keyboard;
using Point = Windows.Foundation.Point;
using IoFile = System.IO.File;

namespace Notch.UI;

public sealed partial class NotchView
{
    void OpenDownloads()
    {
        // When downloads are not active the method returns before the tap sound, so nothing is
        // heard or shown.
        if (!DownloadsActive) return;
        Sounds.Play(Sfx.Tap);
        // The flyout and its list are built only on the first call; later calls reuse them and
        // only rebuild the rows.
        if (_dlFlyout == null)
        {
            // Presenter style for the dark flyout. The 380 max width leaves room for the 340-wide
            // list plus 14 + 14 horizontal padding (368).
            var dark = new Style(typeof(FlyoutPresenter));
            dark.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Windows.UI.Color.FromArgb(255, 28, 28, 31))));
            dark.Setters.Add(new Setter(BorderBrushProperty, Application.Current.Resources["HairlineBrush"]));
            dark.Setters.Add(new Setter(CornerRadiusProperty, new CornerRadius(14)));
            dark.Setters.Add(new Setter(PaddingProperty, new Thickness(14, 12, 14, 12)));
            dark.Setters.Add(new Setter(MaxWidthProperty, 380.0));
            // Width 340 is also the full-length width of each progress bar in FillDownloadList, so
            // the two values must change together.
            _dlList = new StackPanel { Width = 340, Spacing = 12, RequestedTheme = ElementTheme.Dark };
            _dlFlyout = new Flyout
            {
                Content = _dlList,
                Placement = FlyoutPlacementMode.Bottom,
                ShouldConstrainToRootBounds = false,
                FlyoutPresenterStyle = dark
            };
            _dlFlyout.Opened += (_, _) => _pinned = true;
            _dlFlyout.Closed += (_, _) =>
            {
                _pinned = false;
                // After closing, the leave timer restarts only when the pointer has left the view
                // and the state is still Expanded.
                if (!IsPointerInside() && _state == NotchState.Expanded) _leaveTimer.Start();
            };
        }
        // Rebuilt on every opening so the count, order and progress reflect the current `_dl`
        // contents.
        FillDownloadList();
        _dlFlyout.ShowAt(HeaderDownloads);
    }

    void FillDownloadList()
    {
        // Before the first OpenDownloads there is no list panel, so the call does nothing.
        if (_dlList == null) return;
        _dlList.Children.Clear();
        // Header text, for example "DOWNLOAD" for one entry and "3 DOWNLOADS" for three; `_dl` is
        // asserted non-null here.
        _dlList.Children.Add(new TextBlock
        {
            Text = _dl!.Count == 1 ? "DOWNLOAD" : $"{_dl.Count} DOWNLOADS",
            FontSize = 10.5, CharacterSpacing = 40, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources["InkTertiaryBrush"]
        });
        // Rows are ordered fastest first by BytesPerSecond.
        foreach (var d in _dl.OrderByDescending(d => d.BytesPerSecond))
        {
            var row = new StackPanel { Spacing = 5 };
            // The star column gives the name the remaining width so it trims with an ellipsis,
            // while the auto column keeps the source text whole.
            var head = new Grid { ColumnSpacing = 8 };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Dateiname gekürzt, der volle Name steckt im Tooltip.
            var name = new TextBlock
            {
                Text = d.Name, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)Application.Current.Resources["InkPrimaryBrush"]
            };
            ToolTipService.SetToolTip(name, d.Name);
            var from = new TextBlock
            {
                Text = d.Source, FontSize = 11.5, Foreground = (Brush)Application.Current.Resources["InkTertiaryBrush"],
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(from, 1);
            head.Children.Add(name);
            head.Children.Add(from);
            // Fortschrittsbalken: bei unbekannter Größe bleibt er leer
            var bar = new Grid { Height = 4, CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(38, 255, 255, 255)) };
            // Only a known Progress draws a fill, sized as a fraction of the 340 width; for
            // example 0.25 gives an 85-pixel rectangle.
            if (d.Progress is double f)
                bar.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Width = 340 * f, Fill = (Brush)Application.Current.Resources["SuccessBrush"],
                    HorizontalAlignment = HorizontalAlignment.Left, RadiusX = 2, RadiusY = 2
                });
            var status = new TextBlock { Text = Line(d), FontSize = 12, Foreground = (Brush)Application.Current.Resources["InkSecondaryBrush"] };
            row.Children.Add(head);
            row.Children.Add(bar);
            row.Children.Add(status);
            // Vorlesetext: Name und dieselbe Statuszeile wie unter dem Balken
            AutomationProperties.SetName(row, d.Name + ", " + Line(d));
            _dlList.Children.Add(row);
        }
    }

    /// <summary>
    /// After a 2.5-second start delay, calls each listed move in order, 300 ms apart, without
    /// checking the blob's state afterwards. "cheek" releases after 300 ms and "popcorn-on" stops
    /// after 1500 ms through Later. "ask-hold" opens an activity whose "Ja" button ends it, and
    /// "ask-cancel" collapses to Compact only if that activity is still showing.
    /// </summary>
    async void RunE2EDiagnostics()
    {
        await Task.Delay(2500);
        foreach (var m in new (string n, Action a)[]
        {
            ("cover ears", _blob.CoverEars),
            ("shush", _blob.Shush),
            ("tired", _blob.Tired),
            ("proud", _blob.Proud),
            ("photo", _blob.CameraFlash),
            ("letter-send", _blob.SendLetter),
            ("letter-catch", _blob.CatchLetter),
            ("offline", _blob.Offline),
            ("online", _blob.Relieved),
            ("rain", () => _blob.WeatherOutfit("rain")),
            ("cold", () => _blob.WeatherOutfit("cold")),
            ("sun", () => _blob.WeatherOutfit("sun")),
            ("look-around", () => _blob.IdleMoment(0)),
            ("whistle", () => _blob.IdleMoment(1)),
            ("bubble", () => _blob.IdleMoment(2)),
            ("nod-off", _blob.MicroNap),
            ("hiccup", _blob.Hiccup),
            ("butterfly", _blob.Butterfly),
            ("cord-on", () => _blob.PullCord(true)),
            ("cord-kill", () => _blob.PullCord(false)),
            ("mic", _blob.Microphone),
            ("jojo", _blob.SneakToy),
            ("caught", _blob.CaughtPlaying),
            ("helped", _blob.Helped),
            ("bonk-up", _blob.Bonk),
            ("boop", _blob.Boop),
            ("shy", _blob.Shy),
            ("tickle", _blob.Tickle),
            ("plug-in", _blob.PlugIn),
            ("cheek", () => { _blob.CheekPull(1, 25f); Later(300, _blob.CheekRelease); }),
            ("wave", _blob.Wave),
            ("poke", _blob.Poke),
            ("celebrate", () => _blob.Celebrate(Green)),
            ("dizzy", _blob.Dizzy),
            ("popcorn-on", () => { _blob.EatPopcorn(); Later(1500, _blob.StopPopcorn); }),
            ("ask-hold", () => ShowActivity("Test", "Frage-Haltung", 72, Mood.Ask,
                new("Ja", EndActivity), null, false, false, false, 0, false, null)),
            ("ask-cancel", () => { if (_state == NotchState.Activity) Go(NotchState.Compact, false); })
        })
        { m.a(); await Task.Delay(300); }
    }

    /// <summary>70 Runden: zwei zufällige Bewegungen, beliebig kurz
    /// auseinander, mitten drin ggf. Unterbrechung (Toast, Frage, Aus-
    /// klappen, Schlaf, Aufwachen, neue Bewegung). Danach muss der Blob
    /// sauber auf Ruhe stehen: Stimmung Idle, keine dauerhafte Hand, kein
    /// Tint. Ergebnis pro Runde im Log, Zusammenfassung am Ende.</summary>
    async void RunInterruptDiagnostics()
    {
        // Counts of clean and unclean rounds, reported in the finally block.
        int pass = 0, fail = 0;
        // Any exception aborts the remaining rounds and counts as one extra fail; the finally
        // block restores sound and the idle timer either way.
        try
        {
            await Task.Delay(2500);
            // Sound is muted for the whole run and set back from the settings at the end.
            Notch.Core.Sounds.Enabled = false;
            // Stops the idle timer for the duration of the rounds; it is started again in finally.
            _idleTimer.Stop();
            var moves = new (string n, Action a)[] {
                ("Ohren zu", _blob.CoverEars), ("Psst", _blob.Shush), ("Müde", _blob.Tired),
                ("Stolz", _blob.Proud), ("Foto", _blob.CameraFlash),
                ("Brief senden", _blob.SendLetter), ("Brief fangen", _blob.CatchLetter),
                ("Offline", _blob.Offline), ("Online", _blob.Relieved),
                ("Regen", () => _blob.WeatherOutfit("rain")), ("Kalt", () => _blob.WeatherOutfit("cold")),
                ("Sonne", () => _blob.WeatherOutfit("sun")),
                ("Umschauen", () => _blob.IdleMoment(0)), ("Pfeifen", () => _blob.IdleMoment(1)),
                ("Blase", () => _blob.IdleMoment(2)),
                ("Einnicken", _blob.MicroNap), ("Schluckauf", _blob.Hiccup), ("Falter", _blob.Butterfly),
                ("Licht", () => _blob.PullCord(true)), ("Dunkel", () => _blob.PullCord(false)),
                ("Mikrofon", _blob.Microphone), ("Jo-Jo", _blob.SneakToy), ("Erwischt", _blob.CaughtPlaying),
                ("Geholfen", _blob.Helped), ("Anstupsen von unten", _blob.Bonk), ("Boop", _blob.Boop),
                ("Schüchtern", _blob.Shy), ("Kitzeln", _blob.Tickle), ("Laden", _blob.PlugIn),
                ("Wange", () => { _blob.CheekPull(1, 25f); Later(300, _blob.CheekRelease); }),
                ("Winken", _blob.Wave), ("Antippen", _blob.Poke),
                ("Freude", () => _blob.Celebrate(Green)),
                ("Drehwurm", _blob.Dizzy),
                ("Popcorn", () => { _blob.EatPopcorn(); Later(1500, _blob.StopPopcorn); }),
                ("Frage", () => ShowActivity("Test", "Frage-Haltung", 72, Mood.Ask,
                    new("Ja", EndActivity), null, false, false, false, 0, false, null)),
                ("Frage weg (Zuklappen)", () => { if (_state == NotchState.Activity) Go(NotchState.Compact, false); })
            };
            // The fixed seed 42 makes the sequence of moves and gaps identical on every run, so a
            // logged failing pair can be reproduced.
            var rng = new Random(42);
            for (int round = 0; round < 70; round++)
            {
                var first = moves[rng.Next(moves.Length)];
                var second = moves[rng.Next(moves.Length)];
                // rng.Next(1400) yields 0 to 1399, so the gap between the two moves ranges from 60
                // to 1459 ms.
                int gap = 60 + rng.Next(1400);
                // randbedingung: sauberer Start
                if (_state == NotchState.Activity) EndActivity();
                // Each round starts from the same baseline: no open activity, awake, mood Idle,
                // then a 300 ms pause before the first move.
                if (_sleeping) Wake();
                _blob.SetMood(Mood.Idle);
                await Task.Delay(300);
                first.a();
                await Task.Delay(gap);
                second.a();
                // ggf. eine Frage zuklappen, damit geprüft wird ob die Hand geht
                if (_state == NotchState.Activity && (first.n.StartsWith("Frage") || second.n.StartsWith("Frage")))
                { await Task.Delay(400); Go(NotchState.Compact, false); }
                await Task.Delay(6200);   // voller Ausklang bis zum Abschalten
                // Closes a leftover activity and gives it 400 ms before the rest state is checked.
                if (_state == NotchState.Activity) { EndActivity(); await Task.Delay(400); }
                // Collects every deviation from rest. The hand checks are skipped while the blob
                // is holding something.
                var bad = new List<string>();
                if (_blob.Mood != Mood.Idle) bad.Add($"Stimmung {_blob.Mood}");
                if (!_blob.HoldingSomething && _blob.HandTargetL != null) bad.Add("linke Hand draußen");
                if (!_blob.HoldingSomething && _blob.HandTargetR != null) bad.Add("rechte Hand draußen");
                if (_blob.Tinted) bad.Add("eingefärbt");
                if (_blob.Blushing) bad.Add("Bäckchen");
                if (bad.Count == 0) pass++; else fail++;
                // For example, a clean round logs "OK  Psst → nach 500 ms → Boop"; a failing one
                // appends the collected deviations after a colon.
                Log.Info($"Unterbrechungs-Test {(bad.Count == 0 ? "OK  " : "FAIL")} {first.n} → nach {gap} ms → {second.n}"
                         + (bad.Count == 0 ? "" : ": " + string.Join(", ", bad)));
            }
        }
        catch (Exception ex) { Log.Error("Unterbrechungs-Test", ex); fail++; }
        finally
        {
            Notch.Core.Sounds.Enabled = _settings.Sounds;   // die Wahl des Nutzers, nicht einfach „an“
            _idleTimer.Start();
            Log.Info($"Unterbrechungs-Test fertig: {pass} OK, {fail} FAIL");
        }
    }
}
