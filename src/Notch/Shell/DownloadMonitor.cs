using Microsoft.UI.Dispatching;
using Notch.Core;

namespace Notch.Shell;

/// <summary>Ein laufender Download: Name der fertigen Datei, woher (Browser), Stand und Tempo.
/// Größe, Fortschritt und Restzeit sind null, solange die Gesamtgröße unbekannt ist.</summary>
internal sealed record DownloadInfo(string Name, string Source, double? Progress, long Received, long? Total,
                                   double BytesPerSecond, TimeSpan? Remaining);

/// <summary>
/// Laufende Browser-Downloads in den beobachteten Ordnern, erkannt an ihren Teildateien
/// (.crdownload, .part, …). Solange welche laufen, wird zweimal je Sekunde gemessen und
/// <see cref="Changed"/> auf dem UI-Thread gemeldet; verschwindet die letzte, einmal mit leerer Liste.
/// </summary>
internal sealed class DownloadMonitor
{
    static readonly Dictionary<string, string> s_partial = new(StringComparer.OrdinalIgnoreCase)
    {
        [".crdownload"] = "Chrome/Edge", [".part"] = "Firefox", [".opdownload"] = "Opera", [".partial"] = "Edge",
    };
    const int WindowMs = 3000;                       // Tempo über die letzten drei Sekunden
    static readonly TimeSpan s_stale = TimeSpan.FromMinutes(10);   // so lange unverändert: abgebrochen

    /// <summary>Ist das die Teildatei eines laufenden Browser-Downloads?</summary>
    internal static bool IsPartial(string path) => s_partial.ContainsKey(Path.GetExtension(path));

    /// <summary>Die laufenden Downloads, nach jeder Messung.</summary>
    public event Action<IReadOnlyList<DownloadInfo>>? Changed;

    readonly List<string> _folders;
    readonly DispatcherQueue _ui;
    readonly DispatcherQueueTimer _timer;
    readonly List<FileSystemWatcher> _watchers = [];
    readonly Dictionary<string, Queue<(long At, long Size)>> _samples = new(StringComparer.OrdinalIgnoreCase);
    volatile bool _running;
    int _lastCount;

    public DownloadMonitor(DispatcherQueue ui, List<string> folders)
    {
        _ui = ui;
        _folders = folders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _timer = ui.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(500);
        _timer.Tick += (_, _) => Scan();
        foreach (var folder in _folders)
        {
            try
            {
                var w = new FileSystemWatcher(folder)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                w.Created += (_, e) => Wake(e.FullPath);
                w.Changed += (_, e) => Wake(e.FullPath);
                w.Renamed += (_, e) => Wake(e.FullPath);
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
            catch (Exception ex) { Log.Warn($"Downloads beobachten ({folder}): {ex.Message}"); }
        }
        ui.TryEnqueue(Scan);                          // schon laufende Downloads beim Start
    }

    void Wake(string path)
    {
        if (_running || !IsPartial(path)) return;
        _ui.TryEnqueue(() => { if (!_running) { _running = true; _timer.Start(); } });
    }

    void Scan()
    {
        long now = Environment.TickCount64;
        var list = new List<DownloadInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in _folders)
        {
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(folder).ToList(); }
            catch (Exception ex) { Log.Warn($"Downloads lesen ({folder}): {ex.Message}"); continue; }
            foreach (var file in files)
            {
                if (!s_partial.TryGetValue(Path.GetExtension(file), out var source)) continue;
                var fi = new FileInfo(file);
                if (!fi.Exists || DateTime.UtcNow - fi.LastWriteTimeUtc > s_stale) continue;
                seen.Add(file);
                if (!_samples.TryGetValue(file, out var q)) _samples[file] = q = new();
                q.Enqueue((now, fi.Length));
                while (q.Count > 1 && now - q.Peek().At > WindowMs) q.Dequeue();
                var (at0, size0) = q.Peek();
                double rate = now > at0 ? Math.Max(0, fi.Length - size0) * 1000.0 / (now - at0) : 0;
                // Die Teildatei verrät die Gesamtgröße nicht: Fortschritt und Restzeit bleiben offen.
                list.Add(new DownloadInfo(Path.GetFileNameWithoutExtension(file), source, null, fi.Length, null, rate, null));
            }
        }
        foreach (var gone in _samples.Keys.Where(k => !seen.Contains(k)).ToList()) _samples.Remove(gone);
        if (list.Count == 0) { _timer.Stop(); _running = false; }
        else if (!_running) { _running = true; _timer.Start(); }
        if (list.Count == 0 && _lastCount == 0) return;
        _lastCount = list.Count;
        Changed?.Invoke(list);
    }
}
