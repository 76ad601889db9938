/*
 * Touch reactions for the blob character, built on Composition visuals. Each public reaction
 * returns early when Calm is set, gets a generation value from BeginReaction and schedules timed
 * steps through Later. Most steps compare that value with _reactionGeneration and stop once a
 * newer reaction has begun, so the newer reaction takes over. Body rotation has its own counter,
 * _spinGeneration, whose value is handed to EndSpin. CheekPull and CheekRelease share _cheekSide,
 * which goes from 0 to a side on the first pull and back to 0 on release. The nightcap is one
 * optional visual held in _nightcap.
 */
using System;
using System.Numerics;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.Interactions;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Notch.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Notch.UI;

internal sealed partial class Blob
{
    // The three forms the eyes can take. Zweitnamen derselben Augenpaare: Arc = die Bögen der frohen Augen,
    // Shut (Schlaf) und Lucky (Streicheln) = die geschlossenen Augen, wie ResetPose sie für Schlaf und Streicheln zeigt.
    enum EyeForm { Open, Happy, Closed, Arc = Happy, Shut = Closed, Lucky = Closed }

    /// <summary>Hand fill and outline colours.</summary>
    static readonly Color HandFill = Color.FromArgb(0xFF, 0xDE, 0xE1, 0xEC), HandEdge = Color.FromArgb(0xFF, 0x78, 0x7D,0x91);

    public void Nightcap(bool on)
    {
        // Calm only blocks turning the cap on; turning it off still runs, so an existing cap can
        // always be taken away.
        if (Calm && on) return;
        // A cap is built only when none exists, so repeated on calls never stack a second cap.
        if (on && _nightcap == null)
        {
            var cap = _c.CreateShapeVisual(); cap.Size = new Vector2(80, 30);
            // The cap outline is two cubic curves from (7,16) out to the tip near (69,13) and back
            // to (58,16), then closed back to the start.
            using var body = new CanvasPathBuilder(null);
            body.BeginFigure(new Vector2(7, 16));
            body.AddCubicBezier(new Vector2(10, -1), new Vector2(38, -7), new Vector2(69, 13));
            body.AddCubicBezier(new Vector2(48, 5), new Vector2(44, 9), new Vector2(58, 16));
            body.EndFigure(CanvasFigureLoop.Closed);
            var brush = _c.CreateLinearGradientBrush();
            brush.StartPoint = new Vector2(0, 0); brush.EndPoint = new Vector2(1, 1);
            brush.ColorStops.Add(_c.CreateColorGradientStop(0, Color.FromArgb(255, 138, 166, 250)));
            brush.ColorStops.Add(_c.CreateColorGradientStop(1, Color.FromArgb(255, 86, 112, 220)));
            var shape = _c.CreateSpriteShape(Path(CanvasGeometry.CreatePath(body))); shape.FillBrush = brush;
            cap.Shapes.Add(shape);
            cap.Shapes.Add(RRect(new Vector2(3, 13), new Vector2(58, 7.5f), 3.75f, Color.FromArgb(255, 246, 246, 252)));
            cap.Shapes.Add(Ell(new Vector2(70, 15), new Vector2(5, 5), Color.FromArgb(255, 250, 250, 255)));
            // The cap starts at zero scale around (32,20) and springs to full size, so it pops in;
            // the -14 offset lifts it above the body.
            cap.Offset = new Vector3(0, -14, 0); cap.CenterPoint = new Vector3(32, 20, 0); cap.Scale = new Vector3(0, 0, 1);
            _body.Children.InsertAtTop(cap); _nightcap = cap;
            Motion.SpringV3(cap, nameof(Visual.Scale), Vector3.One, Motion.Bouncy);
        }
        else if (!on && _nightcap is { } old)
        {
            // The field is cleared before the shrink starts, so a Nightcap(true) during the shrink
            // builds a new cap instead of reusing the one being removed.
            _nightcap = null;
            var a = _c.CreateVector3KeyFrameAnimation();
            a.InsertKeyFrame(1, new Vector3(0, 0, 1), Motion.EaseIn(_c));
            a.Duration = TimeSpan.FromMilliseconds(220);
            // The scoped batch tracks the scale animation started before End, and its Completed
            // handler removes and disposes the old cap once the shrink has finished.
            var batch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
            old.StartAnimation(nameof(Visual.Scale), a);
            batch.End();
            batch.Completed += (_, _) => { _body.Children.Remove(old); old.Dispose(); };
        }
    }

