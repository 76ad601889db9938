using System.Runtime.InteropServices;
using Notch.Native;

namespace Notch.Shell;

/// <summary>
/// Fenster anpinnen (immer im Vordergrund), per Strg+Alt+Mausrad durchsichtig machen und
/// klick-durchlässig schalten. Lösen stellt jeweils den alten Zustand wieder her.
/// </summary>
internal static class WindowPins
{
    /// <summary>Ein Rad-Schritt: gut 10 % Deckkraft (255 → 229 → 203 …).</summary>
    const int AlphaStep = 26;
    /// <summary>Durchsichtiger als 20 % wird es nicht – sonst findet man das Fenster nicht mehr.</summary>
    const int AlphaMin = 51;

    /// <summary>
    /// Records the extended style and topmost state from before the change so that releasing can
    /// restore them. Ghost entries reuse this type and keep Alpha at 255.
    /// </summary>
    sealed class Pin(long exStyle, bool wasTopmost)
    {
        public readonly long ExStyle = exStyle;
        public readonly bool WasTopmost = wasTopmost;
        public byte Alpha = 255;
    }

    static readonly object s_lock = new();
    static readonly Dictionary<nint, Pin> s_pins = [];
    static readonly Dictionary<nint, Pin> s_ghosts = [];

    /// <summary>Das zuletzt klick-durchlässig geschaltete Fenster (es kann nicht mehr vorn stehen), sonst 0.</summary>
    public static nint LastGhost { get; private set; }

    /// <summary>Ist ein angepinntes Fenster gerade durchsichtig gestellt?</summary>
    public static bool Tinted { get { lock (s_lock) return s_pins.Values.Any(p => p.Alpha < 255); } }

    /// <summary>Anpinnen oder lösen. Null, wenn das Fenster sich nicht anfassen lässt (Desktop, Admin-Fenster, Notch selbst).</summary>
    public static (bool Pinned, string Title)? Toggle(nint hwnd)
    {
        hwnd = Root(hwnd);
        if (!Touchable(hwnd)) return null;
        string title = GameDetector.WindowTitle(hwnd);
        lock (s_lock)
        {
            if (s_pins.Remove(hwnd, out var pin))
            {
                // Restore full opacity first. SetAlpha removes layering only if the window was not
                // layered before.
                if (pin.Alpha < 255) SetAlpha(hwnd, pin, 255);
                // A window that was already topmost before pinning stays topmost.
                if (!pin.WasTopmost) Win32.SetWindowPos(hwnd, Win32.HWND_NOTOPMOST, 0, 0, 0, 0, Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
                return (false, title);
            }
            // The style is read before SetWindowPos, so WasTopmost reflects the state before
            // pinning.
            long ex = Win32.GetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE);
            // The pin is stored only if the window accepted topmost. On failure, null is returned
            // and nothing is recorded.
            if (!Win32.SetWindowPos(hwnd, Win32.HWND_TOPMOST, 0, 0, 0, 0, Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE))
                return null;
            s_pins[hwnd] = new Pin(ex, (ex & Win32.WS_EX_TOPMOST) != 0);
            return (true, title);
        }
    }

    /// <summary>Mausrad über einem angepinnten Fenster: Deckkraft in Schritten ändern. True, wenn das Rad verbraucht ist.</summary>
    public static bool OnWheel(int x, int y, int delta)
    {
        // Root resolves a child control under the cursor to its top-level window. The wheel is
        // consumed only over pinned windows.
        var hwnd = Root(Win32.WindowFromPoint(new Win32.POINT { X = x, Y = y }));
        lock (s_lock)
        {
            if (!s_pins.TryGetValue(hwnd, out var pin)) return false;
            byte alpha = Stepped(pin.Alpha, delta);
            // Once the clamp is reached there is no Win32 call, but the wheel still counts as
            // consumed.
            if (alpha != pin.Alpha) SetAlpha(hwnd, pin, alpha);
            return true;
        }
    }

    /// <summary>Deckkraft nach einem Radereignis: je Raste (120) ein Schritt, nach unten durchsichtiger.</summary>
    internal static byte Stepped(byte alpha, int delta)
    {
        // Every non-zero event moves at least one step, so a touchpad delta of 30 gives 1 step.
        // 240 gives 2 steps (+52), and a delta of 0 changes nothing.
        int notches = Math.Sign(delta) * Math.Max(1, Math.Abs(delta) / 120);
        // The clamp keeps the value in 51..255, so the byte cast cannot wrap. Example: 229 with
        // -120 gives 203.
        return (byte)Math.Clamp(alpha + notches * AlphaStep, AlphaMin, 255);
    }

