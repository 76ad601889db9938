using System.Collections.Concurrent;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Windows.Foundation;
using Windows.Graphics;

namespace Notch.UI;

/// The notch pet, drawn with composition visuals.
sealed partial class Blob
{
    /// Startle: a gold "!" pops up, the eyes go wide, then a hop with
    /// a stretch-and-squash before settling back.
    public void Startle()
    {
        // Delayed steps compare this generation with _reactionGeneration and stop once a newer
        // reaction has begun.
        int generation = BeginReaction("Startle");
        var mark = _c.CreateContainerVisual();
        mark.Size = new Vector2(8, 18);
        mark.Children.InsertAtTop(Shapes(new Vector2(8, 18),
            RRect(new(2.2f, 0), new(3.6f, 11f), 1.8f, Gold),
            Ell(new(4f, 15.5f), new(2f, 2f), Gold)));
        mark.Offset = new Vector3(58f, -14, 0);
        if (Motion.Reduced)
        {
            // Reduced motion shows only the mark: no eye pop and no hop.
            ShowProp(_root, mark, generation, 900, new Vector3(4f, 18f, 0));
            return;
        }
        var pop = _c.CreateVector3KeyFrameAnimation();
        // The eyes widen to 1.4 by 110 ms, hold near 1.32 until 880 ms, and return to normal at
        // 1100 ms.
        pop.InsertExpressionKeyFrame(0f, "this.StartingValue");
        pop.InsertKeyFrame(0.1f, new Vector3(1.4f, 1.4f, 1f), Motion.EaseOut(_c));
        pop.InsertKeyFrame(0.8f, new Vector3(1.32f, 1.32f, 1f));
        pop.InsertKeyFrame(1f, Vector3.One, Motion.EaseInOut(_c));
        pop.Duration = TimeSpan.FromMilliseconds(1100);
        _eyeL.StartAnimation("Scale", pop);
        _eyeR.StartAnimation("Scale", pop);
        // The hop starts at 110 ms, the moment the eyes reach full size.
        Later(110, () =>
        {
            if (generation != _reactionGeneration) return;
            ShowProp(_root, mark, generation, 950, new Vector3(4f, 18f, 0));
            var hop = _c.CreateVector3KeyFrameAnimation();
            hop.InsertExpressionKeyFrame(0f, "this.StartingValue");
            hop.InsertKeyFrame(0.18f, new Vector3(0, -8, 0), Motion.EaseOut(_c));
            hop.InsertKeyFrame(0.65f, new Vector3(0, -6, 0));
            hop.InsertKeyFrame(1f, Vector3.Zero, Motion.EaseInOut(_c));
            hop.Duration = TimeSpan.FromMilliseconds(760);
            _body.StartAnimation("Offset", hop);
            var sq = _c.CreateVector3KeyFrameAnimation();
            sq.InsertExpressionKeyFrame(0f, "this.StartingValue");
            // The body is tall and thin while rising, wide and flat at 85% as it lands, then back
            // to 1.
            sq.InsertKeyFrame(0.18f, new Vector3(0.9f, 1.12f, 1f), Motion.EaseOut(_c));
            sq.InsertKeyFrame(0.65f, new Vector3(0.94f, 1.06f, 1f));
            sq.InsertKeyFrame(0.85f, new Vector3(1.06f, 0.94f, 1f), Motion.EaseIn(_c));
            sq.InsertKeyFrame(1f, Vector3.One, Motion.EaseOut(_c));
            sq.Duration = hop.Duration;
            _body.StartAnimation("Scale", sq);
        });
    }

