using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Notch.Core;
using Notch.Voice;
using Xunit;

namespace Notch.Tests;

public class AssistantTests
{
    // Brain spricht mit seinem festen HttpClient; vor dessen erster Anfrage zeigt er hierher statt auf 11434.
    private static readonly LocalHttp s_ollama = StartOllama();
    private static LocalHttp StartOllama()
    {
        // Answers 500 until a test sets Handle, so Brain sees a failing server by default.
        var s = new LocalHttp(_ => (500, ""));
        // HttpClient refuses a new BaseAddress once it has sent a request. That is why all Brain
        // tests share this one server and swap its Handle.
        Brain.s_http.BaseAddress = new Uri(s.Url);
        return s;
    }

    private static readonly Lazy<AgentBridge> s_bridge = new(() => { var b = new AgentBridge(); b.Start(); return b; });

    private static string Reply(string content) =>
        new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content } }.ToJsonString();

    [Fact]
    public async Task AssistantAnswersInOllamaShapeAndRunsItsToolCalls()
    {
        // Requests are routed by body: the question containing "Wie viel" gets a tool call, and
        // every other request gets a plain reply.
        using var srv = new LocalHttp(r => r.Body.Contains("Wie viel")
            ? (200, """{"message":{"content":"","tool_calls":[{"function":{"name":"rechnen","arguments":{"ausdruck":"17*23"}}}]}}""")
            : (200, Reply("Es ist **sonnig**.")));
        Assistant.Providers = () => [new("Ollama", srv.Url, "llama3.2:3b", "")];
        var calls = new List<(string Name, IReadOnlyDictionary<string, string> Args)>();
        Assistant.ToolRunner run = (n, a) => { calls.Add((n, a)); return Task.FromResult("391"); };

        // Markdown emphasis is stripped from the answer.
        Assert.Equal("Es ist sonnig.", await Assistant.AskAsync("Wie ist das Wetter?", "Alex", run));
        Assert.Equal("/api/chat", srv.Seen[0].Path);
        Assert.Contains("\"keep_alive\"", srv.Seen[0].Body);
        // The tool's output becomes the answer: 17 × 23 = 391.
        Assert.Equal("391", await Assistant.AskAsync("Wie viel ist 17 mal 23?", "Alex", run));
        Assert.Equal(("rechnen", "17*23"), (calls.Single().Name, calls.Single().Args["ausdruck"]));
    }

    [Fact]
    public async Task AssistantSendsPhotosToTheLocalProviderAsItsImagesList()
    {
        // /api/chat nimmt als content nur Text; ein Array weist es ab
        using var srv = new LocalHttp(r => r.Body.Contains("\"content\":[") ? (400, "") : (200, Reply("Eine Katze.")));
        Assistant.Providers = () => [new("Ollama", srv.Url, "llama3.2:3b", "", "llava")];

        Assert.Equal("Eine Katze.", await Assistant.AskAsync("Was ist auf dem Foto?", "Alex", (_, _) => Task.FromResult(""), images: [[1, 2, 3]]));
        // Bytes 1, 2, 3 in Base64 are "AQID", sent in the images list.
        Assert.Contains("\"images\":[\"AQID\"]", srv.Seen.Single().Body);
    }

    [Fact]
    public async Task AssistantAsksTheOpenAiShapeWithKeyWhenTheFirstProviderFails()
    {
        using var broken = new LocalHttp(_ => (500, ""));
        using var cloud = new LocalHttp(_ => (200, """
            {"choices":[{"message":{"role":"assistant","tool_calls":[{"id":"c1","type":"function",
             "function":{"name":"timer","arguments":"{\"minuten\": 5}"}}]}}]}
            """));
        // The first provider answers 500, so the request moves to the second, whose base URL
        // already ends in /v1.
        Assistant.Providers = () => [new("Lokal", broken.Url, "m", ""), new("Cloud", cloud.Url + "/v1", "gpt-x", "sk-test")];

        // The arguments arrive as a JSON string but still reach the runner as a dictionary:
        // minuten 5 gives "timer:5".
        var answer = await Assistant.AskAsync("Stell einen Timer", "Alex", (n, a) => Task.FromResult($"{n}:{a["minuten"]}"));
        Assert.Equal("timer:5", answer);
        var req = Assert.Single(cloud.Seen);
        Assert.Equal("/v1/chat/completions", req.Path);
        Assert.Equal("Bearer sk-test", req.Headers["Authorization"]);

        // keiner antwortet: null, der Aufrufer zeigt seinen Hinweis
        Assistant.Providers = () => [new("Lokal", broken.Url, "m", "")];
        Assert.Null(await Assistant.AskAsync("Hallo", "Alex", (_, _) => Task.FromResult("")));
    }

    [Fact]
    public async Task BrainPicksAPreferredModelFromTagsAndAnswers()
    {
        // Clearing the cached model forces a /api/tags query. llama3.2:3b wins even though it is
        // listed second.
        Brain.s_model = null;
        s_ollama.Handle = r => r.Path == "/api/tags"
            ? (200, """{"models":[{"name":"mistral:7b"},{"name":"llama3.2:3b"}]}""")
            : (200, Reply("Hallo **Alex**!"));
        Assert.Equal("Hallo Alex!", await Brain.AskAsync("Hallo", "Alex"));
        Assert.Contains("\"model\":\"llama3.2:3b\"", s_ollama.Seen.Last().Body);
    }

    [Fact]
    public void MemoryKeepsNameListsRemindersAndCountsAndFallsBackToItsBackup()
    {
        var m = Memory.Load();
        m.FirstName = "Alex";
        m.Items.Add(new MemoryItem { Text = "Zahnarzt", Due = new DateTime(2030, 1, 2, 8, 0, 0) });
        // List items come back capitalised: "milch" becomes "Milch".
        m.AddToList("Testliste", ["milch", "Brot"]);
        // One call counts 1 for its key, whatever number is passed.
        m.CountSend("fp-test", 3);

        var back = Memory.Load();
        Assert.Equal("Alex", back.FirstName);
        Assert.Equal(["Milch", "Brot"], back.ListItems("Testliste").Select(i => i.Text));
        Assert.Contains(back.Items, i => i.Text == "Zahnarzt" && i.Due == new DateTime(2030, 1, 2, 8, 0, 0));
        Assert.Equal((1, m.FilesSentToday), (back.SendCounts["fp-test"], back.FilesSentToday));

        // kaputte Hauptdatei: die Sicherung von vor dem letzten Speichern rettet
        File.WriteAllText(Path.Combine(TestData.Dir, "memory.json"), "{kaputt");
        var rescued = Memory.Load();
        Assert.Equal("Alex", rescued.FirstName);
        // Writes a valid main file again for later loads.
        rescued.Save();
    }

    private static string Folder(params string[] files)
    {
        // Each file holds its own relative path as content. Nested names get their folders
        // created.
        var dir = Directory.CreateTempSubdirectory("notch-sort").FullName;
        foreach (var f in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f))!);
            File.WriteAllText(Path.Combine(dir, f), f);
        }
        return dir;
    }

    private static string[] Names(string dir) =>
        Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f)).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public async Task FolderSortMovesByTypeAndUndoPutsEverythingBack()
    {
        var dir = Folder("urlaub.jpg", "rechnung.pdf", "clip.mp4", "notiz.xyz", "Bilder/urlaub.jpg");
        var journal = Path.Combine(TestData.Dir, "sort-ok.json");
        var plan = FolderSort.Preview(dir);
        // Three moves: notiz.xyz has no known type, and Bilder/urlaub.jpg is already in place. The
        // root urlaub.jpg collides with it there and becomes "urlaub (2).jpg".
        Assert.Equal(3, plan.Moves.Count);
        Assert.Contains(plan.Moves, m => m.Destination == Path.Combine(dir, "Bilder", "urlaub (2).jpg"));

        await FolderSort.ExecuteAsync(plan, journal);
        Assert.Equal(["Bilder/urlaub (2).jpg", "Bilder/urlaub.jpg", "Dokumente/rechnung.pdf", "Videos/clip.mp4", "notiz.xyz"], Names(dir));

        await FolderSort.UndoAsync(journal);
        // Undo also removes the folders the sort created and deletes the journal. Bilder stays
        // because it existed before.
        Assert.Equal(["Bilder/urlaub.jpg", "clip.mp4", "notiz.xyz", "rechnung.pdf", "urlaub.jpg"], Names(dir));
        Assert.False(Directory.Exists(Path.Combine(dir, "Dokumente")));
        Assert.False(File.Exists(journal));
    }

    [Fact]
    public async Task FolderSortThatFailsMidwayLeavesAJournalForUndo()
    {
        var dir = Folder("clip.mp4", "rechnung.pdf");
        var journal = Path.Combine(TestData.Dir, "sort-fail.json");
        var plan = FolderSort.Preview(dir);
        // A folder now occupies the destination, so that move throws after clip.mp4 has already
        // been moved.
        Directory.CreateDirectory(Path.Combine(dir, "Dokumente", "rechnung.pdf"));   // das Ziel ist inzwischen belegt

        await Assert.ThrowsAsync<IOException>(() => FolderSort.ExecuteAsync(plan, journal));
        Assert.True(File.Exists(Path.Combine(dir, "Videos", "clip.mp4")));
        // The journal written up to the failure is enough to put clip.mp4 back and remove Videos.
        await FolderSort.UndoAsync(journal);
        Assert.True(File.Exists(Path.Combine(dir, "clip.mp4")));
        Assert.False(Directory.Exists(Path.Combine(dir, "Videos")));
    }

    [Fact]
    public async Task SmartSortBuildsGroupsFromTheModelsAnswer()
    {
        var dir = Folder("strand.jpg", "flug.pdf", "rechnung.pdf", "rest.txt", "Rechnungen/alt.pdf");
        // Counts the top level only: 4 files and 1 folder.
        Assert.Equal("4 Dateien · 1 Ordner · meist Dokumente und Bilder", FolderSmartSort.Overview(dir));
        Brain.s_model = "llama3.2:3b";
        // This answer has text before the JSON, names a missing file, assigns strand.jpg twice,
        // writes an existing folder in lower case, and tries to leave the folder with "../weg".
        s_ollama.Handle = _ => (200, Reply("""
            Vorschlag: {"zusammenfassung":"Urlaub und Rechnungen.","gruppen":[
              {"ordner":"Urlaub","dateien":["strand.jpg","flug.pdf","gibtsnicht.jpg"]},
              {"ordner":"rechnungen","dateien":["rechnung.pdf","strand.jpg"]},
              {"ordner":"../weg","dateien":[]}]}
            """));

        var r = await FolderSmartSort.PlanAsync(dir, "nach Reisen", CancellationToken.None);
        Assert.Contains("nach Reisen", s_ollama.Seen.Last().Body);
        Assert.Equal("Urlaub und Rechnungen.", r.Summary);
        // gibtsnicht.jpg is dropped and strand.jpg stays with its first group. "rechnungen" maps
        // onto the existing Rechnungen, and "../weg" yields no group.
        Assert.Equal([("Urlaub", false, 2), ("Rechnungen", true, 1)], r.Groups.Select(g => (g.Folder, g.Existing, g.Files.Count)));
        Assert.Contains(r.Plan.Moves, m => m.Destination == Path.Combine(dir, "Rechnungen", "rechnung.pdf"));
        // Two files plus one are moved, and rest.txt is the one left over.
        Assert.Equal((3, 1), (r.Plan.Moves.Count, r.Left));
    }

    [Fact]
    public async Task SmartSortWithoutAnAnsweringModelFailsTheWayTheCallerFallsBackOn()
    {
        var dir = Folder("a.jpg");
        async Task Fallback()
        {
            // Any exception is accepted, as long as it passes the caller's filter quoted below.
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => FolderSmartSort.PlanAsync(dir, null, CancellationToken.None));
            // NotchView.OnExplorerFolder: catch (Exception ex) when (ex is not IOException || ex.Message.Contains("Ollama"))
            Assert.True(ex is not IOException || ex.Message.Contains("Ollama"), ex.ToString());
        }
        s_ollama.Handle = _ => (500, "");
        Brain.s_model = null;           // Ollama läuft nicht
        await Fallback();
        Brain.s_model = "llama3.2:3b";  // läuft, aber die Antwort scheitert
        await Fallback();
        // An answer without JSON is the third way to fail.
        s_ollama.Handle = _ => (200, Reply("Keine Ahnung."));
        await Fallback();
        // The type-based sort still works on the same folder.
        Assert.Single(FolderSort.Preview(dir).Moves);
    }

    private static async Task<HttpResponseMessage> Post(string url, string json, string header)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // The bridge tells requests apart by the header name. The value is always 1.
        req.Headers.Add(header, "1");
        return await http.SendAsync(req);
    }

    [Fact]
    public async Task BridgeTakesAFolderForwardedLikeProgramDoes()
    {
        var got = new TaskCompletionSource<string>();
        s_bridge.Value.FolderRequested += f => got.TrySetResult(f);
        var path = Directory.CreateTempSubdirectory("notch-fwd").FullName;

        // eine zweite Notch-Instanz reicht den Explorer-Ordner so weiter
        typeof(Notch.Program).GetMethod("ForwardFolder", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, [path]);

        Assert.Equal(path, await got.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // The same route without the expected header is answered with 404.
        using var unmarked = await Post("http://127.0.0.1:47812/notch/folder", "{\"path\":\"/x\"}", "X-Other");
        Assert.Equal(404, (int)unmarked.StatusCode);
    }

    [Fact]
    public async Task InstalledClaudeHooksReachTheBridgeAndRemovalRestoresTheSettings()
    {
        var bridge = s_bridge.Value;
        var events = new List<AgentEvent>();
        bridge.Event += e => { lock (events) events.Add(e); };
        // Only the Read tool is allowed; every other tool is denied.
        bridge.PermissionRequested = e => Task.FromResult<bool?>((string?)e.Data["tool_name"] == "Read");
        (DetectedStream S, bool Download)? stream = null;
        bridge.StreamDetected += (s, dl) => stream = (s, dl);

        var home = Directory.CreateTempSubdirectory("notch-home").FullName;
        var oldHome = Environment.GetEnvironmentVariable("HOME");
        // Restored in finally, since the variable is process-wide and shared with the other tests.
        Environment.SetEnvironmentVariable("HOME", home);   // SettingsPath liegt im Benutzerprofil
        try
        {
            var path = AgentBridge.SettingsPath;
            Assert.Equal(Path.Combine(home, ".claude", "settings.json"), path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, """{"model":"opus","hooks":{"Stop":[{"hooks":[{"type":"command","command":"say fertig"}]}]}}""");
            var before = JsonNode.Parse(File.ReadAllText(path))!.ToJsonString();

            Assert.True(AgentBridge.SetInstalled(true));
            Assert.True(AgentBridge.IsInstalled());
            var once = File.ReadAllText(path);
            // A second install must leave the file exactly as it was.
            Assert.True(AgentBridge.SetInstalled(true));
            Assert.Equal(once, File.ReadAllText(path));

            // die eingetragenen Hooks, so wie Claude Code sie aufruft
            var hooks = JsonNode.Parse(once)!["hooks"]!;
            async Task<JsonNode?> Hook(string kind, string payload)
            {
                // The newly added entry is last, and the existing "say fertig" Stop hook stays in
                // front of it.
                var h = hooks[kind]!.AsArray().Last()!["hooks"]![0]!;
                Assert.Equal("http", (string?)h["type"]);
                using var r = await Post((string)h["url"]!, payload, ((JsonObject)h["headers"]!).Single().Key);
                return JsonNode.Parse(await r.Content.ReadAsStringAsync());
            }
            await Hook("Stop", """{"session_id":"s1","cwd":"/home/a/proj","hook_event_name":"Stop","last_assistant_message":"Fertig"}""");
            var e = Assert.Single(events);
            // The project is the last segment of cwd: "/home/a/proj" gives "proj".
            Assert.Equal(("s1", "proj", "Stop", "Fertig"), (e.Session, e.Project, e.Kind, (string?)e.Data["last_assistant_message"]));
            var allow = await Hook("PermissionRequest", """{"session_id":"s1","cwd":"/p","hook_event_name":"PermissionRequest","tool_name":"Read","tool_input":{}}""");
            Assert.Equal("allow", (string?)allow!["hookSpecificOutput"]!["decision"]!["behavior"]);
            var deny = await Hook("PermissionRequest", """{"session_id":"s1","cwd":"/p","hook_event_name":"PermissionRequest","tool_name":"Bash","tool_input":{}}""");
            Assert.Equal("deny", (string?)deny!["hookSpecificOutput"]!["decision"]!["behavior"]);

            Assert.True(AgentBridge.SetInstalled(false));
            Assert.False(AgentBridge.IsInstalled());
            // Compared after reparsing, so the formatting may differ but the content must match
            // the original.
            Assert.Equal(before, JsonNode.Parse(File.ReadAllText(path))!.ToJsonString());
        }
        finally { Environment.SetEnvironmentVariable("HOME", oldHome); }

        // die Browser-Erweiterung meldet einen Stream (background.js: notifyNotch)
        using var sr = await Post("http://127.0.0.1:47812/notch/streams", """
            {"url":"https://cdn.example/live/index.m3u8","format":"m3u8","title":"Clip","pageUrl":"https://example/watch",
             "referer":"https://example/watch","size":0,"time":1700000000000,"download":true}
            """, "X-Notch-Stream");
        Assert.True(sr.IsSuccessStatusCode);
        // A reported size of 0 arrives as null.
        Assert.Equal(("https://cdn.example/live/index.m3u8", "m3u8", (long?)null, true), (stream!.Value.S.Url, stream.Value.S.Format, stream.Value.S.Size, stream.Value.Download));
    }

    [Fact]
    public void WeatherDescribesAnOpenMeteoForecastInGerman()
    {
        using var doc = JsonDocument.Parse("""
            {"current":{"temperature_2m":9.6,"apparent_temperature":6.2,"weather_code":3},
             "hourly":{"time":["2025-06-02T10:00"],"precipitation_probability":[10]},
             "daily":{"time":["2025-06-02","2025-06-03","2025-06-04","2025-06-05","2025-06-06","2025-06-07","2025-06-08"],
               "weather_code":[3,61,0,2,80,1,95],"temperature_2m_max":[11.6,17.2,25,20,19,22,23],
               "temperature_2m_min":[6.4,10.8,12,11,10,13,14],"precipitation_probability_max":[10,70,0,20,40,5,65],
               "uv_index_max":[2,3,7,4,3,5,6]}}
            """);
        // 2025-06-02 is a Monday, so the weekend falls on the 7th and 8th in the daily arrays.
        var monday = new DateTime(2025, 6, 2, 10, 0, 0);
        // Tomorrow rounds 10.8 to 11 and 17.2 to 17, with a rain chance of 70 %.
        Assert.Equal("Ja, Regen ist wahrscheinlich (70 %). Morgen 11 bis 17 Grad.",
            Weather.Describe(doc.RootElement, "Regnet es morgen?", monday));
        // 9.6 rounds to 10 and 6.2 to 6, and today's 6.4 and 11.6 round to 6 and 12.
        Assert.Equal("Gerade 10 Grad, gefühlt 6, bedeckt. Heute 6 bis 12 Grad – Eine Jacke wäre gut.",
            Weather.Describe(doc.RootElement, "Brauche ich heute eine Jacke?", monday));
        Assert.Equal("Am Wochenende: Samstag überwiegend sonnig, 13 bis 22 Grad; Sonntag Gewitter, 14 bis 23 Grad.",
            Weather.Describe(doc.RootElement, "Wie wird das Wochenende?", monday));
    }

    [Fact]
    public void ChatLogKeepsTheLast200MessagesAndDropsTheirImages()
    {
        var log = new ChatLog(persist: false);
        var first = log.Add(true, "  Was ist das?  ", [[1, 2, 3]]);
        // Text is trimmed on Add.
        Assert.Equal("Was ist das?", first.Text);
        Assert.Equal(new byte[] { 1, 2, 3 }, log.Image(first.Images![0]));

        // 200 more messages push the first one out, and its image goes with it.
        for (int i = 0; i < 200; i++) log.Add(i % 2 == 1, "Nachricht " + i);
        Assert.Equal(200, log.Items.Count);
        Assert.Equal("Nachricht 0", log.Items[0].Text);
        Assert.Null(log.Image(first.Images[0]));
    }
}
