/*
 * Runs a wake-word listener. A worker thread records microphone audio through winmm, converts the
 * 16-bit PCM chunks to floats and passes them through a bounded queue to a recognizer thread that
 * feeds a VoiceEngine, whose events are re-raised on the UI dispatcher. Start, Stop and the
 * worker's own exit coordinate through the _lifecycle lock, so a Start that arrives while the old
 * worker is still shutting down is replayed once that worker ends. While an enrollment sink is
 * set, chunks bypass recognition and are cut into sentences that are transcribed and reported to
 * the UI. FinishEnroll turns the collected samples into the owner embedding, threshold and wake
 * forms saved in voice.json. The recognizer, FinishEnroll and the worker's disposal all touch the
 * engine under _engineGate.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace Notch.Voice;

/// <summary>Always-on voice trigger service for the local "Mochi" wake word. Audio is captured on a background
/// thread and recognized on a second one; all events are raised on the UI thread.</summary>
internal sealed class VoiceService : IDisposable
{
    #region native types
    /// <summary>
    /// Mirrors the native wave format block field by field; the sequential layout keeps the field
    /// order that waveInOpen reads through the pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    /// <summary>
    /// Mirrors the native buffer header. The driver writes dwBytesRecorded and dwFlags into this
    /// memory while recording, so instances live in native memory rather than on the managed heap.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR
    {
        public IntPtr lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public IntPtr dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public IntPtr lpNext;
        public IntPtr reserved;
    }

    [DllImport("winmm.dll")]
    private static extern unsafe int waveInOpen(out IntPtr h, uint dev, WAVEFORMATEX* fmt, IntPtr cb, IntPtr inst, uint flags);
    [DllImport("winmm.dll")]
    private static extern unsafe int waveInPrepareHeader(IntPtr h, WAVEHDR* hdr, uint size);
    [DllImport("winmm.dll")]
    private static extern unsafe int waveInUnprepareHeader(IntPtr h, WAVEHDR* hdr, uint size);
    [DllImport("winmm.dll")]
    private static extern unsafe int waveInAddBuffer(IntPtr h, WAVEHDR* hdr, uint size);
    [DllImport("winmm.dll")] private static extern int waveInStart(IntPtr h);
    [DllImport("winmm.dll")] private static extern int waveInReset(IntPtr h);
    [DllImport("winmm.dll")] private static extern int waveInClose(IntPtr h);
    #endregion

    /// <summary>
    /// Load and Save both use this profile path, which sits in the log directory.
    /// </summary>
    private static readonly string s_file = Path.Combine(Core.Log.Dir, "voice.json");
    /// <summary>
    /// FinishEnroll never adopts these first words as wake forms; the comparison ignores case, like
    /// the duplicate check there.
    /// </summary>
    private static readonly HashSet<string> s_common = new(StringComparer.OrdinalIgnoreCase)
    {
        "mach","mache","machen","mich","mir","noch","doch","möchte","musst","mein","meine","mal","also","okay",
        "hallo","nicht","dass","dann","auch","aber","oder","wie","was","wann","wo","warum","bitte",
        "stell","stelle","erinnere","merk","merke","schick","spiel","timer",
    };

    private readonly DispatcherQueue _ui;
    private readonly object _lifecycle = new();
    private readonly object _engineGate = new();
    private VoiceEngine? _engine;
    private Thread? _thread;
    private volatile bool _run;
    private bool _restart;       // Start was called while the worker was still shutting down: restart it afterwards
    /// <summary>
    /// BeginEnroll sets this on the UI thread and Process consumes it on the recognizer thread, so
    /// only the thread that fills the sentence buffer and counters ever clears them.
    /// </summary>
    private volatile bool _enrollReset;
    /// <summary>
    /// Each BeginEnroll and CancelEnroll increments this; sentence callbacks and FinishEnroll
    /// compare it to drop results from an earlier session.
    /// </summary>
    private int _enrollGeneration;
    private long _suppressUntil; // audio arriving before this tick count is dropped
    private Action<float[], string>? _enrollSink;
    private readonly List<float> _enrollBuf = new();
    private int _enrollSilence, _enrollSpeech;

    public static string ModelDir => Path.Combine(AppContext.BaseDirectory, "Assets", "Voice");
    /// <summary>
    /// Checks only these two model files; Start refuses to run without them.
    /// </summary>
    public static bool ModelsPresent =>
        File.Exists(Path.Combine(ModelDir, "whisper", "encoder.onnx")) &&
        File.Exists(Path.Combine(ModelDir, "speaker.onnx"));

    public VoiceProfile Profile { get; private set; }
    public bool Running => _run;

    public event Action? Woke;
    public event Action<bool>? Speaking;
    public event Action<float>? Level;
    public event Action<VoiceCommand>? Command;
    public event Action<string>? Rejected;
    public event Action? ListenTimeout;
    public event Action<string>? Faulted;

    public void SuppressFor(TimeSpan duration)
    {
        // Stores an absolute deadline in milliseconds, and the recognizer drops every chunk that
        // arrives before it. For example, SuppressFor(2 s) at tick 10000 drops chunks until tick
        // 12000. Interlocked keeps the 64-bit write whole against the recognizer's
        // Interlocked.Read.
        Interlocked.Exchange(ref _suppressUntil, Environment.TickCount64 + (long)duration.TotalMilliseconds);
    }

    public VoiceService(DispatcherQueue ui)
    {
        _ui = ui;
        Profile = Load();
        // Wake forms saved by earlier enrollments go into the engine's shared LearnedForms set
        // before any listening starts.
        foreach (string f in Profile.WakeForms)
        {
            VoiceEngine.LearnedForms.Add(f);
        }
    }

    /// <summary>
    /// Returns an empty profile when the file is missing or unreadable, or when it deserializes to
    /// null; errors are only logged.
    /// </summary>
    private static VoiceProfile Load()
    {
        try
        {
            if (File.Exists(s_file))
            {
                return System.Text.Json.JsonSerializer.Deserialize(
                    File.ReadAllText(s_file), VoiceJson.Default.VoiceProfile) ?? new VoiceProfile();
            }
        }
        catch (Exception ex)
        {
            Core.Log.Warn("Stimmprofil: " + ex.Message);
        }

        return new VoiceProfile();
    }

    /// <summary>
    /// Write errors are logged and swallowed, so callers cannot tell whether the profile was
    /// persisted.
    /// </summary>
    public void Save()
    {
        try
        {
            File.WriteAllText(s_file, System.Text.Json.JsonSerializer.Serialize(Profile, VoiceJson.Default.VoiceProfile));
        }
        catch (Exception ex)
        {
            Core.Log.Warn("Stimmprofil speichern: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns false only when the model files are missing. If the previous worker is still alive
    /// after a Stop, it records a restart request instead of starting a second worker; the exiting
    /// worker then calls Start again from its finally block.
    /// </summary>
    public bool Start()
    {
        lock (_lifecycle)
        {
            if (_run)
            {
                return true;
            }
            if (!ModelsPresent)
            {
                Core.Log.Warn("Sprachmodelle fehlen");
                return false;
            }
            if (_thread is { IsAlive: true })
            {
                _restart = true;
                return true;
            }

            _run = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "Notch.Voice", Priority = ThreadPriority.Normal };
            _thread.Start();
            return true;
        }
    }

    public void Stop()
    {
        lock (_lifecycle)
        {
            // Clearing _restart cancels a restart that an earlier Start requested during shutdown.
            _restart = false;
            _run = false;
        }
        // The worker owns waveInReset and engine disposal; Stop does not wait for it.
    }

    /// <summary>
    /// The engine reads Accurate only when Loop builds it, so the worker must be rebuilt. Stop
    /// clears _run, and the following Start finds the old thread still alive and sets _restart, so
    /// the new engine is created only after the old one is disposed.
    /// </summary>
    public void SetAccuracy(bool accurate)
    {
        Profile.Accurate = accurate;
        Save();
        bool was = Running;
        Stop();
        if (was)
        {
            Start();
        }
    }

    #region main loop

    /// <summary>
    /// Runs on the worker thread: builds the engine, starts the recognizer, and captures audio
    /// until _run goes false or capture throws.
    /// </summary>
    private void Loop()
    {
        try
        {
            _engine = new VoiceEngine(ModelDir, threads: 2, accurate: Profile.Accurate);
            Apply();
            // Engine events fire on the recognizer thread; each one is re-posted to the dispatcher
            // so subscribers run on the UI thread.
            _engine.Woke += () => _ui.TryEnqueue(() => Woke?.Invoke());
            _engine.Speaking += s => _ui.TryEnqueue(() => Speaking?.Invoke(s));
            _engine.Level += l => _ui.TryEnqueue(() => Level?.Invoke(l));
            _engine.Command += c => _ui.TryEnqueue(() => Command?.Invoke(c));
            _engine.Rejected += r => _ui.TryEnqueue(() => Rejected?.Invoke(r));

            // 80 chunks of 0.1 s each buffer about 8 s of audio. If the recognizer falls that far
            // behind, Capture's TryAdd fails and recording stops with an error.
            using var audio = new BlockingCollection<float[]>(boundedCapacity: 80);
            var recognizer = new Thread(() =>
            {
                try
                {
                    foreach (float[] chunk in audio.GetConsumingEnumerable())
                    {
                        // After Stop or Fail, the chunks still queued are abandoned rather than
                        // processed.
                        if (!_run)
                        {
                            break;
                        }
                        if (Environment.TickCount64 < Interlocked.Read(ref _suppressUntil))
                        {
                            continue;
                        }

                        // Holding _engineGate keeps FinishEnroll's Embed calls and the final
                        // Dispose from running against the engine in the middle of a chunk.
                        lock (_engineGate)
                        {
                            Process(chunk);
                            if (_engine.CheckTimeout())
                            {
                                _ui.TryEnqueue(() => ListenTimeout?.Invoke());
                            }
                            _engine.TrimMemory();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Fail(ex);
                }
            })
            { IsBackground = true, Name = "Notch.Voice.Decode", Priority = ThreadPriority.Normal };
            recognizer.Start();

            try
            {
                Capture(audio);
            }
            finally
            {
                // CompleteAdding ends GetConsumingEnumerable; without it the recognizer could wait
                // forever for another chunk and Join would hang.
                audio.CompleteAdding();
                // Joining before the using scope ends keeps the queue from being disposed while
                // the recognizer still reads it.
                recognizer.Join();
            }
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
        finally
        {
            // Disposal happens under the gate and nulls the field, so a later FinishEnroll sees no
            // engine and reports failure.
            lock (_engineGate)
            {
                _engine?.Dispose();
                _engine = null;
            }

            bool restart;
            lock (_lifecycle)
            {
                _run = false;
                _thread = null;
                restart = _restart;
                _restart = false;
            }
            // Start runs after the lock is released; with _thread null and _run false, it creates
            // a fresh worker.
            if (restart)
            {
                Start();
            }
        }
    }

    private void Fail(Exception ex)
    {
        // Fail closed: never let a recognizer/recording fault masquerade as an active voice trigger.
        _run = false;
        Core.Log.Error("Sprache", ex);
        // Subscribers get a fixed user-facing message; the exception details go only to the log.
        _ui.TryEnqueue(() => Faulted?.Invoke("Mikrofon oder Spracherkennung ist nicht verfügbar"));
    }

    private void Apply()
    {
        // Between workers this does nothing, because Loop calls it again right after building the
        // next engine.
        if (_engine == null)
        {
            return;
        }

        _engine.Owner = Profile.Owner;
        _engine.Threshold = Profile.Threshold;
        // Owner-only matching is required exactly when an owner embedding exists.
        _engine.RequireOwner = Profile.Owner != null;
    }

    /// <summary>
    /// Records on the calling thread into four rotating native buffers and pushes each filled
    /// buffer into the queue as a float chunk. It returns when _run goes false and throws on any
    /// driver error or a full queue.
    /// </summary>
    private unsafe void Capture(BlockingCollection<float[]> audio)
    {
        using var evt = new AutoResetEvent(false);
        var fmt = new WAVEFORMATEX
        {
            wFormatTag = 1,
            nChannels = 1,
            nSamplesPerSec = VoiceEngine.Rate,
            wBitsPerSample = 16,
            nBlockAlign = 2,
            nAvgBytesPerSec = 32000,
        };
        // The AutoResetEvent's handle is passed to waveInOpen, and the loop below waits on that
        // event between buffer checks.
        if (waveInOpen(out IntPtr dev, uint.MaxValue, &fmt, evt.SafeWaitHandle.DangerousGetHandle(), 0, 0x50000) != 0)
        {
            throw new IOException("Mikrofon konnte nicht geöffnet werden");
        }

        // Each buffer holds 1600 16-bit frames, which is 3200 bytes and, at the 32000 bytes per
        // second set above, 0.1 s of audio; all four are queued at once.
        const int buffers = 4, frames = 1600;
        // Headers and samples sit in native memory so their addresses stay fixed while the driver
        // writes into them; they are freed only in finally, after the device is reset.
        var hdrs = (WAVEHDR*)NativeMemory.AllocZeroed((nuint)(sizeof(WAVEHDR) * buffers));
        var pcm = (short*)NativeMemory.AllocZeroed((nuint)(buffers * frames * sizeof(short)));
        try
        {
            for (int i = 0; i < buffers; i++)
            {
                hdrs[i].lpData = (IntPtr)(pcm + i * frames);
                hdrs[i].dwBufferLength = frames * 2;
                if (waveInPrepareHeader(dev, &hdrs[i], (uint)sizeof(WAVEHDR)) != 0 ||
                    waveInAddBuffer(dev, &hdrs[i], (uint)sizeof(WAVEHDR)) != 0)
                {
                    throw new IOException("Mikrofonpuffer konnte nicht gestartet werden");
                }
            }

            if (waveInStart(dev) != 0)
            {
                throw new IOException("Mikrofonaufnahme konnte nicht gestartet werden");
            }
            Core.Log.Info("Mochi hört zu (Mikrofon an)");

            int current = 0;
            while (_run)
            {
                // The 500 ms timeout bounds how long a Stop can go unnoticed when no buffer
                // arrives.
                evt.WaitOne(500);
                // Buffers are drained in the order they were queued, starting from current, for as
                // long as the low bit of dwFlags is set; a buffer without it ends the scan.
                while ((hdrs[current].dwFlags & 1) != 0 && _run)
                {
                    int index = current;
                    current = (current + 1) % buffers;
                    int n = (int)hdrs[index].dwBytesRecorded / 2;
                    var s = new float[n];
                    short* buf = pcm + index * frames;
                    for (int i = 0; i < n; i++)
                    {
                        // Scales signed 16-bit samples to floats in [-1, 1): -32768 becomes -1.0
                        // and 16384 becomes 0.5.
                        s[i] = buf[i] / 32768f;
                    }
                    // The bit is cleared and the buffer requeued only after its samples are copied
                    // out, since once it is added the driver may start overwriting it.
                    hdrs[index].dwFlags &= ~1u;
                    if (_run && waveInAddBuffer(dev, &hdrs[index], (uint)sizeof(WAVEHDR)) != 0)
                    {
                        throw new IOException("Mikrofonaufnahme wurde unterbrochen");
                    }
                    if (!audio.TryAdd(s))
                    {
                        throw new IOException("Die Spracherkennung ist überlastet. Bitte erneut versuchen.");
                    }
                }
            }
        }
        finally
        {
            // Reset comes first so the driver releases every queued buffer before the buffers are
            // unprepared and their memory freed.
            waveInReset(dev);
            for (int i = 0; i < buffers; i++)
            {
                waveInUnprepareHeader(dev, &hdrs[i], (uint)sizeof(WAVEHDR));
            }
            waveInClose(dev);
            NativeMemory.Free(hdrs);
            NativeMemory.Free(pcm);
            Core.Log.Info("Mikrofon aus");
        }
    }

    /// <summary>Feeds a chunk to the engine; during enrollment each finished sentence is reported as
    /// (audio, transcript) on the UI thread once the speaker pauses.</summary>
    private void Process(ReadOnlySpan<float> s)
    {
        // A reset pending from BeginEnroll is applied before the chunk is used, so a new session
        // never mixes with audio from the previous one.
        if (_enrollReset)
        {
            _enrollBuf.Clear();
            _enrollSpeech = 0;
            _enrollSilence = 0;
            _enrollReset = false;
        }

        var sink = _enrollSink;
        if (sink == null)
        {
            _engine!.Accept(s);
            return;
        }

        float peak = 0;
        foreach (float v in s)
        {
            peak = MathF.Max(peak, MathF.Abs(v));
        }
        // A chunk counts as speech when its loudest sample exceeds 0.015. The level sent to the UI
        // is the peak times three, capped at 1, so a peak of 0.2 shows as 0.6.
        bool voiced = peak > 0.015f;
        _ui.TryEnqueue(() => Level?.Invoke(MathF.Min(1f, peak * 3f)));

        // _enrollSpeech counts voiced chunks since the last cut, not only consecutive ones.
        // Silence is counted only after speech has begun and restarts at each voiced chunk.
        if (voiced)
        {
            _enrollSpeech++;
            _enrollSilence = 0;
        }
        else if (_enrollSpeech > 0)
        {
            _enrollSilence++;
        }
        // Buffering starts with the first voiced chunk, so leading silence is skipped but the
        // trailing pause is kept.
        if (_enrollSpeech > 0 || voiced)
        {
            foreach (float v in s)
            {
                _enrollBuf.Add(v);
            }
        }
        // ~0.3 s of speech followed by ~1 s of silence ends a sentence
        if (_enrollSpeech >= 3 && _enrollSilence >= 10)
        {
            // Example: five voiced chunks followed by ten silent ones yield fifteen chunks, about
            // 1.5 s, which are transcribed here on the recognizer thread while the engine gate is
            // held.
            var audio = _enrollBuf.ToArray();
            _enrollBuf.Clear();
            _enrollSpeech = 0;
            _enrollSilence = 0;
            string text = _engine!.Transcribe(audio);
            // The callback is delivered only if no BeginEnroll or CancelEnroll happened in between
            // and the same sink is still set when it runs on the UI thread.
            int generation = Volatile.Read(ref _enrollGeneration);
            _ui.TryEnqueue(() =>
            {
                if (generation == Volatile.Read(ref _enrollGeneration) && _enrollSink == sink)
                {
                    sink(audio, text);
                }
            });
        }
        else if (_enrollSilence >= 10 || _enrollBuf.Count > 20 * VoiceEngine.Rate) // a noise too short for a sentence, then ~1 s of silence; or runaway buffering beyond 20 s
        {
            // Example: two voiced chunks followed by ten silent ones are discarded here.
            _enrollBuf.Clear();
            _enrollSpeech = 0;
            _enrollSilence = 0;
        }
    }

    #endregion

    #region enrollment entry points (call from UI thread)

    /// <summary>Starts the detection loop (if needed) and routes audio to <paramref name="onSentence"/>
    /// instead of recognition.</summary>
    public void BeginEnroll(Action<float[], string> onSentence)
    {
        // Incrementing the generation before swapping the sink invalidates sentence callbacks
        // already queued for a previous session.
        Interlocked.Increment(ref _enrollGeneration);
        _enrollReset = true;
        _enrollSink = onSentence;
        // Start returns at once if the loop is already running, so enrollment can begin while the
        // listener is active.
        Start();
    }

    /// <summary>Builds the profile from collected samples: averaged unit embedding with a threshold derived from
    /// the weakest self-similarity; the first words of the owner's own sentences become additional wake forms.</summary>
    public (bool ok, float spread) FinishEnroll(List<float[]> samples, List<string> texts)
    {
        // Takes the engine gate so Embed cannot run while the recognizer is processing a chunk or
        // the worker is disposing the engine.
        lock (_engineGate)
        {
            int generation = Volatile.Read(ref _enrollGeneration);
            _enrollSink = null;
            // With no running engine or fewer than three samples, it fails without touching the
            // profile; the sink is cleared either way.
            if (_engine == null || samples.Count < 3)
            {
                return (false, 0);
            }

            var embs = samples.Select(s => _engine.Embed(s)).ToList();
            // The owner embedding is the per-dimension average of all sample embeddings,
            // normalized. Floor is the lowest cosine between any sample and that mean.
            float[] mean = VoiceEngine.Normalize(Enumerable.Range(0, embs[0].Length)
                .Select(i => embs.Average(e => e[i])).ToArray());
            float floor = embs.Min(e => VoiceEngine.Cosine(e, mean));

            // If BeginEnroll or CancelEnroll changed the generation meanwhile, the result is
            // discarded.
            if (generation != Volatile.Read(ref _enrollGeneration))
            {
                return (false, 0);
            }
            Profile.Owner = mean;
            // The threshold sits 0.16 below the weakest self-similarity, clamped to 0.45..0.62: a
            // floor of 0.70 gives 0.54, 0.85 gives 0.62 and 0.55 gives 0.45.
            Profile.Threshold = Math.Clamp(floor - 0.16f, 0.45f, 0.62f);
            foreach (string t in texts)
            {
                string w = VoiceEngine.FirstWord(t);
                // A first word is adopted only if it has at least four characters, is not a common
                // word and is not already listed in any casing.
                if (w != null && w.Length >= 4 && !s_common.Contains(w)
                    && !Profile.WakeForms.Contains(w, StringComparer.OrdinalIgnoreCase))
                {
                    Profile.WakeForms.Add(w);
                }
            }

            // The shared set is rebuilt from the profile so that it holds exactly the saved forms.
            VoiceEngine.LearnedForms.Clear();
            foreach (string f in Profile.WakeForms)
            {
                VoiceEngine.LearnedForms.Add(f);
            }
            Profile.Enrolled = DateTime.Now;
            Profile.Enabled = true;
            Save();
            // Apply sets Owner and, since Owner is now non-null, turns on RequireOwner in the
            // running engine.
            Apply();
            Core.Log.Info($"Stimme eingelernt: {samples.Count} Sätze, Selbstähnlichkeit min {floor:0.00}, Schwelle {Profile.Threshold:0.00}, Weckwort-Formen: {string.Join(", ", Profile.WakeForms)}");
            // The returned spread is the raw floor, before the 0.16 offset and the clamping.
            return (true, floor);
        }
    }

    public void CancelEnroll()
    {
        // Incrementing the generation drops any sentence callback still queued from this session.
        Interlocked.Increment(ref _enrollGeneration);
        _enrollSink = null;
        if (!Profile.Enabled)
        {
            Stop(); // nothing enrolled: the loop only ran to collect samples
        }
    }

    #endregion

    /// <summary>
    /// Only signals the worker to stop; it does not wait for the microphone to close or the engine
    /// to be disposed.
    /// </summary>
    public void Dispose() => Stop();
}
