/*
 * Builds the settings window's pages and the side bar that sits beside the notch. Each page method
 * collects cards from SettingsWindow helpers. Their toggle, action and confirm callbacks write to
 * the shared _settings object, save it, and apply the change at once. Each page reads counts and
 * flags only when it is built, so handlers that change what a page shows call
 * _settingsWindow?.Refresh() to rebuild it. The side bar is created lazily by InitSideBar and
 * filled by BuildSideBar. Its system widget drives one shared timer, _sideTimer, which stops when
 * the bar collapses, is switched off or the notch window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Notch.Core;
using Notch.Shell;
using Notch.Voice;
using Windows.Graphics;

namespace Notch.UI;

public sealed partial class NotchView
{
    // MARK: Settings window

    /// <summary>Start-up, sounds, size, side bar, fullscreen, Explorer, agents and quitting.</summary>
    private UIElement GeneralPage()
    {
        // The autostart and sounds cards come first; size and side-bar cards are appended before
        // the remaining groups.
        var sections = new List<UIElement>
        {
            SettingsWindow.Card("\uE7E8", "Mit Windows starten",
                "Die Notch ist nach dem Anmelden sofort da.",
                SettingsWindow.Toggle(_settings.Autostart, on => SaveSetting(() => {
                    // The flag and the registration change both live inside the same SaveSetting
                    // action, so they run together.
                    _settings.Autostart = on;
                    Autostart.Apply(on);
                }))),
            SettingsWindow.Card("\uE767", "Töne",
                "Dezente Klänge beim Aufklappen, Ablegen, Senden und Antippen.",
                SettingsWindow.Toggle(_settings.Sounds, on => {
                    // Writes and saves under the same lock on _settings that other writers in this
                    // file take, instead of going through SaveSetting.
                    lock (_settings) { _settings.Sounds = on; _settings.Save(); }
                    // Enabled is switched before playing, so turning sounds on plays the
                    // confirmation click, while turning them off stays silent.
                    Notch.Core.Sounds.Enabled = on;
                    if (on) Notch.Core.Sounds.Play(Notch.Core.Sfx.Toggle);
                })),
        };
        sections.AddRange(SizeCards());
        sections.AddRange(SideBarCards());
        sections.Add(SettingsWindow.Group("Vollbild und Platz"));
        sections.Add(SettingsWindow.Card("\uE7FC", "Beim Spielen ausblenden",
            "In erkannten Spielen verschwindet die Notch ganz. Andere Vollbild-Apps zeigen einen schmalen Rand.",
            SettingsWindow.Toggle(_settings.HideInGames, on => {
                SaveSetting(() => _settings.HideInGames = on);
                // Recomputed straight after the flag changes so hiding in games takes effect
                // without waiting for the next fullscreen check.
                UpdateWindowVisibility();
            })));
        sections.Add(SettingsWindow.Card("\uE8A0", "Knöpfen ausweichen",
            "Liegt unter der Notch ein Knopf, Textfeld oder Tab, wird sie zu einem schmalen Streifen, der sich nur per Klick öffnet. Fenster behalten dabei die volle Höhe.",
            SettingsWindow.Toggle(_settings.Dodge, on => {
                SaveSetting(() => _settings.Dodge = on);
                UpdateWindowVisibility();
                // Turning dodging on schedules a probe of what lies under the notch; turning it
                // off drops slim mode so the notch doesn't stay a strip.
                if (on) ScheduleProbe(1); else SetSlim(false);
            })));
        sections.Add(SettingsWindow.Group("Explorer"));
        sections.Add(SettingsWindow.Card("", "„Mit Mochi ordnen“ im Rechtsklick",
            "Rechtsklick auf einen Ordner (unter Windows 11: „Weitere Optionen anzeigen“) – Mochi schaut hinein, fragt nach und ordnet nach deinem OK. Eintrag nur für dein Benutzerkonto.",
            SettingsWindow.Toggle(_settings.ExplorerMenu, on => SaveSetting(() => {
                _settings.ExplorerMenu = on;
                ExplorerMenu.Apply(on);
            }))));
        sections.Add(SettingsWindow.Group("KI-Agenten"));
        // The toggle's initial state comes from AgentBridge.IsInstalled() rather than _settings,
        // so it reflects the hooks actually present in the Claude settings.
        sections.Add(SettingsWindow.Card("\uE99A", "Claude Code in der Notch",
            "Zeigt, wenn Claude arbeitet, meldet längere Aufgaben als fertig und lässt dich Erlaubnis-Anfragen direkt in der Notch beantworten. Trägt dafür Hooks in deine Claude-Einstellungen ein (deine eigenen Hooks bleiben erhalten).",
            SettingsWindow.Toggle(AgentBridge.IsInstalled(), on => {
                Sounds.Play(Sfx.Toggle);
                // SetInstalled reports failure by returning false; the user then gets a sad toast
                // naming the settings file.
                if (!AgentBridge.SetInstalled(on))
                    Toast("Claude-Einstellungen", "Konnte ~/.claude/settings.json nicht ändern.", Mood.Sad, 4000);
            })));
        sections.Add(SettingsWindow.Group("Notch"));
        sections.Add(SettingsWindow.Card("\uE8BB", "Notch beenden",
            "Schließt Notch und Mochi bis zum nächsten Start.",
            SettingsWindow.Confirm("Beenden", "Notch und Mochi jetzt beenden?", "Beenden",
                () => Microsoft.UI.Xaml.Application.Current.Exit())));
        // The title "Allgemein" is also the key the side bar's gear button passes to
        // OpenSettingsWindow.
        return SettingsWindow.Page("Allgemein", sections.ToArray());
    }

    /// <summary>Appearance, voice, suggestions, popcorn, greeting and cloud cards.</summary>
    private UIElement MochiSettingsPage()
    {
        var voice = new ComboBox { MinWidth = 180 };
        voice.Items.Add(new ComboBoxItem { Content = "Mochi-Laute", Tag = "chatter" });
        voice.Items.Add(new ComboBoxItem { Content = "Nur Sprechblase", Tag = "silent" });
        // Any stored value other than "silent" selects "Mochi-Laute". The index is set before the
        // handler is attached, so building the page saves nothing.
        voice.SelectedIndex = _settings.MochiVoice == "silent" ? 1 : 0;
        voice.SelectionChanged += (_, _) => {
            // Ignores items without a string tag and re-selection of the current value, so the
            // sample greeting only plays on a real change.
            if (voice.SelectedItem is not ComboBoxItem { Tag: string v } || v == _settings.MochiVoice) return;
            lock (_settings) { _settings.MochiVoice = v; _settings.Save(); }
            Answer("Hallo! Schön, dass du da bist. Mach es dir gemütlich, ich bin für dich da.", "Mochi");
        };
        AutomationProperties.SetName(voice, "Mochis Stimme");
        var look = new ComboBox { MinWidth = 180 };
        var names = new (string Name, string Tag)[]
        {
            ("Mochi lebendig", "lively"),
            ("Mochi ruhig", "calm"),
            ("Pure Pro (ohne Mochi)", "pure"),
        };
        foreach (var n in names) look.Items.Add(new ComboBoxItem { Content = n.Name, Tag = n.Tag });
        // The indices must match the order of names above. Any other value, including null, falls
        // back to index 0, "lively".
        look.SelectedIndex = _settings.Appearance switch { "calm" => 1, "pure" => 2, _ => 0 };
        look.SelectionChanged += (_, _) => {
            if (look.SelectedItem is not ComboBoxItem { Tag: string tag } || tag == _settings.Appearance) return;
            SaveSetting(() => _settings.Appearance = tag);
            // Applied after saving so the new look is visible immediately.
            ApplyAppearance();
        };
        AutomationProperties.SetName(look, "Erscheinungsbild");
        var sections = new List<UIElement>
        {
            SettingsWindow.Card("\uE790", "Erscheinungsbild",
                "Lebendig: Mochi spielt, staunt und plappert. Ruhig: nur dezente Rückmeldungen, keine Gags und keine Fantasiesprache. Pure Pro: ganz ohne Mochi – nur Inhalte, Wellenform und Werte.", look),
            SettingsWindow.Card("\uE8BD", "Mochis Stimme",
                "Fantasielaute zur Sprechblase oder ganz still.", voice),
            SettingsWindow.Card("\uE82F", "Vorschläge",
                "Mochi bietet an, kopierte Links, Dateien oder Downloads aufs Handy zu schicken. Was du dreimal ignorierst, schlägt er nicht mehr vor.",
                SettingsWindow.Toggle(_settings.Suggestions, on => SaveSetting(() => {
                    _settings.Suggestions = on;
                    // Switching suggestions back on empties SuggestionIgnores, so kinds the user
                    // had ignored three times are offered again.
                    if (on) _settings.SuggestionIgnores.Clear();
                }))),
        };
        // UpdatePopcorn runs after the flag is saved, so it sees the new value.
        sections.Add(SettingsWindow.Card("\uE714", "Popcorn bei Videos",
            "Läuft im Vordergrund ein Video, knabbert Mochi ab und zu Popcorn.",
            SettingsWindow.Toggle(_settings.Popcorn, on => { SaveSetting(() => _settings.Popcorn = on); UpdatePopcorn(); })));
        sections.Add(SettingsWindow.Card("\uE76E", "Hallo sagen",
            "Mochi winkt dir in der Notch zu.",
            SettingsWindow.Action("Winken lassen",
                () => { Sounds.Play(Sfx.Hello); _blob.Wave(); })));
        sections.AddRange(CloudCards());
        return SettingsWindow.Page("Mochi", sections.ToArray());
    }

    /// <summary>Voice enrolment, listening and accuracy.</summary>
    private UIElement VoicePage()
    {
        // True only when a voice service exists and its profile has an owner; with _voice null the
        // page shows the not-enrolled texts.
        var enrolled = _voice?.Profile.Owner != null;
        // Starting enrolment disables the button through _enrolling, and Refresh rebuilds the page
        // so that state shows. Without a voice service, the listening toggle shows off and the
        // accuracy toggle shows on.
        return SettingsWindow.Page("Sprache",
            SettingsWindow.Card("\uE77B", enrolled ? "Stimme neu einlernen" : "Mochi deine Stimme beibringen",
                "Du sprichst ein paar kurze Sätze. Danach reagiert Mochi nur auf dich. Alles bleibt auf diesem Gerät.",
                SettingsWindow.Action(enrolled ? "Neu einlernen" : "Starten",
                    () => { StartEnroll(); _settingsWindow?.Refresh(); },
                    enabled: _voice != null && !_enrolling, accent: !enrolled)),
            SettingsWindow.Card("\uE720", "Auf „Mochi“ hören",
                enrolled ? "Das Mikrofon wartet auf „Mochi“ und erkennt nur deine Stimme." : "Bring Mochi zuerst deine Stimme bei.",
                SettingsWindow.Toggle(_voice?.Profile.Enabled ?? false, on => {
                    Sounds.Play(Sfx.Toggle);
                    // The toggle is only enabled once a voice is enrolled.
                    ToggleListening(on);
                }, enabled: enrolled)),
            SettingsWindow.Card("\uE9D9", "Genauere Spracherkennung",
                "Befehle versteht ein deutsches Sprachmodell deutlich genauer. Beim Erkennen braucht es kurz rund 1,5 GB Arbeitsspeicher, eine Minute danach wird er wieder frei.",
                SettingsWindow.Toggle(_voice?.Profile.Accurate ?? true, on => {
                    // With _voice null the call is skipped, but the click sound still plays.
                    _voice?.SetAccuracy(on);
                    Sounds.Play(Sfx.Toggle);
                }, enabled: _voice != null && !_enrolling)));
    }

    /// <summary>Receive folder, trusted devices and clipboard sync.</summary>
    private UIElement FilesSettingsPage()
    {
        // Resolved once; the subtitle and the "Ordner öffnen" action both use this same path.
        var folder = _settings.ResolveReceiveFolder();
        int trusted = _settings.TrustedDevices.Count;
        // Picks singular, zero or plural wording, e.g. 3 gives "3 Geräte dürfen ohne Rückfrage
        // senden."
        string trustedText = trusted switch
        {
            1 => "1 Gerät darf ohne Rückfrage senden.",
            0 => "Noch kein Gerät darf ohne Rückfrage senden.",
            _ => $"{trusted} Geräte dürfen ohne Rückfrage senden.",
        };
        var sections = new List<UIElement>
        {
            SettingsWindow.Card("\uE8EA", "Sichtbar als „" + _settings.DeviceName + "“",
                "So erscheint dieser PC in LocalSend auf deinem Handy und in anderen Notches.", null),
            SettingsWindow.Card("\uE8B7", "Empfangene Dateien", folder,
                SettingsWindow.Action("Ordner öffnen", () => {
                    // UseShellExecute lets the shell open the folder path in Explorer; any failure
                    // is logged rather than thrown into the UI.
                    try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
                    catch (Exception e) { Log.Warn("Ordner öffnen: " + e.Message); }
                })),
            SettingsWindow.Card("\uE8D7", "Vertraute Geräte", trustedText,
                SettingsWindow.Confirm("Zurücksetzen", "Alle Geräte müssen danach wieder einzeln bestätigt werden.", "Zurücksetzen", () => {
                    // Clears and saves under the settings lock, then Refresh rebuilds the card so
                    // it reads zero and its button is disabled.
                    lock (_settings) { _settings.TrustedDevices.Clear(); _settings.Save(); }
                    _settingsWindow?.Refresh();
                }, enabled: trusted > 0)),
        };
        sections.AddRange(ClipSyncCards());
        return SettingsWindow.Page("Dateien", sections.ToArray());
    }

    /// <summary>Screenshots, location, chat history, saved logins and authenticator.</summary>
    private UIElement PrivacyPage()
    {
        // Counted once at build time; both the card text and the "Alle löschen" button's enabled
        // state use it.
        int logins = _vault.Entries.Count;
        var sections = new List<UIElement>
        {
            SettingsWindow.Card("\uE722", "Bei Screenshots ausblenden",
                "Notch und Mochi erscheinen nicht auf Screenshots, Bildschirmaufnahmen und geteilten Bildschirmen.",
                SettingsWindow.Toggle(_settings.HideInScreenshots, on => {
                    SaveSetting(() => _settings.HideInScreenshots = on);
                    // Re-applies capture exclusion to the notch window's handle after the flag is
                    // saved; the side bar gets its own call when it is created.
                    ApplyCaptureExclusion(_win.Hwnd);
                })),
        };
        // Without a stored latitude the card explains the permission prompt; otherwise it shows
        // day.month and time of the last fix.
        sections.Add(SettingsWindow.Card("\uE81D", "Standort fürs Wetter",
            _settings.WeatherLat == null
                ? "Nur wenn du Mochi nach dem Wetter fragst. Windows fragt dabei nach dem Standortzugriff für Desktop-Apps."
                : $"Zuletzt am {_settings.WeatherLocatedAt:dd.MM. 'um' HH:mm} ermittelt, auf etwa 1 km gerundet. Nur Wetterfragen nutzen ihn; die Vorhersage kommt von Open-Meteo.",
            SettingsWindow.Action("Windows-Standort", () => {
                // The ms-settings URI opens the Windows location privacy page through the shell;
                // failures are only logged.
                try { Process.Start(new ProcessStartInfo("ms-settings:privacy-location") { UseShellExecute = true }); }
                catch (Exception e) { Log.Warn("Standort-Einstellungen: " + e.Message); }
            })));
        sections.Add(SettingsWindow.Group("Chat"));
        sections.Add(SettingsWindow.Card("\uE8BD", "Chatverlauf behalten",
            "Aus: Der Verlauf verschwindet beim Beenden der Notch. An: Die letzten 200 Nachrichten bleiben, verschlüsselt mit deinem Windows-Konto.",
            SettingsWindow.Toggle(_settings.ChatHistory, on => {
                SaveSetting(() => _settings.ChatHistory = on);
                // Tells the chat store whether to keep its history, right after the flag is saved.
                _chat.SetPersist(on);
            })));
        sections.Add(SettingsWindow.Card("\uE74D", "Verlauf leeren",
            _chat.Items.Count == 0 ? "Der Chat ist leer." : $"{_chat.Items.Count} Nachrichten im Verlauf.",
            SettingsWindow.Confirm("Leeren", "Den ganzen Chatverlauf löschen?", "Löschen", () => {
                // Clears the visible chat and makes the assistant forget its context, then
                // re-renders the chat only if that page is showing.
                _chat.Clear();
                Voice.Assistant.Forget();
                if (_page == Page.Chat) RenderChat();
                _settingsWindow?.Refresh();
            }, enabled: _chat.Items.Count > 0)));
        sections.Add(SettingsWindow.Group("Anmelden"));
        sections.Add(SettingsWindow.Card("\uE8D7", "Beim Anmelden helfen",
            "Mochi merkt sich Zugänge verschlüsselt mit deinem Windows-Konto und bietet sie auf passenden Seiten an. Speichern geht per Rechtsklick auf die Notch.",
            SettingsWindow.Toggle(_settings.Logins, on => {
                SaveSetting(() => _settings.Logins = on);
                // The login helper is switched live, not only on the next start.
                _login.Enabled = on;
            })));
        string loginText = logins switch
        {
            1 => "1 Login gespeichert.",
            0 => "Keine Logins gespeichert.",
            _ => $"{logins} Logins gespeichert.",
        };
        sections.Add(SettingsWindow.Card("\uE74D", "Gespeicherte Logins", loginText,
            SettingsWindow.Confirm("Alle löschen", "Alle gespeicherten Logins endgültig löschen?", "Löschen", () => {
                // After wiping the vault, Refresh rebuilds the card so it reads "Keine Logins
                // gespeichert." and disables the button.
                _vault.Clear();
                _settingsWindow?.Refresh();
            }, enabled: logins > 0)));
        sections.AddRange(AuthenticatorCards());
        return SettingsWindow.Page("Datenschutz", sections.ToArray());
    }

    // MARK: Side bar (widgets that sit beside the notch)

    /// <summary>Brings the side bar up if it's switched on.</summary>
    private void InitSideBar()
    {
        // Does nothing when the side bar is switched off or already exists, so repeated calls
        // create at most one window.
        if (!_settings.SideBar || _side != null) return;
        // The bar is tied to the notch window's handle and rebuilds its content through
        // BuildSideBar.
        _side = new Notch.Shell.SideBarWindow(_win.Hwnd) { Build = BuildSideBar };
        // Stopping the timer on collapse ends CPU and memory sampling while the bar is folded
        // away.
        _side.Collapsed += () => _sideTimer?.Stop();
        ApplyCaptureExclusion(_side.Hwnd);
        // Closing the notch window also stops sampling and closes the side bar.
        _win.Closed += (_, _) => { _sideTimer?.Stop(); _side?.Close(); };
        UpdateSideBarVisibility();
    }

    /// <summary>Switches the side bar on or off and remembers the choice.</summary>
    private void SetSideBar(bool on)
    {
        SaveSetting(() => _settings.SideBar = on);
        if (on)
        {
            InitSideBar();
            return;
        }
        // Works on a local copy and clears _side before Close, so the window-closed handler's
        // _side?.Close() finds nothing to close twice.
        var side = _side;
        if (side == null) return;
        _sideTimer?.Stop();
        side.Collapse();
        _side = null;
        side.Close();
    }

    /// <summary>Fullscreen windows and games hide it.</summary>
    private void UpdateSideBarVisibility() => _side?.SetHidden(_fullscreen || _gameFullscreen);

    /// <summary>Date, settings button and the widgets the user picked.</summary>
    private UIElement BuildSideBar()
    {
        var panel = new StackPanel { Spacing = 18 };
        // date and settings button up top
        var top = new Grid();
        // The month name is looked up with Month - 1 because s_months is zero-based: January is
        // index 0.
        top.Children.Add(new TextBlock
        {
            Text = $"{DayName(DateTime.Now)}, {DateTime.Now.Day}. {s_months[DateTime.Now.Month - 1]}", FontSize = 15,
            FontWeight = FontWeights.SemiBold, Foreground = Res.InkPrimary,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var gear = new Button { Style = Res.Style("IconButton"), Content = "\uE713", Width = 30, Height = 30,
            HorizontalAlignment = HorizontalAlignment.Right };
        A11y.SetName(gear, "Leiste anpassen");
        ToolTipService.SetToolTip(gear, "Anpassen");
        // Collapses the bar first, then opens the settings window on the general page, where the
        // side-bar cards are.
        gear.Click += (_, _) => { _side?.Collapse(); OpenSettingsWindow("Allgemein"); };
        top.Children.Add(gear);
        panel.Children.Add(top);
        List<string> widgets = [];
        // Copies the widget keys under the settings lock so later changes can't disturb the loop.
        lock (_settings) widgets = _settings.SideBarWidgets.ToList();
        // Widgets appear in the order of s_sideWidgets, not the user's list order; keys with no
        // entry there are skipped.
        foreach (var w in s_sideWidgets.Where(w => widgets.Contains(w.Key)))
        {
            // Any key not named here, such as the clipboard one, falls through to SideClips.
            UIElement content = w.Key switch
            {
                "system" => SideSystem(),
                "weather" => SideWeather(),
                "tools" => SideTools(),
                "notes" => SideNotes(),
                _ => SideClips(),
            };
            var group = new StackPanel { Spacing = 8 };
            group.Children.Add(DashboardHeading(w.Label.ToUpperInvariant()));
            group.Children.Add(content);
            panel.Children.Add(group);
        }
        // The hint appears only when the list is empty; a list holding only unknown keys shows
        // just the date row.
        if (widgets.Count == 0)
            panel.Children.Add(SideHint("Alles ausgeblendet – über das Zahnrad wählst du, was hier erscheint."));
        return panel;
    }

    /// <summary>
    /// The colour comes from the application resource "InkSecondaryBrush"; callers may override
    /// Foreground, as the weather line does.
    /// </summary>
    private static TextBlock SideHint(string text)
        => new()
        {
            Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["InkSecondaryBrush"],
        };

    /// <summary>Die Akku-Zeile: „80% · noch 2:15 Std.“, beim Laden „lädt“, ohne Schätzung „Akkubetrieb“.</summary>
    private static string BatteryText(PowerInfo power) => $"{power.Percent}% · " + (power.Charging ? "lädt"
        : power.RemainingMinutes is not int m ? "Akkubetrieb" : m < 60 ? $"noch {m} Min." : $"noch {m / 60}:{m % 60:00} Std.");

    /// <summary>Live CPU and memory.</summary>
    private UIElement SideSystem()
    {
        var panel = new StackPanel { Spacing = 10 };
        var cpu = Row(panel, "Prozessor");
        var ram = Row(panel, "Arbeitsspeicher");
        // Without a battery the tuple is (null, null), which later makes the update skip the
        // battery row.
        var bat = _power.Current.HasBattery ? Row(panel, "Akku") : (null, null);
        // Takes the baseline idle, kernel and user times that each reading is measured against.
        GetSystemTimes(out var i0, out var k0, out var u0);
        // The first reading runs right after the baseline and covers almost no time, so the CPU
        // text is replaced with "…" until the first tick.
        CpuMemoryRead();
        cpu.text.Text = "…";
        // Points the tick at this panel's reader, so the timer created once always updates the
        // most recently built panel.
        _sideTick = CpuMemoryRead;
        if (_sideTimer == null)
        {
            _sideTimer = _ui.CreateTimer();
            // Sampling runs every 1500 ms while the timer is running.
            _sideTimer.Interval = TimeSpan.FromMilliseconds(1500);
            _sideTimer.Tick += (_, _) => _sideTick?.Invoke();
        }
        _sideTimer.Start();
        return panel;

        void CpuMemoryRead()
        {
            int c = 0;
            if (GetSystemTimes(out var i1, out var k1, out var u1))
            {
                // Joins the high and low 32-bit halves of a FILETIME into one 64-bit count of
                // 100-nanosecond ticks.
                ulong FileTimeTicks(FILETIME64 t) => ((ulong)t.Hi << 32) | t.Lo;
                long idle = (long)FileTimeTicks(i1) - (long)FileTimeTicks(i0);
                // Kernel time from GetSystemTimes includes idle time, so the busy share is total
                // minus idle. Example: idle 600, kernel 800, user 200 gives total 1000 and c = 100
                // − 60000/1000 = 40.
                long total = (long)(FileTimeTicks(k1) - FileTimeTicks(k0)) + (long)(FileTimeTicks(u1) - FileTimeTicks(u0));
                // Moves the baseline forward so each reading covers only the last interval.
                i0 = i1; k0 = k1; u0 = u1;
                // When no time has passed, c stays 0 instead of dividing by zero.
                if (total > 0) c = (int)(100 - idle * 100 / total);
            }
            SetRow(cpu, c);
            GlobalMemoryStatusEx(out var m);
            // MemoryLoad is the percentage of physical memory in use, shown directly.
            SetRow(ram, (int)m.MemoryLoad);
            // Only runs when a battery row was created at build time.
            if (bat.text != null)
            {
                var power = _power.Current;
                bat.text.Text = BatteryText(power);
                bat.bar!.Value = power.Percent;
            }
        }
    }

    /// <summary>The weather line, fetched once when opened.</summary>
    private UIElement SideWeather()
    {
        var text = SideHint("Lädt …");
        text.Foreground = Res.InkPrimary;
        text.FontSize = 13;
        // Queued on the UI dispatcher, so the returned hint shows "Lädt …" until the answer
        // replaces it. A denied location points the user to the privacy page; any other error is
        // logged and shows a short notice.
        _ui.TryEnqueue(async () => {
            try { text.Text = await Notch.Core.Weather.AnswerAsync(_settings, "Wie wird das Wetter heute?", DateTime.Now); }
            catch (Notch.Core.Weather.LocationDeniedException) { text.Text = "Gib unter Einstellungen → Datenschutz einen Standort fürs Wetter frei."; }
            catch (Exception e) { Log.Warn("Leiste Wetter: " + e.Message); text.Text = "Wetter gerade nicht erreichbar."; }
        });
        return text;
    }
}
