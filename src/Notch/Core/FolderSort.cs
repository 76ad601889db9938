using System.Text.Json;

namespace Notch.Core;

/// <summary>Eine geplante Verschiebung: Datei → neuer Pfad im Unterordner.</summary>
internal sealed record FolderSortMove(string Source, string Destination);

/// <summary>Alle geplanten Verschiebungen für einen Ordner; noch ist nichts verändert.</summary>
internal sealed record FolderSortPlan(List<FolderSortMove> Moves);

/// <summary>Protokoll einer ausgeführten Sortierung: was verschoben und welche Ordner angelegt wurden.</summary>
internal sealed record FolderSortJournal(List<FolderSortMove> Moves, List<string> Folders);

/// <summary>
/// Ordnet die losen Dateien eines Ordners nach Dateityp in Unterordner (Bilder, Dokumente, Videos …).
/// Unterordner bleiben, wie sie sind; unbekannte Typen bleiben liegen. Jede Ausführung schreibt ein
/// Protokoll, mit dem sich alles zurücklegen lässt.
/// </summary>
internal static class FolderSort
{
    /// <summary>
    /// Kind returns the first folder whose list holds the extension, so an extension listed under
    /// two folders would go to the earlier one.
    /// </summary>
    private static readonly (string Folder, string[] Extensions)[] s_kinds =
    [
        ("Bilder", [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".tif", ".tiff", ".svg", ".ico", ".raw"]),
        ("Dokumente", [".pdf", ".doc", ".docx", ".odt", ".rtf", ".txt", ".md", ".xls", ".xlsx", ".ods", ".csv",
                       ".ppt", ".pptx", ".odp", ".epub"]),
        ("Videos", [".mp4", ".mkv", ".mov", ".avi", ".wmv", ".webm", ".m4v"]),
        ("Musik", [".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".opus", ".wma"]),
        ("Archive", [".zip", ".rar", ".7z", ".tar", ".gz", ".iso"]),
        ("Programme", [".exe", ".msi", ".msix", ".appx", ".bat", ".cmd", ".ps1"]),
    ];

    /// <summary>Zielordner für den Dateityp; null = bleibt liegen.</summary>
    internal static string? Kind(string file)
    {
        // The extension includes the dot and is matched case-insensitively: "Foto.JPG" gives
        // ".JPG" and goes to "Bilder", and "x.tar.gz" gives ".gz" and goes to "Archive". A file
        // without an extension gives "" and stays where it is.
        var ext = Path.GetExtension(file);
        foreach (var (folder, extensions) in s_kinds)
            if (extensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) return folder;
        return null;
    }

    /// <summary>Die losen Dateien im Ordner (ohne versteckte und Systemdateien), nach Namen.</summary>
    internal static List<string> Files(string folder) => new DirectoryInfo(folder).EnumerateFiles()
        .Where(f => (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
        .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
        .Select(f => f.FullName).ToList();

    /// <summary>Freier Zielpfad im Ordner: bei Gleichnamigen „Name (2).ext“ usw.</summary>
    internal static string Target(string dir, string name, HashSet<string> taken)
    {
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        var path = Path.Combine(dir, name);
        // A name counts as free only if no file or folder with it exists on disk and no earlier
        // move in this plan has claimed it. The Add runs only after both disk checks pass, so
        // taken holds exactly the chosen paths. Example: with "a.txt" already in Dokumente, the
        // next one becomes "a (2).txt", then "a (3).txt".
        for (int i = 2; File.Exists(path) || Directory.Exists(path) || !taken.Add(path); i++)
            path = Path.Combine(dir, $"{stem} ({i}){ext}");
        return path;
    }

    /// <summary>Plant die Sortierung nach Dateityp, ohne etwas zu verändern.</summary>
    public static FolderSortPlan Preview(string folder)
    {
        // One set for the whole plan, compared case-insensitively like Windows paths, so two
        // planned moves can never share a target.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var moves = new List<FolderSortMove>();
        // Files returns only loose files, sorted by name, so the "(2)" numbering is the same every
        // time for the same folder.
        foreach (var file in Files(folder))
            if (Kind(file) is { } kind)
                moves.Add(new(file, Target(Path.Combine(folder, kind), Path.GetFileName(file), taken)));
        return new FolderSortPlan(moves);
    }

    /// <summary>
    /// Verschiebt nach Plan. Das Protokoll wird auch geschrieben, wenn mittendrin etwas scheitert,
    /// damit sich das bereits Verschobene zurücklegen lässt.
    /// </summary>
    public static async Task ExecuteAsync(FolderSortPlan plan, string journalPath)
    {
        // The journal grows only with steps that actually happened, so Undo never touches anything
        // this run did not do.
        var journal = new FolderSortJournal([], []);
        try
        {
            foreach (var m in plan.Moves)
            {
                // A source that is gone is skipped and not journaled.
                if (!File.Exists(m.Source)) continue;      // inzwischen verschoben oder gelöscht
                var dir = Path.GetDirectoryName(m.Destination)!;
                if (!Directory.Exists(dir))
                {
                    // Only folders created by this run are recorded, so Undo removes none that
                    // were there before.
                    Directory.CreateDirectory(dir);
                    journal.Folders.Add(dir);
                }
                // Move does not overwrite: a file that appeared at the target since the preview
                // makes it throw. The loop stops there, and the finally block still journals the
                // earlier moves.
                try { File.Move(m.Source, m.Destination); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    throw new IOException($"„{Path.GetFileName(m.Source)}“ ließ sich nicht verschieben ({e.Message}).", e);
                }
                // Recorded only after the move succeeded, so a failed file is never undone.
                journal.Moves.Add(m);
            }
            Log.Info($"Ordnen: {journal.Moves.Count} Dateien verschoben");
        }
        finally
        {
            // When nothing changed, no journal is written and any file already at journalPath
            // stays as it is.
            if (journal.Moves.Count > 0 || journal.Folders.Count > 0)
                await File.WriteAllTextAsync(journalPath,
                    JsonSerializer.Serialize(journal, FolderSortJson.Default.FolderSortJournal));
        }
    }

    /// <summary>
    /// Legt alles aus dem Protokoll zurück und entfernt die angelegten, wieder leeren Ordner. Was nicht
    /// zurück kann, bleibt im Protokoll stehen.
    /// </summary>
    public static async Task UndoAsync(string journalPath)
    {
        // A journal that reads as JSON null counts as empty, so the journal file is simply deleted
        // below.
        var journal = JsonSerializer.Deserialize(await File.ReadAllTextAsync(journalPath),
            FolderSortJson.Default.FolderSortJournal) ?? new FolderSortJournal([], []);
        var left = new List<FolderSortMove>();
        // Moves are undone newest first. Insert(0, …) keeps the leftovers in their original order.
        foreach (var m in Enumerable.Reverse(journal.Moves))
        {
            // A destination that no longer exists is dropped from the journal, so a second undo
            // does not retry it.
            if (!File.Exists(m.Destination))
            {
                Log.Warn("Zurücklegen: " + m.Destination + " gibt es nicht mehr");
                continue;
            }
            try
            {
                // The source folder may have been removed meanwhile, so it is recreated first.
                Directory.CreateDirectory(Path.GetDirectoryName(m.Source)!);
                // Move does not overwrite: a new file at the old place makes this throw, and the
                // entry stays in the journal.
                File.Move(m.Destination, m.Source);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Warn("Zurücklegen: " + e.Message);
                left.Insert(0, m);
            }
        }
        // Folders go newest first and only when empty. One still holding files stays, and it also
        // stays in the rewritten journal, so the next undo tries again.
        foreach (var dir in Enumerable.Reverse(journal.Folders))
        {
            try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
            catch (IOException e) { Log.Warn("Ordner entfernen: " + e.Message); }
        }
        if (left.Count == 0)
        {
            File.Delete(journalPath);
            return;
        }
        // The rewritten journal keeps all folders but only the moves that could not go back. The
        // exception after it tells the caller how many are left.
        await File.WriteAllTextAsync(journalPath,
            JsonSerializer.Serialize(journal with { Moves = left }, FolderSortJson.Default.FolderSortJournal));
        throw new IOException($"{left.Count} Dateien ließen sich nicht zurücklegen.");
    }
}
