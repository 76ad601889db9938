/*
 * Turns a stream of 16 kHz mono samples into spoken commands: Accept cuts it into 512-sample
 * windows, feeds each one to a voice activity detector and a keyword spotter, and hands every
 * finished speech segment to OnSegment. A segment opens a command only if the wake word was found
 * (by the spotter, or by transcribing with the lighter model) or a wake window is still open. When
 * an owner voiceprint is set, the segment must also match that voice. Later segments are appended
 * until a silence deadline, counted in fed samples, passes. FinishCommand then transcribes all the
 * audio with the command model and raises Command. Models load on first use, and TrimMemory
 * unloads them when idle.
 */
using System.Text.RegularExpressions;
using SherpaOnnx;

namespace Notch.Voice;

public sealed partial class VoiceEngine : IDisposable
{
    public const int Rate = 16000;
    /// <summary>
    /// One window of 512 samples is 32 ms at Rate; Accept processes only whole windows and keeps
    /// the remainder in _pending.
    /// </summary>
    private const int Window = 512;
    private readonly VoiceActivityDetector _vad;
    private SpeakerEmbeddingExtractor? _speaker;
    private long _speakerUsed;
    private readonly int _threads;
    private readonly bool _accurate;
    private OfflineRecognizer? _asr;
    private OfflineRecognizer? _fast;
    private readonly string _dir;
    private long _asrUsed, _fastUsed;

