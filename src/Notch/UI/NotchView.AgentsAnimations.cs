/*
 * Connects the agent bridge to the notch UI and builds the animation demo settings page. Bridge
 * events arrive off the UI thread and are queued onto the dispatcher. There they update a
 * per-session table that drives the working dots, timed toasts and permission prompts. Each prompt
 * waits up to 25 seconds for a button press, and the shared _askTcs field lets only one prompt
 * show at a time. The animation catalog feeds both the settings page cards and the "play all"
 * sequence, which uses the _demoRun counter as a cancellation token.
 */
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Notch.Core;
using Notch.Native;
using Notch.Shell;
using Notch.Transfer;
using System.Text.Json.Nodes;
using Path = System.IO.Path;

namespace Notch.UI;

public sealed partial class NotchView : UserControl
{
    // claude-code bridge: push events, permission prompts on the notch
    private bool AgentWorking => _sessions.Values.Any(s => s.Working);

    private void InitAgents()
    {
        // Each bridge callback is queued onto the UI dispatcher and wrapped in Safe, because
        // session state and controls are touched only from the UI thread.
        _agents.Event += e => _ui.TryEnqueue(() => Safe(() => OnAgentEvent(e)));
        _agents.FolderRequested += folder => _ui.TryEnqueue(() => Safe(() => OnExplorerFolder(folder)));
        _agents.StreamDetected += (s, dl) => _ui.TryEnqueue(() => Safe(() => OnStreamFromBridge(s, dl)));
        ExplorerMenu.Apply(_settings.ExplorerMenu);
        // A folder captured at startup is replayed once at low priority after 1.5 s, and the field
        // is cleared first so it is not handled twice.
        var pending = Program.PendingFolder;
        if (pending is not null)
        {
            Program.PendingFolder = null;
            _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
            {
                await Task.Delay(1500);
                OnExplorerFolder(pending);
            });
        }
        // The permission callback is assigned before Start so that the first request already has a
        // handler.
        _agents.PermissionRequested = AskAgentAsync;
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG") is null)
            _agents.Start();
    }

    private void OnAgentEvent(AgentEvent e)
    {
        // A session entry is created on its first event of any kind, and its project name is
        // refreshed from every event.
        if (!_sessions.TryGetValue(e.Session, out var a))
            _sessions[e.Session] = a = new AgentSession();
        a.Project = e.Project;
        switch (e.Kind)
        {
            case "UserPromptSubmit":
                a.Working = true;
                a.Since = Environment.TickCount64;
                break;
            // The timer is restarted only if the session is not already working, so a run of tool
            // calls keeps the start time of the original prompt.
            case "PreToolUse":
                if (!a.Working)
                {
                    a.Working = true;
                    a.Since = Environment.TickCount64;
                }
                break;
            case "Notification":
                var type = (string?)e.Data["notification_type"] ?? "";
                // Only these three notification types count as waiting for the user, and nothing
                // is announced while a terminal or editor is in front.
                if ((type is "idle_prompt" or "agent_needs_input" or "elicitation_dialog") && !AgentAppInFront() && CanAnnounce)
                {
                    Sounds.Play(Sfx.Ask);
                    Toast($"{a.Project}: Claude wartet auf dich",
                        Shorten((string?)e.Data["message"] ?? "Eine Antwort von dir wird gebraucht.", 90), Mood.Ask, 5000);
                }
                break;
            case "Stop":
                // The duration counts only when a working period was recorded. For example, a
                // prompt at tick 100000 and a stop at 125000 gives 25000 ms, which is over the 20
                // s limit and raises a toast.
                var took = a.Working ? Environment.TickCount64 - a.Since : 0;
                a.Working = false;
                if (took > 20_000 && !AgentAppInFront() && CanAnnounce)
                {
                    Sounds.Play(Sfx.Toggle);
                    var line = FirstLine((string?)e.Data["last_assistant_message"]) ?? "Antwort ist da.";
                    Toast($"{a.Project} ist fertig", Shorten(line, 90), Mood.Happy, 4500);
                }
                else if (_blobScale > 0.05f && _blob.Mood == Mood.Idle)
                {
                    _blob.FlashMood(Mood.Happy, 700, Mood.Idle);
                }
                break;
            case "SessionEnd":
                _sessions.Remove(e.Session);
                break;
        }
        // Every event re-renders the compact view, so the working dots follow AgentWorking.
        RenderCompact();
    }

    /// <summary>
    /// The result is true for allow, false for deny, and null to let the agent ask on its own. Null
    /// is returned when another prompt, enrolment, a fullscreen game or quick editing is active, or
    /// when 25 s pass without an answer.
    /// </summary>
    private async Task<bool?> AskAgentAsync(AgentEvent e)
    {
        // Continuations run asynchronously so that a button click completing the decision does not
        // run the rest of this method inside the click handler.
        var decision = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource<bool>? guard = null;
        var (action, detail) = Describe(e.Data);
        _ui.TryEnqueue(() => Safe(() =>
        {
            // Checked on the UI thread because _askTcs and these flags are only changed there.
            if (_askTcs is not null || _enrolling || _gameFullscreen || _quickEditing)
            {
                decision.TrySetResult(null);
                return;
            }
            // A fresh guard object identifies this prompt, so cleanup can tell whether _askTcs
            // still belongs to it.
            guard = new TaskCompletionSource<bool>();
            _askTcs = guard;
            Sounds.Play(Sfx.Ask);
            ShowActivity($"{e.Project}: {action}?", detail, 72, Mood.Ask,
                ("Erlauben", () => decision.TrySetResult(true)), ("Ablehnen", () => decision.TrySetResult(false)));
            // The dismiss timer is stopped so the prompt stays up until it is answered or times
            // out.
            _dismissTimer.Stop();
            _win.ReassertTopmost();
            // In diagnostics mode with "agentallow", the prompt approves itself after one second.
            if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Contains("agentallow") == true)
                _ = Task.Delay(1000).ContinueWith(_ => decision.TrySetResult(true));
        }));

        var finished = await Task.WhenAny(decision.Task, Task.Delay(25_000));
        bool? result = finished == decision.Task ? decision.Task.Result : null;

        _ui.TryEnqueue(() => Safe(() =>
        {
            // The activity is closed only if this prompt still owns the slot. A request that was
            // rejected early, or a newer prompt, is left alone.
            if (guard is not null && _askTcs == guard)
            {
                _askTcs = null;
                EndActivity();
            }
            if (result is not null) Sounds.Play(Sfx.Tick);
        }));
        Log.Info($"Claude-Erlaubnis {action}: {(result is null ? "Claude fragt selbst" : result.Value ? "erlaubt" : "abgelehnt")}");
        return result;
    }

    /// <summary>
    /// Maps a tool request to a short action label and a detail. For example, "mcp__server__fetch"
    /// splits on "__" and shows "fetch", and a WebFetch with an absolute URL shows only its host.
    /// </summary>
    private static (string Action, string Detail) Describe(JsonObject data)
    {
        var tool = (string?)data["tool_name"] ?? "Werkzeug";
        var input = data["tool_input"] as JsonObject;
        string? Str(string key) => (string?)input?[key];
        // The first of the three path keys that is present is used, and only the file name is
        // shown.
        var file = Str("file_path") ?? Str("notebook_path") ?? Str("path");
        switch (tool)
        {
            case "Bash":
            case "PowerShell":
                return ("Befehl ausführen", Shorten(Str("command") ?? "", 110));
            case "Edit":
            case "MultiEdit":
            case "Write":
            case "NotebookEdit":
                return ("Datei ändern", file is null ? "" : Path.GetFileName(file));
            case "Read":
                return ("Datei lesen", file is null ? "" : Path.GetFileName(file));
            case "WebFetch":
                return ("Webseite öffnen",
                    Uri.TryCreate(Str("url"), UriKind.Absolute, out var uri) ? uri.Host : Str("url") ?? "");
            case "WebSearch":
                return ("Im Web suchen", Shorten(Str("query") ?? "", 90));
            default:
                if (tool.StartsWith("mcp__", StringComparison.Ordinal))
                    return ("Werkzeug benutzen", tool.Split("__").LastOrDefault() ?? tool);
                return ($"„{tool}“ benutzen", "");
        }
    }

    /// <summary>
    /// Line breaks become spaces and runs of spaces collapse to one. A 100-character text with max
    /// 90 keeps 89 characters plus "…", so the result never exceeds max.
    /// </summary>
    private static string Shorten(string text, int max)
    {
        text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        while (text.Contains("  ")) text = text.Replace("  ", " ");
        return text.Length > max ? text[..(max - 1)].TrimEnd() + "…" : text;
    }

    /// <summary>
    /// Picks a summary line from markdown-ish text. The first line that is not a heading and has at
    /// least three space-separated words wins, and the first heading or short line is the fallback.
    /// For example, "# Done\nAll tests pass now." returns "All tests pass now.".
    /// </summary>
    private static string? FirstLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string? heading = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Leading markdown markers plus bold and code marks are stripped, but the heading test
            // below uses the untrimmed line.
            var clean = line.TrimStart('#', '*', '-', '>', '|', ' ').Trim().Replace("**", "").Replace("`", "");
            if (clean.Length == 0) continue;
            if (line.StartsWith('#') || clean.Split(' ').Length < 3)
                heading ??= clean;
            else
                return clean;
        }
        return heading;
    }

    /// <summary>
    /// Compares the foreground window's process name, lowercased and without extension, against a
    /// fixed list of terminal and editor names. A NOTCH_DIAG value containing "agent" forces false
    /// so announcements can be tested.
    /// </summary>
    private static bool AgentAppInFront()
    {
        if (Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Contains("agent") == true) return false;
        var exe = GameDetector.ProcessPath(Win32.GetForegroundWindow(), out _);
        var name = exe is null ? "" : Path.GetFileNameWithoutExtension(exe).ToLowerInvariant();
        return name is "claude" or "windowsterminal" or "code" or "pwsh" or "cmd" or "powershell"
            or "wezterm-gui" or "alacritty" or "conhost";
    }

    private void SetAgentDots(bool on)
    {
        // The container fade runs on every call, while the dot animations are only restarted when
        // the on/off state changes.
        Motion.ElOpacity(CompactAgent, on ? 1 : 0, 180, on ? 90 : 0, null);
        if (on == _agentDotsRunning) return;
        _agentDotsRunning = on;
        var dots = new[] { AgentDot0, AgentDot1, AgentDot2 };
        for (var i = 0; i < dots.Length; i++)
        {
            var visual = Motion.V(dots[i]);
            // With reduced motion, or when turning off, the dots stay fully opaque instead of
            // pulsing.
            if (!on || Motion.Reduced)
            {
                visual.StopAnimation("Opacity");
                visual.Opacity = 1f;
            }
            else
            {
                // Each dot rises from 0.3 to full opacity at 30% of the 1.2 s cycle, falls back by
                // 70% and holds. The 180 ms stagger gives delays of 0, 180 and 360 ms for a wave.
                var pulse = Motion.C.CreateScalarKeyFrameAnimation();
                pulse.InsertKeyFrame(0f, 0.3f);
                pulse.InsertKeyFrame(0.3f, 1f, Motion.EaseOut(Motion.C));
                pulse.InsertKeyFrame(0.7f, 0.3f, Motion.EaseInOut(Motion.C));
                pulse.InsertKeyFrame(1f, 0.3f);
                pulse.Duration = TimeSpan.FromMilliseconds(1200);
                pulse.DelayTime = TimeSpan.FromMilliseconds(i * 180);
                pulse.IterationBehavior = AnimationIterationBehavior.Forever;
                visual.StartAnimation("Opacity", pulse);
            }
        }
    }

    private FrameworkElement ToneToggle(string name, Sfx[] tones)
    {
        var icon = new FontIcon { FontSize = 15 };
        var button = new ToggleButton { Content = icon, Padding = new Thickness(10, 7, 10, 7) };
        // The toggle object keeps the button, icon and tone list together, so its click handler
        // can update them, and Show sets the initial state.
        var toggle = new SoundToggle { view = this, name = name, tones = tones, button = button, icon = icon };
        toggle.Show(toggle.IsOn());
        button.Click += toggle.OnClick;
        return button;
    }

    // Eine Animation der Vorführliste: Gruppe, Name, Auslöser, Dauer, was sie abspielt, ob sie in der kleinen Notch läuft.
    private sealed record AnimationDemo(string Group, string Name, string Trigger, int Ms, Action Play, bool Compact);

    /// <summary>
    /// A new array with fresh closures is built on each call. Its order sets both the page layout
    /// and the play-all sequence, and entries of one group must stay adjacent to share a header.
    /// </summary>
    private AnimationDemo[] AnimationCatalog() => new AnimationDemo[]
    {
        new("Lautstärke", "Ohren zuhalten", "Lautstärke ganz aufgedreht", 1700, _blob.CoverEars, false),
        new("Lautstärke", "Stumm", "Ton stumm geschaltet", 2000, _blob.Shush, false),
        new("Akku", "Einstecken", "Netzteil eingesteckt", 2800, DemoPlugIn, true),
        new("Akku", "Abziehen", "Netzteil abgezogen", 2000, DemoUnplug, true),
        new("Akku", "Müde", "Akku fast leer", 2400, _blob.Tired, false),
        new("Akku", "Stolz", "Akku voll geladen", 1800, _blob.Proud, false),
        new("Bildschirm und Dateien", "Foto-Pose", "Screenshot gemacht", 1800, () =>
        {
            Sounds.Play(Sfx.Shot);
            _blob.CameraFlash();
        }, false),
        new("Bildschirm und Dateien", "Brief senden", "Datei aufs Handy geschickt", 1600, () =>
        {
            Sounds.Play(Sfx.Send);
            _blob.SendLetter();
        }, false),
        new("Bildschirm und Dateien", "Brief fangen", "Datei empfangen", 2200, () =>
        {
            Sounds.Play(Sfx.Receive);
            _blob.CatchLetter();
        }, false),
        new("Netz und Wetter", "WLAN weg", "Verbindung verloren", 2800, _blob.Offline, false),
        new("Netz und Wetter", "Wieder online", "Verbindung zurück", 2200, _blob.Relieved, false),
        new("Netz und Wetter", "Regen", "Wetter gefragt: Regen", 4400, () => _blob.WeatherOutfit("rain"), false),
        new("Netz und Wetter", "Kälte", "Wetter gefragt: kalt", 4400, () => _blob.WeatherOutfit("cold"), false),
        new("Netz und Wetter", "Sonne", "Wetter gefragt: sonnig", 4400, () => _blob.WeatherOutfit("sun"), false),
        new("Musik und Ruhe", "Neuer Song", "Ein neues Lied beginnt", 1600, () => _blob.MusicNote(false), false),
        new("Musik und Ruhe", "Umschauen", "Ruhiger Moment", 1800, () => _blob.IdleMoment(0), false),
        new("Musik und Ruhe", "Pfeifen", "Ruhiger Moment", 1800, () => _blob.IdleMoment(1), false),
        new("Musik und Ruhe", "Seifenblase", "Ruhiger Moment", 2200, () => _blob.IdleMoment(2), false),
        new("Musik und Ruhe", "Einnicken", "Ruhiger Moment", 3400, () => _blob.IdleMoment(3), false),
        new("Musik und Ruhe", "Schluckauf", "Selten, ganz zufällig", 2700, _blob.Hiccup, false),
        new("Musik und Ruhe", "Schmetterling", "Selten, ganz zufällig", 5000, _blob.Butterfly, false),
        new("Musik und Ruhe", "Gähnen", "Lange nichts los", 2200, _blob.Yawn, false),
        new("Musik und Ruhe", "Strecken", "Nach einer Pause", 1600, _blob.Stretch, false),
        new("Musik und Ruhe", "Schlafmütze und zzz", "Nachts, wenn er einschläft", 4600, () =>
        {
            // The sleepy mood and nightcap start together, and both are undone after 4 s, before
            // the demo's 4.6 s slot ends.
            _blob.SetMood(Mood.Sleepy);
            _blob.Nightcap(true);
            Later(300, _blob.Breathe);
            Later(4000, () =>
            {
                _blob.Nightcap(false);
                _blob.SetMood(Mood.Idle);
            });
        }, false),
        new("Gesten", "Winken", "Begrüßung", 1500, () =>
        {
            Sounds.Play(Sfx.Hello);
            _blob.Wave();
        }, false),
        new("Gesten", "Anstupsen", "Kurz auf Mochi klicken", 1000, () =>
        {
            Sounds.Play(Sfx.Poke);
            _blob.Poke();
        }, false),
        new("Gesten", "Große Freude", "Besondere Erfolge", 1600,
            () => _blob.Celebrate(Windows.UI.Color.FromArgb(255, 48, 209, 88)), false),
        new("Gesten", "Kopfschütteln", "Etwas hat nicht geklappt", 1000, _blob.Shake, false),
        new("Gesten", "Popcorn", "Video im Vordergrund", 4600, () =>
        {
            _blob.EatPopcorn();
            Later(2600, _blob.EatPopcorn);
        }, false),
        new("Gesten", "Drehwurm", "Beim Herumtragen im Kreis schwingen", 2700, _blob.Dizzy, false),
        new("Gesten", "Boop", "Mittelklick (Mausrad drücken) auf Mochi", 1300, _blob.Boop, false),
        new("Gesten", "Wange zupfen", "Mochi am Rand packen und zur Seite ziehen", 1700, () =>
        {
            // Six pull steps run 60 ms apart with amounts 5 to 30, so the last lands at 360 ms,
            // and the release follows at 700 ms.
            for (var i = 1; i <= 6; i++)
            {
                var step = i;
                Later(step * 60, () => _blob.CheekPull(1, step * 5));
            }
            Later(700, _blob.CheekRelease);
        }, false),
        new("Gesten", "Schüchtern", "Maus 4 s still auf Mochi in der offenen Notch", 3500, _blob.Shy, false),
        new("Gesten", "Kitzeln", "Maus schnell über Mochi hin und her", 1800, _blob.Tickle, false),
        new("Gesten", "Ich hab geholfen!", "Datei gesendet, Ordner sortiert, Link gemerkt", 1900, _blob.Helped, false),
        new("Windows", "Licht an", "Windows wechselt auf hell", 2200, () => _blob.PullCord(true), false),
        new("Windows", "Licht aus", "Windows wechselt auf dunkel", 2800, () => _blob.PullCord(false), false),
        new("Windows", "Angestupst", "Fenster rastet oben ein (maximieren)", 1600, _blob.Bonk, true),
        new("Windows", "Mikrofon", "Eine App nutzt das Mikrofon", 2200, _blob.Microphone, false),
        new("Windows", "Heimlich spielen", "Alle Fenster minimiert (Win+D)", 5800, () =>
        {
            _blob.SneakToy();
            Later(3800, _blob.CaughtPlaying);
        }, false),
    };

    /// <summary>
    /// Schedules the action at low priority on the calling thread's dispatcher after the delay. It
    /// cannot be cancelled.
    /// </summary>
    private static void Later(int ms, Action a)
    {
        DispatcherQueue.GetForCurrentThread().TryEnqueue(DispatcherQueuePriority.Low, async () =>
        {
            await Task.Delay(ms);
            a();
        });
    }

    private void PlayDemo(AnimationDemo demo)
    {
        // Demos are refused while enrolment, quick edit, a permission prompt, a job or an incoming
        // transfer holds the notch.
        if (_enrolling || _quickEditing || _askTcs is not null || _job is not null || _incoming is not null) return;
        _blob.SetMood(Mood.Idle);
        if (demo.Compact)
        {
            // A compact demo needs the notch closed, so an open notch is ended first and playback
            // waits 450 ms.
            var open = _state != NotchState.Compact;
            if (open) EndActivity();
            Later(open ? 450 : 0, () => Safe(demo.Play));
            return;
        }
        // The toast stays 700 ms longer than the animation and the demo starts 320 ms after it, so
        // the label is visible first.
        Toast(demo.Name, demo.Trigger, Mood.Idle, demo.Ms + 700);
        Later(320, () => Safe(demo.Play));
    }

    private async void PlayAllDemos(Button button)
    {
        // A click while the label reads "Anhalten" only bumps the counter, and the running loop
        // sees the mismatch and stops.
        if (button.Content is string text && text == "Anhalten")
        {
            _demoRun++;
            button.Content = "Alle abspielen";
            return;
        }
        // Each run takes its own counter value, so a newer run or a stop makes older loops exit at
        // their next check.
        var run = ++_demoRun;
        button.Content = "Anhalten";
        foreach (var demo in AnimationCatalog())
        {
            if (run != _demoRun) return;
            PlayDemo(demo);
            // Each demo gets its duration plus 1.3 s. For example, a 1700 ms demo waits 3000 ms
            // before the next one.
            await Task.Delay(demo.Ms + 1300);
        }
        // The label is reset only if this run is still current, so it does not overwrite a newer
        // run's "Anhalten".
        if (run == _demoRun) button.Content = "Alle abspielen";
    }

    private UIElement AnimationsPage()
    {
        // The button is created with a no-op callback and wired through Click, so the handler can
        // pass the button itself.
        var all = SettingsWindow.Action("Alle abspielen", () => { }, true, true);
        all.Click += (_, _) => PlayAllDemos(all);
        var items = new List<UIElement>
        {
            SettingsWindow.Card("\uE768", "Alle nacheinander",
                "Spielt jede Reaktion in der Notch ab – so, wie sie im Alltag erscheint. Ein zweiter Klick hält an.", all),
        };

        string? group = null;
        foreach (var demo in AnimationCatalog())
        {
            // A group header is added whenever the group name changes from the previous entry.
            if (demo.Group != group)
            {
                group = demo.Group;
                items.Add(SettingsWindow.Group(group));
            }
            FrameworkElement control = SettingsWindow.Action("Abspielen", () => PlayDemo(demo), true, false);
            // Demos listed in s_demoTones get a tone toggle placed in front of the play button.
            if (s_demoTones.TryGetValue(demo.Name, out var tones))
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(ToneToggle(demo.Name, tones));
                row.Children.Add(control);
                control = row;
            }
            items.Add(SettingsWindow.Card("", demo.Name, demo.Trigger, control));
        }

        items.Add(SettingsWindow.Group("Geräte"));
        items.Add(SettingsWindow.Card("", "USB-Stick", "Beispiel – Öffnen und Auswerfen tun hier nichts.",
            SettingsWindow.Action("Abspielen",
                () => OnUsbArrived(new UsbDrive(@"E:\", "Beispiel-Stick", 32L * 1024 * 1024 * 1024, 12L * 1024 * 1024 * 1024), true),
                true, false)));

        var connected = new (string Title, string Name, int Level)[]
        {
            ("Galaxy Buds verbunden", "Buds4 Pro von Telvatec", 80),
            ("Galaxy Buds3 Pro verbunden", "Buds3 Pro von Telvatec", 72),
            ("AirPods verbunden", "AirPods Pro", 64),
            ("Ältere Galaxy Buds", "Galaxy Buds2 Pro", 15),
            ("Over-Ear-Kopfhörer", "WH-1000XM5", 92),
            ("Controller verbunden", "DualSense Wireless Controller", 47),
        };
        foreach (var (title, name, level) in connected)
        {
            items.Add(SettingsWindow.Card("", title, $"Beispiel: „{name}“ mit {level} % Akku",
                SettingsWindow.Action("Abspielen", () =>
                {
                    // _lastBluetoothToast is reset to zero before each example device card is
                    // shown.
                    _lastBluetoothToast = 0;
                    ShowDeviceCard(new BluetoothDevice("demo", name, true, level, false, 0, 0));
                }, true, false)));
        }

        var disconnected = new (string Title, string Name)[]
        {
            ("Galaxy Buds3 Pro getrennt", "Buds3 Pro von Telvatec"),
            ("Controller getrennt", "DualSense Wireless Controller"),
            ("Kopfhörer getrennt", "WH-1000XM5"),
        };
        foreach (var (title, name) in disconnected)
        {
            items.Add(SettingsWindow.Card("", title, $"Beispiel: „{name}“ verliert die Verbindung",
                SettingsWindow.Action("Abspielen", () =>
                {
                    _lastBluetoothToast = 0;
                    ShowDisconnectCard(new BluetoothDevice("demo", name, false, null, false, 0, 0));
                }, true, false)));
        }

        return SettingsWindow.Page("Animationen", items.ToArray());
    }
}
