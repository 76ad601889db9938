/*
 * Turns power changes and screenshots into sounds, toasts, animations and battery icons on the
 * notch. OnPower compares the previous and current PowerInfo readings and handles at most one
 * event: plug-in, unplug, low battery, or full/charge limit. Plug-in and unplug start a charge
 * pulse that widens the compact notch and freezes the battery display on a snapshot. A generation
 * counter lets only the newest pulse end it after a delay. OnScreenshot flashes, offers to send
 * the file to a device or put it on the shelf, and loads a thumbnail. Greet schedules the greeting
 * and due reminders.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Notch.Core;
using Notch.Transfer;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Enumeration;

namespace Notch.UI;

public sealed partial class NotchView : UserControl
{
    private void OnPower(PowerInfo was, PowerInfo now)
    {
        RenderBattery();
        // The icons are already updated at this point, so quiet mode only suppresses sounds,
        // toasts and animations.
        if (!now.HasBattery || IsQuiet) return;

        if (now.PluggedIn && !was.PluggedIn)
        {
            // Resetting the flag lets the next discharge below 20 % warn again.
            _lowBatteryShown = false;
            _blob.SetTint();
            Sounds.Play(Sfx.Charge);
            ChargePulse(now, true);
        }
        else if (!now.PluggedIn && was.PluggedIn)
        {
            Sounds.Play(Sfx.Unplug);
            _blob.SetTint();
            ChargePulse(now, false);
        }
        else if (!now.PluggedIn && !_lowBatteryShown && ((now.Saver && !was.Saver) || (was.Percent > 20 && now.Percent <= 20)))
        {
            _lowBatteryShown = true;
            Toast(now.Saver ? "Energiesparmodus an" : "Akku fast leer",
                $"Noch {now.Percent} % – Zeit fürs Ladekabel", Mood.Idle, 4200);
            Later(320, _blob.Tired);
        }
        else if (now.PluggedIn)
        {
            // „voll" – 100 % erreicht oder Windows hält den Akku beim Ladelimit an;
            // höchstens einmal pro halber Stunde melden
            bool full = now.Percent >= 100 && was.Percent < 100;
            // Counts as a charge limit when Held newly appears while the device was already
            // plugged in at the previous reading and is at least 50 %.
            bool limitReached = now.Held && !was.Held && was.PluggedIn && now.Percent >= 50;
            // 30 * 60_000 ms is half an hour between full notices, measured with TickCount64.
            if ((full || limitReached) && Environment.TickCount64 - _lastFullNotice > 30 * 60_000)
            {
                _lastFullNotice = Environment.TickCount64;
                Sounds.Play(Sfx.Success);
                // The text is chosen by the current percentage, so a limit reported at 100 % shows
                // the full message.
                if (now.Percent >= 100) Toast("Vollständig geladen", "100 % – du kannst den Stecker ziehen", Mood.Idle, 3000);
                else Toast("Ladelimit erreicht", $"{now.Percent} % – der Akkuschutz von Windows hält hier an", Mood.Idle, 3000);
                Later(320, _blob.Proud);
            }
        }
    }

    /// <summary>
    /// While a pulse is active the compact width grows by 40 to fit the percentage text.
    /// </summary>
    private float CompactW => CompactWidth + (_chargePulse ? 40 : 0);

    private void ChargePulse(PowerInfo p, bool plugged)
    {
        // No pulse while expanded, fullscreen, or during an outgoing or incoming transfer.
        if (_state != NotchState.Compact || _fullscreen || _job != null || _incoming != null) return;
        // Beim Einstecken länger: erst Freude, dann hat man die Zahl in Ruhe
        ShowMochiBriefly(plugged ? 2700 : 1900);
        // Delayed callbacks compare this value, so a newer power change cancels the older pulse's
        // effects.
        int gen = ++_chargePulseGen;   // ein neuer Stromwechsel nimmt die Momentaufnahme weg

        _chargePulse = true;
        _pulseInfo = p;
        CompactBatteryPercent.Text = $"{p.Percent} %";
        CompactBatteryPercent.Foreground = plugged ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SuccessBrush"]
                                                   : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 245, 245, 247));
        CompactBatteryPercent.Visibility = Visibility.Visible;
        RenderBattery();
        // Re-lays out the compact state, now measured with the wider CompactW.
        Go(NotchState.Compact, immediate: true);
        if (plugged) _ui.TryEnqueue(DispatcherQueuePriority.Low, async () => { await Task.Delay(260); if (gen == _chargePulseGen && !_fullscreen) _blob.PlugIn(); });
        _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
        {
            // Ends 100 ms before the Mochi display of 2700 or 1900 ms does.
            await Task.Delay(plugged ? 2600 : 1800);
            if (gen == _chargePulseGen) Safe(EndChargePulse);
        });
    }

    private void EndChargePulse()
    {
        // Makes repeated or late calls harmless.
        if (!_chargePulse) return;
        _chargePulse = false;
        CompactBatteryPercent.Visibility = Visibility.Collapsed;
        RenderBattery();
        // Go runs again so the layout shrinks back to CompactWidth without the extra 40.
        if (_state == NotchState.Compact) Go(NotchState.Compact, immediate: true); // neu messen
    }

    private void RenderBattery()
    {
        // During a pulse the snapshot is shown, so newer readings cannot change the displayed
        // number until the pulse ends.
        var p = _chargePulse ? _pulseInfo : _power.Current;
        // Entwicklung: simuliert einen Akku am Ladegerät
        if (s_fakeCharging && p.HasBattery) p = p with { PluggedIn = true, Charging = true };
        // The compact icon is hidden during a transfer even if it is plugged in or low.
        bool show = p.HasBattery && (p.PluggedIn || p.Percent <= 20 || _chargePulse) && _job == null && _incoming == null;
        CompactBattery.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        HeaderBattery.Visibility = p.HasBattery ? Visibility.Visible : Visibility.Collapsed;
        if (!p.HasBattery) return;
        var brush = new SolidColorBrush(p.PluggedIn ? Green : (p.Percent <= 20 ? Red : Windows.UI.Color.FromArgb(255, 245, 245, 247)));
        // Scales to an inner width of 17.6: 50 % gives 8.8, and 5 % gives 0.88, which is raised to
        // the 1.5 minimum.
        CompactBatteryFill.Width = Math.Max(1.5, 17.6 * p.Percent / 100);
        CompactBatteryFill.Fill = brush;
        var bolt = p.PluggedIn || p.Charging ? Visibility.Visible : Visibility.Collapsed;
        CompactBatteryBolt.Visibility = bolt;
        HeaderBatteryBolt.Visibility = bolt;
        // The header icon uses the same scheme with a width of 16.5.
        HeaderBatteryFill.Width = Math.Max(1.5, 16.5 * p.Percent / 100);
        HeaderBatteryFill.Fill = brush;
        HeaderBatteryText.Text = $"{p.Percent} %";
    }


    /// <summary>Screenshot: kurz Klick + Licht.</summary>
    private void ShotFlash()
    {
        long now = Environment.TickCount64;
        // Any shot within 4 s of the last flash is silent, measured from the first shot of the
        // burst.
        if (now - _lastShotFlash < 4000) return;   // Serienaufnahmen
        _lastShotFlash = now;
        Sounds.Play(Sfx.Shot);
        ShowMochiBriefly(2000);
        _blob.CameraFlash();
    }

    private void OnScreenshot(string path)
    {
        // Runs before the early return, so every screenshot is remembered.
        RememberScreenshot(path);                          // bekommt auch das Menü
        // Während einer Frage, eines Sendevorgangs oder beim Ablegen nicht dazwischenfunken
        if (_askTcs != null || _job != null || _state == NotchState.Drop) return;
        // Prefers a mobile device, then any device, otherwise null.
        var target = _ls.Devices.FirstOrDefault(d => d.IsMobile) ?? _ls.Devices.FirstOrDefault();
        var file = new ShelfFile(path, Path.GetFileName(path), new FileInfo(path).Length);
        _lastScreenshot = path;
        ShotFlash();
        if (target != null)
            ShowActivity("Screenshot", "An " + target.Alias + " senden?", 54, Mood.Ask, ("Senden", () => { EndActivity(); SendTo(target.Fingerprint, [file]); }), ("Ablage", () => { AddToShelf(file.Path, file.Name); EndActivity(); }));
        else
            ShowActivity("Screenshot", "In die Ablage legen?", 54, Mood.Ask, ("Ablegen", () => { AddToShelf(file.Path, file.Name); _blob.Gulp(); Sounds.Play(Sfx.Drop); EndActivity(); }), ("Nein", EndActivity));
        ShowThumb(path);
        // The prompt closes by itself after 7 seconds.
        _dismissTimer.Interval = TimeSpan.FromSeconds(7);
        _dismissTimer.Start();
    }

    private async void ShowThumb(string path)
    {
        // Waits half a second, then checks that the file still exists. Any loading error leaves
        // the thumbnail unchanged.
        await System.Threading.Tasks.Task.Delay(500);
        if (!File.Exists(path)) return;
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read);
            // Decodes at 160 px wide instead of full screen size.
            var bmp = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage { DecodePixelWidth = 160 };
            await bmp.SetSourceAsync(stream);
            Thumb.Source = bmp;
            Thumb.Visibility = Visibility.Visible;
        }
        catch { }
    }

    // ==================== Begrüßung ====================

    internal void Greet(bool firstRun, bool boot = false)
    {
        // On first run the greeting appears at once and is dismissed after 5 s.
        if (firstRun)
        {
            Sounds.Play(Sfx.Hello);
            ShowActivity("Hallo, ich bin Mochi!", "Ich wohne jetzt hier oben – zieh Dateien auf mich.", mood: Mood.Happy);
            _blob.Wave();
            _dismissTimer.Interval = TimeSpan.FromSeconds(5);
            _dismissTimer.Start();
        }
        else
        {
            _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
            {
                // At boot it waits 2.5 s, then shows the welcome and fires reminders 5.5 s later.
                // Otherwise it waves and fires reminders after 0.5 s.
                await System.Threading.Tasks.Task.Delay(boot ? 2500 : 500);   // warten, bis das Notch-Fenster oben ist
                if (boot)
                {
                    // Beim Systemstart: erst begrüßen, dann fällige Erinnerungen
                    Welcome();
                    await System.Threading.Tasks.Task.Delay(5500);
                    FireDueReminders();
                }
                else { _blob.Wave(); FireDueReminders(); }
            });
        }
    }
}
