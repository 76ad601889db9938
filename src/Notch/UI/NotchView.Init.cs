/*
 * Sets up the notch control and wires it to the app's services. Init stores the injected services
 * and builds the Composition shape, blob and level bars. It then subscribes to service, mouse,
 * pointer and drag events, mostly wrapping handlers in Safe, and runs the feature initializers and
 * any NOTCH_DIAG diagnostics. The shape's size and corner radius live in one property set that
 * expression animations on the fill, clips and shoulders all read, so Resize only springs two
 * properties. Resize pairs a generation counter with _animating and _animFrom, which are cleared
 * by whichever comes first: batch completion or a fallback timer.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using ZXing;
using ZXing.Common;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Notch.Core;
using Notch.Media;
using Notch.Shell;
using Notch.Transfer;
using WinRT.Interop;
using Windows.Graphics;

namespace Notch.UI;

public sealed partial class NotchView : UserControl
{
    /// <summary>
    /// The order of calls matters: _c and Motion.C must be set before SetupShape, SetupBlob and
    /// SetupBars, which all dereference _c. SetupShape must run before Go(Compact, immediate),
    /// because Resize writes into _props.
    /// </summary>
    internal void Init(NotchWindow win, MediaService media, LocalSendService ls,
        MouseWatcher mouse, Settings settings, PowerService power, ScreenshotWatcher shots)
    {
        _win = win; _media = media; _ls = ls; _mouse = mouse;
        _settings = settings; _power = power;
        ApplyCaptureExclusion(_win!.Hwnd);
        // The dispatcher is captured here so that the handlers below, some raised off the UI
        // thread, can marshal work with TryEnqueue.
        _ui = DispatcherQueue;
        _c = ElementCompositionPreview.GetElementVisual(Root).Compositor;
        Motion.C = _c;
        SetupShape();
        SetupBlob();
        SetupTimers();
        SelfName.Text = settings.DeviceName;
        SetupBars();

        // Unlike the mouse and LocalSend handlers, media and power changes call their handlers
        // directly, without TryEnqueue.
        _media.Changed += np => Safe(() => ApplyNowPlaying(np));
        _mouse.Moved += (x, y, left) => _ui!.TryEnqueue(() => Safe(() => OnMouse(x, y, left)));
        _mouse.LeftButton += down =>
        {
            var (px, py) = _mouse.Position; // Position zum Zeitpunkt des Klicks festhalten
            // A press goes to OnLeftDown with the coordinates captured above, while a release goes
            // to OnLeftUp, which takes none.
            _ui!.TryEnqueue(() => Safe(() => { if (down) OnLeftDown(px, py); else OnLeftUp(); }));
        };
        _power.Changed += (a, b) => Safe(() => OnPower(a, b));

        // 10 Sekunden Ruhe.
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG") is null) Quiet(10000);

        shots.Captured += p => Safe(() => OnScreenshot(p));

        Root.PointerMoved += (_, e) => Safe(() => OnRootPointerMoved(e));
        // This handler is not wrapped in Safe, so an exception from Pet is not logged here.
        Root.PointerExited += (_, _) => _blob!.Pet(false);
        _ls.DevicesChanged += () => _ui!.TryEnqueue(() => Safe(RenderTargets));
        // Ask is assigned rather than added, so it replaces any earlier callback, and the task
        // from AskIncomingAsync is returned directly without going through the dispatcher.
        _ls.Server.Ask = req => AskIncomingAsync(req);
        _ls.Server.SessionStarted += s => _ui!.TryEnqueue(() => Safe(() => OnIncomingStarted(s)));
        _ls.Server.SessionCompleted += s => _ui!.TryEnqueue(() => Safe(() => OnIncomingCompleted(s)));
        _ls.Server.SessionFailed += (s, why) => _ui!.TryEnqueue(() => Safe(() => OnIncomingFailed(s, why)));

        Root.PointerPressed += OnRootPressed;
        Root.DragEnter += OnDragEnter;
        Root.DragOver += OnDragOver;
        Root.DragLeave += OnDragLeave;
        Root.Drop += OnDrop;

        ApplyUserScale();
        // This starts in the compact state with no spring, so the first frame already has the
        // compact shape.
        Go(NotchState.Compact, immediate: true);
        RenderPageTabs();
        UpdateMouseZone();
        InitSmart();
        InitAssistant();
        InitCloud();
        InitQuickNotes();
        InitReactions();
        InitDevices();
        InitStash();
        InitClips();
        InitToggles();
        InitChat();
        InitMice();
        InitDownloads();
        InitClipSync();
        ApplyAppearance();
        InitAgents();
        InitVoice();
        InitLogin();
        InitSideBar();
        // These first checks match substrings, so a value such as "quicknotes" would trigger the
        // notes and quicknote diagnostics as well.
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG") is { } dg && dg.Contains("shape"))
            RunShapeDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG") is { } mg && mg.Contains("mochi"))
            RunMochiDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG") is { } sg && sg.Contains("settings"))
            RunSettingsDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG") is { } ag && ag.Contains("assistant"))
            RunAssistantDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG") is { } nag && nag.Contains("notes"))
            RunNotesDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG") is { } qg && qg.Contains("quicknote"))
            RunQuickNoteDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG") is { } reag && reag.Contains("reactions"))
            RunReactionDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG") is { } tg && tg.Contains("triggers"))
            RunTriggerDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG") is { } ig && ig.Contains("interrupt"))
            RunInterruptDiagnostics();
        // From here the value is split on commas and each token must match exactly, without
        // trimming: "e2e,pages" runs both, but "e2e, pages" does not match "pages".
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("e2e") == true)
            RunE2EDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("pages") == true)
            RunPageDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("tips") == true)
            RunTipDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("devices") == true)
            RunDeviceDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("demos") == true)
            RunDemoDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("media") == true)
            RunMediaDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("session") == true)
            RunSessionDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("clips") == true)
            RunClipDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("probe") == true)
            RunProbeDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("agentsetup") == true)
            RunAgentSetupDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("buds") == true)
            RunBudsDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("icons") == true)
            RunIconDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("smartsort") == true)
            RunSmartSortDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("stash") == true)
            RunStashDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("devanim") == true)
            RunDeviceAnimDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("links") == true)
            RunLinkDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("lottie") == true)
            RunLottieDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("copylink") == true)
            RunCopyLinkDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("stream") == true)
            RunStreamDiagnostics();
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("linkprogress") == true)
            RunLinkProgressDiagnostics();
        // NOTCH_DIAG=charge: simuliert einen Kabelwechsel einmal hin und einmal zurück.
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Split(',').Contains("charge") == true)
            _ui!.TryEnqueue(DispatcherQueuePriority.Low, async () =>
            {
                // The test is queued at low priority, and each await releases the UI thread: after
                // 2 s the first power change is simulated, then 4.5 s later the reverse change.
                await Task.Delay(2000);
                OnPower(new PowerInfo(true, false, false, 50, false, false), new PowerInfo(true, true, true, 50, false, false));
                Log.Info("Lade-Test ausgelöst");
                await Task.Delay(4500);
                OnPower(new PowerInfo(true, true, true, 50, false, false), new PowerInfo(true, false, false, 50, false, false));
                Log.Info("Abzieh-Test ausgelöst");
            });
    }

    /// <summary>
    /// Runs an action and logs instead of rethrowing, so one failing handler does not propagate
    /// into the service or dispatcher that raised it. CallerArgumentExpression supplies the source
    /// text of the argument as the label, so Safe(RenderTargets) logs "UI RenderTargets".
    /// </summary>
    private static void Safe(Action a, [System.Runtime.CompilerServices.CallerArgumentExpression("a")] string what = "")
    {
        try { a(); }
        catch (Exception e) { Log.Error("UI " + what, e); }
    }

    /// <summary>
    /// Four scalars b0 to b3 start at 0.22, and each one drives the Y scale of both Bar i and BBar
    /// i, so writing a level updates both bar sets without touching the visuals.
    /// </summary>
    private void SetupBars()
    {
        _levels = _c!.CreatePropertySet();
        for (int i = 0; i < 4; i++) _levels.InsertScalar("b" + i, 0.22f);
        var bars = new[] { Bar0, Bar1, Bar2, Bar3 };
        var bbars = new[] { BBar0, BBar1, BBar2, BBar3 };
        for (int i = 0; i < 4; i++)
            foreach (var (bar, pivot) in new[] { (bars[i], 7f), (bbars[i], Shoulder) })
            {
                // Im Pivot skalieren: ohne CenterPoint wächst der Balken
                // von der Oberkante her
                bar.CenterPoint = new System.Numerics.Vector3(1.5f, pivot, 0);
                // For i = 0 this yields "Vector3(1, l.b0, 1)": only the height follows the level,
                // while width and depth stay at 1.
                var e = _c!.CreateExpressionAnimation("Vector3(1, l.b" + i + ", 1)");
                e.SetReferenceParameter("l", _levels);
                e.Target = "Scale";
                bar.StartAnimation(e);
            }
    }
    /// <summary>
    /// Initial values are Size = (CompactWidth, 30) and Radius = 11. MakeGeometry is called three
    /// times because the fill, the Surface clip and the BlobLayer clip each need their own
    /// geometry, all bound to the same _props.
    /// </summary>
    private void SetupShape()
    {
        _props = _c!.CreatePropertySet();
        _props.InsertVector2("Size", new System.Numerics.Vector2(CompactWidth, 30));
        _props.InsertScalar("Radius", 11);
        CompositionRoundedRectangleGeometry MakeGeometry()
        {
            var g = _c!.CreateRoundedRectangleGeometry();
            void Bind(string prop, string expr)
            {
                var a = _c!.CreateExpressionAnimation(expr);
                a.SetReferenceParameter("p", _props!);
                g.StartAnimation(prop, a);
            }
            Bind("Size", "Vector2(p.Size.X, p.Size.Y + p.Radius)"); // +Radius: die oberen Ecken liegen über dem Rand
            // This centres the shape on Cx and lifts it by the radius. With Size.Y = 30 and Radius
            // = 11, the geometry is 41 tall and spans y = -11 to 30, so only the bottom corners
            // show as rounded.
            Bind("Offset", $"Vector2({Cx} - p.Size.X / 2, -p.Radius)");
            Bind("CornerRadius", "Vector2(p.Radius, p.Radius)");
            return g;
        }
        var visual = _c!.CreateShapeVisual();
        visual.Size = new System.Numerics.Vector2(840, 380);
        var sprite = _c!.CreateSpriteShape(MakeGeometry());
        sprite.FillBrush = _c!.CreateColorBrush(Windows.UI.Color.FromArgb(255, 0, 0, 0));
        visual.Shapes.Add(sprite);
        ElementCompositionPreview.SetElementChildVisual(ShapeHost, visual);
        // Surface and BlobLayer are clipped to the same animated outline as the black fill, so
        // their content stays inside the shape while it resizes.
        Motion.V(Surface).Clip = _c!.CreateGeometricClip(MakeGeometry());
        Motion.V(BlobLayer).Clip = _c!.CreateGeometricClip(MakeGeometry());

        // Schultern folgen der Kante der Form und schrumpfen mit ihrer Höhe
        foreach (var (path, offsetExpr) in new[] {
            (ShoulderL, $"Vector3({Cx} - p.Size.X / 2 - {Shoulder}, 0, 0)"),
            (ShoulderR, $"Vector3({Cx} + p.Size.X / 2, 0, 0)") })
        {
            // The left shoulder sits Shoulder units left of the shape's left edge, and the right
            // shoulder starts at the right edge, so both track the width as it springs.
            var ex = _c!.CreateExpressionAnimation(offsetExpr);
            ex.SetReferenceParameter("p", _props);
            ex.Target = "Translation";
            path.StartAnimation(ex);
            // Scale is 1 once the shape is at least Shoulder tall. Below that it shrinks in
            // proportion, for example 0.5 when Size.Y is half of Shoulder.
            var s = _c!.CreateExpressionAnimation($"Vector3(Min(1, p.Size.Y / {Shoulder}), Min(1, p.Size.Y / {Shoulder}), 1)");
            s.SetReferenceParameter("p", _props);
            s.Target = "Scale";
            // The left shoulder pivots at its right end and the right shoulder at its left end, so
            // both shrink toward the shape's edge.
            path.CenterPoint = path == ShoulderL ? new System.Numerics.Vector3(Shoulder, 0, 0) : System.Numerics.Vector3.Zero;
            path.StartAnimation(s);
        }
    }
    /// <summary>
    /// Dimensions are multiplied by the current state's scale before use. The immediate path stops
    /// any running springs, writes the values directly and clears _animating, but leaves the settle
    /// timer stopped.
    /// </summary>
    private void Resize(float w, float h, float r, (float, TimeSpan) spring, bool immediate = false, int delayMs = 0)
    {
        float sc = StateScale(_state);
        w *= sc; h *= sc; r *= sc;
        var from = _target;
        _target = (w, h, r);
        _shapeSize = new System.Numerics.Vector3(w, h, r);
        // A stale batch compares its captured gen against this counter and does nothing once a
        // newer Resize has started.
        int gen = ++_animGen;
        _shapeSettleTimer?.Stop();
        if (immediate)
        {
            _props!.StopAnimation("Size");
            _props!.StopAnimation("Radius");
            _props!.InsertVector2("Size", new System.Numerics.Vector2(w, h));
            _props!.InsertScalar("Radius", r);
            _animating = false;
            return;
        }
        // Am Anfang öffnen, am Ende schließen: während des Springs gilt das Größere
        float pw = _animating ? _animFrom.W : 0;
        float ph = _animating ? _animFrom.H : 0;
        // The larger of the previous target and any size still in flight is kept. If a spring from
        // 500×200 is interrupted by a resize that starts from 400×120, _animFrom stays (500, 200).
        _animFrom = (Math.Max(pw, from.W), Math.Max(ph, from.H));
        _animating = true;
        UpdateRegion();
        // The scoped batch groups the two springs started before End, and Completed fires once
        // they have finished.
        var batch = _c!.CreateScopedBatch(CompositionBatchTypes.Animation);
        Motion.SpringV2(_props!, "Size", new System.Numerics.Vector2(w, h), spring, delayMs);
        Motion.SpringScalar(_props!, "Radius", r, spring, delayMs);
        batch.Completed += (_, _) =>
        {
            batch.Dispose();
            if (gen != _animGen) return; // neues Resize lebt schon
            _shapeSettleTimer?.Stop();
            _animating = false;
            _animFrom = default;
            UpdateRegion();
        };
        batch.End();
        // This fallback timer fires 400 ms plus the delay after the start. Whichever comes first,
        // it or the batch, clears _animating, and the other then finds nothing to do.
        _shapeSettleTimer ??= _ui!.CreateTimer();
        _shapeSettleTimer.IsRepeating = false;
        _shapeSettleTimer.Interval = TimeSpan.FromMilliseconds(400 + delayMs);
        // Removing the handler before adding it keeps SettleShape attached exactly once, since the
        // timer is reused across calls.
        _shapeSettleTimer.Tick -= SettleShape;
        _shapeSettleTimer.Tick += SettleShape;
        _shapeSettleTimer.Start();
    }
    private void SettleShape(DispatcherQueueTimer sender, object args)
    {
        if (!_animating) return;
        _animating = false;
        _animFrom = default;
        UpdateRegion();
    }

    private void SetupBlob()
    {
        _blob = new Blob();
        BlobLayer.Children.Add(_blob.Element);
        // The pivot (32, 26) matches the -32, -26 offset in PlaceBlob, so Translation puts this
        // point at (cx, cy) and scaling happens around it.
        _blob.Element.CenterPoint = new System.Numerics.Vector3(32, 26, 0);
    }

    /// <summary>
    /// The x position is scaled about Cx and y from the top: with a state scale of 0.8, a point 100
    /// right of Cx ends up 80 right of it. Pure forces the scale to 0, and _blobDelayOnce is
    /// consumed by this call.
    /// </summary>
    private void PlaceBlob(float cx, float cy, float scale, bool immediate = false, (float, TimeSpan)? spring = null)
    {
        float sk = StateScale(_state);
        cx = Cx + (cx - Cx) * sk;
        cy *= sk;
        scale *= sk * UserScale(_settings!.ScaleMochi);
        if (Pure) scale = 0;
        int delayMs = _blobDelayOnce;
        _blobDelayOnce = 0;
        var el = _blob!.Element;
        var to = new System.Numerics.Vector3(cx - 32, cy - 26, 0);
        var toScale = new System.Numerics.Vector3(scale, scale, 1);
        _blobScale = scale;
        _blobCenter = new System.Numerics.Vector2(cx, cy);
        // The element is hidden below a scale of 0.01, while the pop-in below uses a separate
        // threshold of 0.05.
        _blob.SetVisible(scale > 0.01f);
        if (immediate)
        {
            el.Translation = to;
            el.Scale = toScale;
            return;
        }
        // When the blob was hidden and is now large enough, it jumps to its position and springs
        // up from 55 % scale with Bouncy, ignoring the requested spring and delay.
        if (_blobWasHidden && scale > 0.05f)
        {
            el.Translation = to;
            el.Scale = new System.Numerics.Vector3(scale * 0.55f, scale * 0.55f, 1); // aufploppen
            _blobWasHidden = false;
            Motion.ElSpring(el, "Scale", toScale, Motion.Bouncy, 0);
            return;
        }
        // The hidden state is recorded for the next call; the immediate path above does not update
        // it.
        _blobWasHidden = scale <= 0.05f;
        Motion.ElSpring(el, "Translation", to, spring ?? Motion.Snappy, delayMs);
        Motion.ElSpring(el, "Scale", toScale, spring ?? Motion.Snappy, delayMs);
        _blobCenter = new System.Numerics.Vector2(cx, cy);
    }

    /// <summary>
    /// True only in the compact state while fullscreen or Slim is set.
    /// </summary>
    private bool Peek => (_fullscreen || Slim) && _state == NotchState.Compact;
    /// <summary>
    /// True while something is playing and there is neither a job nor an incoming session.
    /// </summary>
    private bool IsMusicCompact => _np is { IsPlaying: true } && _job == null && _incoming == null;
}
