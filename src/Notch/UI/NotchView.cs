/*
 * Adds the assistant side of the notch view: it wires up timers, window messages and the text box,
 * then turns parsed commands into countdowns, dated reminders or notes kept in the persisted
 * Memory object. InitAssistant must run first, because it loads _mem and creates _countdown and
 * _reminderTimer, which every other part uses. Reminders are driven by one one-shot timer: every
 * change to the items calls ScheduleReminders, and FireDueReminders shows the earliest due item
 * and then re-arms the timer. The Mochi page renders a greeting, a prioritised one-line summary
 * and up to three open items. The two-factor part offers a stored OTP code for a login window,
 * unlocks the vault on demand and types the code into the window that was in front. It can also
 * import OTP seeds from a QR image taken by the camera or picked as a file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Notch.Core;
using Notch.Native;
using Notch.Shell;
using Windows.Foundation;

namespace Notch.UI
{
    // MARK: Personal assistant (reminders, focus timer, memory, chat, clipboard, power, hotkeys)

    public sealed partial class NotchView
    {
        void InitAssistant()
        {
            // Memory is loaded before anything else, because ScheduleReminders at the end of this
            // method reads _mem.
            _mem = Memory.Load();

            _countdown = _ui.CreateTimer();
            // A half-second tick keeps the shown remaining time at most about half a second behind
            // the clock.
            _countdown.Interval = TimeSpan.FromMilliseconds(500);
            _countdown.Tick += (_, _) => Safe(TickCountdown);

            _reminderTimer = _ui.CreateTimer();
            // This is a one-shot timer; ScheduleReminders sets its interval and starts it again
            // after each firing or change.
            _reminderTimer.IsRepeating = false;
            _reminderTimer.Tick += (_, _) => Safe(FireDueReminders);

            // Focus can leave the box for a moment during internal focus moves, so closing waits
            // 150 ms and then checks that input is still open and the box is still unfocused.
            AskBox.LostFocus += (_, _) =>
            {
                // After a moment: only close if the box is still unfocused.
                _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
                {
                    await Task.Delay(150);
                    if (_inputOpen && AskBox.FocusState == FocusState.Unfocused) CloseInput();
                });
            };

            // Window messages for the notch window arrive through this watcher; wParam is narrowed
            // to int and passed to OnWindowMessage inside Safe.
            ClipboardWatcher.RegisterExtras(_win.Hwnd);
            ClipboardWatcher.Message += (msg, w) => Safe(() => OnWindowMessage(msg, (int)w));

            // The name is loaded in the background; greetings show no name until FirstName is set.
            _ = LoadFirstNameAsync();
            ScheduleReminders();
        }

        /// <summary>
        /// Handles the forwarded messages: settings change, registered hotkeys, resume from standby
        /// and session lock or unlock. The hotkey IDs are compared with wParam, and any unmatched
        /// hotkey ID falls through to opening the chat.
        /// </summary>
        void OnWindowMessage(uint msg, int w)
        {
            const uint WM_SETTINGCHANGE = 0x001A, WM_HOTKEY = 0x0312, WM_POWERBROADCAST = 0x0218, WM_WTSSESSION_CHANGE = 0x02B1,
                       PBT_APMRESUMEAUTOMATIC = 0x12;
            const int HOTKEY_QUICKNOTE = 0x4E54, HOTKEY_COLORPICK = 0x5049, HOTKEY_DICTATE = 0x4B4D, HOTKEY_PINCLIP = 0x5054;
            switch (msg)
            {
                case WM_SETTINGCHANGE:
                    OnColorValues();
                    break;
                case WM_HOTKEY:
                    switch (w)
                    {
                        case HOTKEY_QUICKNOTE: OpenQuickNote(); break;
                        case HOTKEY_COLORPICK: StartColorPicker(); break;
                        case HOTKEY_DICTATE: ToggleMic(); break;
                        case HOTKEY_PINCLIP: TogglePin(); break;
                        default: OpenChat(); break;
                    }
                    break;
                // Only automatic resume is handled; other power broadcasts are ignored.
                case WM_POWERBROADCAST when w == PBT_APMRESUMEAUTOMATIC:
                    Log.Info("Aus dem Standby aufgewacht");
                    Quiet();
                    break;
                case WM_WTSSESSION_CHANGE when w == 7: // lock
                    OnSessionLock(true);
                    break;
                case WM_WTSSESSION_CHANGE when w == 8: // unlock
                    Quiet();
                    OnSessionLock(false);
                    FireDueReminders(); // a reminder may have gone off while the machine was locked
                    break;
            }

        }

        /// <summary>
        /// The _inputOpen guard makes repeated calls harmless, for example a delayed LostFocus
        /// check after Enter has already closed the box.
        /// </summary>
        void CloseInput()
        {
            if (!_inputOpen) return;
            _inputOpen = false;
            AskBox.Visibility = Visibility.Collapsed;
            ActivityText.Visibility = Visibility.Visible;
            _win.EndInput();
            if (_state == NotchState.Activity) EndActivity();
        }

        /// <summary>
        /// Escape first cancels an ongoing login-save flow (_loginSaveStep &gt;= 0) and only
        /// otherwise closes the box. Enter is offered to the login flow before the text is treated
        /// as a command.
        /// </summary>
        void OnAskKey(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == (Windows.System.VirtualKey)VK_ESCAPE)
            {
                e.Handled = true;
                if (_loginSaveStep >= 0) { CancelLoginSave(); return; }
                CloseInput();
                return;
            }

            if (e.Key != Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            if (TryLoginUserEnter()) return;
            var text = AskBox.Text.Trim();
            // The box is hidden inline rather than through CloseInput, because CloseInput would
            // end the activity while in Activity state before ProcessTextAsync can use it. Only
            // empty text ends the activity here.
            _inputOpen = false;
            AskBox.Visibility = Visibility.Collapsed;
            ActivityText.Visibility = Visibility.Visible;
            _win.EndInput();
            if (text.Length == 0) { EndActivity(); return; }
            _ = ProcessTextAsync(text);
        }

        // MARK: Command execution

        void Handle(Command c)
        {
            // Timer and Focus share one path and differ only in the flag and glyph. A command with
            // no duration becomes a five-minute countdown.
            switch (c.Kind)
            {
                case CommandKind.Timer or CommandKind.Focus:
                    StartCountdown(c.Duration ?? TimeSpan.FromMinutes(5), c.Kind == CommandKind.Focus);
                    Sounds.Play(Sfx.Toggle);
                    Toast(c.Kind == CommandKind.Focus ? "Fokus läuft" : "Timer läuft", $"{Fmt(c.Duration ?? TimeSpan.FromMinutes(5))} – ich sag Bescheid", Mood.Happy, 1800);
                    break;
                case CommandKind.Reminder:
                    // Reminder commands are expected to carry Due, which the toast below
                    // dereferences with !. ScheduleReminders re-arms the timer because the new
                    // item may now be the next one due.
                    _mem.Items.Add(new MemoryItem { Text = c.Text, Due = c.Due });
                    _mem.Save();
                    ScheduleReminders();
                    Sounds.Play(Sfx.Drop);
                    _blob.Gulp();
                    Toast("Ich erinnere dich", $"{Truncate(c.Text, 90)} · {CommandParser.When(c.Due!.Value, DateTime.Now)}", Mood.Happy, 2400);
                    break;
                default:
                    // Any other kind is stored as an undated note.
                    _mem.Items.Add(new MemoryItem { Text = c.Text });
                    _mem.Save();
                    Sounds.Play(Sfx.Drop);
                    _blob.Gulp();
                    Toast("Gemerkt", Truncate(c.Text, 120), Mood.Happy, 2000);
                    break;
            }
            // The page is redrawn after every command so the list and summary match the saved
            // memory.
            RenderMochiPage();
        }

        // MARK: Focus timer

        void StartCountdown(TimeSpan d, bool focus)
        {
            // The end is stored as an absolute time and each tick computes what is left from the
            // clock, so late or skipped ticks cause no drift.
            _timerEnd = DateTime.Now + d;
            _timerIsFocus = focus;
            CompactTimerGlyph.Text = focus ? "\uE7C1" : "\uE916";
            _countdown.Start();
            // The immediate tick fills CompactTimerText at once instead of after the first 500 ms.
            TickCountdown();
            RenderCompact();
        }

        void TickCountdown()
        {
            // With no end set, the tick only stops the timer.
            if (_timerEnd is not { } end) { _countdown.Stop(); return; }
            var left = end - DateTime.Now;
            if (left <= TimeSpan.Zero)
            {
                // _timerEnd is cleared first so later ticks stop and the compact view and Summary
                // stop treating the countdown as running.
                _timerEnd = null;
                _countdown.Stop();
                RenderCompact();
                Sounds.Play(Sfx.Success);
                _blob.Celebrate(Windows.UI.Color.FromArgb(255, 255, 159, 10));
                // The flag is copied into a local so the extension button restarts the same kind,
                // even if _timerIsFocus changes before it is pressed.
                bool focus = _timerIsFocus;
                ShowActivity(focus ? "Fokuszeit geschafft!" : "Timer abgelaufen",
                    focus ? "Zeit für eine kurze Pause." : "Die Zeit ist um.",
                    72, Mood.Happy,
                    ("OK", EndActivity),
                    ((focus ? "+5 min" : "+1 min"), () => { EndActivity(); StartCountdown(TimeSpan.FromMinutes(focus ? 5 : 1), focus); }));
                // The finished notice closes itself after 20 seconds if nobody answers.
                _dismissTimer.Interval = TimeSpan.FromSeconds(20);
                _dismissTimer.Start();
                return;
            }
            CompactTimerText.Text = Fmt(left);
        }

        // MARK: Reminders

        void ScheduleReminders()
        {
            // Stopping first ensures only one pending wake-up, whatever was scheduled before.
            _reminderTimer.Stop();
            if (_mem.NextReminder?.Due is not { } due) return;
            var delay = due - DateTime.Now;
            // The delay is clamped to between 1 second and 30 minutes. A reminder due in 2 hours
            // wakes the timer after 30 minutes; FireDueReminders finds nothing due and schedules
            // again. A past due time fires after 1 second.
            if (delay < TimeSpan.FromSeconds(1)) delay = TimeSpan.FromSeconds(1);
            if (delay > TimeSpan.FromMinutes(30)) delay = TimeSpan.FromMinutes(30); // re-schedule periodically for long delays
            _reminderTimer.Interval = delay;
            _reminderTimer.Start();
        }

        void FireDueReminders()
        {
            // Picks the earliest not-done item due no later than one second from now, a tolerance
            // that matches the 1-second minimum delay in ScheduleReminders.
            var due = _mem.Items.Where(i => !i.Done && i.Due is { } d && d <= DateTime.Now.AddSeconds(1))
                                .OrderBy(i => i.Due).FirstOrDefault();
            // While a question or the input box is open, nothing is shown. Because the item is
            // still overdue, rescheduling uses the 1-second minimum, so this retries every second
            // until the view is free.
            if (due is null || _askTcs != null || _inputOpen)
            {
                ScheduleReminders();
                return;
            }
            // More than five minutes past due counts as missed, for example after an unlock, and
            // shows a relative time instead of the clock time.
            bool late = DateTime.Now - due.Due!.Value > TimeSpan.FromMinutes(5);
            // _alert stays set until one of the two buttons clears it.
            _alert = true;
            Sounds.Play(Sfx.Ask);
            ShowActivity(Truncate(due.Text, 90),
                late ? $"Verpasst · war {CommandParser.When(due.Due!.Value, DateTime.Now)}" : $"Erinnerung · {due.Due:HH:mm}",
                72, Mood.Ask,
                ("Erledigt", () =>
                {
                    due.Done = true; _mem.Save(); _alert = false;
                    Sounds.Play(Sfx.Success);
                    _blob.Hop();
                    EndActivity();
                    RenderMochiPage();
                    ScheduleReminders();
                }),
                ("Später", () =>
                {
                    // Snoozing moves the due time to ten minutes from now and saves it; the item
                    // stays open.
                    due.Due = DateTime.Now.AddMinutes(10); _mem.Save(); _alert = false;
                    EndActivity();
                    ScheduleReminders();
                }));
            UpdateWindowVisibility();
        }

        // MARK: Mochi page content

        void RenderMochiPage()
        {
            var now = DateTime.Now;
            // The first name is appended only when Memory has one.
            MochiTitle.Text = $"{Greeting(now)}{(_mem.FirstName is { } fn ? ", " + fn : "")}";
            MochiSub.Text = Summary(now) ?? "Ich bin da, wenn du mich brauchst.";
            MemoryList.Children.Clear();
            // Only the first three open items are listed; MemoryEmpty shows when there are none.
            var open = _mem.Open.Take(3).ToList();
            MemoryEmpty.Visibility = open.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var it in open) MemoryList.Children.Add(MemoryRow(it, now));
            RefreshToggles();
        }

        UIElement MemoryRow(MemoryItem it, DateTime now)
        {
            bool overdue = it.Due is { } d && d < now;
            // The transparent brush, unlike no background, makes the whole row hit-testable, so
            // pointer events fire between the text blocks too.
            var grid = new Grid { ColumnSpacing = 10, Height = 26, Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var check = new TextBlock
            {
                Text = "\uE739", FontFamily = Res.IconFont, FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 152, 152, 159)),
            };
            grid.Children.Add(check);

            var title = new TextBlock
            {
                Text = it.IsNote ? it.Title : it.Text,
                Style = ShelfSub.Style, FontSize = 13, Foreground = Res.InkPrimary,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // Notes get a pinned or note glyph and a kind label, and a tap opens them in the notes
            // window. The early return keeps the check-off handlers off note rows.
            if (it.IsNote)
            {
                check.Text = it.Pinned ? "\uE718" : "\uE70B";
                grid.Children.Add(title);
                Grid.SetColumn(title, 1);
                var kind = new TextBlock { Text = it.Pinned ? "Angeheftet" : "Notiz", Style = TargetsTitle.Style, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 94, 94, 102)) };
                grid.Children.Add(kind);
                Grid.SetColumn(kind, 2);
                grid.PointerPressed += (_, e) => { e.Handled = true; Sounds.Play(Sfx.Tap); OpenNotesWindow(it); };
                AutomationProperties.SetName(grid, $"Notiz {it.Title} öffnen");
                return grid;
            }

            Grid.SetColumn(title, 1);
            grid.Children.Add(title);

            var when = new TextBlock
            {
                Text = it.Due is { } du ? CommandParser.When(du, now) : "Notiz", Style = TargetsTitle.Style, VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(overdue ? Windows.UI.Color.FromArgb(255, 255, 159, 10) : Windows.UI.Color.FromArgb(255, 94, 94, 102)),
            };
            Grid.SetColumn(when, 2);
            grid.Children.Add(when);

            // Hovering swaps the circle glyph for a check mark as a preview of ticking the item
            // off.
            grid.PointerEntered += (_, _) => check.Text = "\uE73E";
            grid.PointerExited += (_, _) => check.Text = "\uE739";
            // A tap marks the item done and saves at once. After the 260 ms disappear animation
            // the page is redrawn and reminders are rescheduled, because the removed item may have
            // been the next one due.
            grid.PointerPressed += (_, e) =>
            {
                e.Handled = true;
                it.Done = true;
                _mem.Save();
                check.Text = "\uE73E";
                check.Foreground = new SolidColorBrush(Green);
                Sounds.Play(Sfx.Toggle);
                Motion.Disappear(grid, 260, () =>
                {
                    RenderMochiPage();
                    ScheduleReminders();
                });
            };
            AutomationProperties.SetName(grid, it.Text + " – antippen zum Abhaken");
            return grid;
        }

        /// <summary>
        /// The hour picks the greeting with upper bounds tested in order: 4:59 gives "Noch wach",
        /// 13:59 "Mahlzeit", 14:00 "Hallo" and 22:00 onward "Gute Nacht".
        /// </summary>
        static string Greeting(DateTime now)
        {
            int h = now.Hour;
            return h < 5 ? "Noch wach" : h < 11 ? "Guten Morgen" : h < 14 ? "Mahlzeit" : h < 18 ? "Hallo" : h < 22 ? "Guten Abend" : "Gute Nacht";
        }

        /// <summary>
        /// Returns the first matching line in priority order: overdue reminders, reminders still
        /// due today, a running countdown, battery at or below 30 % while unplugged, files in the
        /// shelf, undated notes, files sent today. Returns null when none applies.
        /// </summary>
        string? Summary(DateTime now)
        {
            int overdue = _mem.Items.Count(i => !i.Done && i.Due is { } d && d < now);
            if (overdue > 0)
                return overdue == 1 ? "1 Erinnerung ist überfällig." : $"{overdue} Erinnerungen sind überfällig.";
            // Only reminders later today count here, earliest first; past ones were already
            // counted as overdue.
            var today = _mem.Items.Where(i => !i.Done && i.Due is { } d && d.Date == now.Date && d >= now).OrderBy(i => i.Due).ToList();
            if (today.Count > 0)
                return today.Count == 1 ? $"Heute: {Truncate(today[0].Text, 60)} um {today[0].Due:HH:mm}"
                    : $"Heute noch {today.Count} Erinnerungen, zuerst {Truncate(today[0].Text, 48)}";
            if (TimerRunning)
                return (_timerIsFocus ? "Fokus" : "Timer") + " läuft noch " + Fmt(_timerEnd!.Value - now);
            var p = _power.Current;
            if (p.HasBattery && !p.PluggedIn && p.Percent <= 30)
                return $"Akku bei {p.Percent} % – denk ans Ladekabel.";
            if (_shelf.Count > 0)
                return $"{_shelf.Count} {(_shelf.Count == 1 ? "Datei wartet" : "Dateien warten")} in der Ablage.";
            int open = _mem.Items.Count(i => !i.Done && i.Due is null);
            if (open > 0)
                return open == 1 ? "1 Notiz gemerkt." : $"{open} Notizen gemerkt.";
            // StatsDay is checked so a count saved on an earlier day is not reported as today's.
            if (_mem.StatsDay.Date == now.Date && _mem.FilesSentToday > 0)
                return $"Heute schon {_mem.FilesSentToday} {(_mem.FilesSentToday == 1 ? "Datei" : "Dateien")} verschickt.";
            return null;
        }

        // MARK: Welcome

        internal void Welcome(bool back = false)
        {
            // No greeting in fullscreen or while a question or the input box is open.
            if (_fullscreen || _askTcs != null || _inputOpen) return;
            // The last greeting is saved, so this holds across restarts: a greeting 1 h 59 min ago
            // suppresses this one, 2 h ago allows it.
            if ((DateTime.Now - _mem.LastGreeting).TotalHours < 2) return; // not every time it reappears
            _mem.LastGreeting = DateTime.Now;
            _mem.Save();
            var now = DateTime.Now;
            string greet = (back ? "Willkommen zurück" : Greeting(now)) + (_mem.FirstName is { } fn ? ", " + fn + "!" : "!");
            Sounds.Play(Sfx.Hello);
            // DayLine is the fallback when Summary has nothing to say.
            ShowActivity(greet, Summary(now) ?? DayLine(now), 72, Mood.Happy);
            _blob.Wave();
            _dismissTimer.Interval = TimeSpan.FromSeconds(5);
            _dismissTimer.Start();
        }

        /// <summary>
        /// Weekdays other than Monday and Friday get a line chosen by the hour, with 11:00 as the
        /// split.
        /// </summary>
        static string DayLine(DateTime now) => now.DayOfWeek switch
        {
            DayOfWeek.Monday => "Neue Woche, neues Glück.",
            DayOfWeek.Friday => "Fast Wochenende!",
            DayOfWeek.Saturday or DayOfWeek.Sunday => "Schönes Wochenende!",
            _ => now.Hour < 11 ? "Schön, dass du da bist." : "Ich hab auf dich gewartet.",
        };

        // MARK: 2FA

        bool OfferOtp(LoginContext ctx)
        {
            // Returns false only when no vault entry matches the window, so the caller can try
            // something else. The key is per app in lower case.
            if (_vault.MatchOtp(ctx.Title, ctx.Process) is not { } entry) return false;
            var key = "otp:" + ctx.App.ToLowerInvariant();
            var now = Environment.TickCount64;
            // Within 60 seconds of the last offer for the same app, nothing is shown, but true is
            // still returned, so the caller treats the login as handled. TickCount64 is monotonic
            // milliseconds, unaffected by clock changes.
            if (_lastLoginOffer.TryGetValue(key, out var at) && now - at < 60_000) return true;
            _lastLoginOffer[key] = now;

            // The foreground window is captured now, while the login window is still in front, so
            // the code goes there later even after the notch or the Hello prompt takes focus.
            nint target = Win32.GetForegroundWindow();
            Sounds.Play(Sfx.Tick);
            ShowActivity(Truncate(entry.Label, 60),
                entry.Account.Length > 0 ? "Code für " + Truncate(entry.Account, 50) + " einsetzen?" : "Zwei-Faktor-Code einsetzen?",
                72, Mood.Curious,
                ("Code einsetzen", () => { EndActivity(); _ = FillOtpAsync(entry, target); }));
            _dismissTimer.Interval = TimeSpan.FromSeconds(12);
            _dismissTimer.Start();
            return true;
        }

        async Task FillOtpAsync(OtpEntry entry, nint target)
        {
            // Fresh Hello verification only now, when the code is actually typed.
            if (!await UnlockOtpAsync("Code für " + entry.Label + " einsetzen")) return;

            // Avoid a code that is about to flip: if less than 2 s remain, wait for the next period.
            if (Totp.SecondsLeft(DateTimeOffset.UtcNow, entry.Period) <= 2) await Task.Delay(2500);
            // The code is computed after any wait, so it belongs to the period in which it will be
            // typed.
            var code = _vault.OtpCode(entry, DateTimeOffset.UtcNow);
            // A null code means the stored secret could not be decrypted.
            if (code is null)
            {
                Sounds.Play(Sfx.Error);
                Toast("Konnte nicht entschlüsseln", "Bitte das Konto neu einlesen.", Mood.Sad, 3000);
                return;
            }
            // The login window is brought back to the front, and the short pause lets it take
            // keyboard focus before typing starts.
            Win32.ForceForeground(target);
            await Task.Delay(350);
            AutoType.Type(null, code, retype: false);
            Log.Info($"2FA-Code eingesetzt: {entry.Label}");
            Sounds.Play(Sfx.Toggle);
            _blob.Hop();
        }

        async Task<bool> UnlockOtpAsync(string reason)
        {
            // A cancelled prompt returns false silently; any other failure shows the vault's
            // message for 12 seconds.
            var (v, msg) = await _vault.UnlockExplicitAsync(reason);
            if (v == VaultResult.Ok) return true;
            if (v != VaultResult.Cancelled)
            {
                Sounds.Play(Sfx.Error);
                ShowActivity("Hello nicht erkannt", msg, 72, Mood.Sad,
                    ("Später erneut versuchen", EndActivity));
                _dismissTimer.Interval = TimeSpan.FromSeconds(12);
                _dismissTimer.Start();
            }
            return false;
        }

        /// <summary>
        /// Gets an image from the camera or a file picker, decodes a QR code from it and hands the
        /// parsed seeds to ReportOtpImport. Cancelling either source clears the status text.
        /// </summary>
        async Task ImportOtpImageAsync(bool camera, nint owner, TextBlock status)
        {
            string? path;
            if (camera)
            {
                var dlg = new Microsoft.Windows.Media.Capture.CameraCaptureUI(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(owner));
                dlg.PhotoSettings.Format = Microsoft.Windows.Media.Capture.CameraCaptureUIPhotoFormat.Png;
                dlg.PhotoSettings.CroppedSizeInPixels = new Windows.Foundation.Size(1280, 720);
                var file = await dlg.CaptureFileAsync(Microsoft.Windows.Media.Capture.CameraCaptureUIMode.Photo);
                if (file is null) { status.Text = ""; return; }
                path = file.Path;
            }
            else
                path = FilePicker.Open(owner, "QR-Code importieren",
                    ("Bilder", "*.png;*.jpg;*.jpeg;*.bmp;*.gif"));
            if (path is null) { status.Text = ""; return; }

            string? payload;
            try
            {
                // File access and decoding errors are caught together and shown in the status
                // text.
                using var stream = await Windows.Storage.Streams.RandomAccessStreamReference.CreateFromFile(
                    await Windows.Storage.StorageFile.GetFileFromPathAsync(path)).OpenReadAsync();
                payload = await DecodeQrAsync(stream);
            }
            catch (Exception ex) { status.Text = "Bild konnte nicht gelesen werden: " + ex.Message; return; }
            if (payload is null) { status.Text = "Auf dem Bild wurde kein QR-Code gefunden."; return; }
            ReportOtpImport(OtpExport.ParseScan(payload), status);
        }

        static async Task<string?> DecodeQrAsync(Windows.Storage.Streams.IRandomAccessStream stream)
        {
            // Pixels are converted to Bgra8 when needed; the using block disposes the unconverted
            // bitmap.
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            var soft = await decoder.GetSoftwareBitmapAsync();
            if (soft.BitmapPixelFormat != Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8)
                using (var original = soft) soft = Windows.Graphics.Imaging.SoftwareBitmap.Convert(original, Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8);
            // Upscale small images. ZXing struggles with code modules narrower than about two pixels.
            // Große Kamerafotos auf höchstens 1600 px verkleinern.
            var max = Math.Max(soft.PixelWidth, soft.PixelHeight);
            // Images are scaled so the longer side lands in 800 to 1600 px. Small ones use a
            // whole-number factor: 400 px gives 2 and becomes 800, 500 px also gives 2 and becomes
            // 1000. Nearest neighbour keeps module edges sharp. Large ones shrink exactly: 3200 px
            // gives 0.5 and becomes 1600, with Fant filtering.
            if (max < 800 || max > 1600)
            {
                var scale = max < 800 ? Math.Ceiling(800.0 / max) : 1600.0 / max;
                var t = new Windows.Graphics.Imaging.BitmapTransform
                {
                    ScaledWidth = (uint)(soft.PixelWidth * scale),
                    ScaledHeight = (uint)(soft.PixelHeight * scale),
                    InterpolationMode = max < 800 ? Windows.Graphics.Imaging.BitmapInterpolationMode.NearestNeighbor : Windows.Graphics.Imaging.BitmapInterpolationMode.Fant,
                };
                // The scaled bitmap is decoded again from the same decoder with the transform and
                // in Bgra8, so the earlier bitmap is no longer needed.
                soft.Dispose();   // ersetzt durch die neu skalierte Fassung
                soft = await decoder.GetSoftwareBitmapAsync(
                    Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                    Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, t,
                    Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
                    Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
            }
            // Decoding runs on a long-running background task to keep the UI thread free; the
            // bitmap is disposed once the result is back.
            using (soft) return await Task.Factory.StartNew(() => QrScanner.Decode(soft),
                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Null or empty seeds only report an error, using the passed message when there is one.
        /// </summary>
        void ReportOtpImport(List<OtpSeed>? seeds, TextBlock status, string? error = null)
        {
            if (seeds is null || seeds.Count == 0)
            {
                Sounds.Play(Sfx.Error);
                status.Text = error ?? "Darin steckt kein 2FA-Konto (zählerbasierte HOTP-Konten werden nicht unterstützt).";
                return;
            }
            int added = _vault.AddOtp(seeds);
            Sounds.Play(Sfx.Success);
            // AddOtp's count covers only the new accounts, so 0 means every scanned account was
            // already stored.
            status.Text = added switch { 0 => "Schon alle vorhanden.", 1 => "1 Konto übernommen.", _ => $"{added} Konten übernommen." };
            // The settings window is refreshed after a 1.4-second delay, if it is open.
            _ui.TryEnqueue(DispatcherQueuePriority.Low, async () => { await Task.Delay(1400); _settingsWindow?.Refresh(); });
        }
    }
}
