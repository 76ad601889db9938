using Notch.Native;

namespace Notch.Shell;

/// <summary>Was steht vorn: Programmpfad und Titel eines Fensters (für Spiele, Medien und Vorschläge).</summary>
internal static class GameDetector
{
    /// <summary>Voller Pfad der EXE hinter dem Fenster, oder null (kein Fenster, kein Zugriff).</summary>
    public static string? ProcessPath(nint hwnd, out uint pid)
    {
        pid = 0;
        if (hwnd == 0 || Win32.GetWindowThreadProcessId(hwnd, out pid) == 0 || pid == 0) return null;
        var h = Win32.OpenProcess(Win32.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == 0) return null;
        try
        {
            var buf = new char[1024]; int len = buf.Length;
            return Win32.QueryFullProcessImageName(h, 0, buf, ref len) ? new string(buf, 0, len) : null;
        }
        finally { Win32.CloseHandle(h); }
    }

    /// <summary>Fenstertitel, leer wenn keiner.</summary>
    public static string WindowTitle(nint hwnd)
    {
        if (hwnd == 0) return "";
        int n = Win32.GetWindowTextLength(hwnd);
        if (n <= 0) return "";
        var buf = new char[n + 1];
        return new string(buf, 0, Win32.GetWindowText(hwnd, buf, buf.Length));
    }
}

/// <summary>Die offenen Browserfenster (Chrome, Edge, Firefox und Verwandte).</summary>
internal static class BrowserWindows
{
    static readonly string[] s_browsers = ["chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc", "zen", "librewolf", "waterfox"];

    /// <summary>Titel aller sichtbaren Browserfenster, oben liegende zuerst.</summary>
    public static List<string> Titles() => All().Select(GameDetector.WindowTitle).Where(t => t.Length > 0).ToList();

    /// <summary>Das oberste Browserfenster, 0 wenn keines offen ist.</summary>
    public static nint Front() => All().FirstOrDefault();

    /// <summary>Sichtbare Hauptfenster der Browser in Z-Reihenfolge (EnumWindows zählt von oben nach unten).</summary>
    static List<nint> All()
    {
        var found = new List<nint>();
        Win32.EnumWindows((h, lp) =>
        {
            if (Win32.IsWindowVisible(h) && Win32.GetWindowTextLength(h) > 0
                && GameDetector.ProcessPath(h, out _) is { } exe
                && s_browsers.Contains(Path.GetFileNameWithoutExtension(exe).ToLowerInvariant()))
                found.Add(h);
            return true;
        }, 0);
        return found;
    }
}
