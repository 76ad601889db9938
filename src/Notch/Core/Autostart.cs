/*
 * Adds or removes a per-user Run registry value that starts this executable with --autostart at
 * logon; failures are logged rather than thrown.
 */
using System.Net.Http.Headers;

namespace Notch.Core;

static class Autostart
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "Notch";

    public static void Apply(bool enabled)
    {
        try {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key);
            // Quoting the path keeps paths containing spaces intact.
            if (enabled) k.SetValue(Name, "\"" + Environment.ProcessPath + "\" --autostart");
            else k.DeleteValue(Name, false);
        } catch (Exception ex) { Log.Error("Autostart", ex); }
    }
}
