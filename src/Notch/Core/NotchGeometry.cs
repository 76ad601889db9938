namespace Notch.Core;

/// <summary>
/// Die Form der Notch als Trefferfläche: ein Rechteck, das oben am Bildschirmrand hängt, mit
/// gerundeten unteren Ecken, und links und rechts je eine nach innen gewölbte Schulter, die es
/// weich in die Oberkante übergehen lässt. Dieselbe Prüfung dient dem Hover und der Fensterregion.
/// </summary>
internal static class NotchGeometry
{
    /// <summary>Liegt der Punkt in der Form? <paramref name="x"/> zählt ab der Mitte, <paramref name="y"/> ab der
    /// Oberkante; <paramref name="w"/>/<paramref name="h"/> Breite und Höhe ohne Schultern, <paramref name="radius"/>
    /// der Radius der unteren Ecken, <paramref name="shoulder"/> Breite und Höhe einer Schulter.</summary>
    public static bool Contains(double x, double y, double w, double h, double radius, double shoulder)
    {
        if (y < 0 || y > h || w <= 0) return false;
        double half = w / 2, ax = Math.Abs(x);
        if (ax <= half)
        {
            // Untere Ecken: außerhalb des Viertelkreises liegt nichts mehr.
            double r = Math.Min(Math.Max(radius, 0), half);
            double cx = half - r, cy = h - r;
            if (ax <= cx || y <= cy) return true;
            return (ax - cx) * (ax - cx) + (y - cy) * (y - cy) <= r * r;
        }
        // Schulter: die Fläche zwischen Oberkante und einem Viertelkreis um die äußere untere Ecke.
        if (shoulder <= 0 || ax > half + shoulder || y > shoulder) return false;
        double sx = half + shoulder, sy = shoulder;
        return (ax - sx) * (ax - sx) + (y - sy) * (y - sy) >= shoulder * shoulder;
    }
}
