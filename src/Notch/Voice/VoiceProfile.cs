using System.Text.Json.Serialization;

namespace Notch.Voice;

/// <summary>Eingelernte Stimme des Besitzers und Einstellungen der Sprachsteuerung (voice.json im Datenordner).</summary>
internal sealed class VoiceProfile
{
    /// <summary>Schreibweisen des Weckworts, die Whisper beim Einlernen aus der Stimme des Besitzers gehört hat.</summary>
    public List<string> WakeForms { get; set; } = [];
    /// <summary>Genaueres (größeres) Whisper-Modell für Befehle.</summary>
    public bool Accurate { get; set; } = true;
    /// <summary>Gemittelte, normierte Sprecher-Einbettung; <c>null</c>, solange keine Stimme eingelernt ist.</summary>
    public float[]? Owner { get; set; }
    /// <summary>Mindest-Ähnlichkeit zur eingelernten Stimme.</summary>
    public float Threshold { get; set; } = 0.58f;
    public DateTime Enrolled { get; set; }
    /// <summary>Hört Mochi auf „Mochi“?</summary>
    public bool Enabled { get; set; }
}

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(VoiceProfile))]
internal sealed partial class VoiceJson : JsonSerializerContext;
