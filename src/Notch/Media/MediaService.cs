using Windows.Foundation;
using Windows.Media.Control;
using Microsoft.UI.Dispatching;
using Notch.Core;
using Notch.Native;
using Notch.Shell;

namespace Notch.Media;

/// <summary>
/// Current media via the system's transport sessions.
/// Every source gets its own track; control goes to the one the user picked (or to the
/// automatic choice).
///
/// When nothing is left to show, the island holds the last glance for ~2.5 s before it clears.
///
/// Source changes come as events, but a source can appear a moment before its playback
/// state. A source gets re-read on its metadata event: if it turns out to play, it counts
/// as the most recently started one.
/// </summary>
internal sealed class MediaService
{
    private GlobalSystemMediaTransportControlsSessionManager? _mgr;
    private GlobalSystemMediaTransportControlsSession? _session;            // the session we publish and control
    private GlobalSystemMediaTransportControlsSession? _pinned;             // manual Source switch; null = automatic
    private long _pinnedAt;                                                 // activity rank at the switch
    private readonly DispatcherQueue _ui;
    private int _refreshQueued;
    private int _revision;                                                  // bumped by every event; lets long refreshes notice they are stale

    // How recently each source was started by the user. Keyed by the session object's
    // identity: two simultaneous sessions may share an AppUserModelId, so pointer
    // equality is the only comparison that never merges them.
    private readonly Dictionary<nint, (GlobalSystemMediaTransportControlsSession Session, bool Playing, long Activity)> _known = [];
    private readonly Dictionary<nint, Action> _unhook = [];
    private long _activityOrder;

    /// <summary>Every source that reported in, so any of them can be shown and driven.</summary>
    public IReadOnlyList<NowPlaying> Sources { get; private set; } = [];

    public NowPlaying? Current { get; private set; }
    public bool IsAutomatic => _pinned is null;

    public event Action<NowPlaying?>? Changed;

    // A source the user just paused stays the player until another one starts. A toggle
    // the player has not reflected yet is shown as requested for a short while.
    private GlobalSystemMediaTransportControlsSession? _held;
    private long _heldAt;
    private nint _expectKey;
    private bool _expectPlaying;
    private long _expectUntil;

    // A source going away mid-glance should not blank the panel: the island holds on for
    // a moment and asks once more after the hold.
    private long _emptySince;
    private readonly DispatcherQueueTimer _emptyTimer;

    // A browser title we already resolved, so the correction log line does not repeat every refresh.
    private string? _lastCorrection;

    public MediaService(DispatcherQueue ui)
    {
        _ui = ui;
        _emptyTimer = ui.CreateTimer();
        _emptyTimer.IsRepeating = false;
        // This is deliberately longer than the 2500 ms hold in PublishEmpty, so the re-ask after
        // the hold always finds the hold expired.
        _emptyTimer.Interval = TimeSpan.FromMilliseconds(2600);
        _emptyTimer.Tick += (_, _) => QueueRefresh(0);
    }

    public async Task StartAsync()
    {
        try
        {
            _mgr = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            _mgr.SessionsChanged += (_, _) => QueueRefresh(60);
            _mgr.CurrentSessionChanged += (_, _) => QueueRefresh(60);
            QueueRefresh(60);
        }
        catch (Exception ex) { Log.Error("Media start", ex); }
    }

