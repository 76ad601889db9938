using System.Runtime.InteropServices;
using Notch.Core;
using Notch.Native;

namespace Notch.Shell;

/// <summary>Tastendrücke an das Fenster im Vordergrund (SendInput).</summary>
internal static class Keyboard
{
    /// <summary>Text als Unicode-Zeichen tippen – unabhängig vom Tastaturlayout.</summary>
    public static void Text(string text)
    {
        var inputs = new List<Win32.INPUT>(text.Length * 2);
        foreach (char c in text)
        {
            inputs.Add(Input(0, c, Win32.KEYEVENTF_UNICODE));
            inputs.Add(Input(0, c, Win32.KEYEVENTF_UNICODE | Win32.KEYEVENTF_KEYUP));
        }
        Send(inputs);
    }

    /// <summary>Eine Taste drücken, optional mit gehaltener Zusatztaste (z. B. Strg+A).</summary>
    public static void Press(int vk, int modifier = 0)
    {
        var inputs = new List<Win32.INPUT>(4);
        if (modifier != 0) inputs.Add(Input((ushort)modifier, '\0', 0));
        inputs.Add(Input((ushort)vk, '\0', 0));
        inputs.Add(Input((ushort)vk, '\0', Win32.KEYEVENTF_KEYUP));
        if (modifier != 0) inputs.Add(Input((ushort)modifier, '\0', Win32.KEYEVENTF_KEYUP));
        Send(inputs);
    }

    static Win32.INPUT Input(ushort vk, char scan, uint flags) =>
        new() { type = Win32.INPUT_KEYBOARD, ki = new Win32.KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } };

    static void Send(List<Win32.INPUT> inputs)
    {
        if (inputs.Count == 0) return;
        if (Win32.SendInput((uint)inputs.Count, [.. inputs], Marshal.SizeOf<Win32.INPUT>()) != inputs.Count)
            Log.Warn($"Tastatur: Eingabe blockiert (Fehler {Marshal.GetLastPInvokeError()})");
    }
}

/// <summary>Zugangsdaten oder Codes in das Feld mit dem Fokus tippen.</summary>
internal static class AutoType
{
    /// <summary>Benutzer (falls gegeben), Tab, dann das Geheimnis. Mit <paramref name="retype"/> wird der Inhalt
    /// jedes Feldes erst markiert und so ersetzt statt ergänzt.</summary>
    public static void Type(string? user, string secret, bool retype = true)
    {
        if (user != null)
        {
            if (retype) Keyboard.Press('A', Win32.VK_CONTROL);
            Keyboard.Text(user);
            Keyboard.Press(Win32.VK_TAB);
        }
        if (retype) Keyboard.Press('A', Win32.VK_CONTROL);
        Keyboard.Text(secret);
    }
}
