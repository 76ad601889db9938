// Stellvertreter für die Konfigurationen von sherpa-onnx (NuGet org.k2fsa.sherpa.onnx, Namespace SherpaOnnx), das
// hier kein Paketregister liefert. Nur die Felder, die Notch setzt; auf Windows gilt das echte Paket (src/Notch.csproj).
namespace SherpaOnnx;

public struct FeatureConfig { public int SampleRate; public int FeatureDim; }

public struct SileroVadModelConfig
{
    public string Model; public float Threshold, MinSilenceDuration, MinSpeechDuration, MaxSpeechDuration; public int WindowSize;
}

public struct VadModelConfig { public SileroVadModelConfig SileroVad; public int SampleRate; public int NumThreads; }

public struct OfflineWhisperModelConfig { public string Encoder, Decoder, Language, Task; public int TailPaddings; }

public struct OfflineModelConfig { public OfflineWhisperModelConfig Whisper; public string Tokens; public int NumThreads; public string Provider; }

public struct OfflineRecognizerConfig { public FeatureConfig FeatConfig; public OfflineModelConfig ModelConfig; public string DecodingMethod; }

public struct OnlineTransducerModelConfig { public string Encoder, Decoder, Joiner; }

public struct OnlineModelConfig { public OnlineTransducerModelConfig Transducer; public string Tokens; public int NumThreads; public string Provider; }

public struct KeywordSpotterConfig
{
    public FeatureConfig FeatConfig; public OnlineModelConfig ModelConfig; public string KeywordsFile;
    public float KeywordsScore, KeywordsThreshold; public int MaxActivePaths, NumTrailingBlanks;
}

public struct SpeakerEmbeddingExtractorConfig { public string Model; public int NumThreads; public string Provider; }

public struct OfflineTtsVitsModelConfig { public string Model, Tokens, DataDir; }

public struct OfflineTtsSupertonicModelConfig
{
    public string DurationPredictor, TextEncoder, VectorEstimator, Vocoder, TtsJson, UnicodeIndexer, VoiceStyle;
}

public struct OfflineTtsModelConfig
{
    public OfflineTtsVitsModelConfig Vits; public OfflineTtsSupertonicModelConfig Supertonic; public int NumThreads; public string Provider;
}

public struct OfflineTtsConfig { public OfflineTtsModelConfig Model; public int MaxNumSentences; }

public class OfflineTtsGenerationConfig
{
    public float SilenceScale = 0.2f, Speed = 1f;
    public int Sid, NumSteps = 5;
    public System.Collections.Hashtable Extra = new();
}
