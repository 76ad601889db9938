/*
 * Declares the native Windows calls used by the app, with the structs, constants and callback
 * delegates they need. The structs use sequential layout, so their field order and types must
 * match the native definitions exactly. The size fields in MONITORINFO, APPBARDATA and
 * OPENFILENAME must be filled from Marshal.SizeOf before the call. ForceForeground is the only
 * method with a body. It combines several window imports: it restores a minimized window, briefly
 * attaches input to the foreground thread, then raises the window and detaches again. Delegates
 * handed to the hook and enumeration imports must stay referenced while native code may still call
 * them.
 */
using System.Runtime.InteropServices;

namespace Notch.Native;

/// <summary>
/// Die Win32-Aufrufe, die Notch braucht: Fenster, Monitore, Regionen, Eingabe, Hooks, AppBar.
/// Nur unter Windows lauffähig; anderswo wird es nur übersetzt.
/// </summary>
internal static class Win32
{
    /// <summary>
    /// Library names shared by most imports; shcore, iphlpapi and comdlg32 are named directly at
    /// their imports.
    /// </summary>
    const string User = "user32.dll", Gdi = "gdi32.dll", Kernel = "kernel32.dll", Shell = "shell32.dll";

    // ── Strukturen ───────────────────────────────────────────

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        /// <summary>
        /// Set this to Marshal.SizeOf&lt;MONITORINFO&gt;() before GetMonitorInfo, otherwise the
        /// call fails and the rectangles stay zero.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        /// <summary>
        /// This layout is what a WH_MOUSE_LL hook receives through lParam; for WM_MOUSEWHEEL the
        /// wheel delta sits in the high word of mouseData.
        /// </summary>
        public POINT pt;
        public uint mouseData, flags, time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        /// <summary>
        /// Filled by GetMessage; the other fields follow the native MSG order.
        /// </summary>
        public nint hwnd;
        public uint message;
        public nint wParam, lParam;
        public uint time;
        public POINT pt;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct APPBARDATA
    {
        /// <summary>
        /// Must hold the struct size before any SHAppBarMessage call.
        /// </summary>
        public int cbSize;
        public nint hWnd;
        public uint uCallbackMessage, uEdge;
        public RECT rc;
        public nint lParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public nint dwExtraInfo;
    }

    /// <summary>INPUT für die Tastatur; die Union ist so groß wie MOUSEINPUT, darum das Polster.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        /// <summary>
        /// INPUT_KEYBOARD here, so the union is read as KEYBDINPUT.
        /// </summary>
        public uint type;
        public KEYBDINPUT ki;
        /// <summary>
        /// SendInput checks its size argument against the native INPUT size, so
        /// Marshal.SizeOf&lt;INPUT&gt;() including this padding must be passed.
        /// </summary>
        public long pad;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OPENFILENAME
    {
        public int lStructSize;
        public nint hwndOwner, hInstance;
        /// <summary>
        /// Name and pattern pairs separated by NUL and ended by an extra NUL, as FilePicker builds
        /// it.
        /// </summary>
        public string lpstrFilter;
        public nint lpstrCustomFilter;
        public int nMaxCustFilter, nFilterIndex;
        /// <summary>
        /// An unmanaged buffer rather than a string, so the dialog can write the chosen path into
        /// it; nMaxFile counts characters, not bytes.
        /// </summary>
        public nint lpstrFile;
        public int nMaxFile;
        public nint lpstrFileTitle;
        public int nMaxFileTitle;
        public string? lpstrInitialDir, lpstrTitle;
        public int Flags;
        public short nFileOffset, nFileExtension;
        public string? lpstrDefExt;
        public nint lCustData, lpfnHook, lpTemplateName, pvReserved;
        public int dwReserved, FlagsEx;
    }

    // ── Konstanten ───────────────────────────────────────────

    public const uint MONITOR_DEFAULTTOPRIMARY = 1, MONITOR_DEFAULTTONEAREST = 2;
    /// <summary>
    /// Type argument for GetDpiForMonitor, giving the DPI after the user's scale setting.
    /// </summary>
    public const int MDT_EFFECTIVE_DPI = 0;
    /// <summary>
    /// Affinity values for SetWindowDisplayAffinity; the second keeps the window out of screen
    /// captures.
    /// </summary>
    public const uint WDA_NONE = 0, WDA_EXCLUDEFROMCAPTURE = 0x11;

    /// <summary>
    /// Negative indexes for GetWindowLongPtr and SetWindowLongPtr.
    /// </summary>
    public const int GWL_EXSTYLE = -20, GWLP_HWNDPARENT = -8;
    /// <summary>
    /// Declared as long so they can be combined with the nint returned by GetWindowLongPtr without
    /// sign problems.
    /// </summary>
    public const long WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80,
                      WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000;
    /// <summary>
    /// Insert-after values for SetWindowPos that move a window into or out of the topmost band.
    /// </summary>
    public static readonly nint HWND_TOPMOST = -1, HWND_NOTOPMOST = -2;
    /// <summary>
    /// SWP_FRAMECHANGED makes Windows apply extended-style changes made through SetWindowLongPtr.
    /// </summary>
    public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20;
    public const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4, SW_RESTORE = 9;
    /// <summary>
    /// Takes effect only on windows that have WS_EX_LAYERED.
    /// </summary>
    public const uint LWA_ALPHA = 0x2;
    public const uint GA_ROOT = 2;

