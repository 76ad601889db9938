using System.Numerics;
using Windows.UI;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.UI.Composition;
using Notch.Core;

namespace Notch.UI;

/// <summary>
/// The companion: a small body with big round eyes, and two small puffy hands sticking out of its
/// sides. It lives in the corner of the waiting slot, and reacts to the furball it's paired with.
///
/// Actions never say what they mean; they draw it, where the user can see the reason: the eyes
/// show the mood, the hands hold whatever is being mentioned, the eyes wander to point at the
/// Furball when the action involves it.
/// </summary>
internal sealed partial class Blob
{
    /// <summary>The Furball flew past: a pendulum swing. Only while not calm and with motion
    /// allowed. Gentle flicks don't count towards a whirl. A sustained whirl (direction turned
    /// through enough consecutive samples) gets the head-flop on top.</summary>
    public void Swing(Vector2 velocity)
    {
        if (Calm) return;
        if (UI.Motion.Reduced) return;  // no pendulum
        // Every swing takes a new number; the delayed steps below act only while it is still the
        // latest.
        int gen = ++_swingGeneration;
        // The pivot moves to the top middle so the rotation below hangs the body from there like a
        // pendulum.
        _root.CenterPoint = new Vector3(W / 2, 0f, 0);
        // The tilt is 24° per unit of horizontal velocity, capped at ±30°: X = 0.5 gives 12°, X =
        // 2 gives 30°.
        UI.Motion.SpringScalar(_root, "RotationAngleInDegrees",
            Math.Clamp(velocity.X * 24f, -30f, 30f), Pendulum);
        // Each checks it hasn't been restarted, so a newer throw's swing (or whirl) isn't undone
        // by an older one's timer.
        Later(90, () => { if (gen == _swingGeneration) UI.Motion.SpringScalar(_root, "RotationAngleInDegrees", _mood == Mood.Ask ? -8f : 0f, Pendulum); });
        // Once the spring has settled, the pivot goes back down off the top edge, unless a newer
        // swing has started.
        Later(1400, () => { if (gen == _swingGeneration) _root.CenterPoint = new Vector3(W / 2, 32 + 0.24f, 0); });

        long now = Environment.TickCount64;
        if (now - _lastSwing > 350) { _turn = 0; _lastVelocity = Vector2.Zero; }  // a fresh flick, not the old one
        // The timestamp is taken before the gentle-pull check below, so slow samples arriving
        // within 350 ms keep a whirl's count alive.
        _lastSwing = now;
        if (velocity.Length() < 0.2f) return;  // gentle pulls are noise, not a whirl
        // The first strong sample after a reset has no earlier direction to compare with; it only
        // records one.
        if (_lastVelocity != Vector2.Zero)
            _turn += MathF.Atan2(_lastVelocity.X * velocity.Y - _lastVelocity.Y * velocity.X,
                                 Vector2.Dot(_lastVelocity, velocity));
        _lastVelocity = velocity;
        // Three turns of a continuous whirl, with a cooldown.
        if (MathF.Abs(_turn) > 6 * MathF.PI && now - _dizzyAt > 6000) { _turn = 0; _dizzyAt = now; Dizzy(); }
    }