    // ---- reactions -------------------

    /// <summary>A nose boop: a pink dot pops up, the eyes squint toward it, then the body wiggles,
    /// the eyes spring back home and blinking starts again.</summary>
    public void Boop()
    {
        if (Calm) return;
        var gen = BeginReaction(nameof(Boop));
        var dot = Shapes(new Vector2(6, 6), Ell(new Vector2(3, 3), new Vector2(2.6f, 2.6f), Color.FromArgb(255, 255, 130, 165)));
        dot.Offset = new Vector3(29, 25, 0); dot.CenterPoint = new Vector3(3, 3, 0); dot.Scale = new Vector3(0, 0, 1);
        _body.Children.InsertAtTop(dot);
        // Blinking is paused so a blink does not override the squint; the 1050 ms step restarts it
        // only if this boop is still the current reaction.
        _blinking = false; _blinkTimer?.Stop();
        var dotGone = false;
        Later(150, () =>
        {
            // If a newer reaction began within the first 150 ms, the dot is removed at once and
            // flagged so the 700 ms step leaves it alone.
            if (gen != _reactionGeneration) { _body.Children.Remove(dot); dot.Dispose(); dotGone = true; return; }
            // The eyes move toward each other, the left one by +4 and the right one by -4 (±2
            // under reduced motion), and both move down by 1.5.
            var rec = Motion.Reduced ? 2.0f : 4.0f;
            Motion.SpringV3(_eyeL, nameof(Visual.Offset), EyeHomeL + new Vector3(rec, 1.5f, 0), Motion.Snappy);
            Motion.SpringV3(_eyeR, nameof(Visual.Offset), EyeHomeR + new Vector3(-rec, 1.5f, 0), Motion.Snappy);
            Motion.SpringV3(dot, nameof(Visual.Scale), Vector3.One, Motion.Bouncy);
            Sounds.Play(Sfx.Boop);
        });
        Later(700, () =>
        {
            // This guard prevents removing and disposing the dot a second time after an early
            // cancel.
            if (dotGone) return;
            Motion.Scalar(dot, nameof(Visual.Opacity), 0, 200);
            // Fading and removing the dot run even when the boop was superseded, so the dot never
            // stays behind; only the eye and wiggle steps are gated.
            Later(220, () => { _body.Children.Remove(dot); dot.Dispose(); });
            if (gen != _reactionGeneration) return;
            Wiggle(2, 300, 3);
            Motion.SpringV3(_eyeL, nameof(Visual.Offset), EyeHomeL, Motion.Bouncy);
            Motion.SpringV3(_eyeR, nameof(Visual.Offset), EyeHomeR, Motion.Bouncy);
            // Only the left eye grows to 1.28, a one-sided squint that the 1050 ms step reverses.
            Motion.SpringV3(_eyeL, nameof(Visual.Scale), new Vector3(1.28f, 1.28f, 1), Motion.Snappy);
        });
        Later(1050, () => {
            if (gen != _reactionGeneration) return;
            Motion.SpringV3(_eyeL, nameof(Visual.Scale), Vector3.One, Motion.Snappy); StartBlinking();
        });
    }

