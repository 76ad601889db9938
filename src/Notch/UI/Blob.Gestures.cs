/*
 * Gesture reactions for the Blob, built as composition keyframe and spring animations on its body,
 * eyes, hands and root visuals: poke, shake, pet, wave, the headphones shown while music plays,
 * and a paper plane that flies off. Many effects finish later, through dispatcher callbacks,
 * `Later` delays or scoped batch completion. Generation counters (`_spinGeneration`,
 * `_headphoneGeneration`, `_reactionGeneration`) are bumped when a gesture starts. A delayed step
 * compares the value it captured with the current one, so a step from a superseded gesture does
 * nothing. `_prop` tracks the plane while it is still held.
 */
using System;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace Notch.UI;

internal sealed partial class Blob
{
    /// <summary>
    /// True only when the rotation is 0 and the pivot is back at (W / 2, H), the values `EndSpin`
    /// restores. During a triple-poke spin the pivot sits at (W / 2, H / 2), so this reads false
    /// until cleanup runs.
    /// </summary>
    internal bool SpinAtRest =>
        _body.RotationAngleInDegrees == 0 && _body.CenterPoint == new Vector3(W / 2, H, 0);

    /// <summary>
    /// Resets only when `spin` is still the latest generation, so cleanup from an older spin cannot
    /// snap a newer spin out of its turn.
    /// </summary>
    void EndSpin(int spin)
    {
        if (spin != _spinGeneration) return;
        _body.RotationAngleInDegrees = 0;
        _body.CenterPoint = new Vector3(W / 2, H, 0);
    }