    /// Camera flash: a white burst fades over the pet and it squints,
    /// then a happy hop with a raised paw and a tilt. Reduced motion
    /// skips the tilt.
    public void CameraFlash()
    {
        int generation = BeginReaction("CameraFlash");
        var flash = _c.CreateSpriteVisual();
        // The flash is 2.2 times the pet's size and centred on it.
        flash.Size = new Vector2(W * 2.2f, H * 2.2f);
        flash.Offset = new Vector3((W - flash.Size.X) / 2f, (H - flash.Size.Y) / 2f, 0f);
        var gradient = _c.CreateRadialGradientBrush();
        gradient.ColorStops.Add(_c.CreateColorGradientStop(0f,
            Windows.UI.Color.FromArgb(230, 255, 255, 255)));
        gradient.ColorStops.Add(_c.CreateColorGradientStop(1f,
            Windows.UI.Color.FromArgb(0, 255, 255, 255)));
        flash.Brush = gradient;
        _root.Children.InsertAtTop(flash);

        var fade = _c.CreateScalarKeyFrameAnimation();
        fade.InsertKeyFrame(0f, 1f);
        fade.InsertKeyFrame(1f, 0f, Motion.EaseOut(_c));
        fade.Duration = TimeSpan.FromMilliseconds(380);
        var batch = _c.CreateScopedBatch(CompositionBatchTypes.Animation);
        flash.StartAnimation("Opacity", fade);
        batch.End();
        // The flash is removed and disposed once its 380 ms fade ends.
        batch.Completed += (_, _) =>
        {
            _root.Children.Remove(flash);
            flash.Dispose();
        };
        Squint(420, generation, 0.12f);
        // Starts as the 380 ms flash fade finishes.
        Later(380, () =>
        {
            if (generation != _reactionGeneration) return;
            FlashMood(Mood.Happy, 1000, Mood.Idle);
            Hands(null, AskHand, 1f, 1000, generation);
            Hop();
            // Reduced motion skips only the tilt. Mood, paw and hop still run.
            if (Motion.Reduced) return;
            var settle = _c.CreateScalarKeyFrameAnimation();
            settle.InsertExpressionKeyFrame(0f, "this.StartingValue");
            // The body tilts to 9 degrees by 230 ms, holds until 920 ms, and is back upright at
            // 1150 ms.
            settle.InsertKeyFrame(0.2f, 9f, Motion.EaseOut(_c));
            settle.InsertKeyFrame(0.8f, 9f);
            settle.InsertKeyFrame(1f, 0f, Motion.EaseInOut(_c));
            settle.Duration = TimeSpan.FromMilliseconds(1150);
            _root.StartAnimation("RotationAngleInDegrees", settle);
        });
    }

    /// A wifi glyph: a dot plus three arcs; the returned visuals are
    /// dot first, then arcs from the innermost outward.
    (ContainerVisual, Visual[]) WifiIcon(Windows.UI.Color color)
    {
        var icon = _c.CreateContainerVisual();
        icon.Size = new Vector2(28, 22);
        // Index 0 is the dot. Indices 1 to 3 are arcs of radius 5.2, 10.4 and 15.6.
        var bars = new Visual[4];
        var dot = Shapes(new Vector2(28, 22), Ell(new(14, 19), new(2.4f, 2.4f), color));
        icon.Children.InsertAtTop(dot);
        bars[0] = dot;
        for (int b = 1; b <= 3; b++)
        {
            float radius = b * 5.2f;
            var arc = Arc(radius, color, 2.4f);
            arc.Offset = new Vector3(14 - arc.Size.X / 2f, 19 - radius - 3.4f, 0f);
            icon.Children.InsertAtTop(arc);
            bars[b] = arc;
        }
        // The pivot is at the bottom centre, below the dot.
        icon.CenterPoint = new Vector3(14, 22, 0);
        return (icon, bars);
    }

    /// Connection lost: a grey wifi glyph fades bar by bar, a red slash
    /// crosses it and the pet turns sad for a moment.
    public void Offline()
    {
        int generation = BeginReaction("Offline");
        var (icon, bars) = WifiIcon(Windows.UI.Color.FromArgb(255, 205, 208, 220));
        icon.Offset = new Vector3(42, -22, 0);
        var slash = Shapes(new Vector2(28, 22),
            RRect(Vector2.Zero, new(27, 2.8f), 1.4f,
                Windows.UI.Color.FromArgb(255, 255, 120, 110)));
        slash.Shapes[0].TransformMatrix =
            Matrix3x2.CreateRotation(0.72f) * Matrix3x2.CreateTranslation(5, 1);
        slash.Opacity = 0f;
        icon.Children.InsertAtTop(slash);
        ShowProp(_root, icon, generation, 2400, new Vector3(14f, 22f, 0));
        Look(0.6f, -0.9f);
        // Bars die one by one, top to bottom, then the slash appears last.
        for (int b = 3; b >= 1; b--)
            Motion.Scalar(bars[b], "Opacity", 0.25f, 160, delayMs: 420 + (3 - b) * 170);
        // At 1000 ms the last bar has finished dimming (760 + 160 = 920), so the slash comes last.
        Later(1000, () =>
        {
            if (generation != _reactionGeneration) return;
            Motion.Scalar(slash, "Opacity", 1f, 120);
            Look(0, 0.4f);
            FlashMood(Mood.Sad, 1600, Mood.Idle);
        });
    }

