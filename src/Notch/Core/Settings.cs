using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Notch.Core;

/// <summary>
/// Properties missing from settings.json keep the defaults set here.
/// </summary>
public sealed class Settings
{
    /// <summary>
    /// Defaults to the computer's name until the user sets one.
    /// </summary>
    public string DeviceName { get; set; } = Environment.MachineName;
    public bool Sounds { get; set; } = true;
    /// <summary>
    /// 1.0 means no scaling.
    /// </summary>
    public double ScaleCompact { get; set; } = 1.0;
    public double ScaleExpanded { get; set; } = 1.0;
    public double ScaleActivity { get; set; } = 1.0;
    public double ScaleMochi { get; set; } = 1.0;

    /// <summary>API keys for the chat providers, keyed by provider id.</summary>
    public Dictionary<string, string> AiKeys { get; set; } = new();

    /// <summary>Per-mascot sound switches, overriding whatever the active mascot ships.</summary>
    public List<string> MutedSounds { get; set; } = new();

    public bool Autostart { get; set; }
    public bool HideInGames { get; set; } = true;
    public bool ReserveTop { get; set; }
    public bool Dodge { get; set; } = true;
    public bool Popcorn { get; set; } = true;
    public bool ExplorerMenu { get; set; } = true;
    public bool HideInScreenshots { get; set; } = true;

    /// <summary>Ein angepinntes Fenster ist gerade per Mausrad durchsichtig (Zustand von WindowPins, nicht gespeichert).</summary>
    [JsonIgnore] public bool TintPinned => Notch.Shell.WindowPins.Tinted;

    // Weather. Location is remembered after the first fix so the pill does not
    // ask the OS (and Windows does not re-prompt) on every expand.
    public double? WeatherLat { get; set; }
    public double? WeatherLon { get; set; }
    /// <summary>
    /// Latitude and longitude stay null until the first fix. This records when that fix was taken.
    /// </summary>
    public DateTime WeatherLocatedAt { get; set; }

    /// <summary>Voice of Mochi's own lines, by voice name.</summary>
    public string? MochiVoice { get; set; }

    /// <summary>Set once the welcome has run (whichever way it went), so it shows
    /// once. Cleared on factory reset.</summary>
    public bool FirstRunDone { get; set; }

    // ------------------------------------------------------------------
    // Empfang über LocalSend: wohin die Dateien einer eingehenden
    // Übertragung gehen und wer sie schicken darf, ohne dass gefragt
    // werden muss.

    /// <summary>Ordner für empfangene Übertragungen. Leer = Downloads des Rechners.</summary>
    public string? ReceiveFolder { get; set; }

    /// <summary>Zertifikats-Fingerabdrücke, denen beim Empfang vertraut wurde, damit
    /// beim nächsten Mal nicht gefragt werden muss. Sie erkennen den Absender an seinem
    /// Zertifikat, das sich ändert, wenn jemand es manipuliert.</summary>
    public List<string> TrustedDevices { get; set; } = new();

    // ------------------------------------------------------------------
    // Alltag: in welchen Apps etwas angeboten wird und wie Notch
    // aussieht.

    /// <summary>Vorschläge je nach Lage ("Visual Studio wieder öffnen", "Pausieren"…),
    /// je nachdem, in welcher App man beim Blick auf Notch ist.</summary>
    public bool Suggestions { get; set; } = true;

    /// <summary>Login-Erkennung: Anmeldemasken erkennen und gespeicherte Logins
    /// anbieten. Nur eingeschaltet (opt-in).</summary>
    public bool Logins { get; set; }

    /// <summary>Chatverlauf auf der Platte: wer was geschrieben hat, auch wenn der
    /// Rechner neu startet oder der Strom ausfällt. Es sind eigene Worte an eine
    /// künstliche Intelligenz, darum entscheidet der Benutzer, ab Werk ist es aus.
    /// Ohne diese Einstellung lebt der Chat nur, solange Notch läuft.</summary>
    public bool ChatHistory { get; set; }

    /// <summary>"auto" folgt dem Windows-Design; "light"/"dark" erzwingen eines.</summary>
    public string? Appearance { get; set; }

    // ------------------------------------------------------------------
    // Einstellbare Seitenleiste: die eingetragenen Apps, ihre Reihenfolge
    // und ob die Leiste an ist. Leer = die auf DIESEM Rechner installierten;
    // `SideBar` ist der harte Schalter (aus: nichts erscheint, weder Tasten
    // noch Knöpfe).

    /// <summary>Die sichtbaren Apps, in Reihenfolge. Leer = die installierten.</summary>
    public List<string> FavoriteTiles { get; set; } = new();

    /// <summary>Schalter für die ganze Leiste.</summary>
    public bool SideBar { get; set; } = true;

