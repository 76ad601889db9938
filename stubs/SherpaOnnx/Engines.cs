// Stellvertreter für die Sprach-Engines von sherpa-onnx (NuGet org.k2fsa.sherpa.onnx, Namespace SherpaOnnx): Sprach-
// erkennung, Weckwort, Sprechererkennung und Sprachausgabe laufen dort in nativen ONNX-Modellen, die es hier nicht gibt.
// Ohne Engine wirft jeder Konstruktor (fehlt die Modelldatei, als FileNotFoundException) – wie ein Modell, das sich
// nicht laden lässt; Notch nimmt dann seinen eigenen Weg ohne Sprachmodelle. Es gibt keine erfundenen Ergebnisse.
// Auf Windows gilt das echte Paket (src/Notch.csproj).
namespace SherpaOnnx;

internal static class Engine
{
    /// <summary>Der Fehler, mit dem sich hier kein Modell laden lässt.</summary>
    public static Exception Missing(string model) => File.Exists(model)
        ? new PlatformNotSupportedException("sherpa-onnx ist hier nicht vorhanden: " + model)
        : new FileNotFoundException("Sprachmodell fehlt: " + model, model);
}

public sealed class SpeechSegment { public float[] Samples = []; }

public sealed class VoiceActivityDetector : IDisposable
{
    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds) => throw Engine.Missing(config.SileroVad.Model);
    public void AcceptWaveform(float[] samples) { }
    public bool IsSpeechDetected() => false;
    public bool IsEmpty() => true;
    public SpeechSegment Front() => throw new InvalidOperationException("Keine Sprachabschnitte");
    public void Pop() { }
    public void Dispose() { }
}

public sealed class OfflineRecognizerResult { public string Text = ""; }

public sealed class OfflineStream : IDisposable
{
    public void AcceptWaveform(int sampleRate, float[] samples) { }
    public OfflineRecognizerResult Result { get; } = new();
    public void Dispose() { }
}

public sealed class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config) => throw Engine.Missing(config.ModelConfig.Whisper.Encoder);
    public OfflineStream CreateStream() => new();
    public void Decode(OfflineStream stream) { }
    public void Dispose() { }
}

public sealed class OnlineStream : IDisposable
{
    public void AcceptWaveform(int sampleRate, float[] samples) { }
    public void InputFinished() { }
    public void Dispose() { }
}

public sealed class KeywordResult { public string Keyword = ""; }

public sealed class KeywordSpotter : IDisposable
{
    public KeywordSpotter(KeywordSpotterConfig config) => throw Engine.Missing(config.ModelConfig.Transducer.Encoder);
    public OnlineStream CreateStream() => new();
    public bool IsReady(OnlineStream stream) => false;
    public void Decode(OnlineStream stream) { }
    public KeywordResult GetResult(OnlineStream stream) => new();
    public void Reset(OnlineStream stream) { }
    public void Dispose() { }
}

public sealed class SpeakerEmbeddingExtractor : IDisposable
{
    public SpeakerEmbeddingExtractor(SpeakerEmbeddingExtractorConfig config) => throw Engine.Missing(config.Model);
    public OnlineStream CreateStream() => new();
    public float[] Compute(OnlineStream stream) => [];
    public void Dispose() { }
}

public delegate int OfflineTtsCallbackProgressWithArg(IntPtr samples, int n, float progress, IntPtr arg);

public sealed class OfflineTtsGeneratedAudio
{
    public bool SaveToWaveFile(string filename) => false;
}

public sealed class OfflineTts : IDisposable
{
    public OfflineTts(OfflineTtsConfig config) => throw Engine.Missing(
        config.Model.Vits.Model is { Length: > 0 } vits ? vits : config.Model.Supertonic.Vocoder);
    public OfflineTtsGeneratedAudio GenerateWithConfig(string text, OfflineTtsGenerationConfig config,
        OfflineTtsCallbackProgressWithArg callback) => new();
    public void Dispose() { }
}