    /// <summary>Deckkraft eines angepinnten Fensters (255 = undurchsichtig, auch für nicht angepinnte).</summary>
    public static byte Alpha(nint hwnd)
    {
        lock (s_lock) return s_pins.TryGetValue(Root(hwnd), out var pin) ? pin.Alpha : (byte)255;
    }

    /// <summary>Klick-Durchlass an oder aus: das Fenster bleibt sichtbar und vorn, Klicks gehen hindurch.</summary>
    public static (bool On, string Title)? ToggleGhost(nint hwnd)
    {
        hwnd = Root(hwnd);
        if (!Touchable(hwnd)) return null;
        string title = GameDetector.WindowTitle(hwnd);
        lock (s_lock)
        {
            if (s_ghosts.Remove(hwnd, out var ghost))
            {
                // Writing back the whole saved style also removes the LAYERED and TRANSPARENT bits
                // added here.
                Win32.SetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE, (nint)ghost.ExStyle);
                if (!ghost.WasTopmost) Win32.SetWindowPos(hwnd, Win32.HWND_NOTOPMOST, 0, 0, 0, 0, Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
                // Falls back to another window that is still ghosted. When none remain, the
                // default key is 0.
                if (LastGhost == hwnd) LastGhost = s_ghosts.Keys.LastOrDefault();
                return (false, title);
            }
            long ex = Win32.GetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE);
            // 0 heißt nur dann Fehler, wenn auch ein Fehlercode gesetzt ist – der alte Stil kann selbst 0 sein.
            Marshal.SetLastSystemError(0);
            if (Win32.SetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE, (nint)(ex | Win32.WS_EX_LAYERED | Win32.WS_EX_TRANSPARENT)) == 0
                && Marshal.GetLastPInvokeError() != 0)
                return null;
            // Ein frisch geschichtetes Fenster zeichnet erst mit gesetzter Deckkraft.
            if ((ex & Win32.WS_EX_LAYERED) == 0) Win32.SetLayeredWindowAttributes(hwnd, 0, 255, Win32.LWA_ALPHA);
            // FRAMECHANGED applies the style change. A ghost is always made topmost because clicks
            // can no longer bring it to the front.
            Win32.SetWindowPos(hwnd, Win32.HWND_TOPMOST, 0, 0, 0, 0, Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE | Win32.SWP_FRAMECHANGED);
            s_ghosts[hwnd] = new Pin(ex, (ex & Win32.WS_EX_TOPMOST) != 0);
            LastGhost = hwnd;
            return (true, title);
        }
    }

    static void SetAlpha(nint hwnd, Pin pin, byte alpha)
    {
        pin.Alpha = alpha;
        bool layeredBefore = (pin.ExStyle & Win32.WS_EX_LAYERED) != 0;
        // Uses the current style rather than the saved one, so bits changed since pinning are
        // kept.
        long ex = Win32.GetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE);
        // A window that was layered before pinning keeps its layering and is only set back to
        // alpha 255.
        if (alpha == 255 && !layeredBefore)
        {
            // Wieder ganz deckend: Schichtung entfernen, das Fenster zeichnet wie vorher.
            Win32.SetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE, (nint)(ex & ~Win32.WS_EX_LAYERED));
            return;
        }
        if ((ex & Win32.WS_EX_LAYERED) == 0) Win32.SetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE, (nint)(ex | Win32.WS_EX_LAYERED));
        Win32.SetLayeredWindowAttributes(hwnd, 0, alpha, Win32.LWA_ALPHA);
    }

    /// <summary>
    /// A handle of 0 stays 0 without calling GetAncestor.
    /// </summary>
    static nint Root(nint hwnd) => hwnd == 0 ? 0 : Win32.GetAncestor(hwnd, Win32.GA_ROOT);

    /// <summary>Nicht: kein Fenster, Desktop/Taskleiste, Notch selbst.</summary>
    static bool Touchable(nint hwnd)
    {
        if (hwnd == 0 || hwnd == Win32.GetShellWindow() || !Win32.IsWindowVisible(hwnd)) return false;
        Win32.GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == Environment.ProcessId) return false;
        var cls = new char[64];
        // GetClassName returns the number of characters copied, 0 on failure. An empty name is not
        // in the list, so the window counts as touchable.
        var name = new string(cls, 0, Win32.GetClassName(hwnd, cls, cls.Length));
        return name is not ("Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd");
    }
}
