using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Notch.Core;
using Notch.Native;
using Notch.UI;

namespace Notch.Shell;

/// <summary>
/// Beobachtet das Fenster im Vordergrund (WinEvent-Hooks, ohne Abfrageschleife): Vollbild auf dem Bildschirm
/// der Notch (und ob es ein exklusives Vollbild wie ein Spiel ist), Wechsel des Vordergrunds, welches Fenster
/// oben unter der Notch liegt und wann ein Fenster fertig verschoben wurde. Alle Ereignisse kommen auf dem
/// UI-Thread.
/// </summary>
internal sealed class FullscreenWatcher
{
    /// <summary>Vollbild an/aus; das zweite Argument sagt, ob es exklusiv ist (Direct3D-Spiel).</summary>
    public event Action<bool, bool>? Changed;
    /// <summary>Ein anderes Fenster ist nach vorn gekommen.</summary>
    public event Action? ForegroundChanged;
    /// <summary>Das Fenster, das oben unter der Notch liegt, hat gewechselt oder sich bewegt (0 = keins).</summary>
    public event Action<nint>? TopWindowActivity;
    /// <summary>Ein Fenster wurde verschoben oder in der Größe geändert (Ende des Ziehens).</summary>
    public event Action<nint>? WindowMoved;

    readonly NotchWindow _win;
    readonly DispatcherQueue _ui;
    readonly Win32.WinEventProc _proc;       // hält den Delegaten am Leben
    readonly nint[] _hooks;
    bool _fs, _exclusive, _pending;
    nint _top;

    public FullscreenWatcher(NotchWindow win, DispatcherQueue ui)
    {
        _win = win; _ui = ui;
        _proc = OnWinEvent;
        const uint flags = Win32.WINEVENT_OUTOFCONTEXT | Win32.WINEVENT_SKIPOWNPROCESS;
        // Auf dem UI-Thread gesetzt, kommen die Rückrufe über dessen Nachrichtenschleife.
        _hooks =
        [
            Win32.SetWinEventHook(Win32.EVENT_SYSTEM_FOREGROUND, Win32.EVENT_SYSTEM_FOREGROUND, 0, _proc, 0, 0, flags),
            Win32.SetWinEventHook(Win32.EVENT_SYSTEM_MOVESIZEEND, Win32.EVENT_SYSTEM_MOVESIZEEND, 0, _proc, 0, 0, flags),
            Win32.SetWinEventHook(Win32.EVENT_OBJECT_LOCATIONCHANGE, Win32.EVENT_OBJECT_LOCATIONCHANGE, 0, _proc, 0, 0, flags),
        ];
        if (_hooks.Any(h => h == 0)) Log.Warn("Vollbild-Beobachtung: WinEvent-Hook fehlt");
        _win.Closed += (_, _) => { foreach (var h in _hooks) if (h != 0) Win32.UnhookWinEvent(h); };
    }

    void OnWinEvent(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        if (idObject != 0 || hwnd == 0) return;      // nur das Fenster selbst (OBJID_WINDOW), keine Carets/Zeiger
        switch (evt)
        {
            case Win32.EVENT_SYSTEM_FOREGROUND:
                ForegroundChanged?.Invoke();
                Check(false);
                break;
            case Win32.EVENT_SYSTEM_MOVESIZEEND:
                WindowMoved?.Invoke(hwnd);
                Check(false);
                break;
            case Win32.EVENT_OBJECT_LOCATIONCHANGE when hwnd == Win32.GetForegroundWindow():
                // Viele Meldungen beim Ziehen: einmal gesammelt prüfen.
                if (_pending) return;
                _pending = true;
                _ui.TryEnqueue(DispatcherQueuePriority.Low, () => { _pending = false; Check(false); });
                break;
        }
    }

    /// <summary>Zustand neu bestimmen; <paramref name="force"/> meldet ihn auch ohne Änderung.</summary>
    public void Check(bool force)
    {
        try
        {
            var fg = Win32.GetForegroundWindow();
            var mon = Win32.MonitorFromWindow(_win.Hwnd, Win32.MONITOR_DEFAULTTONEAREST);
            var info = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
            Win32.GetMonitorInfo(mon, ref info);
            bool fs = false, exclusive = false;
            nint top = 0;
            if (fg != 0 && fg != _win.Hwnd && !IsDesktop(fg) && Win32.GetWindowRect(fg, out var r)
                && Win32.MonitorFromWindow(fg, Win32.MONITOR_DEFAULTTONEAREST) == mon)
            {
                var m = info.rcMonitor;
                fs = r.Left <= m.Left && r.Top <= m.Top && r.Right >= m.Right && r.Bottom >= m.Bottom;
                exclusive = fs && Win32.SHQueryUserNotificationState(out int state) == 0 && state == Win32.QUNS_RUNNING_D3D_FULL_SCREEN;
                // Oben unter der Notch liegt es, wenn es die Mitte der Oberkante überdeckt.
                var (ax, ay) = _win.AnchorScreen;
                if (!fs && r.Top <= ay + 2 && r.Bottom > ay && r.Left <= ax && r.Right > ax) top = fg;
            }
            if (force || fs != _fs || exclusive != _exclusive)
            {
                _fs = fs; _exclusive = exclusive;
                Log.Info($"Vollbild: {fs}{(exclusive ? " (exklusiv)" : "")}");
                Changed?.Invoke(fs, exclusive);
            }
            if (force || top != _top || top != 0)
            {
                _top = top;
                TopWindowActivity?.Invoke(top);
            }
        }
        catch (Exception ex) { Log.Error("Vollbild-Prüfung", ex); }
    }

    static bool IsDesktop(nint hwnd)
    {
        if (hwnd == Win32.GetShellWindow()) return true;
        var buf = new char[32];
        var cls = new string(buf, 0, Win32.GetClassName(hwnd, buf, buf.Length));
        return cls is "Progman" or "WorkerW" or "Shell_TrayWnd";
    }
}