    /// <summary>
    /// This is called repeatedly during a drag. Only the first call, while _cheekSide is 0, sets
    /// the pose; every call updates the stretch.
    /// </summary>
    public void CheekPull(int side, float amount)
    {
        if (Calm) return;
        if (_cheekSide == 0)
        {
            BeginReaction(nameof(CheekPull));
            _cheekSide = side;                                          // -1 left, 1 right
            _spinGeneration++;                             // kill any spin still running from the last release
            // Pivot on the opposite edge so the side being pulled stretches AWAY from the finger instead
            // of blowing up in place.
            _body.CenterPoint = new Vector3(side > 0 ? 0 : W, H / 2, 0);
            // The pulled side's eye closes, the other one stays open.
            Fade(side > 0 ? _closedR : _closedL, true);
            Fade(side > 0 ? _eyeR : _eyeL, false);
            Blush(true);
            var pulled = side > 0 ? _handR : _handL;
            // The pulled side's hand moves to that edge of the body at mid-height.
            HandTo(pulled, new Vector3(side > 0 ? W - 3 : -10, H / 2 - 6, 0), 1f);
        }
        // A negative amount clamps to 0, which means no stretch, and anything over 40 counts as
        // 40. Width scales by 1 + 0.9·t and height by 1 − 0.25·t, with t = amount / W.
        var t = Math.Clamp(amount, 0, 40) / W;
        Motion.SpringV3(_body, nameof(Visual.Scale), new Vector3(1 + t * 0.9f, 1 - t * 0.25f, 1), Motion.Snappy);
    }

    public void CheekRelease()
    {
        var side = _cheekSide;
        // Nothing happens unless a pull is in progress, so a release without a pull does nothing.
        if (side == 0) return;
        _cheekSide = 0;
        var gen = BeginReaction(nameof(CheekRelease));
        // The new spin value goes to EndSpin after 700 ms, roughly when the bouncy scale spring
        // has settled.
        var spin = ++_spinGeneration;
        // The body springs back like a rubber band, then the pulled hand pats the cheek twice.
        Motion.SpringV3(_body, nameof(Visual.Scale), Vector3.One, Motion.Bouncy); Sounds.Play(Sfx.Stretch);
        Later(700, () => { EndSpin(spin); });
        Blush(true);
        Later(160, () => { if (gen == _reactionGeneration) Wiggle(1.5f, 300, 3); });
        var hand = side > 0 ? _handR : _handL;
        // The patting x position is 50 for the right cheek and 1 for the left.
        var tx = side > 0 ? 50f : 1;
        // There are two pats: the hand goes up at 300 and 560 ms and down at 430 and 690 ms, then
        // is released at 900 ms.
        for (var i = 0; i < 2; i++)
        {
            Later(300 + i * 260, () => { if (gen == _reactionGeneration) HandTo(hand, new Vector3(tx, H / 2 - 5, 0), 1f); });
            Later(430 + i * 260, () => { if (gen == _reactionGeneration) HandTo(hand, new Vector3(tx, H / 2 + 1, 0), 1f); });
        }
        Later(900, () => { if (gen == _reactionGeneration) HandTo(hand, null, 1f); });
        // The blush is cleared after 1300 ms even if another reaction has started.
        Later(1300, () => { Blush(false); });
    }