    public void Relieved()
    {
        int generation = BeginReaction("Relieved");
        var (icon, bars) = WifiIcon(Windows.UI.Color.FromArgb(255, 48, 209, 88));
        icon.Offset = new Vector3(42, -22, 0);
        // All four parts start dim, at 0.15.
        foreach (var bar in bars) bar.Opacity = 0.15f;
        ShowProp(_root, icon, generation, 1700, new Vector3(14f, 22f, 0));
        Look(0.6f, -0.9f);
        // Bottom bar first, then upward: signal climbing back to full.
        for (int b = 0; b < 4; b++)
            Motion.Scalar(bars[b], "Opacity", 1f, 140, delayMs: 250 + b * 150);
        Later(900, () =>
        {
            if (generation != _reactionGeneration) return;
            Look(0, 0);
            Squint(700, generation, 0.3f);
            if (Motion.Reduced) return;
            // A happy whole-body bob.
            var bob = _c.CreateVector3KeyFrameAnimation();
            bob.InsertExpressionKeyFrame(0f, "this.StartingValue");
            bob.InsertKeyFrame(0.3f, new Vector3(0.95f, 1.07f, 1f), Motion.EaseOut(_c));
            bob.InsertKeyFrame(0.75f, new Vector3(1.08f, 0.93f, 1f), Motion.EaseInOut(_c));
            bob.InsertKeyFrame(1f, Vector3.One, Motion.EaseInOut(_c));
            bob.Duration = TimeSpan.FromMilliseconds(1000);
            _body.StartAnimation("Scale", bob);
            // Droplets shake off the paw in a fan.
            var beads = Shapes(new Vector2(14f, 10f),
                Ell(new(5f, 6f), new(4.5f, 3.6f), Windows.UI.Color.FromArgb(200, 240, 242, 250)),
                Ell(new(10f, 4.5f), new(3.6f, 3f), Windows.UI.Color.FromArgb(200, 240, 242, 250)));
            Pulse(beads, new Vector3(-6f, 30f, 0), new Vector3(-14f, -4f, 0), 900, 380, generation);
        });
    }

