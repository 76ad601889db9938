/*
 * Draws a device tile: a 58×58 XAML frame inside the host (placeholder glyph, photo image,
 * optional layer images or a flip image for pre-rendered frames) with a Composition tree on top
 * that holds a battery ring, a sheen strip and burst effects. Static helpers turn a device name,
 * catalog entry or Bluetooth Class of Device into a DeviceShape. After construction, Play,
 * PlayJoin, PlayDisconnect and ShowIcon animate entry and exit. Each picks the first available
 * path: a pre-rendered clip, the layered case animation, a spin-and-burst for controllers, or a
 * generic scale-and-fade. Clip playback decodes every PNG up front, then steps frames on each
 * render tick from elapsed time and the fps in anim.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Notch.Core;
using Color = Windows.UI.Color;

namespace Notch.UI;

/// <summary>
/// Gerätebild: transparentes Foto plus Composition-Effekte (Sheen,
/// Akku-Ring, Aufleuchten). Statt eines Fotos greift es auf ein Geräte-
/// Symbol zurück.
/// </summary>
internal sealed class DeviceArt
{
    /// <summary>
    /// Side length of the composition root and all ring and spark visuals; their common centre of
    /// 36 is half of it.
    /// </summary>
    public const float Size = 72;

    /// <summary>
    /// Every visual, geometry and animation here comes from this one compositor.
    /// </summary>
    private readonly Compositor _c = Motion.C;
    /// <summary>
    /// Attached as the host's child visual; the ring, the clipped sheen host and every Poof burst
    /// are stacked inside it.
    /// </summary>
    private readonly ContainerVisual _root;
    /// <summary>
    /// Element visual of the whole frame, so scaling or rotating it moves the placeholder, image,
    /// layers and flip image together.
    /// </summary>
    private readonly Visual _photo;
    private readonly SpriteVisual _sheen;
    /// <summary>
    /// Battery arc; its TrimEnd (0..1) is the drawn fraction of the circle.
    /// </summary>
    private readonly CompositionEllipseGeometry _ring;
    private readonly Image _image;
    /// <summary>
    /// Raster scale used to decode bitmaps at physical pixel width rather than logical width.
    /// </summary>
    private readonly double _scale;
    /// <summary>
    /// Width of the photo image and of every layer; layers.json coordinates are scaled by the same
    /// 46.
    /// </summary>
    private const double IconSize = 46;
    private readonly FontIcon _placeholder;
    private readonly Grid _frame;
    private readonly DeviceShape _shape;
    /// <summary>
    /// Icon path kept so PlaySpinPoof can load the same picture into its afterimages.
    /// </summary>
    private readonly string? _icon;
    /// <summary>
    /// Fixed order from TryLayers: lid, body, left knob, right knob, front.
    /// </summary>
    private readonly Image[]? _layers;
    /// <summary>
    /// Pivots in layer pixels, filled in by TryLayers and used by both case animations.
    /// </summary>
    private float _lidY;
    private Vector2 _budL, _budR;
    /// <summary>
    /// Kept only when the folder contains anim.json; a null value disables all clip playback.
    /// </summary>
    private readonly string? _anim;
    private readonly Image? _flip;
    /// <summary>
    /// Non-null only while a clip is running; OnFlipFrame treats null as "stop".
    /// </summary>
    private List<BitmapImage>? _frames;
    private DateTime _flipStart;
    private bool _flipHideAtEnd;
    private Action? _flipEnd;
    /// <summary>
    /// Default rate when anim.json has no "fps" entry.
    /// </summary>
    private int _flipFps = 60;

    /// Geräteklasse und Katalogtreffer für einen Namen (und optional CoD).
    public static (DeviceShape Shape, CatalogDevice? Device) Classify(
        string? name, int codMajor = 0, int codMinor = 0)
    {
        // A catalog hit wins outright: its shape key decides the form and the entry is returned
        // with it.
        var device = DeviceCatalog.Match(name);
        if (device != null)
            return (FromKey(device.Shape), device);

        // A null name becomes empty, so no keyword matches; lower-casing makes the substring tests
        // case-insensitive.
        var n = (name ?? "").ToLowerInvariant();
        bool Has(params string[] words) => words.Any(w => n.Contains(w));

        // Tests run in order and the first match wins, e.g. "Xbox Wireless Headset" contains
        // "xbox" and returns Controller before the "headset" test further down is reached.
        if (Has("mouse", "maus", "mx master", "mx anywhere"))
            return (DeviceShape.Mouse, null);
        if (Has("keyboard", "tastatur", "keys"))
            return (DeviceShape.Keyboard, null);
        if (Has("trackpad", "touchpad"))
            return (DeviceShape.Trackpad, null);
        if (Has("dualsense", "dualshock", "controller", "xbox", "gamepad", "joy-con"))
            return (DeviceShape.Controller, null);
        if (Has("speaker", "lautsprecher", "soundbar", "boom", "soundlink", "partybox"))
            return (DeviceShape.Speaker, null);
        if (Has("wh-", "headphone", "kopfhörer", "headset", "over-ear", "max"))
            return (DeviceShape.OverEar, null);
        // Earbud words are checked after the over-ear words, so a name that hits both lists ends
        // up as OverEar.
        if (Has("airpods", "wf-", "buds", "earbud", "pods", "tws", "ear (", "freebuds", "liberty"))
            return (DeviceShape.StemBuds, null);
        // Class of Device only decides when no keyword matched and at least one class value is
        // non-zero.
        if (codMajor != 0 || codMinor != 0)
            return (FromClassOfDevice(codMajor, codMinor), null);
        return (DeviceShape.Generic, null);
    }

    /// Bluetooth-Class-of-Device: Form des Geräts aus Klasse und Unterklasse.
    public static DeviceShape FromClassOfDevice(int major, int minor) => (major, minor) switch
    {
        (4, 5 or 7 or 10) => DeviceShape.Speaker,         // Lautsprecher, HiFi, tragbar
        (4, 6) => DeviceShape.OverEar,                    // Headphones
        (4, 1 or 2) => DeviceShape.RoundBuds,             // Headset / Freisprech
        (5, var m) when ((m & 0xF) is 1 or 2) => DeviceShape.Controller,
        (5, var m) when ((m >> 4) & 3) == 1 => DeviceShape.Keyboard,
        (5, var m) when ((m >> 4) & 3) == 2 => DeviceShape.Mouse,
        _ => DeviceShape.Generic,
    };

    /// <summary>
    /// Turns a catalog shape key into the enum; any unknown key, including "generic", gives
    /// Generic, matching ShapeKey's fallback.
    /// </summary>
    public static DeviceShape FromKey(string key) => key switch
    {
        "stem-buds" => DeviceShape.StemBuds,
        "round-buds" => DeviceShape.RoundBuds,
        "over-ear" => DeviceShape.OverEar,
        "on-ear" => DeviceShape.OnEar,
        "controller" => DeviceShape.Controller,
        "speaker" => DeviceShape.Speaker,
        "mouse" => DeviceShape.Mouse,
        "keyboard" => DeviceShape.Keyboard,
        "trackpad" => DeviceShape.Trackpad,
        _ => DeviceShape.Generic,
    };

    /// Schlüssel wie im Katalog.
    public static string ShapeKey(DeviceShape shape) => shape switch
    {
        DeviceShape.StemBuds => "stem-buds",
        DeviceShape.RoundBuds => "round-buds",
        DeviceShape.OverEar => "over-ear",
        DeviceShape.OnEar => "on-ear",
        DeviceShape.Controller => "controller",
        DeviceShape.Speaker => "speaker",
        DeviceShape.Mouse => "mouse",
        DeviceShape.Keyboard => "keyboard",
        DeviceShape.Trackpad => "trackpad",
        _ => "generic",
    };

    /// Symbol für Wege ohne Katalogbild.
    public static string Glyph(DeviceShape shape) => shape switch
    {
        DeviceShape.Controller => "\uE7FC",
        DeviceShape.Speaker => "\uE7F5",
        DeviceShape.Mouse => "\uE962",
        DeviceShape.Keyboard => "\uE765",
        DeviceShape.Trackpad or DeviceShape.Generic => "\uE702",
        _ => "\uE7F6",
    };

    /// Akkustand in Prozent; ohne Wert bleibt der Ring verborgen.
    public int? Battery { get; }

    /// Spielt einen vorgerenderten Clip ab; false, wenn es ihn nicht gibt.
    private async System.Threading.Tasks.Task<bool> PlayClipAsync(string clip, bool hideAtEnd = false,
        Action? atEnd = null)
    {
        // Both fields are set together in the constructor, only when a valid anim folder exists.
        if (_anim == null || _flip == null) return false;
        // Each clip is a subfolder of the animation folder, named e.g. "connect" or
        // "disconnect-L".
        var dir = Path.Combine(_anim, clip);
        if (!Directory.Exists(dir)) return false;
        try
        {
            // Tempo aus anim.json, passend zum gerenderten Takt.
            using (var d = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(_anim, "anim.json"))))
                if (d.RootElement.TryGetProperty("fps", out var fp)) _flipFps = fp.GetInt32();

            // Ordinal sort on full paths means file names must sort in play order: "002.png" comes
            // before "010.png", but "10.png" would come before "2.png".
            var files = Directory.GetFiles(dir, "*.png").OrderBy(p => p, StringComparer.Ordinal).ToList();
            // An empty folder counts as no clip, so the caller falls back to its other path.
            if (files.Count == 0) return false;
            // Decode width follows the flip image's 58 logical pixels, e.g. 58 × 1.5 = 87 physical
            // pixels.
            var pixels = (int)Math.Ceiling(_flip.Width * _scale);

            // Alles vor dem Abspielstart dekodieren: kein Ruckeln mitten im
            // Takt, weil eine Datei nachgeladen wird.
            var decoded = new List<BitmapImage>(files.Count);
            foreach (var f in files)
            {
                var bmp = new BitmapImage { DecodePixelWidth = pixels, DecodePixelType = DecodePixelType.Physical };
                using var stream = File.OpenRead(f);
                await bmp.SetSourceAsync(stream.AsRandomAccessStream());
                decoded.Add(bmp);
                // Shows the first frame at once, so the tile isn't empty while the other frames
                // decode.
                if (decoded.Count == 1) _flip.Source = decoded[0]; // Vorschau ohne Verzögerung
            }
            // Frames are published only after all of them decoded; setting them is what lets
            // OnFlipFrame run.
            _frames = decoded;
            _flipHideAtEnd = hideAtEnd;
            _flipEnd = atEnd;
            // Bei reduzierter Bewegung gleich das Schlussbild statt des Ablaufs.
            _flipStart = Motion.Reduced ? DateTime.UtcNow.AddSeconds(-files.Count) : DateTime.UtcNow;
            // Vorher abmelden, sonst laufen bei einem zweiten Abspiel zwei Takte.
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnFlipFrame;
            // With reduced motion the start is back-dated by files.Count seconds, so at any fps of
            // 1 or more the first tick's index already reaches the frame count and jumps straight
            // to the last frame.
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnFlipFrame;
            return true;
        }
        catch (Exception ex)
        {
            // A failure in reading anim.json, parsing it or decoding a frame is logged and
            // reported as false, so callers fall back.
            Log.Warn($"Geräte-Clip {clip}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Runs on every render tick; the index comes from wall-clock time, so slow ticks skip frames
    /// rather than slow the clip down. At 60 fps and 0.5 s elapsed, index = 30.
    /// </summary>
    private void OnFlipFrame(object? sender, object e)
    {
        // Nothing to play: unsubscribe so the handler stops firing.
        if (_frames == null || _flip == null)
        {
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnFlipFrame;
            return;
        }
        var index = (int)((DateTime.UtcNow - _flipStart).TotalSeconds * _flipFps);
        // Past the end: unsubscribe, leave the last frame showing, hide it for exit clips, clear
        // the frames, and only then run the end callback.
        if (index >= _frames.Count)
        {
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnFlipFrame;
            _flip.Source = _frames[^1];
            if (_flipHideAtEnd) _flip.Opacity = 0;
            _frames = null;
            _flipEnd?.Invoke();
            return;
        }
        // Ticks can come faster than the clip's fps and repeat an index; the source is set only
        // when the frame changes.
        if (!ReferenceEquals(_flip.Source, _frames[index])) _flip.Source = _frames[index];
    }

    /// Ebenen lesen: Deckel, Gehäuse, Knopf links, Knopf rechts, Front, mit den Drehpunkten.
    private Image[]? TryLayers(string? dir)
    {
        // No layer folder means no layers, and the constructor falls back to the single icon.
        if (dir == null) return null;
        try
        {
            // layers.json holds the hinge height "lid" and the knob pivots "budL"/"budR" as
            // fractions of layer width; multiplied by 46 they become pixels, e.g. lid 0.5 → 23.
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "layers.json")));
            var r = doc.RootElement;
            const float size = 46; // Bildbreite der Ebenen
            // These pivot fields are written as a side effect, before the images are built.
            _lidY = (float)r.GetProperty("lid").GetDouble() * size;
            _budL = new Vector2((float)r.GetProperty("budL")[0].GetDouble(),
                                (float)r.GetProperty("budL")[1].GetDouble()) * size;
            _budR = new Vector2((float)r.GetProperty("budR")[0].GetDouble(),
                                (float)r.GetProperty("budR")[1].GetDouble()) * size;

            // The order of this array fixes the indices PlayCaseOpen and PlayCaseClose read: 0
            // lid, 2 left knob, 3 right knob.
            return new[] { "lid", "body", "budL", "budR", "front" }.Select(n =>
            {
                var img = new Image { Width = IconSize, Height = IconSize, Stretch = Stretch.Uniform };
                // Needed so the knob layers can be animated through the "Translation" property.
                ElementCompositionPreview.SetIsTranslationEnabled(img, true);
                // Loads are not awaited: each layer appears when its own decode completes, and a
                // failed one is only logged.
                _ = LoadAsync(img, Path.Combine(dir, n + ".png"), _scale);
                return img;
            }).ToArray();
        }
        catch (Exception ex)
        {
            // A missing file or property ends here; null makes the constructor use the icon
            // instead.
            Log.Warn($"Animations-Ebenen: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Builds the whole tile at once; every Play method expects the visuals set up here.
    /// </summary>
    public DeviceArt(Grid host, DeviceShape shape, int? battery, string? icon,
        string? layers = null, string? anim = null)
    {
        Battery = battery;
        _shape = shape;
        _icon = icon;
        // The host's old content is removed, so each host shows one tile.
        host.Children.Clear();

        // The frame is larger than the 46-pixel image, which sits centred with margin inside it.
        var frame = new Grid { Width = 58, Height = 58 };
        var placeholder = new FontIcon
        {
            Glyph = Glyph(shape),
            FontSize = 30,
            Foreground = (Brush)Application.Current.Resources["InkSecondaryBrush"],
            Opacity = icon != null ? 0 : 1,
        };
        _placeholder = placeholder;
        _image = new Image { Width = IconSize, Height = IconSize, Stretch = Stretch.Uniform };
        // Falls back to 1 when the host has no XamlRoot yet.
        _scale = host.XamlRoot?.RasterizationScale ?? 1;
        frame.Children.Add(_placeholder);
        frame.Children.Add(_image);
        _frame = frame;
        host.Children.Add(frame);
        // An animation folder counts only if it contains anim.json.
        _anim = anim != null && File.Exists(Path.Combine(anim, "anim.json")) ? anim : null;

        // Ohne vorgerenderte Animation: Ebenen aus dem Ordner, falls vorhanden.
        _layers = _anim == null ? TryLayers(layers) : null;

        // Vorgerenderte Animation: eigenes Bild für die Einzelbilder.
        if (_anim != null)
        {
            // The flip image fills the whole 58-pixel frame, unlike the 46-pixel photo image.
            _flip = new Image { Width = 58, Height = 58, Stretch = Stretch.Uniform };
            // The placeholder is hidden while frames load; the first decoded frame replaces it.
            placeholder.Opacity = 0;
            frame.Children.Add(_flip);
        }
        else if (_layers != null)
        {
            placeholder.Opacity = 0;
            // Layers are added after _image and draw above it; _image gets no source in this
            // branch.
            foreach (var l in _layers) frame.Children.Add(l);
        }
        else if (icon != null)
        {
            // The icon is loaded without awaiting and without the fade that ShowIcon adds.
            _ = LoadAsync(_image, icon, _scale);
        }

        // Das Foto-Visual ist der ganze Rahmen samt Ebenen.
        _photo = ElementCompositionPreview.GetElementVisual(frame);

        // Composition-Ring: Akku als Bogen.
        _root = _c.CreateContainerVisual();
        // Root size matches the ring, so its centre (36, 36) is the tile centre.
        _root.Size = new Vector2(Size);
        var ring = _c.CreateShapeVisual();
        ring.Size = new Vector2(Size);
        var track = _c.CreateEllipseGeometry();
        // Radius 33.5 with a 3-pixel stroke puts the outer edge at 35, inside the 72-pixel square.
        track.Center = new Vector2(36);
        track.Radius = new Vector2(33.5f);
        var trackShape = _c.CreateSpriteShape(track);
        // Faint full circle behind the battery arc.
        trackShape.StrokeBrush = _c.CreateColorBrush(Color.FromArgb(40, 255, 255, 255));
        trackShape.StrokeThickness = 3;
        ring.Shapes.Add(trackShape);

        // Same centre and radius as the track, so the arc covers it exactly.
        _ring = _c.CreateEllipseGeometry();
        _ring.Center = new Vector2(36);
        _ring.Radius = new Vector2(33.5f);
        _ring.TrimStart = 0;
        _ring.TrimEnd = 0; // wächst später per Trim-Animation
        var arc = _c.CreateSpriteShape(_ring);
        // Red below 20 %, green otherwise; a null battery also gets green, but the ring is hidden
        // in that case.
        arc.StrokeBrush = _c.CreateColorBrush(battery is < 20
            ? Color.FromArgb(255, 255, 105, 97)
            : Color.FromArgb(255, 48, 209, 88));
        arc.StrokeThickness = 3;
        arc.StrokeStartCap = CompositionStrokeCap.Round;
        arc.StrokeEndCap = CompositionStrokeCap.Round;
        ring.Shapes.Add(arc);
        // Rotating −90° about the centre moves the start of the trim from the right side to the
        // top.
        ring.RotationAngleInDegrees = -90;
        ring.CenterPoint = new Vector3(36, 36, 0);
        // Without a battery value the ring stays invisible, though TrimEnd animations still run.
        ring.Opacity = battery != null ? 1 : 0;
        // Inserted before the sheen host, so the sheen draws above the ring.
        _root.Children.InsertAtTop(ring);

        // Glanzstreifen, einmalig quer über das Foto.
        _sheen = _c.CreateSpriteVisual();
        // A 26×90 strip tilted 22°, parked at x = −40 left of the tile and invisible until Play
        // sweeps it across.
        _sheen.Size = new Vector2(26, 90);
        var grad = _c.CreateLinearGradientBrush();
        grad.StartPoint = new Vector2(0, 0.5f);
        grad.EndPoint = new Vector2(1, 0.5f);
        // Clear edges and a 70-alpha white middle make a soft band.
        grad.ColorStops.Add(_c.CreateColorGradientStop(0f, Color.FromArgb(0, 255, 255, 255)));
        grad.ColorStops.Add(_c.CreateColorGradientStop(0.5f, Color.FromArgb(70, 255, 255, 255)));
        grad.ColorStops.Add(_c.CreateColorGradientStop(1f, Color.FromArgb(0, 255, 255, 255)));
        _sheen.Brush = grad;
        _sheen.RotationAngleInDegrees = 22;
        _sheen.Offset = new Vector3(-40, -10, 0);
        _sheen.Opacity = 0;

        // Nur innerhalb des Ringinneren sichtbar.
        var sheenHost = _c.CreateContainerVisual();
        sheenHost.Size = new Vector2(Size);
        // Radius 31 stays inside the ring's inner edge (33.5 − 1.5 = 32), so the sheen never
        // paints over the arc.
        var clipGeo = _c.CreateEllipseGeometry();
        clipGeo.Center = new Vector2(36);
        clipGeo.Radius = new Vector2(31);
        sheenHost.Clip = _c.CreateGeometricClip(clipGeo);
        sheenHost.Children.InsertAtTop(_sheen);
        _root.Children.InsertAtTop(sheenHost);

        // The root is placed above the host's XAML content, so ring, sheen and bursts draw over
        // the frame.
        ElementCompositionPreview.SetElementChildVisual(host, _root);
    }

    /// <summary>
    /// Returns the side-specific clip if its folder exists, otherwise the general one, e.g.
    /// "join-L" falls back to "connect".
    /// </summary>
    private string Variant(string clip, string general)
    {
        if (_anim == null || !System.IO.Directory.Exists(System.IO.Path.Combine(_anim, clip)))
            return general;
        return clip;
    }

    /// <summary>
    /// Expects "L" or "R"; does nothing without an animation folder or with reduced motion.
    /// </summary>
    public async void PlayJoin(string side) // L oder R
    {
        try
        {
            if (_anim == null || Motion.Reduced) return;
            await PlayClipAsync(Variant("join-" + side, "connect"));
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { Log.Warn($"Geräte-Animation: {ex.Message}"); }
    }

    /// Auftritt beim Verbinden. sides: L/R eine Seite, sonst das ganze Gerät.
    public async void Play(string sides = "")
    {
        // "L" or "R" tries "connect-L"/"connect-R" before "connect"; any other value plays
        // "connect" directly.
        var clip = sides is "L" or "R" ? Variant("connect-" + sides, "connect") : "connect";
        try
        {
            // Battery as an arc fraction: 45 → 0.45, 0 → 0.02 so a dot stays visible, 150 → 1, no
            // value → 0.
            var target = Battery is { } b ? Math.Clamp(b / 100f, 0.02f, 1f) : 0;

            // When a clip plays, the photo visual is left alone and only the ring grows.
            if (_anim != null && !Motion.Reduced && await PlayClipAsync(clip))
            {
                var grow = _c.CreateScalarKeyFrameAnimation();
                grow.InsertKeyFrame(0f, 0f);
                grow.InsertKeyFrame(1f, target, Motion.EaseOut(_c));
                grow.Duration = TimeSpan.FromMilliseconds(900);
                grow.DelayTime = TimeSpan.FromMilliseconds(500);
                _ring.StartAnimation("TrimEnd", grow);
                return;
            }
            // Reduzierte Bewegung: nur das Schlussbild des Clips (s. PlayClipAsync); ein gescheiterter Clip wird nicht wiederholt.
            if (_anim != null && Motion.Reduced) _ = PlayClipAsync(clip);

            // Reduced motion sets the arc without animating it and skips every photo and sheen
            // effect.
            if (Motion.Reduced)
            {
                _ring.TrimEnd = target;
                return;
            }

            // Das Bild springt gedreht und klein herein und federt auf Normalgröße.
            _photo.CenterPoint = new Vector3(29, 36, 0);
            // Start pose is set first so the springs and the fade begin from it.
            _photo.Scale = new Vector3(0.5f, 0.5f, 1);
            _photo.RotationAngleInDegrees = -18;
            _photo.Offset = new Vector3(0, 6, 0);
            _photo.Opacity = 0;
            Motion.SpringV3(_photo, "Scale", Vector3.One, (0.6f, TimeSpan.FromMilliseconds(58)));
            Motion.SpringScalar(_photo, "RotationAngleInDegrees", 0, (0.58f, TimeSpan.FromMilliseconds(64)));
            Motion.SpringV3(_photo, "Offset", Vector3.Zero, (0.75f, TimeSpan.FromMilliseconds(50)));
            Motion.Scalar(_photo, "Opacity", 1, 180);
            // Returns immediately when there are no layers.
            PlayCaseOpen();

            // Glanzstreifen einmal quer darüber.
            var sweep = _c.CreateVector3KeyFrameAnimation();
            // Travels from −40 to 82, past the 72-pixel width, so the strip crosses the tile
            // completely.
            sweep.InsertKeyFrame(0f, new Vector3(-40, -10, 0));
            sweep.InsertKeyFrame(1f, new Vector3(82, -10, 0), Motion.EaseInOut(_c));
            sweep.Duration = TimeSpan.FromMilliseconds(700);
            sweep.DelayTime = TimeSpan.FromMilliseconds(650);
            _sheen.StartAnimation("Offset", sweep);
            // Fades in over the first 30 %, holds, and fades out over the last 30 %, on the
            // sweep's timing.
            var glow = _c.CreateScalarKeyFrameAnimation();
            glow.InsertKeyFrame(0f, 0f);
            glow.InsertKeyFrame(0.3f, 1f);
            glow.InsertKeyFrame(0.7f, 1f);
            glow.InsertKeyFrame(1f, 0f);
            glow.Duration = sweep.Duration;
            glow.DelayTime = sweep.DelayTime;
            _sheen.StartAnimation("Opacity", glow);

            // Akku-Bogen wächst auf den Stand.
            var fill = _c.CreateScalarKeyFrameAnimation();
            fill.InsertKeyFrame(0f, 0f);
            fill.InsertKeyFrame(1f, target, Motion.EaseOut(_c));
            fill.Duration = TimeSpan.FromMilliseconds(900);
            fill.DelayTime = TimeSpan.FromMilliseconds(400);
            _ring.StartAnimation("TrimEnd", fill);
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { Log.Warn($"Geräte-Animation: {ex.Message}"); }
    }

    /// Verschwinden. sides: L/R eine Seite, sonst das ganze Gerät.
    public async void PlayDisconnect(string sides = "")
    {
        // Each branch below ends with the tile hidden or fading out.
        try
        {
            // Bogen auf den Akkustand setzen, von dort läuft er ab.
            _ring.TrimEnd = Battery is { } b ? Math.Clamp(b / 100f, 0.02f, 1f) : 0;

            if (Motion.Reduced)
            {
                // Reduced motion only fades the photo over 300 ms; the ring stays at the battery
                // level set above.
                Key(_photo, "Opacity", 0, 300, (0, 1, null), (1, 0.3f, null));
                return;
            }

            // With a single keyframe the animation starts from the value just set, so the arc
            // drains from the battery level to 0.
            Key(_ring, "TrimEnd", 150, 700, (1f, 0, InCubic));

            // Exit clips hide the flip image at their end; for controllers the end callback also
            // starts the burst at once.
            bool played = _anim != null &&
                await PlayClipAsync(sides is "L" or "R" ? Variant("disconnect-" + sides, "disconnect") : "disconnect",
                    hideAtEnd: true,
                    atEnd: _shape == DeviceShape.Controller ? () => Poof(0) : null);
            // A clip that played replaces every fallback below.
            if (played) return;

            // Rückfall: eingebaute Ebenen.
            if (_layers != null) { PlayCaseClose(); return; }
            // Controllers without a clip spin away instead of shrinking.
            if (_shape == DeviceShape.Controller) { PlaySpinPoof(); return; }

            // Normaler Abgang: das Bild schnurrt ein und verschwindet.
            _photo.CenterPoint = new Vector3(29, 36, 0);
            // Pops to 1.05 at 25 %, then shrinks to 0.6; the fade from 200 ms to 520 ms ends with
            // it.
            Key3(_photo, "Scale", 0, 520,
                (0, Vector3.One, null),
                (0.25f, new Vector3(1.05f, 1.05f, 1), OutExpo),
                (1f, new Vector3(0.6f, 0.6f, 1), InCubic));
            Key(_photo, "Opacity", 200, 320, (0, 1f, null), (1, 0, null));
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { Log.Warn($"Geräte-Animation: {ex.Message}"); }
    }

    /// Geräte-Icon nachladen und vom Platzhalter überblenden.
    public async void ShowIcon(string? path)
    {
        try
        {
            // Fades work on the element visuals, leaving the XAML Opacity values as they are.
            var image = ElementCompositionPreview.GetElementVisual(_image);
            var placeholder = ElementCompositionPreview.GetElementVisual(_placeholder);
            image.Opacity = 0;
            // On a failed load the image is made visible again and the placeholder stays.
            if (!await LoadAsync(_image, path, _scale)) { image.Opacity = 1; return; }
            if (Motion.Reduced)
            {
                image.Opacity = 1;
                placeholder.Opacity = 0;
                return;
            }
            // Platzhalter blendet aus, das Bild wächst von klein auf normal.
            image.CenterPoint = new Vector3(23, 23, 0);
            image.Scale = new Vector3(0.85f, 0.85f, 1);
            Motion.Scalar(placeholder, "Opacity", 0, 160);
            Motion.Scalar(image, "Opacity", 1, 240);
            Motion.SpringV3(image, "Scale", Vector3.One, (0.7f, TimeSpan.FromMilliseconds(55)));
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { Log.Warn($"Geräte-Animation: {ex.Message}"); }
    }

    /// <summary>
    /// Decodes at target width × scale, e.g. 46 × 1.25 = 57.5 → 58 pixels. The source is replaced
    /// only after a successful decode, and any failure is logged and returned as false.
    /// </summary>
    private static async Task<bool> LoadAsync(Image target, string? path, double scale)
    {
        try
        {
            var bmp = new BitmapImage
            {
                DecodePixelWidth = (int)Math.Ceiling(target.Width * scale),
                DecodePixelType = DecodePixelType.Physical,
            };
            using var stream = File.OpenRead(path!);
            await bmp.SetSourceAsync(stream.AsRandomAccessStream());
            target.Source = bmp;
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"Geräte-Icon: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Every call, and every read of the eases below, builds a new easing function on the shared
    /// compositor.
    /// </summary>
    private CompositionEasingFunction Bezier(float x1, float y1, float x2, float y2) =>
        _c.CreateCubicBezierEasingFunction(new Vector2(x1, y1), new Vector2(x2, y2));

    private CompositionEasingFunction OutBack => Bezier(0.34f, 1.56f, 0.64f, 1f);
    private CompositionEasingFunction OutExpo => Bezier(0.16f, 1f, 0.3f, 1f);
    private CompositionEasingFunction InCubic => Bezier(0.55f, 0.055f, 0.675f, 0.19f);
    private CompositionEasingFunction InOut => Bezier(0.65f, 0f, 0.35f, 1f);

    /// <summary>
    /// Scalar keyframe animation from (offset 0..1, value, optional ease) tuples; an ease shapes
    /// the segment that ends at its keyframe.
    /// </summary>
    private void Key(CompositionObject target, string prop, int delay, int duration,
        params (float Offset, float Value, CompositionEasingFunction? Ease)[] keys)
    {
        var a = _c.CreateScalarKeyFrameAnimation();
        foreach (var (o, v, e) in keys)
            if (e == null) a.InsertKeyFrame(o, v);
            else a.InsertKeyFrame(o, v, e);
        a.Duration = TimeSpan.FromMilliseconds(duration);
        a.DelayTime = TimeSpan.FromMilliseconds(delay);
        // The first keyframe is applied at once, so during the delay the property already sits at
        // its start value; e.g. PlayCaseOpen's lid stays flattened to 4 % height for 220 ms.
        a.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        target.StartAnimation(prop, a);
    }

    /// <summary>
    /// Same as Key, for Vector3 properties such as Scale, Offset and Translation.
    /// </summary>
    private void Key3(CompositionObject target, string prop, int delay, int duration,
        params (float Offset, Vector3 Value, CompositionEasingFunction? Ease)[] keys)
    {
        var a = _c.CreateVector3KeyFrameAnimation();
        foreach (var (o, v, e) in keys)
            if (e == null) a.InsertKeyFrame(o, v);
            else a.InsertKeyFrame(o, v, e);
        a.Duration = TimeSpan.FromMilliseconds(duration);
        a.DelayTime = TimeSpan.FromMilliseconds(delay);
        a.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        target.StartAnimation(prop, a);
    }

    private static Visual V(UIElement e) => ElementCompositionPreview.GetElementVisual(e);

    /// Deckel klappt auf, die Knöpfe heben sich schräg heraus.
    private void PlayCaseOpen()
    {
        if (_layers == null) return;
        // Only the lid and the two knobs move; body and front stay put.
        var lid = V(_layers[0]);
        var bl = V(_layers[2]);
        var br = V(_layers[3]);
        const float size = 46;

        // Drehpunkte: Scharnier und Knopfansätze.
        lid.CenterPoint = new Vector3(size / 2, _lidY, 0);
        // Knob pivots from layers.json, so each knob tilts around its own base.
        bl.CenterPoint = new Vector3(_budL.X, _budL.Y, 0);
        br.CenterPoint = new Vector3(_budR.X, _budR.Y, 0);
        // With its pivot on the hinge line, the lid unfolds from 4 % height, overshoots to 107 %
        // and settles at full size.
        Key3(lid, "Scale", 220, 560,
            (0, new Vector3(1, 0.04f, 1), null),
            (0.62f, new Vector3(1, 1.07f, 1), OutExpo),
            (1f, Vector3.One, InOut));
        // The lid brightens from 0.4 to 1 while it opens.
        Key(lid, "Opacity", 220, 160, (0, 0.4f, null), (1, 1f, null));
        // side −1 is the left knob and +1 the right; it mirrors direction and angle.
        foreach (var (knob, side) in new[] { (bl, -1f), (br, 1f) })
        {
            // The right knob starts 60 ms after the left one.
            var start = side < 0 ? 520 : 580;
            // Knobs rise 8.5 pixels and settle at 6 with a slight outward drift, tilting 9° and
            // settling at 6°.
            Key3(knob, "Translation", start, 640,
                (0, Vector3.Zero, null),
                (0.55f, new Vector3(side * 0.6f, -8.5f, 0), OutExpo),
                (1f, new Vector3(side * 0.4f, -6, 0), InOut));
            Key(knob, "RotationAngleInDegrees", start, 640,
                (0, 0, null),
                (0.55f, side * 9f, OutExpo),
                (1f, side * 6f, InOut));
        }
    }

    /// Knöpfe sinken zurück, Deckel klappt zu, dann schrumpft das Bild und verblasst.
    private void PlayCaseClose()
    {
        // Same pivots as PlayCaseOpen, set again in case the opening never ran.
        if (_layers == null) return;
        var lid = V(_layers[0]);
        var bl = V(_layers[2]);
        var br = V(_layers[3]);
        const float size = 46;
        lid.CenterPoint = new Vector3(size / 2, _lidY, 0);
        bl.CenterPoint = new Vector3(_budL.X, _budL.Y, 0);
        br.CenterPoint = new Vector3(_budR.X, _budR.Y, 0);

        foreach (var (knob, side) in new[] { (bl, -1f), (br, 1f) })
        {
            // The left knob goes first and the right follows after 50 ms.
            var start = side < 0 ? 0 : 50;
            // Starts from PlayCaseOpen's final pose (±0.4, −6), dips 0.8 pixels below rest, then
            // settles at zero.
            Key3(knob, "Translation", start, 420,
                (0, new Vector3(side * 0.4f, -6, 0), null),
                (0.75f, new Vector3(0, 0.8f, 0), InCubic),
                (1f, Vector3.Zero, InOut));
            Key(knob, "RotationAngleInDegrees", start, 420,
                (0, side * 6, null),
                (0.7f, 0, InOut),
                (1f, 0, null));
        }
        // Starts at 380 ms as the knobs land: flattens to 4 %, rebounds to 12 %, and closes again.
        Key3(lid, "Scale", 380, 520,
            (0, Vector3.One, null),
            (0.62f, new Vector3(1, 0.04f, 1), InCubic),
            (0.8f, new Vector3(1, 0.12f, 1), OutExpo),
            (1f, new Vector3(1, 0.04f, 1), InCubic));
        _photo.CenterPoint = new Vector3(29, 34, 0);
        // The photo pops and shrinks from 980 ms to 1340 ms; the fade from 1120 ms ends at the
        // same moment.
        Key3(_photo, "Scale", 980, 360,
            (0, Vector3.One, null),
            (0.3f, new Vector3(1.04f, 1.04f, 1), OutExpo),
            (1f, new Vector3(0.7f, 0.7f, 1), InCubic));
        Key(_photo, "Opacity", 1120, 220, (0, 1f, null), (1, 0f, null));
    }

    /// Dreht sich mit Nachbildern klein und verpufft.
    private void PlaySpinPoof()
    {
        // Pivot (29, 29) is the centre of the 58-pixel frame.
        _photo.CenterPoint = new Vector3(29, 29, 0);

        // Afterimages need the icon path; without it only the main photo spins.
        if (_icon != null)
        {
            // Ghost i starts after i × 38 ms (114, 76, 38) and peaks at 0.42 − i × 0.1 (0.12,
            // 0.22, 0.32), so the ghost closest in time to the photo is the brightest.
            for (int i = 3; i >= 1; i--)
            {
                var delay = i * 38;
                var ghost = new Image
                {
                    Width = IconSize,
                    Height = IconSize,
                    Stretch = Stretch.Uniform,
                    Opacity = 0,
                };
                // Index 0 puts each ghost behind the placeholder and photo image.
                _frame.Children.Insert(0, ghost); // hinter dem Hauptbild
                _ = LoadAsync(ghost, _icon, _scale);
                var v = V(ghost);
                v.CenterPoint = new Vector3(23, 23, 0);
                // 900° is two and a half turns while shrinking to 12 %.
                Key(v, "RotationAngleInDegrees", delay, 720, (0, 0, null), (1, 900, InCubic));
                Key3(v, "Scale", delay, 720, (0, Vector3.One, null), (1, new Vector3(0.12f, 0.12f, 1), InCubic));
                Key(v, "Opacity", delay, 720, (0, 0, null), (0.25f, 0.42f - i * 0.1f, null),
                    (0.8f, 0.42f - i * 0.1f, null), (1f, 0, null));
            }
        }

        // Swings back 14° first, then spins 900° while shrinking; opacity holds until 82 % and is
        // gone at 720 ms.
        Key(_photo, "RotationAngleInDegrees", 0, 720,
            (0, 0, null), (0.12f, -14, OutExpo), (1f, 900, InCubic));
        Key3(_photo, "Scale", 0, 720,
            (0, Vector3.One, null),
            (0.15f, new Vector3(1.06f, 1.06f, 1), OutExpo),
            (1f, new Vector3(0.12f, 0.12f, 1), InCubic));
        Key(_photo, "Opacity", 0, 720, (0, 1f, null), (0.82f, 1f, null), (1f, 0f, null));
        // The burst starts at 660 ms, overlapping the photo's last fade.
        Poof(660);
    }

    /// Ring und Funken breiten sich vom Mittelpunkt aus.
    private void Poof(int delay)
    {
        // Every burst is centred on the tile centre of the root visual.
        var center = new Vector2(36, 36);
        var ring = _c.CreateShapeVisual();
        ring.Size = new Vector2(Size);
        var ellipse = _c.CreateEllipseGeometry();
        ellipse.Center = center;
        // The animation below runs the radius from 3 to 26 pixels.
        ellipse.Radius = new Vector2(4);
        var shape = _c.CreateSpriteShape(ellipse);
        shape.StrokeBrush = _c.CreateColorBrush(Color.FromArgb(200, 255, 255, 255));
        shape.StrokeThickness = 2f;
        ring.Shapes.Add(shape);
        ring.Opacity = 0;
        _root.Children.InsertAtTop(ring);
        var rk = _c.CreateVector2KeyFrameAnimation();
        rk.InsertKeyFrame(0f, new Vector2(3));
        rk.InsertKeyFrame(1f, new Vector2(26), OutExpo);
        rk.Duration = TimeSpan.FromMilliseconds(460);
        rk.DelayTime = TimeSpan.FromMilliseconds(delay);
        ellipse.StartAnimation("Radius", rk);
        // The ring fades from 0.9 to 0 as it expands.
        Key(ring, "Opacity", delay, 460, (0, 0.9f, null), (1, 0, Bezier(0.3f, 0f, 0.7f, 1f)));

        // Funken fliegen nach außen, schrumpfen und verblassen.
        var rnd = new Random(7);
        // Fourteen sparks; the fixed seed gives the same pattern on every burst.
        for (int i = 0; i < 14; i++)
        {
            // Angles are spaced 2π/14 apart plus up to 0.4 rad of jitter; travel is 15–28 pixels
            // and spark radius 1.2–3.0.
            var a = i / 14.0 * Math.PI * 2 + rnd.NextDouble() * 0.4;
            var d = 15f + (float)rnd.NextDouble() * 13f;
            var size = 1.2f + (float)rnd.NextDouble() * 1.8f;
            var spark = _c.CreateShapeVisual();
            spark.Size = new Vector2(Size);
            var se = _c.CreateEllipseGeometry();
            se.Center = center;
            se.Radius = new Vector2(size);
            var ss = _c.CreateSpriteShape(se);
            // Grey levels from 200 to 254.
            var tone = (byte)(200 + rnd.Next(55));
            ss.FillBrush = _c.CreateColorBrush(Color.FromArgb(255, tone, tone, tone));
            spark.Shapes.Add(ss);
            spark.Opacity = 0;
            // Scaling around the spark's own centre shrinks it in place.
            spark.CenterPoint = new Vector3(center, 0);
            _root.Children.InsertAtTop(spark);

            // The offset moves the whole 72-pixel visual, carrying the spark from the centre to
            // this point.
            var pos = new Vector3((float)Math.Cos(a) * d, (float)Math.Sin(a) * d, 0);
            // Each spark starts up to 39 ms after the burst.
            var pd = delay + rnd.Next(40);
            Key3(spark, "Offset", pd, 520, (0, Vector3.Zero, null), (1, pos, OutExpo));
            Key3(spark, "Scale", pd, 520,
                (0, new Vector3(1.4f, 1.4f, 1), null),
                (1, new Vector3(0.2f, 0.2f, 1), Bezier(0.4f, 0f, 1f, 1f)));
            Key(spark, "Opacity", pd, 520, (0, 1f, null), (0.6f, 0.8f, null), (1, 0, null));
        }
    }
}