    /// <summary>Coalesces refresh requests; event storms collapse into one pass.</summary>
    private void QueueRefresh(int delayMs = 60)
    {
        // The revision is bumped before the queued check, so a pass already running sees the
        // change even when this call returns early.
        Interlocked.Increment(ref _revision);   // whatever was in flight is stale now
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 1)
            return;
        if (!_ui.TryEnqueue(async () =>
            {
                // This starts at -1, so a pass that never read the revision counts as stale in the
                // finally block.
                var seen = -1;
                try
                {
                    await Task.Delay(delayMs);
                    // An event that landed while the refresh ran must not be lost: run
                    // again until a pass finishes without a newer event.
                    do
                    {
                        seen = Volatile.Read(ref _revision);
                        await RefreshAsync(seen);
                    }
                    while (seen != Volatile.Read(ref _revision));
                }
                finally
                {
                    // The flag is cleared before the last revision check. An event that raced in
                    // after the loop was rejected by the flag, but it still bumped the revision
                    // and gets picked up here.
                    Interlocked.Exchange(ref _refreshQueued, 0);
                    // An event that arrived after the last check still gets its own pass.
                    if (seen != Volatile.Read(ref _revision))
                        QueueRefresh();
                }
            }))
        {
            // The dispatcher refused the work item. Releasing the flag keeps later events from
            // being blocked for good.
            Interlocked.Exchange(ref _refreshQueued, 0);
        }
    }

    // ------------------------------------------------------------------

    /// <summary>Stable identity of a session object (the WinRT object's native pointer).</summary>
    private static nint Key(GlobalSystemMediaTransportControlsSession s) => ((WinRT.IWinRTObject)s).NativeObject.ThisPtr;

    /// <summary>Records a session and wires its events exactly once per object.</summary>
    private void Track(GlobalSystemMediaTransportControlsSession s)
    {
        var key = Key(s);
        var playing = IsPlaying(s);

        if (_known.TryGetValue(key, out var old))
        {
            // The rank only moves when a source goes from paused to playing. A source that keeps
            // playing keeps its place.
            _known[key] = (s, playing, playing && !old.Playing ? ++_activityOrder : old.Activity);
            return;
        }

        Hook(s);
        // A source first seen while paused gets rank 0, below every source that was started.
        _known[key] = (s, playing, playing ? ++_activityOrder : 0);
    }

    /// <summary>Wires a session's events and remembers how to drop them when the session disappears.</summary>
    private void Hook(GlobalSystemMediaTransportControlsSession s)
    {
        TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs> metadata = (_, _) =>
            _ui.TryEnqueue(() =>
            {
                // This runs on the UI queue like every other access to _known. The lookup keeps an
                // event arriving after the session was dropped from adding it back.
                var key = Key(s);
                if (_known.TryGetValue(key, out _) && IsPlaying(s))
                    _known[key] = (s, true, ++_activityOrder);
                QueueRefresh();
            });
        TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs> playback =
            (_, _) => QueueRefresh();
        TypedEventHandler<GlobalSystemMediaTransportControlsSession, TimelinePropertiesChangedEventArgs> timeline =
            (_, _) => QueueRefresh(150);

        s.MediaPropertiesChanged += metadata;
        s.PlaybackInfoChanged += playback;
        s.TimelinePropertiesChanged += timeline;
        _unhook[Key(s)] = () =>
        {
            s.MediaPropertiesChanged -= metadata;
            s.PlaybackInfoChanged -= playback;
            s.TimelinePropertiesChanged -= timeline;
        };
    }

    /// <summary>
    /// Any failure reading the playback info counts as not playing.
    /// </summary>
    private static bool IsPlaying(GlobalSystemMediaTransportControlsSession s)
    {
        try
        {
            var status = s.GetPlaybackInfo()?.PlaybackStatus;
            return status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        }
        catch { return false; }
    }

    // ------------------------------------------------------------------

    private async Task RefreshAsync(int revision)
    {
        if (_mgr is null) return;
        try
        {
            var sessions = _mgr.GetSessions().ToList();

            // Drop sources that closed and unhook their events.
            var alive = sessions.Select(Key).ToHashSet();
            // The keys are copied first, because removing from the dictionary while enumerating it
            // would throw.
            foreach (var key in _known.Keys.Where(k => !alive.Contains(k)).ToList())
            {
                _known.Remove(key);
                if (_unhook.Remove(key, out var unhook)) unhook();
            }
            foreach (var s in sessions) Track(s);
            // The pin lapses when its session closes, or when it is paused and a source started
            // after the switch is playing.
            if (_pinned is not null && !alive.Contains(Key(_pinned))) _pinned = null;
            if (_pinned is not null && !IsPlaying(_pinned) && _known.Values.Any(k => k.Playing && k.Activity > _pinnedAt))
                _pinned = null;
            // The hold ends the same way, measured against the rank at the pause.
            if (_held is not null && (!alive.Contains(Key(_held)) || _known.Values.Any(k => k.Playing && k.Activity > _heldAt)))
                _held = null;

            var picked = Pick(sessions);
            if (picked is null)
            {
                _session = null;
                Sources = [];
                PublishEmpty();
                return;
            }

            var list = new List<NowPlaying>();
            NowPlaying? current = null;
            List<string>? winTitles = null;         // open browser windows, for correcting stale titles
            foreach (var s in sessions)
            {
                var props = await s.TryGetMediaPropertiesAsync();
                // Any event during the await makes this pass stale. It returns without publishing,
                // and the loop in QueueRefresh runs it again.
                if (revision != Volatile.Read(ref _revision)) return;

                var playback = s.GetPlaybackInfo();
                var timeline = s.GetTimelineProperties();

                // A session without a title still takes part in Pick, which is why current can end
                // up null below.
                if (props is null || string.IsNullOrWhiteSpace(props.Title)) continue;

                // Some sources report impossible numbers; never hand those to the UI.
                var length = timeline is null ? TimeSpan.Zero : timeline.EndTime - timeline.StartTime;
                // A bogus length is shown as unknown (zero). For example, EndTime before
                // StartTime, or more than 24 h.
                if (length < TimeSpan.Zero || length > TimeSpan.FromHours(24)) length = TimeSpan.Zero;

                var positionAt = timeline?.LastUpdatedTime ?? DateTimeOffset.Now;
                // A timestamp before 2000, or more than a minute ahead, is replaced by now so the
                // live position does not jump.
                if (positionAt.Year < 2000 || positionAt > DateTimeOffset.Now.AddMinutes(1))
                    positionAt = DateTimeOffset.Now;

                var position = timeline?.Position ?? TimeSpan.Zero;
                if (position < TimeSpan.Zero) position = TimeSpan.Zero;

                var title = props.Title.Trim();
                var artist = !string.IsNullOrWhiteSpace(props.Artist) ? props.Artist! : props.AlbumArtist ?? "";
                var album = props.AlbumTitle;
                var app = s.SourceAppUserModelId ?? "";
                var playing = playback?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;

                // A source that reports no thumbnail on this pass (some do) keeps the last
                // one for the same track.
                var thumb = props.Thumbnail
                    ?? (Current?.AppId == s.SourceAppUserModelId && Current?.Title == title ? Current.Thumbnail : null);

                var item = new NowPlaying(
                    Title: title, Artist: artist, Album: album, AppId: app, IsPlaying: playing,
                    Position: position, Duration: length, PositionTakenAt: positionAt, Thumbnail: thumb,
                    CanPrev: playback?.Controls?.IsPreviousEnabled ?? true,
                    CanNext: playback?.Controls?.IsNextEnabled ?? true,
                    SourceCount: sessions.Count,
                    IsVideo: props.PlaybackType == Windows.Media.MediaPlaybackType.Video);

                // Play/pause right after a press: show what we asked for until the source
                // answers, or until the expectation times out.
                if (_expectKey != 0 && Key(s) == _expectKey)
                {
                    // A source that never confirms the toggle reverts to its reported state after
                    // the 1500 ms window.
                    if (item.IsPlaying == _expectPlaying || Environment.TickCount64 > _expectUntil)
                    {
                        _expectKey = 0;
                    }
                    else if (Current is { } prev)
                    {
                        // The position from the current glance is carried over, so the bar does
                        // not jump while the requested state is shown.
                        item = item with { IsPlaying = _expectPlaying, Position = prev.LivePosition, PositionTakenAt = DateTimeOffset.Now };
                    }
                }

                // A browser session may report a stale title; correct it from the open windows.
                if (MediaPolicy.IsBrowserApp(item.AppId))
                {
                    // Window titles are read at most once per pass, and only if a browser session
                    // is present.
                    winTitles ??= BrowserWindows.Titles();
                    var focus = GameDetector.WindowTitle(Win32.GetForegroundWindow());
                    if (MediaPolicy.CorrectBrowserTitle(item.AppId, item.Title, winTitles, focus) is { } fixedTitle)
                    {
                        if (_lastCorrection != fixedTitle.Title)
                        {
                            _lastCorrection = fixedTitle.Title;
                            Log.Info($"Medientitel korrigiert: „{item.Title}“ → „{fixedTitle.Title}“ ({fixedTitle.Artist})");
                        }
                        // The artwork and album belonged to the stale title, so they are dropped
                        // with it.
                        item = item with { Title = fixedTitle.Title, Artist = fixedTitle.Artist, Album = null, Thumbnail = null, IsVideo = true };
                    }
                }

                list.Add(item);
                if (Key(s) == Key(picked)) current = item;
            }

            // This is the final stale check, so Sources and Current are never published from an
            // outdated pass.
            if (revision != Volatile.Read(ref _revision)) return;
            Sources = list;

            if (current is null)
            {
                // The picked player has no metadata: clear the glance only if the player changed.
                if (_session is not null && Key(_session) != Key(picked))
                {
                    Current = null;
                    Changed?.Invoke(null);
                }
                _session = picked;
                PublishEmpty();
                return;
            }

            _session = picked;
            _emptySince = 0;          // back to normal: the next gap gets its own hold
            _emptyTimer.Stop();
            Current = current;
            Changed?.Invoke(current);
        }
        catch (Exception ex)
        {
            Log.Warn("Media refresh: " + ex.Message);
        }
    }

    /// <summary>
    /// Keeps the last glance for a moment before clearing it, and re-asks once shortly
    /// after going empty - by then the player that was switched to has usually started.
    /// </summary>
    private void PublishEmpty()
    {
        // The first empty call starts the hold and the timer. The timer's refresh comes after 2500
        // ms, so a second empty call clears the glance. Any non-empty refresh in between resets
        // the hold.
        if (Current is null) return;                 // nothing showing, nothing to hold

        var now = Environment.TickCount64;
        if (_emptySince == 0)
        {
            _emptySince = now;
            _emptyTimer.Start();
            return;                                  // start the hold
        }
        if (now - _emptySince < 2500) return;        // mid-glance; keep showing
        _emptySince = 0;                             // glance is over; clear for real
        Current = null;
        Changed?.Invoke(null);
    }

    /// <summary>
    /// Browser sources may take their title from the focused window, so they are re-read
    /// when the foreground window changes.
    /// </summary>
    public void ForegroundChanged()
    {
        if (Sources.Any(s => MediaPolicy.IsBrowserApp(s.AppId)))
            QueueRefresh(120);
    }

    public bool SwitchSource()
    {
        if (_mgr is null) return false;
        var sessions = _mgr.GetSessions().ToList();
        if (sessions.Count < 2 || _session is null) return false;

        var idx = sessions.FindIndex(s => Key(s) == Key(_session));

        // Cycles through the sessions. With three sessions, a pinned current at index 2 returns to
        // automatic, while an unpinned current at index 2 pins index 0. If the current session is
        // not in the list, idx is -1 and the first session is pinned.
        _pinned = _pinned is not null && idx == sessions.Count - 1 ? null : sessions[(idx + 1) % sessions.Count];
        // The pin records the activity counter at the switch. A source started afterwards ranks
        // above it, so it can take over once the pinned source is paused.
        _pinnedAt = _activityOrder;
        // Re-read right away so the island reflects the switch.
        QueueRefresh(0);
        return true;
    }

    public async void PlayPause()
    {
        var session = _session;
        if (session is null) return;
        var wasPlaying = Current?.IsPlaying ?? IsPlaying(session);
        _expectKey = Key(session);
        _expectPlaying = !wasPlaying;
        _expectUntil = Environment.TickCount64 + 1500;
        // A source paused by the user is held as the player. Pick uses it until another source
        // starts with a higher rank.
        if (wasPlaying) { _held = session; _heldAt = _activityOrder; }
        else _held = null;
        try { await session.TryTogglePlayPauseAsync(); } catch { }
        // The second refresh lands after the 1500 ms expectation has lapsed, so the real state
        // gets shown even if no event arrives.
        QueueRefresh(200);
        QueueRefreshLater(1600);
    }

    private void QueueRefreshLater(int ms)
    {
        _ui.TryEnqueue(async () => { await Task.Delay(ms); QueueRefresh(0); });
    }

    public async void Next()
    {
        if (_session is { } session)
            try { await session.TrySkipNextAsync(); } catch { }
        QueueRefresh(300);
    }

    public async void Previous()
    {
        if (_session is { } session)
            try { await session.TrySkipPreviousAsync(); } catch { }
        QueueRefresh(300);
    }

    public async void Seek(TimeSpan pos)
    {
        if (_session is { } session)
            try { _ = await session.TryChangePlaybackPositionAsync(pos.Ticks); } catch { }
    }

    /// <summary>
    /// The source the island should follow, chosen by the policy from every known source,
    /// given the pinned (or held) source and the manager's own current session.
    /// </summary>
    private GlobalSystemMediaTransportControlsSession? Pick(List<GlobalSystemMediaTransportControlsSession> sessions)
    {
        var manager = _mgr?.GetCurrentSession();
        var candidates = _known.Select(k => new MediaPolicy.Candidate(k.Key, k.Value.Playing, k.Value.Activity)).ToList();
        // A pin takes precedence over a held source. A key of 0 means none.
        var chosen = MediaPolicy.Select(candidates,
            _pinned is not null ? Key(_pinned) : _held is not null ? Key(_held) : 0,
            manager is not null ? Key(manager) : 0);
        // This is null when the policy's choice is not among the sessions read in this pass.
        return sessions.FirstOrDefault(s => Key(s) == chosen);
    }

    /// <summary>
    /// Weighted average colour of the artwork: saturation and brightness weight each pixel,
    /// so vivid colour wins over white and dark padding. A near-grey result becomes a light
    /// grey. Returns null if the image can't be read.
    /// </summary>
    public static async Task<Windows.UI.Color?> AccentFromThumbnailAsync(Windows.Storage.Streams.IRandomAccessStreamReference thumb)
    {
        try
        {
            using var stream = await thumb.OpenReadAsync();
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            var tiny = new Windows.Graphics.Imaging.BitmapTransform
            {
                ScaledWidth = 24, ScaledHeight = 24,
                InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant,
            };
            var frame = await decoder.GetPixelDataAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Straight,
                tiny, Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
                Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);

            var px = frame.DetachPixelData();
            double rs = 0, gs = 0, bs = 0, wsum = 0;
            // The pixel data is Bgra8, so blue comes first. The bound skips any trailing partial
            // pixel.
            for (var i = 0; i + 3 < px.Length; i += 4)
            {
                var b2 = px[i] / 255.0; var g2 = px[i + 1] / 255.0; var r2 = px[i + 2] / 255.0;
                var max = Math.Max(r2, Math.Max(g2, b2));
                var min = Math.Min(r2, Math.Min(g2, b2));
                var sat = max <= 0 ? 0 : (max - min) / max;
                // A white or black pixel weighs 0.05, while pure red (sat 1, max 1) weighs 1.05,
                // about 21 times as much. Because every pixel weighs more than zero, wsum is zero
                // only for an empty image.
                var w = 0.05 + sat * sat * max;
                rs += r2 * w; gs += g2 * w; bs += b2 * w; wsum += w;
            }
            if (wsum <= 0) return null;
            rs /= wsum; gs /= wsum; bs /= wsum;

            var (h, s2, v) = ToHsv(rs, gs, bs);
            // The saturation is boosted and capped, and the brightness floored. For example, s 0.5
            // becomes 0.575, and v 0.4 becomes 0.78.
            s2 = Math.Clamp(s2 * 1.15, 0.0, 0.85);
            v = Math.Clamp(Math.Max(v, 0.78), 0.0, 1.0);
            // Below 0.12 saturation the hue is noise, so the result becomes a fixed light grey.
            if (s2 < 0.12) { s2 = 0; v = 0.86; }
            var (rr, gg, bb) = FromHsv(h, s2, v);
            // Every channel is in 0..1, so the truncating cast stays within 0..255.
            return Windows.UI.Color.FromArgb(255, (byte)(rr * 255), (byte)(gg * 255), (byte)(bb * 255));
        }
        catch (Exception ex) { Log.Warn("Akzentfarbe: " + ex.Message); return null; }
    }

    private static (double H, double S, double V) ToHsv(double r, double g, double b)
    {
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        double d = max - min, h = 0;
        if (d > 0)
        {
            // The remainder can be negative here. It is brought into 0..360 after scaling by 60.
            if (max == r) h = ((g - b) / d) % 6;
            else if (max == g) h = (b - r) / d + 2;
            else h = (r - g) / d + 4;
            h *= 60; if (h < 0) h += 360;
        }
        return (h, max == 0 ? 0 : d / max, max);
    }

    private static (double R, double G, double B) FromHsv(double h, double s, double v)
    {
        double c = v * s, x = c * (1 - Math.Abs((h / 60) % 2 - 1)), m = v - c;
        var (r, g, b) = h < 60 ? (c, x, 0.0) : h < 120 ? (x, c, 0.0) : h < 180 ? (0.0, c, x)
                      : h < 240 ? (0.0, x, c) : h < 300 ? (x, 0.0, c) : (c, 0.0, x);
        return (r + m, g + m, b + m);
    }
}
