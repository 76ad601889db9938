/*
 * Blob's popcorn idle loop, its shape-building helpers and two reactions (covering ears and
 * shushing), all animated on the composition layer. Each reaction starts with BeginReaction, which
 * increments _reactionGeneration. Deferred callbacks capture that value and stop when it no longer
 * matches, so a newer reaction supersedes older timers. EatPopcorn and StopPopcorn share the
 * lazily built tub (_popcorn, _kernel) and the _holdingPopcorn flag, which HoldingSomething also
 * reads. HandTo is the one path that moves the hands and records their targets.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Microsoft.UI.Composition;
using Notch.Core;
using Windows.UI;

namespace Notch.UI;

/// <summary>The buddy: a rounded square body, two eyes with mood shapes,
/// a soft blush, and two hands. Vector-drawn and alive - Notch's soul.</summary>
internal sealed partial class Blob
{
    /// <summary>
    /// Plays one popcorn bite and returns early when Calm, hidden, not Idle, or under reduced
    /// motion. The tub is built once and reused, so later calls only restart the hand, kernel and
    /// mouth animations. When no bite is already running, the tub fades and springs in and a 450 ms
    /// lead lets the hand reach it first; repeat calls skip that lead and use a shorter 1150 ms
    /// hand cycle.
    /// </summary>
    public void EatPopcorn()
    {
        if (Calm)
        {
            return;
        }

        if (!_visible || _mood != Mood.Idle || Motion.Reduced)
        {
            return;
        }

        if (_popcorn is null)
        {
            // Sized to the body and transparent at first; inserting it at the top draws the tub
            // over the body's existing children.
            _popcorn = _c.CreateContainerVisual();
            _popcorn.Size = new(W, H);
            _popcorn.Opacity = 0;
            _body.Children.InsertAtTop(_popcorn);
            // Each piece is inserted at the top of the tub container, so the order of the calls
            // below is also the stacking order.
            ShapeVisual Piece(float x, float y, float w, float h, float radius, Color color)
            {
                ShapeVisual p = _c.CreateShapeVisual();
                p.Size = new(w, h);
                p.Offset = new(x, y, 0);
                var geometry = _c.CreateRoundedRectangleGeometry();
                geometry.Size = p.Size;
                geometry.CornerRadius = new(radius);
                CompositionSpriteShape shape = _c.CreateSpriteShape(geometry);
                shape.FillBrush = _c.CreateColorBrush(color);
                p.Shapes.Add(shape);
                _popcorn.Children.InsertAtTop(p);
                return p;
            }
            var popped = Color.FromArgb(255, 255, 241, 198);
            Piece(17, 38, 30, 14, 4, Color.FromArgb(255, 226, 104, 109));
            for (int i = 0; i < 3; i++)
            {
                // Three bars at x = 22, 30 and 38.
                Piece(22 + i * 8, 39, 3, 11, 1, popped);
            }
            for (int i = 0; i < 5; i++)
            {
                // Five pieces at x = 19, 24, 29, 34 and 39; i % 2 alternates y between 34 and 35.
                Piece(19 + i * 5, 34 + i % 2, 6, 6, 3, popped);
            }
            Piece(14, 40, 8, 6, 3, Color.FromArgb(255, 249, 249, 252));
            Piece(43, 40, 8, 6, 3, Color.FromArgb(255, 249, 249, 252));
            // Kept in a field because every bite animates its offset and opacity; (39, 36) is also
            // the first kernel keyframe.
            _kernel = Piece(39, 36, 5, 5, 2.5f, popped);
        }

        int generation = ++_popcornGeneration;
        // Read before _holdingPopcorn is set, so it is true only on the first call after a stop or
        // after construction.
        bool beginning = !_holdingPopcorn;
        _holdingPopcorn = true;

        if (beginning)
        {
            // Starts 6 units low so the spring to zero lifts the tub into place; StopPopcorn
            // springs it back to this same offset.
            _popcorn.Offset = new(0, 6, 0);
            Motion.Scalar(_popcorn, nameof(Visual.Opacity), 1, 220);
            // A hand does not slide slightly toward the tub: it dips, grips, and lifts.
            Motion.SpringV3(_popcorn, nameof(Visual.Offset), Vector3.Zero, HandSpring);
        }
        HandTo(_handL, TubHandL, 1);
        HandTo(_handR, TubHandR, 1);

        // On the first bite the first 28% of the hand timeline is spent reaching the tub and the
        // other keys are squeezed into the remaining 0.72. For example, the 0.20 key lands at 0.28
        // + 0.20 × 0.72 = 0.424, about 678 ms into 1600 ms. On repeats the keys sit at 0.20, 0.45
        // and 0.62 of 1150 ms.
        int delay = beginning ? 450 : 0;
        float phaseOffset = beginning ? 0.28f : 0;
        float phaseScale = 1 - phaseOffset;
        // The first movement begins at the hand already touching the tub, rather than clipping into it.
        Vector3KeyFrameAnimation handFrames = _c.CreateVector3KeyFrameAnimation();
        handFrames.InsertExpressionKeyFrame(0, "this.StartingValue");
        if (beginning)
        {
            // Only the first bite needs this key, which carries the hand from rest to the tub
            // before the scoop.
            handFrames.InsertKeyFrame(phaseOffset, TubHandR, Motion.EaseOut(_c));
        }
        handFrames.InsertKeyFrame(phaseOffset + 0.20f * phaseScale, new(37, 33, 0), Motion.EaseInOut(_c));
        handFrames.InsertKeyFrame(phaseOffset + 0.45f * phaseScale, new(30, 30, 0), Motion.EaseOut(_c));
        handFrames.InsertKeyFrame(phaseOffset + 0.62f * phaseScale, new(29, 31.5f, 0), Motion.EaseInOut(_c));
        // Ending at TubHandR means the next call's StartingValue already sits at the tub.
        handFrames.InsertKeyFrame(1, TubHandR, Motion.EaseInOut(_c));
        handFrames.Duration = TimeSpan.FromMilliseconds(beginning ? 1600 : 1150);
        _handR.StartAnimation(nameof(Visual.Offset), handFrames);

        // First show the kernel on the finger tip; only then lift toward the mouth. A kernel raised from
        // the tub first appears to glide through the blob on its way upward.
        Vector3KeyFrameAnimation kernelFrames = _c.CreateVector3KeyFrameAnimation();
        kernelFrames.InsertKeyFrame(0, new(39, 36, 0));
        kernelFrames.InsertKeyFrame(0.45f, new(33, 29, 0), Motion.EaseOut(_c));
        kernelFrames.InsertKeyFrame(1, new(30, 31, 0), Motion.EaseInOut(_c));
        kernelFrames.Duration = TimeSpan.FromMilliseconds(850);
        // The first bite begins once the hand has paused at the tub; while holding popcorn, the next
        // bite begins sooner.
        kernelFrames.DelayTime = TimeSpan.FromMilliseconds(delay + 230);
        // The kernel takes its first keyframe at the tub during the delay rather than staying
        // where the previous bite left it.
        kernelFrames.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        _kernel.Opacity = 0;
        _kernel.StartAnimation(nameof(Visual.Offset), kernelFrames);

        // Stays fully opaque for 550 ms, then fades to zero by 1000 ms. It shares the offset
        // animation's delay, so the fade ends 150 ms after the 850 ms lift.
        ScalarKeyFrameAnimation kernelOpacity = _c.CreateScalarKeyFrameAnimation();
        kernelOpacity.InsertKeyFrame(0, 1);
        kernelOpacity.InsertKeyFrame(0.55f, 1);
        kernelOpacity.InsertKeyFrame(1, 0);
        kernelOpacity.Duration = TimeSpan.FromMilliseconds(1000);
        kernelOpacity.DelayTime = kernelFrames.DelayTime;
        kernelOpacity.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        _kernel.StartAnimation(nameof(Visual.Opacity), kernelOpacity);

        // The kernel is swallowed and then the chew frames take over.
        Vector3KeyFrameAnimation chew = _c.CreateVector3KeyFrameAnimation();
        // Mouth scale goes from zero (closed) through three open beats and back to zero, starting
        // 70 ms after the kernel begins to move (delay + 300 against delay + 230).
        chew.InsertKeyFrame(0, new(0, 0, 1));
        chew.InsertKeyFrame(0.45f, new(0.75f, 0.65f, 1));
        chew.InsertKeyFrame(0.60f, new(0.45f, 0.30f, 1));
        chew.InsertKeyFrame(0.75f, new(0.65f, 0.60f, 1));
        chew.InsertKeyFrame(1.00f, new(0, 0, 1));
        chew.Duration = TimeSpan.FromMilliseconds(1800);
        chew.DelayTime = TimeSpan.FromMilliseconds(delay + 300);
        _mouth.StartAnimation(nameof(Visual.Scale), chew);
    }

    /// <summary>
    /// Does nothing if the tub was never built or no bite is running. Otherwise it stops the kernel
    /// and right-hand keyframes and sends both hands to rest. The tub leaves by the reverse of its
    /// entrance. The mouth is closed only in Idle; in other moods its scale is left as it is.
    /// </summary>
    public void StopPopcorn()
    {
        if (_popcorn is null || !_holdingPopcorn)
        {
            return;
        }

        _holdingPopcorn = false;
        _popcornGeneration++;
        _kernel.StopAnimation(nameof(Visual.Offset));
        _kernel.StopAnimation(nameof(Visual.Opacity));
        // Stopping the opacity animation leaves its current value in place, so the kernel is
        // hidden explicitly.
        _kernel.Opacity = 0;
        _handR.StopAnimation(nameof(Visual.Offset));
        HandTo(_handL, null);
        HandTo(_handR, null);
        Motion.Scalar(_popcorn, nameof(Visual.Opacity), 0, 220);
        Motion.SpringV3(_popcorn, nameof(Visual.Offset), new(0, 6, 0), HandSpring);
        if (_mood == Mood.Idle)
        {
            _mouth.StopAnimation(nameof(Visual.Scale));
            _mouth.Scale = new(0, 0, 1);
        }
    }

    // MARK: - Shape helpers

    CompositionSpriteShape RRect(Vector2 pos, Vector2 size, float r, Color fill)
    {
        // The position is carried by the geometry offset, not by a visual, so several shapes can
        // share one ShapeVisual.
        var g = _c.CreateRoundedRectangleGeometry(); g.Offset = pos; g.Size = size; g.CornerRadius = new(r);
        CompositionSpriteShape s = _c.CreateSpriteShape(g); s.FillBrush = _c.CreateColorBrush(fill); return s;
    }

    CompositionSpriteShape Ell(Vector2 center, Vector2 radius, Color fill)
    {
        var g = _c.CreateEllipseGeometry(); g.Center = center; g.Radius = radius;
        CompositionSpriteShape s = _c.CreateSpriteShape(g); s.FillBrush = _c.CreateColorBrush(fill); return s;
    }

    // Ein Rechteck ohne Rundung; alpha deckt die Füllfarbe zusätzlich ab (255 = wie sie ist).
    CompositionSpriteShape Rect(Vector2 pos, Vector2 size, Color fill, byte alpha = 255)
    {
        var g = _c.CreateRectangleGeometry(); g.Offset = pos; g.Size = size;
        // Multiplies the colour's own alpha, e.g. A = 200 with alpha = 128 gives 200 × 128 / 255 =
        // 100 after integer division. The product is computed as int, so it cannot wrap before the
        // cast.
        fill.A = (byte)(fill.A * alpha / 255);
        CompositionSpriteShape s = _c.CreateSpriteShape(g); s.FillBrush = _c.CreateColorBrush(fill); return s;
    }

    CompositionSpriteShape Ring(Vector2 center, Vector2 radius, Color stroke, float thickness)
    {
        // Outline only: it gets a stroke brush and no fill.
        var g = _c.CreateEllipseGeometry(); g.Center = center; g.Radius = radius;
        CompositionSpriteShape s = _c.CreateSpriteShape(g);
        s.StrokeBrush = _c.CreateColorBrush(stroke); s.StrokeThickness = thickness; return s;
    }

    ShapeVisual Shapes(Vector2 size, params CompositionSpriteShape[] shapes)
    {
        ShapeVisual v = _c.CreateShapeVisual(); v.Size = size;
        // Shapes are added in parameter order, which is their draw order.
        foreach (CompositionSpriteShape s in shapes) v.Shapes.Add(s);
        return v;
    }

    int BeginReaction([CallerMemberName] string name = "")
    {
        // Every reaction calls this first. The new generation makes pending callbacks from earlier
        // reactions bail out. CallerMemberName fills name with the calling method, e.g.
        // "CoverEars", which is logged and stored in LastReaction. A prop still on screen is
        // detached and disposed at once, and then the pose is reset.
        int generation = ++_reactionGeneration;
        Log.Info("Mochi: " + name);
        LastReaction = name;
        if (_prop is not null)
        {
            _prop.Parent?.Children.Remove(_prop);
            _prop.Dispose();
            _prop = null;
        }
        ResetPose();
        return generation;
    }

    /// <summary>
    /// Clears the tint, hands and blush, then springs the body and eyes home. A sleepy mood or
    /// petting closes the eyes, a happy mood gives arcs, and everything else is open. The second
    /// EyeShape argument is true only in the open case.
    /// </summary>
    void ResetPose()
    {
        if (_tinted)
        {
            SetTint(null, null);
        }
        HandTo(_handL, null);
        HandTo(_handR, null);
        if (_blushL is not null)
        {
            Blush(false);
        }

        bool wantsHappyEyes = _mood == Mood.Happy;
        bool wantsSleepyEyes = _mood == Mood.Sleepy || _petting;
        SetEyes(wantsSleepyEyes ? EyeForm.Closed : wantsHappyEyes ? EyeForm.Arc : EyeForm.Open);
        EyeShape(_mood, !wantsSleepyEyes && !wantsHappyEyes);
        Motion.SpringV3(_body, nameof(Visual.Scale), Vector3.One, Motion.Snappy);
        Motion.SpringV3(_body, nameof(Visual.Offset), Vector3.Zero, Motion.Snappy);
        Motion.SpringV3(_eyeL, nameof(Visual.Offset), EyeHomeL, Motion.Snappy);
        Motion.SpringV3(_eyeR, nameof(Visual.Offset), EyeHomeR, Motion.Snappy);
        // Each reset takes a fresh spin counter value and passes it to the EndSpin call made 400
        // ms later.
        int spin = ++_spinGeneration;
        Motion.SpringScalar(_body, nameof(Visual.RotationAngleInDegrees), 0, Motion.Snappy);
        Later(400, () => EndSpin(spin));
    }

    void ShowProp(ContainerVisual parent, ContainerVisual prop, int generation, int holdMs,
        Vector3 pivot)
    {
        // Scaling from zero about pivot makes the prop pop out of that point. Storing it in _prop
        // lets BeginReaction remove it early.
        prop.CenterPoint = pivot;
        prop.Scale = new(0, 0, 1);
        parent.Children.InsertAtTop(prop);
        _prop = prop;
        Motion.SpringV3(prop, nameof(Visual.Scale), Vector3.One, Motion.Bouncy);
        Later(holdMs, () =>
        {
            // Another reaction means BeginReaction has already removed and disposed this prop, so
            // nothing is left to retract.
            if (generation != _reactionGeneration || _prop != prop)
            {
                return;
            }
            Vector3KeyFrameAnimation retract = _c.CreateVector3KeyFrameAnimation();
            retract.InsertExpressionKeyFrame(0, "this.StartingValue");
            retract.InsertKeyFrame(1, new(0, 0, 1), Motion.EaseIn(_c));
            retract.Duration = TimeSpan.FromMilliseconds(220);
            // The batch brackets only the retract animation, so Completed fires when the shrink
            // finishes and removal happens after it.
            CompositionScopedBatch batch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
            prop.StartAnimation(nameof(Visual.Scale), retract);
            batch.End();
            batch.Completed += (_, _) =>
            {
                parent.Children.Remove(prop);
                // Cleared only if still this prop, so a prop shown meanwhile stays tracked.
                if (_prop == prop)
                {
                    _prop = null;
                }
                prop.Dispose();
            };
        });
    }

    internal Vector3? HandTargetL { get; private set; }
    internal Vector3? HandTargetR { get; private set; }

    internal bool Tinted
    {
        get => _tinted;
    }

    internal bool Blushing { get; private set; }
    /// <summary>
    /// True while a popcorn run is active or while _swatch is set.
    /// </summary>
    internal bool HoldingSomething { get => _holdingPopcorn || _swatch is not null; }

    void HandTo(ShapeVisual hand, Vector3? to = null, float scale = 1)
    {
        // Any hand other than _handL is treated as the right hand.
        if (hand == _handL)
        {
            HandTargetL = to;
        }
        else
        {
            HandTargetR = to;
        }
        // With a null target the hand returns to rest and scales to zero. The exception is the
        // right hand in Ask mood, which stays visible at AskHand. The scale argument applies only
        // while the hand is active.
        Vector3 rest = hand == _handL ? HandRestL : _mood == Mood.Ask ? AskHand : HandRestR;
        bool active = to is not null || (hand == _handR && _mood == Mood.Ask);
        Motion.SpringV3(hand, nameof(Visual.Offset), to ?? rest, HandSpring);
        Motion.SpringV3(hand, nameof(Visual.Scale), active ? new(scale, scale, 1) : new(0, 0, 1), HandSpring);
    }

    void Hands(Vector3? left, Vector3? right, float scale, int holdMs, int generation)
    {
        HandTo(_handL, left, scale);
        HandTo(_handR, right, scale);
        // Both hands drop back after holdMs unless another reaction has started in the meantime.
        Later(holdMs, () =>
        {
            if (generation != _reactionGeneration)
            {
                return;
            }
            HandTo(_handL, null);
            HandTo(_handR, null);
        });
    }

    ShapeVisual Arc(float radius, Color color, float thickness)
    {
        // Example: radius 7 and thickness 2 give side 3 and a 20 × 10 visual with the circle
        // centred at (10, 10). The clip removes the bottom 4.95 units, so only the upper cap of
        // the ring, from y = 3 to about 5.05, is visible.
        float side = thickness + 1;
        ShapeVisual arc = _c.CreateShapeVisual();
        arc.Size = new(radius * 2 + side * 2, radius + side);
        arc.Shapes.Add(Ring(new(radius + side, radius + side), new(radius), color, thickness));
        arc.Clip = _c.CreateInsetClip(0, 0, 0, radius * 0.707f);
        return arc;
    }

    void Pulse(Visual v, Vector3 from, Vector3 by, int ms, int delay, int generation)
    {
        Later(delay, () =>
        {
            // A visual whose reaction was superseded is disposed without ever being added to the
            // tree.
            if (generation != _reactionGeneration)
            {
                v.Dispose();
                return;
            }
            _root.Children.InsertAtTop(v);
            Float(v, from, by, ms);
        });
    }

    void Squint(int holdMs, int generation, float y = 0.25f)
    {
        // Eyes are held squashed to y. Blinking resumes after holdMs only for the same reaction
        // and only in Idle, Happy or Ask.
        StopBlinking(new(1.1f, y, 1));
        Later(holdMs, () =>
        {
            if (generation == _reactionGeneration && _mood is Mood.Idle or Mood.Happy or Mood.Ask)
            {
                StartBlinking();
            }
        });
    }

    void Wiggle(float amount, int ms, int cycles = 4)
    {
        if (Motion.Reduced)
        {
            return;
        }
        // The shake decays linearly. With cycles = 4 the keys at 0.2, 0.4, 0.6 and 0.8 carry x =
        // +0.8a, −0.6a, +0.4a and −0.2a, then 0.
        Vector3KeyFrameAnimation shake = _c.CreateVector3KeyFrameAnimation();
        shake.InsertExpressionKeyFrame(0, "this.StartingValue");
        for (int i = 1; i <= cycles; i++)
        {
            shake.InsertKeyFrame(i / (cycles + 1f), new((i % 2 == 0 ? -1 : 1) * amount * (1 - i / (cycles + 1f)), 0, 0));
        }
        shake.InsertKeyFrame(1, Vector3.Zero);
        shake.Duration = TimeSpan.FromMilliseconds(ms);
        _body.StartAnimation(nameof(Visual.Offset), shake);
    }

    void Float(Visual v, Vector3 from, Vector3 by, int ms, int delay = 0, Action? done = null)
    {
        // Starts at from and eases to from + by. It fades in over the first 15%, holds, and fades
        // out after 70%.
        v.Offset = from;
        Vector3KeyFrameAnimation fly = _c.CreateVector3KeyFrameAnimation();
        fly.InsertKeyFrame(1, from + by, Motion.EaseOut(_c));
        fly.Duration = TimeSpan.FromMilliseconds(ms);
        fly.DelayTime = TimeSpan.FromMilliseconds(delay);
        ScalarKeyFrameAnimation fade = _c.CreateScalarKeyFrameAnimation();
        fade.InsertKeyFrame(0, 0); fade.InsertKeyFrame(.15f, 1); fade.InsertKeyFrame(.7f, 1); fade.InsertKeyFrame(1, 0);
        fade.Duration = fly.Duration; fade.DelayTime = fly.DelayTime;
        // Setting zero first keeps the visual hidden during any delay, because both animations
        // only apply their keys once the delay ends.
        v.Opacity = 0;
        CompositionScopedBatch batch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
        v.StartAnimation(nameof(Visual.Offset), fly);
        v.StartAnimation(nameof(Visual.Opacity), fade);
        batch.End();
        // Runs after both animations end. The visual is removed and disposed before done is
        // invoked.
        batch.Completed += (_, _) => { v.Parent?.Children.Remove(v); v.Dispose(); done?.Invoke(); };
    }

    // MARK: - Reactions

    public void CoverEars()
    {
        if (Calm)
        {
            return;
        }

        // Covers the ears for 1250 ms. The eyes squint and both hands rise beside the head. Unless
        // motion is reduced, the body squeezes and wiggles and three pairs of arcs pulse outward
        // from the head.
        int generation = BeginReaction();
        // Squint before the hands arrive.
        Squint(1250, generation, 0.18f);

        // Both hands are lifted as a pair to the sides of the head.
        Hands(new(-6, 14, 0), new(57, 14, 0), 1.05f, 1250, generation);
        if (Motion.Reduced)
        {
            return;
        }

        // Body narrows and stretches slightly and holds that shape from 12% to 85% of 1350 ms.
        Vector3KeyFrameAnimation squeeze = _c.CreateVector3KeyFrameAnimation();
        squeeze.InsertExpressionKeyFrame(0, "this.StartingValue");
        squeeze.InsertKeyFrame(.12f, new(0.92f, 1.04f, 1), Motion.EaseOut(_c));
        squeeze.InsertKeyFrame(.85f, new(0.93f, 1.03f, 1));
        squeeze.InsertKeyFrame(1, Vector3.One, Motion.EaseInOut(_c));
        squeeze.Duration = TimeSpan.FromMilliseconds(1350);
        _body.StartAnimation(nameof(Visual.Scale), squeeze);
        // Wiggle starts 120 ms in, and only if this reaction is still current.
        Later(120, () => { if (generation == _reactionGeneration) Wiggle(1.4f, 520, 6); });

        // A heard-it triple. The repeated shockwaves radiate from the sides of the head.
        Color lines = Color.FromArgb(230, 235, 238, 248);
        // Pulses start 80, 380 and 680 ms in. Each pulse places one arc on each side, rotated ±90°
        // to face outward.
        for (int pulse = 0; pulse < 3; pulse++)
        {
            foreach (float side in new float[] { -1, 1 })
            {
                ShapeVisual arc = Arc(7, lines, 2);
                // Bottom-middle of the 20 × 10 arc is the circle's centre, so the rotation turns
                // the arc about its own centre.
                arc.CenterPoint = new(arc.Size.X / 2, arc.Size.Y, 0);
                arc.RotationAngleInDegrees = side * 90;
                // The left arc is anchored at −14 and the right one at W − 6. Each starts 2 units
                // inward of its anchor and floats 8 units outward over 420 ms.
                float anchor = side < 0 ? -14 : W + 14 - arc.Size.X;
                Pulse(arc, new(anchor - side * 2, 12, 0), new(side * 8, 0, 0), 420, 80 + pulse * 300, generation);
            }
        }
    }

    /// <summary>Shh - mouth becomes two crossed rounded bars.</summary>
    public void Shush()
    {
        if (Calm)
        {
            return;
        }

        // Replaces the look with an X-shaped mouth for 1700 ms, with a small body press. This
        // mouth is not tracked in _prop, so the callback below is where it is removed.
        int generation = BeginReaction();
        var mouth = _c.CreateShapeVisual();
        mouth.Size = new(16, 16);
        foreach (float angle in new float[] { MathF.PI / 4, -MathF.PI / 4 })
        {
            // Each bar is 14 × 3 and centred on the origin. Rotating it ±45° and then translating
            // to (8, 8) crosses the two bars in the middle of the 16 × 16 visual.
            CompositionSpriteShape bar = RRect(new(-7, -1.5f), new(14, 3), 1.5f, Ink);
            bar.TransformMatrix = Matrix3x2.CreateRotation(angle) * Matrix3x2.CreateTranslation(8, 8);
            mouth.Shapes.Add(bar);
        }
        // The centre point sits in the middle so the scale-in grows from the cross's centre.
        mouth.Offset = new(24, 29, 0); mouth.CenterPoint = new(8, 8, 0);
        mouth.Scale = new(0, 0, 1);
        _body.Children.InsertAtTop(mouth);
        Look(0, 0);
        Motion.SpringV3(mouth, nameof(Visual.Scale), Vector3.One, HandSpring);
        if (!Motion.Reduced)
        {
            Vector3KeyFrameAnimation press = _c.CreateVector3KeyFrameAnimation();
            press.InsertExpressionKeyFrame(0, "this.StartingValue");
            press.InsertKeyFrame(.3f, new(1.04f, 0.95f, 1), Motion.EaseOut(_c));
            press.InsertKeyFrame(1, Vector3.One, Motion.EaseInOut(_c));
            press.Duration = TimeSpan.FromMilliseconds(420);
            press.DelayTime = TimeSpan.FromMilliseconds(120);
            _body.StartAnimation(nameof(Visual.Scale), press);
        }
        Later(1700, () =>
        {
            // A newer reaction removes the mouth at once with no closing animation.
            if (generation != _reactionGeneration)
            {
                _body.Children.Remove(mouth);
                mouth.Dispose();
                return;
            }
            Vector3KeyFrameAnimation closeMouth = _c.CreateVector3KeyFrameAnimation();
            closeMouth.InsertExpressionKeyFrame(0, "this.StartingValue");
            closeMouth.InsertKeyFrame(1, new(0, 0, 1), Motion.EaseIn(_c));
            closeMouth.Duration = TimeSpan.FromMilliseconds(160);
            // The batch waits for the 160 ms close before the mouth is removed and disposed.
            CompositionScopedBatch closeBatch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
            mouth.StartAnimation(nameof(Visual.Scale), closeMouth);
            closeBatch.End();
            closeBatch.Completed += (_, _) => { _body.Children.Remove(mouth); mouth.Dispose(); };
        });
    }
}
