using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Notch.Core;

/// <summary>
/// Hört am Notch-Fenster mit, was kopiert wird (AddClipboardFormatListener): Links und Dateien
/// gehen an den Rückruf aus <see cref="Attach"/>, Bilder an <see cref="ImageCopied"/>, alles an
/// <see cref="Copied"/>. Dasselbe Fenster bekommt die globalen Tastenkürzel und die Windows-
/// Meldungen zu Einstellungen, Standby und Sperre; die reicht <see cref="Message"/> weiter.
/// </summary>
internal static class ClipboardWatcher
{
    private const uint WM_SETTINGCHANGE = 0x001A, WM_POWERBROADCAST = 0x0218, WM_WTSSESSION_CHANGE = 0x02B1,
                       WM_HOTKEY = 0x0312, WM_CLIPBOARDUPDATE = 0x031D;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000;

    // Strg+Alt+…: M Chat, N Schnellnotiz, P Farbpipette, K Mikro stumm, T Fenster anpinnen.
    private static readonly (int Id, uint Key)[] s_hotkeys =
        [(0x4348, 'M'), (0x4E54, 'N'), (0x5049, 'P'), (0x4B4D, 'K'), (0x5054, 'T')];

    // Wer ein Bildschirmausschnitt-Bild in die Zwischenablage legt (Windows-Logo + ⇧S).
    private static readonly string[] s_snipTools = ["ScreenClippingHost", "SnippingTool", "ScreenSketch"];

    private static SubclassProc? s_proc;   // hält den Delegaten am Leben, solange Windows ihn ruft
    private static Action<ClipKind, string[]>? s_onClip;
    private static long s_ignoreUntil;

    /// <summary>Fenstermeldung und ihr wParam: Tastenkürzel, Einstellungen, Standby, Sperre.</summary>
    public static event Action<uint, nint>? Message;

    /// <summary>Ein Bild wurde kopiert.</summary>
    public static event Action<IRandomAccessStreamReference>? ImageCopied;

    /// <summary>Das zuletzt gemeldete Bild stammt aus dem Ausschnitt-Werkzeug.</summary>
    public static bool LastImageIsSnip { get; private set; }

    /// <summary>Jeder neue Inhalt der Zwischenablage (für den Abgleich mit anderen PCs).</summary>
    public static Func<DataPackageView, Task>? Copied { get; set; }

    /// <summary>Meldet kopierte Links und Dateien an <paramref name="onClip"/>.</summary>
    public static void Attach(nint hwnd, Action<ClipKind, string[]> onClip)
    {
        s_onClip = onClip;
        Hook(hwnd);
        if (!AddClipboardFormatListener(hwnd))
            Log.Warn("Zwischenablage: Beobachtung nicht möglich (" + Marshal.GetLastWin32Error() + ")");
    }

    /// <summary>Tastenkürzel und Sitzungsmeldungen (Sperren/Entsperren) für das Fenster anmelden.</summary>
    public static void RegisterExtras(nint hwnd)
    {
        Hook(hwnd);
        foreach (var (id, key) in s_hotkeys)
            if (!RegisterHotKey(hwnd, id, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, key))
                Log.Warn($"Tastenkürzel Strg+Alt+{(char)key} ist schon belegt");
        if (!WTSRegisterSessionNotification(hwnd, 0)) // NOTIFY_FOR_THIS_SESSION
            Log.Warn("Sitzungsmeldungen: " + Marshal.GetLastWin32Error());
    }

    /// <summary>Änderungen der Zwischenablage in den nächsten <paramref name="ms"/> Millisekunden nicht melden.</summary>
    public static void IgnoreNext(int ms) =>
        s_ignoreUntil = Math.Max(s_ignoreUntil, Environment.TickCount64 + ms);

    /// <summary>Legt Text in die Zwischenablage; das meldet der Watcher nicht als neue Kopie.</summary>
    public static void SetText(string text)
    {
        try
        {
            var package = new DataPackage();
            package.SetText(text);
            IgnoreNext(500);
            Clipboard.SetContent(package);
            Clipboard.Flush();   // bleibt auch nach dem Beenden der Notch
        }
        catch (Exception ex) { Log.Warn("Zwischenablage schreiben: " + ex.Message); }
    }

    /// <summary>Legt eine Bilddatei in die Zwischenablage; false, wenn das nicht ging.</summary>
    public static async Task<bool> SetImageAsync(string path)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            var package = new DataPackage();
            package.SetBitmap(RandomAccessStreamReference.CreateFromFile(file));
            IgnoreNext(500);
            Clipboard.SetContent(package);
            Clipboard.Flush();   // die Datei im Verlauf darf danach verschwinden
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Bild in die Zwischenablage: " + ex.Message);
            return false;
        }
    }

    private static void Hook(nint hwnd)
    {
        if (s_proc != null) return;
        s_proc = WndProc;
        if (!SetWindowSubclass(hwnd, s_proc, 1, 0)) Log.Warn("Fenstermeldungen: Subclass fehlgeschlagen");
    }

    private static nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam, nuint id, nuint data)
    {
        switch (msg)
        {
            case WM_CLIPBOARDUPDATE:
                if (Environment.TickCount64 >= s_ignoreUntil) _ = OnClipboardAsync(IsSnipOwner());
                break;
            case WM_SETTINGCHANGE or WM_HOTKEY or WM_POWERBROADCAST or WM_WTSSESSION_CHANGE:
                Message?.Invoke(msg, wParam);
                break;
        }
        return DefSubclassProc(hwnd, msg, wParam, lParam);
    }

    private static async Task OnClipboardAsync(bool snip)
    {
        try
        {
            DataPackageView content = Clipboard.GetContent();
            // Passwort-Manager markieren ihre Inhalte: kein Abgleich, kein Verlauf, keine Link-Erkennung.
            if (content.Contains("ExcludeClipboardContentFromMonitorProcessing")
                || content.Contains("CanIncludeInClipboardHistory")
                   && await content.GetDataAsync("CanIncludeInClipboardHistory") is IRandomAccessStream flag
                   && flag.AsStreamForRead().ReadByte() == 0)   // DWORD 0: nicht in den Verlauf
                return;
            if (content.Contains(StandardDataFormats.StorageItems))
            {
                var items = await content.GetStorageItemsAsync();
                string[] paths = [.. items.Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p))];
                if (paths.Length > 0) s_onClip?.Invoke(ClipKind.Files, paths);
            }
            else if (content.Contains(StandardDataFormats.Text))
            {
                string text = (await content.GetTextAsync()).Trim();
                if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && !text.Any(char.IsWhiteSpace))
                    s_onClip?.Invoke(ClipKind.Link, [text]);
            }
            else if (content.Contains(StandardDataFormats.Bitmap))
            {
                LastImageIsSnip = snip;
                ImageCopied?.Invoke(await content.GetBitmapAsync());
            }
            if (Copied is { } copied) await copied(content);
        }
        catch (Exception ex) { Log.Warn("Zwischenablage lesen: " + ex.Message); }
    }

    // Gehört die Zwischenablage gerade dem Ausschnitt-Werkzeug?
    private static bool IsSnipOwner()
    {
        try
        {
            nint owner = GetClipboardOwner();
            if (owner == 0 || GetWindowThreadProcessId(owner, out uint pid) == 0) return false;
            using var process = Process.GetProcessById((int)pid);
            return s_snipTools.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private delegate nint SubclassProc(nint hwnd, uint msg, nint wParam, nint lParam, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetClipboardOwner();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSRegisterSessionNotification(nint hwnd, int flags);
}
