/*
 * Turns a German spoken arithmetic phrase into a number. Normalize rewrites number words, operator
 * words and German separators into a compact symbol string. TryEvaluate screens that string and
 * parses it by recursive descent, with one cursor passed by ref. Format prints a result with
 * German separators.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Notch.Voice;

/// <summary>Saubere Rechnung aus ASR-Text, ohne Umwege über eine Shell oder LLM-Laufzeit.</summary>
public static partial class Calculator
{
    /// <summary>
    /// Entries are replaced in array order, so "geteilt durch" becomes "/" before the bare "durch"
    /// rule could leave "geteilt /" behind.
    /// </summary>
    private static readonly (string From, string To)[] s_ops =
    [
        ("geteilt durch", "/"), ("dividiert durch", "/"), ("durch", "/"),
        ("plus", "+"), ("und", "+"), ("minus", "-"), ("weniger", "-"),
        ("mal", "*"), ("multipliziert mit", "*"), ("hoch", "^"),
        ("komma", "."), ("zum quadrat", "^2")
    ];

    private static readonly (string From, string To)[] s_numbers =
    [
        ("null", "0"), ("eins", "1"), ("ein", "1"), ("eine", "1"), ("zwei", "2"),
        ("drei", "3"), ("vier", "4"), ("fünf", "5"), ("sechs", "6"), ("sieben", "7"),
        ("acht", "8"), ("neun", "9"), ("zehn", "10"), ("elf", "11"), ("zwölf", "12"),
        ("zwanzig", "20"), ("hundert", "100"), ("tausend", "1000")
    ];

    /// <summary>
    /// The string must contain a digit, only expression characters, and the cursor must stop
    /// exactly at its end, so "2)" or "3+" yields false. Non-finite results, such as from a huge
    /// power, are rejected too.
    /// </summary>
    public static bool TryEvaluate(string spoken, out double result)
    {
        result = 0;
        var s = Normalize(spoken);
        if (s.Length == 0 || !DigitRx().IsMatch(s) || !ExprRx().IsMatch(s)) return false;
        try
        {
            int p = 0;
            result = Sum(s, ref p);
            return p == s.Length && double.IsFinite(result);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>Punkt als Tausendertrenner, Komma als Dezimaltrenner.</summary>
    public static string Format(double v)
    {
        // Rounds to four places, then swaps separators through a thin-space placeholder: 1234.5
        // gives "1,234.5", then "1.234,5".
        var s = Math.Round(v, 4).ToString("#,0.####", CultureInfo.InvariantCulture);
        return s.Replace(',', '\u2009').Replace('.', ',').Replace('\u2009', '.');
    }

    /// <summary>Deutsches ASR-Textgemisch zur Ausdrucksform.</summary>
    private static string Normalize(string s)
    {
        s = s.ToLowerInvariant().Trim().TrimEnd('?', '.', '!');
        // Runs before the comma rule so "1.000" merges to 1000 while "1,5" still becomes the
        // decimal 1.5.
        s = Regex.Replace(s, @"(\d)\.(\d{3})\b", "$1$2"); // 1.000 ist tausend
        s = Regex.Replace(s, @"(\d),(\d)", "$1.$2");
        // "10 Prozent von 300": Bruchteil vor Multiplikation.
        s = Regex.Replace(s, @"(\d+(?:\.\d+)?)\s*(?:prozent|%)\s+(?:von|aus)\s+", "$1/100*");
        // The root sign binds only to the next factor: "wurzel aus 16 plus 9" becomes √16+9, which
        // is 13.
        s = Regex.Replace(s, @"(?:die\s+)?(?:quadrat)?wurzel\s+(?:aus|von)\s+", "√");
        foreach (var (from, to) in s_ops)
            s = Regex.Replace(s, $@"\b{from}\b", to);
        s = Regex.Replace(s, @"(\d)\s*x\s*(\d)", "$1*$2"); // 4x5
        // Operator words are mapped first, so "eins komma fünf" passes through "eins . fünf" and
        // ends as "1.5" once the spaces go.
        foreach (var (from, to) in s_numbers)
            s = Regex.Replace(s, $@"\b{from}\b", to);
        return Regex.Replace(s, @"\s+", "");
    }

    [GeneratedRegex(@"\d")] private static partial Regex DigitRx();
    [GeneratedRegex(@"^[\d.+\-*/^()√]+$")] private static partial Regex ExprRx();

    // Recursive-descent: Summe -> Produkt -> Potenz -> Faktor.
    private static double Sum(string e, ref int p)
    {
        var v = Product(e, ref p);
        // Left-associative: 8-3-2 evaluates as (8-3)-2 = 3.
        while (p < e.Length && (e[p] is '+' or '-'))
        {
            var op = e[p++];
            var r = Product(e, ref p);
            v = op == '+' ? v + r : v - r;
        }
        return v;
    }

    private static double Product(string e, ref int p)
    {
        var v = Power(e, ref p);
        while (p < e.Length && (e[p] is '*' or '/'))
        {
            var op = e[p++];
            var r = Power(e, ref p);
            // Division by zero counts as a parse failure, so TryEvaluate returns false.
            if (op == '/' && r == 0) throw new FormatException();
            v = op == '*' ? v * r : v / r;
        }
        return v;
    }

    private static double Power(string e, ref int p)
    {
        var v = Factor(e, ref p);
        if (p < e.Length && e[p] == '^')
        {
            p++;
            // Right-associative through recursion: 2^3^2 is 2^9 = 512.
            return Math.Pow(v, Power(e, ref p));
        }
        return v;
    }

    private static double Factor(string e, ref int p)
    {
        if (p >= e.Length) throw new FormatException();
        if (e[p] == '-') { p++; return -Power(e, ref p); }   // „minus 2 hoch 2“ ist -(2^2)
        // A negative radicand fails the parse instead of producing NaN.
        if (e[p] == '√') { p++; var r = Factor(e, ref p); if (r < 0) throw new FormatException(); return Math.Sqrt(r); }
        if (e[p] == '(')
        {
            p++;
            var v = Sum(e, ref p);
            if (p >= e.Length || e[p] != ')') throw new FormatException();
            p++;
            return v;
        }
        int start = p;
        while (p < e.Length && (char.IsDigit(e[p]) || e[p] == '.')) p++;
        if (start == p) throw new FormatException();
        // The scan accepts several dots, so "1.2.3" reaches this call and double.Parse throws
        // FormatException, which TryEvaluate catches.
        return double.Parse(e.Substring(start, p - start), CultureInfo.InvariantCulture);
    }
}
