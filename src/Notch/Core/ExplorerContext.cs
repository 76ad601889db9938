using System.Runtime.InteropServices;
using System.Text;

namespace Notch.Core;

/// <summary>
/// Welcher Dateiordner ist gemeint? Merkt sich bei jedem Vordergrundwechsel das zuletzt benutzte
/// Explorer-Fenster und liest auf Nachfrage den Ordner seines aktiven Tabs über die Shell
/// (Shell.Application). Nur Windows.
/// </summary>
internal sealed partial class ExplorerContext
{
    /// <summary>
    /// Handle of the last Explorer window, 0 if none seen yet. It can go stale when the window
    /// closes, hence the IsWindow check.
    /// </summary>
    private nint _last;

    /// <summary>Merkt sich das Vordergrundfenster, wenn es ein Explorer-Fenster ist.</summary>
    public void Observe()
    {
        var hwnd = GetForegroundWindow();
        var name = new StringBuilder(64);
        // CabinetWClass is the class of Explorer windows. Any other foreground window leaves _last
        // unchanged, so focusing this app keeps the remembered folder.
        if (hwnd != 0 && GetClassName(hwnd, name, name.Capacity) > 0 && name.ToString() == "CabinetWClass")
            _last = hwnd;
    }

    /// <summary>
    /// Ordner des aktiven Tabs im zuletzt benutzten Explorer-Fenster; null, wenn es keins mehr gibt,
    /// der Tab kein Dateiordner ist (z. B. „Dieser PC“) oder nicht eindeutig erkennbar.
    /// </summary>
    public Task<string?> ReadFolderAsync()
    {
        // Copied once so the check and the STA read use the same handle even if Observe runs
        // meanwhile.
        var hwnd = _last;
        // Continuations must not run on the short-lived STA thread that calls SetResult.
        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (hwnd == 0 || !IsWindow(hwnd))
        {
            done.SetResult(null);
            return done.Task;
        }
        // Shell-Objekte gehören in einen STA-Thread
        var thread = new Thread(() =>
        {
            try { done.SetResult(Read(hwnd)); }
            catch (Exception e)
            {
                Log.Warn("Explorer-Ordner: " + e.Message);
                done.SetResult(null);
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private static string? Read(nint hwnd)
    {
        // Windows 11 mit Tabs: das oberste ShellTabWindowClass-Kind ist der aktive Tab
        var activeTab = FindWindowEx(hwnd, 0, "ShellTabWindowClass", null);
        var shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!;
        var found = new List<string>();
        try
        {
            foreach (var w in ((dynamic)shell).Windows())
            {
                // With tabs, several shell windows report the same top-level HWND; only those of
                // the remembered window are considered.
                if (w is null || (nint)(long)w.HWND != hwnd) continue;
                object browser = w;
                // When both tab windows are known, only the active tab passes. If the tab cannot
                // be determined (0), the window is kept.
                if (activeTab != 0 && TabOf(browser) is var tab && tab != 0 && tab != activeTab) continue;
                string? path = w.Document?.Folder?.Self?.Path;
                if (path is not null && Directory.Exists(path)) found.Add(path);
            }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
        // No match or several matches count as ambiguous and give null.
        return found.Count == 1 ? found[0] : null;
    }

    /// <summary>Fenster des Tabs, den dieses Shell-Fenster zeigt (IShellBrowser::GetWindow); 0 = unbekannt.</summary>
    private static nint TabOf(object browser)
    {
        if (browser is not IComServiceProvider sp) return 0;
        Guid sid = s_topLevelBrowser, iid = typeof(IShellBrowser).GUID;
        // PreserveSig makes failures come back as a nonzero HRESULT instead of an exception;
        // anything other than 0 means "unknown".
        if (sp.QueryService(ref sid, ref iid, out var o) != 0 || o is not IShellBrowser sb) return 0;
        return sb.GetWindow(out var tab) == 0 ? tab : 0;
    }

    private static readonly Guid s_topLevelBrowser = new("4C96BE40-915C-11CF-99D3-00AA004AE837");

    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IComServiceProvider
    {
        [PreserveSig]
        int QueryService(ref Guid service, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object obj);
    }

    /// <summary>nur die erste Methode (IOleWindow::GetWindow) wird gebraucht</summary>
    [ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellBrowser
    {
        [PreserveSig]
        int GetWindow(out nint hwnd);
    }

    [LibraryImport("user32.dll")]
    private static partial nint GetForegroundWindow();

    /// <summary>
    /// DllImport is used here because the StringBuilder buffer is not supported by LibraryImport.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder name, int max);

    [LibraryImport("user32.dll", EntryPoint = "FindWindowExW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint FindWindowEx(nint parent, nint after, string? className, string? title);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool IsWindow(nint hwnd);
}