    /// <summary>
    /// A low-level mouse hook is called through the message loop of the installing thread, so that
    /// thread has to run GetMessage.
    /// </summary>
    public const int WH_MOUSE_LL = 14;
    public const int WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202,
                     WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205, WM_MOUSEWHEEL = 0x20A;
    /// <summary>
    /// GetAsyncKeyState sets the high bit, giving a negative short, while the key is down.
    /// </summary>
    public const int VK_LBUTTON = 0x01, VK_TAB = 0x09, VK_CONTROL = 0x11, VK_MENU = 0x12;

    /// <summary>
    /// With WINEVENT_OUTOFCONTEXT the callback runs on the thread that set the hook, through its
    /// message loop.
    /// </summary>
    public const uint EVENT_SYSTEM_FOREGROUND = 0x3, EVENT_SYSTEM_MOVESIZEEND = 0xB,
                      EVENT_OBJECT_LOCATIONCHANGE = 0x800B, WINEVENT_OUTOFCONTEXT = 0, WINEVENT_SKIPOWNPROCESS = 2;

    public const uint ABM_NEW = 0, ABM_REMOVE = 1, ABM_QUERYPOS = 2, ABM_SETPOS = 3, ABE_TOP = 1;

    /// <summary>
    /// With KEYEVENTF_UNICODE, wScan carries a UTF-16 code unit and wVk is zero.
    /// </summary>
    public const uint INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4;

    public const uint SPI_GETMOUSE = 0x3, SPI_SETMOUSE = 0x4, SPI_GETMOUSESPEED = 0x70, SPI_SETMOUSESPEED = 0x71,
                      SPIF_UPDATEINIFILE = 0x1, SPIF_SENDCHANGE = 0x2;

    /// <summary>
    /// Access right for OpenProcess ahead of QueryFullProcessImageName; the handle is released with
    /// CloseHandle.
    /// </summary>
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    /// <summary>
    /// State value of SHQueryUserNotificationState when a Direct3D program runs exclusive full
    /// screen.
    /// </summary>
    public const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;
    public const int OFN_FILEMUSTEXIST = 0x1000, OFN_PATHMUSTEXIST = 0x800, OFN_NOCHANGEDIR = 0x8, OFN_EXPLORER = 0x80000;

    /// <summary>
    /// Signature for SetWindowsHookEx; the hook procedure should pass the event on through
    /// CallNextHookEx.
    /// </summary>
    public delegate nint HookProc(int code, nint wParam, nint lParam);
    public delegate void WinEventProc(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time);
    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    // ── Kernel ───────────────────────────────────────────────