    /// Weather outfit. Rain: a swaying umbrella held up by a paw while
    /// drops fall around; cold: a knit hat, a cool tint and shivers;
    /// anything else: sunglasses and a happy mood.
    public void WeatherOutfit(string kind)
    {
        // Calm skips the outfit without starting a reaction, so a running reaction keeps its
        // generation.
        if (Calm) return;
        int generation = BeginReaction("WeatherOutfit");
        var outfit = _c.CreateContainerVisual();
        outfit.Size = new Vector2(W, H);
        switch (kind)
        {
            case "rain":
                var umbrella = _c.CreateContainerVisual();
                umbrella.Size = new Vector2(52, 50);
                var shaft = Shapes(new Vector2(52, 50),
                    RRect(new(25, 12), new(2.4f, 30), 1.2f,
                        Windows.UI.Color.FromArgb(255, 96, 98, 118)));
                var awning = Shapes(new Vector2(52, 16),
                    Ell(new(26, 16), new(26, 14),
                        Windows.UI.Color.FromArgb(255, 96, 150, 255)),
                    Ell(new(26, 16), new(8.5f, 14),
                        Windows.UI.Color.FromArgb(255, 150, 190, 255)));
                // A zero inset clips to the 52 by 16 visual. The ellipses centred at y 16 show
                // only their upper halves, forming the canopy.
                awning.Clip = _c.CreateInsetClip(0f, 0f, 0f, 0f);
                umbrella.Children.InsertAtTop(shaft);
                umbrella.Children.InsertAtTop(awning);
                umbrella.Offset = new Vector3(32, -22, 0);
                // The pivot is at (26, 40), near the lower end of the shaft, which runs from y 12
                // to 42.
                umbrella.CenterPoint = new Vector3(26, 40, 0);
                umbrella.RotationAngleInDegrees = -10f;
                outfit.Children.InsertAtTop(umbrella);
                // The paw holds the umbrella for 3800 ms.
                Hands(null, new Vector3(55, 12, 0), 1f, 3800, generation);
                if (!Motion.Reduced)
                {
                    var sway = _c.CreateScalarKeyFrameAnimation();
                    sway.InsertKeyFrame(0f, -10f);
                    sway.InsertKeyFrame(0.25f, -13f, Motion.EaseInOut(_c));
                    sway.InsertKeyFrame(0.75f, -7f, Motion.EaseInOut(_c));
                    sway.InsertKeyFrame(1f, -10f, Motion.EaseInOut(_c));
                    sway.Duration = TimeSpan.FromMilliseconds(1800);
                    // Two sways of 1800 ms take 3600 ms, within the 4000 ms the outfit is shown.
                    sway.IterationCount = 2;
                    umbrella.StartAnimation("RotationAngleInDegrees", sway);
                }
                // Ten drops start at 250, 580 and so on, up to 3220 ms.
                for (int i = 0; i < 10; i++) DropRain(i, generation);
                for (int i = 0; i < 3; i++)
                {
                    var drop = Shapes(new Vector2(10, 8),
                        Ell(new(5, 4), new(4.2f, 3.2f),
                            Windows.UI.Color.FromArgb(190, 235, 240, 255)));
                    // Splashes start at 500, 1500 and 2500 ms.
                    Pulse(drop, new Vector3(-6f, 30f, 0), new Vector3(-12f, -12f, 0),
                        1100, 500 + i * 1000, generation);
                }
                break;
            case "cold":
                var hat = Shapes(new Vector2(72, 26),
                    RRect(new(0, 0), new(72, 9), 4.5f,
                        Windows.UI.Color.FromArgb(255, 236, 84, 84)),
                    RRect(new(0, 6.5f), new(72, 2.5f), 1.2f,
                        Windows.UI.Color.FromArgb(255, 200, 60, 64)),
                    RRect(new(52, 5), new(8, 19), 3.5f,
                        Windows.UI.Color.FromArgb(255, 214, 66, 70)),
                    RRect(new(52, 20), new(8, 2.2f), 1f,
                        Windows.UI.Color.FromArgb(255, 255, 210, 210)),
                    RRect(new(12, 3), new(3, 3), 1.5f,
                        Windows.UI.Color.FromArgb(255, 255, 215, 215)),
                    RRect(new(24, 3), new(3, 3), 1.5f,
                        Windows.UI.Color.FromArgb(255, 255, 215, 215)),
                    RRect(new(36, 3), new(3, 3), 1.5f,
                        Windows.UI.Color.FromArgb(255, 255, 215, 215)));
                hat.Offset = new Vector3(-4, 38, 0);
                outfit.Children.InsertAtTop(hat);
                SetTint(
                    Windows.UI.Color.FromArgb(255, 226, 238, 255),
                    Windows.UI.Color.FromArgb(255, 186, 208, 245));
                Squint(3800, generation, 0.55f);
                Later(250, () => { if (generation == _reactionGeneration) Wiggle(1.3f, 800, 10); });
                Later(1900, () => { if (generation == _reactionGeneration) Wiggle(1.1f, 700, 8); });
                // Only the same reaction clears the tint after 4000 ms, matching the outfit's
                // lifetime.
                Later(4000, () =>
                {
                    if (generation == _reactionGeneration) SetTint(null, null);
                });
                break;
            default:
                var sunglasses = Shapes(new Vector2(W, 14),
                    RRect(new(15, 1), new(15, 10), 4.5f,
                        Windows.UI.Color.FromArgb(255, 30, 32, 40)),
                    RRect(new(34, 1), new(15, 10), 4.5f,
                        Windows.UI.Color.FromArgb(255, 30, 32, 40)),
                    RRect(new(29, 3), new(6, 2), 1f,
                        Windows.UI.Color.FromArgb(255, 30, 32, 40)),
                    RRect(new(18, 3), new(4, 2), 1f,
                        Windows.UI.Color.FromArgb(120, 255, 255, 255)),
                    RRect(new(37, 3), new(4, 2), 1f,
                        Windows.UI.Color.FromArgb(120, 255, 255, 255)));
                sunglasses.Offset = new Vector3(0, 18, 0);
                outfit.Children.InsertAtTop(sunglasses);
                FlashMood(Mood.Happy, 3800, Mood.Idle);
                break;
        }
        // The outfit hangs on the body, not the root, so it follows hops and squashes.
        ShowProp(_body, outfit, generation, 4000, new Vector3(32f, 26f, 0f));
    }

