/*
 * Offers proactive suggestions and runs the notes tools. Clipboard copies, finished downloads and
 * newly seen mobile devices can offer to send something to the preferred device, and every offer
 * passes Suggest's state checks, rate limits and per-kind ignore counter, which is persisted in
 * settings. Received text is shown with copy and open actions. Gesture tips are chosen by the
 * number of opens. RunNotesTool changes lists and notes in _mem and then redraws the Mochi page
 * and the notes window. _settings is used as the lock wherever its ignore counts, tips or open
 * counter change.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Notch.Core;
using Notch.Native;
using Notch.Transfer;
using Microsoft.UI.Dispatching;
using Windows.UI;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = System.IO.Path;
using Windows.Foundation;

namespace Notch.UI;

public sealed partial class NotchView
{
    /// <summary>
    /// Picks the device with the most sends recorded in _mem.SendCounts, with mobile devices first
    /// on a tie. It does not filter for mobile, so a laptop with 5 sends beats a phone with 2. It
    /// is null when no device is known.
    /// </summary>
    private Device? Phone =>
        _ls.Devices.OrderByDescending(d => _mem.SendCounts.GetValueOrDefault(d.Fingerprint)).ThenByDescending(d => d.IsMobile).FirstOrDefault();

    private void Suggest(string kind, string title, string sub, string action, Action act)
    {
        // Suggestions appear only in the compact state, and only when no question, job or incoming
        // transfer is active.
        if (!_settings.Suggestions || IsQuiet || _fullscreen || _state != NotchState.Compact
            || _askTcs != null || _job != null || _incoming != null) return;
        // A kind that has been ignored three or more times is never shown again.
        lock (_settings) if (_settings.SuggestionIgnores.TryGetValue(kind, out var ign) && ign >= 3) return;
        var now = Environment.TickCount64;
        // At least 12 s must pass between any two suggestions and 60 s between two of the same
        // kind. A copy 10 s after a download suggestion is dropped.
        if (now - _lastAnySuggest < 12000 || (_lastSuggest.TryGetValue(kind, out var at) && now - at < 60000)) return;
        _lastAnySuggest = now; _lastSuggest[kind] = now;
        if (_sleeping) Wake();
        // The taken flag is reset here. SuggestionEnded reads it to decide whether the suggestion
        // was ignored.
        _suggestionKind = kind; _suggestionTaken = false;
        Sounds.Play(Sfx.Tick);
        ShowActivity(title, sub, 64, Mood.Curious, (action, () =>
        {
            // Accepting a suggestion resets that kind's ignore count to 0 and saves it. The
            // activity is ended before the action runs.
            _suggestionTaken = true;
            lock (_settings) { _settings.SuggestionIgnores[kind] = 0; _settings.Save(); }
            EndActivity();
            act();
        }));
        _dismissTimer.Interval = TimeSpan.FromSeconds(6);
        _dismissTimer.Start();
    }

    // Vorschlag vorbei – nicht angenommen zählt als Nein. Nach drei Neins kommt diese Art nicht mehr.
    private void SuggestionEnded()
    {
        // The kind is cleared first, so a second call for the same suggestion counts nothing.
        var kind = _suggestionKind;
        _suggestionKind = null;
        if (kind is null || _suggestionTaken) return;
        int n;
        lock (_settings) { _settings.SuggestionIgnores.TryGetValue(kind, out n); _settings.SuggestionIgnores[kind] = ++n; _settings.Save(); }
        // The toast comes only on exactly the third ignore, 700 ms later.
        if (n == 3) _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
        {
            await Task.Delay(700);
            Toast("Alles klar!", "Das schlage ich nicht mehr vor.", Mood.Happy, 2200);
        });
    }

    private void OnClipboard(ClipKind kind, string[] data)
    {
        var phone = Phone;
        if (kind == ClipKind.Link)
        {
            // For links, data[0] is the copied text. Text that is not an absolute URI is ignored
            // silently.
            var url = data[0];
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
            // Link cards use the same state checks as Suggest but skip its settings switch, quiet
            // check, throttles and ignore counting.
            if (_fullscreen || _state != NotchState.Compact || _askTcs != null || _job != null || _incoming != null) return;
            // The preview uses the URI returned by Unwrap, while the phone button sends the copied
            // text as it is.
            var link = new DroppedLink(Unwrap(uri), null);
            var host = link.Uri.Host.Replace("www.", "");
            Sounds.Play(Sfx.Tick);
            ShowActivity("Link kopiert", Truncate(host, 48), 64, Mood.Curious,
                ("Anschauen", () => OnLinkDropped(link)),
                phone != null ? ("An " + Truncate(phone.Alias, 18), () => { EndActivity(); SendText(phone, url); }) : null);
            _linkHoldMs = 5000;     // hält fünf Sekunden
            _dismissTimer.Interval = TimeSpan.FromSeconds(5);
            _dismissTimer.Start();
            return;
        }
        if (phone == null) return;
        // Each file path is turned into a shelf entry with its name and size from FileInfo.
        var files = data.Select(p => new ShelfFile(p, Path.GetFileName(p), new FileInfo(p).Length)).ToList();
        // The title shows the single file name, or a count such as "3 Dateien kopiert".
        var title = files.Count == 1 ? Truncate(files[0].Name, 80) : $"{files.Count} Dateien kopiert";
        Suggest("copyfiles", title, "An " + Truncate(phone.Alias, 40) + " senden?", "Senden", () => SendTo(phone.Fingerprint, files));
    }

    private void OnDownloadFinished(string path)
    {
        // Downloads are skipped during an incoming transfer. Paths in _lastReceived are also
        // skipped, compared without regard to case, so just-received files are not offered back.
        if (_incoming != null || _lastReceived?.Contains(path, StringComparer.OrdinalIgnoreCase) == true) return;
        var phone = Phone;
        if (phone == null) return;
        var f = new ShelfFile(path, Path.GetFileName(path), new FileInfo(path).Length);
        Suggest("download", "Download fertig", Truncate(f.Name, 80) + " → " + Truncate(phone.Alias, 40) + "?",
            "Senden", () => SendTo(phone.Fingerprint, new[] { f }));
    }

    private void OnDevicesMaybeArrived()
    {
        // Each fingerprint is handled once, because _seenDevices.Add fails on a repeat. Only
        // mobile devices are offered the shelf, and only when it has files. The action calls
        // AblageFiles again on accept, so files added in between are included.
        foreach (var d in _ls.Devices)
            if (_seenDevices.Add(d.Fingerprint) && d.IsMobile && AblageFiles() is { Count: > 0 } files)
                Suggest("shelfphone", Truncate(d.Alias, 40) + " ist da",
                    (files.Count == 1 ? "1 Datei" : $"{files.Count} Dateien") + " aus der Ablage senden?",
                    "Senden", () => SendTo(d.Fingerprint, AblageFiles()));
    }

    private void SendText(Device d, string text)
    {
        // Only one job runs at a time. Further text is dropped while a job exists.
        if (_job != null) return;
        _jobFromShelf = false;
        _job = _ls.Sender.StartText(d, text);
        Sounds.Play(Sfx.Send);
        _blob.SetMood(Mood.Busy);
        UpdateMeterTimer();
        RenderCompact();
    }

    private void OnTextReceived(string from, string text)
    {
        Sounds.Play(Sfx.Receive);
        // Only trimmed text with an http or https scheme gets the open action.
        var isUrl = Uri.TryCreate(text.Trim(), UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https");
        // Line breaks are flattened for display only, and the copy action keeps the original text.
        // Copying leaves the card open, while opening the URL closes it.
        ShowActivity("Von " + Truncate(from, 40), Truncate(text.Replace('\n', ' '), 160), 72, Mood.Happy,
            ("Kopieren", () => { ClipboardWatcher.SetText(text); Toast("Kopiert", "Liegt in der Zwischenablage", Mood.Happy, 1400); }),
            isUrl ? ("Öffnen", () => { OpenUrl(text.Trim()); EndActivity(); }) : null);
        _dismissTimer.Interval = TimeSpan.FromSeconds(10);
        _dismissTimer.Start();
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute hands the URL to the system's default handler. A failure is only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn("Öffnen: " + ex.Message); }
    }

    // Tipps zu Gesten, die noch nicht benutzt wurden – die Gesten selbst haken sie per MarkTip ab
    private static readonly (string id, int opens, string title, string sub)[] s_tips =
    {
        ("scroll", 6, "Tipp: Mausrad", "Scrollen über der Notch ändert die Lautstärke."),
        ("swipe", 9, "Tipp: Seitwärts scrollen", "Springt zum nächsten oder vorigen Titel."),
        ("middle", 14, "Tipp: Mittelklick", "Startet oder pausiert die Musik."),
    };

    /// <summary>
    /// Counts one open, then queues the first tip in array order whose open threshold is reached
    /// and which has not been shown yet. The swipe tip also needs music. The counter is saved only
    /// on every fifth open.
    /// </summary>
    private void CountOpen()
    {
        lock (_settings) _settings.Opens++;
        foreach (var (id, n, _, _) in s_tips)
            if (_settings.Opens >= n && !_settings.TipsShown.Contains(id)
                && (id != "swipe" || HasMusic)) { _pendingTip = id; break; }
        if (_settings.Opens % 5 == 0) _settings.Save();
    }

    private void MaybeShowTip()
    {
        // A blocked tip stays pending and is tried on a later call.
        if (_pendingTip is not { } id || IsQuiet || _fullscreen || _askTcs != null || _job != null) return;
        _pendingTip = null;
        var (_, _, title, sub) = s_tips.First(x => x.id == id);
        // The tip is marked as shown before the delayed toast. If the notch is no longer compact
        // after 600 ms, the tip is never shown but still counts as done.
        MarkTip(id);
        _ui.TryEnqueue(DispatcherQueuePriority.Low, async () =>
        {
            await Task.Delay(600);   // nach dem Aufpoppen reden
            if (_state == NotchState.Compact) Toast(title, sub, Mood.Happy, 3600);
        });
    }

    private void MarkTip(string id)
    {
        lock (_settings)
        {
            // Marking is idempotent, and settings are saved only on the first mark.
            if (_settings.TipsShown.Contains(id)) return;
            _settings.TipsShown.Add(id); _settings.Save();
        }
    }

    // Notizfenster öffnen, auf Wunsch direkt bei einem Eintrag oder einer Liste
    internal void OpenNotesWindow(object? target = null)
    {
        // One notes window is reused. Its Closed handler clears the field so the next call creates
        // a new window.
        if (_notesWindow == null)
        {
            _notesWindow = new NotesWindow(_mem, SendNoteToPhone, () => RenderMochiPage());
            _notesWindow.Closed += (_, _) => _notesWindow = null;
        }
        // A MemoryItem or a list name opens the window at that target. Any other target only
        // brings the window forward.
        if (target is MemoryItem item) _notesWindow.Show(item);
        else if (target is string list) _notesWindow.Show(list);
        _notesWindow.Activate();
        Win32.ForceForeground(WinRT.Interop.WindowNative.GetWindowHandle(_notesWindow));
    }

    private void OnOpenNotes(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        Sounds.Play(Sfx.Tap);
        OpenNotesWindow();
    }

    // Schnellnotiz an das bevorzugte Handy im WLAN; liefert dessen Namen
    private string? SendNoteToPhone(string text)
    {
        var p = Phone;
        // Returns null when no device is known, otherwise the device alias.
        if (p == null) return null;
        SendText(p, text);
        return p.Alias;
    }

    /// <summary>
    /// Splits on commas and on " und " or " sowie ", ignoring case. "Milch, Eier und Brot" becomes
    /// Milch, Eier, Brot, and empty pieces are dropped.
    /// </summary>
    private static IEnumerable<string> SplitEntries(string s) =>
        Regex.Split(s, @"\s*,\s*|\s+und\s+|\s+sowie\s+", RegexOptions.IgnoreCase)
            .Select(e => e.Trim()).Where(e => e.Length > 0);

    private static string Join(IReadOnlyList<string> items) =>
        items.Count == 1 ? items[0] : string.Join(", ", items.Take(items.Count - 1)) + " und " + items[^1];

    // Werkzeuge für Listen und Notizen; antwortet mit einem kurzen Satz, was getan wurde.
    private string? RunNotesTool(string name, Func<string, string> arg)
    {
        // The list defaults to Einkaufsliste when the liste argument is empty, and the name is
        // normalised either way.
        var list = Memory.NormalizeList(arg("liste") is { Length: > 0 } l ? l : "Einkaufsliste");
        switch (name)
        {
            case "liste_hinzufuegen":
            {
                var entries = SplitEntries(arg("eintraege")).ToList();
                if (entries.Count == 0) return "Was soll auf die Liste?";
                // AddToList returns only the entries it actually added. An empty result means
                // every entry was already on the list.
                var added = _mem.AddToList(list, entries);
                _blob.Gulp(); Sounds.Play(Sfx.Drop); AfterNotesChanged();
                return added.Count == 0 ? $"Steht schon auf der {list}." : $"{Join(added)} {(added.Count == 1 ? "steht" : "stehen")} jetzt auf der {list}.";
            }
            case "liste_entfernen":
            {
                // Matching ignores case and accepts a substring in either direction. "milch"
                // removes "Hafermilch", and "milch 1l" removes "Milch". Only open items are
                // checked, and the ToList snapshot allows removing from Items inside the loop.
                var entries = SplitEntries(arg("eintraege")).Select(s => s.ToLower()).ToList();
                var removed = new List<string>();
                foreach (var it in _mem.Items.Where(i => i.List == list && !i.Done).ToList())
                {
                    var text = it.Text.ToLower();
                    if (!entries.Any(e => text.Contains(e) || e.Contains(text))) continue;
                    _mem.Items.Remove(it); removed.Add(it.Text);
                }
                // Saving happens only when something was removed, but the views are redrawn either
                // way.
                if (removed.Count > 0) _mem.Save();
                AfterNotesChanged();
                return removed.Count == 0 ? $"Das finde ich nicht auf der {list}."
                    : $"{Join(removed)} {(removed.Count == 1 ? "ist" : "sind")} runter von der {list}.";
            }
            case "liste_lesen":
                var open = _mem.ListItems(list).Where(i => !i.Done).Select(i => i.Text).ToList();
                return open.Count == 0 ? $"Auf der {list} steht gerade nichts." : $"Auf der {list}: {Join(open)}.";
            case "liste_senden":
                // The emptiness check counts done items too. The text is sent without check marks.
                if (_mem.ListItems(list).Count == 0) return $"Die {list} ist leer.";
                var named = SendNoteToPhone(_mem.ListText(list, withChecks: false));
                return named is null ? "Ich finde gerade kein Handy im WLAN." : $"Ich schicke die {list} an {named}.";
            case "notiz_speichern":
                var t = arg("text");
                if (t.Length == 0) return "Was soll ich notieren?";
                // The length check above ensures t[0] exists. The first letter is capitalised.
                _mem.Items.Add(new MemoryItem { Text = char.ToUpper(t[0]) + t[1..] }); _mem.Save();
                _blob.Gulp(); Sounds.Play(Sfx.Drop); AfterNotesChanged(); return "Notiert.";
            case "letzte_notiz":
                // The newest note is found by Created.
                var last = _mem.Notes.OrderByDescending(x => x.Created).FirstOrDefault();
                return last == null ? "Du hast noch keine Notizen." : "Deine letzte Notiz: " + last.Text.Replace('\n', ' ');
            case "notizen_oeffnen":
                // The window opens at a list only when a list was named explicitly, not for the
                // default list.
                OpenNotesWindow(arg("liste").Length > 0 ? list : null);
                return "Ich öffne deine Notizen.";
            default: return null;
        }
    }

    // Neu zeichnen, ohne das Notizfenster zu schließen
    private void AfterNotesChanged()
    {
        // Redraws the Mochi page and refreshes the notes window if it is open.
        RenderMochiPage();
        _notesWindow?.Refresh();
    }
}