    /// <summary>Head flop on a long whirl: the eyes circle and stars orbit overhead.</summary>
    public void Dizzy()
    {
        if (Calm) return;
        // The returned number marks this reaction; the delayed step below does nothing once
        // another reaction has begun.
        int gen = BeginReaction("Dizzy");
        Sounds.Play(Sfx.Dizzy);
        if (UI.Motion.Reduced) { Shake(); return; }
        // The eyes circle.
        var keys = _c.CreateVector3KeyFrameAnimation();
        // Thirteen keys a sixth of a turn apart cover 4π, so the eyes go round twice in 1.7 s on
        // an ellipse 4 wide and 2.5 tall, starting and ending at (4, 0).
        for (int i = 0; i <= 12; i++)
        {
            float a = i * MathF.PI / 3;
            keys.InsertKeyFrame(i / 12f, new Vector3(MathF.Cos(a) * 4, MathF.Sin(a) * 2.5f, 0));
        }
        keys.Duration = TimeSpan.FromMilliseconds(1700);
        _eyes.StartAnimation("Offset", keys);
        ContainerVisual stars = _c.CreateContainerVisual();
        stars.Size = new Vector2(W, 16);
        // A ring above the head, in front of it.
        stars.Offset = new Vector3(0, -12, 0);
        // One linear easing shared by every star key, so each star moves at an even pace round the
        // ring.
        var ease = _c.CreateLinearEasingFunction();
        for (int i = 0; i < 3; i++)
        {
            var star = _c.CreateShapeVisual();
            star.Size = new Vector2(8, 8);
            var fill = _c.CreateSpriteShape(Path(StarPath(8)));
            fill.FillBrush = _c.CreateColorBrush(Gold);
            star.Shapes.Add(fill);
            // The star's middle, so the scale pulse grows and shrinks it in place.
            star.CenterPoint = new Vector3(4, 4, 0);
            stars.Children.InsertAtTop(star);
            int phase = i;
            var move = _c.CreateVector3KeyFrameAnimation();
            var pulse = _c.CreateVector3KeyFrameAnimation();
            for (int k = 0; k <= 8; k++)
            {
                // Eight steps of π/4 make one full orbit per 760 ms loop; phases 0, 2π/3 and 4π/3
                // space the three stars.
                float a = k * MathF.PI / 4 + phase * MathF.PI * 2 / 3;
                // Orbiting, each star a third of a turn apart.
                move.InsertKeyFrame(k / 8f,
                    new Vector3(28f + MathF.Cos(a) * W * 0.40f, 4f + MathF.Sin(a) * 4.5f, 0),
                    ease);
                // Twinkling: sines of three different angles are never all zero.
                float s = 0.75f + 0.25f * MathF.Sin(a);
                // Scale runs from 0.5 at sin = −1 to 1.0 at sin = 1.
                pulse.InsertKeyFrame(k / 8f, new Vector3(s, s, 1), ease);
            }
            move.Duration = pulse.Duration = TimeSpan.FromMilliseconds(760);
            move.IterationBehavior = pulse.IterationBehavior = AnimationIterationBehavior.Forever;
            star.StartAnimation("Offset", move);
            star.StartAnimation("Scale", pulse);
        }
        ShowProp(_root, stars, gen, 1700, new Vector3(W / 2, 8, 0));
        // 1750 ms is just after the 1.7 s eye circle ends.
        Later(1750, () =>
        {
            if (gen != _reactionGeneration) return;  // a newer flop owns the face
            _look = new Vector3(99, 0, 0);  // reset the drift record
            // The eye circle ended at (4, 0), so the eyes stay off centre until this recentres
            // them.
            Look(0f, 0f);
            Wiggle(3.5f, 700, 5);
            Blink(true);
        });
    }

