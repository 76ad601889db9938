/*
 * Handles pointer and volume input on the notch. The mouse wheel changes system volume by about 2
 * % per detent, sideways scrolling skips tracks, a middle click toggles playback, and audio levels
 * make the blob bop on beats. Volume changes from the wheel and from Windows both go through
 * ShowVolumeHud, which swaps the header texts for a glyph and a fill bar and restarts the
 * _volumeHud timer on every call. RenderPrivacy uses the same UpdateHeaderLayout, so the name
 * stays hidden while either indicator is up. Each gesture handler records its tip id with MarkTip.
 */
using Notch.Core;
using Notch.Transfer;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using Windows.UI;

namespace Notch.UI;

public sealed partial class NotchView
{
    /// <summary>
    /// Wheel input that an inner scrollable control can use is left to that control. Everything
    /// else is taken over by the notch.
    /// </summary>
    private void OnWheel(PointerRoutedEventArgs e)
    {
        var pp = e.GetCurrentPoint(Root).Properties;
        var step = pp.MouseWheelDelta;
        // A vertical wheel turned with Shift held counts as horizontal.
        var horizontal = pp.IsHorizontalMouseWheel || (e.KeyModifiers & VirtualKeyModifiers.Shift) != 0;
        if (OverScrollable(e.OriginalSource as Microsoft.UI.Xaml.DependencyObject, horizontal)) return;
        // The event is marked handled only after OverScrollable has found no ScrollViewer that
        // could take it.
        e.Handled = true;

        if (horizontal)
        {
            if (!HasMusic) return;
            // A Shift-converted vertical delta is negated so its direction matches a real
            // horizontal wheel. For example, a vertical -120 with Shift becomes +120, which leads
            // to Next.
            var dx = pp.IsHorizontalMouseWheel ? step : -step;
            _hAcc += dx;
            // A skip needs 120 accumulated units and more than 450 ms since the last skip. Small
            // deltas add up: three trackpad events of 40 each reach the threshold. During the
            // cooldown the total keeps growing and is not reset.
            if (Math.Abs(_hAcc) >= 120 && Environment.TickCount64 - _lastSkip > 450)
            {
                _lastSkip = Environment.TickCount64;
                if (_hAcc > 0) _media.Next(); else _media.Previous();
                // The total is reset after each skip so the leftover of one gesture cannot trigger
                // a second skip.
                _hAcc = 0;
                Sounds.Play(Sfx.Tap);
                _blob.Bop(1.2f);
                if (_state == NotchState.Expanded && _page == Page.Media) Pop(ArtFrame);
                MarkTip("swipe");
            }
            return;
        }

        // Lautstärke: ein Rastschritt ≈ 2 %
        var cur = _volume.Get();
        // A negative reading means no volume is available, so nothing changes.
        if (cur < 0) return;
        // Each 120 units of delta move the volume by 0.02. A delta of -240 lowers it by 0.04, and
        // 0.99 plus one detent is clamped to 1.
        var next = Math.Clamp(cur + step / 120f * 0.02f, 0, 1);
        _volume.Set(next);
        ShowVolumeHud(next, next <= 0.001f);
        MarkTip("scroll");
    }

    // Windows-Lautstärke geändert – egal ob am Laptop oder über die Tastatur
    private volatile bool _lastMuted;

