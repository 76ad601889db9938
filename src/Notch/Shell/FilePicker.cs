using System.Runtime.InteropServices;
using Notch.Native;

namespace Notch.Shell;

/// <summary>Der klassische „Datei öffnen“-Dialog – mit Besitzerfenster, also auch aus einem
/// nicht aktivierten Fenster wie der Notch heraus benutzbar.</summary>
internal static class FilePicker
{
    /// <summary>Eine vorhandene Datei wählen; null bei Abbruch. Filter z. B. („Bilder“, „*.png;*.jpg“).</summary>
    public static string? Open(nint owner, string title, params (string Name, string Pattern)[] filters)
    {
        const int max = 32768;
        var file = Marshal.AllocHGlobal(max * 2);
        try
        {
            Marshal.WriteInt16(file, 0);
            var ofn = new Win32.OPENFILENAME
            {
                lStructSize = Marshal.SizeOf<Win32.OPENFILENAME>(),
                hwndOwner = owner,
                lpstrFilter = string.Concat(filters.Select(f => f.Name + "\0" + f.Pattern + "\0")) + "\0",
                nFilterIndex = 1,
                lpstrFile = file,
                nMaxFile = max,
                lpstrTitle = title,
                Flags = Win32.OFN_EXPLORER | Win32.OFN_FILEMUSTEXIST | Win32.OFN_PATHMUSTEXIST | Win32.OFN_NOCHANGEDIR,
            };
            return Win32.GetOpenFileName(ref ofn) ? Marshal.PtrToStringUni(file) : null;
        }
        finally { Marshal.FreeHGlobal(file); }
    }
}