    /// <summary>Noticed the furball playing with the pull cord: a cord fades in beside it, it
    /// reaches up and tugs, and the body gives. With the light on it squints and a bulb
    /// twinkles; with it off it yawns and a few sparkles drift away.</summary>
    public void PullCord(bool light)
    {
        if (Calm) return;
        int gen = BeginReaction("PullCord");
        if (UI.Motion.Reduced)
        {
            if (light) Squint(900, gen, 0.25f); else Content(true);
            // Only the dark path turned Content on, so only it turns it off again.
            Later(1000, () => { if (gen == _reactionGeneration && !light) Content(false); });
            return;
        }
        // The string: a thin line over Blob's right edge, with a pull at the end.
        Color cord = Color.FromArgb(255, 205, 208, 220);
        Color pull = Gold;
        var prop = _c.CreateContainerVisual();
        prop.Size = new Vector2(8, 32);
        prop.Children.InsertAtTop(Shapes(new Vector2(8, 32),
            RRect(new Vector2(3.2f, 0), new Vector2(1.6f, 26), 0.8f, cord),  // up outside the slot
            Ell(new Vector2(4, 27.5f), new Vector2(3.4f, 3.4f), pull)));    // the pull
        // 7 − 41 = −34, so the 32-tall prop ends at y = −2, just above the root's top edge.
        var at = new Vector3(51, 7 - 41, 0);
        prop.Offset = at;
        prop.Opacity = 0;
        _root.Children.InsertAtTop(prop);
        // Recorded as the current prop, so other code can find it.
        _prop = prop;
        UI.Motion.Scalar(prop, "Opacity", 1, 160);
        Look(0.5f, -0.9f);  // to the cord, up at it
        Vector3 grab = new(50, -8, 0);
        Later(180, () => { if (gen == _reactionGeneration) HandTo(_handR, grab); });  // reaches up for it
        Later(430, () =>
        {
            if (gen != _reactionGeneration) return;
            var tug = _c.CreateVector3KeyFrameAnimation();
            tug.InsertKeyFrame(0, at);
            tug.InsertKeyFrame(0.35f, at + new Vector3(0, 7, 0), UI.Motion.EaseOut(_c));
            tug.InsertKeyFrame(1, at, UI.Motion.EaseInOut(_c));
            tug.Duration = TimeSpan.FromMilliseconds(380);
            prop.StartAnimation("Offset", tug);
            // The hand moves the same 7 px down as the pull, so it stays on it during the tug.
            HandTo(_handR, grab + new Vector3(0, 7, 0));
            Sounds.Play(Sfx.Click);  // the pull releasing back
            // 140 ms is about when the tug bottoms out (0.35 × 380 ≈ 133 ms), so the hand rides
            // back up with it.
            Later(140, () => { if (gen == _reactionGeneration) HandTo(_handR, grab); });
            // And the body gives when it does.
            var body = _c.CreateVector3KeyFrameAnimation();
            // Starting from the current scale lets the give blend with whatever scale the body
            // already has.
            body.InsertExpressionKeyFrame(0, "this.StartingValue");
            body.InsertKeyFrame(0.35f, new Vector3(1.05f, 0.93f, 1), UI.Motion.EaseOut(_c));
            body.InsertKeyFrame(1, Vector3.One, UI.Motion.EaseInOut(_c));
            body.Duration = TimeSpan.FromMilliseconds(420);
            _body.StartAnimation("Scale", body);
        });
        // 860 ms is after the tug that began at 430 ms has run its 380 ms.
        Later(860, () =>
        {
            if (gen != _reactionGeneration) return;
            HandTo(_handR);
            var up = _c.CreateVector3KeyFrameAnimation();
            up.InsertExpressionKeyFrame(0, "this.StartingValue");
            up.InsertKeyFrame(1, at - new Vector3(0, 18, 0), UI.Motion.EaseIn(_c));
            up.Duration = TimeSpan.FromMilliseconds(260);
            var hide = _c.CreateScalarKeyFrameAnimation();
            hide.InsertKeyFrame(1, 0);
            hide.Duration = up.Duration;
            // The batch is created before both animations start and ended after them, so Completed
            // waits for the lift and the fade together; the prop is only removed then.
            var batch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
            prop.StartAnimation("Offset", up);
            prop.StartAnimation("Opacity", hide);
            batch.End();
            batch.Completed += (_, _) =>
            {
                _root.Children.Remove(prop);
                // A later prop may already own the field by the time this fires.
                if (_prop == prop) _prop = null;
                prop.Dispose();
            };
            Look(0, 0);
            if (light)
            {
                Hands(new Vector3(17, 17.5f, 0), new Vector3(34, 17.5f, 0), 1.05f, 650, gen);
                Later(600, () => { if (gen == _reactionGeneration) Squint(900, gen, 0.3f); });
                Twinkle(new Vector2(58, -6), 60, Color.FromArgb(255, 255, 226, 120), 11);
            }
            else
            {
                // Sleepy now: a yawn, and a few sparkles drift off.
                Yawn();
                Twinkle(new Vector2(4, -4), 300, default, 7);
                Twinkle(new Vector2(34, -14), 520, default, 6);
                Twinkle(new Vector2(62, -2), 760, default, 7);
            }
        });
    }