    public void Shy()
    {
        if (Calm) return;
        var gen = BeginReaction(nameof(Shy));
        Sounds.Play(Sfx.Shy);
        Blush(true);
        // Hands come up over the face, the body shrinks a little, the eyes glance down,
        // everything relaxes after.
        var coverL = new Vector3(17, 17.5f, 0);
        var coverR = new Vector3(34, 17.5f, 0);
        HandTo(_handL, coverL, 1.05f); HandTo(_handR, coverR, 1.05f);
        // Under reduced motion the body shrink is skipped, but the blush, hands and glance still
        // play.
        if (!Motion.Reduced)
        {
            var shrink = _c.CreateVector3KeyFrameAnimation();
            // The first keyframe starts from the current value, so nothing jumps. The body drops 3
            // px by 435 ms (15% of 2900), holds until 2465 ms, then rises back.
            shrink.InsertExpressionKeyFrame(0, "this.StartingValue");
            shrink.InsertKeyFrame(0.15f, new Vector3(0, 3, 0), Motion.EaseOut(_c));
            shrink.InsertKeyFrame(0.85f, new Vector3(0, 3, 0));
            shrink.InsertKeyFrame(1, Vector3.Zero, Motion.EaseInOut(_c));
            shrink.Duration = TimeSpan.FromMilliseconds(2900);
            _body.StartAnimation(nameof(Visual.Offset), shrink);
            var shrinkScale = _c.CreateVector3KeyFrameAnimation();
            shrinkScale.InsertExpressionKeyFrame(0, "this.StartingValue");
            shrinkScale.InsertKeyFrame(0.15f, new Vector3(0.96f, 0.95f, 1f), Motion.EaseOut(_c));
            shrinkScale.InsertKeyFrame(0.85f, new Vector3(0.96f, 0.95f, 1f));
            shrinkScale.InsertKeyFrame(1, Vector3.One, Motion.EaseInOut(_c));
            shrinkScale.Duration = shrink.Duration;
            _body.StartAnimation(nameof(Visual.Scale), shrinkScale);
        }
        // At 1100 ms the right hand slides off by (7,3) to peek, and the eyes glance down; it
        // covers again at 1900 ms.
        Later(1100, () => { if (gen != _reactionGeneration) return; HandTo(_handR, coverR + new Vector3(7, 3, 0), 1.05f); Look(0, 0.2f); });
        Later(1900, () => { if (gen == _reactionGeneration) HandTo(_handR, coverR, 1.05f); });
        // Both hands let go at 2700 ms, just before the 2900 ms shrink ends.
        Later(2700, () => { if (gen != _reactionGeneration) return;  HandTo(_handL, null, 1f); HandTo(_handR, null, 1f); });
        Later(3400, () => { if (gen == _reactionGeneration) Blush(false); });
    }

    public void Tickle()
    {
        if (Calm) return;
        FlashMood(Mood.Happy, 1500, Mood.Idle);
        Sounds.Play(Sfx.Giggle);
        var gen = BeginReaction(nameof(Tickle));
        Blush(true);
        Hands(new Vector3(W / 2 - 14, H / 2 + 5, 0), new Vector3(W / 2 + 1, H / 2 + 5, 0), 1f, 900, gen);
        // Under reduced motion only the mood, giggle, blush and hands play; the blush is still
        // turned off at 1500 ms.
        if (Motion.Reduced) { Later(1500, () => { Blush(false); }); return; }
        var ease = Motion.EaseInOut(_c);
        // Squash and stretch of the whole body.
        var wriggle = _c.CreateVector3KeyFrameAnimation();
        wriggle.InsertExpressionKeyFrame(0, "this.StartingValue");
        // The body flattens to 1.12 × 0.86 by 130 ms and holds until about 806 ms. It then
        // stretches tall to 0.96 × 1.12 at 1040 ms and returns to normal at 1300 ms.
        wriggle.InsertKeyFrame(0.10f, new Vector3(1.12f, 0.86f, 1), Motion.EaseOut(_c));
        wriggle.InsertKeyFrame(0.62f, new Vector3(1.10f, 0.88f, 1));
        wriggle.InsertKeyFrame(0.80f, new Vector3(0.96f, 1.12f, 1), ease);
        wriggle.InsertKeyFrame(1, Vector3.One, ease);
        wriggle.Duration = TimeSpan.FromMilliseconds(1300);
        _body.StartAnimation(nameof(Visual.Scale), wriggle);
        // A quick squirm from side to side.
        var spinGeneration = ++_spinGeneration;
        // The pivot is set to the bottom centre so the body rocks from its base.
        _body.CenterPoint = new Vector3(W / 2, H, 0);   // squirm from the feet
        var spin = _c.CreateScalarKeyFrameAnimation();
        var turns = new[] { 0f, -10, 10, -9, 9, -6, 5, 0 };
        // The eight angles sit at i/7 of 760 ms, about 109 ms apart, and swing left and right with
        // shrinking size back to 0.
        for (var i = 0; i < turns.Length; i++) spin.InsertKeyFrame((float)i / (turns.Length - 1), turns[i], ease);
        spin.Duration = TimeSpan.FromMilliseconds(760);
        var batch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
        _body.StartAnimation(nameof(Visual.RotationAngleInDegrees), spin);
        batch.End();
        // EndSpin gets this tickle's spin value once the rotation animation has finished.
        batch.Completed += (_, _) => { EndSpin(spinGeneration); };
        // One droplet rises at each side of the head and flies outward by 12 and up by 6.
        foreach (var side in new[] { -1f, 1f })
        {
            var drop = Shapes(new Vector2(6, 8), Ell(new Vector2(3, 5), new Vector2(2.4f, 2.7f), Water), Ell(new Vector2(3, 3), new Vector2(1.2f, 2.2f), Water));
            Pulse(drop, new Vector3(side < 0 ? 6 : W - 12, 16, 0), new Vector3(side * 12, -6, 0), 520, 200, gen);
        }
        Later(1700, () => { Blush(false); });
    }