    /// <summary>
    /// Windows volume changes also show the HUD. Only the switch into mute counts as an edge, so
    /// repeated muted events are announced once.
    /// </summary>
    private void OnSystemVolume(bool muted, float level)
    {
        var edge = muted && !_lastMuted;
        _lastMuted = muted;
        // react is false while muted, so the HUD itself reacts only to loudness here. The mute
        // reaction comes from the delayed Shush below.
        ShowVolumeHud(muted ? 0 : level, muted, !muted);
        if (edge) Log.Info("Ton stumm geschaltet (außerhalb der Notch)");

        // Nur melden, wenn es „Ton aus" auch sagen darf
        if (!edge || !CanAnnounce) return;
        Toast("Ton aus", "", Mood.Idle, 2000);
        // The gesture is queued on the UI dispatcher 180 ms later so the toast appears first.
        _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
        {
            await Task.Delay(180);    // erst der Toast, dann die Geste
            _blob.Shush();
        });
    }

    /// <summary>
    /// Walks up the visual parents from the event source, stopping before Root. Returns true at the
    /// first ScrollViewer with more than half a pixel of scroll room on the wheel's axis. A null
    /// source gives false.
    /// </summary>
    private bool OverScrollable(DependencyObject? source, bool horizontal)
    {
        for (var d = source; d != null && d != Root; d = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(d))
            if (d is ScrollViewer sv && (horizontal ? sv.ScrollableWidth : sv.ScrollableHeight) > 0.5) return true;
        return false;
    }

    private void ShowVolumeHud(float level, bool muted, bool react = true)
    {
        // The glyph depends on mute first, then on level bands below 0.34, below 0.67 and above.
        var glyph = muted ? "\uE74F" : level < 0.34f ? "\uE993" : level < 0.67f ? "\uE994" : "\uE995";
        CompactVolumeGlyph.Text = glyph;
        HeaderVolumeGlyph.Text = glyph;
        // The level from 0 to 1 is scaled onto fill tracks of 44 and 48 pixels.
        CompactVolumeFill.Width = 44 * level;
        HeaderVolumeFill.Width = 48 * level;
        // Layout and fade-ins run only when the HUD first appears. Later calls only update the
        // glyph and the fill.
        if (!_volumeHudOn)
        {
            _volumeHudOn = true;
            UpdateHeaderLayout();
            Motion.ElOpacity(CompactVolume, 1, 120);
            Motion.ElOpacity(HeaderVolume, 1, 120);
            RenderCompact();
        }
        // Stopping and restarting resets the timer interval, so the HUD stays up measured from the
        // latest change.
        _volumeHud.Stop();
        _volumeHud.Start();
        // Sehr laut oder stumm: der Blob reagiert – höchstens alle 4 s, außer der Zustand wechselt.
        var now = Environment.TickCount64;
        var loud = level > 0.95f;
        var mute = muted;
        // A reaction needs a level above 0.95 or mute, and a blob mood of Idle or Happy. Within 4
        // s it repeats only if the loud state flips. Two mutes 2 s apart react once, but a mute
        // followed by a loud level reacts twice.
        if (react && (loud || mute)
            && (loud != _lastVolumeLoud || now - _lastVolumeReaction > 4000)
            && _blob.Mood is Mood.Idle or Mood.Happy)
        {
            // While the blob scale is below .15, it reacts only in slim mode and only when
            // ShowMochiBriefly succeeds. Returning here leaves the timestamps unchanged, so a
            // later call can try again.
            if (_blobScale < .15f && (!_slim || !ShowMochiBriefly(1900))) return;
            _lastVolumeReaction = now; _lastVolumeLoud = loud;
            if (loud) _blob.CoverEars(); else _blob.Shush();
        }
    }

    // Während der Lautstärke-Anzeige weichen Name, Privatsphäre- und Akkutext
    private void UpdateHeaderLayout()
    {
        HeaderVolume.Visibility = _volumeHudOn ? Visibility.Visible : Visibility.Collapsed;
        // The name is also hidden while the privacy indicator is visible. RenderPrivacy therefore
        // sets HeaderPrivacy visibility before it calls this method.
        SelfName.Visibility = _volumeHudOn || HeaderPrivacy.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        HeaderPrivacyText.Visibility = _volumeHudOn ? Visibility.Collapsed : Visibility.Visible;
        HeaderBatteryText.Visibility = _volumeHudOn ? Visibility.Collapsed : Visibility.Visible;
    }

    private void HideVolumeHud()
    {
        // The flag is cleared before UpdateHeaderLayout so the name, privacy and battery texts
        // come back.
        _volumeHudOn = false;
        UpdateHeaderLayout();
        Motion.ElOpacity(CompactVolume, 0, 200);
        Motion.ElOpacity(HeaderVolume, 0, 200);
        RenderCompact();
    }

    private void MiddleClick()
    {
        // Without music the middle click does nothing.
        if (!HasMusic) return;
        _media.PlayPause();
        Sounds.Play(Sfx.Tap);
        _blob.Bop(1.0f);
        MarkTip("middle");
    }

    // Der Blob hüpft im Takt: gleitender Mittelwert + Sperre von 300 ms
    private void OnBeat(float level)
    {
        // The new level counts 8 % and the previous average 92 %.
        _beatAvg = _beatAvg * .92f + level * .08f;  // langsamer Mittelwert
        var now = Environment.TickCount64;
        // A beat is a level above .12 and 35 % above the average. With an average of .2, a level
        // of .3 beats the threshold of .27, and the bop strength is .3 / .2 = 1.5.
        if (level > .12f && level > _beatAvg * 1.35f && now - _lastBeat > 300)
        {
            _lastBeat = now;
            // The lockout starts even when the blob is too small or the notch is not expanded.
            if (_blobScale > .2f && _state == NotchState.Expanded)
                _blob.Bop(level / Math.Max(.1f, _beatAvg));
        }
    }

    private void RenderPrivacy()
    {
        var cam = _privacy.Camera; var mic = _privacy.Microphone;
        var any = cam || mic;
        // One colour is used whenever the camera is on, alone or with the mic. The other is used
        // for the mic alone.
        var brush = new SolidColorBrush(cam ? Color.FromArgb(255, 48, 209, 88) : Color.FromArgb(255, 255, 159, 10));
        PrivacyDot.Fill = brush; HeaderPrivacyDot.Fill = brush;
        PrivacyDot.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        HeaderPrivacy.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        UpdateHeaderLayout();
        // The text names the app that uses the device. It is empty when neither device is active.
        HeaderPrivacyText.Text = cam && mic ? "Kamera & Mikro · " + _privacy.CameraApp
            : cam ? "Kamera · " + _privacy.CameraApp
            : mic ? "Mikrofon · " + _privacy.MicApp : "";
        // The dot's accessible name mirrors the header text.
        AutomationProperties.SetName(PrivacyDot, HeaderPrivacyText.Text);
        if (any) Pop(PrivacyDot);
        // The microphone state is passed on every time this method renders.
        OnMicrophone(mic);
    }

    /// <summary>
    /// A link URI with an optional title. The clipboard handler builds one without a title.
    /// </summary>
    private readonly record struct DroppedLink(Uri Uri, string? Title);
}