    /// <summary>
    /// A poke squashes the body and cycles through small reactions; three quick
    /// pokes in a row make it spin around.
    /// </summary>
    public void Poke()
    {
        Core.Log.Info("Mochi: Poke");
        LastReaction = "Poke";
        var now = Environment.TickCount64;
        // A poke within 1600 ms of the previous one increments the count; any longer gap restarts
        // it at 0. Quick pokes therefore count 0, 1, 2, 3, and the spin fires on reaching 3.
        _pokes = now - _lastPoke < 1600 ? _pokes + 1 : 0;
        _lastPoke = now;
        var ease = Motion.EaseInOut(_c);
        var dq = DispatcherQueue.GetForCurrentThread();

        if (_pokes >= 3)
        {
            // Resetting here means a further quick poke counts 1 and plays the wink rather than
            // another spin.
            _pokes = 0;
            var spin = _c.CreateScalarKeyFrameAnimation();
            spin.InsertKeyFrame(0, 0);
            spin.InsertKeyFrame(1, 720, ease);
            spin.Duration = TimeSpan.FromMilliseconds(900);
            // The new generation is captured by the delayed cleanup below, so that cleanup can
            // tell whether another spin began in the meantime.
            var generation = ++_spinGeneration;
            // The pivot moves up to (W / 2, H / 2) so the 720-degree turn (two full rotations in
            // 900 ms) turns about that point instead of the (W / 2, H) rest pivot.
            _body.CenterPoint = new Vector3(W / 2, H / 2, 0);
            _body.StartAnimation("RotationAngleInDegrees", spin);

            var circle = _c.CreateVector3KeyFrameAnimation();
            // Nine keyframes at quarter-turn steps, angle i·π/2, make two laps of an ellipse 4
            // wide and 2.5 tall over 1400 ms. For example, i = 0 gives (4, 0), i = 1 gives about
            // (0, 2.5), i = 2 gives (-4, 0), and i = 8 ends back at (4, 0).
            for (int i = 0; i <= 8; i++)
            {
                var a = i * MathF.PI / 2;
                circle.InsertKeyFrame(i / 8f, new Vector3(MathF.Cos(a) * 4, MathF.Sin(a) * 2.5f, 0));
            }
            circle.Duration = TimeSpan.FromMilliseconds(1400);
            _eyes.StartAnimation("Offset", circle);

            // Waits 1450 ms, just past both the 900 ms spin and the 1400 ms eye circle, then
            // restores the pivot, recentres the gaze and shakes. The generation check skips all of
            // it if a newer spin has started.
            dq.TryEnqueue(DispatcherQueuePriority.Low, async () =>
            {
                await System.Threading.Tasks.Task.Delay(1450);
                if (generation != _spinGeneration) return;
                EndSpin(generation);
                _look = new Vector3(99, 0, 0);
                Look(0, 0);
                Shake();
            });
            return;
        }

        // `prev` is read before any change. Case 0 hands it to `FlashMood`, substituting Idle when
        // it is Happy.
        var prev = Mood;

        // Jelly, not rubber — a soft squash, then settle past 1.
        var squash = _c.CreateVector3KeyFrameAnimation();
        // Starting from `this.StartingValue` lets a poke during a running squash continue from the
        // current scale instead of jumping.
        squash.InsertExpressionKeyFrame(0, "this.StartingValue");
        squash.InsertKeyFrame(0.2f, new Vector3(1.18f, 0.8f, 1), ease);
        squash.InsertKeyFrame(0.55f, new Vector3(0.94f, 1.07f, 1), ease);
        squash.InsertKeyFrame(1, Vector3.One, ease);
        squash.Duration = TimeSpan.FromMilliseconds(420);
        _body.StartAnimation("Scale", squash);

        // Here `_pokes` is 0, 1 or 2, because reaching 3 takes the spin branch and resets it.
        // Successive quick pokes therefore step through pop, wink and surprise.
        switch (_pokes % 3)
        {
            case 0: // pop
                FlashMood(Mood.Happy, 900, prev == Mood.Happy ? Mood.Idle : prev);
                break;
            case 1: // one eye shuts tight
                var wink = _c.CreateVector3KeyFrameAnimation();
                wink.InsertExpressionKeyFrame(0, "this.StartingValue");
                // A Y scale of 0.08 leaves the right eye nearly shut. It is held from 0.2 to 0.75
                // of 520 ms, roughly 104 ms to 390 ms.
                wink.InsertKeyFrame(0.2f, new Vector3(1.1f, 0.08f, 1), ease);
                wink.InsertKeyFrame(0.75f, new Vector3(1.1f, 0.08f, 1));
                wink.InsertKeyFrame(1, Vector3.One, ease);
                wink.Duration = TimeSpan.FromMilliseconds(520);
                _eyeR.StartAnimation("Scale", wink);
                break;
            case 2: // surprise
                var boop = _c.CreateVector3KeyFrameAnimation();
                boop.InsertExpressionKeyFrame(0, "this.StartingValue");
                // Both eyes share this one animation, so they grow to 1.35 together, ease to 1.3,
                // then return to 1.
                boop.InsertKeyFrame(0.2f, new Vector3(1.35f, 1.35f, 1), ease);
                boop.InsertKeyFrame(0.7f, new Vector3(1.3f, 1.3f, 1));
                boop.InsertKeyFrame(1, Vector3.One, ease);
                boop.Duration = TimeSpan.FromMilliseconds(700);
                _eyeL.StartAnimation("Scale", boop);
                _eyeR.StartAnimation("Scale", boop);
                Hop();
                break;
        }
    }

    /// <summary>
    /// The "no" pose: a short horizontal wobble, skipped when motion is reduced.
    /// </summary>
    public void Shake()
    {
        if (Motion.Reduced) return;
        var a = _c.CreateVector3KeyFrameAnimation();
        var ease = Motion.EaseInOut(_c);
        // Seven X offsets. Keyframe i lands at progress i / 6, about 80 ms apart over 480 ms. The
        // first value is never used, because keyframe 0 is the starting value.
        float[] x = { 0, -5, 5, -4, 3, -1.5f, 0 };
        a.InsertExpressionKeyFrame(0, "this.StartingValue");
        for (int i = 1; i < x.Length; i++)
            a.InsertKeyFrame((float)i / (x.Length - 1), new Vector3(x[i], 0, 0), ease);
        a.Duration = TimeSpan.FromMilliseconds(480);
        _body.StartAnimation("Offset", a);
    }

