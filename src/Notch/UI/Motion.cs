/*
 * Provides composition animation helpers for a WinUI app: spring and keyframe animations on
 * composition objects and on XAML elements, each with a short eased fallback when the system has
 * animations turned off. The element-level helpers record the last animation started per element
 * and target property in a weak table so ResetElement can stop them. A per-element generation
 * counter lets Appear, ShowImmediately and Disappear supersede each other: each reset or hide
 * bumps it, and a pending Disappear timer that sees a newer generation skips collapsing the
 * element. C must be assigned before any element-level helper runs, since those use it instead of
 * the element's own compositor.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Windows.UI.ViewManagement;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;

namespace Notch.UI;

internal static class Motion
{
    private static readonly UISettings s_ui = new();
    /// <summary>
    /// Read on every call, so changing the system animation setting affects the next animation
    /// started.
    /// </summary>
    public static bool Reduced => !s_ui.AnimationsEnabled;

    /// <summary>
    /// Dereferenced by ElSpring, ElOpacity and Disappear, so it has to be set before the first
    /// element animation.
    /// </summary>
    public static Compositor C { get; set; } = null!;

    // (damping, period). Calm raises Bouncy's dampingRatio (no bounce); the
    // period stays the same.
    public static readonly (float, TimeSpan) Expand = (0.9f, TimeSpan.FromMilliseconds(58));
    public static readonly (float, TimeSpan) Collapse = (0.92f, TimeSpan.FromMilliseconds(55));
    /// <summary>
    /// A property rather than a field, so toggling Calm changes the next read: false gives 0.55
    /// damping (visible overshoot), true gives 0.92.
    /// </summary>
    public static (float Damping, TimeSpan) Bouncy => Calm ? (0.92f, TimeSpan.FromMilliseconds(48)) : (0.55f, TimeSpan.FromMilliseconds(48));
    public static readonly (float, TimeSpan) Soft = (1f, TimeSpan.FromMilliseconds(50));
    // Very fast follow spring, barely any overshoot.
    public static readonly (float, TimeSpan) Snappy = (0.92f, TimeSpan.FromMilliseconds(32));
    public static bool Calm { get; set; }

    /// <summary>
    /// The one-element array holds a mutable counter that Bump can increment in place through a
    /// ref; weak keys keep no element alive.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, int[]> s_gen = new();
    /// <summary>
    /// Keyed by target property name with ordinal comparison, so only the most recent animation per
    /// property is remembered.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, Dictionary<string, CompositionAnimation>> s_elementAnimations = new();

    public static Visual V(UIElement e) => ElementCompositionPreview.GetElementVisual(e);

    public static void EnableTranslation(UIElement e) => ElementCompositionPreview.SetIsTranslationEnabled(e, true);

    public static CubicBezierEasingFunction EaseOut(Compositor c) =>
        c.CreateCubicBezierEasingFunction(new Vector2(0.23f, 1f), new Vector2(0.32f, 1f));
    public static CubicBezierEasingFunction EaseInOut(Compositor c) =>
        c.CreateCubicBezierEasingFunction(new Vector2(0.77f, 0f), new Vector2(0.175f, 1f));
    public static CubicBezierEasingFunction EaseIn(Compositor c) =>
        c.CreateCubicBezierEasingFunction(new Vector2(0.55f, 0f), new Vector2(1f, 0.45f));

    public static void SpringV2(CompositionObject target, string prop, Vector2 to, (float d, TimeSpan p) s, int delayMs = 0)
    {
        var c = target.Compositor;
        // This fallback uses EaseTo's 180 ms, and delayMs is not applied on this path.
        if (Reduced) { EaseTo(target, prop, to); return; }
        var a = c.CreateSpringVector2Animation();
        a.FinalValue = to; a.DampingRatio = s.d; a.Period = s.p;
        if (delayMs > 0) a.DelayTime = TimeSpan.FromMilliseconds(delayMs);
        // If the spring is stopped or replaced, the property keeps its in-flight value instead of
        // jumping to the final value.
        a.StopBehavior = AnimationStopBehavior.LeaveCurrentValue;
        target.StartAnimation(prop, a);
    }

    public static void SpringV3(CompositionObject target, string prop, Vector3 to, (float d, TimeSpan p) s)
    {
        var c = target.Compositor;
        if (Reduced)
        {
            var k3k = c.CreateVector3KeyFrameAnimation();
            k3k.InsertKeyFrame(1f, to, EaseOut(c));
            k3k.Duration = TimeSpan.FromMilliseconds(160);
            target.StartAnimation(prop, k3k); return;
        }
        var sp = c.CreateSpringVector3Animation();
        sp.FinalValue = to; sp.DampingRatio = s.d; sp.Period = s.p;
        sp.StopBehavior = AnimationStopBehavior.LeaveCurrentValue;
        target.StartAnimation(prop, sp);
    }

    /// <summary>Ohne Angabe der Feder: die schnelle Folgefeder (Snappy).</summary>
    public static void SpringV3(CompositionObject target, string prop, Vector3 to) => SpringV3(target, prop, to, Snappy);

    /// <summary>
    /// delayMs applies only to the spring; the reduced-motion keyframe starts immediately.
    /// </summary>
    public static void SpringScalar(CompositionObject target, string prop, float to, (float d, TimeSpan p) s, int delayMs = 0)
    {
        var c = target.Compositor;
        if (Reduced)
        {
            var kc = c.CreateScalarKeyFrameAnimation();
            kc.InsertKeyFrame(1f, to, EaseOut(c));
            kc.Duration = TimeSpan.FromMilliseconds(160);
            target.StartAnimation(prop, kc); return;
        }
        var a = c.CreateSpringScalarAnimation();
        a.FinalValue = to; a.DampingRatio = s.d; a.Period = s.p;
        if (delayMs > 0) a.DelayTime = TimeSpan.FromMilliseconds(delayMs);
        a.StopBehavior = AnimationStopBehavior.LeaveCurrentValue;
        target.StartAnimation(prop, a);
    }

    private static void EaseTo(CompositionObject target, string prop, Vector2 to)
    {
        var c = target.Compositor;
        var k = c.CreateVector2KeyFrameAnimation();
        k.InsertKeyFrame(1f, to, EaseOut(c));
        k.Duration = TimeSpan.FromMilliseconds(180);
        target.StartAnimation(prop, k);
    }

    // Keyframe-based explicit value (e.g. Visual.Opacity, which doesn't really
    // "spring").
    // Ohne Dauer so kurz wie die Ersatzanimationen für reduzierte Bewegung (160 ms).
    public static void Scalar(CompositionObject target, string prop, float to, int ms = 160,
        CompositionEasingFunction ease = null, int delayMs = 0)
    {
        var c = target.Compositor;
        var k = c.CreateScalarKeyFrameAnimation();
        k.InsertKeyFrame(1f, to, ease ?? EaseOut(c));
        // Clamped so that 0 or a negative ms still gives a 1 ms animation.
        k.Duration = TimeSpan.FromMilliseconds(Math.Max(1, ms));
        // Makes the start value apply when the animation is started, instead of the property
        // holding its old value until the delay ends.
        if (delayMs > 0) { k.DelayTime = TimeSpan.FromMilliseconds(delayMs); k.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay; }
        target.StartAnimation(prop, k);
    }

    // Element-level wrappers: animate a composition property directly on a XAML
    // element (Translation/Scale/Opacity).

    /// <summary>Overshooting spring on an element property. Reduced motion moves
    /// to the same target with a short eased keyframe animation instead of a spring.</summary>
    public static void ElSpring(UIElement e, string prop, Vector3 to, (float d, TimeSpan p) s, int delayMs = 0)
    {
        // Uses the shared compositor C rather than the element's own.
        var c = C;
        if (Reduced)
        {
            var k = c.CreateVector3KeyFrameAnimation();
            k.InsertKeyFrame(1f, to, EaseOut(c));
            k.Duration = TimeSpan.FromMilliseconds(160);
            // UIElement.StartAnimation reads the property from Target, and StartElement keys its
            // table by the same string.
            k.Target = prop;
            if (delayMs > 0) k.DelayTime = TimeSpan.FromMilliseconds(delayMs);
            StartElement(e, k);
            return;
        }
        var sp = c.CreateSpringVector3Animation();
        sp.FinalValue = to; sp.DampingRatio = s.d; sp.Period = s.p; sp.Target = prop;
        sp.StopBehavior = AnimationStopBehavior.LeaveCurrentValue;
        if (delayMs > 0) { sp.DelayTime = TimeSpan.FromMilliseconds(delayMs); sp.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay; }
        StartElement(e, sp);
    }

    public static void ElOpacity(UIElement e, float to, int ms, int delayMs = 0, CompositionEasingFunction ease = null)
    {
        var c = C;
        var k = c.CreateScalarKeyFrameAnimation();
        k.InsertKeyFrame(1f, to, ease ?? EaseOut(c));
        k.Duration = TimeSpan.FromMilliseconds(Math.Max(1, ms));
        k.Target = "Opacity";
        if (delayMs > 0) { k.DelayTime = TimeSpan.FromMilliseconds(delayMs); k.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay; }
        StartElement(e, k);
    }

    /// <summary>
    /// Creates the counter at 0 on first use and returns the incremented value, so the first call
    /// for an element returns 1.
    /// </summary>
    private static int Bump(UIElement e) { ref var g = ref s_gen.GetValue(e, _ => new int[1])[0]; return ++g; }
    /// <summary>
    /// True only while no Bump has happened on the element since gen was taken.
    /// </summary>
    private static bool Current(UIElement e, int gen) => s_gen.TryGetValue(e, out var g) && g[0] == gen;

    private static void StartElement(UIElement element, CompositionAnimation animation)
    {
        var animations = s_elementAnimations.GetValue(
            element,
            static _ => new Dictionary<string, CompositionAnimation>(StringComparer.Ordinal));
        // A later animation on the same property overwrites the entry.
        animations[animation.Target] = animation;
        element.StartAnimation(animation);
    }

    private static void ResetElement(UIElement element)
    {
        // Bumps before the early return so a pending Disappear becomes stale even when no
        // animations were recorded.
        Bump(element);
        if (!s_elementAnimations.TryGetValue(element, out var animations)) return;
        foreach (var animation in animations.Values) element.StopAnimation(animation);
        animations.Clear();
    }

    /// <summary>Non-animated show/hide (or first paint without animation).</summary>
    public static void ShowImmediately(UIElement element, bool visible = true)
    {
        // Stops tracked animations first so none of them overwrites the values set directly below.
        ResetElement(element);
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        element.IsHitTestVisible = visible;
        element.Opacity = visible ? 1 : 0;
        element.Scale = Vector3.One;
        element.Translation = Vector3.Zero;
    }

    public static void Appear(UIElement e, int delayMs = 40, float fromScale = 0.94f, float fromY = -6f)
    {
        ResetElement(e);
        e.Visibility = Visibility.Visible;
        e.IsHitTestVisible = true;
        // Centres scaling at half the width on the top edge. The larger of ActualSize.X and an
        // explicit Width (NaN counts as 0) is used, so before layout, with ActualSize 0 and Width
        // 200, the centre is 100.
        e.CenterPoint = new Vector3((float)Math.Max(e.ActualSize.X, (e as FrameworkElement)?.Width is double w && !double.IsNaN(w) ? w : 0)/2f, 0, 0);
        // Reduced motion keeps only the fade, from 0 to 1 over 160 ms.
        if (Reduced) { e.Scale = Vector3.One; e.Translation = Vector3.Zero; e.Opacity = 0; ElOpacity(e, 1, 160, delayMs); return; }
        // Start values are set before the animations so the first frame shows the from-state
        // during the delay.
        e.Opacity = 0; e.Scale = new Vector3(fromScale, fromScale, 1); e.Translation = new Vector3(0, fromY, 0);
        ElOpacity(e, 1, 220, delayMs);
        // Scale and translation springs share the fade's delay so all three start together.
        ElSpring(e, "Scale", Vector3.One, (0.86f, TimeSpan.FromMilliseconds(45)), delayMs);
        ElSpring(e, "Translation", Vector3.Zero, (0.9f, TimeSpan.FromMilliseconds(45)), delayMs);
    }

    public static void Disappear(UIElement e, int ms = 110, Action done = null)
    {
        e.IsHitTestVisible = false;
        // Captures the generation; any later Appear, ShowImmediately or Disappear makes this one
        // stale.
        int gen = Bump(e);
        var c = C;
        ElOpacity(e, 0, ms, 0, EaseIn(c));
        if (!Reduced)
        {
            var s = c.CreateVector3KeyFrameAnimation();
            s.InsertKeyFrame(1f, new Vector3(0.97f, 0.97f, 1), EaseIn(c));
            s.Duration = TimeSpan.FromMilliseconds(ms);
            s.Target = "Scale";
            StartElement(e, s);
        }
        // Must run on a thread that has a DispatcherQueue.
        var t = DispatcherQueue.GetForCurrentThread().CreateTimer();
        // 30 ms beyond the animation length so the fade finishes before collapsing; ms 110 gives
        // 140 ms.
        t.Interval = TimeSpan.FromMilliseconds(ms + 30); t.IsRepeating = false;
        // When superseded, the element stays visible and done is never invoked.
        t.Tick += (_, _) => { t.Stop(); if (!Current(e, gen)) return; e.Visibility = Visibility.Collapsed; done?.Invoke(); };
        t.Start();
    }
}
