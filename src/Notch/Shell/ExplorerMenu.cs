using Microsoft.Win32;
using Notch.Core;

namespace Notch.Shell;

/// <summary>
/// Eintrag „Mit Mochi ordnen“ im Kontextmenü des Explorers (auf einem Ordner und im leeren Bereich
/// eines Ordners), nur für den angemeldeten Benutzer (HKCU). Der Explorer startet Notch dann mit
/// <c>--folder "Pfad"</c>; läuft Notch schon, reicht Program.Main den Ordner weiter.
/// </summary>
internal static class ExplorerMenu
{
    const string Verb = "NotchSort";
    const string Label = "Mit Mochi ordnen";
    const string Arg = "--folder";

    // Ordner selbst (%1) und Hintergrund eines geöffneten Ordners (%V).
    static readonly (string Key, string Placeholder)[] s_keys =
    [
        (@"Software\Classes\Directory\shell\" + Verb, "%1"),
        (@"Software\Classes\Directory\Background\shell\" + Verb, "%V"),
    ];

    /// <summary>Menüeintrag anlegen (an) oder entfernen (aus).</summary>
    public static void Apply(bool enabled)
    {
        try
        {
            foreach (var (key, placeholder) in s_keys)
            {
                if (!enabled) { Registry.CurrentUser.DeleteSubKeyTree(key, false); continue; }
                using var k = Registry.CurrentUser.CreateSubKey(key);
                k.SetValue("", Label);
                k.SetValue("Icon", "\"" + Environment.ProcessPath + "\"");
                using var cmd = k.CreateSubKey("command");
                cmd.SetValue("", $"\"{Environment.ProcessPath}\" {Arg} \"{placeholder}\"");
            }
        }
        catch (Exception ex) { Log.Error("Explorer-Menü", ex); }
    }

    /// <summary>Der Ordner aus der Befehlszeile (<c>--folder "Pfad"</c>), sonst null.</summary>
    public static string? FolderFrom(string[] args)
    {
        int i = Array.FindIndex(args, a => a.Equals(Arg, StringComparison.OrdinalIgnoreCase));
        if (i < 0 || i + 1 >= args.Length) return null;
        var path = args[i + 1].Trim();
        // Laufwerk „C:\“ kommt als „C:"“ an: der Backslash vor dem schließenden Anführungszeichen maskiert es.
        if (path.EndsWith('"')) path = path[..^1] + "\\";
        return path.Length == 0 ? null : path;
    }
}
