/*
 * Persists reminders, notes, list entries and send statistics as JSON in memory.json under
 * Log.Dir, serialized through the MemoryJson context. Load tries the main file, then five rotating
 * backups, and returns the first copy that parses. If files existed but none could be read, it
 * returns an empty instance marked read-only, so Save cannot overwrite data that might still be
 * rescued. AddToList, RemoveFromList and CountSend each call Save right away. Save rotates backups
 * at most every ten minutes, then writes through a temporary file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Notch.Core;

/// <summary>
/// Persistent memory: reminders, notes and lists, plus a few usage statistics.
/// </summary>
public sealed class Memory
{
    private static readonly string s_file = Path.Combine(Log.Dir, "memory.json");
    /// <summary>
    /// Set only by Load, when at least one file existed but none could be deserialized; Save then
    /// refuses to write.
    /// </summary>
    private bool _readOnly;

    public string? FirstName { get; set; }
    public DateTime LastGreeting { get; set; }
    public int FilesSentToday { get; set; }
    public DateTime StatsDay { get; set; }

    public static Memory Load()
    {
        // Haupt- und Ersatzdatei werden geprüft — egal, in welcher Reihenfolge sie
        // kaputt sind. Was nicht lesbar war, kopieren wir beiseite, überschreiben aber
        // nichts, was wir noch retten könnten.
        var sawSomething = false;
        // Order is the main file first, then .1.bak (newest) through .5.bak (oldest).
        foreach (var file in new[] { s_file }.Concat(Backups()))
        {
            if (!File.Exists(file)) continue;
            sawSomething = true;
            try
            {
                var m = JsonSerializer.Deserialize<Memory>(File.ReadAllText(file), MemoryJson.Default.Memory);
                // A file holding the JSON literal null deserializes to null, so the next backup is
                // tried while sawSomething stays true.
                if (m is null) continue;
                if (file != s_file) Log.Warn("Gedächtnis aus Sicherung geladen: " + Path.GetFileName(file));
                return m;
            }
            catch (Exception ex)
            {
                Log.Error("Gedächtnis laden (" + Path.GetFileName(file) + ")", ex);
                // Copies rather than moves, so the broken file stays where it is; any failure of
                // the copy is ignored.
                try { File.Copy(file, file + $".kaputt-{DateTime.Now:yyyyMMdd-HHmmss}"); } catch { }
            }
        }
        // On a first run no file exists, so the fresh memory stays writable.
        return new Memory { _readOnly = sawSomething };
    }

    private static IEnumerable<string> Backups() => Enumerable.Range(1, 5).Select(i => s_file + $".{i}.bak");

    public void Save()
    {
        if (_readOnly) { Log.Warn("Gedächtnis nicht gespeichert: Datei war beim Start unlesbar (siehe .kaputt-Kopie)"); return; }
        try
        {
            Directory.CreateDirectory(Log.Dir);

            // Rotating backups: rotate *before* overwriting, so that when the file
            // itself goes bad there is always still a good copy somewhere in the stack.
            var newest = Backups().First();
            // Rotates only when the newest backup is missing or older than ten minutes. With saves
            // at minute 0 and minute 5, only the first one rotates, so quick saves cannot push
            // every good copy off the stack.
            if (File.Exists(s_file) && (!File.Exists(newest) || DateTime.Now - File.GetLastWriteTime(newest) > TimeSpan.FromMinutes(10)))
            {
                // Shifts .4→.5, .3→.4, .2→.3 and .1→.2, in that order, so the old .5 is
                // overwritten and .1 is freed for the current file.
                for (var i = 5; i > 1; i--)
                {
                    var older = s_file + $".{i - 1}.bak";
                    if (File.Exists(older)) File.Move(older, s_file + $".{i}.bak", overwrite: true);
                }
                File.Copy(s_file, newest, overwrite: true);
            }

            var tmp = s_file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, MemoryJson.Default.Memory));
            File.Move(tmp, s_file, overwrite: true); // atomic: never a half-written memory
        }
        catch (Exception ex) { Log.Error("Gedächtnis speichern", ex); }
    }

    // ------------------------------------------------------------------
    // Notizen & Listen: eine Art von Eintrag, drei Anzeigeformen.
    // ------------------------------------------------------------------

    public List<MemoryItem> Items { get; set; } = new();

    /// <summary>
    /// Undone non-list entries with non-blank text, earliest due date first; entries without a date
    /// sort last via MaxValue, then pinned entries, then the most recently updated.
    /// </summary>
    public IEnumerable<MemoryItem> Open => Items
        .Where(i => !i.Done && i.List == null && i.Text.Trim().Length > 0)
        .OrderBy(i => i.Due ?? DateTime.MaxValue).ThenByDescending(i => i.Pinned).ThenByDescending(i => i.Updated);
    public IEnumerable<MemoryItem> Notes => Items
        .Where(i => i.IsNote && !i.Done).OrderByDescending(i => i.Pinned).ThenByDescending(i => i.Updated);
    /// <summary>
    /// Names compare case-insensitively; Einkaufsliste sorts first, To-do second, all others
    /// alphabetically.
    /// </summary>
    public IEnumerable<string> Lists => Items
        .Where(i => i.List != null).Select(i => i.List!).Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(l => l == "Einkaufsliste" ? 0 : l == "To-do" ? 1 : 2).ThenBy(l => l, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Undone entries come first because false sorts before true, then in creation order.
    /// </summary>
    public List<MemoryItem> ListItems(string list) => Items
        .Where(i => string.Equals(i.List, list, StringComparison.OrdinalIgnoreCase))
        .OrderBy(i => i.Done).ThenBy(i => i.Created).ToList();

    public List<string> AddToList(string list, IEnumerable<string> entries)
    {
        var added = new List<string>();
        foreach (var e in entries)
        {
            // " milch," becomes "Milch". An existing case-insensitive duplicate is reopened
            // instead of added again, and only new texts are returned.
            var text = e.Trim().Trim('.', ',');
            if (text.Length == 0) continue;
            text = char.ToUpper(text[0]) + text.Substring(1);
            var existing = Items.FirstOrDefault(i => string.Equals(i.List, list, StringComparison.OrdinalIgnoreCase)
                                                  && string.Equals(i.Text, text, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) { existing.Done = false; existing.Updated = DateTime.Now; continue; }
            Items.Add(new MemoryItem { Text = text, List = list });
            added.Add(text);
        }
        Save();
        return added;
    }

    public string? RemoveFromList(string list, string entry)
    {
        var e = entry.Trim().Trim('.', ',');
        // Tries an exact case-insensitive match first, then a substring match, so "hafer" removes
        // "Hafermilch". An empty entry skips the substring search.
        var hit = Items.FirstOrDefault(i => string.Equals(i.List, list, StringComparison.OrdinalIgnoreCase)
                                        && string.Equals(i.Text, e, StringComparison.OrdinalIgnoreCase))
               ?? Items.FirstOrDefault(i => string.Equals(i.List, list, StringComparison.OrdinalIgnoreCase)
                                        && e.Length > 0 && i.Text.Contains(e, StringComparison.OrdinalIgnoreCase));
        if (hit is null) return null;
        Items.Remove(hit);
        Save();
        return hit.Text;
    }

    /// <summary>"Einkaufsliste", "Shopping-Liste", "To-do-Liste" → kanonischer Name.</summary>
    public static string NormalizeList(string spoken)
    {
        var key = spoken.Trim().ToLowerInvariant().Replace("-", "").Replace(" ", "");
        if (key.StartsWith("einkauf") || key == "shoppingliste" || key == "shoppinglist" || key == "liste") return "Einkaufsliste";   // „die Liste“ ist die Einkaufsliste, wie bei den Werkzeugen
        if (key.StartsWith("todo") || key.StartsWith("aufgabe")) return "To-do";
        var raw = spoken.Trim();
        return raw.Length == 0 ? "Liste" : char.ToUpper(raw[0]) + raw.Substring(1);
    }

    public string ListText(string list, bool withChecks = true)
    {
        // The list name forms the header line, followed by one line per entry.
        return list + "\n" + string.Join("\n", ListItems(list).Select(i =>
            (withChecks ? (i.Done ? "☑ " : "☐ ") : "• ") + i.Text));
    }

    /// <summary>
    /// Includes list entries that have a due date.
    /// </summary>
    public MemoryItem? NextReminder => Items
        .Where(i => !i.Done && i.Due is not null)
        .OrderBy(i => i.Due).FirstOrDefault();

    /// <summary>Statistics: how often each fingerprint was sent, files/day.</summary>
    public Dictionary<string, int> SendCounts { get; set; } = new();
    public void CountSend(string fingerprint, int files)
    {
        SendCounts[fingerprint] = SendCounts.GetValueOrDefault(fingerprint) + 1;
        // Resets the daily count before adding, so the first send of a new day starts again from
        // zero.
        if (StatsDay.Date != DateTime.Today) { StatsDay = DateTime.Today; FilesSentToday = 0; }
        FilesSentToday += files;
        Save();
    }
}
