using Microsoft.UI.Dispatching;
using Microsoft.Win32;

namespace Notch.Core;

/// <summary>
/// Watches the screenshot folders for new screenshots and tells Notch
/// which file just appeared. No permission prompts, no hooks – an ordinary
/// folder watcher, there is nothing clever about this.
/// </summary>
internal sealed class ScreenshotWatcher : IDisposable
{
    private readonly DispatcherQueue _ui;
    private readonly List<FileSystemWatcher> _watchers = new();

    public event Action<string>? Captured;

    public ScreenshotWatcher(DispatcherQueue ui)
    {
        _ui = ui;

        // Distinct keeps a custom folder that equals a default from being watched twice. Folders
        // that do not exist now are skipped and never watched later.
        foreach (var dir in Folders().Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
        {
            try
            {
                var w = new FileSystemWatcher(dir)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName,
                    EnableRaisingEvents = true,
                };
                w.Created += (_, e) => OnCreated(e.FullPath);
                // A file renamed into the folder with an image extension counts as a new
                // screenshot too.
                w.Renamed += (_, e) => OnCreated(e.FullPath);
                _watchers.Add(w);
            }
            catch (Exception ex) { Log.Warn($"Screenshot-Ordner {dir}: {ex.Message}"); }
        }
    }

    private static IEnumerable<string> Folders()
    {
        var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

        using var shell = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders");
        if (shell?.GetValue("{B7BEDE81-DF94-4682-A7D8-57A52620B86F}") is string custom)
            yield return Environment.ExpandEnvironmentVariables(custom);

        yield return Path.Combine(pictures, "Screenshots");
        yield return Path.Combine(pictures, "Bildschirmfotos");
    }

    private string? _last;
    private long _lastAt;

    private void OnCreated(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is not (".png" or ".jpg" or ".jpeg")) return;

        // Snipping Tool fires two events for one screenshot, and a Created
        // event fires long before the file is fully written. Dedupe within a
        // few seconds and wait for the file to stop being locked.
        var now = Environment.TickCount64;
        // A repeat of the same path within 3000 ms is dropped. A second event 1200 ms later is
        // ignored, while one 3500 ms later is reported again.
        if (path == _last && now - _lastAt < 3000) return;
        _last = path; _lastAt = now;

        Task.Run(async () =>
        {
            // The file is tried up to 20 times, 100 ms apart, for about 2 seconds. After that it
            // is reported anyway if it still exists.
            for (int i = 0; i < 20; i++)
            {
                try { using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read); break; }
                catch { await Task.Delay(100); }
            }
            // A file deleted in the meantime is not reported.
            if (File.Exists(path)) _ui.TryEnqueue(() => Captured?.Invoke(path));
        });
    }

    public void Dispose()
    {
        foreach (var w in _watchers) w.Dispose();
    }
}
