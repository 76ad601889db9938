// Stellvertreter für Win2D (NuGet-Paket Microsoft.Graphics.Win2D, Namespace Microsoft.Graphics.Canvas.Geometry),
// das hier keine Registry anbietet; auf Windows wird das echte Paket referenziert (siehe src/Notch.csproj).
// Nur was Notch aufruft: Pfadbauer und Geometrie nehmen die Figuren an; gezeichnet werden sie nur mit dem echten
// Win2D (CompositionPath auf Windows).
using System.Numerics;
using Windows.Graphics;

namespace Microsoft.Graphics.Canvas.Geometry;

/// <summary>Ob eine Figur geschlossen wird.</summary>
public enum CanvasFigureLoop { Closed, Open }

/// <summary>Eine Pfadgeometrie aus einem <see cref="CanvasPathBuilder"/>.</summary>
public sealed class CanvasGeometry : IGeometrySource2D, IDisposable
{
    public static CanvasGeometry CreatePath(CanvasPathBuilder pathBuilder) => new();

    public void Dispose() { }
}

/// <summary>Baut Figuren aus Linien und Bézierkurven.</summary>
public sealed class CanvasPathBuilder(ICanvasResourceCreator resourceCreator) : IDisposable
{
    public void BeginFigure(Vector2 startPoint) { }

    public void AddLine(Vector2 endPoint) { }

    public void AddQuadraticBezier(Vector2 controlPoint, Vector2 endPoint) { }

    public void AddCubicBezier(Vector2 controlPoint1, Vector2 controlPoint2, Vector2 endPoint) { }

    public void EndFigure(CanvasFigureLoop figureLoop) { }

    public void Dispose() { }
}