    /// <summary>
    /// Petting softens the eyes. It only starts in a calm mood; ending a pet
    /// always restores open eyes.
    /// </summary>
    public void Pet(bool on)
    {
        // Requests that change nothing, or that arrive outside Idle and Following, end here. A
        // stop request still clears petting, so the eyes never stay Lucky after `Pet(false)`, even
        // if the mood changed mid-pet.
        if (on == _petting || Mood is not (Mood.Idle or Mood.Following))
        {
            if (!on && _petting)
            {
                _petting = false;
                SetEyes(EyeForm.Open);
            }
            return;
        }
        _petting = on;
        SetEyes(on ? EyeForm.Lucky : EyeForm.Open);
    }

    public void Wave()
    {
        // With reduced motion the wave is replaced by a single hop.
        if (Motion.Reduced) { Hop(); return; }

        // One loop serves both hands. `dir` is -1 for the left hand and +1 for the right,
        // mirroring the sideways swing.
        foreach (var (h, dir) in new[] { (_handL, -1f), (_handR, 1f) })
        {
            var press = _c.CreateVector3KeyFrameAnimation();
            // Each hand grows from zero scale within the first 15% (195 ms), stays full size, and
            // shrinks back over the last 15%, so it is visible only during the wave.
            press.InsertKeyFrame(0, new Vector3(0, 0, 1));
            press.InsertKeyFrame(0.15f, Vector3.One, Motion.EaseOut(_c));
            press.InsertKeyFrame(0.85f, Vector3.One);
            press.InsertKeyFrame(1, new Vector3(0, 0, 1), Motion.EaseIn(_c));
            press.Duration = TimeSpan.FromMilliseconds(1300);
            h.StartAnimation("Scale", press);

            // Only X comes from the hand's own rest point. Both hands start and end at
            // `HandRestL.Y`, and their Y runs 15, 9, 14, 9 for the wave.
            var rest = dir < 0 ? HandRestL.X : HandRestR.X;
            var wave = _c.CreateVector3KeyFrameAnimation();
            var ease = Motion.EaseInOut(_c);
            wave.InsertKeyFrame(0,    new Vector3(rest, HandRestL.Y, 0));
            wave.InsertKeyFrame(0.2f, new Vector3(rest + dir * 2, 15, 0), ease);
            wave.InsertKeyFrame(0.38f,new Vector3(rest + dir * 3,  9, 0), ease);
            wave.InsertKeyFrame(0.54f,new Vector3(rest + dir * 1, 14, 0), ease);
            wave.InsertKeyFrame(0.7f, new Vector3(rest + dir * 3,  9, 0), ease);
            wave.InsertKeyFrame(1,    new Vector3(rest, HandRestL.Y, 0), ease);
            wave.Duration = TimeSpan.FromMilliseconds(1300);
            h.StartAnimation("Offset", wave);
        }
        Hop();
    }