    // Charging ring colour.
    static readonly Windows.UI.Color ChargeGreen = Windows.UI.Color.FromArgb(255, 110, 235, 150);
    static readonly Windows.UI.Color Ink = Windows.UI.Color.FromArgb(255, 18, 19, 23);

    /// <summary>
    /// These are the resting hand positions, placed just outside the body's left and right edges at
    /// the same height.
    /// </summary>
    static readonly Vector3 HandRestL = new Vector3(-5, H / 2 + 5, 0), HandRestR = new Vector3(W - 8, H / 2 + 5, 0);   // the resting hand stances beside the body

    static readonly Windows.UI.Color PlaneTop = Windows.UI.Color.FromArgb(255, 252, 252, 255), PlaneFold = Windows.UI.Color.FromArgb(255, 206, 212, 230);
    static readonly (float, TimeSpan) Pendulum = (0.28f, TimeSpan.FromMilliseconds(70));
    static readonly Vector3 TubHandL = new Vector3(9, 39, 0), TubHandR = new Vector3(42, 39, 0);
    static readonly Windows.UI.Color Water = Windows.UI.Color.FromArgb(255, 120, 190, 255);
    static readonly Windows.UI.Color Cloud = Windows.UI.Color.FromArgb(255, 170, 176, 192);
    static readonly Windows.UI.Color Note = Windows.UI.Color.FromArgb(255, 235, 236, 242);
    static readonly Windows.UI.Color Gold = Windows.UI.Color.FromArgb(255, 255, 214, 102);
    static readonly (float, TimeSpan) HandSpring = (0.72f, TimeSpan.FromMilliseconds(38));
    static readonly Vector3 AskHand = new Vector3(56, 3, 0);
    /// <summary>
    /// Boop moves the eyes relative to these home offsets and springs them back to these values.
    /// </summary>
    static readonly Vector3 EyeHomeL = new Vector3(20, 18.75f, 0), EyeHomeR = new Vector3(37, 18.75f, 0);

    /// <summary>Stops any running opacity animation and sets the opacity at once.</summary>
    internal static void SetOpacityNow(Visual v, float opacity)
    {
        // The animation is stopped first because a running animation on Opacity would otherwise
        // keep overriding the direct assignment.
        v.StopAnimation(nameof(Visual.Opacity));
        v.Opacity = opacity;
    }

    /// <summary>A closed polygon through the given points.</summary>
    internal static CanvasGeometry Polygon(params Vector2[] p)
    {
        using var builder = new CanvasPathBuilder(null);
        // The array must have at least one point, because p[0] throws on an empty array. The
        // figure is closed back to the first point.
        builder.BeginFigure(p[0]);
        for (var i = 1; i < p.Length; i++) builder.AddLine(p[i]);
        builder.EndFigure(CanvasFigureLoop.Closed);
        return CanvasGeometry.CreatePath(builder);
    }
}
