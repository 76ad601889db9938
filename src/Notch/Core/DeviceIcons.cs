namespace Notch.Core;

/// <summary>
/// Gerätebilder je Modell und Farbe: ein Foto <c>&lt;modell&gt;/&lt;farbe&gt;.png</c> und daneben im Ordner
/// <c>&lt;modell&gt;/&lt;farbe&gt;/</c> die Ebenen (layers.json) oder eine vorgerenderte Animation (anim.json).
/// Gesucht wird im mitgelieferten Ordner Assets/Devices, dann im Ordner Devices unter dem Datenordner.
/// Fehlt ein Bild, kommt das Gerät auf die Warteliste.
/// </summary>
internal sealed class DeviceIcons
{
    /// <summary>
    /// Order matters: bundled assets win over the data folder. _roots[1] is the writable root used
    /// for the wish list.
    /// </summary>
    private readonly string[] _roots =
        [Path.Combine(AppContext.BaseDirectory, "Assets", "Devices"), Path.Combine(Log.Dir, "Devices")];

    /// <summary>Schlüssel aus einem Modellnamen, so wie die Katalog-Ids: „Galaxy Buds2 Pro“ → „galaxy-buds2-pro“.</summary>
    public static string Slug(string model)
    {
        var chars = model.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray();
        // Runs of non-alphanumeric characters collapse into one hyphen and outer hyphens
        // disappear: "  AirPods (3) " → "airpods-3".
        return string.Join('-', new string(chars).Split('-', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Foto des Modells in der Farbe, wenn es schon da ist.</summary>
    public string? Local(string key, string color) =>
        _roots.Select(r => Path.Combine(r, key, color + ".png")).FirstOrDefault(File.Exists);

    /// <summary>Ordner mit den Ebenen (Deckel, Gehäuse, Knöpfe, Front) oder null.</summary>
    public string? Layers(string key, string color) => Folder(key, color, "layers.json");

    /// <summary>Ordner mit der vorgerenderten Animation oder null.</summary>
    public string? Anim(string key, string color) => Folder(key, color, "anim.json");

    /// <summary>Sucht das Foto abseits der Oberfläche (Dateizugriffe können dauern).</summary>
    public Task<string?> FindAsync(string key, string color) => Task.Run(() => Local(key, color));

    /// <summary>Setzt ein Modell ohne Bild auf die Warteliste (Devices/wanted.txt), jedes nur einmal.</summary>
    public async Task RequestAsync(string key, string name, string shape)
    {
        try
        {
            var file = Path.Combine(_roots[1], "wanted.txt");
            Directory.CreateDirectory(_roots[1]);
            // Duplicates are detected by the first tab-separated field only, so the same key with
            // another name or shape is not added again.
            if (File.Exists(file) && (await File.ReadAllLinesAsync(file)).Any(l => l.Split('\t')[0] == key)) return;
            await File.AppendAllTextAsync(file, $"{key}\t{name}\t{shape}{Environment.NewLine}");
            Log.Info($"Gerätebild gewünscht: {name} ({key}, {shape})");
        }
        catch (Exception ex) { Log.Warn("Gerätebild-Warteliste: " + ex.Message); }
    }

    /// <summary>
    /// Returns the colour folder only when it contains the marker file; the first root that has it
    /// wins.
    /// </summary>
    private string? Folder(string key, string color, string file) =>
        _roots.Select(r => Path.Combine(r, key, color)).FirstOrDefault(d => File.Exists(Path.Combine(d, file)));
}
