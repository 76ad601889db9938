/*
 * Drives the blob's face and body from a current mood and one-off gestures, all through spring and
 * key-frame animations on composition visuals. SetMood is the hub: it records the mood, bumps a
 * mood generation, and then picks eyes, mouth, head tilt, hand, gaze and blinking to match.
 * FlashMood and Celebrate use that generation so a delayed return to a previous mood is dropped if
 * any other mood change happens first. SetEyes keeps its own swap counter so delayed eye swaps
 * from an older call do nothing. Most gestures return early when Calm or Motion.Reduced is set,
 * and particle effects remove and dispose their visuals once their animations finish.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Notch.Core;
using System;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI;

namespace Notch.UI;

/// Notch's body: soft blob with eyes and a mouth, built from composition visuals.
sealed partial class Blob
{
    /// <summary>
    /// Applies a new mood; every visual choice below is driven by the new mood m and, for hand and
    /// gaze, by the previous mood kept in from.
    /// </summary>
    public void SetMood(Mood m)
    {
        // Setting the same mood again does nothing and leaves the generation untouched, so a
        // pending FlashMood revert still runs.
        if (m == _mood) return;
        // Any real change bumps the generation, which cancels the delayed revert of every earlier
        // FlashMood.
        _moodGeneration++;
        SetChattering(false);
        StopPopcorn();
        SetMusicListening(listening: false);
        var from = _mood;
        _mood = m;
        var happy = m == Mood.Happy;
        var sleepy = m == Mood.Sleepy;
        // Open eyes are used for every mood except Happy and Sleepy; EyeShape uses this to decide
        // whether blinking restarts.
        var open = !happy && !sleepy;

        SetEyes(happy ? EyeForm.Happy : sleepy ? EyeForm.Shut : EyeForm.Open);
        // The mouth only shows for Hungry; every other mood springs it to zero width and height.
        Motion.SpringV3(_mouth, "Scale", m == Mood.Hungry ? Vector3.One : new Vector3(0, 0, 1), Motion.Bouncy);
        EyeShape(m, open);
        // The ask tilts his head.
        Motion.SpringScalar(_root, "RotationAngleInDegrees", m == Mood.Ask ? -8 : 0, Motion.Bouncy);
        // The hand is only animated when entering or leaving Ask, so other transitions leave
        // whatever the hand is doing alone.
        if (m == Mood.Ask || from == Mood.Ask)
        {
            // The ask raises his hand; leaving it lowers the hand again.
            Motion.SpringV3(_handR, "Scale", m == Mood.Ask ? Vector3.One : new Vector3(0, 0, 1), Motion.Bouncy);
            Motion.SpringV3(_handR, "Offset", m == Mood.Ask ? AskHand : HandRestR, Motion.Bouncy);
        }
        // Sad looks down and Busy looks up and aside; leaving either recentres the gaze, while
        // going straight from Sad to Busy jumps to Busy's look.
        if (m == Mood.Sad) Look(0, .8f);
        else if (m == Mood.Busy) Look(.6f, -.7f);
        else if (from == Mood.Busy || from == Mood.Sad) Look(0, 0);
        // Pleased with himself
        if (m == Mood.Happy) Hop();
    }

    /// <summary>
    /// Sets eye scale and blinking for the mood; for Happy and Sleepy (open is false) neither
    /// branch runs and blinking is left as it was.
    /// </summary>
    void EyeShape(Mood m, bool open)
    {
        // Curious and hungry open his eyes wider and hold them there without blinking.
        if (m == Mood.Curious || m == Mood.Hungry)
        {
            StopBlinking(new Vector3(1.18f, 1.18f, 1));
            return;
        }
        // Sad keeps his eyes open, squashed lower.
        if (m == Mood.Sad) StopBlinking(new Vector3(1, .62f, 1));
        else if (open) { _blinking = false; StartBlinking(); }
    }

    // Shows a mood briefly, then settles - used for things that happen to Notch.
    public void FlashMood(Mood m, int ms, Mood back = Mood.Idle)
    {
        // The mood is set first and the generation read afterwards, so only mood changes after
        // this call cancel the revert.
        SetMood(m);
        var generation = _moodGeneration;
        DispatcherQueue.GetForCurrentThread().TryEnqueue(DispatcherQueuePriority.Low, async () =>
        {
            await Task.Delay(ms);
            // For example FlashMood(Happy, 1400) returns to Idle after 1400 ms unless another
            // SetMood changed the mood meanwhile.
            if (generation == _moodGeneration) SetMood(back);
        });
    }

    /// <summary>
    /// Fades in over 140 ms and out over 90 ms.
    /// </summary>
    void Fade(Visual v, bool on) =>
        Motion.Scalar(v, "Opacity", on ? 1 : 0, on ? 140 : 90);

    // Which pair of eyes is showing, held as a value and shown as plain opacity (EyeForm: Blob.Touch.cs).
    ShapeVisual[] Eyes(EyeForm form) => form switch
    {
        EyeForm.Happy => [_happyL, _happyR],
        EyeForm.Closed => [_closedL, _closedR],
        _ => [_eyeL, _eyeR],
    };
    /// <summary>
    /// Swaps which pair of eye visuals is visible; each call takes a new value of _eyeSwap, and
    /// every delayed step checks it, so a newer call makes older pending steps do nothing.
    /// </summary>
    void SetEyes(EyeForm form)
    {
        // Asking for the form already showing returns before the counter moves, so pending steps
        // of the last real swap still run.
        if (form == _eyeForm) return;
        var from = _eyeForm;
        _eyeForm = form;
        var swap = ++_eyeSwap;
        // Nearly flat and slightly wide: the shared in-between shape for both leaving and
        // returning to open eyes.
        var squashed = new Vector3(1.05f, 0.1f, 1);
        if (from == EyeForm.Open)
        {
            // Squash the open eyes flat first, then swap once the squash has run.
            foreach (var e in Eyes(EyeForm.Open))
                Motion.SpringV3(e, "Scale", squashed, Motion.Snappy);
            // 70 ms gives the Snappy squash time to flatten the open eyes before the opacities
            // swap instantly.
            Later(70, () =>
            {
                if (_eyeSwap != swap) return;
                foreach (var e in Eyes(EyeForm.Open)) SetOpacityNow(e, 0);
                foreach (var e in Eyes(form)) SetOpacityNow(e, 1);
            });
            return;
        }
        if (form == EyeForm.Open)
        {
            // Coming back: the open eyes start flat from the squash and spring open.
            foreach (var e in Eyes(from)) SetOpacityNow(e, 0);
            foreach (var e in Eyes(EyeForm.Open))
            {
                // The running scale spring is stopped first, otherwise it would overwrite the flat
                // starting scale set on the next line.
                e.StopAnimation("Scale");
                e.Scale = squashed;
                SetOpacityNow(e, 1);
                Motion.SpringV3(e, "Scale", Vector3.One, Motion.Snappy);
            }
            return;
        }
        // Hide the old form, then bring the new one up a beat later;
        // happy comes up from a small 'o'.
        foreach (var e in Eyes(from)) Motion.Scalar(e, "Opacity", 0, 70);
        Later(70, () =>
        {
            if (_eyeSwap != swap) return;
            // Ein Zähler für beide Augen, sonst überspringt das zweite das späte Zeigen des ersten.
            var gen = _eyeSwap = unchecked(_eyeSwap + 1);
            foreach (var e in Eyes(form))
            {
                // Reset before the opacity goes up.
                e.StopAnimation("Scale");
                // Happy eyes grow from a 0.2 dot; any other form opens from the same flat squash.
                e.Scale = form == EyeForm.Happy ? new Vector3(.2f, .2f, 1) : squashed;
                // Shown now and once more a turn later, in case this frame's value is overruled.
                void show()
                {
                    // A later SetEyes call changes _eyeSwap, so this eye's queued second show then
                    // does nothing.
                    if (_eyeSwap != gen) return;
                    e.StopAnimation("Opacity");
                    Motion.Scalar(e, "Opacity", 1);
                }
                show();
                // The second show runs on a later low-priority dispatcher turn.
                DispatcherQueue.GetForCurrentThread().TryEnqueue(DispatcherQueuePriority.Low, () => show());
                Motion.SpringV3(e, "Scale", Vector3.One, Motion.Snappy);
            }
        });
    }

    /// <summary>
    /// Squash-and-hop of 560 ms: at 18% (about 100 ms) the body is squat at 1.10 by 0.88, and at
    /// 45% (about 252 ms) it is tall and 7 units up.
    /// </summary>
    public void Hop()
    {
        if (Motion.Reduced) return;
        var ease = Motion.EaseInOut(_c);
        var bounce = Motion.EaseOut(_c);
        var squash = _c.CreateVector3KeyFrameAnimation();
        // Starting from the current scale lets a hop interrupt another body animation without a
        // jump.
        squash.InsertExpressionKeyFrame(0f, "this.StartingValue");
        squash.InsertKeyFrame(0.18f, new Vector3(1.10f, 0.88f, 1f), ease);
        squash.InsertKeyFrame(0.45f, new Vector3(0.94f, 1.08f, 1f), ease);
        squash.InsertKeyFrame(0.75f, new Vector3(1.03f, 0.97f, 1f), ease);
        squash.InsertKeyFrame(1f, Vector3.One, ease);
        squash.Duration = TimeSpan.FromMilliseconds(560);
        _body.StartAnimation("Scale", squash);

        var hop = _c.CreateVector3KeyFrameAnimation();
        hop.InsertExpressionKeyFrame(0f, "this.StartingValue");
        // The offset key frames are absolute, so the body always ends at offset zero whatever
        // offset it started from.
        hop.InsertKeyFrame(0.18f, Vector3.Zero);
        hop.InsertKeyFrame(0.45f, new Vector3(0, -7, 0), bounce);
        hop.InsertKeyFrame(0.75f, Vector3.Zero, Motion.EaseIn(_c));
        hop.InsertKeyFrame(1f, Vector3.Zero);
        hop.Duration = TimeSpan.FromMilliseconds(560);
        _body.StartAnimation("Offset", hop);
    }

    /// <summary>
    /// Closes the mouth with a spring even under reduced motion, and only the 420 ms body squash is
    /// skipped.
    /// </summary>
    public void Gulp()
    {
        Motion.SpringV3(_mouth, "Scale", new Vector3(0, 0, 1), Motion.Snappy);
        if (Motion.Reduced) return;
        var ease = Motion.EaseInOut(_c);
        var squash = _c.CreateVector3KeyFrameAnimation();
        squash.InsertExpressionKeyFrame(0f, "this.StartingValue");
        squash.InsertKeyFrame(0.25f, new Vector3(1.14f, 0.84f, 1f), ease);
        squash.InsertKeyFrame(0.55f, new Vector3(0.95f, 1.06f, 1f), ease);
        squash.InsertKeyFrame(1f, Vector3.One, ease);
        squash.Duration = TimeSpan.FromMilliseconds(420);
        _body.StartAnimation("Scale", squash);
    }

    // A soft pink cheek, hidden until he blushes.
    ShapeVisual Cheek(float cx)
    {
        // Builds a 10 by 6 ellipse visual whose centre sits at x = cx and y = 33 on the body,
        // starting invisible.
        var v = _c.CreateShapeVisual();
        v.Size = new Vector2(10, 6);
        // Subtracting half the width centres it on cx; Cheek(15) covers x 10 to 20.
        v.Offset = new Vector3(cx - 5, 30, 0);
        var g = _c.CreateEllipseGeometry();
        g.Center = new Vector2(5, 3); g.Radius = new Vector2(5, 2.6f);
        var s = _c.CreateSpriteShape(g);
        s.FillBrush = _c.CreateColorBrush(Windows.UI.Color.FromArgb(150, 255, 120, 150));
        v.Shapes.Add(s);
        v.Opacity = 0;
        _body.Children.InsertAtTop(v);
        return v;
    }

    public void Blush(bool on)
    {
        // The cheeks are created on the first Blush only, and later calls reuse them.
        _blushL ??= Cheek(15);
        _blushR ??= Cheek(49);
        Blushing = on;
        // Blushing comes in over 300 ms and fades more slowly over 700 ms.
        Motion.Scalar(_blushL, "Opacity", on ? 1 : 0, on ? 300 : 700);
        Motion.Scalar(_blushR, "Opacity", on ? 1 : 0, on ? 300 : 700);
    }

    /// <summary>
    /// Sends count pink dots floating up from just above the body, each on its own visual that is
    /// removed when it finishes.
    /// </summary>
    public void Hearts(int count = 4)
    {
        if (Calm) return;
        if (Motion.Reduced) return;
        var pink = Windows.UI.Color.FromArgb(255, 0xFF, 0x78, 0xA0);
        for (int i = 0; i < count; i++)
        {
            // Diameter between 4 and 7.
            var size = 4 + (float)_rng.NextDouble() * 3;
            var v = _c.CreateShapeVisual();
            v.Size = new Vector2(size, size);
            var eg = _c.CreateEllipseGeometry();
            eg.Center = new Vector2(size / 2); eg.Radius = new Vector2(size / 2);
            var sp = _c.CreateSpriteShape(eg);
            sp.FillBrush = _c.CreateColorBrush(pink);
            v.Shapes.Add(sp);
            // Horizontal start is 32 plus or minus 20, so between 12 and 52.
            var startX = 32 + (float)(_rng.NextDouble() - 0.5) * 40;
            var start = new Vector3(startX, 8, 0);
            v.Offset = start;
            v.CenterPoint = new Vector3(size / 2, size / 2, 0);
            _root.Children.InsertAtTop(v);

            var rise = _c.CreateVector3KeyFrameAnimation();
            // There is no key frame at 0, so the rise starts from the offset just set; it climbs
            // 16 by halfway and 30 by the end with a small random drift.
            rise.InsertKeyFrame(0.5f, start + new Vector3(((float)_rng.NextDouble() - 0.5f) * 10, -16, 0), Motion.EaseOut(_c));
            rise.InsertKeyFrame(1f, start + new Vector3(((float)_rng.NextDouble() - 0.5f) * 16, -30, 0), Motion.EaseOut(_c));
            rise.Duration = TimeSpan.FromMilliseconds(900);
            // Dots are staggered 140 ms apart; with the default 4 the last one starts at 420 ms
            // and ends at 1320 ms.
            rise.DelayTime = TimeSpan.FromMilliseconds(i * 140);
            var shrink = _c.CreateVector3KeyFrameAnimation();
            shrink.InsertKeyFrame(0, new Vector3(0, 0, 1));
            shrink.InsertKeyFrame(0.25f, new Vector3(1.2f, 1.2f, 1), Motion.EaseOut(_c));
            shrink.InsertKeyFrame(1, new Vector3(0, 0, 1), Motion.EaseIn(_c));
            shrink.Duration = rise.Duration;
            shrink.DelayTime = rise.DelayTime;
            // The scoped batch covers both animations, so Completed fires only when both are done
            // and the visual is then removed and disposed.
            var batch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
            v.StartAnimation("Offset", rise);
            v.StartAnimation("Scale", shrink);
            batch.End();
            batch.Completed += (_, _) => { _root.Children.Remove(v); v.Dispose(); };
        }
    }

    /// <summary>
    /// The yawn sound plays whenever Calm is off, and only the animations are skipped under reduced
    /// motion.
    /// </summary>
    public void Yawn()
    {
        if (Calm) return;
        Sounds.Play(Sfx.Yawn);
        if (Motion.Reduced) return;
        var ease = Motion.EaseInOut(_c);
        // A deep yawn: the mouth opens wide and holds, both eyes squash into sleepy
        // slits along with it, and the body stretches up with it.
        var mouth = _c.CreateVector3KeyFrameAnimation();
        mouth.InsertKeyFrame(0f, new Vector3(0, 0, 1));
        mouth.InsertKeyFrame(.3f, new Vector3(.9f, 1.5f, 1), ease);
        mouth.InsertKeyFrame(.7f, new Vector3(1.0f, 1.7f, 1), ease);
        mouth.InsertKeyFrame(1f, new Vector3(0, 0, 1), ease);
        // Over 1700 ms the mouth is at 0.9 by 1.5 at 510 ms and widest at 1.0 by 1.7 at 1190 ms,
        // then closes.
        mouth.Duration = TimeSpan.FromMilliseconds(1700);
        _mouth.StartAnimation("Scale", mouth);

        var sleepyEyes = _c.CreateVector3KeyFrameAnimation();
        sleepyEyes.InsertExpressionKeyFrame(0f, "this.StartingValue");
        sleepyEyes.InsertKeyFrame(.25f, new Vector3(1.1f, .25f, 1), ease);
        sleepyEyes.InsertKeyFrame(.8f, new Vector3(1.1f, .2f, 1));
        sleepyEyes.InsertKeyFrame(1f, Vector3.One, ease);
        sleepyEyes.Duration = mouth.Duration;
        // One animation object drives both open eyes directly, whatever eye form is currently
        // shown.
        _eyeL.StartAnimation("Scale", sleepyEyes);
        _eyeR.StartAnimation("Scale", sleepyEyes);

        var body = _c.CreateVector3KeyFrameAnimation();
        body.InsertExpressionKeyFrame(0f, "this.StartingValue");
        body.InsertKeyFrame(.5f, new Vector3(0.95f, 1.08f, 1), ease);
        body.InsertKeyFrame(1f, Vector3.One, ease);
        body.Duration = mouth.Duration;
        _body.StartAnimation("Scale", body);
    }

    /// <summary>
    /// A Sleepy mood snores before the reduced-motion check, so snoring still happens without the
    /// 2000 ms breathing squash.
    /// </summary>
    public void Breathe()
    {
        if (_mood == Mood.Sleepy) Snore();
        if (Motion.Reduced) return;
        var ease = Motion.EaseInOut(_c);
        var v = _c.CreateVector3KeyFrameAnimation();
        v.InsertExpressionKeyFrame(0f, "this.StartingValue");
        v.InsertKeyFrame(0.45f, new Vector3(1.04f, 0.965f, 1), ease);
        v.InsertKeyFrame(1f, Vector3.One, ease);
        v.Duration = TimeSpan.FromMilliseconds(2000);
        _body.StartAnimation("Scale", v);
    }

    /// <summary>
    /// Resets the mood to Idle first, which also runs SetMood's eye, mouth and gaze changes, before
    /// the 900 ms stretch.
    /// </summary>
    public void Stretch()
    {
        if (Calm) return;
        SetMood(Mood.Idle);
        if (Motion.Reduced) return;
        var ease = Motion.EaseInOut(_c);
        // A long vertical stretch that holds briefly then springs back
        var v = _c.CreateVector3KeyFrameAnimation();
        v.InsertExpressionKeyFrame(0f, "this.StartingValue");
        // The tallest point, 0.90 by 1.16, is reached at 315 ms.
        v.InsertKeyFrame(0.35f, new Vector3(0.90f, 1.16f, 1), ease);
        v.InsertKeyFrame(0.60f, new Vector3(1.08f, 0.94f, 1), ease);
        v.InsertKeyFrame(1f, Vector3.One, ease);
        v.Duration = TimeSpan.FromMilliseconds(900);
        _body.StartAnimation("Scale", v);
        Blink(true); // closes his eyes briefly during the stretch
    }

    /// <summary>
    /// A quick 230 ms squash, skipped while Sleepy as well as under reduced motion.
    /// </summary>
    public void Bop(float strength = 1f)
    {
        if (Motion.Reduced || _mood == Mood.Sleepy) return;
        var ease = Motion.EaseOut(_c);
        var v = _c.CreateVector3KeyFrameAnimation();
        // Strength is clamped to 0.4 to 1.4, so s ranges from 0.024 to 0.084; the default 1 gives
        // 1.06 by 0.94 at 69 ms.
        var s = 0.06f * Math.Clamp(strength, 0.4f, 1.4f);
        v.InsertExpressionKeyFrame(0f, "this.StartingValue");
        v.InsertKeyFrame(0.3f, new Vector3(1 + s, 1 - s, 1), ease);
        v.InsertKeyFrame(1f, Vector3.One, Motion.EaseInOut(_c));
        v.Duration = TimeSpan.FromMilliseconds(230);
        _body.StartAnimation("Scale", v);
    }

    // A coloured wash over Notch; without a colour it fades away.
    public void SetTint(Windows.UI.Color? top = null, Windows.UI.Color? bottom = null)
    {
        // When only top is given the bottom is darkened per channel: (200, 100, 50) becomes (120,
        // 80, 30). With no top the colours stay as they were and only the opacity fades out, and
        // bottom is ignored.
        if (top is { } c)
        {
            _tintTop.Color = c;
            // A darker version of it towards the base
            _tintBottom.Color = bottom ?? Windows.UI.Color.FromArgb(255, (byte)(c.R * .6), (byte)(c.G * .8), (byte)(c.B * .6));
        }
        // The tint shows over 380 ms and fades over 500 ms.
        _tinted = top != null;
        Motion.Scalar(_tint, "Opacity", top != null ? 1 : 0, top == null ? 500 : 380);
    }

    /// <summary>
    /// Bursts count dots outward from a centre at (32, 26 + dy), each removed and disposed when its
    /// animations end.
    /// </summary>
    public void Sparkle(Windows.UI.Color color, int count = 8, float distance = 46, float dy = 0)
    {
        if (Calm) return;
        if (Motion.Reduced) return;
        var ctr = new Vector2(32, 26 + dy);
        for (int i = 0; i < count; i++)
        {
            // Angles are evenly spaced with up to 0.4 radians of jitter; with 8 dots they sit
            // about 45 degrees apart.
            var angle = (float)(i * Math.PI * 2 / count + _rng.NextDouble() * 0.4);
            // The travel is between distance and 1.4 times distance.
            var dist = distance + (float)_rng.NextDouble() * distance * 0.4f;
            var size = 3.5f + (float)_rng.NextDouble() * 2.5f;
            var v = _c.CreateShapeVisual();
            v.Size = new Vector2(size, size);
            var eg = _c.CreateEllipseGeometry();
            eg.Center = new Vector2(size / 2); eg.Radius = new Vector2(size / 2);
            var sp = _c.CreateSpriteShape(eg);
            sp.FillBrush = _c.CreateColorBrush(color);
            v.Shapes.Add(sp);
            v.CenterPoint = new Vector3(size / 2, size / 2, 0);
            // Subtracting half the size puts the dot's middle on the centre point.
            var start = new Vector3(ctr.X - size / 2, ctr.Y - size / 2, 0);
            v.Offset = start;
            _root.Children.InsertAtTop(v); // in front of the eyes

            // Vertical travel is scaled by 0.75, so the burst is an ellipse wider than it is tall.
            var end = start + new Vector3(MathF.Cos(angle) * dist, MathF.Sin(angle) * dist * 0.75f, 0);
            var pos = _c.CreateVector3KeyFrameAnimation();
            pos.InsertKeyFrame(1f, end, Motion.EaseOut(_c));
            pos.Duration = TimeSpan.FromMilliseconds(620);
            // A 12 ms stagger per dot, short enough to read as one burst.
            pos.DelayTime = TimeSpan.FromMilliseconds(i * 12);
            var scale = _c.CreateVector3KeyFrameAnimation();
            scale.InsertKeyFrame(0, new Vector3(0.2f, 0.2f, 1));
            scale.InsertKeyFrame(0.25f, new Vector3(1.3f, 1.3f, 1), Motion.EaseOut(_c));
            scale.InsertKeyFrame(1, new Vector3(0, 0, 1), Motion.EaseIn(_c));
            scale.Duration = TimeSpan.FromMilliseconds(620);
            scale.DelayTime = pos.DelayTime;
            var batch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
            v.StartAnimation("Offset", pos);
            v.StartAnimation("Scale", scale);
            batch.End();
            batch.Completed += (_, _) => { _root.Children.Remove(v); v.Dispose(); };
        }
    }

    // A moment of positive feedback: a happy face, a squash and hop, a spin
    // and a burst of sparkles at the peak.
    public void Celebrate(Windows.UI.Color color)
    {
        // The return mood is the current one, except that Happy returns to Idle, because
        // SetMood(Happy) while already Happy would change nothing.
        if (Calm) return;
        // Happy for a moment, then back to the mood he was in.
        FlashMood(Mood.Happy, 1400, _mood == Mood.Happy ? Mood.Idle : _mood);
        if (Motion.Reduced) return;
        var ease = Motion.EaseInOut(_c);

        // Pulse + soft bob
        var pulse = _c.CreateVector3KeyFrameAnimation();
        // A 1050 ms pulse with two squashes: the first at 126 ms and a smaller one at about 777
        // ms.
        pulse.InsertExpressionKeyFrame(0f, "this.StartingValue");
        pulse.InsertKeyFrame(0.12f, new Vector3(1.16f, 0.80f, 1), ease);
        pulse.InsertKeyFrame(0.32f, new Vector3(0.90f, 1.14f, 1), ease);
        pulse.InsertKeyFrame(0.62f, new Vector3(1.0f, 1.0f, 1), ease);
        pulse.InsertKeyFrame(0.74f, new Vector3(1.12f, 0.86f, 1), ease);
        pulse.InsertKeyFrame(0.88f, new Vector3(0.97f, 1.03f, 1), ease);
        pulse.InsertKeyFrame(1f, Vector3.One, ease);
        pulse.Duration = TimeSpan.FromMilliseconds(1050);
        _body.StartAnimation("Scale", pulse);

        // The hop peaks 18 units up at about 441 ms and is back at offset zero by about 756 ms.
        var hop = _c.CreateVector3KeyFrameAnimation();
        hop.InsertExpressionKeyFrame(0f, "this.StartingValue");
        hop.InsertKeyFrame(0.12f, Vector3.Zero);
        hop.InsertKeyFrame(0.42f, new Vector3(0, -18, 0), Motion.EaseOut(_c));
        hop.InsertKeyFrame(0.72f, Vector3.Zero, Motion.EaseIn(_c));
        hop.InsertKeyFrame(1f, Vector3.Zero);
        hop.Duration = TimeSpan.FromMilliseconds(1050);
        _body.StartAnimation("Offset", hop);

        // A contained 360 spin on the body container.
        var spin = _c.CreateScalarKeyFrameAnimation();
        // The spin holds still for the first 147 ms, completes a full turn by 735 ms, then holds
        // at 360.
        spin.InsertKeyFrame(0f, 0);
        spin.InsertKeyFrame(0.14f, 0);
        spin.InsertKeyFrame(0.7f, 360, ease);
        spin.InsertKeyFrame(1f, 360);
        spin.Duration = TimeSpan.FromMilliseconds(1050);
        // Each spin takes a new generation, which is passed to EndSpin when its batch completes.
        var spinGeneration = ++_spinGeneration;
        var batch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
        // The rotation pivots around (32, 26), the same point the sparkles burst from.
        _body.CenterPoint = new Vector3(32, 26, 0);
        _body.StartAnimation("RotationAngleInDegrees", spin);
        batch.End();
        batch.Completed += (_, _) => EndSpin(spinGeneration);

        DispatcherQueue.GetForCurrentThread().TryEnqueue(DispatcherQueuePriority.Low, async () =>
        {
            // 440 ms matches the hop's peak, and dy of -18 moves the burst centre up by the hop's
            // height.
            await Task.Delay(440); // sparkles with a hair of delay so they pop at the peak
            Sparkle(color, 10, 46, -18);
        });
    }
}
