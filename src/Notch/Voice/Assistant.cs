using System.Net.Http.Json;
using System.Text.Json;

namespace Notch.Voice;

/// <summary>
/// Mochi's mouth – final answer and tool calling, through the providers' chat endpoints.
/// Throws on transport failure; the caller shows its own message.
/// </summary>
public static class Assistant
{
    /// <summary>
    /// Mochi's AI providers, tried in order. Read on every question.
    /// </summary>
    public static Func<IReadOnlyList<Provider>> Providers { get; set; } = () => [];

    /// <param name="Name">Display name.</param>
    /// <param name="Key">API key; empty for a local provider.</param>
    /// <param name="VisionModel">
    /// Separate, vision-capable model for photo questions; null when the provider has none.
    /// </param>
    public sealed record Provider(string Name, string BaseUrl, string Model, string Key, string? VisionModel = null);

    /// <summary>
    /// Mochi's working memory – the conversation so far, oldest first, 10 entries at most
    /// (5 turns), dropped after 2 minutes of silence. Session-only by design.
    /// </summary>
    static readonly List<(string Role, string Content)> s_history = [];

    /// <summary>
    /// Starts at DateTime.MinValue, so memory counts as stale until the first turn is remembered.
    /// </summary>
    static DateTime s_lastTurn;

    /// <summary>
    /// Forgets the conversation and the topic – called by every handler whose answer is not
    /// meant to be continued with a pronoun.
    /// </summary>
    public static void Forget() { s_history.Clear(); LastTopic = null; }

    /// <summary>
    /// The last topic Mochi answered to, cleared by Forget.
    /// </summary>
    public static string? LastTopic { get; set; }

    /// <summary>
    /// True only if this topic was set and the last remembered turn is under 2 minutes old. Setting
    /// LastTopic alone does not reset the clock.
    /// </summary>
    public static bool RecentTopic(string topic) =>
        LastTopic == topic && DateTime.Now - s_lastTurn < TimeSpan.FromMinutes(2);

    /// <summary>Writes one chat message with a role and plain-text content.</summary>
    static void Message(Utf8JsonWriter w, string role, string content)
    {
        w.WriteStartObject();
        w.WriteString("role", role);
        w.WriteString("content", content);
        w.WriteEndObject();
    }

    /// <summary>German day-of-week names, Sunday = 0 (DateTime.DayOfWeek order).</summary>
    static string Day(DateTime d) =>
        new[] { "Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag" }[(int)d.DayOfWeek];

    /// <summary>
    /// Returns the spoken answer for the named tool. An empty string counts as no answer.
    /// </summary>
    public delegate Task<string> ToolRunner(string name, IReadOnlyDictionary<string, string> args);

    /// <summary>
    /// One client is shared by every provider and the key test. The 30-second timeout applies to
    /// each request.
    /// </summary>
    static readonly HttpClient s_cloud = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Asks the providers in order until one gives an answer; null when none did.
    /// </summary>
    public static async Task<string?> AskAsync(string question, string name, ToolRunner run,
        bool chat = false, IReadOnlyList<byte[]>? images = null)
    {
        var withImages = images is { Count: > 0 };
        // Old memory is dropped before the request is built, so a question after 2 minutes of
        // silence is sent without the earlier turns.
        if (DateTime.Now - s_lastTurn > TimeSpan.FromMinutes(2)) s_history.Clear();   // nach 2 Minuten Stille ohne das alte Gespräch fragen
        var system = $"Du bist Mochi, eine Sprachassistentin auf dem PC. Du sprichst mit {name}. " +
            $"Heute ist {Day(DateTime.Now)}. Antworte kurz und auf Deutsch.";
        foreach (var p in Providers())
        {
            // Photo questions go only to providers with a VisionModel, and text questions use
            // Model. A provider without the needed model is skipped.
            var model = withImages ? p.VisionModel : p.Model;
            if (model is null) continue;
            // A key selects the OpenAI-compatible route: /chat/completions with Bearer auth.
            // Without a key, the local /api/chat shape is used.
            var openAi = !string.IsNullOrEmpty(p.Key);
            using var req = new HttpRequestMessage(HttpMethod.Post,
                p.BaseUrl.TrimEnd('/') + (openAi ? "/chat/completions" : "/api/chat"));
            req.Content = new ByteArrayContent(Build(model, openAi, chat, system, question, images, withImages));
            req.Content.Headers.ContentType = new("application/json");
            if (openAi) req.Headers.Authorization = new("Bearer", p.Key);
            using var r = await s_cloud.SendAsync(req);
            // A non-success status moves on to the next provider. Transport errors and timeouts
            // are not caught here and end the whole call.
            if (!r.IsSuccessStatusCode) continue;
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            // The OpenAI shape wraps the reply in choices[0].message. The local API returns
            // message at the root.
            var msg = openAi
                ? doc.RootElement.GetProperty("choices")[0].GetProperty("message")
                : doc.RootElement.GetProperty("message");
            // A reply with no tool call and empty text also falls through to the next provider.
            if (await ToolAsync(msg, run, question, withImages) is { } answer) return answer;
        }
        return null;
    }

