/*
 * Plays short animated reactions on a composition-visual character: plugging in, low battery and
 * full battery. Each reaction stores the token from BeginReaction and schedules its steps with
 * Later. Every delayed step compares that token with _reactionGeneration, and PlugIn also checks
 * _chargeGeneration, so a newer reaction stops an older one's remaining steps. Helpers build the
 * battery prop, expanding ring ripples and a radial glow that is created once and then reused,
 * while Content picks eyes and blush from the mood. Under Motion.Reduced the key-frame motion is
 * skipped, but props and eye states still appear and are later restored.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using Notch.Core;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Windows.UI;

namespace Notch.UI;

internal sealed partial class Blob
{
    /// <summary>
    /// Blob size in pixels; Ripple, ChargeGlow and Sway use it to size and center their visuals
    /// around the body.
    /// </summary>
    public const float W = 64, H = 52;
    internal const float HandSize = 13;
    private readonly Compositor _c;
    private readonly ContainerVisual _root, _eyes, _body;
    private readonly ShapeVisual _eyeL, _eyeR, _happyL, _happyR, _mouth, _handL, _handR;
    private readonly ShapeVisual _closedL, _closedR;
    private readonly SpriteVisual _glow;
    private Mood _mood;
    private bool _blinking;
    private DispatcherQueueTimer _blinkTimer;
    private Vector3 _look;
    /// <summary>
    /// _chargeGeneration is bumped by each PlugIn and compared by its delayed steps, so an
    /// overlapping plug-in cannot end the newer one's glow early.
    /// </summary>
    private int _moodGeneration, _chargeGeneration;
    private EyeForm _eyeForm;
    private int _eyeSwap;
    private ShapeVisual _blushL, _blushR;
    /// <summary>
    /// Created on the first ChargeGlow call and kept in the tree afterwards, faded to opacity 0
    /// when unused.
    /// </summary>
    private SpriteVisual _chargeGlow;
    private ShapeVisual _tint;
    private CompositionLinearGradientBrush _tintBrush;
    private CompositionColorGradientStop _tintTop, _tintBottom;
    private bool _tinted;
    /// <summary>
    /// Sway increments this and hands the captured value to EndSpin when its rotation batch
    /// completes.
    /// </summary>
    private int _spinGeneration;
    private int _pokes;
    private long _lastPoke;
    private bool _chattering, _petting;
    private ContainerVisual _headphones;
    private ShapeVisual _leftCup;
    private bool _musicListening;
    private int _headphoneGeneration, _swingGeneration;
    private long _lastSwing, _dizzyAt;
    private Vector2 _lastVelocity;
    private float _turn;
    private ShapeVisual _swatch;
    private CompositionColorBrush _swatchFill;
    private ContainerVisual _popcorn;
    private ShapeVisual _kernel;
    private int _popcornGeneration;
    private bool _holdingPopcorn;
    /// <summary>
    /// Compared with the beat captured by each reaction's delayed callbacks; a mismatch means
    /// another reaction has since taken over.
    /// </summary>
    private int _reactionGeneration;
    private ContainerVisual _prop;
    private ShapeVisual _nightcap;
    private int _cheekSide;

    /// Bolt, closed eyes, ripples and a green glow; hold, then settle.
    public void PlugIn()
    {
        // Captured for the callbacks below; a later PlugIn makes every pending step of this one
        // bail out.
        var generation = ++_chargeGeneration;
        var beat = BeginReaction(nameof(PlugIn));
        var bolt = BoltProp();
        bolt.Offset = new Vector3(38, -21, 0);
        bolt.RotationAngleInDegrees = 10;

        // Reduced motion: closed eyes, blush and the bolt only, then restore at 1600 ms, just
        // after the prop's 1500 ms span.
        if (Motion.Reduced)
        {
            Content(true);
            ShowProp(_root, bolt, beat, 1500, new Vector3(8, 20, 0));
            _ = Later(1600, () =>
            {
                if (generation == _chargeGeneration) Content(false);
            });
            return;
        }

        Look(0.7f, -0.1f);
        var arrive = _c.CreateVector3KeyFrameAnimation();
        // Starting from the current scale avoids a jump if the eyes were mid-animation; they peak
        // at 1.18 after 30% (114 ms of 380) and settle back to 1.
        arrive.InsertExpressionKeyFrame(0, "this.StartingValue");
        arrive.InsertKeyFrame(0.3f, new Vector3(1.18f, 1.18f, 1), Motion.EaseOut(_c));
        arrive.InsertKeyFrame(1, Vector3.One, Motion.EaseInOut(_c));
        arrive.Duration = TimeSpan.FromMilliseconds(380);
        _eyeL.StartAnimation("Scale", arrive);
        _eyeR.StartAnimation("Scale", arrive);
        // Starts before the eye pop ends: the body stretches taller, then wider, then settles,
        // while two ripples go out 170 ms apart and the glow fades in.
        _ = Later(200, () =>
        {
            if (generation != _chargeGeneration) return;
            Look(0, 0);
            var bounce = _c.CreateVector3KeyFrameAnimation();
            bounce.InsertExpressionKeyFrame(0, "this.StartingValue");
            bounce.InsertKeyFrame(0.38f, new Vector3(0.95f, 1.09f, 1), Motion.EaseOut(_c));
            bounce.InsertKeyFrame(0.7f, new Vector3(1.05f, 0.96f, 1), Motion.EaseInOut(_c));
            bounce.InsertKeyFrame(1, Vector3.One, Motion.EaseInOut(_c));
            bounce.Duration = TimeSpan.FromMilliseconds(760);
            _body.StartAnimation("Scale", bounce);
            Ripple(0);
            Ripple(170);
            ChargeGlow(true);
        });
        _ = Later(560, () =>
        {
            // Both tokens must still match, because a different reaction started in the meantime
            // owns the eyes and props, and the bolt is then never shown.
            if (generation != _chargeGeneration || beat != _reactionGeneration) return;
            Content(true);
            // 560 + 1250 = 1810 ms, so the bolt's span ends just before the 1850 ms cleanup below.
            ShowProp(_root, bolt, beat, 1250, new Vector3(8, 20, 0));
            var zap = _c.CreateScalarKeyFrameAnimation();
            // Begins at the 10 degrees set on the bolt above, swings to -8, then 5, then rests at
            // 0 over 900 ms.
            zap.InsertKeyFrame(0, 10);
            zap.InsertKeyFrame(0.35f, -8, Motion.EaseInOut(_c));
            zap.InsertKeyFrame(0.7f, 5, Motion.EaseInOut(_c));
            zap.InsertKeyFrame(1, 0, Motion.EaseInOut(_c));
            zap.Duration = TimeSpan.FromMilliseconds(900);
            bolt.StartAnimation("RotationAngleInDegrees", zap);
            Sway(4, 1000);
            Twinkle(new Vector2(16, -10), 180);
            Twinkle(new Vector2(58, -2), 420);
        });
        _ = Later(1850, () =>
        {
            // Only the charge token is checked, so the glow still fades even if another reaction
            // started after this PlugIn.
            if (generation != _chargeGeneration) return;
            Content(false);
            ChargeGlow(false);
        });
    }

    /// Sigh, low battery, droop, a little drop. Then relief.
    public void Tired()
    {
        // With the mood set to Idle, the later Content(false) resolves to open eyes unless the
        // mood changes first.
        SetMood(Mood.Idle);
        Sounds.Play(Sfx.Sigh);
        var beat = BeginReaction(nameof(Tired));
        // A level of 0.16 gives a fill width of max(2.4, 15.3 × 0.16 = 2.448) = 2.448 px.
        var (empty, fill) = BatteryProp(0.16f, Color.FromArgb(255, 255, 96, 86));
        empty.Offset = new Vector3(21, -19, 0);
        ShowProp(_root, empty, beat, 2000, new Vector3(11, 12, 0));
        Squint(2300, beat, 0.5f);
        // Reduced motion keeps only the battery prop and the squint.
        if (Motion.Reduced) return;
        var blip = _c.CreateScalarKeyFrameAnimation();
        // Fill opacity drops to 0.15 twice over one second, starting 250 ms after the prop
        // appears.
        blip.InsertKeyFrame(0, 1);
        blip.InsertKeyFrame(0.25f, 0.15f);
        blip.InsertKeyFrame(0.5f, 1);
        blip.InsertKeyFrame(0.75f, 0.15f);
        blip.InsertKeyFrame(1, 1);
        blip.Duration = TimeSpan.FromMilliseconds(1000);
        blip.DelayTime = TimeSpan.FromMilliseconds(250);
        fill.StartAnimation("Opacity", blip);
        var squish = _c.CreateVector3KeyFrameAnimation();
        squish.InsertExpressionKeyFrame(0, "this.StartingValue");
        squish.InsertKeyFrame(0.5f, new Vector3(1.07f, 0.9f, 1), Motion.EaseInOut(_c));
        // The last two key frames are equal, so the body stays squashed at 1.07 × 0.9 until the
        // Scale animation at 1380 ms replaces it.
        squish.InsertKeyFrame(1, new Vector3(1.07f, 0.9f, 1));
        squish.Duration = TimeSpan.FromMilliseconds(1300);
        _body.StartAnimation("Scale", squish);
        // At 800 ms the eyes close and the body sinks 3.5 px, the droop of the sigh.
        _ = Later(800, () =>
        {
            if (beat != _reactionGeneration) return;
            SetEyes(EyeForm.Closed);
            var droop = _c.CreateVector3KeyFrameAnimation();
            droop.InsertExpressionKeyFrame(0, "this.StartingValue");
            droop.InsertKeyFrame(1, new Vector3(0, 3.5f, 0), Motion.EaseInOut(_c));
            droop.Duration = TimeSpan.FromMilliseconds(480);
            _body.StartAnimation("Offset", droop);
        });
        // At 1380 ms: eyes open from the mood, spring to 1.2, then after 380 ms narrow to 1.1 ×
        // 0.55.
        _ = Later(1380, () =>
        {
            if (beat != _reactionGeneration) return;
            Content(false);
            Motion.SpringV3(_eyeL, "Scale", new Vector3(1.2f, 1.2f, 1), Motion.Snappy);
            Motion.SpringV3(_eyeR, "Scale", new Vector3(1.2f, 1.2f, 1), Motion.Snappy);
            _ = Later(380, () =>
            {
                if (beat == _reactionGeneration)
                {
                    Motion.SpringV3(_eyeL, "Scale", new Vector3(1.1f, 0.55f, 1), Motion.Snappy);
                    Motion.SpringV3(_eyeR, "Scale", new Vector3(1.1f, 0.55f, 1), Motion.Snappy);
                }
            });
            // Replaces the droop Offset: it rises 4 px above rest, then returns to zero, while pop
            // replaces the held squish.
            var rise = _c.CreateVector3KeyFrameAnimation();
            rise.InsertExpressionKeyFrame(0, "this.StartingValue");
            rise.InsertKeyFrame(0.3f, new Vector3(0, -4, 0), Motion.EaseOut(_c));
            rise.InsertKeyFrame(1, Vector3.Zero, Motion.EaseInOut(_c));
            rise.Duration = TimeSpan.FromMilliseconds(420);
            _body.StartAnimation("Offset", rise);
            var pop = _c.CreateVector3KeyFrameAnimation();
            pop.InsertExpressionKeyFrame(0, "this.StartingValue");
            pop.InsertKeyFrame(0.3f, new Vector3(0.95f, 1.07f, 1), Motion.EaseOut(_c));
            pop.InsertKeyFrame(1, Vector3.One, Motion.EaseInOut(_c));
            pop.Duration = rise.Duration;
            _body.StartAnimation("Scale", pop);
            // 430 ms lets the 420 ms rise and pop finish before the wiggle begins.
            _ = Later(430, () =>
            {
                if (beat == _reactionGeneration) Wiggle(1.6f, 420, 4);
            });
            // The drop, two overlapping ellipses, is placed on top inside _body so it moves with
            // the body's offset and scale.
            var drop = Shapes(new Vector2(8, 11),
                    Ell(new Vector2(4, 7), new Vector2(3.2f, 3.6f), Water),
                    Ell(new Vector2(4, 4), new Vector2(1.6f, 3), Water))!;
            _body.Children.InsertAtTop(drop);
            Float(drop, new Vector3(52, 4, 0), new Vector3(0.5f, 12, 0), 1100, 200);
        });
    }

    /// Full green battery, gold ripple; proud pose, raised hands, sparkles.
    public void Proud()
    {
        var beat = BeginReaction(nameof(Proud));
        // A level of 1 gives the full 15.3 px fill width.
        var (cell, _) = BatteryProp(1, ChargeGreen);
        cell.Offset = new Vector3(21, -21, 0);
        cell.RotationAngleInDegrees = -8;
        SetEyes(EyeForm.Happy);
        Blush(true);
        ShowProp(_root, cell, beat, 1500, new Vector3(11, 12, 0));
        // Set before the reduced-motion return, so eyes and blush are restored 150 ms after the
        // 1500 ms prop span in both modes.
        _ = Later(1650, () =>
        {
            if (beat == _reactionGeneration) Content(false);
        });
        if (Motion.Reduced) return;
        // Starts at the -8 degrees set on the cell, swings to 7, then settles upright.
        var tilt = _c.CreateScalarKeyFrameAnimation();
        tilt.InsertKeyFrame(0, -8);
        tilt.InsertKeyFrame(0.4f, 7, Motion.EaseInOut(_c));
        tilt.InsertKeyFrame(1, 0, Motion.EaseInOut(_c));
        tilt.Duration = TimeSpan.FromMilliseconds(800);
        cell.StartAnimation("RotationAngleInDegrees", tilt);
        // A quick wide squash, then a tall stretch held near 0.95 × 1.08 until 80% of 1450 ms,
        // then back to normal size.
        var pop = _c.CreateVector3KeyFrameAnimation();
        pop.InsertExpressionKeyFrame(0, "this.StartingValue");
        pop.InsertKeyFrame(0.12f, new Vector3(1.08f, 0.92f, 1), Motion.EaseOut(_c));
        pop.InsertKeyFrame(0.35f, new Vector3(0.93f, 1.11f, 1), Motion.EaseOut(_c));
        pop.InsertKeyFrame(0.8f, new Vector3(0.95f, 1.08f, 1));
        pop.InsertKeyFrame(1, Vector3.One, Motion.EaseInOut(_c));
        pop.Duration = TimeSpan.FromMilliseconds(1450);
        _body.StartAnimation("Scale", pop);
        _ = Later(160, () =>
        {
            if (beat == _reactionGeneration)
                Hands(new Vector3(-8, 5, 0), new Vector3(59, 5, 0), 1, 950, beat);
        });
        // One gold ripple, then three gold twinkles staggered at 330, 500 and 680 ms.
        Ripple(150, Gold);
        Twinkle(new Vector2(12, -12), 330, Gold);
        Twinkle(new Vector2(53, -16), 500, Gold);
        Twinkle(new Vector2(68, 6), 680, Gold, 7);
    }

    // Cell, its container, and the inner fill (so Tired can blink it).
    private (ContainerVisual root, Visual fill) BatteryProp(float level, Color fill)
    {
        // 23 × 12 box: the 19 × 10.5 outline is inset 0.75 px so its 1.5 px stroke stays inside.
        // The nub sits at x 20.6, and the fill starts at x 2.6 with width 15.3 × level, never
        // under 2.4 px, so level 0 still shows a sliver.
        var root = _c.CreateContainerVisual();
        root.Size = new Vector2(23, 12);
        var ink = Color.FromArgb(255, 238, 240, 246);
        var body = _c.CreateRoundedRectangleGeometry();
        body.Offset = new Vector2(0.75f, 0.75f);
        body.Size = new Vector2(19, 10.5f);
        body.CornerRadius = new Vector2(3.4f);
        var outline = _c.CreateSpriteShape(body);
        outline.StrokeBrush = _c.CreateColorBrush(ink);
        outline.StrokeThickness = 1.5f;
        root.Children.InsertAtTop(Shapes(new Vector2(23, 12), outline,
            RRect(new Vector2(20.6f, 3.6f), new Vector2(2.2f, 4.8f), 1.1f, ink))!);
        var fillV = Shapes(new Vector2(23, 12),
            RRect(new Vector2(2.6f, 2.6f), new Vector2(Math.Max(2.4f, 15.3f * level), 6.8f), 1.8f, fill))!;
        root.Children.InsertAtTop(fillV);
        // The fill is returned separately so a caller can animate its opacity without dimming the
        // outline.
        return (root, fillV);
    }

    /// <summary>
    /// on = true forces closed eyes with blush. With false the eye form follows _mood (Sleepy gives
    /// Closed, Happy gives Happy, anything else Open) and the blush is cleared.
    /// </summary>
    private void Content(bool on = false)
    {
        bool happy = _mood == Mood.Happy, sleep = on || _mood == Mood.Sleepy;
        SetEyes(sleep ? EyeForm.Closed : happy ? EyeForm.Happy : EyeForm.Open);
        Blush(on);
    }

    private void Ripple(int delay, Color? color = null)
    {
        // The ring is 8 px larger than the blob (72 × 60) and offset by -4 to center it; its
        // center point makes the scale from 0.9 to 1.55 grow outward evenly.
        var ring = Shapes(new Vector2(W + 8, H + 8), RingRect(new Vector2(W + 8, H + 8), 25, color ?? ChargeGreen, 2))!;
        ring.Offset = new Vector3(-4, -4, 0);
        ring.CenterPoint = new Vector3((W + 8) / 2, (H + 8) / 2, 0);
        ring.Opacity = 0;
        _root.Children.InsertAtBottom(ring);
        var grow = _c.CreateVector3KeyFrameAnimation();
        grow.InsertKeyFrame(0, new Vector3(0.9f, 0.9f, 1));
        grow.InsertKeyFrame(1, new Vector3(1.55f, 1.55f, 1), Motion.EaseOut(_c));
        grow.Duration = TimeSpan.FromMilliseconds(720);
        grow.DelayTime = TimeSpan.FromMilliseconds(delay);
        var fade = _c.CreateScalarKeyFrameAnimation();
        fade.InsertKeyFrame(0, 0.85f);
        fade.InsertKeyFrame(1, 0, Motion.EaseOut(_c));
        fade.Duration = grow.Duration;
        fade.DelayTime = grow.DelayTime;
        fade.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        // The batch covers both animations, and Completed fires once both have finished; removing
        // and disposing there leaves nothing behind after each ripple.
        var batch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
        ring.StartAnimation("Scale", grow);
        ring.StartAnimation("Opacity", fade);
        batch.End();
        batch.Completed += (_, _) =>
        {
            _root.Children.Remove(ring);
            ring.Dispose();
        };
    }

    private void ChargeGlow(bool on)
    {
        if (_chargeGlow is null)
        {
            // 128x104 scaled up 20%, centered on the blob.
            _chargeGlow = _c.CreateSpriteVisual();
            // 153.6 × 124.8 px, so the offset is (64 − 153.6) / 2 = −44.8 and (52 − 124.8) / 2 =
            // −36.4. Inserted at the bottom, it sits behind the body.
            _chargeGlow.Size = new Vector2(128 * 1.2f, 104 * 1.2f);
            _chargeGlow.Offset = new Vector3((W - _chargeGlow.Size.X) / 2, (H - _chargeGlow.Size.Y) / 2, 0);
            var glow = _c.CreateRadialGradientBrush();
            glow.ColorStops.Add(_c.CreateColorGradientStop(0, Color.FromArgb(110, 90, 235, 140)));
            glow.ColorStops.Add(_c.CreateColorGradientStop(0.4f, Color.FromArgb(40, 90, 235, 140)));
            glow.ColorStops.Add(_c.CreateColorGradientStop(1, Color.FromArgb(0, 90, 235, 140)));
            _chargeGlow.Brush = glow;
            _chargeGlow.Opacity = 0;
            _root.Children.InsertAtBottom(_chargeGlow);
        }
        // Fades in over 360 ms and out over 700 ms.
        Motion.Scalar(_chargeGlow, "Opacity", on ? 1 : 0, on ? 360 : 700);
    }

    private void Sway(float degrees, int ms)
    {
        // Under reduced motion nothing rotates and EndSpin is not called.
        if (Motion.Reduced) return;
        var spin = ++_spinGeneration;
        // Pivoting at the bottom center makes the body rock on its base.
        _body.CenterPoint = new Vector3(W / 2, H, 0);
        var anim = _c.CreateScalarKeyFrameAnimation();
        var ease = Motion.EaseInOut(_c);
        // For PlugIn's Sway(4, 1000): 0°, then −4° at 250 ms, 3.2° at 600 ms and 0° at 1000 ms.
        anim.InsertKeyFrame(0, 0);
        anim.InsertKeyFrame(0.25f, -degrees, ease);
        anim.InsertKeyFrame(0.6f, degrees * 0.8f, ease);
        anim.InsertKeyFrame(1, 0, ease);
        anim.Duration = TimeSpan.FromMilliseconds(ms);
        // Teardown when the sway animation completes.
        var batch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
        _body.StartAnimation(nameof(Visual.RotationAngleInDegrees), anim);
        batch.End();
        // The generation captured at start goes to EndSpin, so the callback can be matched to the
        // sway that started it.
        batch.Completed += (_, _) => EndSpin(spin);
    }
}