    /// <summary>Gelernte Schreibweisen des Weckworts, zusätzlich zu den im Muster eingebauten.</summary>
    public static HashSet<string> LearnedForms { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unit-length voiceprint compared by Cosine with each segment's embedding; while it is null,
    /// or RequireOwner is false, every segment counts as a perfect match with similarity 1.
    /// </summary>
    public float[]? Owner { get; set; }
    /// <summary>
    /// Minimum similarity for a segment to be taken as the owner's voice.
    /// </summary>
    public float Threshold { get; set; } = 0.58f;
    public bool RequireOwner { get; set; } = true;

    public event Action? Woke;
    public event Action<bool>? Speaking;
    public event Action<float>? Level;
    public event Action<VoiceCommand>? Command;
    public event Action<string>? Rejected;

    /// <summary>
    /// Silence allowed after the last segment before a command is finished; at 16 kHz, 350, 700 and
    /// 1200 ms are 5600, 11200 and 19200 samples.
    /// </summary>
    private const int HoldShortMs = 350, HoldMs = 700, HoldLongMs = 1_200;
    private readonly Queue<float[]> _preroll = new();
    private readonly List<float> _command = [], _pending = [];
    private int _hold = HoldMs;
    /// <summary>
    /// Tick time until which speech is taken without a wake word; 0 means no such window is open,
    /// and Speaking and Level events fire only while it is nonzero.
    /// </summary>
    private long _awaitUntil;
    public bool Awaiting => Environment.TickCount64 < _awaitUntil;
    private bool _wasSpeech;

    public VoiceEngine(string dir, int threads = 2, bool accurate = true)
    {
        _vad = new VoiceActivityDetector(new VadModelConfig
        {
            SileroVad = { Model = Path.Combine(dir, "vad.onnx"), Threshold = 0.5f,
                MinSilenceDuration = 0.85f, MinSpeechDuration = 0.2f,
                WindowSize = Window, MaxSpeechDuration = 20 },
            SampleRate = Rate, NumThreads = 1,
        }, 30);
        _threads = threads;
        _accurate = accurate;
        _dir = dir;
    }

    /// <summary>
    /// In accurate mode this picks the first model folder whose encoder exists, turbo-de before
    /// small, and falls back to "whisper"; otherwise it is always "whisper". The file checks run on
    /// every access.
    /// </summary>
    public string CommandModel => _accurate
        ? (File.Exists(Path.Combine(_dir, "whisper-turbo-de", "encoder.onnx")) ? "whisper-turbo-de" : File.Exists(Path.Combine(_dir, "whisper-small", "encoder.onnx")) ? "whisper-small" : "whisper")
        : "whisper";
    /// <summary>
    /// Records the time of use, so TrimMemory unloads the recognizer only after a minute without
    /// calls.
    /// </summary>
    private OfflineRecognizer Asr() { _asrUsed = Environment.TickCount64; return _asr ??= Load(CommandModel); }
    private string WakeModel => _accurate && File.Exists(Path.Combine(_dir, "whisper-small", "encoder.onnx"))
        ? "whisper-small" : "whisper";
    private OfflineRecognizer Fast()
    {
        // When both names resolve to the same folder, the command recognizer is shared and only
        // one copy is loaded.
        if (CommandModel == WakeModel) return Asr();
        _fastUsed = Environment.TickCount64;
        return _fast ??= Load(WakeModel);
    }

    // turbo-de hat ein anderes Mel-Filter (128 statt 80) — mit dem falschen Wert erkennt
    // das Modell schweigend nichts, weil die Merkmale nicht zu dem passen, worauf es trainiert war.
    private OfflineRecognizer Load(string model)
    {
        // Recognizers use half the processor count clamped to 2..8 (12 cores give 6, 2 cores give
        // 2); the constructor's thread count is used only by the speaker extractor.
        var config = new OfflineRecognizerConfig
        {
            FeatConfig = { SampleRate = Rate, FeatureDim = model == "whisper-turbo-de" ? 128 : 80 },
            ModelConfig =
            {
                Whisper = { Encoder = Path.Combine(_dir, model, "encoder.onnx"), Decoder = Path.Combine(_dir, model, "decoder.onnx"),
                    Language = "de", Task = "transcribe", TailPaddings = -1 },
                Tokens = Path.Combine(_dir, model, "tokens.txt"),
                NumThreads = Math.Clamp(Environment.ProcessorCount / 2, 2, 8), Provider = "cpu",
            },
            DecodingMethod = "greedy_search",
        };
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var recognizer = new OfflineRecognizer(config);
        Core.Log.Info($"Spracherkennung geladen: {model} ({sw.ElapsedMilliseconds} ms)");
        return recognizer;
    }

    private KeywordSpotter? _kws;
    private OnlineStream? _kwsStream;
    private bool _kwsHit, _kwsFailed;
    private int _kwsTail;
    private long _commandDeadline;
    /// <summary>
    /// Running count of fed samples; command deadlines are compared against it, so they follow the
    /// audio fed in, not wall time.
    /// </summary>
    private long _samples;
    private float _commandSim;
    /// <summary>
    /// NeedsWake marks a command opened by the spotter alone, whose final transcript must then
    /// confirm the wake word; WakeOnly marks a segment that held nothing but the wake word.
    /// </summary>
    private bool _commandNeedsWake, _commandWakeOnly;
    private int _commandWakeWords;

    private KeywordSpotter? Kws()
    {
        // A cached spotter or an earlier failure returns at once, so a failed load is never
        // retried.
        if (_kws != null || _kwsFailed) return _kws;
        try
        {
            var dir = Path.Combine(_dir, "kws");
            if (!File.Exists(Path.Combine(dir, "encoder.onnx")))
            {
                // Ohne das Modell bleibt es bei der Transkription —
                // die Suche nie wieder zu versuchen, spart das erneute Prüfen je Abschnitt.
                _kwsFailed = true;
                return null;
            }
            _kws = new KeywordSpotter(new KeywordSpotterConfig
            {
                FeatConfig = { SampleRate = Rate, FeatureDim = 80 },
                ModelConfig =
                {
                    Transducer = { Encoder = Path.Combine(dir, "encoder.onnx"),
                        Decoder = Path.Combine(dir, "decoder.onnx"), Joiner = Path.Combine(dir, "joiner.onnx") },
                    Tokens = Path.Combine(dir, "tokens.txt"), NumThreads = 1, Provider = "cpu",
                },
                KeywordsFile = Path.Combine(dir, "keywords.txt"), KeywordsScore = 1.5f,
                KeywordsThreshold = 0.20f,
                MaxActivePaths = 4, NumTrailingBlanks = 1,
            });
            _kwsStream = _kws.CreateStream();
        }
        catch (Exception e)
        {
            _kwsFailed = true;
            Core.Log.Warn("Weckwort-Modell: " + e.Message);
        }
        return _kws;
    }

    /// <summary>
    /// Unloads recognizers idle for 60 s and the speaker extractor idle for 120 s; the next Asr,
    /// Fast or Embed call loads them again.
    /// </summary>
    public void TrimMemory()
    {
        long now = Environment.TickCount64;
        if (_asr != null && now - _asrUsed >= 60_000) { _asr.Dispose(); _asr = null; }
        if (_fast != null && now - _fastUsed >= 60_000) { _fast.Dispose(); _fast = null; }
        if (_speaker != null && now - _speakerUsed >= 120_000) { _speaker.Dispose(); _speaker = null; }
    }

    public void Preload() => Asr();
    /// <summary>
    /// Creates the extractor on first use and returns its embedding scaled to unit length, so
    /// Cosine on two results is their cosine similarity.
    /// </summary>
    public float[] Embed(float[] samples)
    {
        _speakerUsed = Environment.TickCount64;
        _speaker ??= new SpeakerEmbeddingExtractor(new() { Model = Path.Combine(_dir, "speaker.onnx"), NumThreads = _threads, Provider = "cpu" });
        using var s = _speaker.CreateStream();
        s.AcceptWaveform(Rate, samples);
        s.InputFinished();
        return Normalize(_speaker.Compute(s));
    }

    /// <summary>
    /// Divides by the Euclidean norm, so (3, 4) becomes (0.6, 0.8); an all-zero vector is returned
    /// unchanged.
    /// </summary>
    public static float[] Normalize(float[] v)
    {
        double n = Math.Sqrt(v.Sum(x => (double)x * x));
        return n <= 0 ? v : [.. v.Select(x => (float)(x / n))];
    }

    /// <summary>
    /// A plain dot product over the shorter length; it equals cosine similarity only for unit
    /// vectors such as those Normalize returns.
    /// </summary>
    public static float Cosine(float[] a, float[] b)
    {
        double s = 0;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) s += a[i] * b[i];
        return (float)s;
    }

