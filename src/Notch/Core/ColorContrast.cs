namespace Notch.Core;

/// <summary>Misst, ob eine Schriftfarbe auf ihrem Untergrund lesbar ist — als Kontrastverhältnis nach WCAG.</summary>
public static class ColorContrast
{
    /// <summary>Die Farbe als #RRGGBB.</summary>
    public static string Hex(byte r, byte g, byte b) =>
        $"#{r:X2}{g:X2}{b:X2}";

    static double Linear(byte c)
    {
        double v = c / 255.0;
        // Dark channels up to 0.04045 scale linearly; the rest follow the sRGB power curve.
        return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);

    }

    public static double Luminance(byte r, byte g, byte b) =>
        0.2126 * Linear(r) + 0.7152 * Linear(g) + 0.0722 * Linear(b);

    /// <summary>Kontrast nach WCAG: 1:1 bis 21:1, unabhängig von der Richtung.</summary>
    public static double Ratio((byte R, byte G, byte B) a, (byte R, byte G, byte B) b)
    {
        double la = Luminance(a.R, a.G, a.B), lb = Luminance(b.R, b.G, b.B);
        // Adding 0.05 to both keeps the divisor positive; white on black gives (1 + 0.05) / (0 +
        // 0.05) = 21.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    public static string Verdict(double ratio) =>
        ratio >= 7 ? "AAA bestanden"
        : ratio >= 4.5 ? "AA bestanden"
        : ratio >= 3 ? "nur für große Schrift"
        : "zu wenig Kontrast";
}
