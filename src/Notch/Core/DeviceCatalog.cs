using System.Text.Json;

namespace Notch.Core;

/// <summary>
/// Eintrag im Gerätekatalog. Er löst einen Bluetooth-Gerätenamen in Hersteller, Name,
/// Form und Standardfarbe auf — die Daten stammen aus <c>devices.json</c>.
/// </summary>
internal sealed record CatalogDevice(
    string Id, string Maker, string Name, string Shape, string DefaultColor);

/// <summary>
/// Ordnet einen Bluetooth-Namen dem passenden Katalogeintrag zu (Abgleich wortweise, wobei
/// längere Namen zuerst greifen).
/// </summary>
internal static class DeviceCatalog
{
    /// <summary>
    /// Loaded once, on the first Match. Load never throws, so a broken file leaves the catalog
    /// empty or holding only the entries read before the error.
    /// </summary>
    private static readonly System.Lazy<List<(string Phrase, CatalogDevice Device)>> s_entries = new(Load);

    /// <summary>findet den Eintrag zu einem Bluetooth-Namen oder null bei unbekanntem Gerät</summary>
    public static CatalogDevice? Match(string bluetoothName)
    {
        // Phrases are stored lower-case, so the name is lowered the same invariant way before the
        // ordinal search.
        var lower = bluetoothName.ToLowerInvariant();
        foreach (var (phrase, device) in s_entries.Value)
        {
            if (phrase.Length < 2)
                continue; // sehr kurze Namen würden beliebige Namen treffen
            if (ContainsWord(lower, phrase))
                return device;
        }
        return null;
    }

    /// <summary>wortweise Suche: der Treffer muss an einer Wortgrenze beginnen und enden</summary>
    private static bool ContainsWord(string text, string word)
    {
        for (var i = text.IndexOf(word, StringComparison.Ordinal);
             i >= 0;
             i = text.IndexOf(word, i + 1, StringComparison.Ordinal))
        {
            var start = i == 0 || !char.IsLetterOrDigit(text[i - 1]);
            var end = i + word.Length;
            // A phrase ending in a non-alphanumeric character may be followed by anything, so
            // "buds+" also matches "buds+pro".
            var endOk = end == text.Length || !char.IsLetterOrDigit(text[end]) || !char.IsLetterOrDigit(word[^1]);
            if (start && endOk)
                return true;
        }
        return false;
    }

    /// <summary>entfernt einen Besitzer-Zusatz wie „von X“ oder „X's “</summary>
    public static string WithoutOwner(string name)
    {
        var cut = System.Text.RegularExpressions.Regex.Replace(
            name, "\\s+(von|from|de|di|du|of|van)\\s+.*$", "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // The lazy match removes only up to the first "'s ", so "X's Buds" becomes "Buds".
        cut = System.Text.RegularExpressions.Regex.Replace(cut, "^.*?['’]s\\s+", "");
        return cut.Trim(' ', '-', '_', '(', ')');
    }

    private static List<(string Phrase, CatalogDevice Device)> Load()
    {
        var entries = new List<(string, CatalogDevice)>();
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "devices.json");
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            foreach (var el in doc.RootElement.GetProperty("devices").EnumerateArray())
            {
                if (el.TryGetProperty("standard", out var std) && std.GetBoolean())
                    continue; // Standardeinträge werden übersprungen

                // A device lacking any of these fields or a first colour ends the whole load.
                var device = new CatalogDevice(
                    el.GetProperty("id").GetString()!,
                    el.GetProperty("maker").GetString()!,
                    el.GetProperty("name").GetString()!,
                    el.GetProperty("shape").GetString()!,
                    el.GetProperty("colors")[0][0].GetString()!);

                // der Gerätename selbst ist ein Treffer, dazu die „match“-Zusätze
                entries.Add((device.Name.ToLowerInvariant(), device));
                foreach (var m in el.GetProperty("match").EnumerateArray())
                    entries.Add((m.GetString()!.ToLowerInvariant(), device));
            }
            // längste Namen zuerst, damit spezifischere Einträge vor kürzeren greifen
            entries.Sort((a, b) => b.Item1.Length.CompareTo(a.Item1.Length));
        }
        catch (Exception ex)
        {
            Log.Warn($"Gerätekatalog: {ex.Message}");
        }
        return entries;
    }
}
