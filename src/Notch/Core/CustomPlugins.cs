/*
 * Manages user-defined plugins, each a JSON manifest describing one action of type open,
 * powershell or http, kept in a plugins folder under Log.Dir. Read loads a manifest from a folder,
 * a .json file or a zip package and validates it through Parse. Install then saves it under a file
 * name derived from the plugin name. Installed lists that folder and skips invalid files. RunAsync
 * performs the action and reports the outcome as a short status string. Export and ExportTemplate
 * write shareable zip packages holding a single manifest.json entry.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Notch.Core;

/// <summary>
/// 3rd-party-Plugins: JSON-Dateien in %APPDATA%\Notch\plugins. Sichtbar ausführbare Aktionen ohne C#
/// und ohne Code-Signierung. Installation über Datei-Import im Dashboard.
/// </summary>
internal static class CustomPlugins
{
    private static readonly string s_dir = Path.Combine(Log.Dir, "plugins");
    /// <summary>
    /// One client is shared by every http action, and its 10-second timeout ends slow requests with
    /// an exception that RunAsync catches.
    /// </summary>
    private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Checked against the lowercased action type, so type matching ignores case.
    /// </summary>
    private static readonly string[] s_types = ["open", "powershell", "http"];

    /// <summary>Installierte Plugins als (File = id, Manifest) — id ist "custom:&lt;Dateiname&gt;".</summary>
    public static List<(string File, PluginManifest Manifest)> Installed()
    {
        var list = new List<(string File, PluginManifest Manifest)>();
        // The folder is created only by Install, so before the first install the list is empty.
        if (!Directory.Exists(s_dir)) return list;
        // Sorting keeps the order of the returned list stable between calls.
        foreach (var f in Directory.EnumerateFiles(s_dir, "*.json").Order())
        {
            try
            {
                // A file that fails validation is skipped silently, and one that throws is logged
                // and skipped, so one broken plugin never hides the rest.
                var m = Parse(File.ReadAllText(f));
                // The id is the file name without its extension, for example "my-tool.json"
                // becomes "custom:my-tool", which Remove turns back into the file name.
                if (m is not null) list.Add(($"custom:{Path.GetFileNameWithoutExtension(f)}", m));
            }
            catch (Exception e) { Log.Warn($"Plugin {Path.GetFileName(f)}: {e.Message}"); }
        }
        return list;
    }

    /// <summary>Manifest aus Datei, Ordner (mit manifest.json) oder .notchplugin (zip) lesen.</summary>
    public static PluginManifest? Read(string path, out string? error)
    {
        error = null;
        try
        {
            string json;
            // The folder check comes first, so a folder is read through its manifest.json even if
            // its name ends in .json.
            if (Directory.Exists(path))
            {
                json = File.ReadAllText(Path.Combine(path, "manifest.json"));
            }
            else if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                json = File.ReadAllText(path);
            }
            else // .notchplugin / .zip → manifest.json herausholen
            {
                using ZipArchive zip = ZipFile.OpenRead(path);
                // Any path that is neither a folder nor a .json file is opened as a zip archive,
                // and an unreadable archive throws and ends up in error.
                var e = zip.GetEntry("manifest.json") ?? throw new InvalidDataException("manifest.json fehlt");
                // The entry's declared uncompressed length is checked before anything is read, so
                // an oversized manifest is rejected without loading it.
                if (e.Length > 64_000) throw new InvalidDataException("manifest.json ist zu groß");
                using var sr = new StreamReader(e.Open(), Encoding.UTF8);
                json = sr.ReadToEnd();
            }
            // Turning a null result into an exception sends it through the same catch, so callers
            // always get null plus a message in error.
            return Parse(json) ?? throw new InvalidDataException("Name, Aktionstyp (open, powershell, http) oder Ziel fehlt");
        }
        catch (Exception e) { error = e.Message; return null; }
    }

    private static PluginManifest? Parse(string json)
    {
        var m = JsonSerializer.Deserialize(json, PluginJson.Default.PluginManifest);
        if (m is null || string.IsNullOrWhiteSpace(m.Name) || m.Action is null || string.IsNullOrWhiteSpace(m.Action.Target)
            || !s_types.Contains(m.Action.Type.ToLowerInvariant()))
        {
            return null;
        }
        if (m.Action.Type.Equals("http", StringComparison.OrdinalIgnoreCase)
            && !(Uri.TryCreate(m.Action.Target, UriKind.Absolute, out var u)
                && (u.Scheme == "http" || u.Scheme == "https")))
        {
            return null;
        }
        return m;
    }

    /// <summary>In den Plugin-Ordner übernehmen (überschreibt gleichnamige).</summary>
    public static void Install(PluginManifest m)
    {
        Directory.CreateDirectory(s_dir);
        // Each character that is not a letter or digit becomes '-', so "My Tool!" gives
        // "my-tool-", which the trim reduces to "my-tool".
        string file = new(m.Name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        file = file.Trim('-');
        // A name made only of symbols leaves an empty string after trimming.
        if (file.Length is 0) file = "plugin";
        // The stem is cut to 40 characters, and a plugin whose stem matches an existing one
        // overwrites that file.
        File.WriteAllText(Path.Combine(s_dir, file[..Math.Min(40, file.Length)] + ".json"),
            JsonSerializer.Serialize(m, PluginJson.Default.PluginManifest));
    }

    /// <summary>Aus dem Plugin-Ordner entfernen (id = "custom:&lt;Dateiname&gt;").</summary>
    public static void Remove(string id)
    {
        // Failures are logged instead of thrown, so removal never interrupts the caller.
        try { File.Delete(Path.Combine(s_dir, id.Replace("custom:", "") + ".json")); }
        catch (Exception e) { Log.Warn($"Plugin entfernen: {e.Message}"); }
    }

    /// <summary>Klartext „was es tut" — für den Install-Dialog, ohne Details zu verbergen.</summary>
    public static string Describe(PluginAction a) => a.Type.ToLowerInvariant() switch
    {
        "open" => $"Öffnet: {a.Target}",
        "powershell" => $"Führt PowerShell aus: {a.Target}",
        _ => $"Sendet {(a.Method ?? "GET").ToUpperInvariant()} an {a.Target}",
    };

    /// <summary>
    /// Any type other than open or powershell takes the http branch, and exceptions come back as
    /// "Fehler: …" text instead of propagating.
    /// </summary>
    public static async Task<string> RunAsync(PluginManifest m)
    {
        PluginAction a = m.Action;
        Log.Info($"Plugin „{m.Name}“: {a.Type}");
        try
        {
            switch (a.Type.ToLowerInvariant())
            {
                case "open":
                    // Environment variables such as %USERPROFILE% are expanded, and shell
                    // execution lets the target be a program, file, folder or link.
                    Process.Start(new ProcessStartInfo(Environment.ExpandEnvironmentVariables(a.Target)) { UseShellExecute = true });
                    return "Geöffnet";
                case "powershell":
                {
                    // Windows PowerShell is started by its full path in the system folder instead
                    // of being looked up through PATH.
                    var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe")) { UseShellExecute = false, CreateNoWindow = true };
                    // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode
                    // produces, so quotes and line breaks in the command need no escaping.
                    string[] psArgs =
                    {
                        "-NoProfile", "-NonInteractive", "-EncodedCommand",
                        Convert.ToBase64String(Encoding.Unicode.GetBytes(a.Target)),
                    };
                    foreach (string s in psArgs) psi.ArgumentList.Add(s);
                    using var p = Process.Start(psi);
                    if (p is null) return "Konnte nicht starten";
                    // After 30 seconds the wait is abandoned without killing the process, which is
                    // reported as still running.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    try { await p.WaitForExitAsync(cts.Token); }
                    catch (OperationCanceledException) { return "Läuft im Hintergrund weiter"; }
                    return p.ExitCode is 0 ? "Fertig" : $"Beendet mit Fehler {p.ExitCode}";
                }
                default: // http
                {
                    // The method defaults to GET and is uppercased, so "post" is sent as POST.
                    using var req = new HttpRequestMessage(new HttpMethod((a.Method ?? "GET").ToUpperInvariant()), a.Target);
                    // A body, when present, is always sent as UTF-8 JSON whatever the method.
                    if (a.Body is not null)
                        req.Content = new StringContent(a.Body, Encoding.UTF8, "application/json");
                    using HttpResponseMessage res = await s_http.SendAsync(req);
                    // A non-success response reports its numeric status, for example "Antwort
                    // 404".
                    return res.IsSuccessStatusCode ? "Gesendet ✓" : $"Antwort {(int)res.StatusCode}";
                }
            }
        }
        catch (Exception e)
        {
            Log.Warn($"Plugin „{m.Name}“: {e.Message}");
            return "Fehler: " + e.Message;
        }
    }

    // ---- Creator-Toolkit: teilbares Plugin-Paket (.notchplugin = zip mit manifest.json) ----

    /// <summary>Plugin als konformes .notchplugin-Paket in <paramref name="folder"/>; Dateipfad.</summary>
    public static string Export(PluginManifest m, string folder)
    {
        Directory.CreateDirectory(folder);
        // Only characters that file names cannot contain are replaced, so unlike Install this
        // keeps case and spaces.
        string name = new string(m.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray()).Trim();
        string path = Path.Combine(folder, (name.Length > 0 ? name : "Plugin") + ".notchplugin");
        // If "Tool.notchplugin" exists, "Tool (2).notchplugin" is tried, then "(3)", until a free
        // name is found.
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{name} ({n}).notchplugin");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The inner using closes the entry before the archive is disposed, and UTF8Encoding(false)
        // writes no byte order mark.
        using (var sw = new StreamWriter(zip.CreateEntry("manifest.json").Open(), new UTF8Encoding(false)))
            sw.Write(JsonSerializer.Serialize(m, PluginJson.Default.PluginManifest));
        return path;
    }

    /// <summary>Vorlage „Eigene Plugins" → Vorlage.notchplugin (Format + Aktionstypen erklärt).</summary>
    public static string ExportTemplate(string folder)
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "Mein-Plugin.notchplugin");
        // The template's description text doubles as format documentation for plugin authors.
        var t = new PluginManifest("Notizblock öffnen",
            new PluginAction("open", "notepad.exe", null, null), "\uE70B", "Eigene", "Typen: open (Programm, Datei, Ordner oder https-Link), powershell (Target = Befehl), http (Target = Adresse, Method = GET/POST, Body = JSON). Glyph = Zeichen aus Segoe Fluent Icons. Datei in die Notch ziehen (Dashboard) zum Installieren.");
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"Mein-Plugin ({n}).notchplugin");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var sw = new StreamWriter(zip.CreateEntry("manifest.json").Open(), new UTF8Encoding(false)))
            sw.Write(JsonSerializer.Serialize(t, PluginJson.Default.PluginManifest));
        return path;
    }
}
