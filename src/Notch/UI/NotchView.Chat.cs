/*
 * Connects Mochi's assistant to its answer providers and carries out the actions it asks for.
 * InitCloud hands the assistant a callback that builds the provider list again for each question:
 * cloud providers with a stored key come first, then the local Ollama endpoint once a model is
 * known. The settings cards test a key against its provider before it is encrypted and saved.
 * RunToolAsync maps a tool name and its string arguments to an action and returns a short sentence
 * describing the outcome. ChatAsync feeds text through the normal chat path and picks out the
 * reply.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Notch.Core;
using Notch.Voice;

namespace Notch.UI;

// Mochis KI: Anbieter und Schlüssel, die 16 Werkzeuge der Sprach-KI und der Chat als Aufruf.
public sealed partial class NotchView
{
    /// <summary>KI-Anbieter mit OpenAI-kompatibler Schnittstelle, in dieser Reihenfolge gefragt. Ihre Schlüssel liegen
    /// verschlüsselt in <see cref="Settings.AiKeys"/> unter der Id.</summary>
    private static readonly (string Id, string Name, string BaseUrl, string Model, string? VisionModel, string KeyPage)[] s_cloudProviders =
    [
        ("groq", "Groq", "https://api.groq.com/openai/v1", "llama-3.3-70b-versatile",
            "meta-llama/llama-4-scout-17b-16e-instruct", "console.groq.com/keys"),
        ("gemini", "Gemini", "https://generativelanguage.googleapis.com/v1beta/openai", "gemini-2.0-flash",
            "gemini-2.0-flash", "aistudio.google.com/apikey"),
    ];

    /// <summary>
    /// This is the Win32 call that locks the user's session. Its return value is ignored by its one
    /// caller.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool LockWorkStation();

    /// <summary>Die Sprach-KI fragt bei jeder Frage nach den Anbietern. Ohne Cloud-Schlüssel lädt Ollama sein
    /// Modell schon jetzt, damit die erste Antwort nicht warten muss.</summary>
    private void InitCloud()
    {
        // This assigns the method group rather than a finished list. Providers therefore runs on
        // every question, so a key that is saved or removed later takes effect without a restart.
        Assistant.Providers = Providers;
        // The local model is warmed up only when no cloud provider has a stored key. The warm-up
        // task is not awaited.
        if (!s_cloudProviders.Any(c => CloudKey(c.Id) is { Length: > 0 }))
            _ = Brain.WarmUpAsync();
    }

    /// <summary>Erst die Cloud-Anbieter mit Schlüssel, dann Ollama auf diesem PC, sobald dort ein Modell bekannt ist.</summary>
    private IReadOnlyList<Assistant.Provider> Providers()
    {
        // The list order sets the order in which the assistant tries providers: the order of
        // s_cloudProviders first, then Ollama with an empty key.
        var list = new List<Assistant.Provider>();
        foreach (var c in s_cloudProviders)
            if (CloudKey(c.Id) is { Length: > 0 } key)
                list.Add(new(c.Name, c.BaseUrl, c.Model, key, c.VisionModel));
        // The local entry needs a detected model. Its base URL is taken from Brain's HttpClient.
        if (Brain.s_model is { } local) list.Add(new("Ollama", Brain.s_http.BaseAddress!.ToString(), local, ""));
        else _ = Brain.EnsureAsync();   // läuft Ollama inzwischen, ist es bei der nächsten Frage dabei
        return list;
    }

    /// <summary>Einstellungen → Mochi: je Anbieter ein Schlüssel (erst geprüft, dann verschlüsselt gespeichert), dazu
    /// der Stand von Ollama.</summary>
    private UIElement[] CloudCards()
    {
        // A group heading comes first, then one card per cloud provider, then the Ollama status
        // card.
        var cards = new List<UIElement> { SettingsWindow.Group("KI-Anbieter") };
        foreach (var (id, name, baseUrl, model, vision, keyPage) in s_cloudProviders)
        {
            // Captured when the card is built. It decides the placeholder, the card text, whether
            // Remove appears and the last argument passed to Action.
            bool stored = CloudKey(id) is { Length: > 0 };
            var status = new TextBlock { Style = Res.Style("SettingsDescription"), MaxWidth = 260, TextWrapping = TextWrapping.Wrap };
            var box = new PasswordBox { PlaceholderText = stored ? "Neuer Schlüssel" : "API-Schlüssel", Width = 200 };
            AutomationProperties.SetName(box, name + "-Schlüssel");
            // The action handed to Action is empty. The real handler is attached through Click
            // below because it refers to check, which cannot be used inside its own initializer.
            var check = SettingsWindow.Action("Prüfen", () => { }, true, !stored);
            check.Click += async (_, _) =>
            {
                // Blank input is ignored. The button stays disabled while the test runs, so one
                // click cannot start a second test. A non-null result from TestAsync is the error
                // to show; null means the key works.
                string key = box.Password.Trim();
                if (key.Length == 0) return;
                check.IsEnabled = false;
                status.Text = "Prüfe …";
                string? error = await Assistant.TestAsync(new(name, baseUrl, model, key, vision));
                check.IsEnabled = true;
                if (error != null)
                {
                    status.Text = error;
                    Sounds.Play(Sfx.Error);
                    return;
                }
                // Only a key that passed the test is stored, encrypted under the provider id.
                // SaveSetting changes and saves the settings under a lock. The refresh matters
                // because stored was captured when this card was built.
                SaveSetting(() => _settings.AiKeys[id] = Vault.Protect(key));
                Sounds.Play(Sfx.Success);
                _settingsWindow?.Refresh();
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(box);
            row.Children.Add(check);
            // Removal is offered only for a stored key. Confirming deletes that id's entry and
            // refreshes the page.
            if (stored)
                row.Children.Add(SettingsWindow.Confirm("Entfernen", $"Den {name}-Schlüssel löschen?", "Entfernen", () =>
                {
                    SaveSetting(() => _settings.AiKeys.Remove(id));
                    _settingsWindow?.Refresh();
                }));
            var right = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
            right.Children.Add(row);
            right.Children.Add(status);
            cards.Add(SettingsWindow.Card("\uE8D7", name,
                stored ? "Schlüssel gespeichert – Mochi fragt zuerst hier, auch zu Bildern."
                       : $"Mit einem kostenlosen Schlüssel ({keyPage}) antwortet Mochi klüger und sieht Bilder an.",
                right));
        }
        // This card has no controls. Its text depends only on whether a local model was detected.
        cards.Add(SettingsWindow.Card("\uE7F4", "Ollama auf diesem PC",
            Brain.s_model is { } local ? $"Antwortet lokal mit {local} – ohne Internet."
                : "Nicht gefunden. Mit Ollama (ollama.com) antwortet Mochi auch ohne Schlüssel, ganz auf diesem PC.",
            null));
        return cards.ToArray();
    }

    /// <summary>Ein Text wie getippt in den Chat; liefert Mochis Antwort darauf (null, wenn keine kam).</summary>
    private async Task<string?> ChatAsync(string text)
    {
        // The item count is taken before sending, so only messages added by this exchange are
        // searched. Example: 10 items before, then the user's text and a reply added; Skip(10)
        // leaves both, and the last non-user one is returned. The result is null if no assistant
        // message was added.
        int before = _chat.Items.Count;
        ChatBox.Text = text;
        await SendChatAsync();
        return _chat.Items.Skip(before).LastOrDefault(m => !m.FromUser)?.Text;
    }

    /// <summary>Führt ein Werkzeug der Sprach-KI aus (<see cref="Assistant.ToolRunner"/>) und antwortet mit einem
    /// kurzen Satz, was getan wurde. Listen und Notizen laufen über <see cref="RunNotesTool"/>.</summary>
    private async Task<string> RunToolAsync(string name, IReadOnlyDictionary<string, string> args)
    {
        // A missing argument becomes an empty string and values are trimmed, so each tool tests
        // Length == 0 rather than null.
        string Arg(string key) => args.TryGetValue(key, out var v) ? v.Trim() : "";
        // Notes and list tools go first. A non-null result means RunNotesTool handled the name and
        // the switch is skipped.
        if (RunNotesTool(name, Arg) is { } done) return done;
        switch (name)
        {
            case "wetter":
                try
                {
                    string answer = await Weather.AnswerAsync(_settings,
                        Arg("frage") is { Length: > 0 } q ? q : "Wie wird das Wetter heute?", DateTime.Now);
                    Assistant.LastTopic = "wetter";   // „und morgen?“ knüpft daran an
                    // The outfit is picked from keywords in the answer text, checked in order
                    // rain, cold, sun. An answer that mentions both Schirm and sonnig therefore
                    // gets rain. If nothing matches, no outfit is shown.
                    string? outfit = Regex.IsMatch(answer, "Ja, Regen|Schirm|Schauer|Gewitter") ? "rain"
                        : Regex.IsMatch(answer, "Jacke|Schnee") ? "cold"
                        : answer.Contains("sonnig") ? "sun" : null;
                    if (outfit != null) Later(500, () => _blob.WeatherOutfit(outfit));
                    return answer;
                }
                catch (Weather.LocationDeniedException) { return "Gib unter Einstellungen → Datenschutz einen Standort fürs Wetter frei."; }
                catch (Exception e) { Log.Warn("Wetter: " + e.Message); return "Das Wetter kann ich gerade nicht abrufen."; }

            case "app_oeffnen":
            {
                string app = Arg("name");
                if (app.Length == 0) return "Welche App soll ich öffnen?";
                // A matching Start menu shortcut is preferred. Otherwise the raw name goes to the
                // shell, and any exception becomes the not-found reply.
                string? link = StartMenuApp(app);
                try { Process.Start(new ProcessStartInfo(link ?? app) { UseShellExecute = true }); }
                catch (Exception e) { Log.Info("App öffnen: " + e.Message); return $"„{app}“ finde ich auf diesem PC nicht."; }
                // When a shortcut was found, the reply uses its file name, so it names the matched
                // app rather than the spoken words.
                return $"Ich öffne {(link != null ? Path.GetFileNameWithoutExtension(link) : app)}.";
            }

            case "websuche":
            {
                string term = Arg("suchbegriff");
                if (term.Length == 0) return "Wonach soll ich suchen?";
                // The site is matched case-insensitively. Anything other than the two named sites,
                // including an empty value, falls back to the general web search. The term is
                // URL-escaped before it is appended to the query prefix.
                var (site, url) = Arg("seite").ToLowerInvariant() switch
                {
                    "youtube" => ("YouTube", "https://www.youtube.com/results?search_query="),
                    "wikipedia" => ("Wikipedia", "https://de.wikipedia.org/w/index.php?search="),
                    _ => ("Google", "https://www.google.com/search?q="),
                };
                OpenUrl(url + Uri.EscapeDataString(term));
                return $"Ich suche bei {site} nach „{term}“.";
            }

            case "musik":
            {
                string term = Arg("suche");
                if (term.Length == 0) return "Was soll ich auf Spotify suchen?";
                // The term is escaped so that spaces and special characters survive inside the
                // custom-scheme URI.
                OpenUrl("spotify:search:" + Uri.EscapeDataString(term));
                return $"Ich suche auf Spotify nach „{term}“.";
            }

            case "rechnen":
                return Calculator.TryEvaluate(Arg("ausdruck"), out double result)
                    ? $"Das ergibt {Calculator.Format(result)}."
                    : "Das kann ich nicht ausrechnen.";

            case "timer":
            {
                // A comma decimal is turned into a point and parsed invariantly, so "1,5" gives
                // 1.5 minutes, which is 90 seconds. Zero, negative values and anything over 1440
                // minutes (24 hours) get the question back.
                if (!double.TryParse(Arg("minuten").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double minutes)
                    || minutes <= 0 || minutes > 24 * 60)
                    return "Wie lange soll der Timer laufen?";
                var d = TimeSpan.FromMinutes(minutes);
                StartCountdown(d, false);
                Sounds.Play(Sfx.Toggle);
                return $"Timer läuft: {Fmt(d)} – ich sag Bescheid.";
            }

            case "erinnerung":
            {
                string text = Arg("text");
                // The tool's arguments are rebuilt into a German command sentence so
                // CommandParser's date handling is reused. Only a Reminder result with a Due value
                // is accepted.
                var c = CommandParser.Parse($"Erinnere mich {Arg("wann")} an {text}", DateTime.Now);
                if (c.Kind != CommandKind.Reminder || c.Due is not { } due) return "Wann soll ich dich erinnern?";
                // The tool's text gets a capital first letter. If it is empty, the text the parser
                // extracted is used instead.
                if (text.Length > 0) text = char.ToUpper(text[0]) + text[1..];
                else text = c.Text;
                // The item is saved before ScheduleReminders runs, and the Mochi page is rendered
                // again afterwards.
                _mem.Items.Add(new MemoryItem { Text = text, Due = due });
                _mem.Save();
                ScheduleReminders();
                Sounds.Play(Sfx.Drop);
                _blob.Gulp();
                RenderMochiPage();
                return $"Ich erinnere dich {CommandParser.When(due, DateTime.Now)}: {text}.";
            }

            case "akku":
            {
                var p = _power.Current;
                if (!p.HasBattery) return "Dieser PC hat keinen Akku – er hängt am Strom.";
                // Charging wins over PluggedIn in the wording. If neither is true, the sentence
                // ends after the percentage.
                return $"Der Akku ist bei {p.Percent} %" + (p.Charging ? " und lädt gerade." : p.PluggedIn ? ", das Netzteil steckt." : ".");
            }

            case "bildschirm_sperren":
                Later(900, () => LockWorkStation());   // erst die Antwort, dann sperren
                return "Ich sperre den PC.";

            default:
                // An unknown tool name is logged and answered with a fixed sentence instead of
                // throwing.
                Log.Warn("Unbekanntes Werkzeug: " + name);
                return "Das kann ich noch nicht.";
        }
    }

    /// <summary>Verknüpfung im Startmenü, deren Name zur App passt: genau, dann am Anfang, dann irgendwo.</summary>
    private static string? StartMenuApp(string name)
    {
        // Searches the per-user and all-users Start menu folders recursively, skipping folders
        // that do not exist or cannot be read. The shortcuts are listed once, so the three passes
        // below do not enumerate the disk again.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        var links = new[] { Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu }
            .Select(Environment.GetFolderPath).Where(Directory.Exists)
            .SelectMany(dir => Directory.EnumerateFiles(dir, "*.lnk", options)).ToList();
        string Title(string path) => Path.GetFileNameWithoutExtension(path);
        // Compares file names without .lnk, ignoring case: exact match, then prefix, then
        // substring. Within a pass the first shortcut in enumeration order wins. Example: for
        // "notes", "Notes" beats "Notes Pro" and "Sticky Notes". The result is null when no pass
        // matches.
        return links.FirstOrDefault(l => Title(l).Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? links.FirstOrDefault(l => Title(l).StartsWith(name, StringComparison.OrdinalIgnoreCase))
            ?? links.FirstOrDefault(l => Title(l).Contains(name, StringComparison.OrdinalIgnoreCase));
    }
}
