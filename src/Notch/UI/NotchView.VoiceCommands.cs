/*
 * Keeps the notch in step with media playback, dispatches recognised voice commands, and serves a
 * few tool actions: picking a plugin file, turning copied text into plain text, showing the
 * conversion ring for dropped files, and reading the Bluetooth radio state. These methods share
 * the view's fields, mainly _np, _page, _state and _artKey. ApplyNowPlaying refreshes the visible
 * parts before it awaits cover art. It then uses _artKey to throw away art that finishes loading
 * after the track has changed. HandleVoice first lets a pending Windows question and the skills
 * claim the phrase, and only then falls back to the built-in intent switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Radios;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Notch.Core;
using Notch.Media;
using Notch.Transfer;
using Notch.Voice;

namespace Notch.UI
{
    public sealed partial class NotchView : UserControl
    {
        /// <summary>Take over a new media state and refresh everything that shows it, cover art included.</summary>
        private async void ApplyNowPlaying(NowPlaying? np)
        {
            // The old state is kept so the music-note and playing-changed checks can compare it
            // with the new one.
            var previous = _np;
            _np = np;
            UpdatePopcorn();
            // The note animation plays only for a new title from the same app that is still
            // playing music, as after a skip; switching players does not trigger it.
            if (np != null && np.IsPlaying && previous != null && previous.Title != np.Title
                && previous.AppId == np.AppId && KindOf(np) == MediaKind.Music)
                _blob.MusicNote(false);
            RenderMusic();
            // If media disappears while the Music page is selected, the page falls back to Start;
            // it is redrawn only when the notch is expanded.
            if (np == null && _page == Page.Music)
            {
                _page = Page.Start;
                if (_state == NotchState.Expanded)
                {
                    ShowPage(Page.Start, true);
                    PlaceBlobForState(false);
                }
            }
            if (_page == Page.Start && _state == NotchState.Expanded) RenderNow();
            RenderPageTabs();
            // True when the playing flag flips or media appears or vanishes; for example, null
            // becoming a paused item counts, although IsPlaying is false both times.
            var playingChanged = (previous?.IsPlaying ?? false) != (np?.IsPlaying ?? false)
                || (previous == null) != (np == null);
            // Going to Compact again re-lays out the compact view for the new playing state.
            if (_state == NotchState.Compact && playingChanged) Go(NotchState.Compact, false);
            UpdateMeterTimer();

            if (np?.Thumbnail != null)
            {
                // Identifies the track, so repeated updates for the same track do not reload its
                // art.
                var key = $"{np.Title}|{np.Artist}|{np.AppId}";
                if (key != _artKey)
                {
                    // Set before the first await, so a later call for another track overwrites it;
                    // the checks after each await then drop this call's stale results.
                    _artKey = key;
                    try
                    {
                        // Decoded at 208 logical pixels wide, so the full-size image is not kept.
                        var bmp = new BitmapImage { DecodePixelWidth = 208, DecodePixelType = DecodePixelType.Logical };
                        using (var stream = await np.Thumbnail!.OpenReadAsync())
                            await bmp.SetSourceAsync(stream);
                        if (_artKey != key) return; // track changed meanwhile

                        ArtImage.Source = bmp;
                        CompactArtImage.Source = bmp;
                        ArtPlaceholder.Opacity = 0;
                        var accent = await MediaService.AccentFromThumbnailAsync(np.Thumbnail!);
                        if (_artKey != key) return;
                        if (accent is Windows.UI.Color a) SetAccent(a);
                        if (_state == NotchState.Expanded && _page == Page.Music) Pop(ArtFrame);
                    }
                    catch (Exception ex)
                    {
                        // Cleared only if no newer track has replaced the key, so a newer load is
                        // not disturbed.
                        if (_artKey == key) _artKey = null; // retry on next update
                        Log.Warn("Cover: " + ex.Message);
                    }
                }
            }
            else if (np == null || np.Thumbnail == null)
            {
                // Without a cover, the key is reset so the next thumbnail always loads, and the
                // accent returns to a fixed default colour.
                _artKey = null;
                ArtImage.Source = null;
                CompactArtImage.Source = null;
                ArtPlaceholder.Opacity = 1;
                SetAccent(Windows.UI.Color.FromArgb(255, 245, 245, 247));
            }
        }

        // ---------------- Voice ----------------

        /// <summary>One command from the microphone: decide what it means and do it.</summary>
        private async void HandleVoice(VoiceCommand c)
        {
            // A command has arrived, so the wake and listening states end here.
            _pendingWake = false;
            _listening = false;
            if (_sleeping) Wake(); // a command speaks for itself — no extra Hello needed
            Log.Info($"Sprachbefehl „{c.Text}“ (Stimme {c.Similarity:0.00}, Whisper {c.DecodeMs:0} ms)");

            // After a Windows speech question, the recognised phrase is the reply, not a command.
            if (ReplyToWindowsQuestion(c.Text)) return;

            // "what's the weather?" then "and tomorrow?" — a short follow-up names no place,
            // so the last place carries, with the time the new question asks about.
            var intent = IsWeatherFollowUp(c.Text)
                ? new Intent(IntentKind.Weather, c.Text)
                : VoiceIntents.Resolve(c.Text, DateTime.Now);
            // The quoted, truncated phrase is shown alongside the confirmations and answers below.
            var heard = $"„{Truncate(c.Text, 120)}“";
            // Skills get the first chance; when one handles the intent, the built-in switch is
            // skipped.
            if (await TrySkillAsync(intent, heard)) return;
            switch (intent.Kind)
            {
                case IntentKind.Timer:
                    Handle(new Core.Command(CommandKind.Timer, "Timer", Duration: intent.Duration)); break;
                case IntentKind.Focus:
                    Handle(new Core.Command(CommandKind.Focus, "Fokus", Duration: intent.Duration)); break;
                case IntentKind.Reminder:
                    Handle(new Core.Command(CommandKind.Reminder, intent.Text, Due: intent.Due)); break;
                case IntentKind.Note:
                    Handle(new Core.Command(CommandKind.Note, intent.Text)); break;
                case IntentKind.CancelTimer:
                    // Clearing the end time and stopping the countdown together keeps the compact
                    // view from showing a finished timer.
                    _timerEnd = null; _countdown.Stop(); RenderCompact();
                    Confirm("Timer gestoppt", heard, true); break;
                case IntentKind.Pause:
                    // PlayPause toggles, so it is sent only when playback is known to be running;
                    // with no media the confirmation still shows.
                    if (_np?.IsPlaying == true) _media.PlayPause();
                    Confirm("Pausiert", heard, false); break;
                case IntentKind.Play:
                    // Likewise, this resumes only when media is known to be paused.
                    if (_np?.IsPlaying == false) _media.PlayPause();
                    Confirm("Weiter geht's", heard, false); break;
                case IntentKind.Next:
                    _media.Next(); Confirm("Nächstes Lied", heard, false); break;
                case IntentKind.Previous:
                    _media.Previous(); Confirm("Vorheriges Lied", heard, false); break;
                case IntentKind.VolumeUp:
                    // Steps of 0.1 on the volume scale that _volume.Get returns.
                    SetVolume(_volume.Get() + 0.1f); break;
                case IntentKind.VolumeDown:
                    SetVolume(_volume.Get() - 0.1f); break;
                case IntentKind.VolumeSet:
                    // The spoken value is a percentage; for example, 40 becomes 0.4.
                    SetVolume(intent.Value / 100f); break;
                case IntentKind.Mute:
                    // This toggles mute, and the confirmation reads the state afterwards, so it
                    // reports the result.
                    _volume.SetMute(!_volume.IsMuted());
                    Confirm(_volume.IsMuted() ? "Ton aus" : "Ton an", heard, false); break;
                case IntentKind.Time:
                    Answer($"Es ist {DateTime.Now:HH:mm} Uhr.", heard); break;
                case IntentKind.Date:
                    // The month name produced by the format string is replaced with MonthName's
                    // output, and DayName supplies the weekday.
                    Answer($"Heute ist {DayName(DateTime.Now)}, der {DateTime.Now:d. MMMM}."
                        .Replace(DateTime.Now.ToString("MMMM"), MonthName(DateTime.Now)), heard);
                    break;
                case IntentKind.SendScreenshot:
                {
                    var path = _lastScreenshot;
                    // Needs the last screenshot to still exist on disk and a phone to be
                    // available.
                    if (path != null && File.Exists(path) && Phone is { } dev)
                    {
                        // Sent as a single shelf entry carrying its path, file name and size in
                        // bytes.
                        SendTo(dev.Fingerprint, new[] { new ShelfFile(path, Path.GetFileName(path), new FileInfo(path).Length) });
                        Confirm($"Screenshot → {dev.Alias}", heard, true);
                    }
                    else Answer(Phone == null
                        ? "Ich finde gerade kein Handy im WLAN."
                        : "Ich habe keinen neuen Screenshot gesehen.", heard);
                    break;
                }
                case IntentKind.SendShelf:
                {
                    // Needs a non-empty shelf and a phone; otherwise the answer tells apart an
                    // empty shelf and a missing device.
                    var files = AblageFiles();
                    if (files != null && files.Count > 0 && Phone is { } dev)
                    {
                        SendTo(dev.Fingerprint, files);
                        Confirm($"Ablage → {dev.Alias}", heard, true);
                    }
                    else Answer(AblageFiles().Count == 0
                        ? "Die Ablage ist leer. Zieh mir zuerst etwas rein."
                        : "Ich finde gerade kein Gerät im WLAN.", heard);
                    break;
                }
                case IntentKind.SendClipboard:
                    try
                    {
                        // Only the text format is sent; the catch covers clipboard access
                        // failures.
                        var content = Clipboard.GetContent();
                        var text = content.Contains(StandardDataFormats.Text)
                            ? await content.GetTextAsync() : null;
                        if (text != null && Phone is { } p) { SendText(p, text); Confirm($"Gesendet an {p.Alias}", heard, true); }
                        else Answer("In der Zwischenablage ist kein Text.", heard);
                    }
                    catch { Answer("Ich komme gerade nicht an die Zwischenablage.", heard); }
                    break;
                case IntentKind.ShowList:
                    OpenNotesWindow(intent.List);
                    break;

                case IntentKind.ColorPicker:
                    StartColorPicker();
                    break;

                // These three intents share the Windows action path.
                case IntentKind.OpenTwitch:
                case IntentKind.SortFolder:
                case IntentKind.UndoSort:
                    await RunWindowsActionAsync(intent);
                    break;

                default:
                    // Anything unrecognised goes to AskBrain with the raw phrase.
                    await AskBrain(c.Text);
                    break;
            }
        }

        // ---------------- Plugins ----------------

        /// <summary>Pick a plugin file and offer to install it.</summary>
        private async Task BrowsePlugin()
        {
            try
            {
                var p = new Windows.Storage.Pickers.FileOpenPicker
                {
                    FileTypeFilter = { ".notchplugin", ".json" },
                };
                // A WinUI picker must be tied to the window handle before it can open.
                WinRT.Interop.InitializeWithWindow.Initialize(p, _win.Hwnd);
                var f = await p.PickSingleFileAsync();
                // PickSingleFileAsync gives null when the user cancels, and then nothing is
                // offered.
                if (f != null) OfferPluginInstall(f.Path);
            }
            catch (Exception ex) { Log.Warn("Plugin auswählen: " + ex.Message); }
        }

        /// <summary>Put the copied text on the clipboard as plain text — every format stripped.</summary>
        private async Task PasteAsPlain()
        {
            try
            {
                var content = Clipboard.GetContent();
                // Without text there is nothing to strip, so a toast explains this and the method
                // returns.
                if (!content.Contains(StandardDataFormats.Text))
                {
                    Toast("Kein Text kopiert", "Kopiere zuerst Text, dann mach ich ihn schlicht.", Mood.Idle, 2400);
                    return;
                }
                var text = await content.GetTextAsync();
                ClipboardWatcher.SetText(text);             // the watcher does not report this write as new content
                Sounds.Play(Sfx.Tick);
                // The preview collapses line breaks and shows at most 80 characters.
                Toast("Als reiner Text kopiert", Truncate(text.ReplaceLineEndings(" "), 80), Mood.Happy, 2000);
            }
            catch (Exception ex) { Log.Warn("Reiner Text: " + ex.Message); }
        }

        // ---------------- File conversion (drop) ----------------

        private async void PrepareConvertRing(DragEventArgs e)
        {
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                List<string> paths;
                // The deferral keeps the drag data available during the async read, and finally
                // releases it on every path.
                var deferral = e.GetDeferral();
                try
                {
                    var items = await e.DataView.GetStorageItemsAsync();
                    // Items without a file-system path, or whose file is missing, are dropped.
                    paths = items.Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p) && File.Exists(p)).ToList();
                }
                catch { return; }
                finally { deferral.Complete(); }

                // The state is checked after the await because the drag may have left the drop
                // zone meanwhile.
                if (_state == NotchState.Drop)
                    ShowConvertRing(FileConvert.KindOf(paths));
            }
        }

        // ---------------- Bluetooth ----------------

        /// <summary>Read whether the Bluetooth radio is on; unknown when there is none.</summary>
        private async Task RefreshBluetoothAsync()
        {
            try
            {
                var radios = await Radio.GetRadiosAsync();
                // Uses the first Bluetooth radio found; when there is none, the state becomes
                // null, meaning unknown.
                var bluetooth = radios.FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);
                // A radio that is present but not On counts as false.
                _bluetoothOn = bluetooth != null ? bluetooth.State == RadioState.On : (bool?)null;
            }
            catch (Exception ex) { Log.Info("Bluetooth-Funk: " + ex.Message); }
        }
    }
}
