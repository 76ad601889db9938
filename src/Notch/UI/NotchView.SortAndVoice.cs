/*
 * Handles folder sorting, voice output and voice enrollment for the notch view. Explorer requests
 * and voice intents both reach the sorting code, which shows each confirmation through
 * AskWindowsActionAsync and moves files through ExecuteSortAsync. At most one question is open at
 * a time: _askTcs holds the pending answer, and ReplyToWindowsQuestion lets a chat reply answer it
 * or add a wish in _actionWish. The flags _windowsAction and _enrolling keep sorting and
 * enrollment apart. The counters _speechGeneration and _enrollGeneration let a newer call or a
 * cancel make a late background result from an older run be dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Storage;
using Notch.Contracts;
using Notch.Core;
using Notch.Native;
using Notch.Shell;
using Notch.Transfer;
using Notch.Media;

namespace Notch.UI;

public sealed partial class NotchView : UserControl
{
    private readonly AgentBridge _agents = new();
    private readonly Dictionary<string, AgentSession> _sessions = new();
    private readonly List<byte[]> _chatPending = new();
    private readonly ClipHistory _clips = new();
    private int _clipsShown = 60;
    private readonly List<(INotchPlugin Plugin, Button)> _tiles = new();
    private readonly Dictionary<string, (string Name, int? Battery, DeviceShape Shape)> _btConnected = new();
    private readonly DeviceIcons _icons = new();
    private readonly Dictionary<string, BudsDetails> _budsDetails = new();
    private IReadOnlyList<DownloadInfo> _dl = Array.Empty<DownloadInfo>();
    /// <summary>
    /// Keys are compared case-insensitively, so keys that differ only in letter case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, long> _lastLoginOffer = new(StringComparer.OrdinalIgnoreCase);
    private int _loginSaveStep = -1;
    private readonly Dictionary<string, long> _lastSuggest = new();
    private readonly HashSet<string> _seenDevices = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<long> _tickleFlips = new();
    private Func<nint, bool> _isZoomed = Win32.IsZoomed;
    private readonly Dictionary<string, MediaKind> _mediaKinds = new();
    private bool _online = true;
    private Func<bool> _desktopInFront = DesktopInFront;
    private readonly Dictionary<FrameworkElement, Grid> _scaleHosts = new();
    private readonly List<string> _stash = new();
    private readonly HashSet<string> _stashSelected = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<DetectedStream> _detectedStreams = new();
    private int _brightnessPending = -1;
    /// <summary>
    /// Together with _enrollText these are parallel lists with one entry per accepted enrollment
    /// sentence; their count is the current prompt step.
    /// </summary>
    private readonly List<float[]> _enrollAudio = new();
    private readonly List<string> _enrollText = new();
    private readonly ExplorerContext _explorer = new();
    private readonly AudioMeter _meter = new();
    private Windows.UI.Color _accent = Windows.UI.Color.FromArgb(255, 245, 245, 247);
    private readonly float[] _bars = new float[4];
    private readonly float[] _shown = new float[4];
    private readonly List<ShelfFile> _shelf = new();
    private readonly Dictionary<string, (Button root, Rectangle bar, TextBlock right)> _targetViews = new(StringComparer.OrdinalIgnoreCase);
    private System.Numerics.Vector3 _shapeSize = new(CompactWidth, 30, 11);
    private double _downY = 999;
    private float _peak = 0.1f;
    private readonly float[] _hist = new float[4];
    private bool _jobFromShelf = true;

    public NotchView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs the Explorer-triggered sort: it asks about the folder, tries a content-based plan,
    /// falls back to a sort by file type when planning fails, shows the groups and then moves the
    /// files. The finally block clears the flags on every exit, including the early returns.
    /// </summary>
    internal async void OnExplorerFolder(string folder)
    {
        // A request that arrives while another action, an enrollment or a question is active is
        // dropped without any message.
        if (_windowsAction || _enrolling || _askTcs != null) return;
        _windowsAction = true;
        // The wish is cleared before the first question, so only a wish typed in chat while this
        // run's questions are open reaches PlanAsync.
        _actionWish = null;
        // For a folder path ending in a separator, the separator is trimmed and the last segment
        // is used, so the trailing "Docs\" becomes "Docs". For a drive root the file name is
        // empty, so the full path is shown instead.
        string leaf = System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(folder));
        string name = !string.IsNullOrEmpty(leaf) ? leaf : folder;
        Log.Info("Explorer: Mochi soll „" + folder + "“ ordnen");
        try
        {
            if (_sleeping) Wake(-1);
            string overview = await Task.Run(() => FolderSmartSort.Overview(folder));
            _blob.Look(0, 1);
            bool yes = await AskWindowsActionAsync(
                "„" + name + "“ ordnen?\n" + overview,
                "Ich gruppiere nach Inhalt – Projekte, Ereignisse, Themen. " +
                "Wunsch? Schreib es mir im Chat (Strg+Alt+M), z. B. „nach Fächern“.",
                "Schlau ordnen");
            if (!yes) return;
            ShowActivity("Ich denke nach …", name + " · lokal auf deinem PC", 72, Mood.Busy);
            _dismissTimer.Stop();
            SmartSortResult result;
            try
            {
                result = await FolderSmartSort.PlanAsync(
                    folder, _actionWish, System.Threading.CancellationToken.None);
            }
            catch (Exception ex) when (ex is not System.IO.IOException || ex.Message.Contains("Ollama"))
            {
                // The filter sends every non-IO exception, and any IOException whose message
                // contains the checked service name, to the type-based fallback. Other
                // IOExceptions skip it and reach the outer catch, which shows their message.
                Log.Warn("Schlaues Sortieren: " + ex.Message);
                var simple = await Task.Run(() => FolderSort.Preview(folder));
                if (simple.Moves.Count == 0)
                {
                    Answer("Hier gibt es nichts zu ordnen.", name);
                    return;
                }
                bool simpleYes = await AskWindowsActionAsync("Nach Dateityp ordnen?",
                    "Das Sprachmodell antwortet gerade nicht. " +
                    $"{simple.Moves.Count} Dateien in Bilder, Dokumente, Videos …", "Nach Typ ordnen");
                if (!simpleYes) return;
                if (await ExecuteSortAsync(simple))
                {
                    Answer($"Fertig! {simple.Moves.Count} Dateien sind nach Typ geordnet.", name);
                    Later(320, _blob.Helped);
                }
                return;
            }
            // An empty plan ends the run here. The planner's own summary is shown if it has one,
            // otherwise a fixed text.
            if (result.Plan.Moves.Count == 0)
            {
                Answer(result.Summary.Length > 0
                    ? result.Summary : "Ich sehe hier keine sinnvollen Gruppen – alles bleibt, wie es ist.", name);
                return;
            }
            // At most 8 groups are listed, with "↳" for a folder that already exists and "+" for a
            // new one. With 11 groups the list shows 8 lines and then "… und 3 weitere".
            string list = string.Join("\n", result.Groups.Take(8).Select(g =>
                (g.Existing ? "↳ " : "+ ") + g.Folder + " · " + g.Files.Count));
            if (result.Groups.Count > 8) list += $"\n… und {result.Groups.Count - 8} weitere";
            // With 25 moves, 4 groups and 3 files left over, this gives "25 Dateien in 4 Ordner ·
            // 3 bleiben liegen". The part about the files left over is omitted when Left is 0.
            string details = $"{result.Plan.Moves.Count} Dateien in {result.Groups.Count} Ordner" +
                             $"{(result.Left > 0 ? $" · {result.Left} bleiben liegen" : "")}";
            if (result.Summary.Length > 0) details = result.Summary + "\n" + details;
            bool ok = await AskWindowsActionAsync(list, details, "Jetzt ordnen");
            if (!ok) return;
            // A false result means the user chose not to replace the earlier sort journal, so
            // nothing was moved and no message is shown.
            if (!await ExecuteSortAsync(result.Plan)) return;
            _blob.SetMood(Mood.Happy);
            Answer($"Fertig! {result.Plan.Moves.Count} Dateien sind geordnet. " +
                   "„Sortierung zurücknehmen“ legt alles zurück.", name);
            Later(320, _blob.Helped);
        }
        catch (Exception ex)
        {
            Log.Warn("Explorer-Ordnen: " + ex.Message);
            // The undo hint is added whenever a journal file exists, which may also be the case
            // after a failure partway through the moves.
            Answer(ex.Message + (System.IO.File.Exists(SortJournal)
                ? " Bereits verschobene Dateien kannst du mit „Sortierung zurücknehmen“ zurücklegen."
                : ""), "Nicht geordnet");
        }
        finally
        {
            _windowsAction = false;
            _actionWish = null;
        }
    }

    /// <summary>
    /// Shows a question with a confirm button and a cancel button and waits for a click or a chat
    /// reply. If another question is already pending, it returns false at once without asking.
    /// </summary>
    private async Task<bool> AskWindowsActionAsync(string text, string sub, string yes)
    {
        if (_askTcs != null) return false;
        // RunContinuationsAsynchronously keeps the awaiting code from running inside TrySetResult,
        // which is called from a button handler or from ReplyToWindowsQuestion.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _askTcs = completion;
        _actionQuestion = completion;
        // The flag is true only while ShowActivity builds the question and is reset even if that
        // call throws.
        _showingActionQuestion = true;
        try { ShowActivity(text, sub, 238, Mood.Ask, (yes, () => completion.TrySetResult(true)), ("Abbrechen", () => completion.TrySetResult(false)), speech: true); }
        finally { _showingActionQuestion = false; }
        // The dismiss timer is stopped so the question stays visible until it is answered.
        _dismissTimer.Stop();
        try { return await completion.Task; }
        finally
        {
            _actionQuestion = null;
            // The activity is ended only if this call still owns _askTcs, so a question that has
            // taken over the slot is not closed.
            if (ReferenceEquals(_askTcs, completion)) { _askTcs = null; EndActivity(); }
        }
    }

    /// <summary>
    /// Returns true whenever a question is pending, even when the text matches nothing, so the
    /// reply is consumed. Text is trimmed, stripped of surrounding ".!?" and lower-cased: "Ja!"
    /// confirms, "Nein danke" cancels by its first word, "nach Fächern" becomes a wish, and "ok" is
    /// too short and changes nothing.
    /// </summary>
    private bool ReplyToWindowsQuestion(string text)
    {
        if (_actionQuestion == null) return false;
        string answer = text.Trim().Trim('.', '!', '?').ToLowerInvariant();
        if (answer is "ja" or "genau" or "den da" or "bestätigen" or "diesen ordner")
            _actionQuestion.TrySetResult(true);
        else if (answer.Split(' ', ',')[0] is "nein" or "abbrechen" or "stopp" || answer.EndsWith(" nicht"))   // auch „nein danke“, „lieber nicht“
            _actionQuestion.TrySetResult(false);
        else if (answer.Length >= 3)
        {
            // The wish keeps the user's original casing and punctuation, and the reply also counts
            // as a yes.
            _actionWish = text.Trim();
            _actionQuestion.TrySetResult(true);
        }
        return true;
    }

    /// <summary>
    /// Maps Month 1–12 onto indices 0–11 of the German month names.
    /// </summary>
    private static string MonthName(DateTime d) =>
        new[] { "Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober", "November", "Dezember" }[d.Month - 1];

    /// <summary>
    /// Renders and plays a spoken line, but only when enrollment is off, sounds are on, the voice
    /// is not "silent" and the appearance is "lively". Each call takes a new generation number and
    /// cancels the previous playback, so only the latest call ends the speech state.
    /// </summary>
    private async void Speak(string text)
    {
        if (_enrolling || !_settings.Sounds || _settings.MochiVoice == "silent" || _settings.Appearance != "lively") return;
        int generation = ++_speechGeneration;
        _speechCts?.Cancel();
        _speechCts?.Dispose();
        _speechCts = new CancellationTokenSource();
        CancellationToken ct = _speechCts.Token;
        try
        {
            // Rendering runs on the thread pool; the token only keeps the render from starting if
            // it is already cancelled.
            byte[] wav = await Task.Run(() => Notch.Voice.MochiChatter.Render(text), ct);
            // If a newer Speak, a StopSpeech or an enrollment happened during rendering, the
            // rendered audio is dropped.
            if (generation != _speechGeneration || _enrolling) return;
            // Voice input is suppressed for 6 seconds for playback; StopSpeech resets the
            // suppression to zero.
            _voice?.SuppressFor(TimeSpan.FromSeconds(6));
            _blob.SetChattering(true);
            await Sounds.PlayVoiceAsync(wav, ct);
            // StopSpeech also increments the generation, so a call that has been superseded leaves
            // the chattering state to the newer call.
            if (generation == _speechGeneration) StopSpeech();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (generation == _speechGeneration) StopSpeech();
            Log.Warn("Sprechen: " + ex.Message);
        }
    }

    /// <summary>
    /// Incrementing the generation makes any Speak call in flight fail its generation checks. The
    /// token source is cancelled here but disposed only by the next Speak.
    /// </summary>
    private void StopSpeech()
    {
        _speechGeneration++;
        _blob.SetChattering(false);
        _speechCts?.Cancel();
        _voice?.SuppressFor(TimeSpan.Zero);
    }

    private void StartEnroll()
    {
        if (_enrolling) return;
        // Enrollment is refused while a question, a transfer job or an incoming transfer is
        // active.
        if (_askTcs != null || _job != null || _incoming != null)
        {
            Toast("Einen Moment bitte", "Erst die laufende Übertragung abschließen.",
                  Mood.Curious, 2600);
            return;
        }
        if (_inputOpen) CloseInput();
        if (!Notch.Voice.VoiceService.ModelsPresent)
        {
            Toast("Sprachmodelle fehlen", "Bitte tools\\fetch_models.ps1 ausführen.", Mood.Sad, 4000);
            return;
        }
        // The voice service is created on first use and kept for later calls, including
        // ToggleListening.
        _voice ??= new Notch.Voice.VoiceService(_ui);
        StopSpeech();
        _enrolling = true;
        _enrollProcessing = false;
        // The new generation makes a FinishEnroll result from an earlier run be ignored.
        _enrollGeneration++;
        _enrollAudio.Clear();
        _enrollText.Clear();
        ActivityText.Visibility = Visibility.Visible;
        AskBox.Visibility = Visibility.Collapsed;
        AskPass.Visibility = Visibility.Collapsed;
        TrustToggle.Visibility = Visibility.Collapsed;
        // Each recognised sentence is passed to OnEnrollSentence through Safe.
        _voice.BeginEnroll((audio, text) => Safe(() => OnEnrollSentence(audio, text)));
        Sounds.Play(Sfx.Hello);
        _blob.Wave();
        EnrollPrompt();
    }

    /// <summary>
    /// The number of accepted samples selects the prompt. After 2 accepted sentences it shows
    /// s_prompts[2] with "3 von N". Callers invoke it only while that count is below
    /// s_prompts.Length.
    /// </summary>
    private void EnrollPrompt()
    {
        int step = _enrollAudio.Count;
        ShowActivity("Sag: „" + s_prompts[step] + "“",
            $"{step + 1} von {s_prompts.Length} · ich lerne deine Stimme", 132, Mood.Curious,
            null, ("Abbrechen", CancelEnroll), true, true);
        _dismissTimer.Stop();
        _alert = true;
    }

    /// <summary>
    /// Collects one sample per prompt and, after the last one, finishes the voice profile in the
    /// background.
    /// </summary>
    private async void OnEnrollSentence(float[] audio, string text)
    {
        if (!_enrolling || _enrollProcessing) return;
        // Empty text and audio shorter than 0.35 × Rate samples, that is 0.35 seconds at the
        // engine's rate, are ignored without any prompt.
        if (string.IsNullOrWhiteSpace(text) || audio.Length < Notch.Voice.VoiceEngine.Rate * 0.35) return;
        _enrollAudio.Add(audio);
        _enrollText.Add(text);
        Log.Info($"Einlernen {_enrollAudio.Count}: „{text}“ ({audio.Length / (double)Notch.Voice.VoiceEngine.Rate:0.0} s)");
        Sounds.Play(Sfx.Tick);
        _blob.Hop();
        if (_enrollAudio.Count < s_prompts.Length) { EnrollPrompt(); return; }
        _enrollProcessing = true;
        // The generation is captured and the lists are copied, so the background work uses a
        // snapshot even if a restart clears the lists.
        int generation = _enrollGeneration;
        ShowActivity("Ich merke mir deine Stimme …", "Einen Moment bitte", 112, Mood.Busy,
            null, ("Abbrechen", CancelEnroll), false, true);
        var samples = _enrollAudio.ToList();
        var texts = _enrollText.ToList();
        bool ok;
        try { ok = (await Task.Run(() => _voice!.FinishEnroll(samples, texts))).Item1; }
        catch (Exception ex) { Log.Error("Stimme einlernen", ex); ok = false; }
        // If the user cancelled or restarted during FinishEnroll, the result is discarded and the
        // current state is left alone.
        if (!_enrolling || generation != _enrollGeneration) return;
        _enrolling = false;
        _enrollProcessing = false;
        _alert = false;
        if (!ok)
        {
            _voice?.CancelEnroll();
            Toast("Hat nicht geklappt", "Versuch es bitte noch einmal.", Mood.Sad, 3000);
            return;
        }
        Sounds.Play(Sfx.Success);
        _blob.Celebrate(Windows.UI.Color.FromArgb(255, 255, 120, 160));
        _blob.Hearts(6);
        ShowActivity("Ich kenne jetzt deine Stimme!", "Sag einfach „Mochi, …“ – ich höre nur auf dich.", 72, Mood.Happy);
        // The success message closes after 5 seconds through the dismiss timer.
        _dismissTimer.Interval = TimeSpan.FromSeconds(5);
        _dismissTimer.Start();
        Speak("Hallo! Ich kenne jetzt deine Stimme.");
    }

    /// <summary>
    /// Incrementing the generation makes a pending FinishEnroll result be ignored when it arrives.
    /// </summary>
    private void CancelEnroll()
    {
        _enrollGeneration++;
        _enrollProcessing = false;
        _enrolling = false; _alert = false;
        _voice?.CancelEnroll();
        EndActivity();
    }

    /// <summary>
    /// Does nothing until the voice service exists. The enabled state is saved before the
    /// microphone is started or stopped.
    /// </summary>
    private void ToggleListening(bool on)
    {
        if (_voice == null) return;
        _voice.Profile.Enabled = on;
        _voice.Save();
        if (on) _voice.Start(); else _voice.Stop();
        Toast(on ? "Ich höre auf „Mochi“" : "Ich höre nicht mehr zu",
              on ? "Nur auf deine Stimme." : "Mikrofon ist aus.", on ? Mood.Happy : Mood.Mad, 2200);
    }

    /// <summary>
    /// The journal of the most recent sort, kept in the log directory; while it exists, "undo" has
    /// something to restore.
    /// </summary>
    private string SortJournal => System.IO.Path.Combine(Log.Dir, "folder-sort-last.json");

    internal void OnForegroundContextChanged()
    {
        _explorer.Observe();
        _media.ForegroundChanged();
        UpdatePopcorn();
        OnDesktopFront();
    }

    /// <summary>
    /// Handles the three voice intents: opening a search on a streaming site, undoing the last
    /// sort, and sorting the folder read from the active Explorer window. Errors in any step become
    /// a spoken answer, and the action flag is always cleared.
    /// </summary>
    private async Task RunWindowsActionAsync(Notch.Voice.Intent intent)
    {
        if (_windowsAction || _enrolling || _askTcs != null) return;
        _windowsAction = true;
        try
        {
            if (intent.Kind == Notch.Voice.IntentKind.OpenTwitch)
            {
                string term = intent.Text.Trim();
                // Throwing an IOException here sends the message to the outer catch, which shows
                // it as the answer.
                if (term.Length > 200) throw new System.IO.IOException("Der Suchbegriff ist zu lang.");
                // An empty term opens the site's start page; any other term is URL-escaped into
                // the search query.
                string url = term.Length == 0
                    ? "https://www.twitch.tv/" : "https://www.twitch.tv/search?term=" + Uri.EscapeDataString(term);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                Answer(term.Length == 0 ? "Ich öffne Twitch."
                    : "Ich suche auf Twitch nach „" + term + "“.", "Dein Standardbrowser");
                return;
            }
            if (intent.Kind == Notch.Voice.IntentKind.UndoSort)
            {
                if (!System.IO.File.Exists(SortJournal)) { Answer("Es gibt gerade keine Sortierung zum Zurücknehmen.", "Mochi"); return; }
                if (!await AskWindowsActionAsync("Letzte Sortierung zurücknehmen?",
                    "Die Dateien werden an ihren ursprünglichen Platz verschoben.", "Zurücknehmen")) return;
                await Task.Run(() => FolderSort.UndoAsync(SortJournal));
                Answer("Die Dateien sind wieder an ihrem ursprünglichen Platz.", "Sortierung zurückgenommen");
                return;
            }
            ShowActivity("Ich schaue nach deinem Explorer …", "Nur der zuletzt verwendete Dateiordner",
                         96, Mood.Curious);
            _dismissTimer.Stop();
            // A null result means no folder could be identified, and then nothing is sorted.
            string? folder = await _explorer.ReadFolderAsync();
            if (folder == null) { Answer("Öffne den gewünschten Ordner im Explorer und verwende seinen Tab kurz. Wenn ich den aktiven Tab nicht eindeutig erkenne, sortiere ich nichts.", "Kein eindeutiger Dateiordner"); return; }
            _blob.Wave();
            if (!await AskWindowsActionAsync("Den da?\n" + folder, "Noch werden keine Dateien verändert.", "Diesen Ordner")) return;
            var plan = await Task.Run(() => FolderSort.Preview(folder));
            if (plan.Moves.Count == 0) { Answer("Hier gibt es keine losen Dateien zum Sortieren.", folder); return; }
            // Every planned move is listed as its file name followed by the name of the target
            // folder.
            string preview = string.Join("\n", plan.Moves.Select(m => System.IO.Path.GetFileName(m.Source) + " → " + System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(m.Destination)!)));
            if (!await AskWindowsActionAsync("Geplante Verschiebungen:\n" + preview, plan.Moves.Count + " Dateien · Unterordner bleiben unverändert", "Jetzt sortieren")) return;
            if (!await ExecuteSortAsync(plan)) return;
            Answer("Fertig! " + plan.Moves.Count + " Dateien sind geordnet. Mit „Sortierung zurücknehmen“ kannst du sie zurücklegen.", folder);
            Later(320, _blob.Helped);
        }
        catch (Exception ex)
        {
            Log.Warn("Windows-Aktion: " + ex.Message);
            Answer(ex.Message + (System.IO.File.Exists(SortJournal) ? " Bereits verschobene Dateien kannst du mit „Sortierung zurücknehmen“ zurücklegen." : ""), "Aktion nicht abgeschlossen");
        }
        finally { _windowsAction = false; }
    }

    /// <summary>
    /// Runs a plan and writes a new journal at SortJournal. If a journal already exists, the user
    /// must agree to keep that sort first; it is then archived as "folder-sort-&lt;UTC
    /// yyyyMMdd-HHmmss&gt;-&lt;GUID&gt;.json". Returns false, with nothing moved, when the user
    /// declines.
    /// </summary>
    private async Task<bool> ExecuteSortAsync(FolderSortPlan plan)
    {
        if (System.IO.File.Exists(SortJournal))
        {
            if (!await AskWindowsActionAsync("Die vorherige Sortierung behalten?",
                "Ihr Protokoll wird archiviert. „Zurücknehmen“ gilt danach für die neue Sortierung.", "Behalten")) return false;
            System.IO.File.Move(SortJournal, System.IO.Path.Combine(Log.Dir,
                "folder-sort-" + System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + System.Guid.NewGuid().ToString("N") + ".json"));
        }
        await Task.Run(() => FolderSort.ExecuteAsync(plan, SortJournal));
        return true;
    }
}