    public string Transcribe(float[] audio) => Decode(Fast(), audio);
    public string TranscribeCommand(float[] audio) => Decode(Asr(), audio);

    /// <summary>
    /// Each call uses a fresh stream, decodes the whole clip at once and returns the trimmed text.
    /// </summary>
    private static string Decode(OfflineRecognizer asr, float[] audio)
    {
        using var s = asr.CreateStream();
        s.AcceptWaveform(Rate, audio);
        asr.Decode(s);
        return s.Result.Text.Trim();
    }

    private void FeedKeyword(float[] w, bool speech)
    {
        // Vor dem Sprachbeginn hält ein kurzer Vorlauf die letzten Fenster bereit, damit der Anfang
        // des Weckworts nicht fehlt; nach der Sprache läuft die Suche noch kurz weiter, damit die
        // letzte Silbe noch ankommt.
        bool start = speech && _kwsTail == 0;
        // Any speech window rearms the tail to 16 windows, so after speech ends, 15 more silent
        // windows (about half a second) still reach the spotter.
        if (speech) _kwsTail = 16;
        else if (_kwsTail > 0) _kwsTail--;
        // Outside speech and its tail, the window only enters the preroll, which keeps the last 10
        // windows (320 ms).
        if (_kwsTail == 0 && !speech)
        {
            _preroll.Enqueue(w);
            if (_preroll.Count > 10) _preroll.Dequeue();
            return;
        }
        var kws = Kws();
        if (kws == null || _kwsStream == null) return;
        // The preroll is flushed in order only on the first speech window after the tail has run
        // out, before the current window.
        if (start) while (_preroll.Count > 0) _kwsStream.AcceptWaveform(Rate, _preroll.Dequeue());
        _kwsStream.AcceptWaveform(Rate, w);
        while (kws.IsReady(_kwsStream))
        {
            kws.Decode(_kwsStream);
            // A hit stays latched in _kwsHit until the next segment reads it, and the stream is
            // reset after each hit.
            if (!string.IsNullOrEmpty(kws.GetResult(_kwsStream).Keyword))
            {
                _kwsHit = true;
                kws.Reset(_kwsStream);
            }
        }
    }

    /// <summary>
    /// Samples gather in _pending until a whole window is available; any leftover waits for the
    /// next call.
    /// </summary>
    public void Accept(ReadOnlySpan<float> samples)
    {
        foreach (var s in samples) _pending.Add(s);
        while (_pending.Count >= Window)
        {
            var w = _pending.GetRange(0, Window).ToArray();
            _pending.RemoveRange(0, Window);
            _vad.AcceptWaveform(w);
            _samples += Window;
            // FeedKeyword runs before segments are popped, so a keyword found in the window that
            // closes a segment already counts for that segment.
            FeedKeyword(w, _vad.IsSpeechDetected());
            if (_awaitUntil != 0)
            {
                bool now = _vad.IsSpeechDetected();
                // While awaiting, each speech window moves the end of the window to 12 s from now.
                if (now) _awaitUntil = Environment.TickCount64 + 12_000;
                if (now != _wasSpeech) { _wasSpeech = now; Speaking?.Invoke(now); }
                float m = 0;
                foreach (var s in w) m = Math.Max(m, Math.Abs(s));
                // Level is the window's peak amplitude times three, capped at 1: a peak of 0.2
                // reports 0.6, and a peak of 0.4 reports 1.
                Level?.Invoke(Math.Min(1f, m * 3f));
            }
            while (!_vad.IsEmpty())
            {
                var seg = _vad.Front().Samples;
                _vad.Pop();
                OnSegment(seg);
            }
            // Eine noch offene Folge muss nicht erst mit dem nächsten Ton enden: verstreicht ihre Frist in Stille, ist sie fertig
            if (_command.Count > 0 && _samples >= _commandDeadline && !_vad.IsSpeechDetected()) FinishCommand();
        }
    }