    /// <summary>
    /// Checks a key by asking for the one word "Hallo" with a small token budget – the same
    /// /chat/completions call a question makes. Returns null when the key works, otherwise a
    /// German message; never throws.
    /// </summary>
    public static async Task<string?> TestAsync(Provider p)
    {
        try
        {
            // The model name goes through the serializer so quotes or backslashes in it are
            // escaped. The rest is fixed JSON.
            var body = "{" +
                $"\"model\":{JsonSerializer.Serialize(p.Model, AssistantJson.Default.String)},\"max_tokens\":200," +
                "\"messages\":[{\"role\":\"user\",\"content\":\"Antworte nur mit: Hallo\"}]}";
            using var req = new HttpRequestMessage(HttpMethod.Post, p.BaseUrl.TrimEnd('/') + "/chat/completions");
            req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            req.Headers.Authorization = new("Bearer", p.Key);
            using var r = await s_cloud.SendAsync(req);
            // The body is read only for 400. A 400 counts as a key error only when that body
            // mentions the key.
            var msg = r.StatusCode == System.Net.HttpStatusCode.BadRequest
                ? await r.Content.ReadAsStringAsync() : "";
            return r.StatusCode switch
            {
                var s when (int)s is >= 200 and < 300 => null,
                System.Net.HttpStatusCode.BadRequest when msg.Contains("API key", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("API_KEY") => "Schlüssel ungültig",
                System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                    => "Schlüssel ungültig oder ohne Berechtigung",
                System.Net.HttpStatusCode.NotFound => $"Modell „{p.Model}“ nicht gefunden",
                System.Net.HttpStatusCode.TooManyRequests => "Kontingent gerade erschöpft – später erneut",
                var s => $"Fehler {(int)s}",
            };
        }
        catch (Exception e) { return $"Keine Verbindung: {e.Message}"; }
    }

    /// <summary>
    /// Adds a finished turn to the working memory; after more than 2 minutes of silence it
    /// starts afresh, and at most 10 entries are kept.
    /// </summary>
    public static void Remember(string question, string answer)
    {
        if (DateTime.Now - s_lastTurn > TimeSpan.FromMinutes(2)) s_history.Clear();
        s_history.Add(("user", question));
        s_history.Add(("assistant", answer));
        while (s_history.Count > 10) s_history.RemoveAt(0);
        // AskAsync, Remember and RecentTopic all measure silence from this moment.
        s_lastTurn = DateTime.Now;
    }

    // tool calling through the provider's chat API
    const string Tools = """
        [
          {"type":"function","function":{"name":"wetter","description":"Wetter, Regen, Temperatur oder ob man Jacke/Schirm braucht – für heute, morgen, einen Wochentag oder das Wochenende.","parameters":{"type":"object","properties":{"frage":{"type":"string","description":"Die Wetterfrage in eigenen Worten mit Tag, z. B. 'Regnet es morgen?'"}},"required":["frage"]}}},
          {"type":"function","function":{"name":"app_oeffnen","description":"Öffnet ein Programm oder eine App auf dem PC.","parameters":{"type":"object","properties":{"name":{"type":"string","description":"Name der App, z. B. Spotify, Discord, Word"}},"required":["name"]}}},
          {"type":"function","function":{"name":"websuche","description":"Öffnet eine Suche im Browser bei Google, YouTube oder Wikipedia – nur wenn der Nutzer etwas suchen oder nachsehen will.","parameters":{"type":"object","properties":{"suchbegriff":{"type":"string"},"seite":{"type":"string","enum":["google","youtube","wikipedia"]}},"required":["suchbegriff"]}}},
          {"type":"function","function":{"name":"rechnen","description":"Rechnet eine Matheaufgabe exakt aus.","parameters":{"type":"object","properties":{"ausdruck":{"type":"string","description":"z. B. '17*23' oder '20/100*80'"}},"required":["ausdruck"]}}},
          {"type":"function","function":{"name":"timer","description":"Stellt einen Timer.","parameters":{"type":"object","properties":{"minuten":{"type":"number"}},"required":["minuten"]}}},
          {"type":"function","function":{"name":"erinnerung","description":"Erinnert später an etwas.","parameters":{"type":"object","properties":{"text":{"type":"string","description":"Woran erinnern"},"wann":{"type":"string","description":"z. B. 'in 20 Minuten', 'morgen um 8 Uhr'"}},"required":["text","wann"]}}},
          {"type":"function","function":{"name":"musik","description":"Sucht Musik, einen Künstler oder eine Playlist auf Spotify.","parameters":{"type":"object","properties":{"suche":{"type":"string"}},"required":["suche"]}}},
          {"type":"function","function":{"name":"notiz_speichern","description":"Speichert eine freie Notiz (Gedanke, Idee, Info zum Merken).","parameters":{"type":"object","properties":{"text":{"type":"string"}},"required":["text"]}}},
          {"type":"function","function":{"name":"liste_hinzufuegen","description":"Setzt Einträge auf eine Liste, z. B. Einkaufsliste oder To-do.","parameters":{"type":"object","properties":{"liste":{"type":"string","description":"z. B. Einkaufsliste, To-do, Packliste"},"eintraege":{"type":"string","description":"Einträge, mit Komma getrennt"}},"required":["liste","eintraege"]}}},
          {"type":"function","function":{"name":"liste_entfernen","description":"Entfernt Einträge von einer Liste.","parameters":{"type":"object","properties":{"liste":{"type":"string"},"eintraege":{"type":"string"}},"required":["liste","eintraege"]}}},
          {"type":"function","function":{"name":"liste_lesen","description":"Sagt, was auf einer Liste steht.","parameters":{"type":"object","properties":{"liste":{"type":"string"}},"required":["liste"]}}},
          {"type":"function","function":{"name":"liste_senden","description":"Schickt eine Liste ans Handy.","parameters":{"type":"object","properties":{"liste":{"type":"string"}},"required":["liste"]}}},
          {"type":"function","function":{"name":"letzte_notiz","description":"Sagt die zuletzt geschriebene Notiz.","parameters":{"type":"object","properties":{}}}},
          {"type":"function","function":{"name":"notizen_oeffnen","description":"Öffnet das Notizfenster.","parameters":{"type":"object","properties":{}}}},
          {"type":"function","function":{"name":"akku","description":"Akkustand des Laptops.","parameters":{"type":"object","properties":{}}}},
          {"type":"function","function":{"name":"bildschirm_sperren","description":"Sperrt den PC.","parameters":{"type":"object","properties":{}}}}
        ]
        """;

    /// <summary>
    /// The bytes of one chat request body: the OpenAI-compatible shape for cloud providers,
    /// the local shape (keep_alive, options, photos as base64 "images") otherwise. Both carry
    /// the system prompt, the working memory, the question (with its photos, if any) and the tools.
    /// </summary>
    static byte[] Build(string model, bool openAi, bool chat, string system, string question,
        IReadOnlyList<byte[]>? images, bool withImages)
    {
        var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("model", model);
            w.WriteBoolean("stream", false);
            if (openAi)
            {
                w.WriteNumber("temperature", 0.3);
                w.WriteNumber("max_tokens", 700);
            }
            else
            {
                // Asks the local server to keep the model loaded for 60 seconds after the reply.
                w.WriteString("keep_alive", "60s");
                w.WriteStartObject("options");
                // Local token budget: 320 for chat, 120 otherwise. Cloud requests always allow
                // 700.
                w.WriteNumber("num_predict", chat ? 320 : 120);
                w.WriteNumber("temperature", 0.3);
                w.WriteEndObject();
            }
            w.WriteStartArray("messages");
            Message(w, "system", system);
            // The memory goes between the system prompt and the new question, oldest first, in the
            // same role/content shape.
            foreach (var (role, content) in s_history)
                Message(w, role, content);
            if (withImages && !openAi)
            {
                // the local /api/chat takes text content and the photos as a base64 "images" list
                w.WriteStartObject();
                w.WriteString("role", "user");
                w.WriteString("content", question);
                w.WriteStartArray("images");
                foreach (var img in images!)
                    w.WriteStringValue(Convert.ToBase64String(img));
                w.WriteEndArray();
                w.WriteEndObject();
            }
            else if (withImages)
            {
                w.WriteStartObject();
                w.WriteString("role", "user");
                w.WriteStartArray("content");
                w.WriteStartObject();
                w.WriteString("type", "text");
                w.WriteString("text", question);
                w.WriteEndObject();
                foreach (var img in images!)
                {
                    w.WriteStartObject();
                    w.WriteString("type", "image_url");
                    w.WriteStartObject("image_url");
                    // Each photo becomes its own image_url part after the single text part, as a
                    // JPEG data URL.
                    w.WriteString("url", "data:image/jpeg;base64," + Convert.ToBase64String(img));
                    w.WriteEndObject();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            else
            {
                Message(w, "user", question);
            }
            w.WriteEndArray();
            w.WritePropertyName("tools");
            // The tool list is parsed on every request and copied in, so the constant must stay a
            // valid JSON array.
            using (var tools = JsonDocument.Parse(Tools))
                tools.RootElement.WriteTo(w);
            w.WriteEndObject();
        }
        // Read after the writer is disposed, which flushes it. Inside the using block the stream
        // could still be incomplete.
        return ms.ToArray();
    }

    /// <summary>
    /// Turns the model's reply into Mochi's answer: runs the first tool call, or takes the
    /// text. A non-empty answer is remembered; an empty one gives null.
    /// </summary>
    static async Task<string?> ToolAsync(JsonElement msg, ToolRunner run, string question, bool withImages)
    {
        string answer;
        if (msg.TryGetProperty("tool_calls", out var tc) && tc.ValueKind == JsonValueKind.Array && tc.GetArrayLength() > 0)
        {
            // Only the first tool call runs. Further calls in the same reply are ignored.
            var call = tc[0];
            var f = call.GetProperty("function");
            var name = f.GetProperty("name").GetString() ?? "";
            // OpenAI carries the arguments as a JSON *string*, to be parsed separately. Scalars
            // keep their raw text; surrounding quotes are stripped.
            var args = new Dictionary<string, string>();
            if (f.TryGetProperty("arguments", out var argsEl))
            {
                // Handles both shapes. A string is parsed, with an empty string read as {}. An
                // object, as the local API sends, is used directly.
                using var o = argsEl.ValueKind == JsonValueKind.String
                    ? JsonDocument.Parse(argsEl.GetString() is { Length: > 0 } t ? t : "{}") : null;
                var obj = o?.RootElement ?? argsEl;
                // Anything other than an object yields no arguments. The tool still runs with an
                // empty dictionary.
                if (obj.ValueKind == JsonValueKind.Object)
                    foreach (var p in obj.EnumerateObject())
                        args[p.Name] = (p.Value.ValueKind == JsonValueKind.String
                            ? p.Value.GetString()! : p.Value.GetRawText()).Trim().Trim('"', '\'', '„', '“');
            }
            Notch.Core.Log.Info($"Mochi-Werkzeug: {name}({string.Join(", ", args.Select(kv => kv.Key + "=" + kv.Value))})");
            answer = await run(name, args);
        }
        else
        {
            // markdown bold would be spoken and written to the history as is
            answer = (msg.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString()?.Trim().Replace("**", "") : null) ?? "";
        }
        // Null lets AskAsync try the next provider, and nothing is remembered.
        if (answer.Length == 0) return null;
        // The photos themselves are not kept in memory, so the marker records that this question
        // had them.
        Remember(withImages ? "(mit Bild) " + question : question, answer);
        return answer;
    }
}
