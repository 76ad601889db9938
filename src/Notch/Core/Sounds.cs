using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Notch.Core;

/// <summary>
/// Eigenes Audio für die Benutzeroberfläche. Die Töne leben als WAV in
/// Assets/Sounds und kommen über winmm ohne zusätzliche Abhängigkeit.
/// Dabei muss der Aufrufer nicht bis zum Ende der Wiedergabe warten.
/// </summary>
static partial class Sounds
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag; public ushort nChannels; public uint nSamplesPerSec;
        public uint nAvgBytesPerSec; public ushort nBlockAlign; public ushort wBitsPerSample; public ushort cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR
    {
        public nint lpData; public uint dwBufferLength; public uint dwBytesRecorded;
        public nint dwUser; public uint dwFlags; public uint dwLoops; public nint lpNext; public nint reserved;
    }

    [DllImport("winmm.dll")]
    private static extern unsafe int waveOutOpen(out nint h, uint dev, WAVEFORMATEX* fmt, nint cb, nint inst, uint flags);
    [DllImport("winmm.dll")]
    private static extern unsafe int waveOutPrepareHeader(nint h, WAVEHDR* hdr, uint size);
    [DllImport("winmm.dll")]
    private static extern unsafe int waveOutUnprepareHeader(nint h, WAVEHDR* hdr, uint size);
    [DllImport("winmm.dll")]
    private static extern unsafe int waveOutWrite(nint h, WAVEHDR* hdr, uint size);
    [DllImport("winmm.dll")] private static extern int waveOutReset(nint h);
    [DllImport("winmm.dll")] private static extern int waveOutClose(nint h);
    private const uint WHDR_DONE = 0x1;

    /// <summary>Meldet, ob waveOut den Puffer fertig gespielt hat (Done-Flag im Header).</summary>
    private static unsafe bool IsDone(nint header) => (Volatile.Read(ref ((WAVEHDR*)header)->dwFlags) & WHDR_DONE) != 0;

    sealed record Clip(nint Pcm, uint Bytes, WAVEFORMATEX Format, int DurationMs) { public Clip? Soft { get; init; } }
    private static readonly Dictionary<Sfx, Clip> s_clips = [];
    private static readonly Dictionary<Sfx, Clip> s_pro = [];
    public static bool Pro { get; set; }
    private static int s_active;
    /// <summary>
    /// Indexed by (int)s, so Sfx values must run from 0 without gaps, or Play throws on the array
    /// access.
    /// </summary>
    private static readonly long[] s_lastPlayed = new long[Enum.GetValues<Sfx>().Length];

    private static bool IsRepeatable(Sfx s) =>
        s is Sfx.Ambient or Sfx.Warning or Sfx.Copy or Sfx.Tab;

    /// <summary>Globaler Mute für alle Töne.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Selektive Stummschaltung pro Ton, damit einzelne Bereiche leise
    /// gestellt werden können.
    /// </summary>
    private static volatile HashSet<Sfx> s_muted = new();
    public static void SetMuted(IEnumerable<string> names)
    {
        var set = new HashSet<Sfx>();
        // Unknown names are ignored.
        foreach (var s in names.Select(n => Enum.TryParse<Sfx>(n, out var v) ? (Sfx?)v : null).OfType<Sfx>())
            set.Add(s);
        // The whole set is swapped in one write, so Play never sees a half-filled set.
        s_muted = set;
    }

    /// <summary>Lädt die Rohdaten in unmanaged Speicher, damit die Wiedergabe
    /// sie synchron pinnen kann. Fehlende Töne sind absichtlich folgenlos.</summary>
    public static void Load()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds");
        foreach (Sfx s in Enum.GetValues<Sfx>())
        {
            var path = Path.Combine(dir, $"{s.ToString().ToLowerInvariant()}.wav");
            try {
                if (File.Exists(path) && Parse(File.ReadAllBytes(path)) is { } c)
                    s_clips[s] = IsRepeatable(s) ? c with { Soft = Attenuate(c, 0.5f) } : c;
                else
                    Log.Warn($"Sound fehlt: {path}");
            } catch (Exception e) { Log.Warn($"Sound {s}: {e.Message}"); }
            // Optionale Pro-Variante. Fehlt sie, bleibt der Normalton.
            var proPath = Path.Combine(dir, $"{s.ToString().ToLowerInvariant()}_pro.wav");
            try {
                // A Pro clip never gets a Soft variant.
                if (File.Exists(proPath)) { var c = Parse(File.ReadAllBytes(proPath)); if (c != null) s_pro[s] = c; }
            } catch (Exception e) { Log.Warn($"Sound {s} (pro): {e.Message}"); }
        }
        // Quellformat und UI-Format können abweichen. Nur identische Clips
        // bekommen den vorgewärmten Ausgabepfad.
        if (s_clips.Count > 0) s_uiFormat = s_clips.Values.First().Format;
    }

    /// <summary>
    /// Needs at least 44 bytes and checks only the 'R' and 'W' marker bytes. Chunks are walked from
    /// offset 12, and without a data chunk the result is null.
    /// </summary>
    private static Clip? Parse(byte[] b)
    {
        if (b.Length < 44 || b[0] != 'R' || b[8] != 'W') return null;
        var f = new WAVEFORMATEX();
        int i = 12;
        while (i + 8 <= b.Length) {
            var id = Encoding.ASCII.GetString(b, i, 4);
            int size = BitConverter.ToInt32(b, i + 4);
            if (id == "fmt ") {
                f.wFormatTag = 1; // PCM
                // Fields are read relative to the chunk start: data begins at i + 8, so channels
                // sit at i + 10, rate at i + 12, byte rate at i + 16, block align at i + 20 and
                // bits at i + 22.
                f.nChannels = BitConverter.ToUInt16(b, i + 10);
                f.nSamplesPerSec = BitConverter.ToUInt32(b, i + 12);
                f.nAvgBytesPerSec = BitConverter.ToUInt32(b, i + 16);
                f.nBlockAlign = BitConverter.ToUInt16(b, i + 20);
                f.wBitsPerSample = BitConverter.ToUInt16(b, i + 22);
            } else if (id == "data") {
                // A truncated file yields a shorter clip instead of a read past the array.
                size = Math.Min(size, b.Length - i - 8);
                var pcm = Marshal.AllocHGlobal(size);
                Marshal.Copy(b, i + 8, pcm, size);
                // For example, 44100 Hz stereo 16-bit gives 176400 bytes/s, so 88200 bytes last
                // 500 ms. A zero byte rate falls back to 1000 ms.
                int ms = f.nAvgBytesPerSec == 0 ? 1000 : (int)(size * 1000L / f.nAvgBytesPerSec);
                return new Clip(pcm, (uint)size, f, ms);
            }
            // RIFF chunks are padded to an even length. A chunk of size 5 puts the next one at i +
            // 14.
            i += 8 + size + (size & 1);
        }
        return null;
    }

    /// <summary>Per-Sample-Dämpfung. Liefert null, wenn das Format nicht
    /// erkannt wird – der übergeordnete Anschlagsschutz hält Wiederholungen
    /// dann bereits auf Distanz.</summary>
    private static unsafe Clip? Attenuate(Clip c, float gain)
    {
        // Only 16-bit samples are scaled. For other formats the clip simply gets no Soft variant.
        if (c.Format.wBitsPerSample != 16) return null;
        var pcm = Marshal.AllocHGlobal((int)c.Bytes);
        var src = (short*)c.Pcm; var dst = (short*)pcm;
        // A gain of 0.5 halves each sample, about -6 dB. With a gain below 1 the product always
        // fits in a short.
        for (int i = 0; i < c.Bytes / 2; i++) dst[i] = (short)(src[i] * gain);
        return new Clip(pcm, c.Bytes, c.Format, c.DurationMs);
    }

    public static void Play(Sfx s)
    {
        if (!Enabled || s_muted.Contains(s) || !s_clips.TryGetValue(s, out var c)) return;
        if (Pro && s_pro.TryGetValue(s, out var pro)) c = pro;
        var now = Environment.TickCount64;
        // Mehrere Threads können denselben Zeitstempel setzen. Ein einfacher
        // Write wäre als Thread-Grenze nicht belastbar.
        ref var last = ref s_lastPlayed[(int)s];
        // Only one of several concurrent callers can swap the timestamp. The others, and any call
        // within 90 ms of the last one, drop their sound.
        long previous = Interlocked.Read(ref last);
        if (now - previous < 90 ||
            Interlocked.CompareExchange(ref last, now, previous) != previous) return;
        // Wiederholungen innerhalb von 700 ms nutzen die um -6 dB gedämpfte
        // Variante, damit sie nie mit voller Lautstärke eintreffen.
        if (now - previous < 700) if (c.Soft is { } soft) c = soft;
        // At most 6 sounds play at once. An excess increment is undone at once, so the counter
        // never stays above 6.
        if (Interlocked.Increment(ref s_active) > 6) { Interlocked.Decrement(ref s_active); return; }
        _ = Task.Run(async () => {
            nint handle = 0, hdr = 0;
            try {
                // Zwei Versuche überbrücken kurze Aussetzer beim Wechsel des
                // Audiogeräts, ohne den eigentlichen Aufruf spürbar zu verzögern.
                (handle, hdr) = await StartWithRetryAsync(c, s.ToString());
                if (handle != 0) await WaitDoneAsync(hdr, c.DurationMs, CancellationToken.None);
            } catch (Exception e) { Log.Warn("Sound: " + e.Message); }
            finally { Stop(handle, hdr, IsUiFormat(c.Format)); Interlocked.Decrement(ref s_active); }
        });
    }

    /// <summary>
    /// The PCM is parsed from the caller's bytes and freed here. The handle is never kept warm, and
    /// invalid or unplayable data throws IOException.
    /// </summary>
    public static Task PlayVoiceAsync(byte[] wav, CancellationToken ct) => Task.Run(async () =>
    {
        ct.ThrowIfCancellationRequested();
        var clip = Parse(wav) ?? throw new IOException("Ungültiger Mochi-Klang");
        nint handle = 0, header = 0;
        try {
            ct.ThrowIfCancellationRequested();
            (handle, header) = await StartWithRetryAsync(clip, "Mochi");
            if (handle == 0) throw new IOException("Audioausgabe konnte nicht geöffnet werden");
            await WaitDoneAsync(header, clip.DurationMs, ct);
        } finally {
            // Stop must run before the PCM is freed, because waveOut may read the buffer until
            // waveOutReset returns it.
            Stop(handle, header);
            Marshal.FreeHGlobal(clip.Pcm);
        }
    }, ct);

    private static async Task<(nint Handle, nint Header)> StartWithRetryAsync(Clip c, string name)
    {
        var (h, header, err) = Start(c);
        // Offene waveOut-Instanzen bleiben an ein spezifisches Audio-Endpoint
        // gebunden und müssen bei Device-Änderungen erneut geprüft werden.
        if (h == 0) { await Task.Delay(60); (h, header, err) = Start(c); }
        if (h == 0) {
            long n = Environment.TickCount64;
            // Failures are logged at most once per 10 s across all sounds.
            if (n - Interlocked.Read(ref s_lastFailureLog) > 10000) {
                Interlocked.Exchange(ref s_lastFailureLog, n);
                Log.Warn($"Sound {name}: waveOut-Fehler {err}");
            }
        }
        return (h, header);
    }

    private static async Task WaitDoneAsync(nint header, int durationMs, CancellationToken ct)
    {
        // Ohne Callback meldet waveOut das Ende nur über das Done-Flag. Eine
        // kurze Polling-Schleife nach der erwarteten Dauer gibt die Ressourcen
        // zeitnah frei, ohne die Rückkehr zu blockieren.
        await Task.Delay(Math.Max(0, durationMs - 20), ct);
        // Polling is capped at 1500 ms after the estimated end. If Done never arrives, the caller
        // still goes on to Stop.
        long deadline = Environment.TickCount64 + 1500;
        while (!IsDone(header) && Environment.TickCount64 < deadline) await Task.Delay(15, ct);
    }

    /// <summary>Instanzen mit dem in Load() erkannten UI-Format dürfen warm
    /// bleiben. Bei abweichendem Geräteformat verhindert der Vergleich
    /// auch das Andocken an alte Warm-Instanzen.</summary>
    private static bool IsUiFormat(WAVEFORMATEX f) =>
        s_uiFormat.nSamplesPerSec != 0 && f.nSamplesPerSec == s_uiFormat.nSamplesPerSec &&
        f.nChannels == s_uiFormat.nChannels && f.wBitsPerSample == s_uiFormat.wBitsPerSample;

    /// <summary>
    /// Set only by Load from the first clip. A rate of zero means nothing was loaded, and no warm
    /// pool is used.
    /// </summary>
    private static WAVEFORMATEX s_uiFormat;

    /// <summary>Wärmt einen Ausgabepfad im Hintergrund vor, damit der erste
    /// Ton ohne Verzögerung startet.</summary>
    public static unsafe void Warm()
    {
        // Opens at most one handle, and only when the pool is empty and a UI format is known.
        if (!Enabled || s_uiFormat.nSamplesPerSec == 0 || !s_warm.IsEmpty) return;
        _ = Task.Run(() => {
            var f = s_uiFormat;
            // uint.MaxValue selects the wave mapper; flags 0 means no callback.
            if (waveOutOpen(out var h, uint.MaxValue, &f, 0, 0, 0) == 0) Keep(h);
        });
    }

    private static readonly ConcurrentStack<nint> s_warm = new();
    private static long s_lastFailureLog;
    private static int s_trimGeneration;
    private static void Keep(nint h)
    {
        // The pool holds at most 3 handles; extra ones are closed.
        if (s_warm.Count >= 3) { waveOutClose(h); return; }
        s_warm.Push(h);
        // Each Keep restarts the 6 s timer, and only the newest one empties the pool.
        int generation = Interlocked.Increment(ref s_trimGeneration);
        _ = Task.Delay(6000).ContinueWith(_ => {
            // Nur der letzte Wärme-Vorgang darf den Vorrat freigeben; spätere
            // Start-Versuche schieben die Frist und belegen den Pfad nicht für immer.
            if (generation != Volatile.Read(ref s_trimGeneration)) return;
            while (s_warm.TryPop(out var x)) waveOutClose(x);
        });
    }

    private static unsafe (nint Handle, nint Header, int Error) Start(Clip c)
    {
        // The header lives zeroed in native memory so its address stays fixed while waveOut uses
        // it.
        var hdr = (WAVEHDR*)NativeMemory.AllocZeroed((nuint)sizeof(WAVEHDR));
        var f = c.Format;
        int r = 0;
        // Non-UI formats always open a fresh handle. A UI-format clip reuses a pooled handle when
        // one exists, and r then stays 0.
        if (!IsUiFormat(f) || !s_warm.TryPop(out var h)) r = waveOutOpen(out h, uint.MaxValue, &f, 0, 0, 0);
        if (r != 0) { NativeMemory.Free(hdr); return (0, 0, r); }
        hdr->lpData = c.Pcm; hdr->dwBufferLength = c.Bytes;
        if ((r = waveOutPrepareHeader(h, hdr, (uint)sizeof(WAVEHDR))) != 0 ||
            (r = waveOutWrite(h, hdr, (uint)sizeof(WAVEHDR))) != 0)
        { Stop(h, (nint)hdr); return (0, 0, r); }
        return (h, (nint)hdr, 0);
    }

    private static unsafe void Stop(nint h, nint header, bool keep = false)
    {
        var hdr = (WAVEHDR*)header;
        // Reset returns the buffer, so unprepare can follow before the header is freed.
        if (h != 0) { waveOutReset(h); waveOutUnprepareHeader(h, hdr, (uint)sizeof(WAVEHDR));
            if (keep) Keep(h); else waveOutClose(h); }
        if (hdr != null) NativeMemory.Free(hdr);
    }
}