    [DllImport(Kernel, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateMutex(IntPtr attributes, bool initialOwner, string name);

    [DllImport(Kernel)] public static extern uint GetCurrentThreadId();
    [DllImport(Kernel, CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);
    [DllImport(Kernel)] public static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport(Kernel)] public static extern bool CloseHandle(nint h);

    /// <summary>
    /// size holds the buffer length in characters on entry and the written length on return.
    /// </summary>
    [DllImport(Kernel, CharSet = CharSet.Unicode)]
    public static extern bool QueryFullProcessImageName(nint process, int flags, char[] name, ref int size);

    // ── Fenster ──────────────────────────────────────────────

    [DllImport(User)] public static extern nint GetForegroundWindow();
    [DllImport(User)] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport(User)] public static extern bool BringWindowToTop(nint hwnd);
    [DllImport(User)] public static extern bool IsWindow(nint hwnd);
    [DllImport(User)] public static extern bool IsWindowVisible(nint hwnd);
    [DllImport(User)] public static extern bool IsZoomed(nint hwnd);
    [DllImport(User)] public static extern bool IsIconic(nint hwnd);
    [DllImport(User)] public static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport(User)] public static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport(User)] public static extern nint WindowFromPoint(POINT p);
    [DllImport(User)] public static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport(User)] public static extern nint GetShellWindow();
    [DllImport(User)] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport(User)] public static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport(User)] public static extern bool EnumWindows(EnumWindowsProc proc, nint lParam);
    [DllImport(User, CharSet = CharSet.Unicode)] public static extern int GetWindowTextLength(nint hwnd);
    /// <summary>
    /// max counts characters including the terminating NUL; the return value is the copied length.
    /// </summary>
    [DllImport(User, CharSet = CharSet.Unicode)] public static extern int GetWindowText(nint hwnd, char[] text, int max);
    [DllImport(User, CharSet = CharSet.Unicode)] public static extern int GetClassName(nint hwnd, char[] text, int max);
    [DllImport(User, EntryPoint = "GetWindowLongPtrW")] public static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport(User, EntryPoint = "SetWindowLongPtrW", SetLastError = true)] public static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport(User, SetLastError = true)] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport(User)] public static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport(User, SetLastError = true)] public static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    /// <summary>Holt ein Fenster wirklich nach vorn – auch wenn Windows das fremden Prozessen sonst verwehrt
    /// (Eingabe kurz an den Thread des aktuellen Vordergrunds koppeln).</summary>
    public static bool ForceForeground(nint hwnd)
    {
        // A null handle returns false before any call is made.
        if (hwnd == 0) return false;
        // A minimized window is restored first, so raising it actually shows it.
        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
        // fg is 0 when there is no foreground window.
        uint fg = GetWindowThreadProcessId(GetForegroundWindow(), out _), me = GetCurrentThreadId();
        // Attaches only to a different, existing thread; attached records whether attaching
        // succeeded, so the finally block detaches only then.
        bool attached = fg != 0 && fg != me && AttachThreadInput(me, fg, true);
        try
        {
            BringWindowToTop(hwnd);
            return SetForegroundWindow(hwnd);
        }
        finally { if (attached) AttachThreadInput(me, fg, false); }
    }

    // ── Monitore ─────────────────────────────────────────────

    [DllImport(User)] public static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport(User)] public static extern nint MonitorFromPoint(POINT p, uint flags);
    [DllImport(User)] public static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);
    /// <summary>
    /// Returns an HRESULT, 0 on success.
    /// </summary>
    [DllImport("shcore.dll")] public static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    // ── Regionen ─────────────────────────────────────────────

    public const int RGN_OR = 2;
    /// <summary>
    /// Regions created here belong to the caller and are freed with DeleteObject unless
    /// SetWindowRgn takes them over.
    /// </summary>
    [DllImport(Gdi)] public static extern nint CreateRectRgn(int left, int top, int right, int bottom);
    /// <summary>
    /// dest must already be a region; RGN_OR writes the union of src1 and src2 into it.
    /// </summary>
    [DllImport(Gdi)] public static extern int CombineRgn(nint dest, nint src1, nint src2, int mode);
    [DllImport(Gdi)] public static extern bool PtInRegion(nint region, int x, int y);
    [DllImport(Gdi)] public static extern bool DeleteObject(nint obj);
    /// <summary>
    /// Copies the window region into an existing region handle.
    /// </summary>
    [DllImport(User)] public static extern int GetWindowRgn(nint hwnd, nint region);
    /// <summary>Nach Erfolg gehört die Region dem System – nicht mehr löschen.</summary>
    [DllImport(User)] public static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);

    // ── Eingabe ──────────────────────────────────────────────

    [DllImport(User)] public static extern short GetAsyncKeyState(int key);
    [DllImport(User)] public static extern bool GetCursorPos(out POINT p);
    /// <summary>
    /// Returns the number of events inserted; 0 means the input was blocked or the size was wrong.
    /// </summary>
    [DllImport(User, SetLastError = true)] public static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport(User, SetLastError = true)] public static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint thread);
    [DllImport(User)] public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport(User)] public static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    /// <summary>
    /// Returns 0 after WM_QUIT and -1 on error, so a loop has to check for more than non-zero.
    /// </summary>
    [DllImport(User)] public static extern int GetMessage(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport(User)] public static extern bool PostThreadMessage(uint thread, uint msg, nint wParam, nint lParam);

    [DllImport(User)]
    public static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc proc, uint pid, uint thread, uint flags);
    [DllImport(User)] public static extern bool UnhookWinEvent(nint hook);

    /// <summary>
    /// Array variant for actions that fill or read several ints, such as SPI_GETMOUSE with three
    /// values.
    /// </summary>
    [DllImport(User, EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    public static extern bool SystemParametersInfo(uint action, uint param, int[] value, uint ini);
    [DllImport(User, EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    public static extern bool SystemParametersInfoGet(uint action, uint param, out int value, uint ini);
    /// <summary>
    /// Variant that passes the value itself as pvParam, as SPI_SETMOUSESPEED expects.
    /// </summary>
    [DllImport(User, EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    public static extern bool SystemParametersInfoSet(uint action, uint param, nint value, uint ini);

    // ── Netzwerk ─────────────────────────────────────────────

    public const int TCP_TABLE_OWNER_PID_LISTENER = 3;
    /// <summary>
    /// With a size that is too small, the call reports the required size in size, so a buffer can
    /// be allocated and the call repeated.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    public static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int af, int tableClass, uint reserved);

    // ── Shell ────────────────────────────────────────────────

    [DllImport(Shell)] public static extern nint SHAppBarMessage(uint msg, ref APPBARDATA data);
    [DllImport(Shell)] public static extern int SHQueryUserNotificationState(out int state);
    /// <summary>
    /// Returns false both on cancel and on error.
    /// </summary>
    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetOpenFileName(ref OPENFILENAME ofn);
}
