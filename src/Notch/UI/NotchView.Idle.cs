/*
 * Tracks how long the user has been away from keyboard and mouse and drives the blob's idle
 * behaviour from it. InitSmart wires the service events and creates the timers; the repeating idle
 * timer then calls CheckIdle, which shows break reminders and random idle moments, puts the blob
 * to sleep and wakes it again. Sleep state lives in _sleeping, _sleptAt and _lockedAt, which
 * OnSessionLock shares, so a locked session stays asleep until unlock and every wake goes through
 * Wake. InitSmart must run before any of the timer fields is used.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Notch.Core;
using Notch.Media;
namespace Notch.UI;

public sealed partial class NotchView
{
    // ─────────────────────────────────────────────────────────
    // Leerlaufzeit
    // ─────────────────────────────────────────────────────────
    private static uint IdleMs()
    {
        // GetLastInputInfo requires cbSize to hold the struct size before the call.
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // If the call fails, the user counts as active (0 ms idle).
        if (!GetLastInputInfo(ref info)) return 0;
        // Both values are 32-bit millisecond tick counts, so unsigned subtraction stays correct
        // when the counter wraps: last input at 4294967000 and now at 200 gives 496 ms.
        return (uint)Environment.TickCount - info.dwTime;
    }

    // ─────────────────────────────────────────────────────────
    // Dienste: Sprache, Privatsphäre, Downloads, Zwischenablage, Timer
    // ─────────────────────────────────────────────────────────
    private void InitSmart()
    {
        _volume = new VolumeService();
        _lastMuted = _volume.IsMuted();
        // Volume changes are queued onto the UI dispatcher before they touch the view, and
        // watching starts only after the handler is attached.
        _volume.ChangedExternally += (muted, level) =>
            _ui.TryEnqueue(() => Safe(() => OnSystemVolume(muted, level)));
        _volume.Watch();

        _privacy = new PrivacyWatcher(_ui);
        _privacy.Changed += () => Safe(RenderPrivacy);

        // If the receive folder or the watcher fails, the error is only logged and the rest of the
        // setup still runs.
        try
        {
            _downloads = new DownloadWatcher(_settings.ResolveReceiveFolder(), _ui);
            _downloads.Finished += p => Safe(() => OnDownloadFinished(p));
        }
        catch (Exception ex)
        {
            Log.Warn("Downloads: " + ex.Message);
        }

        // Clipboard watching is skipped only when NOTCH_DIAG contains noclip; an unset variable
        // yields null, which is not true, so the watcher is attached by default.
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Contains("noclip") != true)
            ClipboardWatcher.Attach(_win.Hwnd, (kind, data) => Safe(() => OnClipboard(kind, data)));

        // Text and device events from the local service are queued onto the UI dispatcher, like
        // volume changes.
        _ls.Server.TextReceived += (from, text) =>
            _ui.TryEnqueue(() => Safe(() => OnTextReceived(from, text)));
        _ls.DevicesChanged += () => _ui.TryEnqueue(() => Safe(OnDevicesMaybeArrived));

        Root.PointerWheelChanged += (_, e) => Safe(() => OnWheel(e));
        Root.PointerReleased += (_, e) => Safe(() => OnRootReleased(e));

        // Every timer ticks on the UI dispatcher, and its action runs through Safe.
        DispatcherQueueTimer NewTimer(int ms, Action a, bool repeat)
        {
            DispatcherQueueTimer timer = _ui.CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(ms);
            timer.IsRepeating = repeat;
            timer.Tick += (_, _) => Safe(a);
            return timer;
        }

        // Intervals: idle check every 15 s, breathing every 5.2 s (acts only while asleep), and
        // one-shot timers for hiding the volume HUD after 1.3 s and for detecting a 450 ms
        // press-and-hold.
        _idleTimer = NewTimer(15000, CheckIdle, true);
        _idleTimer.Start();
        _breathTimer = NewTimer(5200, () => { if (_sleeping) _blob.Breathe(); }, true);
        _volumeHud = NewTimer(1300, HideVolumeHud, false);
        _holdTimer = NewTimer(450, OnHold, false);
        RenderPrivacy();
    }

    private void CheckIdle()
    {
        uint idle = IdleMs();
        if (_sleeping)
        {
            // While asleep, only fresh input (under 1.5 s idle) wakes the blob, and never while
            // the session is locked; unlocking wakes it through OnSessionLock instead.
            if (idle < 1500 && _lockedAt == 0) Wake();
            return;
        }

        // Playing media, a running timer, open input, a pending job, request or question, or a
        // non-collapsed notch all count as busy.
        bool busy = _np?.IsPlaying == true
                    || TimerRunning || _inputOpen || _job is not null || _incoming is not null || _askTcs is not null
                    || _state != NotchState.Collapsed;
        long now = Environment.TickCount64;

        // Pausen-Erinnerung: 50 Minuten ununterbrochene Arbeit
        if (idle >= 300_000)
        {
            _activeSince = 0;
            _breakReminded = false;
        }
        else if (idle < 120_000)
        {
            // 3_000_000 ms is 50 minutes; the reminder fires once per streak, and while
            // fullscreen, busy or quick-editing it waits for a later check.
            if (_activeSince == 0) _activeSince = now;
            else if (!_breakReminded && now - _activeSince > 3_000_000 && !_fullscreen && !busy && !_quickEditing)
            {
                _breakReminded = true;
                _blob.Stretch();
                Toast("Kleine Pause?", "Du bist seit 50 Minuten dran – kurz strecken, Wasser trinken, Augen entspannen.", Mood.Happy, 6000);
            }
        }

        // Idle between 20 s and 170 s counts as a pause, which makes an idle moment likelier and
        // allows it sooner.
        TryIdleMoment(idle > 20_000 && idle < 170_000, busy, now, Random.Shared.NextDouble());

        // After 3 minutes idle and not busy, the blob yawns and 1.8 s later settles into sleep,
        // unless input has woken it in the meantime.
        if (idle > 180_000 && !busy)
        {
            _sleeping = true;
            _sleptAt = Environment.TickCount64;
            _blob.Yawn();
            _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
            {
                await Task.Delay(1800);
                if (!_sleeping) return;
                _blob.SetMood(Mood.Sleepy);
                int hour = DateTime.Now.Hour;
                if (hour >= 22 || hour < 6) _blob.Nightcap(true);
                _breathTimer.Start();
            });
            // While asleep the check runs every second, so wake-up follows input within about a
            // second.
            _idleTimer.Interval = TimeSpan.FromSeconds(1);
            return;
        }

        int h = DateTime.Now.Hour;
        // Between 23 and 5 o'clock an active user gets at most one yawn per 25 minutes, and only
        // with the notch collapsed and no fullscreen app.
        if (h >= 23 || h < 5)
        {
            if (idle < 10_000 && Environment.TickCount64 - _lastNightYawn > 1_500_000 && _state == NotchState.Collapsed && !_fullscreen)
            {
                _lastNightYawn = Environment.TickCount64;
                _blob.Yawn();
            }
        }
    }

    /// <summary>
    /// Cooldown is 150 s during a pause and 480 s otherwise, and the chance per call is 10 % or 4
    /// %. For example, in a pause with 200 s since the last moment, a roll of 0.07 passes both
    /// checks. The cooldown is consumed only when ShowMochiBriefly reports that it showed the blob.
    /// </summary>
    private void TryIdleMoment(bool pause, bool busy, long now, double roll)
    {
        if (busy || _fullscreen || _sleeping || _blob.Mood != Mood.Idle || _mouse.Picking) return;
        if (now - _lastIdleMoment <= (pause ? 150_000 : 480_000)) return;
        if (roll < (pause ? 0.1 : 0.04) && ShowMochiBriefly(5200))
        {
            _lastIdleMoment = now;
            _blob.IdleMoment(null);
        }
    }

    // ─────────────────────────────────────────────────────────
    // Sitzungssperre, Ruhezustand und Aufwachen
    // ─────────────────────────────────────────────────────────
    private void OnSessionLock(bool locked)
    {
        Log.Info(locked ? "PC gesperrt" : "PC entsperrt");
        if (locked)
        {
            // The lock time is recorded even when the blob is already asleep, which stops
            // CheckIdle from waking it before unlock.
            _lockedAt = Environment.TickCount64;
            if (_sleeping) return;
            // Locking puts the blob to sleep at once, without the yawn and delay used for idle
            // sleep.
            _sleeping = true;
            _sleptAt = _lockedAt;
            _blob.SetMood(Mood.Sleepy);
            int hour = DateTime.Now.Hour;
            if (hour >= 22 || hour < 6) _blob.Nightcap(true);
            _breathTimer.Start();
            _idleTimer.Interval = TimeSpan.FromSeconds(1);
            return;
        }
        // An unlock with no recorded lock is ignored.
        if (_lockedAt == 0) return;
        long away = Environment.TickCount64 - _lockedAt;
        _lockedAt = 0;
        Wake(away);
    }

    private void Wake(long unlockedAfter = -1)
    {
        // Returns when not asleep, so a repeated wake does nothing, not even the reminder check at
        // the end.
        if (!_sleeping) return;
        _sleeping = false;
        _breathTimer.Stop();
        _idleTimer.Interval = TimeSpan.FromSeconds(15);
        _blob.Nightcap(false);

        int hour = DateTime.Now.Hour;
        // Waking between 5 and 11 o'clock after more than 30 minutes of sleep: yawn first, then
        // stretch 1.7 s later unless the blob fell asleep again.
        if (hour >= 5 && hour < 11 && Environment.TickCount64 - _sleptAt > 1_800_000)
        {
            _blob.SetMood(Mood.Idle);
            _blob.Yawn();
            _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
            {
                await Task.Delay(1700);
                if (!_sleeping) _blob.Stretch();
            });
        }
        else
        {
            _blob.Stretch();
        }

        // unlockedAfter is -1 for an idle wake and the locked duration for an unlock.
        if (unlockedAfter >= 0)
        {
            // More than 20 minutes away gets the full welcome, unless one was shown less than 2
            // hours ago; otherwise 5 or more minutes gets a toast, and 2 or more a wave.
            bool greet = unlockedAfter > 1_200_000 && (DateTime.Now - _mem.LastGreeting).TotalHours >= 2;
            int minutes = (int)(unlockedAfter / 60_000);
            if (greet)
            {
                _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
                {
                    await Task.Delay(1500);
                    Welcome(true);
                });
            }
            else if (minutes >= 5 && !_fullscreen)
            {
                _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
                {
                    await Task.Delay(1500);
                    // Hours use integer division, so 135 minutes reads as over 2 hours.
                    Toast("Da bist du ja wieder!",
                        minutes >= 60 ? $"Über {minutes / 60} Std. weg – schön, dass du da bist." : $"{minutes} Minuten weg – schön, dass du da bist.",
                        Mood.Happy, 2800);
                    _blob.Wave();
                });
            }
            else if (minutes >= 2)
            {
                _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
                {
                    await Task.Delay(1500);
                    _blob.Wave();
                });
            }
        }
        else if (Environment.TickCount64 - _sleptAt > 2_700_000)
        {
            _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
            {
                await Task.Delay(900);
                Welcome(true);
            });
        }
        else if (Environment.TickCount64 - _sleptAt > 600_000)
        {
            _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
            {
                await Task.Delay(900);
                _blob.Wave();
            });
        }

        // Due reminders are checked on every wake that passes the early return.
        FireDueReminders();
    }
}
