/*
 * Builds a small animated character out of compositor visuals, so that its motion does not depend
 * on the UI thread. The constructor creates a root container that holds a glow sprite and a body
 * container. The body holds a white gradient pill, a tinted overlay, an eyes container with three
 * eye variants per side, a mouth and two paws. The root is attached to a non-hit-testable Grid,
 * and then random blinking starts on a dispatcher timer. SetVisible pauses that timer and stops
 * side activities. Look and SetChattering animate the eyes and mouth, and the remaining helpers
 * build short-lived stars, a bolt prop, path geometries and delayed dispatcher calls.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.Interactions;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Notch.Core;
using Windows.UI;

namespace Notch.UI;

/// <summary>The island's mascot: compositor children hosted through ElementCompositionPreview, so its motion does not ride the UI thread.</summary>
internal sealed partial class Blob
{
    /// <summary>
    /// Drives both the blink interval and the choice between a single and a double blink.
    /// </summary>
    private readonly Random _rng = new();

    public FrameworkElement Element { get; }
    /// <summary>
    /// Starts true, so the first SetVisible(true) returns early without doing anything.
    /// </summary>
    private bool _visible = true;
    private int _toyGeneration = -1;
    public string LastReaction { get; internal set; } = "";

    public Mood Mood => _mood;

    public Blob()
    {
        // The host Grid ignores hit testing, so pointer input passes through the character to
        // whatever lies beneath it.
        var host = new Grid { Width = W, Height = H, IsHitTestVisible = false };
        Element = host;
        _c = Motion.C;

        _root = _c.CreateContainerVisual();
        _root.Size = new(W, H);
        // Scale and rotation applied to the root pivot around this point.
        _root.CenterPoint = new(32, 32.24f, 0);

        _glow = _c.CreateSpriteVisual();
        // The glow is 2.6 times the body in each axis. Centring it gives an offset of (W − 2.6W)/2
        // = −0.8W, so it spills 0.8W past every side of the body.
        _glow.Size = new(W * 2.6f, H * 2.6f);
        _glow.Offset = new((W - _glow.Size.X) / 2, (H - _glow.Size.Y) / 2, 0);
        var glowBrush = _c.CreateRadialGradientBrush();
        glowBrush.ColorStops.Add(_c.CreateColorGradientStop(0, Color.FromArgb(70, 255, 255, 255)));
        glowBrush.ColorStops.Add(_c.CreateColorGradientStop(0.35f, Color.FromArgb(22, 255, 250, 240)));
        glowBrush.ColorStops.Add(_c.CreateColorGradientStop(1, Color.FromArgb(0, 255, 255, 255)));
        _glow.Brush = glowBrush;
        // Starts invisible; ShowGlow fades it in and out.
        _glow.Opacity = 0;
        // InsertAtBottom makes the glow draw behind every sibling, including the body inserted
        // next.
        _root.Children.InsertAtBottom(_glow);

        // Body: white pill with a vertical gradient.
        _body = _c.CreateContainerVisual();
        _body.Size = new(W, H);
        // Pivots on the bottom edge, so a scale on the body squashes or stretches it from its
        // base.
        _body.CenterPoint = new(32, H, 0);
        _root.Children.InsertAtTop(_body);

        var bodyShape = _c.CreateShapeVisual();
        bodyShape.Size = new(W, H);
        var bodyGeo = _c.CreateRoundedRectangleGeometry();
        bodyGeo.Size = new(W, H);
        bodyGeo.CornerRadius = new(21, 21);
        var bodyBrush = _c.CreateLinearGradientBrush();
        bodyBrush.StartPoint = new(0, 0);
        bodyBrush.EndPoint = new(0, 1);
        bodyBrush.ColorStops.Add(_c.CreateColorGradientStop(0, Color.FromArgb(255, 255, 255, 255)));
        bodyBrush.ColorStops.Add(_c.CreateColorGradientStop(0.55f, Color.FromArgb(255, 248, 248, 251)));
        bodyBrush.ColorStops.Add(_c.CreateColorGradientStop(1, Color.FromArgb(255, 222, 224, 232)));
        var bodyFill = _c.CreateSpriteShape(bodyGeo);
        bodyFill.FillBrush = bodyBrush;
        bodyShape.Shapes.Add(bodyFill);
        _body.Children.InsertAtTop(bodyShape);

        // Colour layer: a tinted copy of the body whose opacity is 0 at rest.
        _tint = _c.CreateShapeVisual();
        _tint.Size = new(W, H);
        var tintGeo = _c.CreateRoundedRectangleGeometry();
        tintGeo.Size = new(W, H);
        tintGeo.CornerRadius = new(21, 21);
        // The brush and both colour stops are held in fields rather than locals, so the tint
        // colours can be changed after construction.
        _tintBrush = _c.CreateLinearGradientBrush();
        _tintBrush.StartPoint = new(0, 0);
        _tintBrush.EndPoint = new(0, 1);
        _tintTop = _c.CreateColorGradientStop(0, Color.FromArgb(255, 0x78, 0xF0, 0xA0));
        _tintBottom = _c.CreateColorGradientStop(1, Color.FromArgb(255, 0x28, 0xBE, 0x5F));
        _tintBrush.ColorStops.Add(_tintTop);
        _tintBrush.ColorStops.Add(_tintBottom);
        var tintFill = _c.CreateSpriteShape(tintGeo);
        tintFill.FillBrush = _tintBrush;
        _tint.Shapes.Add(tintFill);
        // At opacity 0 the white pill beneath shows through unchanged.
        _tint.Opacity = 0;
        _body.Children.InsertAtTop(_tint);

        // Eyes + mouth.
        _eyes = _c.CreateContainerVisual();
        _eyes.Size = new(W, H);
        // Every eye variant is a child of this one container, so Look can move all six together by
        // springing a single Offset, leaving the mouth in place.
        _body.Children.InsertAtTop(_eyes);
        // Eye centres at x 23.5 and 40.5 sit 8.5 units either side of x 32.
        _eyeL = Eye(23.5f, 24); _eyeR = Eye(40.5f, 24);
        _happyL = HappyEye(23.5f, 24); _happyR = HappyEye(40.5f, 24);
        // The closed eyes are centred one unit lower than the open ones.
        _closedL = ClosedEye(23.5f, 25); _closedR = ClosedEye(40.5f, 25);
        _mouth = _c.CreateShapeVisual();
        _mouth.Size = new(14, 10);
        _mouth.Offset = new(25, 33, 0);
        _mouth.CenterPoint = new(7, 3, 0);
        var mg = _c.CreateRoundedRectangleGeometry();
        mg.Size = new(14, 10);
        mg.CornerRadius = new(7, 5);
        var ms = _c.CreateSpriteShape(mg);
        ms.FillBrush = _c.CreateColorBrush(Ink);
        _mouth.Shapes.Add(ms);
        // Scale 0 keeps the mouth hidden. It becomes visible only while chattering or, once
        // chattering stops, in the Hungry mood.
        _mouth.Scale = new(0, 0, 1);
        _body.Children.InsertAtTop(_mouth);

        // Paws: small twins that sit at rest beside the body's sides, hidden (scale 0) until shown.
        _handL = Hand(HandRestL.X, HandRestL.Y);
        _handR = Hand(HandRestR.X, HandRestR.Y);

        // Once the root is attached as the Grid's child visual, the compositor renders the whole
        // tree.
        ElementCompositionPreview.SetElementChildVisual(host, _root);
        // Blinking fetches the current thread's DispatcherQueue, so the constructor must run on a
        // thread that has one.
        StartBlinking();
    }

    /// <summary>
    /// Centres a 7 by 10.5 pill on (cx, cy); for example, Eye(23.5, 24) spans x 20 to 27 and y
    /// 18.75 to 29.25. Its CenterPoint is the middle, so a blink's 0.1 y scale closes toward the
    /// centre line.
    /// </summary>
    private ShapeVisual Eye(float cx, float cy)
    {
        var v = _c.CreateShapeVisual();
        v.Size = new(7, 10.5f);
        v.Offset = new(cx - 3.5f, cy - 5.25f, 0);
        v.CenterPoint = new(3.5f, 5.25f, 0);
        var geo = _c.CreateRoundedRectangleGeometry();
        geo.Size = v.Size;
        geo.CornerRadius = new(3.5f, 3.5f);
        var s = _c.CreateSpriteShape(geo);
        s.FillBrush = _c.CreateColorBrush(Ink);
        v.Shapes.Add(s);
        _eyes.Children.InsertAtTop(v);
        return v;
    }

    /// <summary>
    /// The inset clip keeps only the top 6.8 of the 12 units. The circle centred at y 7 with radius
    /// 4.2 spans y 2.8 to 11.2, so only its upper arc shows as a stroked cap.
    /// </summary>
    private ShapeVisual HappyEye(float cx, float cy)
    {
        var v = _c.CreateShapeVisual();
        v.Size = new(12, 12);
        v.Offset = new(cx - 6, cy - 4, 0);
        var geo = _c.CreateEllipseGeometry();
        geo.Center = new(6, 7);
        geo.Radius = new(4.2f, 4.2f);
        var s = _c.CreateSpriteShape(geo);
        s.StrokeBrush = _c.CreateColorBrush(Ink);
        s.StrokeThickness = 2.4f;
        s.StrokeStartCap = CompositionStrokeCap.Round;
        s.StrokeEndCap = CompositionStrokeCap.Round;
        v.Shapes.Add(s);
        v.Clip = _c.CreateInsetClip(0, 0, 0, 5.2f);
        v.Opacity = 0;
        _eyes.Children.InsertAtTop(v);
        return v;
    }

    /// <summary>
    /// The opposite case: the clip hides the top 5.4 units, so only the lower arc of an ellipse
    /// spanning y 1.4 to 8.6 remains, drawn as a downward curve.
    /// </summary>
    private ShapeVisual ClosedEye(float cx, float cy)
    {
        var v = _c.CreateShapeVisual();
        v.Size = new(12, 12);
        v.Offset = new(cx - 6, cy - 8, 0);
        var geo = _c.CreateEllipseGeometry();
        geo.Center = new(6, 5);
        geo.Radius = new(4, 3.6f);
        var s = _c.CreateSpriteShape(geo);
        s.StrokeBrush = _c.CreateColorBrush(Ink);
        s.StrokeThickness = 2.2f;
        v.Shapes.Add(s);
        v.Clip = _c.CreateInsetClip(0, 5.4f, 0, 0);
        v.Opacity = 0;
        _eyes.Children.InsertAtTop(v);
        return v;
    }

    /// <summary>
    /// The radii are 0.9 and 1.3 short of half the size, which leaves room for half of the 1.6
    /// stroke (0.8) outside the geometry without reaching the visual's edge. The paw starts at
    /// scale 0.
    /// </summary>
    private ShapeVisual Hand(float x, float y)
    {
        var v = _c.CreateShapeVisual();
        v.Size = new(HandSize, HandSize);
        v.Offset = new(x, y, 0);
        v.CenterPoint = new(HandSize / 2, HandSize / 2, 0);
        var geo = _c.CreateEllipseGeometry();
        geo.Center = new(HandSize / 2);
        geo.Radius = new(HandSize / 2 - 0.9f, HandSize / 2 - 1.3f);   // an oval, not a circle
        var fill = _c.CreateSpriteShape(geo);
        fill.FillBrush = _c.CreateColorBrush(HandFill);
        fill.StrokeBrush = _c.CreateColorBrush(HandEdge);
        fill.StrokeThickness = 1.6f;
        v.Shapes.Add(fill);
        v.Scale = new(0, 0, 1);
        _body.Children.InsertAtTop(v);
        return v;
    }

    // ── Blinking ───────────────────────────────────────────────────────
    private void StartBlinking()
    {
        // Guards against running setup twice, and against scheduling a second chain of ticks.
        if (_blinking) return;
        _blinking = true;
        if (_blinkTimer is null)
        {
            // The timer is created only once and is non-repeating, so each tick reschedules itself
            // with a fresh random interval.
            _blinkTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
            _blinkTimer.IsRepeating = false;
            // Re-checks _blinking because a tick can still arrive after StopBlinking has run.
            // About 18% of blinks are doubles.
            _blinkTimer.Tick += (_, _) => { if (_blinking) { Blink(_rng.NextDouble() < 0.18); ScheduleBlink(); } };
        }
        // Springs the eyes back to full size, undoing any pose held by StopBlinking.
        Motion.SpringV3(_eyeL, "Scale", Vector3.One, Motion.Snappy);
        Motion.SpringV3(_eyeR, "Scale", Vector3.One, Motion.Snappy);
        ScheduleBlink();
    }

    private void ScheduleBlink()
    {
        if (_blinkTimer is null) return;
        // Next(4500) yields 0 to 4499, so the gap between blinks is 2500 to 6999 ms.
        _blinkTimer.Interval = TimeSpan.FromMilliseconds(2500 + _rng.Next(4500));
        _blinkTimer.Start();
    }

    private void Blink(bool twice)
    {
        var anim = _c.CreateVector3KeyFrameAnimation();
        var ease = Motion.EaseInOut(_c);
        var shut = new Vector3(1.05f, 0.1f, 1);
        // Starting from the eyes' current scale avoids a jump when a blink interrupts a running
        // spring.
        anim.InsertExpressionKeyFrame(0, "this.StartingValue");
        if (twice)
        {
            // Over 380 ms, the eyes shut at 18% (about 68 ms), reopen at 40%, shut again at 62%
            // and reopen at the end.
            anim.InsertKeyFrame(0.18f, shut, ease);
            anim.InsertKeyFrame(0.4f, Vector3.One, ease);
            anim.InsertKeyFrame(0.62f, shut, ease);
            anim.InsertKeyFrame(1, Vector3.One, ease);
            anim.Duration = TimeSpan.FromMilliseconds(380);
        }
        else
        {
            // 40% of 170 ms is 68 ms, so a single blink closes as fast as the first shut of a
            // double blink.
            anim.InsertKeyFrame(0.4f, shut, ease);
            anim.InsertKeyFrame(1, Vector3.One, ease);
            anim.Duration = TimeSpan.FromMilliseconds(170);
        }
        // The same animation object drives both eyes, so they stay in step.
        _eyeL.StartAnimation("Scale", anim);
        _eyeR.StartAnimation("Scale", anim);
    }

    /// <summary>
    /// Halts blinking and springs both eyes to the given scale, which they keep until StartBlinking
    /// restores Vector3.One.
    /// </summary>
    private void StopBlinking(Vector3 hold)
    {
        _blinking = false;
        _blinkTimer?.Stop();
        Motion.SpringV3(_eyeL, "Scale", hold, Motion.Snappy);
        Motion.SpringV3(_eyeR, "Scale", hold, Motion.Snappy);
    }

    public bool Calm { get; set; }

    public void SetVisible(bool visible)
    {
        if (_visible == visible) return;
        _visible = visible;
        if (!visible) { StopPopcorn(); SetMusicListening(false, false); SetChattering(false); }
        // Hiding stops the timer but leaves _blinking set, so showing again resumes blinking only
        // if StopBlinking had not been called.
        if (!visible) _blinkTimer?.Stop(); else if (_blinking) ScheduleBlink();
    }

    // ── Gaze, glow, mouth ──────────────────────────────────────────────
    public void Look(float x, float y)
    {
        // Inputs outside −1 to 1 are clamped, so the eyes never drift more than 5.5 horizontally
        // or 3.5 vertically.
        x = Math.Clamp(x, -1, 1);
        y = Math.Clamp(y, -1, 1);
        // Rounds to half units; for example, x 0.37 gives 0.37 × 5.5 × 2 = 4.07, which rounds to
        // 4, so the offset is 2.
        var target = new Vector3(MathF.Round(x * 5.5f * 2) / 2, MathF.Round(y * 3.5f * 2) / 2, 0);
        // Skipping an unchanged target avoids restarting the spring on every call.
        if (target == _look) return;
        _look = target;
        Motion.SpringV3(_eyes, "Offset", target, Motion.Snappy);
    }

    /// <summary>
    /// Fades in over 420 ms and out over 200 ms.
    /// </summary>
    public void ShowGlow(bool on) => Motion.Scalar(_glow, "Opacity", on ? 1 : 0, on ? 420 : 200, null, 0);

    public void SetChattering(bool on)
    {
        // Chattering is forced off while hidden, so a hidden character never starts chewing.
        on &= _visible;
        if (_chattering == on) return;
        _chattering = on;
        _mouth.StopAnimation("Scale");
        if (!on)
        {
            // In the Hungry mood the mouth stays open at full size; otherwise it is hidden again.
            _mouth.Scale = Mood == Mood.Hungry ? Vector3.One : new Vector3(0, 0, 1);
            return;
        }
        _mouth.Scale = Vector3.One;
        // Under reduced motion, the mouth is shown open but does not move.
        if (Motion.Reduced) return;
        var chew = _c.CreateVector3KeyFrameAnimation();
        // Each 160 ms loop squashes the mouth's height from 0.9 down to 0.35 and back.
        chew.InsertKeyFrame(0, new(0.85f, 0.9f, 1));
        chew.InsertKeyFrame(0.5f, new(1, 0.35f, 1));
        chew.InsertKeyFrame(1, new(0.85f, 0.9f, 1));
        chew.Duration = TimeSpan.FromMilliseconds(160);
        chew.IterationBehavior = AnimationIterationBehavior.Forever;
        _mouth.StartAnimation("Scale", chew);
    }

    // ── Props and helpers ──────────────────────────────────────────────
    private void Twinkle(Vector2 at, int delay, Color? color = null, float size = 9)
    {
        // Under reduced motion, no star is created at all.
        if (Motion.Reduced) return;
        var star = _c.CreateShapeVisual();
        star.Size = new(size, size);
        var shape = _c.CreateSpriteShape(Path(StarPath(size)));
        shape.FillBrush = _c.CreateColorBrush(color ?? Color.FromArgb(255, 255, 236, 160));
        star.Shapes.Add(shape);
        star.Offset = new(at.X - size / 2, at.Y - size / 2, 0);
        star.CenterPoint = new(size / 2, size / 2, 0);
        star.Scale = new(0, 0, 1);
        // Added to the root, so `at` is in the character's own coordinates.
        _root.Children.InsertAtTop(star);

        var pop = _c.CreateVector3KeyFrameAnimation();
        pop.InsertKeyFrame(0, new(0, 0, 1));
        pop.InsertKeyFrame(0.35f, Vector3.One, Motion.EaseOut(_c));
        // Grows to full size by 35% of the 560 ms, then shrinks back to nothing while rotating
        // from −20 to 25 degrees.
        pop.InsertKeyFrame(1, new(0, 0, 1), Motion.EaseIn(_c));
        pop.Duration = TimeSpan.FromMilliseconds(560);
        pop.DelayTime = TimeSpan.FromMilliseconds(delay);

        var spin = _c.CreateScalarKeyFrameAnimation();
        spin.InsertKeyFrame(0, -20);
        spin.InsertKeyFrame(1, 25);
        spin.Duration = pop.Duration;
        spin.DelayTime = pop.DelayTime;

        // The scoped batch covers both animations, so Completed fires only after both have
        // finished (including the delay). The star is then removed and disposed.
        var batch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
        star.StartAnimation("Scale", pop);
        star.StartAnimation("RotationAngleInDegrees", spin);
        batch.End();
        batch.Completed += (_, _) =>
        {
            _root.Children.Remove(star);
            star.Dispose();
        };
    }

    /// <summary>
    /// Returns a detached 16 by 22 container with a gradient bolt and a small white highlight; the
    /// caller decides where to insert it.
    /// </summary>
    private ContainerVisual BoltProp()
    {
        var prop = _c.CreateContainerVisual();
        prop.Size = new(16, 22);
        var shapes = _c.CreateShapeVisual();
        shapes.Size = prop.Size;
        var brush = _c.CreateLinearGradientBrush();
        brush.StartPoint = new(0, 0);
        brush.EndPoint = new(0, 1);
        brush.ColorStops.Add(_c.CreateColorGradientStop(0, Color.FromArgb(255, 255, 236, 140)));
        brush.ColorStops.Add(_c.CreateColorGradientStop(1, Color.FromArgb(255, 255, 184, 48)));
        var bolt = _c.CreateSpriteShape(Path(BoltPath()));
        bolt.FillBrush = brush;
        bolt.StrokeBrush = _c.CreateColorBrush(Color.FromArgb(255, 226, 150, 30));
        bolt.StrokeThickness = 1.1f;
        bolt.StrokeLineJoin = CompositionStrokeLineJoin.Round;
        shapes.Shapes.Add(bolt);
        shapes.Shapes.Add(Ell(new(9.2f, 4.6f), new(1.3f, 1.3f), Color.FromArgb(230, 255, 255, 255)));
        prop.Children.InsertAtTop(shapes);
        return prop;
    }

    /// <summary>
    /// Wraps a Win2D geometry as a composition path.
    /// </summary>
    private CompositionPathGeometry Path(CanvasGeometry geometry) => _c.CreatePathGeometry(new CompositionPath(geometry));

    // Ein geschlossenes Vieleck durch die Punkte.
    private CompositionPathGeometry Path(params Vector2[] points) => Path(Polygon(points));

    /// <summary>
    /// A six-vertex closed zigzag lying within x 2 to 14 and y 1 to 21, inside the prop's 16 by 22
    /// box.
    /// </summary>
    private static CanvasGeometry BoltPath()
    {
        using var pb = new CanvasPathBuilder(null);
        pb.BeginFigure(new(10.5f, 1));
        pb.AddLine(new(2, 12.5f));
        pb.AddLine(new(7.6f, 12.5f));
        pb.AddLine(new(5.5f, 21));
        pb.AddLine(new(14, 9));
        pb.AddLine(new(8.4f, 9));
        pb.EndFigure(CanvasFigureLoop.Closed);
        return CanvasGeometry.CreatePath(pb);
    }

    /// <summary>
    /// A four-pointed star: quadratic curves join the top, right, bottom and left midpoints, with
    /// control points pulled in toward the centre. At size 9, m is 4.5 and k is 1.08, so the first
    /// control point is (5.58, 3.42).
    /// </summary>
    private static CanvasGeometry StarPath(float size)
    {
        float m = size / 2, k = size * 0.12f;
        using var pb = new CanvasPathBuilder(null);
        pb.BeginFigure(new(m, 0));
        pb.AddQuadraticBezier(new(m + k, m - k), new(size, m));
        pb.AddQuadraticBezier(new(m + k, m + k), new(m, size));
        pb.AddQuadraticBezier(new(m - k, m + k), new(0, m));
        pb.AddQuadraticBezier(new(m - k, m - k), new(m, 0));
        pb.EndFigure(CanvasFigureLoop.Closed);
        return CanvasGeometry.CreatePath(pb);
    }

    /// <summary>
    /// Stroke only, with no fill, giving a rounded outline.
    /// </summary>
    private CompositionSpriteShape RingRect(Vector2 size, float r, Color stroke, float thickness)
    {
        var geo = _c.CreateRoundedRectangleGeometry();
        geo.Size = size;
        geo.CornerRadius = new(r);
        var s = _c.CreateSpriteShape(geo);
        s.StrokeBrush = _c.CreateColorBrush(stroke);
        s.StrokeThickness = thickness;
        return s;
    }

    // Gibt zurück, ob der Aufruf in die Warteschlange kam.
    private static bool Later(int ms, Action a)
    {
        return DispatcherQueue.GetForCurrentThread().TryEnqueue(DispatcherQueuePriority.Low, async () =>
        {
            await Task.Delay(ms);
            try { a(); }
            catch (ObjectDisposedException) { }
            catch (Exception ex) { Log.Error("Mochi", ex); }
        });
    }
}