    public void SetMusicListening(bool listening, bool pauseReaction = false)
    {
        // Repeating the current state is a no-op, so the bob and the generation are not restarted.
        if (_musicListening == listening)
            return;
        var wasListening = _musicListening;
        _musicListening = listening;
        // Each real change bumps this counter; the pause batch's completion handler compares
        // against it.
        int generation = ++_headphoneGeneration;
        // The root rotation is cleared in both directions, so a stopped bob does not linger and a
        // new bob starts from 0.
        _root.StopAnimation("RotationAngleInDegrees");
        _root.RotationAngleInDegrees = 0;

        if (listening)
        {
            // The headphone visuals are built on first use and kept afterwards. Later they are
            // hidden with opacity 0 and reused.
            if (_headphones is null)
            {
                _headphones = _c.CreateContainerVisual();
                _headphones.Size = new Vector2(W, H);
                _headphones.Opacity = 0;
                _body.Children.InsertAtTop(_headphones);

                var band = _c.CreateShapeVisual();
                band.Size = new Vector2(72, 64);
                band.Offset = new Vector3(-4, -12, 0);
                // The band is 64 tall and the inset clip removes its bottom 27, so only the upper
                // arc of the ellipse (Y 5 to 61) shows, as a headband.
                band.Clip = _c.CreateInsetClip(0, 0, 0, 27);
                var bandGeometry = _c.CreateEllipseGeometry();
                bandGeometry.Center = new Vector2(36, 33);
                bandGeometry.Radius = new Vector2(33, 28);
                var bandShape = _c.CreateSpriteShape(bandGeometry);
                bandShape.StrokeBrush = _c.CreateColorBrush(Color.FromArgb(255, 160, 168, 192));
                bandShape.StrokeThickness = 5;
                band.Shapes.Add(bandShape);
                _headphones.Children.InsertAtTop(band);

                // Two cups, at X -5 and 58. Only the left one is kept in `_leftCup`, because the
                // pause reaction moves only that cup.
                foreach (var x in new float[] { -5, 58 })
                {
                    var cup = _c.CreateShapeVisual();
                    cup.Size = new Vector2(11, 24);
                    cup.Offset = new Vector3(x, 14, 0);
                    cup.CenterPoint = new Vector3(5.5f, 4, 0);
                    var geometry = _c.CreateRoundedRectangleGeometry();
                    geometry.Size = cup.Size;
                    geometry.CornerRadius = new Vector2(5);
                    var shape = _c.CreateSpriteShape(geometry);
                    shape.FillBrush = _c.CreateColorBrush(Color.FromArgb(255, 105, 115, 147));
                    shape.StrokeBrush = _c.CreateColorBrush(Color.FromArgb(255, 191, 200, 221));
                    shape.StrokeThickness = 1;
                    cup.Shapes.Add(shape);
                    _headphones.Children.InsertAtTop(cup);
                    if (x < 0) _leftCup = cup;
                }
            }

            // Restores the left cup pose, since an earlier pause reaction may have left it at
            // (-12, 25) rotated -25 degrees.
            _leftCup!.StopAnimation("Offset");
            _leftCup.StopAnimation("RotationAngleInDegrees");
            _leftCup.Offset = new Vector3(-5, 14, 0);
            _leftCup.RotationAngleInDegrees = 0;
            Motion.Scalar(_headphones, "Opacity", 1, 180);

            // A gentle, endless head bob while the music plays.
            if (!Motion.Reduced)
            {
                // A plus or minus 2.5 degree sway every 2400 ms, repeating forever until the next
                // change stops it.
                var bob = _c.CreateScalarKeyFrameAnimation();
                bob.InsertKeyFrame(0, 0);
                bob.InsertKeyFrame(0.25f, -2.5f, Motion.EaseInOut(_c));
                bob.InsertKeyFrame(0.75f,  2.5f, Motion.EaseInOut(_c));
                bob.InsertKeyFrame(1,      0,    Motion.EaseInOut(_c));
                bob.Duration = TimeSpan.FromMilliseconds(2400);
                bob.IterationBehavior = AnimationIterationBehavior.Forever;
                _root.StartAnimation("RotationAngleInDegrees", bob);
            }
            return;
        }

        // If no headphones were ever built, there is nothing to hide.
        if (_headphones is null)
            return;
        // The animated pause reaction plays only when requested, while visible and Idle. Otherwise
        // the headphones vanish at once.
        if (!pauseReaction || !wasListening || !_visible || Mood != Mood.Idle)
        {
            _headphones.StopAnimation("Opacity");
            _headphones.Opacity = 0;
            return;
        }

        // The scoped batch gathers these animations, so `Completed` fires after all of them
        // finish. The blink timer is stopped first so a blink cannot disturb the lopsided eyes.
        var batch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
        _blinkTimer?.Stop();
        Motion.SpringV3(_leftCup, "Offset", new Vector3(-12, 25, 0), Motion.Soft);
        Motion.Scalar(_leftCup, "RotationAngleInDegrees", -25, 350);
        // The left eye widens while the right squints to 0.75 in height.
        Motion.SpringV3(_eyeL, "Scale", new Vector3(1.15f, 1.2f, 1), Motion.Soft);
        Motion.SpringV3(_eyeR, "Scale", new Vector3(1f, 0.75f, 1), Motion.Soft);
        Motion.Scalar(_headphones, "Opacity", 0, 300, null, 850);
        batch.End();
        // The check restores the eyes only if no later change happened or music is on again, and
        // the mood is still Idle. The batch is disposed either way.
        batch.Completed += (_, _) =>
        {
            // Kommt die Musik vor dem Ende zurück, gehören Augen und Blinzeln trotzdem zurückgesetzt.
            if ((generation == _headphoneGeneration || _musicListening) && Mood == Mood.Idle)
            {
                Motion.SpringV3(_eyeL, "Scale", Vector3.One, Motion.Soft);
                Motion.SpringV3(_eyeR, "Scale", Vector3.One, Motion.Soft);
                if (_blinking && _visible)
                    ScheduleBlink();
            }
            batch.Dispose();
        };
    }

