/*
 * Runs the notch's state machine and routes pointer input into it. Go switches among Compact,
 * Expanded, Activity and Drop: it clears leftover edit, speech and timer state, resizes the shape,
 * cross-fades the panels, and then refreshes blob placement, hit region, meter timer and window
 * visibility. Mouse-hook callbacks and XAML pointer handlers update _hover, _dragAttract and
 * _downY, and arm the hover, leave, dismiss and drag-leave timers, whose callbacks call Go again.
 * Inside Expanded, SwitchPage and ShowPage keep exactly one page visible and render it. Media
 * updates store the current track and accent colour, which drive the music page, the bars and the
 * glow.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Point = Windows.Foundation.Point;
using Notch.Core;
using Notch.Media;

namespace Notch.UI
{
    public sealed partial class NotchView
    {
        // ── Zustände ─────────────────────────────────────────────────────

        private void Go(NotchState s, bool immediate = false)
        {
            // While _enrolling is set, any request other than Activity is ignored, so timers,
            // clicks or fullscreen changes cannot close the setup flow.
            if (_enrolling && s != NotchState.Activity)
                return;                                 // einrichtung bleibt offen
            // Quick-edit and chat-edit only exist in Expanded, so any other target ends them,
            // passing false, before the state changes.
            if (s != NotchState.Expanded && _quickEditing) EndQuickEdit(false);
            if (s != NotchState.Expanded && _chatEditing)  EndChatEdit(false);
            // The convert ring belongs to the Drop state only.
            if (s != NotchState.Drop && _ringKind != ConvertKind.None) HideConvertRing();
            // The previous state is captured before _state is overwritten; the later branches use
            // it to pick animation curves, fade delays and sounds.
            var oldState = _state;
            // Die kurzen Statusmimiken nach dem Verlassen der Aktivität nicht
            // festhängen lassen: hier geht die Mimik zu Idle.
            if (oldState == NotchState.Activity && s != NotchState.Activity
                && (_blob.Mood is Mood.Ask or Mood.Sad
                    || (_blob.Mood == Mood.Busy && _job == null && _incoming == null)))
                _blob.SetMood(Mood.Idle);
            _state = s;
            if (s != NotchState.Activity)
            {
                // Leaving Activity resets the per-activity flags so the next activity starts
                // without a leftover bubble, hidden Mochi or device art.
                StopSpeech();
                _speechBubble = false;
                _hideMochiInActivity = false;
                DeviceArtHost.Visibility = Visibility.Collapsed;
            }
            // The hover timer survives only a Compact-to-Compact call while hovered, because
            // OnMouse reissues Go(Compact) on hover entry and must not cancel the pending
            // auto-open.
            _leaveTimer.Stop();
            if (s != NotchState.Compact || !_hover) _hoverTimer.Stop();
            if (s != NotchState.Activity) _dismissTimer.Stop();
            // Ladeanzeige beim Öffnen beenden
            if (s != NotchState.Compact && _chargePulse)
            {
                // The charge pulse shows the battery percentage only in Compact, so any other
                // state hides it and redraws the battery.
                _chargePulse = false;
                CompactBatteryPercent.Visibility = Visibility.Collapsed;
                RenderBattery();
            }
            switch (s)
            {
                case NotchState.Compact:
                    // Snappy is used when Compact is re-entered to reshape for hover; a real
                    // collapse from another state uses the Collapse curve.
                    var appear = oldState == NotchState.Compact ? Motion.Snappy
                                                               : Motion.Collapse;
                    // Aus einer Aktivität heraus blendet diese kurz aus, bevor
                    // sich die Kapsel zusammenzieht.
                    var holdBlob = oldState == NotchState.Activity
                        && Activity.IsHitTestVisible && !immediate && !Motion.Reduced ? 70 : 0;
                    // holdBlob is 70 ms only when leaving a still hit-testable Activity with
                    // animation allowed; Activity then fades first, and the same delay is passed
                    // to Resize, stored in _blobDelayOnce and added to the Compact fade-in.
                    if (holdBlob > 0)
                    {
                        Motion.Disappear(Activity, holdBlob);
                        _blobDelayOnce = holdBlob;
                    }

                    // Hover enlarges each variant, e.g. normal mode grows from CompactW×30 with 11
                    // to CompactW+10×32 with 12, and fullscreen grows from 120×4 to 150×7.
                    if (_fullscreen)
                        { Resize(_hover ? 150 : 120, _hover ? 7 : 4, 3.5f, appear, immediate, holdBlob); }
                    else if (Slim)
                    { Resize(_hover ? 176 : 160, _hover ? 9 : 6, _hover ? 4.5f : 3.0f,
                             appear, immediate, holdBlob); }
                    else
                        Resize(CompactW + (_hover ? 10 : 0), 30 + (_hover ? 2 : 0),
                        11 + (_hover ? 1 : 0), appear, immediate, holdBlob);
                    // The content width stays at CompactW even while the hovered shape is 10
                    // wider.
                    Compact.Width = CompactW;

                    // Compact content is visible only in normal mode; its fade-in delay is 0 when
                    // already compact, otherwise 120 plus holdBlob, e.g. 190 ms when coming from
                    // Activity.
                    Show(Compact, !_fullscreen && !Slim, oldState == NotchState.Compact ? 0 : 120 + holdBlob);
                    Show(Expanded, false, 40);
                    Show(Activity, false, 40);
                    Show(DropTarget, false, 40);

                    RenderCompact();
                    GlowTo(0);
                    // Close sound and tip only follow a real, animated transition, and the tip
                    // only after closing Expanded.
                    if (oldState != NotchState.Compact && !immediate)
                    {
                        Sounds.Play(Sfx.Close);
                        if (oldState == NotchState.Expanded) MaybeShowTip();
                    }
                    // Only a collapse from Expanded schedules unloading of the heavy page content.
                    if (oldState == NotchState.Expanded) ReleaseHeavyViews();
                    break;

                case NotchState.Expanded:
                    // The Music page is not reopened when nothing is playing; Start is used
                    // instead.
                    if (!HasMusic && _page == Page.Music) _page = Page.Start;
                    Resize(560, 184, 32, Motion.Expand, immediate);
                    Show(Compact, false, 40);
                    Show(Activity, false, 40);
                    Show(DropTarget, false, 40);
                    // Coming from Activity or Drop, Expanded waits 120 ms so the other panel can
                    // fade first; from Compact it appears after 40 ms.
                    Show(Expanded, true, oldState is NotchState.Activity or NotchState.Drop ? 120 : 40);
                    ShowPage(_page, false);
                    // Only Compact to Expanded counts as an open with sound; returning from
                    // Activity or Drop is silent.
                    if (oldState == NotchState.Compact)
                    {
                        Sounds.Play(Sfx.Open);
                        CountOpen();
                    }
                    break;

                // This branch calls no Resize, so the shape keeps its current _target size.
                case NotchState.Activity:
                    Show(Compact, false, 40);
                    Show(Expanded, false, 40);
                    Show(DropTarget, false, 40);
                    // Activity fades in after 120 ms from Expanded or Drop, 150 ms from Compact,
                    // and 60 ms otherwise.
                    Show(Activity, true, oldState is NotchState.Expanded or NotchState.Drop ? 120
                                         : oldState == NotchState.Compact ? 150 : 60);
                    break;

                case NotchState.Drop:
                    Resize(560, 150, 32, Motion.Expand, immediate);
                    Show(Compact, false, 40);
                    Show(Expanded, false, 40);
                    Show(Activity, false, 40);
                    Show(DropTarget, true, 80);
                    // Drop always glows in a fixed green at full opacity.
                    GlowTo(1, Windows.UI.Color.FromArgb(255, 48, 209, 88));
                    break;
            }

            // These run after _state is set, because blob placement, hit region, meter timer and
            // visibility all read the new state.
            PlaceBlobForState(immediate);
            UpdateRegion();
            UpdateMeterTimer();
            UpdateWindowVisibility();
            // Beim Öffnen wieder nach oben holen.
            if (_fullscreen && s != NotchState.Compact && !_gameFullscreen) _win.ReassertTopmost();
            UpdatePopcorn();
        }

        /// <summary>
        /// Only the exact string "pure" matches.
        /// </summary>
        private bool Pure => _settings.Appearance == "pure";

        /// <summary>Oberflächen, die erst beim Öffnen gebraucht werden, nach dem Einklappen entladen.</summary>
        private void ReleaseHeavyViews() => _ui.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, async () =>
        {
            // Waiting 450 ms lets the fade-out finish; if the notch was reopened meanwhile the
            // content is kept, otherwise the dashboard stops and chat and clip rows are removed.
            await Task.Delay(450);                      // Ausblend-Animation zuerst
            if (_state is NotchState.Expanded) return;  // inzwischen wieder geöffnet
            StopDashboard();
            ChatList.Children.Clear();
            ClipsList.Children.Clear();
        });

        private void ApplyAppearance()
        {
            // Every setting other than "lively", including "pure", counts as showcase and calms
            // the blob, motion and sounds together.
            bool showcase = _settings.Appearance != "lively";
            _blob.Calm = showcase;                    // Showcase = ruhiger Mochi
            Motion.Calm = showcase;
            Sounds.Pro = showcase;
            // Showcase mode switches off the nightcap and popcorn extras.
            if (showcase) { _blob.Nightcap(false); _blob.StopPopcorn(); }  // das Extra kippt den Showcase-Stil
            Log.Info($"Erscheinungsbild: {_settings.Appearance}");
            // Passing true places the blob at once, so a running animation does not keep the old
            // calm setting.
            PlaceBlobForState(true);                  // eine noch laufende Animation abbrechen
        }

        private void PlaceBlobForState(bool immediate = false)
        {
            switch (_state)
            {
                case NotchState.Compact:
                    // Kompakt: mit Musik mittig, sonst links in der Kapsel.
                    float leftX = Cx - CompactW / 2f + 23f;
                    // In fullscreen or Slim the blob is placed with scale 0, so it is not shown.
                    if (_fullscreen || Slim) PlaceBlob(Cx, 2f, 0f, immediate, Motion.Snappy);
                    else if (IsMusicCompact)
                        PlaceBlob(Cx, 16f, 0.34f, immediate, Motion.Snappy);
                    else PlaceBlob(leftX, 15.5f, 0.34f, immediate, Motion.Collapse);
                    _blob.ShowGlow(false);
                    break;
                case NotchState.Expanded:
                    // The page order matters: Music, Mochi and the list pages are checked before
                    // the shelf fallback, so only the Files page reaches the shelf-count cases.
                    if (_page == Page.Music)
                        PlaceBlob(Cx, 23f, 0.40f, immediate);
                    else if (_page == Page.Mochi)
                        PlaceBlob(650, 68, 0.60f, immediate);   // rechts am Rand
                    else if (_page is Page.Notes or Page.Clips or Page.Stash or Page.Chat or Page.Dashboard or Page.Start)
                        PlaceBlob(Cx, 23f, 0.40f, immediate);   // ganz oben mittig
                    else if (_shelf.Count == 0)                 // leere Ablage – Mochi steht im Zentrum
                        PlaceBlob(Cx, 92f, 0.86f, immediate);
                    else
                        PlaceBlob(186, 70, 0.60f, immediate);   // Ablage belegt: Mochi in die linke Ecke
                    // The glow appears only on an empty Files page, matching the centred large
                    // blob.
                    _blob.ShowGlow(_page == Page.Files && _shelf.Count == 0);
                    break;
                case NotchState.Activity:
                    // Activity placement follows the current target scaled back by StateScale:
                    // e.g. W 400, H 100 and scale 1 give x = Cx - 158, y = 51 and blob scale 0.74,
                    // because the height exceeds 90.
                    PlaceBlob(Cx - _target.W / StateScale(_state) / 2f + 42f,
                              _target.H / StateScale(_state) / 2f + 1f,
                              _hideMochiInActivity ? 0f : _target.H / StateScale(_state) > 90f ? 0.74f : 0.6f,
                              immediate, Motion.Expand);
                    _blob.ShowGlow(false);
                    break;
                case NotchState.Drop:
                    // Drop shows the blob at full size with a bouncy motion and always glowing.
                    PlaceBlob(Cx, 64f, 1.0f, immediate, Motion.Bouncy);
                    _blob.ShowGlow(true);
                    break;
            }
        }

        private void Show(UIElement e, bool on, int delay = 40)
        {
            // An element counts as shown only when it is both Visible and hit-testable, and a call
            // that matches the current state animates nothing, so repeated Show calls are cheap.
            bool now = e.Visibility == Visibility.Visible && e.IsHitTestVisible;
            if (on && !now) Motion.Appear(e, delay, 0.94f, -6f);
            else if (!on && now) Motion.Disappear(e, 110);
        }

        private void UpdateRegion()
        {
            // While a drag is pulled towards the notch, a wide 600 by 140 field catches it,
            // replacing the normal shape.
            if (_dragAttract)                               // Ziehen-Feld vergrößern
            { _win.SetHitShape(Cx, 600, 140, 0, 0); return; }

            var (w, h, r) = _target;
            // Peek keeps at least a 3-unit strip clickable even when the target height is smaller.
            if (Peek) h = Math.Max(h, 3);                   // ein Streifen bleibt klickbar
            if (_animating)
            {
                // Während einer Zustandsanimation die größere der beiden Formen
                // klickbar halten und so großzügig, dass die Squash-und-Stretch-Phase
                // sicher darin liegt.
                float vw = Math.Max(w, _animFrom.W), vh = Math.Max(h, _animFrom.H);
                // Example: moving from a 560×184 target gives overshoot 560*0.08+12 = 56.8, so the
                // rectangle is 560 + 2*(Shoulder+56.8) wide and 184 + 18.4 + Shoulder tall.
                float overshoot = vw * 0.08f + 12f, vs = vh * 0.1f + Shoulder;
                _win.SetHitRegion(Cx - vw / 2 - Shoulder - overshoot, 0, vw + 2 * (Shoulder + overshoot), vh + vs);
            }
            else _win.SetHitShape(Cx, w, h, r, Math.Min(Shoulder, h));
        }

        internal void UpdateMouseZone()
        {
            var (cx, cy) = _win.AnchorScreen;
            // The mouse zone spans 560 scaled units to each side of the anchor and from 4 px above
            // it to 380 scaled units below, e.g. scale 1.5 gives ±840 by 570 px.
            int wpx = (int)(560 * _win.Scale);
            int hpx = (int)(380 * _win.Scale);
            _mouse.SetZone(cx - wpx, cy - 4, cx + wpx, cy + hpx);
        }

        private void UpdateWindowVisibility()
        {
            // Enrolment keeps the window visible even during a game fullscreen when HideInGames is
            // set.
            bool hide = _settings.HideInGames && _gameFullscreen && !_enrolling;
            _win.SetHiddenForFullscreen(hide);
            // Andere Fenster unter dem Notch nicht verdecken
            _win.SetReservedTop(_settings.ReserveTop && !_settings.Dodge && !_fullscreen && !_gameFullscreen);
            // A pending question or alert in Activity reasserts topmost on every visibility
            // update.
            if (_state == NotchState.Activity && (_askTcs != null || _alert)) _win.ReassertTopmost();
        }

        internal void SetFullscreen(bool fs, bool exclusive)
        {
            // Hover is cleared because the shape changes size; the three non-activity states
            // collapse to Compact, while a running Activity stays.
            _fullscreen = fs;
            _gameFullscreen = exclusive;
            _hover = false;
            if (_state is NotchState.Compact or NotchState.Expanded or NotchState.Drop)
                Go(NotchState.Compact);
            UpdateWindowVisibility();
            UpdateSideBarVisibility();
            UpdateMeterTimer();
            UpdatePopcorn();
        }

        // ── Timer & Erkennung ────────────────────────────────────────────

        private void SetupTimers()
        {
            // Every 150 ms the position is refreshed; setting NOTCH_DIAG to a value containing
            // "hover" logs each check.
            _hoverTimer = new(150, () =>
            {
                _mouse.RefreshPosition();
                if ((Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Contains("hover") ?? false))
                    Log.Info($"Hover-Test: state={_state}, hover={_hover}, inside={IsPointerInside(0)}, left={_mouse.LeftDown}, pos={_mouse.Position}");

                // Opening requires the hover to still hold with zero margin and the left button to
                // be up, so a drag crossing the notch does not expand it.
                if (_state == NotchState.Compact && _hover && IsPointerInside(0) && !_mouse.LeftDown)
                    Go(NotchState.Expanded);
            });
            // The leave timer closes only when the pointer is more than 6 units outside, the view
            // is not pinned and HoldOpen is false.
            _leaveTimer = new(300, () =>
            {
                if (_state == NotchState.Expanded && !_pinned && !IsPointerInside(6) && !HoldOpen)
                    Go(NotchState.Compact);
            });
            _meterTimer = new(50, OnMeterTick, true);
            _tickTimer = new(80, OnTick, true);
            // Pending questions and enrolment keep the activity open; an open question restarts
            // the timer until 180 000 ms after _activityShownAt, then closes like any other.
            _dismissTimer = new(3000, () =>
            {
                if (_state != NotchState.Activity || _askTcs != null || _enrolling) return;   // Fragen bleiben bis zur Antwort
                // offene Abfrage lange stehenlassen statt zuzuklappen
                if (IsQuestionOpen && Environment.TickCount64 - _activityShownAt < 180_000)
                { _dismissTimer.Start(); return; }
                EndActivity();
            });
            // When the drag leaves, the notch goes to Expanded if the shelf holds items, otherwise
            // back to Compact.
            _dragLeaveTimer = new(140, () =>
            {
                if (_state == NotchState.Drop) Go(_shelf.Count > 0 ? NotchState.Expanded : NotchState.Compact);
            });
            // Nach anderthalb Minuten Ruhe schläft Mochi ein.
            _sleepTimer = new(90_000, () =>
            {
                // Sleep only starts from an idle compact blob without music showing, and the timer
                // itself does not restart here.
                if (_state == NotchState.Compact && _blob.Mood == Mood.Idle && !IsMusicCompact)
                    _blob.SetMood(Mood.Sleepy);
            });
        }

        /// <summary>Prüft gegen die aktuelle Form, also auch beim Kompakt-Hover über dem Notch.</summary>
        private bool IsPointerInside(float margin = 6f)
        {
            // The test uses the shape size currently drawn, with x relative to Cx; margin widens
            // both sides horizontally but only the bottom vertically.
            var (sx, sy) = _mouse.Position;
            var (x, y) = _win.ScreenToLocal(sx, sy);
            return Notch.Core.NotchGeometry.Contains(x - Cx, y, _shapeSize.X + 2 * margin, _shapeSize.Y + margin, _shapeSize.Z, Math.Min(Shoulder, _shapeSize.Y));
        }

        /// <summary>Zeigerbewegung; <paramref name="left"/> sagt, ob die Maustaste gehalten wird.</summary>
        private void OnMouse(int sx, int sy, bool left)
        {
            // While shape diagnostics run, pointer movement is ignored entirely.
            if (_shapeDiagnostics) return;                 // Diagnose läuft gerade
            // A cheek drag that handles the move consumes it before gaze, hover or drop logic.
            if (MoveCheek(sx, sy, left)) return;
            var (lx, ly) = _win.ScreenToLocal(sx, sy);

            // Mochis Blick folgt dem Zeiger, wenn dieser in der Nähe ist
            if (_blobScale > 0.05f)
            {
                // Each gaze axis is squashed into (-1, 1), e.g. dx = 160 gives 160/320 = 0.5, and
                // gaze resets to centre outside the 560×380 area.
                float dx = (float)lx - _blobCenter.X, dy = (float)ly - _blobCenter.Y;
                bool overIt = Math.Abs((float)lx - Cx) < 560 && ly < 380;
                if (overIt) _blob.Look(dx / (Math.Abs(dx) + 160), dy / (Math.Abs(dy) + 120));
                else _blob.Look(0, 0);
            }
            if (_sleeping) Wake();                      // Maus bewegen weckt

            // Approach probing runs only while no button is held.
            if (!left) MaybeProbeOnApproach(lx, ly);

            // Ziehen über den Notch öffnet den Ablage-Bereich
            bool attract = left && _downY > 70
                           && _state == NotchState.Compact
                           && Math.Abs(lx - Cx) < 300
                           && ly < 140 && ly > -5;
            // The attract field needs a press that started more than 70 units down, and the hit
            // region is updated only when the flag flips.
            if (attract != _dragAttract) { _dragAttract = attract; UpdateRegion(); }

            // Compact uses an exact hit test; other states allow a 6-unit margin so edges do not
            // flicker.
            bool inside = IsPointerInside(_state == NotchState.Compact ? 0 : 6);
            MochiNoticesMouse(lx, ly);

            switch (_state)
            {
                case NotchState.Compact:
                    // Hover changes are ignored while the left button is held; OnLeftUp re-arms
                    // the hover timer after release.
                    if (inside != _hover && !left)
                    {
                        if ((Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Contains("hover") ?? false))
                            Log.Info($"Hover-Eintritt: inside={inside}, local=({lx:0.0},{ly:0.0}), shape={_shapeSize}");
                        _hover = inside;
                        // Re-entering Compact applies the hover size; Go keeps the hover timer
                        // alive because _hover is now true.
                        Go(NotchState.Compact);                   // Form an den Hover anpassen
                        _hoverTimer.Interval = TimeSpan.FromMilliseconds(_fullscreen ? 1500 : 150);  // …und im Vollbild verzögert öffnen
                        // Slim never opens on hover, and the timer only starts on entry, not on
                        // exit.
                        if (inside && !Slim) _hoverTimer.Start();
                    }
                    break;
                case NotchState.Expanded:
                    // Any return inside cancels a pending close, and leaving starts it only when
                    // not already running and not pinned.
                    if (inside) _leaveTimer.Stop();
                    else if (!_leaveTimer.IsRunning && !_pinned) _leaveTimer.Start();
                    break;
                // In Activity a pending question or an incoming item blocks auto-dismiss, and a
                // negative _linkHoldMs disables it.
                case NotchState.Activity:
                    // Hover pausiert, wenn eine Entscheidung aussteht. Während
                    // der Einrichtung darf der Dismiss-Timer den Vorgang nicht schließen.
                    if ((inside && _askTcs == null) || _enrolling) _dismissTimer.Stop();
                    else if (!inside && !_enrolling && _askTcs == null && !_dismissTimer.IsRunning && _incoming == null
                             && _linkHoldMs >= 0 && !IsQuestionOpen)
                    {
                        // Sprechblasen bleiben so lange stehen, wie man zum Lesen braucht.
                        _dismissTimer.Interval = TimeSpan.FromMilliseconds(
                            _speechBubble ? ReadingMs(ActivityTitle.Text) : _linkHoldMs > 0 ? _linkHoldMs : 1600);
                        // The delay is reading time for a speech bubble, _linkHoldMs when
                        // positive, otherwise 1600 ms.
                        _dismissTimer.Start();
                    }
                    break;
            }
        }

        private void OnLeftDown(int sx, int sy)
        {
            // The press height is kept for the drag-attract test in OnMouse.
            _downY = _win.ScreenToLocal(sx, sy).Y;
        }

        private void OnLeftUp()
        {
            EndCheek();
            // Releasing over the compact notch re-arms the auto-open that OnMouse skipped while
            // the button was held.
            if (_state == NotchState.Compact && !_gameFullscreen && !Slim && IsPointerInside(0))
            {
                _hover = true;
                _hoverTimer.Interval = TimeSpan.FromMilliseconds(_fullscreen ? 1500 : 150);
                _hoverTimer.Start();
            }
            // _downY is held at 999 until the next press sets it.
            _downY = 999;
            if (_dragAttract) { _dragAttract = false; UpdateRegion(); }
            // After a release in Drop, 450 ms pass before the drag-leave timer restarts, so a drop
            // that lands or a new grab cancels the close.
            if (_state == NotchState.Drop)
                _ui.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, async () =>
                {
                    await Task.Delay(450);
                    if (_state != NotchState.Drop || _mouse.LeftDown) return;  // inzwischen ergriffen
                    Log.Info("Drop: Ziehen endete außerhalb – Notch klappt zu");
                    if (_blob.Mood == Mood.Hungry) _blob.SetMood(Mood.Idle);
                    // Stop before Start restarts the full 140 ms interval even if the timer was
                    // already running.
                    _dragLeaveTimer.Stop(); _dragLeaveTimer.Start();
                });
        }

        private void OnRootPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            var pt = e.GetCurrentPoint(Root);
            // Right click opens settings at the pointer and ends handling.
            if (pt.Properties.IsRightButtonPressed)
            {
                OpenSettingsFlyout(Root, pt.Position);
                return;
            }
            if (pt.Properties.IsMiddleButtonPressed)
            {
                // Mittelklick auf Mochi: boopen statt den Notch zu schließen.
                if (IsOverBlob(pt.Position) && !_enrolling) { _blob.Boop(); }
                else MiddleClick();
                e.Handled = true;
                return;
            }
            // Klicks auf Mochi
            if (IsOverBlob(pt.Position) && pt.Properties.IsLeftButtonPressed
                && !_enrolling && _askTcs == null)
            {
                // Left-pressing the blob starts a possible cheek drag and a press, and is marked
                // handled so the notch does not open.
                MaybeStartCheek(pt.Position);
                BeginBlobPress();
                e.Handled = true;
                return;
            }
            // A compact click picks Stash when a job runs or the shelf holds items, otherwise
            // Start, then expands.
            if (_state == NotchState.Compact)
            {
                // Mit laufendem Auftrag oder belegter Ablage direkt dorthin, sonst zum Start.
                _page = _job != null || _shelf.Count > 0 ? Page.Stash : Page.Start;
                Go(NotchState.Expanded);
                // With two or more items in _dl, downloads open 260 ms later, after the expand
                // animation has begun.
                if (_dl.Count >= 2)
                    _ui.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, async () =>
                    {
                        await Task.Delay(260);
                        OpenDownloads();
                    });
            }
            else if (IsOverBlob(pt.Position))
            {
                BeginBlobPress();
                e.Handled = true;
            }
            else if (_state == NotchState.Activity && !_enrolling && _askTcs == null
                     && _incoming == null && _lastReceived == null)
                EndActivity();                            // Klick auf die Fläche schließt
        }

        private void OnTabMusic(object s, RoutedEventArgs e) => SwitchPage(Page.Music);
        private void OnTabFiles(object s, RoutedEventArgs e) => SwitchPage(Page.Files);
        private void OnSwitchSource(object sender, RoutedEventArgs e)
        {
            // The tap sound plays only when SwitchSource reports success.
            if (_media.SwitchSource()) Sounds.Play(Sfx.Tap);
        }

        /// <summary>
        /// True while a NowPlaying from OnMedia is stored.
        /// </summary>
        private bool HasMusic => _np != null;

        private bool IsOverBlob(Point p)
        {
            // A blob below scale 0.1 cannot be hit; the box is 64×52 scaled plus 4 on each side,
            // e.g. scale 0.5 gives ±20 by ±17.
            if (_blobScale < 0.1f) return false;
            float hw = 64 * _blobScale / 2 + 4, hh = 52 * _blobScale / 2 + 4;
            return Math.Abs((float)p.X - _blobCenter.X) <= hw && Math.Abs((float)p.Y - _blobCenter.Y) <= hh;
        }

        /// <summary>Fängt Zeigerbewegungen ab, die nicht vom globalen Maus-Hook kommen.</summary>
        private void OnRootPointerMoved(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            // Every moved event also keeps the mouse source running.
            _mouse.EnsureAlive();

            // Moves are forwarded only when a missed hook event would leave hover entry or a
            // pending close stale.
            if ((_state == NotchState.Compact && !_hover)
                || (_state == NotchState.Expanded && _leaveTimer.IsRunning))
            {
                _mouse.RefreshPosition();
                var (sx, sy) = _mouse.Position;
                OnMouse(sx, sy, _mouse.LeftDown);
            }

            // Petting and pointer feel run only where the blob can be touched, in Expanded and
            // Activity.
            if (_state is NotchState.Expanded or NotchState.Activity)
            {
                var rp = e.GetCurrentPoint(Root).Position;
                bool over = IsOverBlob(rp);
                _blob.Pet(over);
                MochiFeelsPointer(rp.X, over);
                PetTick(over);
            }
        }

        private void SwitchPage(Page p)
        {
            // Selecting the current page does nothing, not even a sound.
            if (_page == p) return;
            Sounds.Play(Sfx.Tab);
            _page = p;
            ShowPage(p, animate: true);
            PlaceBlobForState();
            RenderPageTabs();
            UpdateMeterTimer();
        }

        private void ShowPage(Page p, bool animate = true)
        {
            // Any page without its own entry, including Mochi, maps to MochiPage.
            UIElement on = p switch
            {
                Page.Music => MusicPage,
                Page.Files => FilesPage,
                Page.Notes => NotesPage,
                Page.Clips => ClipsPage,
                Page.Stash => StashPage,
                Page.Chat => ChatPage,
                Page.Dashboard => DashboardPage,
                Page.Start => StartPage,
                _ => MochiPage,
            };
            // Dashboard-Aktualisierung nur im Dashboard und auf der Start-Ebene
            if (p is not (Page.Dashboard or Page.Start)) StopDashboard();

            // Auf Notizen/Chat wechselt der Schalter zwischen beiden.
            MochiSwitch.Visibility = p is Page.Notes or Page.Chat ? Visibility.Visible : Visibility.Collapsed;
            // Glyph, tooltip and accessible name all flip together: on Notes they lead back to
            // Chat, on Chat they lead to Notes.
            MochiSwitch.Content = p == Page.Notes ? "\uE8BD" : "\uE70B";
            ToolTipService.SetToolTip(MochiSwitch, p == Page.Notes ? "Zurück zum Chat" : "Notizen (Strg+Alt+N)");
            AutomationProperties.SetName(MochiSwitch, p == Page.Notes ? "Zurück zum Chat" : "Zu den Notizen");
            var allPages = new UIElement[] { MusicPage, FilesPage, MochiPage, NotesPage, ClipsPage, StashPage, ChatPage,
                DashboardPage, StartPage };
            // Animated switches fade only pages that are visible; non-animated ones hide every
            // other page at once, as Go does when opening.
            foreach (var o in allPages.Where(x => x != on))
            {
                if (animate && o.Visibility == Visibility.Visible) Motion.Disappear(o, 90);
                // Animation aus ⇒ sofort weg.
                else if (!animate) Motion.ShowImmediately(o, false);
            }
            if (animate) Motion.Appear(on, 100, 0.98f, 0);
            else Motion.ShowImmediately(on);
            // Each page renders its content on every show; Files and Stash also refresh targets
            // and start device discovery.
            if (p == Page.Files) { RenderShelf(); RenderTargets(); DiscoverDevices(); }
            else if (p == Page.Mochi) RenderMochiPage();
            else if (p == Page.Notes) RenderQuickNotes();
            else if (p == Page.Clips) RenderClips();
            else if (p == Page.Stash) { RenderStash(); RenderTargets(); DiscoverDevices(); }
            else if (p == Page.Chat) RenderChat();
            else if (p == Page.Dashboard) RenderDashboard();
            else if (p == Page.Start) RenderStart();
            else RenderMusic();

            RenderPageTabs();
            // The glow is 0.55 only on Music with a track; other pages fade it out and keep its
            // colour.
            float glow = p == Page.Music && _np != null ? 0.55f : 0f;
            GlowTo(glow, p == Page.Music ? _accent : null);
        }

        private void RenderPageTabs()
        {
            // Area groups pages into three tabs, and the indicator moves 34 units per tab, e.g.
            // Notes gives 68.
            int n = Area(_page);
            TabStart.Opacity = n == 0 ? 1 : 0.45;
            TabShelf.Opacity = n == 1 ? 1 : 0.45;
            TabMochi.Opacity = n == 2 ? 1 : 0.45;
            Motion.ElSpring(TabIndicator, "Translation",
                new System.Numerics.Vector3(n * 34, 0, 0), Motion.Snappy, 0);
        }

        /// <summary>
        /// Music, Mochi, Dashboard and Start all fall into tab 0.
        /// </summary>
        private static int Area(Page p) => p switch
        {
            Page.Files or Page.Clips or Page.Stash => 1,   // Ablage · Zwischenablage · Verlauf
            Page.Notes or Page.Chat => 2,                  // Notizen · Chat hängen am Mochi
            _ => 0,
        };

        // ── Zustandswechsel der Darstellung ──────────────────────────────

        /// <summary>Leuchtkranz weich an- und ausblenden; Null lässt die Farbe.</summary>
        private void GlowTo(float opacity, Windows.UI.Color? color = null)
        {
            // Der Verlauf wird nur bei einem Farbwechsel neu gebaut.
            if (color is { } cc && cc != _glowColor)
            {
                // The radial brush is centred on the bottom edge with alpha 102, 28 and 0, so the
                // glow fades upward; it is rebuilt only when the colour changes.
                _glowColor = cc;
                var b = new Microsoft.UI.Xaml.Media.RadialGradientBrush
                {
                    Center = new Point(.5, 1), GradientOrigin = new Point(.5, 1),
                    RadiusX = .42, RadiusY = .9,
                };
                b.GradientStops.Add(new() { Color = Windows.UI.Color.FromArgb(102, cc.R, cc.G, cc.B), Offset = 0 });
                b.GradientStops.Add(new() { Color = Windows.UI.Color.FromArgb(28, cc.R, cc.G, cc.B), Offset = .5 });
                b.GradientStops.Add(new() { Color = Windows.UI.Color.FromArgb(0, cc.R, cc.G, cc.B), Offset = 1 });
                Glow.Fill = b;
            }
            // Fading in takes 500 ms and fading out 220 ms.
            Motion.ElOpacity(Glow, opacity, opacity > 0 ? 500 : 220);
        }

        private async void OnMedia(NowPlaying? np)
        {
            _np = np;
            RenderMusic(); RenderBattery(); RenderCompact();
            if (np?.Thumbnail == null) return;
            // After the accent is awaited, a stale track is dropped if another OnMedia replaced
            // _np meanwhile.
            var accent = await MediaService.AccentFromThumbnailAsync(np.Thumbnail);
            if (_np != np) return;                         // inzwischen weitergeschaltet
            if (accent.HasValue) SetAccent(accent.Value);
        }

        private void SetAccent(Windows.UI.Color c)
        {
            _accent = c;
            var brush = new Microsoft.UI.Xaml.Media.SolidColorBrush(c);
            // All eight bars share one brush instance.
            foreach (var bar in new[] { Bar0, Bar1, Bar2, Bar3, BBar0, BBar1, BBar2, BBar3 })
                bar.Fill = brush;
            // The glow follows the new accent only while the music page is open.
            if (_state == NotchState.Expanded && _page == Page.Music) GlowTo(0.55f, c);
        }

        private void RenderMusic()
        {
            var np = _np;
            SongTitle.Text = np?.Title ?? "";
            // The artist falls back to the app name when blank or when it is 12 or more hex
            // digits.
            SongArtist.Text = np == null ? ""
                : !string.IsNullOrWhiteSpace(np.Artist) && !(np.Artist.Length >= 12 && np.Artist.All(char.IsAsciiHexDigit))
                  ? np.Artist : AppName(np.AppId);
            // The play glyph reflects IsPlaying; without a track play, previous and next are
            // disabled, but the source button stays enabled.
            PlayButton.Content = np != null && np.IsPlaying ? "\uF8AE" : "\uF5B0";
            PlayButton.IsEnabled = np != null;
            PrevButton.IsEnabled = np is { CanPrev: true };
            NextButton.IsEnabled = np is { CanNext: true };
            ArtSourceButton.IsEnabled = true;
            ToolTipService.SetToolTip(ArtSourceButton, np == null
                ? "Medienquelle wechseln"
                : $"{AppName(np.AppId)} · {(_media.IsAutomatic ? "Automatisch" : "Manuell")} · Klicken: nächste Quelle / Automatisch");
            // The big bars show only while a track is playing.
            Motion.ElOpacity(BigBars, np != null && np.IsPlaying ? 1 : 0, 200);
            UpdateTrack();
        }
    }
}
