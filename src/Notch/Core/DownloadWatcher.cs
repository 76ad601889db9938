using Microsoft.UI.Dispatching;
using Notch.Shell;

namespace Notch.Core;

/// <summary>Meldet fertige Browser-Downloads in einem Ordner: die Teildatei (.crdownload, .part, …) wird
/// zur fertigen Datei umbenannt. Das Ereignis kommt auf dem UI-Thread.</summary>
internal sealed class DownloadWatcher
{
    /// <summary>Pfad der fertigen Datei.</summary>
    public event Action<string>? Finished;

    readonly FileSystemWatcher _fsw;

    public DownloadWatcher(string folder, DispatcherQueue ui)
    {
        _fsw = new FileSystemWatcher(folder) { NotifyFilter = NotifyFilters.FileName };
        _fsw.Renamed += (_, e) =>
        {
            if (DownloadMonitor.IsPartial(e.OldFullPath) && !DownloadMonitor.IsPartial(e.FullPath))
                ui.TryEnqueue(() => Finished?.Invoke(e.FullPath));
        };
        _fsw.EnableRaisingEvents = true;
    }
}