    /// <summary>Saw the furball holding the microphone: a hand up to the mouth, eyes wide.
    /// How the furball knows Notch is listening, without narrating it.</summary>
    public void Microphone()
    {
        // There is no Calm check here, so this cue shows even while calm.
        int gen = BeginReaction("Microphone");
        Sounds.Play(Sfx.Listen);
        Hands(null, new Vector3(57, 13, 0), 1, 1700, gen);
        Look(0.9f, -0.2f);
        UI.Motion.SpringV3(_eyeL, "Scale", new Vector3(1.12f, 1.12f, 1), UI.Motion.Snappy);
        UI.Motion.SpringV3(_eyeR, "Scale", new Vector3(1.12f, 1.12f, 1), UI.Motion.Snappy);
        Later(1700, () =>
        {
            if (gen != _reactionGeneration) return;
            UI.Motion.SpringV3(_eyeL, "Scale", Vector3.One, UI.Motion.Snappy);
            UI.Motion.SpringV3(_eyeR, "Scale", Vector3.One, UI.Motion.Snappy);
        });
        // With reduced motion the hand, gaze and eye scale still happen, and the eyes still return
        // at 1.7 s; only the waves, nod and bob are skipped.
        if (UI.Motion.Reduced) return;
        // Sound waves leaving the mouth, arcs turned 90° to face forward.
        var amber = Color.FromArgb(255, 255, 159, 10);
        for (int i = 0; i < 3; i++)
        {
            var w = Arc(5 + i * 2.5f, amber, 1.8f);
            // The pivot is the arc's bottom middle, so the 90° turn swings it about that point.
            w.CenterPoint = new Vector3(w.Size.X / 2, w.Size.Y, 0);
            w.RotationAngleInDegrees = 90;
            // Radii 5, 7.5 and 10, starting 150, 430 and 710 ms in, so each wave leaves after the
            // one before.
            Pulse(w, new Vector3(66, 9, 0), new Vector3(7, 0, 0), 560, 150 + i * 280, gen);
        }
        Sway(-5, 1000);  // a little nod of recognition
        // Eyes back forward afterwards.
        Later(1150, () =>
        {
            if (gen != _reactionGeneration) return;
            Look(0, 0.1f);
            // Listening done: the eyes bob twice.
            var defocus = _c.CreateVector3KeyFrameAnimation();
            defocus.InsertExpressionKeyFrame(0, "this.StartingValue");
            defocus.InsertKeyFrame(0.25f, new Vector3(0, 3, 0), UI.Motion.EaseOut(_c));
            defocus.InsertKeyFrame(0.50f, Vector3.Zero, UI.Motion.EaseInOut(_c));
            defocus.InsertKeyFrame(0.75f, new Vector3(0, 3, 0), UI.Motion.EaseOut(_c));
            defocus.InsertKeyFrame(1.0f, Vector3.Zero, UI.Motion.EaseInOut(_c));
            // Each bob step is a quarter of 620 ms, 155 ms.
            defocus.Duration = TimeSpan.FromMilliseconds(620);
            _eyes.StartAnimation("Offset", defocus);
            Later(700, () => { if (gen == _reactionGeneration) { _look = new Vector3(99, 0, 0); Look(0, 0); } });  // next focus answers fresh
        });
    }