    /// <summary>Dauert ein eingeräumtes Rufen ohne Sprache länger als die Bedienfrist an, endet es.</summary>
    public bool CheckTimeout()
    {
        // Returns true once per expired window and then clears _awaitUntil, so later calls return
        // false until a new window opens; ongoing speech or an open command postpones it.
        if (_awaitUntil == 0 || Awaiting || _vad.IsSpeechDetected() || _command.Count > 0) return false;
        _awaitUntil = 0;
        return true;
    }

    private void OnSegment(float[] seg)
    {
        // Every segment consumes the keyword flag, even one dropped below, so a hit never carries
        // over to a later segment.
        bool kwsFlag = _kwsHit;
        _kwsHit = false;
        // Segments shorter than 0.3 s (4800 samples) are ignored.
        if (seg.Length < Rate * 0.3) return;
        float sim = 1f;
        if (RequireOwner && Owner != null)
        {
            // Only the first 3 s (48000 samples) are embedded, so a long segment costs no more
            // than a 3 s one.
            sim = Cosine(Embed(seg.Length > Rate * 3 ? seg[..(Rate * 3)] : seg), Owner);
            if (sim < Threshold)
            {
                // A foreign voice is reported only while a command is expected or being collected;
                // otherwise it is dropped silently.
                if (Awaiting || _command.Count > 0) Rejected?.Invoke($"fremde Stimme ({sim:0.00})");
                return;
            }
        }
        // Eine geöffnete Folge nimmt jeden weiteren Abschnitt mit auf.
        if (_command.Count > 0)
        {
            _commandWakeOnly = false;
            _hold = HoldMs;
            _command.AddRange(new float[Rate / 5]); // Pause dazwischen, damit die Wörter nicht zusammenfallen
            _command.AddRange(seg);
            // Each appended segment restarts the default 700 ms hold, counted from the current
            // sample position.
            _commandDeadline = _samples + _hold * Rate / 1000;
            return;
        }
        bool awaiting = Awaiting;
        int wakeWords = 0;
        bool shortHold = false;
        // With no open window and no spotter hit, the segment is transcribed with the lighter
        // model and must start with the wake word; otherwise that transcription is skipped and the
        // default hold applies.
        if (!awaiting && !kwsFlag)
        {
            string text = Transcribe(seg);
            if (!HasWakeWord(text)) return;
            string rest = StripWakeWord(text);
            // Counts the words taken by the wake word: a greeting plus wake word followed by three
            // words gives 5 and 3, so 2; FinishCommand drops that many if its transcript loses the
            // wake word.
            wakeWords = Words(text) - Words(rest);
            shortHold = rest.Length < 2;
            // A bare wake word holds for 350 ms, a rest of one or two words gets 1200 ms to
            // continue, and longer rests hold for 350 ms.
            _hold = shortHold ? HoldShortMs : (Words(rest) <= 2 ? HoldLongMs : HoldShortMs);
        }
        else _hold = HoldMs;
        // Woke fires only when the wake word opened the command, not when the segment falls inside
        // an open window.
        if (!awaiting) Woke?.Invoke();
        _awaitUntil = 0;
        _commandSim = sim;
        _commandNeedsWake = kwsFlag && !awaiting;
        _commandWakeWords = wakeWords;
        _commandWakeOnly = shortHold;
        _command.AddRange(seg);
        _commandDeadline = _samples + _hold * Rate / 1000;
        // Loads the command recognizer now, so FinishCommand does not pay the load time.
        Preload();
    }

    private void FinishCommand()
    {
        // The buffer is copied and cleared first, so the command is closed whether or not it is
        // accepted below.
        var audio = _command.ToArray();
        _command.Clear();
        if (_commandWakeOnly)
        {
            // Nur das Weckwort gesprochen — weiter auf den Befehl warten.
            _awaitUntil = Environment.TickCount64 + 12_000;
            return;
        }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        string text = TranscribeCommand(audio);
        sw.Stop();
        bool named = HasWakeWord(text);
        // A command opened only by the spotter is dropped when the command transcript has no wake
        // word, and no wait is reopened.
        if (_commandNeedsWake && !named)
        {
            Core.Log.Info("Weckwort nicht bestätigt: „" + text + "“");
            return;
        }
        // Without a wake word in this transcript, the number of words counted as the wake word at
        // opening is dropped by position instead.
        string rest = named ? StripWakeWord(text) : DropWords(text, _commandWakeWords).Trim(' ', ',', '.', '!', '?', '-');
        // Fewer than two characters left means no command was said, so a 12 s wait for one opens.
        if (rest.Length < 2) { _awaitUntil = Environment.TickCount64 + 12_000; return; }
        char up = char.ToUpper(rest[0]);
        Command?.Invoke(new VoiceCommand(up + rest[1..], text, _commandSim, sw.Elapsed.TotalMilliseconds));
    }

