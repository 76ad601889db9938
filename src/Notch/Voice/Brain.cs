using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Notch.Voice;

/// <summary>
/// Mochis Gehirn: Ollama, komplett lokal, auf Abruf (Ollama wird nur gestartet,
/// wenn es gebraucht wird und noch nicht läuft)
/// </summary>
public static class Brain
{
    /// <summary>das Modell, mit dem Mochi selbst spricht (null = noch unbekannt)</summary>
    internal static string? s_model;

    internal static readonly HttpClient s_http = new()
    {
        BaseAddress = new Uri("http://127.0.0.1:11434"),
        Timeout     = TimeSpan.FromSeconds(40),
    };

    private static readonly string[] s_preferred =
    {
        "qwen2.5:3b", "qwen2.5:1.5b", "llama3.2:3b", "gemma2:2b",
        "qwen2.5:7b", "qwen2.5:latest", "llama3.1:latest", "llama3.1",
    };

    /// <summary>läuft Ollama, und welches Modell nehmen wir? Startet Ollama notfalls selbst</summary>
    internal static async Task<bool> EnsureAsync()
    {
        // At most two queries: if the first fails, Ollama is started once and the list is queried
        // again.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var models  = await s_http.GetFromJsonAsync("/api/tags", BrainJson.Default.Tags);
                var names   = models?.Models.Select(m => m.Name).ToList() ?? new();
                // A preferred model wins in list order; if none is installed, the server's first
                // model is used. An empty list leaves s_model null, so the method returns false.
                s_model     = s_preferred.FirstOrDefault(names.Contains) ?? names.FirstOrDefault();
                return s_model is not null;
            }
            catch
            {
                // nicht erreichbar: einmal selbst starten, danach aufgeben
            }

            // The second failure gives up here, so no second server process is started.
            if (attempt > 0)
                return false;

            // Ollama läuft nicht: selbst starten und kurz warten
            string exe = Path.Combine(Environment.GetFolderPath(
                             Environment.SpecialFolder.LocalApplicationData),
                             "Programs", "Ollama", "ollama.exe");
            if (!File.Exists(exe))
                return false;

            Process.Start(new ProcessStartInfo(exe, "serve")
            {
                CreateNoWindow = true, UseShellExecute = false,
                WindowStyle    = ProcessWindowStyle.Hidden
            });
            // This is a fixed wait. If the server is still starting after 2.5 s, the retry fails
            // and the call returns false.
            await Task.Delay(2500);
        }
        return false;
    }

    /// <summary>lädt das Modell vorab, bevor der Nutzer Mochi überhaupt grüßt</summary>
    public static async Task WarmUpAsync()
    {
        try
        {
            if (await EnsureAsync())
                await AskAsync("Hallo");          // lädt das Modell in den RAM, damit die erste Antwort schneller kommt
        }
        catch { /* nicht wichtig */ }
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0, which is why the array starts with Sonntag. The names stay
    /// German whatever the current culture.
    /// </summary>
    private static string Day(DateTime d) =>
        new[] { "Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag",
                "Freitag", "Samstag" }[(int)d.DayOfWeek];

    /// <summary>
    /// stellt dem Modell eine Frage und liefert eine kurze Antwort (null, wenn Ollama nicht antwortet)
    /// </summary>
    public static async Task<string?> AskAsync(string question, string? name = null)
    {
        // s_model is cached, so the tag list is only queried while no model has been chosen yet.
        if (s_model is null && !await EnsureAsync())
            return null;

        var now = DateTime.Now;
        var req = new ChatReq
        {
            Model    = s_model!,
            Messages = new()
            {
                new Msg
                {
                    Role    = "system",
                    Content = $"Du bist Mochi, ein kleiner, freundlicher Assistent in der Notch von " +
                              $"{name ?? "deinem Nutzer"}s Windows-Laptop. " +
                              $"Antworte auf Deutsch, sehr kurz (höchstens 2 kurze Sätze, max. 25 Wörter), warm und hilfreich, ohne Emojis und ohne Markdown. " +
                              $"Heute ist {Day(now)}, der {now:dd.MM.yyyy}, es ist {now:HH:mm} Uhr. " +
                              $"Wenn du etwas nicht sicher weißt, sag das ehrlich."
                },
                new Msg { Role = "user", Content = question }
            }
        };

        try
        {
            using var response = await s_http.PostAsJsonAsync("/api/chat", req, BrainJson.Default.ChatReq);
            // An error status lands in the catch below, so the caller gets null rather than an
            // exception.
            response.EnsureSuccessStatusCode();
            var res = await response.Content.ReadFromJsonAsync(BrainJson.Default.ChatRes);
            // Fettdruck aus Markdown; die Sprachausgabe soll ihn nicht mitsprechen
            return res?.Message?.Content?.Trim().Replace("**", "");
        }
        catch (Exception e)
        {
            Core.Log.Warn("Ollama: " + e.Message);
            return null;
        }
    }

    public sealed class Msg
    {
        [JsonPropertyName("role")]    public string Role    { get; set; } = "";
        [JsonPropertyName("content")] public string Content { get; set; } = "";
    }

    public sealed class ChatReq
    {
        [JsonPropertyName("model")]     public string       Model     { get; set; } = "";
        [JsonPropertyName("messages")]  public List<Msg>    Messages  { get; set; } = new();
        [JsonPropertyName("keep_alive")]public string       KeepAlive { get; set; } = "60s";
                                                              // nach 60 s ohne Anfrage entlädt Ollama das Modell wieder
        [JsonPropertyName("stream")]    public bool         Stream    { get; set; }
        [JsonPropertyName("options")]   public Dictionary<string, double> Options { get; set; }
                                                              = new() { ["num_predict"] = 90.0, ["temperature"] = 0.4 };
    }

    public sealed class ChatRes
    {
        [JsonPropertyName("message")] public Msg? Message { get; set; }
    }

    public sealed class Tags
    {
        [JsonPropertyName("models")]  public List<Tag> Models { get; set; } = new();
    }

    public sealed class Tag
    {
        [JsonPropertyName("name")]    public string Name { get; set; } = "";
    }
}