    /// <summary>Held a colour up to the light: the swatch appears beside the body and a hand
    /// reaches up to it; null puts everything away.</summary>
    public void HoldSwatch(Color? color)
    {
        // A new colour while a swatch is showing only repaints the existing brush; nothing moves.
        if (color is Color c && _swatch is not null) { _swatchFill!.Color = c; return; }
        if (color is Color shown)
        {
            _swatchFill = _c.CreateColorBrush(shown);
            var rect = _c.CreateRoundedRectangleGeometry();
            // Inset by 1 inside the 24 × 18 visual: the 2 px stroke is centred on the edge, so its
            // outer half just fits.
            rect.Offset = new Vector2(1, 1);
            rect.Size = new Vector2(22, 16);
            rect.CornerRadius = new Vector2(4, 4);
            var fill = _c.CreateSpriteShape(rect);
            fill.FillBrush = _swatchFill;
            // Light border, so even a dark colour holds up against the dark body.
            fill.StrokeBrush = _c.CreateColorBrush(Color.FromArgb(255, 250, 250, 252));
            fill.StrokeThickness = 2;
            _swatch = Shapes(new Vector2(24, 18), fill);
            _swatch.Offset = new Vector3(66, 2, 0);
            _swatch.CenterPoint = new Vector3(2, 18, 0);  // grows from behind the hands
            _swatch.Scale = new Vector3(0, 0, 1);
            _body.Children.InsertAtTop(_swatch);
            UI.Motion.SpringV3(_swatch, "Scale", Vector3.One, UI.Motion.Bouncy);
            HandTo(_handR, new Vector3(59, 14, 0));  // a hand up under the bottom corner
            Look(0.9f, -0.3f);
            return;
        }
        // Null with nothing shown does nothing.
        if (_swatch is null) return;
        var old = _swatch;
        // The fields are cleared before the shrink, so a colour arriving during these 180 ms
        // builds a new swatch instead of repainting the one on its way out.
        _swatch = null;
        _swatchFill = null;
        HandTo(_handL);
        HandTo(_handR);
        Look(0, 0);
        var shrink = _c.CreateVector3KeyFrameAnimation();
        shrink.InsertExpressionKeyFrame(0, "this.StartingValue");
        shrink.InsertKeyFrame(1, new Vector3(0, 0, 1), UI.Motion.EaseIn(_c));
        shrink.Duration = TimeSpan.FromMilliseconds(180);
        var batch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
        old.StartAnimation("Scale", shrink);
        batch.End();
        // Removed from _body, where it was added, only once the shrink ends.
        batch.Completed += (_, _) => { _body.Children.Remove(old); old.Dispose(); };
    }

    /// <summary>The Furball grabbed the colour: the swatch pops and a sparkle caps it off.</summary>
    public void SwatchTaken()
    {
        // Nothing to pop without a swatch; with reduced motion the sparkle is skipped too.
        if (_swatch is null || UI.Motion.Reduced) return;
        var beat = _c.CreateVector3KeyFrameAnimation();
        beat.InsertExpressionKeyFrame(0, "this.StartingValue");
        beat.InsertKeyFrame(0.4f, new Vector3(1.15f, 1.15f, 1), UI.Motion.EaseOut(_c));
        beat.InsertKeyFrame(1, Vector3.One, UI.Motion.EaseInOut(_c));
        beat.Duration = TimeSpan.FromMilliseconds(300);
        _swatch.StartAnimation("Scale", beat);
        Twinkle(new Vector2(91, 1), 60, default, 9);
    }

    /// <summary>On while a toy is out and still owns the face: cleared again the moment
    /// something else claims the face, and when the furball catches it (CaughtPlaying),
    /// so a stale toy can't count over the thing that came after.</summary>
    public bool Playing => _toyGeneration >= 0 && _toyGeneration == _reactionGeneration;

