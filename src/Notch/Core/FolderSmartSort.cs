using System.Net.Http.Json;
using System.Text.Json;
using Notch.Voice;

namespace Notch.Core;

/// <summary>
/// Schlaues Ordnen: das lokale Sprachmodell (Ollama, über Brain) gruppiert die losen Dateien nach
/// Inhalt – Projekte, Ereignisse, Themen – und daraus wird ein FolderSortPlan. Antwortet das Modell
/// nicht, wirft PlanAsync eine Ausnahme ohne Dateibezug (oder eine IOException mit „Ollama“ im Text),
/// und der Aufrufer ordnet stattdessen nach Dateityp.
/// </summary>
internal static class FolderSmartSort
{
    /// <summary>so viele Dateinamen bekommt das Modell höchstens zu sehen; der Rest bleibt liegen</summary>
    private const int MaxFiles = 200;

    /// <summary>Kurzer Überblick für die Rückfrage, z. B. „23 Dateien · 4 Ordner · meist Bilder und Dokumente“.</summary>
    public static string Overview(string folder)
    {
        var files = FolderSort.Files(folder);
        int dirs = Directory.EnumerateDirectories(folder).Count();
        var parts = new List<string> { files.Count == 1 ? "1 Datei" : $"{files.Count} Dateien" };
        if (dirs > 0) parts.Add(dirs == 1 ? "1 Ordner" : $"{dirs} Ordner");
        // Files without a kind are ignored. Ties keep first-seen order, since the sort is stable.
        var kinds = files.Select(FolderSort.Kind).OfType<string>()
            .GroupBy(k => k).OrderByDescending(g => g.Count()).Take(2).Select(g => g.Key).ToList();
        if (kinds.Count > 0) parts.Add("meist " + string.Join(" und ", kinds));
        return string.Join(" · ", parts);
    }

    /// <summary>Fragt das Modell nach Gruppen (mit dem Wunsch des Nutzers, falls einer da ist) und plant die Verschiebungen.</summary>
    public static async Task<SmartSortResult> PlanAsync(string folder, string? wish, CancellationToken ct)
    {
        var files = FolderSort.Files(folder);
        var existing = Directory.EnumerateDirectories(folder).Select(d => Path.GetFileName(d)).ToList();
        if (files.Count == 0)
            return new SmartSortResult(new FolderSortPlan([]), [], "Hier liegen keine losen Dateien.", 0);

        var system =
            "Du ordnest die losen Dateien eines Ordners nach Inhalt in Unterordner – nach Projekten, Ereignissen " +
            "oder Themen, die man an den Dateinamen erkennt. Nutze vorhandene Unterordner, wenn sie passen; neue " +
            "Ordner bekommen kurze deutsche Namen. Dateien, die nirgends sinnvoll hinpassen, lässt du weg. " +
            "Antworte nur mit JSON in dieser Form: " +
            "{\"zusammenfassung\":\"ein kurzer Satz\",\"gruppen\":[{\"ordner\":\"Name\",\"dateien\":[\"datei.pdf\"]}]}" +
            (string.IsNullOrWhiteSpace(wish) ? "" : $" Wunsch des Nutzers: {wish.Trim()}");
        // Only the first MaxFiles names are sent; files beyond that can never be moved and count
        // as left over.
        var user = "Vorhandene Unterordner:\n" + (existing.Count > 0 ? string.Join("\n", existing) : "(keine)") +
                   "\n\nDateien:\n" + string.Join("\n", files.Take(MaxFiles).Select(Path.GetFileName));
        return Build(folder, files, existing, await AskAsync(system, user, ct));
    }

