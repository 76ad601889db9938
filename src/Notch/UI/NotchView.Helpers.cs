/*
 * Holds the small state objects that NotchView's event handlers close over. DropScope turns a file
 * drop into a conversion call, or collapses the notch when nothing usable was dropped. TileScope
 * ties one plugin to its quick tile and redraws the tile after each action. ShapeTest is a
 * self-test driven by a dispatcher timer: on each tick it waits for animations to finish, checks
 * the native window region and the layout produced by the previous step, then starts the next
 * step. SoundToggle mirrors a group of muted tones stored in the shared settings object.
 * CollapseDelay switches the view back to Compact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Notch.Contracts;
using Notch.Core;
using Notch.Native;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace Notch.UI;

public sealed partial class NotchView : UserControl
{
    private sealed partial class DropScope
    {
        /// <summary>
        /// Runs as an async void drop handler. Marking the event handled and stopping the
        /// drag-leave timer first keeps the pending leave logic from collapsing the notch while the
        /// dropped items are read.
        /// </summary>
        internal async void OnDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            view._dragLeaveTimer.Stop();
            // The deferral keeps the drag data readable across the await below. It is completed in
            // the finally block on success and on failure alike.
            var deferral = e.GetDeferral();
            var paths = new List<string>();
            try
            {
                IReadOnlyList<Windows.Storage.IStorageItem> items = await e.DataView.GetStorageItemsAsync();
                // Keeps only non-empty paths that exist as files; File.Exists is false for
                // folders. For example, dropping one folder and one document leaves a single path.
                paths = items.Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p) && File.Exists(p)).ToList();
            }
            catch (Exception ex)
            {
                // A failure to read the items is only logged. The list stays empty, so the drop
                // ends in the collapse branch below.
                Log.Warn("Umwandeln: " + ex.Message);
            }
            finally
            {
                deferral.Complete();
            }
            // Ends the drag attraction. The blob is reset to Idle only if it is still Hungry, so
            // any other mood set meanwhile is left alone.
            view._dragAttract = false;
            if (view._blob.Mood == Mood.Hungry)
            {
                view._blob.SetMood(Mood.Idle);
            }
            // Usable files go to ConvertFilesAsync with this scope's kind, format and label.
            // Otherwise the notch simply returns to Compact.
            if (paths.Count > 0)
            {
                await view.ConvertFilesAsync(paths, kind, format, label);
            }
            else
            {
                view.Go(NotchState.Compact);
            }
        }
    }

    /// <summary>
    /// Per-tile closure state. It binds one plugin to the tile button, its state text and glyph,
    /// and to the owning view for favorites, export and pin handling.
    /// </summary>
    private sealed class TileScope
    {
        public INotchPlugin plugin;
        public TextBlock state;
        public Button tile;
        public FontIcon glyph;
        public NotchView view;
        public Action primaryAction;

        /// <summary>
        /// Redraws the tile from the plugin's current state. It is called after every click and
        /// wheel action so the tile shows what the plugin reports afterwards.
        /// </summary>
        internal void Refresh()
        {
            string text;
            bool active;
            // QuickStateText is read under a guard. If it throws, the tile shows the fallback text
            // and the exception message is logged together with the plugin id.
            try
            {
                text = plugin.QuickStateText;
            }
            catch (Exception ex)
            {
                text = "Fehler";
                Log.Warn("Kachel " + plugin.Id + ": " + ex.Message);
            }
            state.Text = text;
            // Empty state text collapses the state line instead of leaving a blank row.
            state.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            active = plugin.IsActive;
            // Active tiles get a translucent green fill with alpha 46 of 255, about 18 percent.
            // Inactive tiles use the shared subtle fill.
            tile.Background = active ? new SolidColorBrush(Windows.UI.Color.FromArgb(46, 48, 209, 88)) : Res.FillSubtle;
            glyph.Foreground = (Brush)Application.Current.Resources[active ? "SuccessBrush" : "InkPrimaryBrush"];
            // The accessible name is the plugin name, followed by ", " and the state text when
            // there is any. For example, a name "Timer" with text "5 min" becomes "Timer, 5 min".
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(tile, plugin.Name + (text.Length > 0 ? ", " + text : ""));
        }

        /// <summary>
        /// Creates the RunPrimary delegate on the first click and caches it in primaryAction, so
        /// later clicks reuse it. The delegate runs through Safe together with a text describing
        /// it.
        /// </summary>
        internal void OnClick(object sender, RoutedEventArgs args)
        {
            Safe(primaryAction ?? (primaryAction = new Action(RunPrimary)), "() => { Log.Info($\"Kachel: {p.Id}\"); p.ExecutePrimaryAction(); Refresh(); }");
        }

        /// <summary>
        /// Logs the tile id, runs the plugin's primary action, then refreshes so the tile reflects
        /// the state the action produced.
        /// </summary>
        internal void RunPrimary()
        {
            Log.Info("Kachel: " + plugin.Id);
            plugin.ExecutePrimaryAction();
            Refresh();
        }

        /// <summary>
        /// Handles the mouse wheel over the tile. The event is marked handled so the wheel does not
        /// also reach parent elements. The raw wheel delta, typically 120 per notch, is passed to
        /// the plugin before the tile is refreshed.
        /// </summary>
        internal void OnWheel(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            Safe(delegate
            {
                e.Handled = true;
                plugin.OnScrollDelta(e.GetCurrentPoint(tile).Properties.MouseWheelDelta);
                Refresh();
            }, "() =>\n            {\n                e.Handled = true;\n                p.OnScrollDelta(e.GetCurrentPoint(tile).Properties.MouseWheelDelta);\n                Refresh();\n            }");
        }

        internal void OnFavoriteClick(object sender, RoutedEventArgs args)
        {
            view.ToggleFavorite(plugin.Id);
        }

        internal void OnExportClick(object sender, RoutedEventArgs args)
        {
            // Finds the installed custom plugin with this tile's id. When there is no match,
            // FirstOrDefault yields a default tuple whose Manifest is null, so plugins that are
            // not custom skip the export.
            PluginManifest manifest = Notch.Core.CustomPlugins.Installed().FirstOrDefault(((string Id, PluginManifest Manifest) x) => x.Id == plugin.Id).Manifest;
            if (manifest != null)
            {
                // Export writes the plugin into the view's target folder and returns the written
                // path. That path is then selected in Explorer.
                string text = Notch.Core.CustomPlugins.Export(manifest, view.TargetFolder);
                Sounds.Play(Sfx.Success);
                try
                {
                    // Opening Explorer is a convenience. A failure to start it is swallowed after
                    // the export and the success sound have already happened.
                    global::System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + text + "\"");
                }
                catch
                {
                }
            }
        }

        internal void OnSecondaryClick(object sender, RoutedEventArgs args)
        {
            plugin.ExecuteSecondaryAction();
        }

        /// <summary>
        /// Pins the view while the tile's context menu is open, so the pointer moving into the menu
        /// does not count as leaving the notch.
        /// </summary>
        internal void OnMenuOpened(object sender, object args)
        {
            view._pinned = true;
        }

        /// <summary>
        /// On close the pin is released. If the pointer is outside the notch, allowing a 6 unit
        /// margin, and the notch is expanded, the leave timer starts, so the collapse that the menu
        /// held back happens now.
        /// </summary>
        internal void OnMenuClosed(object sender, object args)
        {
            view._pinned = false;
            if (!view.IsPointerInside(6f) && view._state == NotchState.Expanded)
            {
                view._leaveTimer.Start();
            }
        }
    }

    /// <summary>
    /// Timer-driven shape and layout self-test. waits counts consecutive ticks spent waiting on an
    /// animation, step is the next step to run, and checks counts passed assertions.
    /// </summary>
    private sealed class ShapeTest
    {
        public NotchView view;
        public int waits;
        public global::Microsoft.UI.Dispatching.DispatcherQueueTimer timer;
        public int step;
        public int checks;
        public Action stepAction;

        /// <summary>
        /// Creates the Step delegate once, caches it, and runs it through Safe with a descriptive
        /// text on every timer tick.
        /// </summary>
        internal void OnTick(global::Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
        {
            Safe(stepAction ?? (stepAction = new Action(Step)), "() =>\n        {\n            try\n            {\n            if (_animating)\n            {\n                if (++waits > 6) { timer.Stop(); _enrolling = false; _win.SetReservedTop(false); throw new InvalidOperationException(\"Formanimation endet nicht\"); }\n                return;\n            }\n            waits = 0;\n            if (step > 0)\n            {\n                var region = CreateRectRgn(0, 0, 0, 0);\n                try\n                {\n                    void Check(bool ok, string name)\n                    {\n                        if (!ok) { timer.Stop(); _enrolling = false; _shapeDiagnostics = false; throw new InvalidOperationException($\"Shape-Test Schritt {step}: {name}\"); }\n                        checks++;\n                    }\n                    Check(GetWindowRgn(_win.Hwnd, region) > 0, \"Fensterregion vorhanden\");\n                    Check(IsWindowVisible(_win.Hwnd), \"Fenster bleibt sichtbar\");\n                    int cx = (int)(Cx * _win.Scale);\n                    Check(PtInRegion(region, cx, 1), \"Mitte anklickbar\");\n                    Check(!PtInRegion(region, cx, (int)Math.Ceiling((_target.H + 3) * _win.Scale)), \"Kein unsichtbarer Bereich unter der Form\");\n                    Check(!PtInRegion(region, (int)((Cx + _target.W / 2 + Shoulder + 3) * _win.Scale), 1), \"Kein unsichtbarer Bereich neben der Form\");\n                    if (_enrolling)\n                    {\n                        Check(ActivityTitle.TextTrimming == Microsoft.UI.Xaml.TextTrimming.None, \"Einlernsatz ohne Auslassung\");\n                        Check(ActivityTitle.TextWrapping == Microsoft.UI.Xaml.TextWrapping.Wrap, \"Einlernsatz umgebrochen\");\n                        Check(ActivityText.ActualHeight <= Activity.ActualHeight - 16, \"Einlernsatz passt vertikal\");\n                    }\n                    if (_state == NotchState.Activity && !_enrolling)\n                    {\n                        Check(ActivityTitle.TextTrimming == Microsoft.UI.Xaml.TextTrimming.None && ActivitySub.TextTrimming == Microsoft.UI.Xaml.TextTrimming.None, \"Meldung ohne Auslassung\");\n                        Check(ActivityText.ActualHeight <= Activity.ActualHeight - 16, \"Meldung passt vertikal\");\n                    }\n                    if (_state == NotchState.Expanded && _page == Page.Music)\n                    {\n                        var bounds = PlayButton.TransformToVisual(Expanded).TransformBounds(\n                            new Windows.Foundation.Rect(0, 0, PlayButton.ActualWidth, PlayButton.ActualHeight));\n                        Check(bounds.Bottom <= Expanded.ActualHeight, \"Wiedergabe-Button passt in die Notch\");\n                    }\n                }\n                finally { DeleteObject(region); }\n            }\n            _hover = false;\n            switch (step++)\n            {\n                case 0: Go(NotchState.Compact); break;\n                case 1: Go(NotchState.Expanded); break;\n                case 2: Go(NotchState.Compact); break;\n                case 3: SetFullscreen(true, false); break;\n                case 4: Go(NotchState.Expanded); break;\n                case 5:\n                    Toast(\"Layout-Test mit einem langen Titel, der vollständig lesbar bleibt\",\n                        \"Bildschirmfoto 2026-10-13 um 14.22.31.png an Galaxy S24 Ultra von Telvatec gesendet\", Mood.Happy, 3000);\n                    break;\n                case 6: Go(NotchState.Compact); break;\n                case 7: SetFullscreen(false, false); break;\n                case 8:\n                    _enrolling = true;\n                    ShowActivity(\"Sag: „Mochi, stell einen Timer auf fünf Minuten“\", \"3 von 6 · ich lerne deine Stimme\", 132, Mood.Curious,\n                        null, (\"Abbrechen\", () => { }), progress: true, enrollment: true);\n                    break;\n                case 9:\n                    EndActivity();\n                    Go(NotchState.Compact);\n                    if (_state != NotchState.Activity) { timer.Stop(); throw new InvalidOperationException(\"Einlernen darf nicht einklappen\"); }\n                    checks++;\n                    break;\n                case 10:\n                    _enrolling = false; EndActivity();\n                    _win.SetReservedTop(true);\n                    break;\n                case 11:\n                    var monitor = MonitorFromWindow(_win.Hwnd, MONITOR_DEFAULTTOPRIMARY);\n                    var info = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>() };\n                    GetMonitorInfo(monitor, ref info);\n                    if (info.rcWork.Top < info.rcMonitor.Top + (int)(34 * _win.Scale)) { _win.SetReservedTop(false); timer.Stop(); throw new InvalidOperationException(\"AppBar reserviert keinen Platz\"); }\n                    checks++;\n                    _win.SetReservedTop(false);\n                    break;\n                case 12:\n                    Answer(\"Hallo! Schön, dass du da bist. Mach es dir gemütlich, ich bin für dich da. Auch längere Antworten kannst du hier vollständig lesen, ohne dass Wörter am Ende verschwinden. Wenn der Text länger wird, kannst du in dieser Sprechblase nach unten scrollen.\", \"Mochi\");\n                    break;\n                case 13:\n                    if (ActivityTitle.TextTrimming != Microsoft.UI.Xaml.TextTrimming.None ||\n                        ActivityText.ActualHeight > Activity.ActualHeight - 16 || SpeechScroll.ViewportHeight > 166)\n                    { timer.Stop(); throw new InvalidOperationException(\"Sprechblase passt nicht vollständig ins Layout\"); }\n                    checks++;\n                    EndActivity();\n                    _blob.SetMood(Mood.Idle);\n                    Go(NotchState.Expanded);\n                    _blob.SetMusicListening(true, false);\n                    break;\n                case 14:\n                    _blob.SetMusicListening(false, true);\n                    break;\n                case 15:\n                    _blob.EatPopcorn();\n                    break;\n                case 18:\n                    _blob.StopPopcorn();\n                    Go(NotchState.Compact);\n                    break;\n                case 19:\n                    _page = Page.Files;\n                    Go(NotchState.Expanded);\n                    ShowPage(Page.Notes, animate: true);\n                    ShowPage(Page.Files, animate: false);\n                    break;\n                case 20:\n                    if (FilesPage.Visibility != Microsoft.UI.Xaml.Visibility.Visible || !FilesPage.IsHitTestVisible || FilesPage.Opacity < 0.99)\n                    { timer.Stop(); throw new InvalidOperationException(\"Verspäteter Ausblend-Timer versteckt wieder geöffnete Seite\"); }\n                    checks++;\n                    Go(NotchState.Compact);\n                    break;\n                case 21:\n                    _ = AskWindowsActionAsync(\"Den da?\\nC:\\\\Users\\\\Beispiel\\\\Documents\\\\Ein sehr langer Ordnername für die Prüfung der vollständigen Anzeige\", \"Noch werden keine Dateien verändert.\", \"Diesen Ordner\");\n                    break;\n                case 22:\n                    if (SpeechScroll.ViewportHeight > 112 || ActivityTitle.TextTrimming != Microsoft.UI.Xaml.TextTrimming.None ||\n                        ActivityText.ActualHeight > Activity.ActualHeight - 16)\n                        throw new InvalidOperationException(\"Ordnerbestätigung passt nicht ins Fenster\");\n                    checks++;\n                    ReplyToWindowsQuestion(\"nein\");\n                    break;\n                case 16: case 17: break;\n                default:\n                    timer.Stop();\n                    _shapeDiagnostics = false;\n                    Log.Info($\"Shape-Test PASS: {checks} native/layout checks\");\n                    break;\n            }\n            }\n            catch\n            {\n                timer.Stop(); _enrolling = false; _shapeDiagnostics = false;\n                _win.SetReservedTop(false);\n                throw;\n            }\n        }");
        }

        /// <summary>
        /// Each tick does three things. It waits while a shape animation runs, then verifies the
        /// state left by the previous step's action, then runs the current step and advances the
        /// counter. If it waits more than 6 ticks in a row, the seventh aborts the test and
        /// releases the reserved top area.
        /// </summary>
        internal void Step()
        {
            try
            {
                if (view._animating)
                {
                    if (++waits > 6)
                    {
                        timer.Stop();
                        view._enrolling = false;
                        view._win.SetReservedTop(false);
                        throw new InvalidOperationException("Formanimation endet nicht");
                    }
                    return;
                }
                waits = 0;
                // Step 0 has nothing to verify yet. From step 1 on, the window region is copied
                // into a temporary GDI region. DeleteObject in the finally block frees it even
                // when a Check throws.
                if (step > 0)
                {
                    nint region = Win32.CreateRectRgn(0, 0, 0, 0);
                    try
                    {
                        // GetWindowRgn returns 0 on error or when no region is set. Any positive
                        // region type passes.
                        Check(Win32.GetWindowRgn(view._win.Hwnd, region) > 0, "Fensterregion vorhanden");
                        Check(Win32.IsWindowVisible(view._win.Hwnd), "Fenster bleibt sichtbar");
                        // Converts the logical center to physical pixels. For example, a Cx of 200
                        // at a scale of 1.5 gives 300.
                        int centerX = (int)(Cx * view._win.Scale);
                        Check(Win32.PtInRegion(region, centerX, 1), "Mitte anklickbar");
                        // A point 3 logical units below the target height must fall outside the
                        // region. For example, with H = 32 and a scale of 1.25 the point is at y =
                        // ceil(43.75) = 44.
                        Check(!Win32.PtInRegion(region, centerX, (int)Math.Ceiling((view._target.H + 3f) * view._win.Scale)), "Kein unsichtbarer Bereich unter der Form");
                        // A point 3 units past the right edge, shoulder included, must be outside
                        // the region at the top row.
                        Check(!Win32.PtInRegion(region, (int)((Cx + view._target.W / 2f + Shoulder + 3f) * view._win.Scale), 1), "Kein unsichtbarer Bereich neben der Form");
                        // During enrollment the prompt must wrap, must not be trimmed, and must
                        // leave 16 units of vertical room inside the activity panel.
                        if (view._enrolling)
                        {
                            Check(view.ActivityTitle.TextTrimming == TextTrimming.None, "Einlernsatz ohne Auslassung");
                            Check(view.ActivityTitle.TextWrapping == TextWrapping.Wrap, "Einlernsatz umgebrochen");
                            Check(view.ActivityText.ActualHeight <= view.Activity.ActualHeight - 16.0, "Einlernsatz passt vertikal");
                        }
                        if (view._state == NotchState.Activity && !view._enrolling)
                        {
                            Check(view.ActivityTitle.TextTrimming == TextTrimming.None && view.ActivitySub.TextTrimming == TextTrimming.None, "Meldung ohne Auslassung");
                            Check(view.ActivityText.ActualHeight <= view.Activity.ActualHeight - 16.0, "Meldung passt vertikal");
                        }
                        // On the expanded music page, the play button's bounds, transformed into
                        // the Expanded panel's coordinates, must end within the panel's height.
                        if (view._state == NotchState.Expanded && view._page == Page.Music)
                        {
                            Windows.Foundation.Rect bounds = view.PlayButton.TransformToVisual(view.Expanded).TransformBounds(new Windows.Foundation.Rect(0.0, 0.0, view.PlayButton.ActualWidth, view.PlayButton.ActualHeight));
                            Check(bounds.Bottom <= view.Expanded.ActualHeight, "Wiedergabe-Button passt in die Notch");
                        }
                    }
                    finally
                    {
                        Win32.DeleteObject(region);
                    }
                }
                view._hover = false;
                // Post-increment: the switch runs the current step while step already holds the
                // next index. A failed Check on the following tick therefore reports the index one
                // above the step whose action produced the checked state.
                switch (step++)
                {
                    // Steps 0 to 7 cycle between compact and expanded, show a long toast, and
                    // repeat the transitions with fullscreen on, then switch fullscreen off.
                    case 0:
                        view.Go(NotchState.Compact);
                        break;
                    case 1:
                        view.Go(NotchState.Expanded);
                        break;
                    case 2:
                        view.Go(NotchState.Compact);
                        break;
                    case 3:
                        view.SetFullscreen(true, false);
                        break;
                    case 4:
                        view.Go(NotchState.Expanded);
                        break;
                    case 5:
                        view.Toast("Layout-Test mit einem langen Titel, der vollständig lesbar bleibt", "Bildschirmfoto 2026-10-13 um 14.22.31.png an Galaxy S24 Ultra von Telvatec gesendet", Mood.Happy, 3000);
                        break;
                    case 6:
                        view.Go(NotchState.Compact);
                        break;
                    case 7:
                        view.SetFullscreen(false, false);
                        break;
                    // Starts an enrollment activity with a progress display and a cancel button
                    // that does nothing. The checks on the next tick then verify the enrollment
                    // layout.
                    case 8:
                        view._enrolling = true;
                        view.ShowActivity("Sag: „Mochi, stell einen Timer auf fünf Minuten“", "3 von 6 · ich lerne deine Stimme", 132f, Mood.Curious, null, ("Abbrechen", delegate
                        {
                        }), progress: true, enrollment: true);
                        break;
                    // Ends the activity and asks for Compact while enrollment is still flagged.
                    // The view must stay in Activity, otherwise the test stops with an error.
                    case 9:
                        view.EndActivity();
                        view.Go(NotchState.Compact);
                        if (view._state != NotchState.Activity)
                        {
                            timer.Stop();
                            throw new InvalidOperationException("Einlernen darf nicht einklappen");
                        }
                        checks++;
                        break;
                    // Clears enrollment and reserves the top screen area for the window. Step 11
                    // then checks that the reservation took effect.
                    case 10:
                        view._enrolling = false;
                        view.EndActivity();
                        view._win.SetReservedTop(true);
                        break;
                    // The monitor's work area must start at least 34 logical units below the
                    // monitor's top. For example, at a scale of 1.5 that is 51 pixels. The
                    // reservation is released on both the failing and the passing path.
                    case 11:
                        nint monitor = Win32.MonitorFromWindow(view._win.Hwnd, Win32.MONITOR_DEFAULTTOPRIMARY);
                        var info = new Win32.MONITORINFO
                        {
                            cbSize = global::System.Runtime.InteropServices.Marshal.SizeOf<Win32.MONITORINFO>()
                        };
                        Win32.GetMonitorInfo(monitor, ref info);
                        if (info.rcWork.Top < info.rcMonitor.Top + (int)(34d * view._win.Scale))
                        {
                            view._win.SetReservedTop(false);
                            timer.Stop();
                            throw new InvalidOperationException("AppBar reserviert keinen Platz");
                        }
                        checks++;
                        view._win.SetReservedTop(false);
                        break;
                    // Shows a long answer in the speech bubble. Step 13 then requires an untrimmed
                    // title, the text within the panel minus 16 units, and a scroll viewport of at
                    // most 166 units.
                    case 12:
                        view.Answer("Hallo! Schön, dass du da bist. Mach es dir gemütlich, ich bin für dich da. Auch längere Antworten kannst du hier vollständig lesen, ohne dass Wörter am Ende verschwinden. Wenn der Text länger wird, kannst du in dieser Sprechblase nach unten scrollen.", "Mochi");
                        break;
                    case 13:
                        if (view.ActivityTitle.TextTrimming != TextTrimming.None || view.ActivityText.ActualHeight > view.Activity.ActualHeight - 16.0 || view.SpeechScroll.ViewportHeight > 166.0)
                        {
                            timer.Stop();
                            throw new InvalidOperationException("Sprechblase passt nicht vollständig ins Layout");
                        }
                        // After the bubble check passes, the blob is reset and the notch expands
                        // with music listening switched on.
                        checks++;
                        view.EndActivity();
                        view._blob.SetMood(Mood.Idle);
                        view.Go(NotchState.Expanded);
                        view._blob.SetMusicListening(true, false);
                        break;
                    // Steps 14 to 18 run the blob animations. Steps 16 and 17 are empty ticks that
                    // let the popcorn animation play before step 18 stops it and collapses.
                    case 14:
                        view._blob.SetMusicListening(false, true);
                        break;
                    case 15:
                        view._blob.EatPopcorn();
                        break;
                    case 18:
                        view._blob.StopPopcorn();
                        view.Go(NotchState.Compact);
                        break;
                    // Switches to Notes with an animation and straight back to Files without one.
                    // Step 20 then verifies that Files is fully visible, hit-testable and opaque,
                    // meaning the hide started by the Notes switch did not hide it afterwards.
                    case 19:
                        view._page = Page.Files;
                        view.Go(NotchState.Expanded);
                        view.ShowPage(Page.Notes, animate: true);
                        view.ShowPage(Page.Files, animate: false);
                        break;
                    case 20:
                        if (view.FilesPage.Visibility != Visibility.Visible || !view.FilesPage.IsHitTestVisible || view.FilesPage.Opacity < 0.99)
                        {
                            timer.Stop();
                            throw new InvalidOperationException("Verspäteter Ausblend-Timer versteckt wieder geöffnete Seite");
                        }
                        checks++;
                        view.Go(NotchState.Compact);
                        break;
                    // Opens a folder confirmation question with a long path. The returned task is
                    // not awaited, so the question stays open for the next tick.
                    case 21:
                        view.AskWindowsActionAsync("Den da?\nC:\\Users\\Beispiel\\Documents\\Ein sehr langer Ordnername für die Prüfung der vollständigen Anzeige", "Noch werden keine Dateien verändert.", "Diesen Ordner");
                        break;
                    // The confirmation must fit within a 112 unit viewport without trimming. It is
                    // then answered with "nein" to close it.
                    case 22:
                        if (view.SpeechScroll.ViewportHeight > 112.0 || view.ActivityTitle.TextTrimming != TextTrimming.None || view.ActivityText.ActualHeight > view.Activity.ActualHeight - 16.0)
                        {
                            throw new InvalidOperationException("Ordnerbestätigung passt nicht ins Fenster");
                        }
                        checks++;
                        view.ReplyToWindowsQuestion("nein");
                        break;
                    case 16:
                        break;
                    case 17:
                        break;
                    // Any index past 22 ends the test: the timer stops, the diagnostics flag is
                    // cleared, and the number of passed checks is logged.
                    default:
                        timer.Stop();
                        view._shapeDiagnostics = false;
                        Log.Info($"Shape-Test PASS: {checks} native/layout checks");
                        break;
                }
            }
            catch
            {
                timer.Stop();
                view._enrolling = false;
                view._shapeDiagnostics = false;
                view._win.SetReservedTop(false);
                throw;
            }
        }

        /// <summary>
        /// Counts each passed assertion. On a failure it stops the timer and clears the flags, then
        /// throws with the step index and the check's name. The catch in Step also runs afterwards.
        /// </summary>
        internal void Check(bool ok, string name)
        {
            if (!ok)
            {
                timer.Stop();
                view._enrolling = false;
                view._shapeDiagnostics = false;
                throw new InvalidOperationException($"Shape-Test Schritt {step}: {name}");
            }
            checks++;
        }
    }

    /// <summary>
    /// One toggle button that controls a group of sound effects stored as names in the shared
    /// settings' muted list.
    /// </summary>
    private sealed class SoundToggle
    {
        public NotchView view;
        public Sfx[] tones;
        public ToggleButton button;
        public FontIcon icon;
        public string name;

        /// <summary>
        /// The toggle counts as on unless every tone in the group is muted, so a single unmuted
        /// tone makes it on. An empty group reads as off. The settings object is locked because
        /// other code also locks it.
        /// </summary>
        internal bool IsOn()
        {
            lock (view._settings)
            {
                return !tones.All((Sfx t) => view._settings.MutedSounds.Contains(t.ToString()));
            }
        }

        /// <summary>
        /// Syncs the checked state, the icon, the accessible name and the tooltip with the given on
        /// state.
        /// </summary>
        internal void Show(bool on)
        {
            button.IsChecked = on;
            icon.Glyph = (on ? "\ue767" : "\ue74f");
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, on ? ("Ton für „" + name + "“ ausschalten") : ("Ton für „" + name + "“ einschalten"));
            ToolTipService.SetToolTip(button, on ? "Ton an – zum Stummschalten klicken" : "Stumm – zum Einschalten klicken");
        }

        internal void OnClick(object sender, RoutedEventArgs args)
        {
            // IsChecked has already flipped when Click fires, so it holds the new state. A null
            // value counts as off.
            bool isChecked = button.IsChecked.GetValueOrDefault();
            lock (view._settings)
            {
                // Each tone is removed first and re-added only when the toggle is off. This keeps
                // the list free of duplicates, and turning the toggle on unmutes the whole group.
                foreach (Sfx sfx in tones)
                {
                    view._settings.MutedSounds.Remove(sfx.ToString());
                    if (!isChecked)
                    {
                        view._settings.MutedSounds.Add(sfx.ToString());
                    }
                }
                // The settings are saved and the new muted list is pushed to the sound player
                // while the lock is still held.
                view._settings.Save();
                Sounds.SetMuted(view._settings.MutedSounds);
            }
            Show(isChecked);
            // When the toggle is turned on, the group's first tone plays as a preview.
            if (isChecked)
            {
                Sounds.Play(tones[0]);
            }
        }
    }

    private sealed partial class CollapseDelay
    {
        public int ms;
        public int generation;
        public NotchView view;
        public Action collapseAction;

        /// <summary>
        /// Collapses the notch to Compact.
        /// </summary>
        internal void Collapse()
        {
            view.Go(NotchState.Compact);
        }
    }

}
