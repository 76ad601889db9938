/*
 * Drives the notch's activity card: it renders send and receive progress, asks the user whether to
 * accept incoming transfers, shows toasts and result cards, and then returns to the compact or
 * shelf state. RenderTransferProgress reads the shared _incoming session and _job and hands a job
 * to FinishJob once it reaches a terminal stage. An incoming offer goes through AskIncomingAsync,
 * which parks a TaskCompletionSource in _askTcs until Decide, the 85-second timeout or a newer
 * offer completes it. ShowActivity lays out the card and sizes it from the measured text and
 * buttons, and EndActivity closes it unless a decision is still pending.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Notch.Core;
using Notch.Native;
using System;
using System.Text.Json;
using Notch.Transfer;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI;
using System.Diagnostics;
using System.Linq;
using Windows.Foundation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Notch.UI;

public sealed partial class NotchView : UserControl
{
    // ──────────────────────────────────────────────────────────────
    // Schweres Senden (Aktivität + Leiste am Gerät)
    // ──────────────────────────────────────────────────────────────

    private void RenderTransferProgress()
    {
        // Takes a snapshot of the field, so the rest of this block works on one session even if
        // _incoming is replaced or cleared in the meantime.
        var inc = _incoming;
        if (inc != null)
        {
            // Abbruch, wenn der Sender gar nicht mehr schreibt — sonst hinge der Offer-Port
            // für immer (und der Fortschrittstimer liefe endlos weiter).
            if (Environment.TickCount64 - Interlocked.Read(in inc.LastActivity) > 30_000)
            {
                // If the sender has written nothing for 30 seconds (TickCount64 is in
                // milliseconds), the server session is cancelled. The early return skips send
                // rendering for this pass. Interlocked.Read gives an untorn read of the 64-bit
                // counters.
                _ls.Server.CancelActive();
                return;
            }
            // Fraction received, clamped to 0..1. For example, 3 MB of 12 MB gives 0.25. A
            // TotalBytes of zero yields 0, which avoids a division by zero.
            double f = inc.TotalBytes > 0
                ? Math.Clamp((double)Interlocked.Read(in inc.Received) / inc.TotalBytes, 0, 1) : 0;
            SetCompactProgress(f);
            // The card's bar is only filled while the activity card is up and showing its progress
            // bar.
            if (_state == NotchState.Activity && ActivityBar.Visibility == Visibility.Visible)
                ActivityBarFill.Width = ActivityBar.ActualWidth * f;
        }
        // Same snapshot pattern for the outgoing job. If both a job and a receive are running, the
        // job's fraction below overwrites the compact bar.
        var job = _job;
        if (job == null) return;
        // Stage and fraction are read once, so the bar, the label and the mood all reflect the
        // same moment.
        var stage = job.Stage; double frac = job.Fraction;
        SetCompactProgress(frac);
        // A target row is found by device fingerprint. If there is no row, only the compact bar is
        // updated.
        if (_targetViews.TryGetValue(job.Target.Fingerprint, out var tv))
        {
            // While the job waits for acceptance, a 4 % stub is shown instead of the real
            // fraction. For example, a 300 px row gets a 12 px bar.
            tv.bar.Width = Math.Max(0, tv.root.ActualWidth *
                (stage == SendStage.WaitingForAccept ? 0.04 : frac));
            // The "0" format rounds to whole percent, so 0.456 shows "46 %".
            tv.right.Text = stage switch
            {
                SendStage.Connecting => "Verbinde …",
                SendStage.WaitingForAccept => "Bestätigen am Gerät …",
                SendStage.Sending => $"{frac * 100:0} %",
                _ => ""
            };
        }
        // Blob-Mimik folgt dem Zustand Punkt für Punkt
        if (stage != _lastStage)
        {
            // Mood changes only on a stage transition, so SetMood is not called on every render.
            // Other stages leave the current mood alone.
            _lastStage = stage;
            if (stage == SendStage.WaitingForAccept) _blob.SetMood(Mood.Curious);
            else if (stage == SendStage.Sending) _blob.SetMood(Mood.Busy);
        }
        // All terminal stages end here. FinishJob clears _job, so each job is finished only once.
        if (stage is SendStage.Done or SendStage.Declined or SendStage.Error or SendStage.Busy or SendStage.Cancelled)
            FinishJob(job);
    }

    private void SetCompactProgress(double f)
    {
        // The compact bar is 44 px at full progress. For example, f = 0.5 gives 22 px.
        CompactProgressFill.Width = 44 * f;
        CompactProgressText.Text = $"{f * 100:0} %";
    }

    private void FinishJob(SendJob job)
    {
        _job = null;
        // Resetting to Connecting lets the next job's first WaitingForAccept or Sending stage
        // trigger a mood change again.
        _lastStage = SendStage.Connecting;
        // Every target row is cleared, not only the finished job's row.
        foreach (var tv in _targetViews.Values) { tv.bar.Width = 0; tv.right.Text = ""; }
        // Called after _job is nulled, so the timer logic sees that no job is running.
        UpdateMeterTimer();
        string name = job.Target.Alias;
        switch (job.Stage)
        {
            case SendStage.Done:
                // Only a successful send is counted toward the device's history, with its number
                // of files.
                _mem.CountSend(job.Target.Fingerprint, job.Files.Count);
                Sounds.Play(Sfx.Success);
                // The shelf is emptied only when the files came from it. Otherwise the shelf stays
                // as it is.
                if (_jobFromShelf) { _shelf.Clear(); RenderShelf(); }
                // The subtitle is the single file name or the file count, plus the formatted
                // total, for example "3 Dateien · 12 MB".
                Toast("Gesendet an " + name,
                    (job.Files.Count == 1 ? Path.GetFileName(job.Files[0].Name) : $"{job.Files.Count} Dateien") + " · " + ShelfFile.Format(job.TotalBytes),
                    Mood.Happy, 2600);
                // Helped runs 320 ms later, after the toast has appeared.
                Later(320, _blob.Helped);
                break;
            case SendStage.Declined:
                Sounds.Play(Sfx.Error);
                // The receiver's reason is shown when there is one, otherwise the default hint.
                Toast(name + " hat abgelehnt", job.Error ?? "Die Dateien bleiben in der Ablage", Mood.Sad, 3200);
                break;
            case SendStage.Busy:
                Sounds.Play(Sfx.Error);
                Toast(name + " ist beschäftigt", "Gleich nochmal versuchen", Mood.Sad, 3200);
                break;
            case SendStage.Cancelled:
                // Abgebrochen: ohne Hinweis.
                if (_state == NotchState.Compact) Go(NotchState.Compact, false);
                _blob.SetMood(Mood.Idle);
                break;
            // Error and any other stage not listed above end up here.
            default:
                Sounds.Play(Sfx.Error);
                Toast("Senden fehlgeschlagen", job.Error ?? "Unbekannter Fehler", Mood.Sad, 4200);
                break;
        }
    }

    // ──────────────────────────────────────────────────────────────
    // Empfang (vom LocalSend-Server aufgerufen)
    // ──────────────────────────────────────────────────────────────

    private Task<bool> AskIncomingAsync(IncomingRequest req)
    {
        // RunContinuationsAsynchronously keeps the awaiting server code from running inline on the
        // UI thread when Decide completes the task.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ui.TryEnqueue(() =>
        {
            // While enrolling, offers are refused at once without showing anything.
            if (_enrolling) { tcs.TrySetResult(false); return; }
            // Any earlier offer that is still open is declined before it is replaced, so only one
            // ask is ever pending.
            _askTcs?.TrySetResult(false);
            _askTcs = tcs;
            // For example, a single file shows its summary, cut to 80 characters, in quotes.
            // Several files show "3 Dateien". The total size follows. The card is 108 high to fit
            // the buttons.
            ShowActivity(req.SenderAlias,
                "möchte " + (req.Files.Count == 1 ? "„" + Truncate(req.Summary, 80) + "“"
                    : $"{req.Files.Count} Dateien") + " senden · " + ShelfFile.Format(req.TotalBytes),
                108, Mood.Ask, ("Annehmen", () =>
                {
                    // Accept passes the sender fingerprint so Decide can remember the device.
                    // Decline passes null, so nothing is stored.
                    Decide(true, req.SenderFingerprint);
                }), ("Ablehnen", () =>
                {
                    Decide(false, null);
                }));
            // The trust toggle starts off and becomes visible for each new offer.
            SetTrust(false);
            TrustToggle.Visibility = Visibility.Visible;
            Sounds.Play(Sfx.Ask);
            UpdateWindowVisibility();
        });
        // Timeout: after 85 s this offer is declined, but only if it is still the pending one. The
        // identity check keeps an old timer from declining a newer offer.
        _ = Task.Delay(TimeSpan.FromSeconds(85)).ContinueWith(_ =>
                _ui.TryEnqueue(() => { if (_askTcs == tcs) Decide(false, null); }));
        return tcs.Task;
    }

    private void Decide(bool accept, string? fingerprint)
    {
        var tcs = _askTcs;
        // _askTcs is cleared before the task is completed, so EndActivity and OnIncomingStarted
        // already see that no decision is pending.
        _askTcs = null;
        TrustToggle.Visibility = Visibility.Collapsed;
        // The device is remembered only on accept, with a fingerprint, and with the toggle on. The
        // lock guards the shared settings. A fingerprint that is already listed is neither added
        // twice nor saved again.
        if (accept && fingerprint != null && _trust)
        {
            lock (_settings)
            {
                if (!_settings.TrustedDevices.Contains(fingerprint))
                {
                    _settings.TrustedDevices.Add(fingerprint);
                    _settings.Save();
                }
            }
        }
        // The null-conditional call covers the case where no ask is pending any more.
        tcs?.TrySetResult(accept);
        if (!accept)
        {
            _blob.SetMood(Mood.Idle);
            EndActivity();
        }
        else ShowActivity("Empfange …", "", 72, Mood.Busy, null, null, progress: true);
        UpdateWindowVisibility();
    }

    private void OnIncomingStarted(IncomingSession s)
    {
        // The session is stored for RenderTransferProgress and EndActivity.
        _incoming = s;
        // With no pending ask, a fresh card is shown, or an open activity card (for example the
        // "Empfange …" card from Decide) is only retitled. While an ask is open, the question card
        // stays untouched.
        if (_askTcs == null && _state != NotchState.Activity)
            ShowActivity("Empfange von " + s.SenderAlias, ShelfFile.Format(s.TotalBytes), 72, Mood.Busy, null, null, progress: true);
        else if (_state == NotchState.Activity && _askTcs == null)
        {
            ActivityTitle.Text = "Empfange von " + s.SenderAlias;
            // For example "2 Dateien · 5 MB", with the singular "Datei" for a count of one.
            ActivitySub.Text = $"{s.Files.Count} {(s.Files.Count == 1 ? "Datei" : "Dateien")} · {ShelfFile.Format(s.TotalBytes)}";
        }
        UpdateMeterTimer();
    }

    private void OnIncomingCompleted(IncomingSession s)
    {
        _incoming = null;
        UpdateMeterTimer();
        List<string> saved;
        // The saved list is copied under its own lock, so the buttons below use a stable list.
        lock (s.Saved) saved = s.Saved.ToList();
        // Kept until EndActivity clears it.
        _lastReceived = saved;
        Sounds.Play(Sfx.Receive);
        // Briefpost fliegt rein — kurz verzögert, damit es auch zu sehen ist.
        _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
        {
            // The delay is queued at low priority, so the letter animation starts just after the
            // card appears.
            await Task.Delay(120);
            _blob.CatchLetter();
        });
        // With no saved files, the name is empty and the title uses the count 0.
        string first = saved.Count > 0 ? Path.GetFileName(saved[0]) : "";
        string title = saved.Count == 1 ? "Von " + s.SenderAlias + " erhalten"
            : $"{saved.Count} Dateien von {s.SenderAlias}";
        string sub = saved.Count == 1 ? Truncate(first, 80) : "Im Download-Ordner";
        // One file: "Öffnen" opens the file and "Ordner" selects it in Explorer. Several files:
        // "Öffnen" opens the folder and there is no second button.
        this.ShowActivity(title, sub, 72, Mood.Happy,
            ("Öffnen", () => { OpenReceived(saved, folder: saved.Count != 1); EndActivity(); }),
            saved.Count == 1 ? ("Ordner", () => { OpenReceived(saved, folder: true); EndActivity(); }) :
            null);
        // The timer is started after ShowActivity, because ShowActivity stops _dismissTimer.
        _dismissTimer.Interval = TimeSpan.FromSeconds(7); _dismissTimer.Start();
    }

    private void OnIncomingFailed(IncomingSession s, string why)
    {
        // A failure clears the session, so the progress timer and EndActivity no longer treat a
        // receive as running.
        _incoming = null;
        UpdateMeterTimer();
        Sounds.Play(Sfx.Error);
        Toast("Empfang abgebrochen", s.SenderAlias + ": " + why, Mood.Sad, 3500);
    }

    private static void OpenReceived(IReadOnlyList<string> files, bool folder)
    {
        try
        {
            // An empty list does nothing. The folder mode starts Explorer with /select so the
            // first file is highlighted. Errors are only logged.
            if (files.Count == 0) return;
            if (folder) Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{files[0]}\"") { UseShellExecute = true });
            else Process.Start(new ProcessStartInfo(files[0]) { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Warn("Öffnen: " + ex.Message); }
    }

    // ──────────────────────────────────────────────────────────────
    // Meldungen / Ruhe
    // ──────────────────────────────────────────────────────────────

    private void Quiet(int ms = 10000) { _quietUntil = Math.Max(_quietUntil, Environment.TickCount64 + ms); }

    /// <summary>
    /// True until the deadline set by Quiet. Quiet only ever pushes the deadline later.
    /// </summary>
    private bool IsQuiet => Environment.TickCount64 < _quietUntil;

    /// <summary>Eine Karte mit eigenen Knöpfen ist offen — Meldungen legen sich nicht darüber.</summary>
    private bool ModalOpen => _state == NotchState.Activity &&
        (_primaryAction != null || _secondaryAction != null || _inputOpen);

    /// <summary>Die gerade offene Karte ist eine echte Frage mit Knöpfen (z. B. „Annehmen"
    /// bei einem Empfang) — automatisches Zurückziehen ist tabu, solange sie offen ist.
    /// Vorschlags-/Umfrage-/Update-Hinweise sind keine Fragen und dürfen verdrängt werden.</summary>
    private bool IsQuestionOpen => _state == NotchState.Activity && (_activityQuestion || _alert);

    // Offen halten: --keep-open, ein Blatt im Oneshot-Modus, Freund im offenen Chat.
    // Chat liegt im Expanded-Fenster; das zieht sich nie von selbst zu.
    private bool HoldOpen => _chatBusy || Environment.TickCount64 < _holdOpenUntil;

    /// <summary>
    /// 70 ms per character, kept between 6 s and 30 s. For example, 200 characters give 14000 ms,
    /// and 50 characters (3500) are raised to 6000.
    /// </summary>
    private static int ReadingMs(string text) => Math.Clamp(text.Length * 70, 6000, 30000);

    private void HoldOpenFor(int ms)
    {
        // Unlike Quiet, this overwrites the deadline, so a shorter call can shorten an earlier
        // hold.
        _holdOpenUntil = Environment.TickCount64 + ms;
        _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
        {
            // Checks 50 ms after the deadline. It collapses only an expanded, unpinned notch with
            // the pointer outside the 6-unit margin. A later hold that is still active keeps it
            // open.
            await Task.Delay(ms + 50);
            if (_state == NotchState.Expanded && !_pinned &&
                !IsPointerInside(6f) && !HoldOpen)
                Go(NotchState.Compact, false);
        });
    }

    private void Toast(string title, string sub, Mood mood = Mood.Idle, int ms = 2400)
    {
        // While a card with buttons or input is open, the message is dropped and logged, except
        // during a chat turn.
        if (ModalOpen && !_chatTurn) { Log.Info("Meldung zurückgehalten (offene Frage): " + title); return; }
        // Im Chat hat jede Meldung ihr Ziel: die Freunde-Blase. Kein Aufploppen.
        if (_chatTurn) { ChatSay(sub.Length > 0 ? title + " – " + sub : title); return; }
        if (_enrolling || _quickEditing) return;
        this.ShowActivity(title, sub, 72, mood, null, null);
        // The interval is set after ShowActivity, because ShowActivity stops the timer. This gives
        // each toast its own duration.
        _dismissTimer.Interval = TimeSpan.FromMilliseconds(ms);
        _dismissTimer.Start();
    }

    private void ShowActivity(string title, string sub, float height = 72, Mood mood = Mood.Idle,
        (string, Action)? primary = null, (string, Action)? secondary = null,
        bool progress = false, bool enrollment = false, bool speech = false,
        double lead = 0, bool hideMochi = false, IReadOnlyList<(string, Action)>? extra = null)
    {
        // Vorschlags-Leiste hat immer Vorrang — eine Meldung legt sich nicht darüber.
        // (Nur die Leiste selbst zeigt sich über die Meldung: dafür die eigene Karte.)
        if (_actionQuestion != null && !_showingActionQuestion) return;
        // During enrolling, only enrollment cards may replace the current card.
        if (_enrolling && !enrollment) return;
        StopSpeech(); _linkHoldMs = 0;
        // A new card cancels any pending auto-dismiss. Callers that want one start the timer
        // afterwards.
        _speechBubble = speech; _dismissTimer.Stop();
        _hideMochiInActivity = hideMochi;
        // The device art is shown only when the mascot is hidden.
        DeviceArtHost.Visibility = hideMochi ? Visibility.Visible : Visibility.Collapsed;
        // Ein einzeilig getrimmter Text schneidet lange Sätze hart mitten im Wort ab.
        ActivityTitle.TextTrimming = TextTrimming.None;
        ActivityTitle.TextWrapping = TextWrapping.Wrap;
        ActivitySub.TextTrimming = TextTrimming.None;
        ActivitySub.TextWrapping = TextWrapping.Wrap;
        SpeechBubble.Padding = speech ? new Thickness(12) : new Thickness(0);
        SpeechBubble.CornerRadius = new CornerRadius(speech ? 12 : 0);
        SpeechBubble.Background = speech
            ? new SolidColorBrush(Windows.UI.Color.FromArgb(0x16, 0xFF, 0xFF, 0xFF))
            : null;
        // Speech cards scroll at 166, or 112 when a button takes room. Other cards scroll at 96.
        SpeechScroll.MaxHeight = speech ? (primary != null ? 112 : 166) : 96;
        // Each new card starts scrolled to the top.
        SpeechScroll.ChangeView(null, 0, null, disableAnimation: true);
        ActivityTitle.Text = title;
        ActivitySub.Text = sub;
        ActivitySub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
        ActivityBar.Visibility = progress ? Visibility.Visible : Visibility.Collapsed;
        // The fill starts at zero and RenderTransferProgress grows it.
        ActivityBarFill.Width = 0;
        ActivityThumb.Visibility = Visibility.Collapsed;
        Thumb.Visibility = Visibility.Collapsed;
        // Inhalt rückt bei Pure (kein Blob links) ein.
        ActivityContent.Margin = new Thickness((Pure ? 22 : 76) + lead, 0, 18, 0);
        // ModalOpen depends on these handlers, so cards with buttons block later toasts.
        _primaryAction = primary?.Item2; _secondaryAction = secondary?.Item2;
        _activityShownAt = Environment.TickCount64;
        // Only an Ask card with at least one button and no active suggestion counts as a question
        // for IsQuestionOpen.
        _activityQuestion = mood == Mood.Ask && (primary != null || secondary != null)
            && _suggestionKind == null;
        ActionPrimary.Content = primary?.Item1;
        ActionPrimary.Visibility = primary == null ? Visibility.Collapsed : Visibility.Visible;
        ActionSecondary.Content = secondary?.Item1;
        ActionSecondary.Visibility = secondary == null ? Visibility.Collapsed : Visibility.Visible;
        // Zusätzliche Aktionen kommen als eigene Knöpfe hinzu (alte entfernen).
        foreach (var c in ActivityActions.Children.Where(c => c != ActionPrimary && c != ActionSecondary).ToList())
            ActivityActions.Children.Remove(c);
        // Each extra button is inserted at index 0 in reverse order, so the buttons end up in list
        // order ahead of the fixed ones.
        if (extra != null)
            foreach (var (label, act) in extra.Reverse())
            {
                var b = new Button { Content = label, Style = ActionSecondary.Style };
                b.Click += delegate { Sounds.Play(Sfx.Tap); act(); };
                ActivityActions.Children.Insert(0, b);
            }
        // Damit Text + Knöpfe auf einer Zeile passen: Breite an echte Knöpfbreite anpassen.
        float width = enrollment || speech ? 560 :
            primary != null && secondary != null ? 500 :
            primary != null ? 440 : 400;
        if (speech)
        {
            // Text + Knopf nebeneinander: Text umbricht in der Spaltenbreite und
            // wächst nach unten — die Leiste rutscht nach oben, nie aus dem Bild.
            ActivityTitle.Measure(new Size(width - 76 - 18 - 24 - (primary != null ? 150 : 0), double.PositiveInfinity));
            height = (float)Math.Clamp(ActivityTitle.DesiredSize.Height + 24 + (string.IsNullOrEmpty(sub) ? 0 : 20) + 28, 96, 238);
        }
        else
        {
            // Breite nach Text und Knöpfen, Höhe nach dem umbrochenen Text.
            ActivityActions.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The button strip takes its measured width plus a 12 gap. With no buttons at all it
            // takes nothing.
            double actionsWidth = primary == null && secondary == null && extra == null
                ? 0 : ActivityActions.DesiredSize.Width + 12;
            double textLeft = 76 + lead + 18f + actionsWidth;
            ActivityText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The unwrapped text width decides the card width, kept between the base width and
            // 560. For example, 300 px of text with no buttons and no lead gives 300 + 94 + 2 =
            // 396, which is raised to 400.
            width = (float)Math.Clamp(Math.Ceiling(ActivityText.DesiredSize.Width + textLeft + 2), width, 560);
            // The text is measured again at the final width, so the height reflects the wrapping.
            // The height is the text height plus 36, kept between the requested height and 238.
            ActivityText.Measure(new Size(width - textLeft, double.PositiveInfinity));
            height = (float)Math.Clamp(Math.Ceiling(ActivityText.DesiredSize.Height + 36), height, 238);
        }
        Activity.Width = width;
        Activity.Height = height;
        // Cards taller than 90 pass 28 as the third argument, smaller cards pass 24.
        Resize(width, height, height > 90 ? 28 : 24, Motion.Expand, false, 0);
        bool wasActivity = _state == NotchState.Activity;
        Go(NotchState.Activity, false);
        // Pop runs only when a card replaces one that was already shown.
        if (wasActivity) Pop(Activity);
        _blob.SetMood(mood);
        // Happy glows green at 0.5 and Sad glows red at 0.35. Any other mood glows green only
        // while showing progress.
        if (mood == Mood.Happy) GlowTo(0.5f, Windows.UI.Color.FromArgb(255, 48, 209, 88));
        else if (mood == Mood.Sad) GlowTo(0.35f, Windows.UI.Color.FromArgb(255, 255, 105, 97));
        else GlowTo(progress ? 0.5f : 0f, Windows.UI.Color.FromArgb(255, 48, 209, 88));
    }

    private void EndActivity()
    {
        // Enrollment cards cannot be closed here.
        if (_enrolling) return;
        StopSpeech(); _speechBubble = false;
        _dismissTimer.Stop();
        _lastReceived = null;
        SuggestionEnded();
        // Speech, the timer and the suggestion are already cleared, but the question card stays
        // while an answer is pending.
        if (_askTcs != null) return;     // Entscheidung steht noch aus
        if (_blob.Mood is Mood.Happy or Mood.Busy or Mood.Ask or Mood.Sad)
            _blob.SetMood(Mood.Idle);
        // During a receive the notch drops to compact. Otherwise it shows the shelf peek if the
        // pointer is within the shoulder area and the shelf has items.
        if (_incoming != null) Go(NotchState.Compact, false);
        else Go(IsPointerInside(Shoulder) && _shelf.Count > 0 ? NotchState.ShelfPeek : NotchState.Compact, false);
    }

    private void SetTrust(bool on)
    {
        // The flag is read by Decide when the user accepts.
        _trust = on;
        TrustGlyph.Text = on ? "\uE73A" : "\uE739";   // CheckBox / Checkbox
    }

    private void OnTrustToggle(object s, RoutedEventArgs e) { SetTrust(!_trust); Sounds.Play(Sfx.Tick); }

    /// <summary>
    /// The stored actions are null for cards without buttons, so a click then only plays the sound.
    /// </summary>
    private void OnActionPrimary(object s, RoutedEventArgs e) { Sounds.Play(Sfx.Tap); _primaryAction?.Invoke(); }
    private void OnActionSecondary(object s, RoutedEventArgs e) { Sounds.Play(Sfx.Tap); _secondaryAction?.Invoke(); }

    // ──────────────────────────────────────────────────────────────
    // Aufnahme-Ausschluss, Hilfsfunktionen, Menü
    // ──────────────────────────────────────────────────────────────

    private void ApplyCaptureExclusion(nint hwnd)
    {
        // The Windows display affinity follows the setting: WDA_EXCLUDEFROMCAPTURE hides the
        // window from screen capture, and WDA_NONE allows capture. A failure is only logged with
        // the last P/Invoke error.
        if (!Win32.SetWindowDisplayAffinity(hwnd,
                _settings.HideInScreenshots ? Win32.WDA_EXCLUDEFROMCAPTURE : Win32.WDA_NONE))
            Log.Warn($"Aufnahmeausschluss: Fehler {Marshal.GetLastPInvokeError()}");
    }

    /// <summary>
    /// Keeps n − 1 characters plus an ellipsis, so the result is n long. For example, a
    /// 100-character string with n = 80 becomes 79 characters plus "…".
    /// </summary>
    private static string Truncate(string s, int n) => s.Length <= n ? s : s.Substring(0, n - 1) + "…";
    
    private void OnSettings(object sender, RoutedEventArgs e)
    {
        Sounds.Play(Sfx.Tap);
        OpenSettingsWindow(null);
    }
    
    private void OpenSettingsFlyout(Microsoft.UI.Xaml.FrameworkElement anchor, Windows.Foundation.Point? at)
    {
        // The menu is built fresh on each call, in this order: settings, notes, received folder,
        // an optional login entry, a separator, quit.
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        var settings = new MenuFlyoutItem { Text = "Einstellungen …", Icon = new FontIcon { Glyph = "\uE713" } };
        settings.Click += delegate { OpenSettingsWindow(null); };
        var open = new MenuFlyoutItem { Text = "Empfangene Dateien öffnen", Icon = new FontIcon { Glyph = "\uE8B7" } };
        open.Click += delegate
        {
            // Opens whatever folder the settings resolve to. Errors are only logged.
            try { Process.Start(new ProcessStartInfo(_settings.ResolveReceiveFolder()) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Warn("Ordner öffnen: " + ex.Message); }
        };
        var quit = new MenuFlyoutItem { Text = "Notch beenden", Icon = new FontIcon { Glyph = "\uE8BB" } };
        quit.Click += delegate { Microsoft.UI.Xaml.Application.Current.Exit(); };
        var notes = new MenuFlyoutItem { Text = "Notizen & Listen", Icon = new FontIcon { Glyph = "\uE70B" } };
        notes.Click += delegate { OpenNotesWindow(null); };
        menu.Items.Add(settings);
        menu.Items.Add(notes);
        menu.Items.Add(open);
        // The manual login entry appears only when logins are enabled in the settings.
        if (_settings.Logins)
        {
            var login = new MenuFlyoutItem { Text = "Login hier speichern …", Icon = new FontIcon { Glyph = "\uE8D7" } };
            login.Click += delegate { SaveLoginManually(null); };
            menu.Items.Add(login);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(quit);
        // Pinning keeps HoldOpenFor from collapsing the notch while the menu is open.
        _pinned = true;
        menu.Closed += (_, _) =>
        {
            // On close the pin is released. If the pointer has left an expanded notch, the leave
            // timer is started to handle the collapse.
            _pinned = false;
            if (!IsPointerInside(6f) && _state == NotchState.Expanded) _leaveTimer.Start();
        };
        // Opens at the given point when there is one, otherwise at the anchor's default position.
        if (at is { } p) menu.ShowAt(anchor, p);
        else menu.ShowAt(anchor);
    }
}