    /// <summary>Eine Frage an Ollama mit eigenem Systemtext; wirft, wenn kein Modell antwortet.</summary>
    private static async Task<string> AskAsync(string system, string user, CancellationToken ct)
    {
        try
        {
            // EnsureAsync is only tried when no model has been chosen yet.
            if (Brain.s_model is null && !await Brain.EnsureAsync())
                throw new IOException("Ollama läuft nicht oder hat kein Modell.");
            var req = new Brain.ChatReq
            {
                Model = Brain.s_model!,
                Messages = [new() { Role = "system", Content = system }, new() { Role = "user", Content = user }],
                Options = new() { ["num_predict"] = 1500.0, ["temperature"] = 0.2 },
            };
            using var http = await Brain.s_http.PostAsJsonAsync("/api/chat", req, BrainJson.Default.ChatReq, ct);
            http.EnsureSuccessStatusCode();
            var res = await http.Content.ReadFromJsonAsync(BrainJson.Default.ChatRes, ct);
            return res?.Message?.Content is { Length: > 0 } text ? text : throw new IOException("Ollama hat nichts geantwortet.");
        }
        catch (IOException e) when (!e.Message.Contains("Ollama"))
        {
            // ein Fehler der Verbindung zum Modell, nicht des Ordners
            throw new IOException("Ollama: " + e.Message, e);
        }
    }

    /// <summary>Die Antwort des Modells → Gruppen und Plan. Nur Dateien, die es wirklich gibt, jede einmal.</summary>
    private static SmartSortResult Build(string folder, List<string> files, List<string> existing, string answer)
    {
        // The model may wrap the JSON in prose, so everything from the first '{' to the last '}'
        // is parsed.
        int a = answer.IndexOf('{'), b = answer.LastIndexOf('}');
        if (a < 0 || b < a) throw new FormatException("Das Sprachmodell hat kein JSON geliefert.");
        using var doc = JsonDocument.Parse(answer[a..(b + 1)]);
        var root = doc.RootElement;

        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Names that differ only by case map to the first path found.
        foreach (var f in files) byName.TryAdd(Path.GetFileName(f), f);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // used ensures each file is moved once even if the model lists it in several groups; the
        // first group wins.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var groups = new List<SortGroup>();
        var moves = new List<FolderSortMove>();
        if (root.TryGetProperty("gruppen", out var gs) && gs.ValueKind == JsonValueKind.Array)
            foreach (var g in gs.EnumerateArray())
            {
                if (g.ValueKind != JsonValueKind.Object
                    || Clean(g.TryGetProperty("ordner", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null) is not { } name
                    || !g.TryGetProperty("dateien", out var ds) || ds.ValueKind != JsonValueKind.Array) continue;
                // An existing subfolder keeps its own spelling, and groups with names that differ
                // only by case are merged.
                var old = existing.FirstOrDefault(e => e.Equals(name, StringComparison.OrdinalIgnoreCase));
                name = old ?? name;
                var group = groups.FirstOrDefault(x => x.Folder.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (group is null) groups.Add(group = new SortGroup(name, old is not null, []));
                foreach (var d in ds.EnumerateArray())
                    if (d.ValueKind == JsonValueKind.String && byName.TryGetValue(d.GetString()!, out var src) && used.Add(src))
                    {
                        // The same taken set is passed for every move of this plan.
                        moves.Add(new(src, FolderSort.Target(Path.Combine(folder, name), Path.GetFileName(src), taken)));
                        group.Files.Add(Path.GetFileName(src));
                    }
            }
        // Groups whose files did not exist or were already assigned are dropped.
        groups.RemoveAll(g => g.Files.Count == 0);
        var summary = root.TryGetProperty("zusammenfassung", out var s) && s.ValueKind == JsonValueKind.String
            ? s.GetString()!.Trim() : "";
        // Left-over count example: 250 files, 150 moved → 100 stay where they are.
        return new SmartSortResult(new FolderSortPlan(moves), groups, summary, files.Count - moves.Count);
    }

    /// <summary>Ordnername aus der Antwort: ohne verbotene Zeichen, nicht leer, nicht „.“/„..“.</summary>
    private static string? Clean(string? name)
    {
        if (name is null) return null;
        // The Windows-forbidden characters are added explicitly because GetInvalidFileNameChars
        // varies by platform.
        var bad = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        // Trailing dots are removed, so "." and ".." end up empty and are rejected, and "Fotos..."
        // becomes "Fotos".
        var clean = new string(name.Where(c => !bad.Contains(c)).ToArray()).Trim().TrimEnd('.').Trim();
        if (clean.Length > 60) clean = clean[..60].Trim();
        return clean.Length == 0 ? null : clean;
    }
}
