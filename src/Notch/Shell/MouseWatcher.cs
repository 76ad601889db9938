using System.Runtime.InteropServices;
using Notch.Core;
using Notch.Native;

namespace Notch.Shell;

/// <summary>
/// Globaler Maus-Hook (WH_MOUSE_LL) auf einem eigenen Thread: meldet Bewegungen in der Zone um die Notch
/// (Hover, Ziehen), jeden Druck der linken Taste, Klicks für die Farbpipette (die dann nicht beim Fenster
/// darunter ankommen) und Strg+Alt+Mausrad über angepinnten Fenstern. Die Ereignisse kommen auf dem
/// Hook-Thread; die Ansicht reicht sie selbst an ihren Thread weiter.
/// </summary>
internal sealed class MouseWatcher
{
    const uint WM_REINSTALL = 0x8001;   // WM_APP + 1: Hook neu setzen

    /// <summary>Zeiger bewegt (Bildschirmpixel, linke Taste gehalten) – in der Zone und einmal beim Verlassen.</summary>
    public event Action<int, int, bool>? Moved;
    /// <summary>Linke Taste gedrückt (true) oder losgelassen (false), überall auf dem Bildschirm.</summary>
    public event Action<bool>? LeftButton;
    /// <summary>Klick während der Pipette: Position und ob es die rechte Taste war.</summary>
    public event Action<int, int, bool>? Picked;

    long _pos;                                   // x und y in einem Wert, damit beide zusammen gelesen werden
    volatile bool _left, _picking, _wasInside, _swallowLeftUp, _swallowRightUp;
    volatile int _zl = int.MinValue, _zt = int.MinValue, _zr = int.MaxValue, _zb = int.MaxValue;
    long _lastEvent;
    Thread? _thread;
    volatile uint _threadId;
    nint _hook;
    Win32.HookProc? _proc;                       // hält den Delegaten am Leben, solange der Hook steht

    /// <summary>Letzte bekannte Zeigerposition in Bildschirmpixeln.</summary>
    public (int, int) Position
    {
        get { long p = Interlocked.Read(ref _pos); return ((int)(p >> 32), (int)p); }
        private set => Interlocked.Exchange(ref _pos, ((long)value.Item1 << 32) | (uint)value.Item2);
    }

    /// <summary>Wird die linke Taste gerade gehalten?</summary>
    public bool LeftDown => _left;

    /// <summary>Pipette aktiv: Klicks werden abgefangen und als <see cref="Picked"/> gemeldet.</summary>
    public bool Picking { get => _picking; set => _picking = value; }

    /// <summary>Hook-Thread starten.</summary>
    public void Start()
    {
        if (_thread is { IsAlive: true }) return;
        RefreshPosition();
        _thread = new Thread(Run) { IsBackground = true, Name = "Maus-Hook" };
        _thread.Start();
    }

    /// <summary>Kommen Zeigerereignisse am Fenster an, der Hook meldet aber nichts mehr, hat Windows ihn
    /// entfernt (zu langsam beantwortet): dann neu setzen.</summary>
    public void EnsureAlive()
    {
        if (_thread is not { IsAlive: true }) { Start(); return; }
        if (Environment.TickCount64 - Interlocked.Read(ref _lastEvent) > 1000 && _threadId != 0)
            Win32.PostThreadMessage(_threadId, WM_REINSTALL, 0, 0);
    }

    /// <summary>Position und linke Taste direkt abfragen (falls der Hook etwas verpasst hat).</summary>
    public void RefreshPosition()
    {
        if (Win32.GetCursorPos(out var p)) Position = (p.X, p.Y);
        _left = (Win32.GetAsyncKeyState(Win32.VK_LBUTTON) & 0x8000) != 0;
    }

    /// <summary>Zone in Bildschirmpixeln, in der Bewegungen gemeldet werden.</summary>
    public void SetZone(int left, int top, int right, int bottom)
    {
        _zl = left; _zt = top; _zr = right; _zb = bottom;
    }

    void Run()
    {
        _threadId = Win32.GetCurrentThreadId();
        Install();
        while (Win32.GetMessage(out var msg, 0, 0, 0) > 0)
            if (msg.message == WM_REINSTALL)
            {
                Log.Warn("Maus-Hook war weg – neu gesetzt");
                Install();
            }
        if (_hook != 0) Win32.UnhookWindowsHookEx(_hook);
    }

    void Install()
    {
        if (_hook != 0) Win32.UnhookWindowsHookEx(_hook);
        _proc ??= Proc;
        _hook = Win32.SetWindowsHookEx(Win32.WH_MOUSE_LL, _proc, Win32.GetModuleHandle(null), 0);
        if (_hook == 0) Log.Warn($"Maus-Hook: Fehler {Marshal.GetLastPInvokeError()}");
        Interlocked.Exchange(ref _lastEvent, Environment.TickCount64);
    }

    nint Proc(int code, nint wParam, nint lParam)
    {
        if (code < 0) return Win32.CallNextHookEx(_hook, code, wParam, lParam);
        Interlocked.Exchange(ref _lastEvent, Environment.TickCount64);
        var info = Marshal.PtrToStructure<Win32.MSLLHOOKSTRUCT>(lParam);
        int x = info.pt.X, y = info.pt.Y;
        try
        {
            switch ((int)wParam)
            {
                case Win32.WM_MOUSEMOVE:
                    Position = (x, y);
                    bool inside = x >= _zl && x <= _zr && y >= _zt && y <= _zb;
                    if (inside || _wasInside) Moved?.Invoke(x, y, _left);
                    _wasInside = inside;
                    break;
                case Win32.WM_LBUTTONDOWN:
                    Position = (x, y);
                    if (_picking) { _swallowLeftUp = true; Picked?.Invoke(x, y, false); return 1; }
                    _left = true;
                    LeftButton?.Invoke(true);
                    break;
                case Win32.WM_LBUTTONUP:
                    if (_swallowLeftUp) { _swallowLeftUp = false; return 1; }
                    _left = false;
                    LeftButton?.Invoke(false);
                    break;
                case Win32.WM_RBUTTONDOWN when _picking:
                    _swallowRightUp = true;
                    Picked?.Invoke(x, y, true);
                    return 1;
                case Win32.WM_RBUTTONUP when _swallowRightUp:
                    _swallowRightUp = false;
                    return 1;
                case Win32.WM_MOUSEWHEEL:
                    // Strg+Alt+Mausrad über einem angepinnten Fenster stellt dessen Deckkraft.
                    if ((Win32.GetAsyncKeyState(Win32.VK_CONTROL) & 0x8000) != 0 && (Win32.GetAsyncKeyState(Win32.VK_MENU) & 0x8000) != 0
                        && WindowPins.OnWheel(x, y, (short)(info.mouseData >> 16)))
                        return 1;
                    break;
            }
        }
        catch (Exception ex) { Log.Error("Maus-Hook", ex); }
        return Win32.CallNextHookEx(_hook, code, wParam, lParam);
    }
}