    // A small folded paper plane: a darker fold under a lighter top face.
    ContainerVisual PaperPlane()
    {
        // A 22 by 13 container. The centre point (11, 6.5) is its middle, so the flight's tilt
        // turns the plane in place.
        var plane = _c.CreateContainerVisual();
        plane.Size = new Vector2(22, 13);
        var fold = _c.CreateSpriteShape(Path(
            new Vector2(7, 6.6f), new Vector2(22, 6.5f), new Vector2(3, 12.5f), new Vector2(8.5f, 8.6f)));
        fold.FillBrush = _c.CreateColorBrush(PlaneFold);
        var top = _c.CreateSpriteShape(Path(
            new Vector2(0, 1), new Vector2(22, 6.5f), new Vector2(7, 6.6f)));
        top.FillBrush = _c.CreateColorBrush(PlaneTop);
        top.StrokeBrush = _c.CreateColorBrush(PlaneFold);
        top.StrokeThickness = 0.8f;
        top.StrokeLineJoin = CompositionStrokeLineJoin.Round;
        plane.Children.InsertAtTop(Shapes(new Vector2(22, 13), fold, top));
        plane.CenterPoint = new Vector3(11, 6.5f, 0);
        return plane;
    }

    // A paper plane pops up at Mochi's hand, gets a little push, then flies
    // off to the upper right trailing a few motes while Mochi cheers.
    public void SendLetter()
    {
        // Every delayed step below runs only while `generation` still equals
        // `_reactionGeneration`, so starting another reaction cancels the rest of this one.
        int generation = BeginReaction(nameof(SendLetter));

        var plane = PaperPlane();
        var hold = new Vector3(58, 12, 0);
        plane.Offset = hold;
        plane.RotationAngleInDegrees = -8;
        // The plane starts at zero scale at (58, 12) and springs up to full size.
        plane.Scale = new Vector3(0, 0, 1);
        _root.Children.InsertAtTop(plane);

        // `_prop` marks the plane as still held. Each launch path proceeds only if `_prop` is this
        // plane, and clears it when it takes over.
        _prop = plane;
        Motion.SpringV3(plane, "Scale", Vector3.One, Motion.Bouncy);

        HandTo(_handR, new Vector3(55, 17, 0), 1); // Reaches for the plane.
        Look(0.8f, -0.2f); // Toward where it will fly.

        if (Motion.Reduced)
        {
            // The reduced-motion path skips the push and the flight. The plane is only floated
            // away after 500 ms, and this step checks `_prop` rather than the generation.
            Later(500, () => { if (_prop == plane) { _prop = null; Float(plane, hold, new Vector3(24, -10, 0), 700); } });
            Later(900, () => { if (generation == _reactionGeneration) { HandTo(_handR); Look(0, 0); } });
            return;
        }

        // `back` is (53, 15, 0), the wind-up point the plane is pushed to before launch.
        var back = hold + new Vector3(-5, 3, 0);

        // The push.
        Later(220, () =>
        {
            if (generation != _reactionGeneration) return;
            Motion.SpringV3(plane, "Offset", back, HandSpring);
            HandTo(_handR, new Vector3(50, 20, 0), 1);
            var squash = _c.CreateVector3KeyFrameAnimation();
            squash.InsertExpressionKeyFrame(0, "this.StartingValue");
            squash.InsertKeyFrame(0.5f, new Vector3(1.05f, 0.94f, 1), Motion.EaseOut(_c));
            squash.InsertKeyFrame(1, Vector3.One, Motion.EaseInOut(_c));
            squash.Duration = TimeSpan.FromMilliseconds(420);
            _body.StartAnimation("Scale", squash);
        });

        // At 430 ms the plane flies from (53, 15) through (90, -4) at 45% to (136, -16) over 900
        // ms, tilting and shrinking as it goes.
        Later(430, () =>
        {
            if (generation != _reactionGeneration || _prop != plane) return;
            _prop = null;
            var path = _c.CreateVector3KeyFrameAnimation();
            path.InsertKeyFrame(0, back);
            path.InsertKeyFrame(0.45f, new Vector3(90, -4, 0), Motion.EaseOut(_c));
            path.InsertKeyFrame(1, new Vector3(136, -16, 0), Motion.EaseInOut(_c));
            path.Duration = TimeSpan.FromMilliseconds(900);

            var tilt = _c.CreateScalarKeyFrameAnimation();
            tilt.InsertKeyFrame(0, -2);
            tilt.InsertKeyFrame(0.45f, -14, Motion.EaseOut(_c));
            tilt.InsertKeyFrame(1, -4, Motion.EaseInOut(_c));
            tilt.Duration = path.Duration;

            // Smaller at the end, so it reads as flying away.
            var shrink = _c.CreateVector3KeyFrameAnimation();
            shrink.InsertKeyFrame(0, Vector3.One);
            shrink.InsertKeyFrame(1, new Vector3(0.7f, 0.7f, 1));
            shrink.Duration = path.Duration;

            var fade = _c.CreateScalarKeyFrameAnimation();
            // With its first keyframe at 0.75, the plane stays opaque until about 675 ms and fades
            // over the last 225 ms.
            fade.InsertKeyFrame(0.75f, 1);
            fade.InsertKeyFrame(1, 0);
            fade.Duration = path.Duration;

            // One batch for the whole flight; the plane is removed when it ends.
            var flight = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
            plane.StartAnimation("Offset", path);
            plane.StartAnimation("RotationAngleInDegrees", tilt);
            plane.StartAnimation("Scale", shrink);
            plane.StartAnimation("Opacity", fade);
            flight.End();
            // Removing and disposing the plane waits for the whole batch, so no flight animation
            // is cut short.
            flight.Completed += (_, _) =>
            {
                _root.Children.Remove(plane);
                plane.Dispose();
            };

            // A few motes trail behind it.
            var sparks = new[] { new Vector3(70, 5, 0), new Vector3(84, -1, 0), new Vector3(100, -7, 0) };
            for (int i = 0; i < sparks.Length; i++)
            {
                var at = sparks[i];
                // Motes appear at 90, 180 and 270 ms after launch, each at a point further along
                // the path.
                Later(90 + i * 90, () =>
                {
                    var mote = Shapes(new Vector2(3, 3),
                        Ell(new Vector2(1.5f, 1.5f), new Vector2(1.3f, 1.3f), Color.FromArgb(200, 235, 238, 250)));
                    _root.Children.InsertAtTop(mote);
                    Float(mote, at, new Vector3(0, 2, 0), 420);
                });
            }

            HandTo(_handR, new Vector3(60, 4, 0), 1); // Watching it go.
        });

        // From 700 ms the hand alternates between (63, -1) and (59, 4) as a cheer. At 1250 ms the
        // hand returns to rest and the gaze recentres.
        Later(700, () =>
        {
            if (generation != _reactionGeneration) return;
            HandTo(_handR, new Vector3(63, -1, 0), 1); // Then a little cheer.
            Content(false);
            SetEyes(EyeForm.Happy);
        });
        Later(850, () => { if (generation == _reactionGeneration) HandTo(_handR, new Vector3(59, 4, 0), 1); });
        Later(1000, () => { if (generation == _reactionGeneration) HandTo(_handR, new Vector3(63, -1, 0), 1); });
        Later(1250, () => { if (generation == _reactionGeneration) { HandTo(_handR); Look(0, 0); Content(false); } });
    }
}
