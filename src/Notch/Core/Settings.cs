using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Notch.Core;

public sealed class Settings
{
    public string DeviceName { get; set; } = Environment.MachineName;
    public bool Sounds { get; set; } = true;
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
    public DateTime WeatherLocatedAt { get; set; }

    /// <summary>Voice of Desktop Buddy's own lines, by voice name.</summary>
    public string? MochiVoice { get; set; }

    /// <summary>Set once the welcome has run (whichever way it went), so it shows
    /// once. Cleared on factory reset.</summary>
    public bool FirstRunDone { get; set; }

    // ------------------------------------------------------------------
    // Clipper de arrastrar y soltar: de dónde vienen los archivos de una
    // transferencia entrante y quién puede mandarlos sin que haya que
    // preguntar.

    /// <summary>Carpeta a la que van las transferencias. Vacío = Descargas del equipo.</summary>
    public string? ReceiveFolder { get; set; }

    /// <summary>Huellas del certificado que se han recibido en confianza, de modo que
    /// la siguiente vez no hace falta preguntar. Identifican a quién manda por su
    /// certificado, que es lo que cambia cuando alguien lo manipula.</summary>
    public List<string> TrustedDevices { get; set; } = new();

    // ------------------------------------------------------------------
    // Modo de uso diario: desde qué aplicaciones se ofrece algo y qué
    // aspecto lleva Notch.

    /// <summary>Propuestas contextuales ("Rouvrir Visual Studio", "Mettre en pause"…)
    /// según en qué aplicación está al mirar Notch.</summary>
    public bool Suggestions { get; set; } = true;

    /// <summary>Pestaña "Connexion": qué puede lanzar Notch y el mando a distancia
    /// por interruptor. OPTIN – desde fuera se controla este equipo.</summary>
    public bool Logins { get; set; }

    /// <summary>Un disco para el chat: quién ha escrito y sobre qué, aunque se
    /// reinicie el equipo o se vaya la luz. Son palabras tuyas escritas a una
    /// inteligencia artificial, por eso es decisión del Usuario y no viene de serie.
    /// Sin esta opción el chat vive solo mientras arde Notch.</summary>
    public bool ChatHistory { get; set; }

    /// <summary>"auto" sigue el tema de Windows; "light"/"dark" fuerzan uno.</summary>
    public string? Appearance { get; set; }

    // ------------------------------------------------------------------
    // Expansión lateral configurable. Las aplicaciones inscritas, en qué orden
    // van y si el panel está activado. Vacío = las que haya instaladas en
    // ESTE equipo; `SideBar` es la opción dura (con ella apagada no sale nada,
    // ni teclas, ni botones).

    /// <summary>Las aplicaciones que se ven, en orden. Vacío = las instaladas.</summary>
    public List<string> FavoriteTiles { get; set; } = new();

    /// <summary>Interruptor del panel entero.</summary>
    public bool SideBar { get; set; } = true;

    /// <summary>Lo último que se eligió en 🎵 Media, por si vuelve a abrirse.</summary>
    public string? LastMediaChoice { get; set; }

    /// <summary>Aviso cuando el micro o la cámara están en uso.</summary>
    public bool StreamSniffer { get; set; } = true;

    /// <summary>Color de "⌨️ RGB" en hexadecimal (#RRGGBB).</summary>
    public string? RgbColor { get; set; }

    /// <summary>Los widgets del panel lateral, en orden. Vacío/null = los de serie.</summary>
    public List<string> SideBarWidgets { get; set; } = ["system", "weather", "tools", "notes", "clips"];

    /// <summary>Perfiles de ratón guardados: nombre → [dpi, rate, speed, scrollLines].</summary>
    public Dictionary<string, int[]> MouseProfiles { get; set; } = new();

    /// <summary>Consejos ya enseñados (los enseña una sola vez cada uno).</summary>
    public List<string> TipsShown { get; set; } = new();

    /// <summary>Sincronización del portapapeles entre dispositivos de confianza.
    /// OPTIN: nunca en marcha sola, el gesto es pulsar. Del mismo modo que el Clipper,
    /// solo viaja entre dispositivos de confianza, los no de confianza se ignoran.</summary>
    public bool ClipSync { get; set; }

    public Dictionary<string, string>? ClipPeers { get; set; }

    /// <summary>Propuestas que se cerraron sin aceptar, con cuántas veces.</summary>
    public Dictionary<string, int> SuggestionIgnores { get; set; } = new();

    /// <summary>Aperturas del panel.</summary>
    public int Opens { get; set; }

    /// <summary>Todo lo que se ha podido llamar en transferencias entrantes, para poder
    /// volver a mandarle algo sin tener que ver cómo.</summary>
    public List<KnownDevice> KnownDevices { get; set; } = new();

    // --- persistence -----------------------------------------------------

    private static readonly string s_file = Path.Combine(Log.Dir, "settings.json");

    public static Settings Load()
    {
        try
        {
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
            File.Move(tmp, s_file, overwrite: true);
        }
        catch (Exception ex) { Log.Error("Settings speichern", ex); }
    }

    /// <summary>Elección del Usuario o, si no, la carpeta de Descargas del sistema.</summary>
    public string ResolveReceiveFolder()
    {
        if (!string.IsNullOrWhiteSpace(ReceiveFolder) && Directory.Exists(ReceiveFolder)) return ReceiveFolder!;

        // La carpeta de Descargas puede estar movida a otra unidad; el registro dice dónde está.
        var def = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders");
            if (k?.GetValue("{374DE290-123F-4565-9164-39C4925E467B}") is string v) def = Environment.ExpandEnvironmentVariables(v);
        }
        catch { }

        return def;
    }
}

/// <summary>
/// Un equipo al que se le ha mandado algo y cómo llegar a él sin que esté descubierto.
/// La huella es lo que lo reconoce; el resto es el rastro publicado cuando lo vimos.
/// </summary>
public sealed class KnownDevice
{
    public string Fingerprint { get; set; } = "";
    public string Alias { get; set; } = "";
    public string Ip { get; set; } = "";
    public int Port { get; set; } = Notch.Transfer.LocalSendService.DefaultPort;
    public string Protocol { get; set; } = "https";
    public string? DeviceType { get; set; }
    public string? DeviceModel { get; set; }
    public DateTime LastSeen { get; set; }
}
