// Stellvertreter für Win2D (NuGet-Paket Microsoft.Graphics.Win2D, Namespace Microsoft.Graphics.Canvas.Geometry),
// das hier keine Registry anbietet; auf Windows wird das echte Paket referenziert (siehe src/Notch.csproj).
// Nur was Notch aufruft: ein Pfadbauer, der die Figuren als Punktfolgen festhält, und die Geometrie daraus.
// Gezeichnet wird sie nur mit dem echten Win2D (CompositionPath auf Windows).
using System.Numerics;
using Windows.Graphics;

namespace Microsoft.Graphics.Canvas.Geometry;

/// <summary>Ob eine Figur geschlossen wird.</summary>
public enum CanvasFigureLoop { Closed, Open }

/// <summary>Eine Figur: Startpunkt, Segmente (Linie: ein Punkt, Quadratisch: zwei, Kubisch: drei), offen oder zu.</summary>
internal sealed record CanvasFigure(Vector2 Start, List<Vector2[]> Segments, CanvasFigureLoop Loop);

/// <summary>Eine unveränderliche Pfadgeometrie aus den Figuren eines <see cref="CanvasPathBuilder"/>.</summary>
public sealed class CanvasGeometry : IGeometrySource2D, IDisposable
{
    private CanvasGeometry(IReadOnlyList<CanvasFigure> figures) => Figures = figures;

    internal IReadOnlyList<CanvasFigure> Figures { get; }

    public static CanvasGeometry CreatePath(CanvasPathBuilder pathBuilder) => new(pathBuilder.Take());

    public void Dispose() { }
}

/// <summary>Baut Figuren aus Linien und Bézierkurven; CreatePath übernimmt sie.</summary>
public sealed class CanvasPathBuilder : IDisposable
{
    private readonly List<CanvasFigure> _figures = new();
    private Vector2 _start;
    private List<Vector2[]>? _segments;

    public CanvasPathBuilder(ICanvasResourceCreator resourceCreator) { }

    public void BeginFigure(Vector2 startPoint)
    {
        if (_segments != null) throw new InvalidOperationException("BeginFigure ohne EndFigure der vorigen Figur");
        _start = startPoint;
        _segments = new();
    }

    public void AddLine(Vector2 endPoint) => Open().Add([endPoint]);

    public void AddQuadraticBezier(Vector2 controlPoint, Vector2 endPoint) => Open().Add([controlPoint, endPoint]);

    public void AddCubicBezier(Vector2 controlPoint1, Vector2 controlPoint2, Vector2 endPoint) =>
        Open().Add([controlPoint1, controlPoint2, endPoint]);

    public void EndFigure(CanvasFigureLoop figureLoop)
    {
        _figures.Add(new CanvasFigure(_start, Open(), figureLoop));
        _segments = null;
    }

    private List<Vector2[]> Open() => _segments ?? throw new InvalidOperationException("Segment ohne BeginFigure");

    internal IReadOnlyList<CanvasFigure> Take()
    {
        if (_segments != null) throw new InvalidOperationException("CreatePath mit offener Figur");
        return _figures.ToArray();
    }

    public void Dispose() { }
}
