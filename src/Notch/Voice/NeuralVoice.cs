/*
 * Synthesises German speech with the sherpa-onnx offline TTS. It uses a VITS model in a
 * per-variant folder, or, for "supertonic-<n>" variants, a shared Supertonic model set with
 * speaker n. RenderAsync lets one call in at a time through a one-slot semaphore and runs Render
 * on the thread pool. Render builds and disposes a fresh engine per call and returns WAV bytes
 * read back from a temporary file.
 */
namespace Notch.Voice;

/// <summary>Deutsche Sherpa-ONNX-Stimmen für gesprochene Antworten.</summary>
internal static class NeuralVoice
{
    private static readonly SemaphoreSlim s_gate = new(1);
    public static string ModelDir => Path.Combine(
        AppContext.BaseDirectory, "Assets", "Voice", "Tts");

    /// <summary>
    /// Checks only the files listed here; a VITS variant counts as available once its .onnx file
    /// exists.
    /// </summary>
    public static bool Available(string variant) =>
        variant.StartsWith("supertonic-", StringComparison.Ordinal)
            ? new[] { "duration_predictor.int8.onnx", "text_encoder.int8.onnx",
                "vector_estimator.int8.onnx", "vocoder.int8.onnx",
                "tts.json", "unicode_indexer.bin", "voice.bin" }
            .All(file => File.Exists(Path.Combine(ModelDir, "supertonic", file)))
            : File.Exists(ModelPath(ModelDir, variant));

    /// <summary>
    /// Unknown variants fall back to the eva_k file name but still look in their own folder, e.g.
    /// "foo" maps to Tts/foo/de_DE-eva_k-x_low.onnx.
    /// </summary>
    private static string Name(string variant) => variant switch
    {
        "dii" => "de_DE-dii-high",
        "kerstin" => "de_DE-kerstin-low",
        _ => "de_DE-eva_k-x_low"
    };

    private static string ModelPath(string root, string variant)
        => Path.Combine(root, variant, Name(variant) + ".onnx");

    public static async Task<byte[]> RenderAsync(string text, string variant, CancellationToken ct = default)
    {
        // The wait happens before try, so a cancelled wait never releases a slot it did not take.
        await s_gate.WaitAsync(ct);
        try { return await Task.Run(() => Render(text, ModelDir, variant, ct), ct); }
        finally { s_gate.Release(); }
    }

    internal static byte[] Render(string text, string root, string variant,
                                  CancellationToken ct = default)
    {
        // Cancellation is checked only before loading and after generation; synthesis itself runs
        // to completion.
        ct.ThrowIfCancellationRequested();
        bool supertonic = variant.StartsWith("supertonic-", StringComparison.Ordinal);
        string dir = Path.Combine(root, supertonic ? "supertonic" : variant);
        var config = new SherpaOnnx.OfflineTtsConfig();
        if (supertonic)
        {
            config.Model.Supertonic.DurationPredictor = Path.Combine(dir, "duration_predictor.int8.onnx");
            config.Model.Supertonic.TextEncoder = Path.Combine(dir, "text_encoder.int8.onnx");
            config.Model.Supertonic.VectorEstimator = Path.Combine(dir, "vector_estimator.int8.onnx");
            config.Model.Supertonic.Vocoder = Path.Combine(dir, "vocoder.int8.onnx");
            config.Model.Supertonic.TtsJson = Path.Combine(dir, "tts.json");
            config.Model.Supertonic.UnicodeIndexer = Path.Combine(dir, "unicode_indexer.bin");
            config.Model.Supertonic.VoiceStyle = Path.Combine(dir, "voice.bin");
        }
        else
        {
            config.Model.Vits.Model = ModelPath(root, variant);
            config.Model.Vits.Tokens = Path.Combine(dir, "tokens.txt");
            config.Model.Vits.DataDir = Path.Combine(dir, "espeak-ng-data");
        }
        config.Model.NumThreads = 2; // Stimme rendern, nicht das Mikrofon ausbremsen
        config.Model.Provider = "cpu";
        config.MaxNumSentences = 1;

        using var tts = new SherpaOnnx.OfflineTts(config);
        var generation = new SherpaOnnx.OfflineTtsGenerationConfig
        {
            Sid = 0, Speed = .98f, SilenceScale = .6f
        };
        if (supertonic)
        {
            // The suffix is the speaker id: "supertonic-3" gives Sid 3. A non-numeric suffix
            // throws FormatException to the caller.
            generation.Sid = int.Parse(variant.AsSpan("supertonic-".Length),
                System.Globalization.CultureInfo.InvariantCulture);
            generation.NumSteps = 8;
            generation.Extra = new System.Collections.Hashtable { ["lang"] = "de" };
        }
        var audio = tts.GenerateWithConfig(text, generation,
                                           (SherpaOnnx.OfflineTtsCallbackProgressWithArg)null);
        ct.ThrowIfCancellationRequested();
        string wav = Path.Combine(Path.GetTempPath(),
                                  "notch-speech-" + Guid.NewGuid().ToString("N") + ".wav");
        // The temp file has a unique name and is deleted in finally, even when saving or reading
        // fails.
        try
        {
            if (!audio.SaveToWaveFile(wav)) throw new IOException("Sprachdatei konnte nicht erzeugt werden");
            return File.ReadAllBytes(wav);
        }
        finally { if (File.Exists(wav)) File.Delete(wav); }
    }
}
