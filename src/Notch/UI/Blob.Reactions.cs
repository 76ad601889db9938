/*
 * Plays the mascot's one-off reactions as Composition animations on the body, eyes, mouth and
 * hands, plus short-lived prop visuals added on top of _root. A reaction that can be interrupted
 * stores the generation number returned by BeginReaction, and each step it schedules with Later
 * runs only while _reactionGeneration still equals that number. Reactions that rotate the body
 * take a token from _spinGeneration and hand it back through EndSpin when the rotation is over.
 * Calm and Motion.Reduced decide whether a reaction plays in full, in a cut-down form, or not at
 * all.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Windows.UI;

namespace Notch.UI;

internal sealed partial class Blob
{
    // === Reactions ===============================================================

    /// <summary>
    /// Catch the announcement: a paper plane glides in and lands by the mascot, both hands reach for it, the mascot
    /// brightens happily, then the plane glides off and shrinks away.
    /// </summary>
    public void CatchLetter()
    {
        // The generation captured here is what every gated step below compares against
        // _reactionGeneration.
        int g = BeginReaction("CatchLetter");
        var plane = PaperPlane();
        // A negative X scale mirrors the plane horizontally. The departure scale animation later
        // starts from this (-1, 1, 1) value.
        plane.Scale = new Vector3(-1, 1, 1);
        var restPos = new Vector3(60, 12, 0);
        // Inserting at the top of _root's children draws the plane above the mascot. Storing it in
        // _prop lets the departure step tell whether it is still the current prop.
        _root.Children.InsertAtTop(plane);
        _prop = plane;
        // Every later step is timed from t. At 1000 ms the gaze shifts at 500, the hands reach at
        // 600, it lands at 1000 and it leaves at 1700. Under reduced motion these become 150, 180,
        // 300 and 1000.
        int t = Motion.Reduced ? 300 : 1000;
        var path = _c.CreateVector3KeyFrameAnimation();
        path.InsertKeyFrame(0, new Vector3(126, -22, 0));
        path.InsertKeyFrame(0.55f, new Vector3(86, -6, 0), Motion.EaseInOut(_c));     // sweeping past
        path.InsertKeyFrame(1, restPos, Motion.EaseOut(_c));  // lands by the hand
        path.Duration = TimeSpan.FromMilliseconds(t);
        var bank = _c.CreateScalarKeyFrameAnimation();
        // The banking keyframes sit at the same 0.55 and 1 fractions as the path, so the tilt
        // swings from -14 through 6 to level in step with the sweep and the landing.
        bank.InsertKeyFrame(0, -14); bank.InsertKeyFrame(0.55f, 6, Motion.EaseInOut(_c)); bank.InsertKeyFrame(1, 0, Motion.EaseOut(_c));
        bank.Duration = path.Duration;
        var show = _c.CreateScalarKeyFrameAnimation();
        // Opacity reaches 1 after the first 15% of the flight (150 ms when t is 1000) and stays
        // there. The plane does not fade out; it shrinks away instead.
        show.InsertKeyFrame(0, 0); show.InsertKeyFrame(0.15f, 1); // fade in; it shrinks away on departure
        show.Duration = path.Duration;
        plane.StartAnimation("Offset", path);
        plane.StartAnimation("RotationAngleInDegrees", bank);
        plane.StartAnimation("Opacity", show);

        // The gaze tracks the plane: (1, -0.8) while it is high, (1, 0) halfway through, and (0.3,
        // 0) once it has landed.
        Look(1f, -0.8f);
        Later(t / 2, () => { if (g == _reactionGeneration) Look(1f, 0); });
        // The hands start moving at 60% of the flight, so they are already on the way when the
        // plane touches down at (60, 12).
        Later(t * 6 / 10, () =>
        {
            if (g != _reactionGeneration) return;
            // Right hand reaches for the plane, left hand follows.
            HandTo(_handR, new Vector3(58, 18, 0));
            HandTo(_handL, new Vector3(46, 20, 0));
        });
        Later(t, () =>
        {
            if (g != _reactionGeneration) return;
            Look(0.3f, 0);
            FlashMood(Mood.Happy, 900);
            Twinkle(new Vector2(74, 2), 60);
            // Under reduced motion the glance, mood flash and twinkle still play; only the squash
            // beat on the body is skipped.
            if (Motion.Reduced) return;
            var beat = _c.CreateVector3KeyFrameAnimation();
            // Starting from "this.StartingValue" continues from whatever scale the body currently
            // has, so the beat does not jump if another animation left the body mid-scale.
            beat.InsertExpressionKeyFrame(0, "this.StartingValue");
            beat.InsertKeyFrame(0.3f, new Vector3(1.07f, 0.92f, 1), Motion.EaseOut(_c));
            beat.InsertKeyFrame(1, Vector3.One, Motion.EaseInOut(_c));
            beat.Duration = TimeSpan.FromMilliseconds(320);
            _body.StartAnimation("Scale", beat);
        });
        Later(t + 700, () =>
        {
            // This step checks _prop instead of the generation. It still runs after a newer
            // reaction has begun, as long as nothing else has replaced _prop.
            if (_prop != plane) return;
            HandTo(_handL); HandTo(_handR);
            // With only a final keyframe, the glide starts from the plane's current offset.
            var away = _c.CreateVector3KeyFrameAnimation();
            away.InsertKeyFrame(1, new Vector3(21, 24, 0), Motion.EaseIn(_c));  // glides off like a plane
            away.Duration = TimeSpan.FromMilliseconds(260);
            var vanish = _c.CreateVector3KeyFrameAnimation();
            // The scale collapses X and Y to zero from the mirrored (-1, 1, 1), so the plane
            // shrinks to a point while it glides off.
            vanish.InsertKeyFrame(1, new Vector3(0, 0, 1), Motion.EaseIn(_c));
            vanish.Duration = away.Duration;
            // The scoped batch captures the two animations started before End. Its Completed
            // handler runs when both 260 ms animations finish, then removes and disposes the
            // plane. _prop is cleared only if it still points at this plane.
            var done = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
            plane.StartAnimation("Offset", away); plane.StartAnimation("Scale", vanish);
            done.End();
            done.Completed += (_, _) =>
            {
                _root.Children.Remove(plane);
                if (_prop == plane) _prop = null;
                plane.Dispose();
            };
        });
    }

    /// <summary>
    /// Microsleep: eyes close and the body slowly tips over, then it jolts awake with a hup, eyes wide, springs upright
    /// and glances around, blushing.
    /// </summary>
    public void MicroNap()
    {
        // Both guards return before BeginReaction, so when the nap is skipped, any reaction
        // already running is left untouched.
        if (Calm) return;
        if (Motion.Reduced) return;
        int g = BeginReaction("MicroNap");
        SetEyes(EyeForm.Closed);
        int spin = ++_spinGeneration;
        // One slow lean, pivoting at the base.
        _body.CenterPoint = new Vector3(32, H, 0);
        var lean = _c.CreateScalarKeyFrameAnimation();
        lean.InsertKeyFrame(0, 0);
        // The bezier's control points keep the lean slow at first and faster toward the end, like
        // nodding off.
        lean.InsertKeyFrame(1, 18, _c.CreateCubicBezierEasingFunction(new Vector2(0.50f, 0f), new Vector2(0.90f, 0.6f)));
        lean.Duration = TimeSpan.FromMilliseconds(1700);
        _body.StartAnimation("RotationAngleInDegrees", lean);
        Later(1700, () =>
        {
            // If a newer reaction has taken over, the spin token is still passed to EndSpin so
            // this rotation does not stay held.
            if (g != _reactionGeneration) { EndSpin(spin); return; }
            Notch.Core.Sounds.Play(Notch.Core.Sfx.Hup); // a lazy little hup
            Content();
            Motion.SpringV3(_eyeL, "Scale", new Vector3(1.25f, 1.25f, 1));
            Motion.SpringV3(_eyeR, "Scale", new Vector3(1.25f, 1.25f, 1));
            // A bouncy spring brings the rotation back from 18° to upright, giving the jolt awake.
            Motion.SpringScalar(_body, "RotationAngleInDegrees", 0, Motion.Bouncy);
            var shake = _c.CreateVector3KeyFrameAnimation();
            shake.InsertExpressionKeyFrame(0, "this.StartingValue");
            shake.InsertKeyFrame(0.3f, new Vector3(0, -4, 0), Motion.EaseOut(_c));
            shake.InsertKeyFrame(1, Vector3.Zero, Motion.EaseInOut(_c));
            shake.Duration = TimeSpan.FromMilliseconds(380);
            _body.StartAnimation("Offset", shake);
            // The follow-ups are timed from the wake-up: eyes widen, then at 300 ms it looks to
            // one side and blushes, looks the other way at 700, recentres at 1100, and the eyes
            // shrink back at 420. Blush(false) at 1500 and EndSpin at 900 are not gated, so the
            // blush and the spin are always released.
            Later(420, () => { if (g == _reactionGeneration) { Motion.SpringV3(_eyeL, "Scale", Vector3.One); Motion.SpringV3(_eyeR, "Scale", Vector3.One); } });
            Later(300, () => { if (g == _reactionGeneration) { Look(-1f, 0); Blush(true); } });
            Later(700, () => { if (g == _reactionGeneration) Look(1f, 0); });
            Later(1100, () => { if (g == _reactionGeneration) Look(0, 0); });
            Later(1500, () => Blush(false));
            Later(900, () => EndSpin(spin));
        });
    }

    /// <summary>
    /// You helped it (a "thank you"): eyes close, a hand reaches out and a small droplet floats off; then happy eyes,
    /// both hands up, a twinkle and a wiggle of gratitude.
    /// </summary>
    public void Helped()
    {
        int g = BeginReaction("Helped");
        // The right hand reaches out at (53, 6), pulls in to (6, 3) at 180 ms, and goes back out
        // to (55, 8) at 400 ms, where the droplet appears.
        HandTo(_handR, new Vector3(53, 6, 0));
        SetEyes(EyeForm.Closed);
        Later(180, () => { if (g == _reactionGeneration) HandTo(_handR, new Vector3(6, 3, 0)); });
        Later(400, () =>
        {
            if (g != _reactionGeneration) return;
            HandTo(_handR, new Vector3(55, 8, 0));
            // The droplet is a 6×8 shape made of a larger water ellipse and a smaller one inside
            // it, placed just beside the outstretched hand.
            var drop = Shapes(new Vector2(6, 8), Ell(new Vector2(3, 5), new Vector2(2.4f, 2.7f), Water), Ell(new Vector2(3, 3), new Vector2(1.2f, 2.2f), Water));
            _root.Children.InsertAtTop(drop);
            Float(drop, new Vector3(65, 2, 0), new Vector3(9, 6, 0), 520);
        });
        Later(620, () =>
        {
            if (g != _reactionGeneration) return;
            SetEyes(EyeForm.Happy);
            // Passing g lets Hands skip its later steps once a newer reaction has begun.
            Hands(new Vector3(-6, 30, 0), new Vector3(57, 30, 0), 1f, 950, g); // both up
            Twinkle(new Vector2(67, 20), 180);
            if (Motion.Reduced) return;
            var wig = _c.CreateVector3KeyFrameAnimation();
            wig.InsertExpressionKeyFrame(0, "this.StartingValue");
            wig.InsertKeyFrame(0.3f, new Vector3(0.95f, 1.09f, 1), Motion.EaseOut(_c));
            wig.InsertKeyFrame(0.8f, new Vector3(0.96f, 1.07f, 1));
            wig.InsertKeyFrame(1, Vector3.One, Motion.EaseInOut(_c));
            wig.Duration = TimeSpan.FromMilliseconds(1000);
            _body.StartAnimation("Scale", wig);
            Sway(3, 900);
        });
        // Content runs at 1650 ms, after the 1000 ms wiggle that started at 620 has finished.
        Later(1650, () => { if (g == _reactionGeneration) Content(); });
    }

    /// <summary>
    /// Bonk: it pops up high with a hard squash-and-stretch and a twist, lands with a wobble, then squints.
    /// </summary>
    public void Bonk()
    {
        if (Calm) return;
        int g = BeginReaction("Bonk");
        Notch.Core.Sounds.Play(Notch.Core.Sfx.Bonk);
        // Under reduced motion Bonk still cancels the previous reaction and plays its sound, but
        // it only does a plain Hop.
        if (Motion.Reduced) { Hop(); return; }
        var ease = Motion.EaseIn(_c); var easeOut = Motion.EaseOut(_c); var easeIO = Motion.EaseInOut(_c);
        // Over 1400 ms the body dips 2 at 56 ms, rises to -85 by 238 ms, drifts there until 476
        // ms, slams down to 7 at 700 ms, and bounces at 840 and 980 before settling back at zero.
        var bonk = _c.CreateVector3KeyFrameAnimation();
        bonk.InsertExpressionKeyFrame(0, "this.StartingValue");
        bonk.InsertKeyFrame(0.04f, new Vector3(0, 2, 0), easeOut);
        bonk.InsertKeyFrame(0.17f, new Vector3(-2, -85, 0), easeOut);
        bonk.InsertKeyFrame(0.34f, new Vector3(4, -85, 0));
        bonk.InsertKeyFrame(0.5f, new Vector3(6, 7, 0), ease);
        bonk.InsertKeyFrame(0.6f, new Vector3(6, 2, 0), easeOut);
        bonk.InsertKeyFrame(0.7f, new Vector3(6, 5, 0), ease);
        bonk.InsertKeyFrame(1, Vector3.Zero, easeIO);
        bonk.Duration = TimeSpan.FromMilliseconds(1400);
        _body.StartAnimation("Offset", bonk);
        // The squash keyframes match the flight. The body stretches tall on the way up, squashes
        // flat to (1.26, 0.74) at the 0.5 impact, then wobbles back to 1.
        var squash = _c.CreateVector3KeyFrameAnimation();
        squash.InsertExpressionKeyFrame(0, "this.StartingValue");
        squash.InsertKeyFrame(0.04f, new Vector3(1.16f, 0.84f, 1), easeOut);
        squash.InsertKeyFrame(0.12f, new Vector3(0.84f, 1.20f, 1), easeOut);
        squash.InsertKeyFrame(0.34f, new Vector3(0.86f, 1.18f, 1));
        squash.InsertKeyFrame(0.48f, new Vector3(0.90f, 1.14f, 1));
        squash.InsertKeyFrame(0.50f, new Vector3(1.26f, 0.74f, 1), easeOut);
        squash.InsertKeyFrame(0.60f, new Vector3(0.94f, 1.07f, 1), easeIO);
        squash.InsertKeyFrame(0.70f, new Vector3(1.07f, 0.94f, 1), easeIO);
        squash.InsertKeyFrame(1, Vector3.One, easeIO);
        squash.Duration = bonk.Duration;
        _body.StartAnimation("Scale", squash);
        int spin = ++_spinGeneration; // a newer spin supersedes this one
        // Unlike MicroNap's base pivot, the twist pivots around the middle of the body (y = H/2).
        _body.CenterPoint = new Vector3(32, H / 2, 0);
        var twist = _c.CreateScalarKeyFrameAnimation();
        twist.InsertKeyFrame(0, 0);
        twist.InsertKeyFrame(0.17f, -24, easeOut);
        twist.InsertKeyFrame(0.48f, 10, easeIO);
        twist.InsertKeyFrame(0.60f, -4, easeIO);
        twist.InsertKeyFrame(1, 0, easeIO);
        twist.Duration = bonk.Duration;
        // Only the twist is started inside this batch, so the spin token is released when the
        // rotation ends, even if a newer reaction has begun by then.
        var done = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
        _body.StartAnimation("RotationAngleInDegrees", twist);
        done.End();
        done.Completed += (_, _) => EndSpin(spin); // release the spin once the twist ends
        // 700 ms is keyframe 0.5 of the 1400 ms bonk, which is the moment of impact, so the
        // landing sound and the squint line up with the squash.
        Later(700, () =>
        {
            if (g != _reactionGeneration) return;
            Notch.Core.Sounds.Play(Notch.Core.Sfx.Land);
            Squint(380, g, 0.15f); // squint from the blow
        });
        Later(1100, () => { if (g == _reactionGeneration) Blink(true); });
    }

    /// <summary>
    /// Sleeping-only detail: three stacked Zs drift up past the mascot as it snoozes.
    /// </summary>
    void Snore()
    {
        if (Motion.Reduced) return;
        for (int i = 0; i < 3; i++)
        {
            // With i = 0, 1 and 2, the Zs are 5, 7 and 9 units wide.
            float s = 5 + i * 2; // stack a touch larger at the front
            int n = i;
            // Each Z is scheduled with its own delay (0, 650 and 1300 ms). It is built only when
            // its turn comes, and only if the mood is still Sleepy at that moment.
            Later(i * 650, () =>
            {
                if (_mood != Mood.Sleepy) return; // woke up before this one drifted out — don't spawn an orphan Z
                using var pb = new Microsoft.Graphics.Canvas.Geometry.CanvasPathBuilder(null);
                // The open path goes along the top, diagonally down to the bottom-left, then along
                // the bottom, which draws a Z inset by 1 unit.
                pb.BeginFigure(new Vector2(1, 1)); pb.AddLine(new Vector2(s + 1, 1)); pb.AddLine(new Vector2(1, s + 1));
                pb.AddLine(new Vector2(s + 1, s + 1)); pb.EndFigure(Microsoft.Graphics.Canvas.Geometry.CanvasFigureLoop.Open);
                var sh = _c.CreateSpriteShape(Path(Microsoft.Graphics.Canvas.Geometry.CanvasGeometry.CreatePath(pb)));
                sh.StrokeBrush = _c.CreateColorBrush(Color.FromArgb(0xFF, 0xe2, 0xe6, 0xf8));
                sh.StrokeThickness = 1.7f; sh.StrokeStartCap = sh.StrokeEndCap = CompositionStrokeCap.Round; sh.StrokeLineJoin = CompositionStrokeLineJoin.Round;
                // The group is s+2 wide, which leaves the 1-unit inset on both sides for the
                // round-capped stroke.
                var group = Shapes(new Vector2(s + 2), sh);
                _root.Children.InsertAtTop(group);
                // Starting points step from (54, 2) to (58, -1) to (62, -4), so the later, larger
                // Zs begin further right and higher.
                Float(group, new Vector3(54 + n * 4, 2 - n * 3, 0), new Vector3(7 + n * 2, -14, 0), 1600);
            });
        }
    }

    /// <summary>
    /// Hiccups: three quick hics, each a little hop with a squash, wide eyes, a round mouth and a bubble floating up;
    /// then a glance down and back.
    /// </summary>
    public void Hiccup()
    {
        if (Calm) return;
        if (Motion.Reduced) return;
        int g = BeginReaction("Hiccup");
        for (int i = 0; i < 3; i++)
        {
            // The hics fire at 0, 720 and 1440 ms. Each one checks the generation on its own, so a
            // newer reaction stops any hics that have not played yet.
            Later(i * 720, () =>
            {
                if (g != _reactionGeneration) return;
                // A little hop up and back.
                var bow = _c.CreateVector3KeyFrameAnimation();
                bow.InsertExpressionKeyFrame(0, "this.StartingValue");
                bow.InsertKeyFrame(0.15f, new Vector3(0, -5, 0), Motion.EaseOut(_c));
                bow.InsertKeyFrame(1, Vector3.Zero, Motion.EaseInOut(_c));
                bow.Duration = TimeSpan.FromMilliseconds(380);
                _body.StartAnimation("Offset", bow);
                var spring = _c.CreateVector3KeyFrameAnimation();
                spring.InsertExpressionKeyFrame(0, "this.StartingValue");
                spring.InsertKeyFrame(0.15f, new Vector3(0.94f, 1.08f, 1), Motion.EaseOut(_c));
                spring.InsertKeyFrame(1, Vector3.One, Motion.EaseInOut(_c));
                spring.Duration = bow.Duration;
                _body.StartAnimation("Scale", spring);
                // Eyes pop wide.
                var eyes = _c.CreateVector3KeyFrameAnimation();
                eyes.InsertExpressionKeyFrame(0, "this.StartingValue");
                eyes.InsertKeyFrame(0.15f, new Vector3(1.28f, 1.28f, 1), Motion.EaseOut(_c));
                eyes.InsertKeyFrame(1, Vector3.One, Motion.EaseInOut(_c));
                eyes.Duration = TimeSpan.FromMilliseconds(450);
                // One animation object is started on both eyes, so they pop together with
                // identical timing.
                _eyeL.StartAnimation("Scale", eyes); _eyeR.StartAnimation("Scale", eyes);
                Notch.Core.Sounds.Play(Notch.Core.Sfx.Hic);
                // Round mouth on the hic.
                var open = _c.CreateVector3KeyFrameAnimation();
                // The mouth starts and ends at zero scale, so it is visible only during the 360 ms
                // of the hic, peaking at (0.45, 0.6).
                open.InsertKeyFrame(0, new Vector3(0, 0, 1));
                open.InsertKeyFrame(0.2f, new Vector3(0.45f, 0.6f, 1), Motion.EaseOut(_c));
                open.InsertKeyFrame(1, new Vector3(0, 0, 1), Motion.EaseIn(_c));
                open.Duration = TimeSpan.FromMilliseconds(360);
                _mouth.StartAnimation("Scale", open);
                // A bubble floats up.
                var bubble = Shapes(new Vector2(16),
                    Ring(new Vector2(8f, 8f), new Vector2(6.4f), Color.FromArgb(220, 205, 225, 255), 2f),
                    Ell(new Vector2(5.6f, 5.4f), new Vector2(1.8f, 1.4f), Color.FromArgb(230, 255, 255, 255)));
                _root.Children.InsertAtTop(bubble);
                Float(bubble, new Vector3(46, 6, 0), new Vector3(8, -22, 0), 760);
            });
        }
        // About 860 ms after the last hic begins, the gaze drops to (0, 0.5), then recentres 500
        // ms later; both steps are gated on the generation.
        Later(2300, () => { if (g == _reactionGeneration) { Look(0, 0.5f); Later(500, () => { if (g == _reactionGeneration) Look(0, 0); }); } });
    }

    /// <summary>
    /// Butterfly: a little butterfly flutters in from the right and settles by the mascot, which reaches over to pat it;
    /// it fades away and the hand comes back down.
    /// </summary>
    public void Butterfly()
    {
        if (Calm) return;
        if (Motion.Reduced) return;
        int g = BeginReaction("Butterfly");
        var wing = Color.FromArgb(235, 236, 232, 255); // pale lavender wing
        var inner = Color.FromArgb(255, 205, 196, 250); // lilac inner edge
        var fly = _c.CreateContainerVisual();
        fly.Size = new Vector2(20); fly.CenterPoint = new Vector3(10, 10, 0);
        // Each wing is a 20×20 shape drawn from a wing-coloured rectangle and an inner-coloured
        // one. The inner rectangle sits at x 11 for dx = -1 and at x 2 otherwise. Wing adds the
        // shape to fly itself.
        ShapeVisual Wing(float dx)
        {
            var w = Shapes(new Vector2(20), Rect(new Vector2(1, 2), new Vector2(9, 10), wing),
                Rect(new Vector2(dx == -1 ? 11 : 2, 13), new Vector2(7, 5), inner, 180));
            fly.Children.InsertAtTop(w);
            return w;
        }
        var left = Wing(-1); var right = Wing(1);
        // The rounded body rectangle is inserted after the wings, so it draws above them.
        fly.Children.InsertAtTop(Shapes(new Vector2(20), RRect(new Vector2(9, 4.5f), new Vector2(2, 11), 1, Color.FromArgb(255, 150, 140, 190))));
        _root.Children.InsertAtTop(fly);
        // The removed flag is shared by the delayed lambdas below. It stops a flap or a reach from
        // running after the butterfly has been removed, and guards against removing it twice.
        bool removed = false;
        // Each call plays one wing stroke lasting ms: the left wing rotates 0→32° while the right
        // goes 0→-32°. Their Y scales swing in opposite directions between 0.8 and 1.2.
        void Flap(int ms)
        {
            var open = _c.CreateScalarKeyFrameAnimation(); open.InsertKeyFrame(0, 0); open.InsertKeyFrame(1, 32, Motion.EaseInOut(_c));
            var up = _c.CreateScalarKeyFrameAnimation(); up.InsertKeyFrame(0, 0); up.InsertKeyFrame(1, -32, Motion.EaseInOut(_c));
            // Die Höhe pendelt zwischen 0.8 und 1.2, nicht mit den Winkeln der Drehung.
            var grow = _c.CreateScalarKeyFrameAnimation(); grow.InsertKeyFrame(0, 0.8f); grow.InsertKeyFrame(1, 1.2f, Motion.EaseInOut(_c));
            var shrink = _c.CreateScalarKeyFrameAnimation(); shrink.InsertKeyFrame(0, 1.2f); shrink.InsertKeyFrame(1, 0.8f, Motion.EaseInOut(_c));
            open.Duration = up.Duration = grow.Duration = shrink.Duration = TimeSpan.FromMilliseconds(ms);
            left.Scale = new Vector3(1, 0.8f, 1); right.Scale = new Vector3(1, 1.2f, 1);
            left.RotationAngleInDegrees = -20; right.RotationAngleInDegrees = 20;
            left.StartAnimation("RotationAngleInDegrees", open); left.StartAnimation("Scale.Y", grow);
            right.StartAnimation("RotationAngleInDegrees", up); right.StartAnimation("Scale.Y", shrink);
        }
        Flap(240);
        // The path ends at land, 1700 ms in, which is also when the fade-out step below starts.
        var land = new Vector3(22, -16, 0); // where it settles
        // From off the right edge, a lazy curve in; it fades in on the way.
        var path = _c.CreateVector3KeyFrameAnimation();
        // It enters from x 98 and weaves down to land through three eased waypoints, with opacity
        // reaching 1 in the first 15%.
        path.InsertKeyFrame(0, new Vector3(98, -10, 0));
        path.InsertKeyFrame(0.3f, new Vector3(72, -16, 0), Motion.EaseInOut(_c));
        path.InsertKeyFrame(0.55f, new Vector3(60, -6, 0), Motion.EaseInOut(_c));
        path.InsertKeyFrame(0.8f, new Vector3(32, -18, 0), Motion.EaseInOut(_c));
        path.InsertKeyFrame(1, land, Motion.EaseOut(_c));
        path.Duration = TimeSpan.FromMilliseconds(1700);
        var shown = _c.CreateScalarKeyFrameAnimation(); shown.InsertKeyFrame(0, 0); shown.InsertKeyFrame(0.15f, 1);
        shown.Duration = path.Duration;
        fly.StartAnimation("Offset", path);
        fly.StartAnimation("Opacity", shown);
        Look(1f, -0.5f);
        // The second flap is slower (380 ms), so the wings beat more lazily as it comes in to
        // land.
        Later(600, () => { if (!removed) Flap(380); }); // slow wings while it lands
        Later(1200, () => { if (!removed) HandTo(_handR, new Vector3(56, 18, 0)); }); // reach over to pat it
        Later(1700, () =>
        {
            // It fades out as it settles.
            var gone = _c.CreateScalarKeyFrameAnimation(); gone.InsertKeyFrame(0, 1); gone.InsertKeyFrame(1, 0, Motion.EaseIn(_c));
            gone.Duration = TimeSpan.FromMilliseconds(500);
            fly.StartAnimation("Opacity", gone);
            // Removal waits for the 500 ms fade to finish. The removed check prevents a second
            // removal and dispose.
            Later(500, () => { if (removed) return; removed = true; _root.Children.Remove(fly); fly.Dispose(); });
            // Content and the pat squash run after the fade has started, but they are not gated on
            // the generation.
            Content();
            if (Motion.Reduced) return;
            var pat = _c.CreateVector3KeyFrameAnimation();
            pat.InsertExpressionKeyFrame(0, "this.StartingValue");
            pat.InsertKeyFrame(0.35f, new Vector3(0.94f, 1.1f, 1), Motion.EaseOut(_c));
            pat.InsertKeyFrame(0.8f, new Vector3(0.96f, 1.06f, 1));
            pat.InsertKeyFrame(1, Vector3.One, Motion.EaseInOut(_c));
            pat.Duration = TimeSpan.FromMilliseconds(900);
            _body.StartAnimation("Scale", pat);
        });
        // Only this step checks g. A newer reaction keeps its own hand pose, but the butterfly
        // still fades out and is removed.
        Later(3500, () => { if (g == _reactionGeneration) HandTo(_handR); }); // hand back down
    }
}