    // Das Modell schreibt das Weckwort unterschiedlich — gelernte Schreibweisen ergänzen die bekannten Formen.
    [GeneratedRegex(@"^\s*(?:(?:hey|hi|hallo|he|ey|ok|okay|na)[\s,]+)?(m[aoöuä]r?h?(?:t?sch|ch|sh|tch|c|k{1,2}|g|ts|tz|z|x|j)(?:i|ie|y|ee|e)h?|mochi)\b[\s,.!:;?-]*", RegexOptions.IgnoreCase)]
    private static partial Regex WakeRx();
    /// <summary>
    /// True if the built-in pattern matches at the start, or if a learned spelling begins the text.
    /// </summary>
    public static bool HasWakeWord(string text) => WakeRx().IsMatch(text) || LearnedPrefix(text) > 0;

    /// <summary>
    /// Returns how many characters the optional greeting and the learned word take, including
    /// trimmed leading whitespace, or 0. Forms of five or more letters allow one edit and shorter
    /// ones must match exactly, so a six-letter form also accepts a word with one letter changed.
    /// </summary>
    private static int LearnedPrefix(string text)
    {
        string rest = text.TrimStart();
        var m = System.Text.RegularExpressions.Regex.Match(rest,
            @"^((?:hey|hi|hallo|he|ey)[\s,]+)?([\p{L}]+)", RegexOptions.IgnoreCase);
        if (!m.Success) return 0;
        string word = m.Groups[2].Value;
        foreach (var taught in LearnedForms)
            // Kurze Wörter, die sonst in gewöhnlichem Deutsch vorkommen, erhalten keinen Spielraum —
            // sie wären der ganze Wortschatz.
            if (Levenshtein(word.ToLowerInvariant(), taught.ToLowerInvariant()) <= (taught.Length >= 5 ? 1 : 0))
                return m.Length + (text.Length - rest.Length);
        return 0;
    }

    /// <summary>
    /// Returns the first letter run after an optional greeting, so "Hey, Foo bar" gives "Foo"; it
    /// returns null if no letter follows.
    /// </summary>
    public static string? FirstWord(string text)
    {
        var m = System.Text.RegularExpressions.Regex.Match(text.TrimStart(),
            @"^(?:(?:hey|hi|hallo|he|ey)[\s,]+)?([\p{L}]+)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Edit-distance table in which d[i,j] is the cost of turning the first i characters of a into
    /// the first j of b; "ab" against "acb" gives 1.
    /// </summary>
    private static int Levenshtein(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }

    /// <summary>
    /// Words are runs of letters or digits, so punctuation is not counted.
    /// </summary>
    private static int Words(string t) => Regex.Matches(t, @"[\p{L}\p{N}]+").Count;

    private static string DropWords(string t, int n)
    {
        if (n <= 0) return t;
        var ms = Regex.Matches(t, @"[\p{L}\p{N}]+");
        // Returns t from its n-th word on: n = 2 on "a, b c d" returns "c d", and n at or beyond
        // the word count returns "".
        return n < ms.Count ? t[ms[n].Index..] : "";
    }

    /// <summary>
    /// The built-in pattern is tried before learned forms. Its match takes in trailing punctuation,
    /// so the cut lands on the command text, which is then trimmed and capitalized.
    /// </summary>
    public static string StripWakeWord(string raw)
    {
        string t = raw.Trim();
        var m = WakeRx().Match(t);
        if (m.Success) t = t[m.Length..];
        else
        {
            int n = LearnedPrefix(t);
            if (n > 0) t = t[n..];
        }
        t = t.Trim(' ', ',', '.', '!', '?', '-');
        return t.Length == 0 ? "" : char.ToUpper(t[0]) + t[1..];
    }

    /// <summary>
    /// The spotter's stream is disposed before the spotter that created it.
    /// </summary>
    public void Dispose()
    {
        _vad.Dispose();
        _speaker?.Dispose();
        _asr?.Dispose();
        _fast?.Dispose();
        _kwsStream?.Dispose();
        _kws?.Dispose();
    }
}