    /// <summary>Die letzte Wahl in 🎵 Medien, falls es wieder geöffnet wird.</summary>
    public string? LastMediaChoice { get; set; }

    /// <summary>Hinweis, wenn Mikrofon oder Kamera in Benutzung sind.</summary>
    public bool StreamSniffer { get; set; } = true;

    /// <summary>Farbe von "⌨️ RGB" als Hex (#RRGGBB).</summary>
    public string? RgbColor { get; set; }

    /// <summary>Die Widgets der Seitenleiste, in Reihenfolge. Leer/null = die ab Werk.</summary>
    public List<string> SideBarWidgets { get; set; } = ["system", "weather", "tools", "notes", "clips"];

    /// <summary>Gespeicherte Maus-Profile: Name → [dpi, rate, speed, scrollLines].</summary>
    public Dictionary<string, int[]> MouseProfiles { get; set; } = new();

    /// <summary>Schon gezeigte Tipps (jeder wird nur einmal gezeigt).</summary>
    public List<string> TipsShown { get; set; } = new();

    /// <summary>Zwischenablage-Abgleich zwischen vertrauten Geräten.
    /// Opt-in: läuft nie von selbst, man schaltet ihn ein. Wie beim Empfang über LocalSend
    /// geht er nur zwischen vertrauten Geräten, andere werden übergangen.</summary>
    public bool ClipSync { get; set; }

    public Dictionary<string, string>? ClipPeers { get; set; }

    /// <summary>Vorschläge, die ohne Annahme geschlossen wurden, mit Anzahl.</summary>
    public Dictionary<string, int> SuggestionIgnores { get; set; } = new();

    /// <summary>Wie oft die Notch geöffnet wurde.</summary>
    public int Opens { get; set; }

    /// <summary>Alle Geräte, die bei eingehenden Übertragungen erreichbar waren, damit man
    /// ihnen wieder etwas schicken kann, ohne nachzusehen wie.</summary>
    public List<KnownDevice> KnownDevices { get; set; } = new();

    // --- persistence -----------------------------------------------------

    private static readonly string s_file = Path.Combine(Log.Dir, "settings.json");

    public static Settings Load()
    {
        try
        {
            // If the file is missing, contains JSON null, or fails to parse, the defaults are
            // used. There are no backups as with Memory, and the next Save replaces the file.
            if (File.Exists(s_file))
                return JsonSerializer.Deserialize(File.ReadAllText(s_file), SettingsJson.Default.Settings) ?? new();
        }
        catch (Exception ex) { Log.Error("Settings laden", ex); }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Log.Dir);
            // Write-then-rename so a crash mid-write can never leave half a file.
            var tmp = s_file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, SettingsJson.Default.Settings));
            // Overwriting replaces the old file in one step. The temporary file sits in the same
            // folder, so the rename stays on one volume.
            File.Move(tmp, s_file, overwrite: true);
        }
        catch (Exception ex) { Log.Error("Settings speichern", ex); }
    }

    /// <summary>Die Wahl des Benutzers, sonst der Downloads-Ordner des Systems.</summary>
    public string ResolveReceiveFolder()
    {
        // The chosen folder counts only if it still exists. Otherwise the fallback below is used.
        if (!string.IsNullOrWhiteSpace(ReceiveFolder) && Directory.Exists(ReceiveFolder)) return ReceiveFolder!;

        // Der Downloads-Ordner kann auf ein anderes Laufwerk verschoben sein; die Registry sagt, wo er liegt.
        var def = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders");
            // The registry value may contain variables such as %USERPROFILE%, so they are
            // expanded. If the value is missing or reading fails, the profile's Downloads folder
            // is used.
            if (k?.GetValue("{374DE290-123F-4565-9164-39C4925E467B}") is string v) def = Environment.ExpandEnvironmentVariables(v);
        }
        catch { }

        return def;
    }
}

/// <summary>
/// Ein Gerät, dem etwas geschickt wurde, und wie man es erreicht, ohne dass es gefunden ist.
/// Der Fingerabdruck erkennt es; der Rest ist, was es bei der letzten Sichtung veröffentlicht hat.
/// </summary>
public sealed class KnownDevice
{
    /// <summary>
    /// Empty until filled from the device's last sighting. LastSeen stays DateTime.MinValue until
    /// then.
    /// </summary>
    public string Fingerprint { get; set; } = "";
    public string Alias { get; set; } = "";
    public string Ip { get; set; } = "";
    public int Port { get; set; } = Notch.Transfer.LocalSendService.DefaultPort;
    /// <summary>
    /// The defaults are https on LocalSendService's default port, for when the device did not
    /// publish them.
    /// </summary>
    public string Protocol { get; set; } = "https";
    public string? DeviceType { get; set; }
    public string? DeviceModel { get; set; }
    public DateTime LastSeen { get; set; }
}
