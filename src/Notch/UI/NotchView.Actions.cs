/*
 * Runs the dashboard tile actions: switching the default audio output, click-through for a window,
 * text recognition and PNG conversion of the newest clip, listing listening ports, and running or
 * installing custom plugins. Each action reports its outcome through a sound and a toast, and a
 * failure ends in the error sound or a sad toast. The port list and the plugin install question
 * use the shared activity card. The port card closes itself through _dismissTimer, while the
 * install question stops that timer so it waits for an answer.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Notch.Core;
using Notch.Media;
using Notch.Native;
using Notch.Shell;

namespace Notch.UI;

/// <summary>Aktionen der Kacheln – Ausgabe, Klick-Durchlass, Screenshot-Text, Ports – und die
/// eigenen Plugins (Manifest-Datei oder Ordner mit manifest.json).</summary>
public sealed partial class NotchView
{
    /// <summary>Nächste Ausgabe im Kreis.</summary>
    void NextOutput()
    {
        // With fewer than two outputs there is nothing to cycle through, so only the error sound
        // plays.
        var devs = AudioMixer.Outputs();
        if (devs.Count < 2) { Sounds.Play(Sfx.Error); return; }
        // If no device is marked default, FindIndex gives -1 and (i + 1) % Count picks index 0.
        // With three devices and the default at index 2, (2 + 1) % 3 = 0 wraps back to the first.
        var i = devs.FindIndex(o => o.IsDefault);
        var next = devs[(i + 1) % devs.Count];
        // When SetDefaultOutput returns false, nothing plays and nothing is logged.
        if (AudioMixer.SetDefaultOutput(next.Id))
        {
            Sounds.Play(Sfx.Tick);
            Log.Info($"Ausgabe: {next.Name}");
        }
    }

    /// <summary>Letztes aktives Fenster klick-durchlässig (oder wieder normal).</summary>
    void ToggleGhost()
    {
        // A nonzero LastGhost handle is used before the foreground window. Zero means there is
        // none, and only then is the foreground window taken.
        var h = WindowPins.LastGhost; if (h == 0) h = Win32.GetForegroundWindow();
        // ToggleGhost yields the new state and the window title. Any result that does not match
        // that pair counts as refusal.
        if (WindowPins.ToggleGhost(h) is not (var on, var title)) { Sounds.Play(Sfx.Error); Toast("Geht hier nicht", "Dieses Fenster lässt keinen Klick-Durchlass zu.", Mood.Sad, 2400); return; }
        Sounds.Play(Sfx.Toggle);
        Log.Info($"Klick-Durchlass: {(on ? "an" : "aus")}");
        Toast(on ? "Klick-Durchlass an" : "Klick-Durchlass aus",
            on ? $"{Truncate(title, 40)} bleibt sichtbar, Klicks gehen durch – dieselbe Kachel schaltet zurück."
               : $"{Truncate(title, 40)} nimmt wieder Klicks an.", Mood.Idle, 3000);
    }

    /// <summary>Text im letzten Screenshot lesen – das Bild kommt aus dem Ablage-Verlauf.</summary>
    async Task OcrLatestClipAsync()
    {
        // The first clip-history item is used as the latest screenshot. An empty history ends in a
        // hint instead of a scan.
        if (_clips.Items.FirstOrDefault() is not { } clip) { Toast("Kein Screenshot", "Mach zuerst einen Ausschnitt mit Win+Umschalt+S.", Mood.Idle, 2600); return; }
        // A null result means no text was read and leads to the "Kein Text gefunden" toast.
        var text = await TextScan.RecognizeAsync(clip.Path);
        if (text != null) CopyRecognized(text);
        else Toast("Kein Text gefunden", "Auf dem letzten Screenshot konnte ich nichts lesen.", Mood.Sad, 2400);
    }

    /// <summary>„Als PNG in Zwischenablage" – das letzte Bild aus der Notch-Zwischenablage, in PNG.</summary>
    async Task ConvertImageAsync()
    {
        if (_clips.Items.FirstOrDefault() is not { } clip) { Toast("Kein Bild", "Mach zuerst einen Ausschnitt mit Win+Umschalt+S oder kopiere ein Bild.", Mood.Idle); return; }
        try
        {
            var path = await FileConvert.ConvertAsync(clip.Path, "png", null);
            // A false result from setting the clipboard is turned into an IOException. That way
            // the same catch logs it and shows the failure toast.
            if (!await ClipboardWatcher.SetImageAsync(path)) throw new IOException("Zwischenablage belegt");
            Log.Info($"PNG in Zwischenablage: {path}");
            Sounds.Play(Sfx.Copy);
            Toast("Als PNG kopiert", Truncate(Path.GetFileName(path), 40));
        }
        catch (Exception ex) { Log.Error("PNG-Konvert", ex); Toast("Geht gerade nicht", "Das Umwandeln ist fehlgeschlagen", Mood.Sad); }
    }

    /// <summary>„Offene Ports" – die lauschenden Entwicklungsserver, mit Beenden je Eintrag.</summary>
    void ShowPorts()
    {
        var ports = SystemTweaks.ListeningPorts();
        if (ports.Count == 0) { Toast("Keine offenen Ports", "Gerade lauscht kein Entwicklungsserver.", Mood.Idle, 2400); return; }
        // The summary text lists up to eight ports. Only the first four get an end button.
        var lines = ports.Take(8).Select(p => $"{p.Port} {p.Process}");
        // Each button's closure captures its own port entry. It closes the card before the success
        // or failure toast.
        var kills = ports.Take(4).Select(p => new ValueTuple<string, Action>($"{p.Port} beenden", () =>
        {
            EndActivity();
            if (SystemTweaks.KillProcess(p.Pid)) { Sounds.Play(Sfx.Success); Toast($"Port {p.Port} frei", $"{p.Process} beendet", Mood.Happy, 2200); }
            else { Sounds.Play(Sfx.Error); Toast("Nicht beendet", $"{p.Process} lässt sich nicht beenden (Rechte?).", Mood.Sad, 2600); }
        })).ToList();
        ShowActivity($"{ports.Count} offene {(ports.Count == 1 ? "Port" : "Ports")}", string.Join(" · ", lines), 72f, Mood.Curious, new("Schließen", EndActivity), null, false, false, false, 0, false, kills);
        // The ports card closes on its own after 15 seconds.
        _dismissTimer.Interval = TimeSpan.FromSeconds(15); _dismissTimer.Start();
    }

    /// <summary>Eigenes Plugin ausführen, das Ergebnis kommt als Toast.</summary>
    async Task RunCustomAsync(PluginManifest m)
    {
        Sounds.Play(Sfx.Tap);
        var result = await CustomPlugins.RunAsync(m);
        // A result that begins with "Fehler" (case-sensitive) is shown with the sad mood, and
        // anything else with the happy one.
        Toast(m.Name, result, result.StartsWith("Fehler", StringComparison.Ordinal) ? Mood.Sad : Mood.Happy, 2400);
    }

    /// <summary>
    /// .notchplugin and .json paths, in any case, count by extension alone. A folder counts only if
    /// it contains manifest.json. The contents are checked later by CustomPlugins.Read.
    /// </summary>
    static bool IsPluginPath(string path) =>
        path.EndsWith(".notchplugin", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
        || Directory.Exists(path) && File.Exists(Path.Combine(path, "manifest.json"));

    /// <summary>Plugin-Manifest lesen und nachfragen, ob es installiert werden soll.</summary>
    void OfferPluginInstall(string path)
    {
        var m = CustomPlugins.Read(path, out var error);
        // A null manifest shows the reader's error, or "manifest.json fehlt" when no error text
        // came back.
        if (m == null) { Sounds.Play(Sfx.Error); Toast("Kein gültiges Plugin", error ?? "manifest.json fehlt", Mood.Sad, 3200); return; }
        Sounds.Play(Sfx.Ask);
        ShowActivity($"Plugin „{Truncate(m.Name, 40)}“ installieren?", $"{CustomPlugins.Describe(m.Action)} – nur, wenn du auf die Kachel klickst.", 96f, Mood.Ask,
            new("Installieren", () =>
            {
                // Installation happens only when the install button is clicked. Cancelling just
                // closes the card.
                CustomPlugins.Install(m);
                Log.Info($"Plugin installiert: {m.Name}");
                Sounds.Play(Sfx.Success);
                EndActivity();
                Toast("Installiert", $"„{Truncate(m.Name, 40)}“ steht jetzt im Dashboard.", Mood.Happy, 2400);
            }),
            new("Abbrechen", EndActivity));
        // Stopping the dismiss timer keeps the question open until the user picks a button.
        _dismissTimer.Stop();
    }
}
