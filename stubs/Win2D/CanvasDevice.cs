// Stellvertreter für Win2D (NuGet-Paket Microsoft.Graphics.Win2D, Namespace Microsoft.Graphics.Canvas), das hier
// keine Registry anbietet; auf Windows wird das echte Paket referenziert (siehe src/Notch.csproj).
// Nur was Notch aufruft. Win2D ist ein Renderer (Direct2D/DirectWrite): der Stellvertreter zeichnet nichts, und
// SaveAsync meldet, dass es hier kein Bild gibt.
using Microsoft.Graphics.Canvas.Text;
using Windows.UI;

namespace Microsoft.Graphics.Canvas;

/// <summary>Was Ressourcen erzeugen kann (Gerät, Zeichenfläche).</summary>
public interface ICanvasResourceCreator { }

/// <summary>Die Bildformate, in die SaveAsync schreibt.</summary>
public enum CanvasBitmapFileFormat { Auto, Bmp, Png, Jpeg, Tiff, Gif, JpegXR }

/// <summary>Das geteilte Zeichengerät.</summary>
public sealed class CanvasDevice : ICanvasResourceCreator, IDisposable
{
    private static readonly CanvasDevice s_shared = new();

    public static CanvasDevice GetSharedDevice() => s_shared;

    public void Dispose() { }
}

/// <summary>Eine Zeichenfläche im Speicher.</summary>
public sealed class CanvasRenderTarget(ICanvasResourceCreator resourceCreator, float width, float height, float dpi)
    : ICanvasResourceCreator, IDisposable
{
    public CanvasDrawingSession CreateDrawingSession() => new();

    public Task SaveAsync(string fileName, CanvasBitmapFileFormat fileFormat) =>
        throw new PlatformNotSupportedException("Win2D zeichnet nur unter Windows");

    public void Dispose() { }
}

/// <summary>Zeichensitzung auf einem <see cref="CanvasRenderTarget"/>.</summary>
public sealed class CanvasDrawingSession : IDisposable
{
    public void Clear(Color color) { }

    public void DrawText(string text, float x, float y, Color color, CanvasTextFormat format) { }

    public void Dispose() { }
}