    void DropRain(int i, int generation)
    {
        Later(250 + i * 330, () =>
        {
            if (generation != _reactionGeneration) return;
            var drop = Shapes(new Vector2(4, 8),
                Ell(new(2, 5.2f), new(2, 2.6f), Water),
                Ell(new(2, 3f), new(1, 2.4f), Water));
            _root.Children.InsertAtTop(drop);
            // Drops alternate sides. Even indices fall at x -4 to -9 and odd ones at W + 18 to W +
            // 22, each drifting 2 outward while falling 38.
            bool leftSide = i % 2 == 0;
            float x = leftSide
                ? -4f - (float)_rng.NextDouble() * 5f
                : W + 18f + (float)_rng.NextDouble() * 4f;
            Float(drop, new Vector3(x, -14, 0), new Vector3(leftSide ? -2 : 2, 38, 0),
                650);
        });
    }

    /// A music note floats up beside the pet; twin draws a wider flag.
    public void MusicNote(bool twin = false)
    {
        // No note at all when calm or with reduced motion.
        if (Calm || Motion.Reduced) return;
        var note = Shapes(new Vector2(12, 16),
            Ell(new(4f, 12.5f), new(3.6f, 2.8f), Note),
            RRect(new(6.4f, 1f), new(1.6f, 12), .8f, Note),
            twin ? RRect(new(6.4f, 1f), new(5f, 2.2f), 1f, Note)
                : RRect(new(6.4f, 1f), new(4f, 1.8f), .9f, Note));
        _root.Children.InsertAtTop(note);
        // Either side is equally likely, and the note drifts further outward as it rises.
        float x = _rng.NextDouble() < .5 ? -10 : W - 2;
        Float(note, new Vector3(x, 8, 0), new Vector3(x < 0 ? -6 : 6, -26, 0),
            1500);
    }

    public void IdleMoment(int? kind = null)
    {
        if (Calm) return;
        // Runs only while the mood is Idle.
        if (Motion.Reduced || _mood != Mood.Idle) return;
        int generation = BeginReaction("IdleMoment");
        // Next(7) yields 0 to 6. A 6, and any kind without its own case, falls through to a hop.
        switch (kind ?? _rng.Next(7))
        {
            case 0:
                Look(-0.9f, 0);
                Later(700, () =>
                {
                    if (generation == _reactionGeneration) Look(0.9f, -0.2f);
                });
                Later(1500, () =>
                {
                    if (generation == _reactionGeneration) Look(0, 0);
                });
                break;
            case 1:
                Look(0.4f, -0.5f);
                MusicNote();
                Later(500, () =>
                {
                    if (generation == _reactionGeneration) MusicNote(twin: true);
                });
                Later(1600, () =>
                {
                    if (generation == _reactionGeneration) Look(0, 0);
                });
                break;
            case 2:
                var bubble = Shapes(new Vector2(14, 14),
                    Ring(new(7f, 7f), new(6, 6),
                        Windows.UI.Color.FromArgb(170, 200, 225, 255), 1.2f),
                    Ell(new(4.6f, 4.4f), new(1.6f, 1.2f),
                        Windows.UI.Color.FromArgb(200, 255, 255, 255)));
                _root.Children.InsertAtTop(bubble);
                Look(0.5f, -0.9f);
                // The follow-up runs when the bubble's float ends, and only if no newer reaction
                // has started.
                Float(bubble, new Vector3(36, 4, 0), new Vector3(10, -28, 0), 1900,
                    done: () =>
                    {
                        if (generation == _reactionGeneration)
                        {
                            Look(0, 0);
                            Sparkle(Windows.UI.Color.FromArgb(255, 200, 225, 255),
                                5, 46, 0);
                        }
                    });
                break;
            case 3:
                MicroNap();
                break;
            case 4:
                Hiccup();
                break;
            case 5:
                Butterfly();
                break;
            default:
                Hop();
                break;
        }
    }
}