    /// <summary>A toy on a stick: the eyes look left and right, then the toy is held up beside
    /// the body, bobbing and spinning.</summary>
    public void SneakToy()
    {
        if (Calm) return;
        int gen = BeginReaction("SneakToy");
        // With reduced motion the reaction still claims the face, but no toy is set, so Playing
        // stays false.
        if (UI.Motion.Reduced) return;
        Look(-1, 0.3f);
        Later(500, () => { if (gen == _reactionGeneration) Look(1, 0.3f); });
        // Then the toy comes out, bobbing up and down.
        Later(1000, () =>
        {
            if (gen != _reactionGeneration) return;
            Look(0.4f, 0.6f);
            // Set only once the toy is actually out, not during the glances before it.
            _toyGeneration = gen;
            Sounds.Play(Sfx.Whirr);
            var stick = _c.CreateContainerVisual();
            stick.Size = new Vector2(16, 46);
            var rod = Shapes(new Vector2(16, 30),
                RRect(new Vector2(7.4f, 0), new Vector2(1.2f, 30), 0.6f, Color.FromArgb(255, 220, 223, 232)));
            // Pivot at the rod's top, so the scale below stretches it downward.
            rod.CenterPoint = Vector3.Zero;
            var toy = Shapes(new Vector2(16, 16),
                Ell(new Vector2(8, 8), new Vector2(7.5f, 7.5f), Color.FromArgb(255, 255, 120, 160)),
                Ell(new Vector2(8, 8), new Vector2(3f, 3f), Gold),
                Ell(new Vector2(5.4f, 5.2f), new Vector2(1.5f, 1.5f), Color.FromArgb(200, 255, 255, 255)));
            stick.Children.InsertAtTop(rod);
            stick.Children.InsertAtTop(toy);
            stick.Offset = new Vector3(62, 8, 0);
            HandTo(_handR, new Vector3(58, 0, 0));
            ShowProp(_body, stick, gen, 4200, new Vector3(8, 0, 0));
            var ease = UI.Motion.EaseInOut(_c);
            var rise = _c.CreateVector3KeyFrameAnimation();
            rise.InsertKeyFrame(0f, new Vector3(0, 0, 0));
            rise.InsertKeyFrame(0.5f, new Vector3(0, 26, 0), ease);
            rise.InsertKeyFrame(1f, new Vector3(0, 0, 0), ease);
            rise.Duration = TimeSpan.FromMilliseconds(780);
            rise.IterationBehavior = AnimationIterationBehavior.Forever;
            // The rod stretches and shrinks in step with the toy's bob, while the toy spins
            // about its own centre.
            var roll = _c.CreateVector3KeyFrameAnimation();
            // Rod height runs from 0.05 × 30 = 1.5 to 0.9 × 30 = 27, tracking the toy's drop of up
            // to 26.
            roll.InsertKeyFrame(0f,    new Vector3(1f, 0.05f, 1));
            roll.InsertKeyFrame(0.5f,  new Vector3(1f, 0.90f, 1), ease);
            roll.InsertKeyFrame(1f,    new Vector3(1f, 0.05f, 1), ease);
            roll.Duration = rise.Duration; roll.IterationBehavior = rise.IterationBehavior;
            var whirl = _c.CreateScalarKeyFrameAnimation();
            whirl.InsertKeyFrame(0f, 0);
            whirl.InsertKeyFrame(1f, 360, _c.CreateLinearEasingFunction());  // linear: never stops
            whirl.Duration = rise.Duration; whirl.IterationBehavior = rise.IterationBehavior;
            toy.CenterPoint = new Vector3(8, 8, 0);  // the bulb's, not the whole widget's middle
            toy.StartAnimation("Offset", rise);
            toy.StartAnimation("RotationAngleInDegrees", whirl);
            rod.StartAnimation("Scale", roll);
            FlashMood(Mood.Happy, 600, _mood);
            // Just after the 4.2 s given to ShowProp; the toy mark is dropped only if no other
            // reaction has taken over.
            Later(4300, () => { if (gen == _reactionGeneration) { HandTo(_handR); _toyGeneration = -1; } });
        });
    }

    /// <summary>The furball caught it: the hand drops, the body steps aside and looks back
    /// up at it, and a music note follows.</summary>
    public void CaughtPlaying()
    {
        if (Calm) return;  // the furball still caught it; nothing shown either way
        if (_toyGeneration != _reactionGeneration) return;  // too late: another face has the slot now
        // Cleared before the new reaction begins, so a second catch of the same toy fails the
        // check above.
        _toyGeneration = -1;
        int gen = BeginReaction("CaughtPlaying");
        HandTo(_handR);
        Look(-0.9f, -0.6f);
        var step = _c.CreateVector3KeyFrameAnimation();
        step.InsertExpressionKeyFrame(0, "this.StartingValue");
        step.InsertKeyFrame(0.3f, new Vector3(0.95f, 1.07f, 1), UI.Motion.EaseOut(_c));
        step.InsertKeyFrame(1f, Vector3.One, UI.Motion.EaseInOut(_c));
        step.Duration = TimeSpan.FromMilliseconds(320);
        _body.StartAnimation("Scale", step);
        Later(250, () => { if (gen == _reactionGeneration) MusicNote(false); });
        Later(1400, () => { if (gen == _reactionGeneration) Look(0, 0); });
    }
}
