/*
 * Builds a two-pane notes window. The left pane lists matching lists and notes under headers,
 * filtered by the search box, and the right pane holds either an editor for one note or a
 * checklist for one named list. _note and _listName record which entry is open, and at most one is
 * set. Note edits update that note's row in place through _rows and restart a 500 ms one-shot
 * timer. Persist saves the Memory store and fires the change callback, and switching entries,
 * deleting or closing the window saves at once. Rebuild and Select set _rebuilding so that
 * selections they make in code do not reopen entries.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

using Notch.Core;
using Notch.Native;

using WinRT.Interop;

using Windows.System;
using Windows.UI.Text;

namespace Notch.UI;

/// <summary>Das Fenster „Notizen“: rein lokale Notizen und Listen.  Links die Suche und die Liste, rechts der
/// Editor bzw. die geöffnete Liste.  Gespeichert wird im Speicher (Memory), Senden geht nur ans Handy im WLAN.</summary>
internal sealed class NotesWindow : Window
{
    readonly Memory _mem;
    /// <summary>
    /// Returns the reached target's name, or null; SendStatus turns a null into the "no phone
    /// found" message.
    /// </summary>
    readonly Func<string, string> _sendToPhone;   // Zielname, oder null wenn keines erreichbar ist
    /// <summary>
    /// Also called directly after entries are added to a list.
    /// </summary>
    readonly Action _changed;                     // wird nach jedem Speichern aufgerufen

    readonly ListView _list = new() { SelectionMode = ListViewSelectionMode.Single, Padding = new Thickness(0, 4, 0, 12) };
    readonly TextBox _search = new() { PlaceholderText = "Notizen durchsuchen" };
    readonly Border _pane = new() { Style = Res.Style("NotesPane") };
    /// <summary>
    /// A one-shot debounce: each keystroke in the editor stops and restarts it, so Persist runs 500
    /// ms after the last change. While it is running, Persist also treats the state as having
    /// unsaved changes.
    /// </summary>
    readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _saveTimer;

    MemoryItem _note;                        // die aktuell gezeigte Notiz
    string _listName;                        // oder die aktuell gezeigte Liste – genau eines der beiden
    /// <summary>
    /// True while Rebuild or Select set the selection in code, so the SelectionChanged handler
    /// skips Open and does not save or redraw the pane for those changes.
    /// </summary>
    bool _rebuilding;

    // Je Notiz die zwei Texte der Listenzeile: beim Tippen werden nur diese aktualisiert, statt die Liste neu zu bauen.
    readonly Dictionary<MemoryItem, (TextBlock Title, TextBlock Preview)> _rows = [];

    public NotesWindow(Memory mem, Func<string, string> sendToPhone, Action changed)
    {
        _mem = mem;
        _sendToPhone = sendToPhone;
        _changed = changed;
        Title = "Notch – Notizen";
        SystemBackdrop = new MicaBackdrop();
        ExtendsContentIntoTitleBar = true;

        // The timer comes from the window's own dispatcher queue, so Tick and Persist run on the
        // UI thread like the other handlers.
        _saveTimer = DispatcherQueue.CreateTimer();
        _saveTimer.Interval = TimeSpan.FromMilliseconds(500);
        _saveTimer.IsRepeating = false;
        _saveTimer.Tick += (_, _) => Persist();

        var titleBar = new Grid
        {
            Height = 48,
            Padding = new Thickness(16, 0, 0, 0),
            Children =
            {
                new TextBlock { Text = "Notizen", Style = Res.Style("CaptionTextBlockStyle"),
                                VerticalAlignment = VerticalAlignment.Center },
            },
        };
        // Content extends into the title bar, so this grid is registered as the drag region and
        // caption.
        SetTitleBar(titleBar);

        var neue = new Button { Content = Labeled("\uE70B", "Neue Notiz"), Style = Res.Style("AccentButtonStyle"), HorizontalAlignment = HorizontalAlignment.Stretch };
        neue.Click += (_, _) => CreateNote();
        var neueListe = new Button { Content = Labeled("\uE9D5", "Neue Liste"), HorizontalAlignment = HorizontalAlignment.Stretch };
        neueListe.Flyout = NewListFlyout();

        var action = new Grid { ColumnSpacing = 8,
            ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition() },
            Children = { neue, Place(neueListe, 1) } };

        _search.TextChanged += (_, _) => Rebuild();
        AutomationProperties.SetName(_search, "Notizen durchsuchen");
        // Headers and the "nothing found" item have no Tag, so only real rows can open an entry.
        _list.SelectionChanged += (_, _) => { if (!_rebuilding && _list.SelectedItem is ListViewItem { Tag: { } tag }) Open(tag); };

        var left = new Grid
        {
            Padding = new Thickness(12, 0, 12, 0),
            RowSpacing = 10,
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } },
            Children = { _search, Place(action, 1), Place(_list, 2) },
        };
        var body = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(300) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
            Children = { left, Place(_pane, 1) },
        };

        Content = new Grid
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } },
            Children = { titleBar, Place(body, 1) },
        };

        // Beim Schliessen ausstehende Änderungen sichern und eine leere Notiz verwerfen.
        Closed += (_, _) => { _saveTimer.Stop(); Persist(); DropEmptyNote(); };

        // 940 x 640 DIP, auf den Arbeitsbereich begrenzt und darin zentriert.
        var presenter = AppWindow.Presenter as OverlappedPresenter;
        // The effective DPI of the nearest monitor scales DIP to pixels. For example, 144 dpi
        // gives a scale of 1.5, so 940 x 640 DIP become 1410 x 960 px, each capped at the work
        // area minus 40 px. The window is then centred with x = work.X + (work.Width - pxW) / 2.
        uint dpi; Win32.GetDpiForMonitor(Win32.MonitorFromWindow(WindowNative.GetWindowHandle(this), Win32.MONITOR_DEFAULTTONEAREST), Win32.MDT_EFFECTIVE_DPI, out dpi, out _);
        double scale = dpi / 96.0;
        var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        int pxW = Math.Min((int)(940 * scale), work.Width - 40);
        int pxH = Math.Min((int)(640 * scale), work.Height - 40);
        AppWindow.MoveAndResize(new(work.X + (work.Width - pxW) / 2, work.Y + (work.Height - pxH) / 2, pxW, pxH));
        if (presenter is not null) presenter.IsMaximizable = true;

        Rebuild();
        // Rebuild runs first so that Show can find and select the row. The first list is
        // preferred, then the first note, then the empty placeholder.
        if (_mem.Lists.FirstOrDefault() is { } first) Show(first);
        else if (_mem.Notes.FirstOrDefault() is { } n) Show(n);
        else ShowEmpty();
    }

    /// <summary>Nach einer Änderung von aussen: die Liste neu aufbauen und eine geöffnete Liste neu zeigen.</summary>
    public void Refresh()
    {
        Rebuild();
        // An open list is redrawn from the current items. An open note is not redrawn, so its
        // editor keeps its text and caret.
        if (_listName is { } listName) Show(listName);
    }

    /// <summary>Setzt das Farbschema des Fensterinhalts.</summary>
    internal void ForceTheme(ElementTheme theme) { if (Content is FrameworkElement el) el.RequestedTheme = theme; }

    /// <summary>
    /// Select marks the row without triggering Open, then Open shows the entry. If the search hides
    /// the row, the pane still opens.
    /// </summary>
    public void Show(MemoryItem note) { Select(note); Open(note); }
    public void Show(string list) { Select(list); Open(list); }

    void Rebuild()
    {
        _rebuilding = true;
        _list.Items.Clear();
        _rows.Clear();
        // The query is trimmed, and an empty query matches everything.
        string q = _search.Text.Trim();
        bool Matches(string s) => q.Length == 0 || s.Contains(q, StringComparison.CurrentCultureIgnoreCase);

        // A list is shown if its name or the text of any of its entries matches.
        var lists = _mem.Lists.Where(l => Matches(l) || _mem.ListItems(l).Any(i => Matches(i.Text))).ToList();
        if (lists.Count > 0)
        {
            _list.Items.Add(Header("Listen"));
            foreach (var l in lists)
            {
                // The subtitle counts undone entries: with 3 of 5 done it reads "2 offen", and
                // with none left it reads "Alles erledigt".
                int open = _mem.ListItems(l).Count(i => !i.Done);
                string sub = open == 0 ? "Alles erledigt" : $"{open} offen";
                // note is passed as null, so list rows are not entered in _rows; only note rows
                // are updated while typing.
                _list.Items.Add(Row(tag: l, glyph: ListGlyph(l), title: l, preview: sub, note: null, pinned: false));
            }
        }
        var notes = _mem.Notes.Where(n => Matches(n.Text)).ToList();
        if (notes.Count > 0)
        {
            _list.Items.Add(Header("Notizen"));
            foreach (var n in notes) _list.Items.Add(Row(tag: n, glyph: null, title: n.Title, preview: Preview(n), note: n, pinned: n.Pinned));
        }
        // The "nothing found" hint appears only for an active search. With no data and no query,
        // the list stays empty and the pane shows the placeholder.
        if (lists.Count == 0 && notes.Count == 0 && q.Length > 0)
            _list.Items.Add(new ListViewItem { Content = new TextBlock { Text = "Nichts zu „" + q + "“ gefunden.", Style = Res.Style("SettingsDescription") }, IsEnabled = false });

        // Restores the selection to the open entry after all rows were recreated. Only the first
        // match is selected.
        foreach (var it in _list.Items.OfType<ListViewItem>())
            if (it.Tag is MemoryItem n && n == _note || it.Tag is string l && l == _listName) { _list.SelectedItem = it; break; }
        _rebuilding = false;
    }

    /// <summary>Eine Kopfzeile, nicht wählbar.</summary>
    static ListViewItem Header(string text) => new()
    {
        Content = new TextBlock { Text = text, Style = Res.Style("BodyStrongTextBlockStyle") },
        IsEnabled = false, IsHitTestVisible = false, MinHeight = 32,
        Padding = new Thickness(12, 12, 12, 2),
    };

    /// <summary>
    /// Adds an icon column when a glyph is given or the note is pinned; the pin glyph fills in when
    /// glyph is null. Note rows register their two text blocks in _rows for in-place updates.
    /// </summary>
    ListViewItem Row(object tag, string glyph, string title, string preview, MemoryItem note, bool pinned)
    {
        var titleText = new TextBlock { Text = title, Style = Res.Style("BodyStrongTextBlockStyle"), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        var sub = new TextBlock { Text = preview, Style = Res.Style("SettingsDescription"), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, MaxLines = 1 };
        var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 8, 0, 8), ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
        if (glyph is not null || pinned) row.Children.Add(new FontIcon { Glyph = glyph ?? "\uE718", FontSize = 14, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });
        row.Children.Add(Place(new StackPanel { Spacing = 2, Children = { titleText, sub } }, 1));
        if (note is not null) _rows[note] = (titleText, sub);
        var li = new ListViewItem { Content = row, Tag = tag };
        AutomationProperties.SetName(li, title);
        return li;
    }

    static string Preview(MemoryItem n)
    {
        // The preview body is everything after the first line, with newlines folded to spaces.
        // Example: "Einkauf\nMilch\nBrot" edited today at 09:15 gives "09:15  Milch Brot". A
        // one-line note gives only the time.
        string body = n.Text.Split('\n', 2) is [_, { } rest] ? rest.Replace('\n', ' ').Trim() : "";
        return When(n.Updated) + (body.Length > 0 ? "  " + body : "");
    }

    /// <summary>
    /// A time for today, "Gestern" for yesterday, otherwise a two-digit-year date.
    /// </summary>
    static string When(DateTime d)
        => d.Date == DateTime.Today ? d.ToString("HH:mm") : d.Date == DateTime.Today.AddDays(-1) ? "Gestern" : d.ToString("dd.MM.yy");

    /// <summary>
    /// Only the exact preset name, compared case-sensitively, gets the cart icon.
    /// </summary>
    static string ListGlyph(string l) => l == "Einkaufsliste" ? "\uE7BF" : "\uE9D5";

    /// <summary>
    /// Equals compares string tags by value. _rebuilding keeps the handler from opening the entry a
    /// second time. If no row matches, the selection stays unchanged.
    /// </summary>
    void Select(object tag)
    {
        _rebuilding = true;
        foreach (var it in _list.Items.OfType<ListViewItem>())
            if (Equals(it.Tag, tag)) { _list.SelectedItem = it; it.StartBringIntoView(); break; }
        _rebuilding = false;
    }

    void Open(object tag)
    {
        // Ausstehende Änderungen sofort sichern, bevor ein anderer Eintrag gezeigt wird.
        _saveTimer.Stop();
        Persist();
        // Dispatches on the tag's type: MemoryItem opens the editor, string opens the list page.
        if (tag is MemoryItem n) ShowNote(n); else if (tag is string l) ShowList(l);
    }

    // MARK: Notiz anlegen und zeigen

    /// <summary>Legt eine leere Notiz an und öffnet sie im Editor.</summary>
    void CreateNote()
    {
        // A still-blank current note is removed first, so repeated clicks leave only one blank
        // note.
        DropEmptyNote();
        var n = new MemoryItem { Text = "", Updated = DateTime.Now };
        _mem.Items.Add(n);
        _search.Text = "";   // sonst bliebe die neue Notiz unter einem alten Suchwort verborgen
        Rebuild();
        Select(n);
        // Calls ShowNote rather than Open, so the new note triggers no save; DropEmptyNote removes
        // it later if it stays blank.
        ShowNote(n);
    }

    void ShowNote(MemoryItem n)
    {
        // Leaving a different note drops the old one if it is blank. Reopening the same note keeps
        // it.
        if (_note is { } old && old != n) DropEmptyNote();
        _note = n;
        _listName = null;

        var editor = new TextBox { Style = Res.Style("NotesEditor"), Text = n.Text, PlaceholderText = "Erste Zeile wird der Titel …" };
        Flat(editor);
        AutomationProperties.SetName(editor, "Notiztext");
        var stamp = new TextBlock { Style = Res.Style("SettingsDescription"), VerticalAlignment = VerticalAlignment.Center, Text = Stamp(n) };

        editor.TextChanged += (_, _) =>
        {
            // Line breaks are normalised to \n, so Preview's split and the title see single
            // newlines whatever the TextBox reports.
            n.Text = editor.Text.Replace("\r\n", "\n").Replace('\r', '\n');
            n.Updated = DateTime.Now;
            stamp.Text = Stamp(n);
            // Only this note's row text is updated. Row order and search filtering are recomputed
            // at the next Rebuild.
            if (_rows.TryGetValue(n, out var row)) { row.Title.Text = n.Title; row.Preview.Text = Preview(n); }
            _saveTimer.Stop();
            _saveTimer.Start();
        };

        var pin = new ToggleButton { Content = new FontIcon { Glyph = "\uE718", FontSize = 14 }, IsChecked = n.Pinned, Padding = new Thickness(10, 6, 10, 6) };
        ToolTipService.SetToolTip(pin, "In der Notch anheften");
        AutomationProperties.SetName(pin, "In der Notch anheften");
        // The save goes through because _note is set. Rebuild then shows or hides the pin icon in
        // the row.
        pin.Click += (_, _) => { n.Pinned = pin.IsChecked ?? false; Persist(); Rebuild(); };
        var status = new TextBlock { Style = Res.Style("SettingsDescription"), VerticalAlignment = VerticalAlignment.Center };
        var send = IconButton("\uE8EA", "Ans Handy senden", () => status.Text = SendStatus(n.Text));
        var delete = ConfirmButton("\uE74D", "Notiz löschen",
            "Diese Notiz endgültig löschen?", () =>
        {
            // force is needed because _note is already null and the timer may be idle. Afterwards
            // only notes are tried as the next entry, then the empty state.
            _mem.Items.Remove(n);
            _note = null;
            Persist(force: true);
            Rebuild();
            if (_mem.Notes.FirstOrDefault() is { } next) Show(next); else ShowEmpty();
        });

        var bar = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
        // One star column for the stamp, plus four auto columns for the status text and three
        // buttons.
        for (int i = 0; i < 4; i++) bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(stamp);
        Place(bar, status, 1); Place(bar, pin, 2); Place(bar, send, 3); Place(bar, delete, 4);

        var page = new Grid
        {
            Padding = new Thickness(32, 20, 32, 24),
            RowSpacing = 16,
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } },
            Children = { bar, Place(editor, 1) },
        };
        _pane.Child = page;
        // Focus waits for Loaded because the new editor enters the visual tree only after it is
        // attached to the pane.
        editor.Loaded += (_, _) => editor.Focus(FocusState.Programmatic);
    }

    static string Stamp(MemoryItem n)
        => n.Updated.Date == DateTime.Today
            ? $"Bearbeitet heute, {n.Updated:HH:mm}"
            : $"Bearbeitet am {n.Updated:dd.MM.yyyy}, {n.Updated:HH:mm}";

    /// <summary>Neu angelegt und dann wieder verlassen: kein Leereintrag übrig lassen – auch nicht als Zeile links.</summary>
    void DropEmptyNote()
    {
        // Remove returns false when the note is already gone, so the removal and save happen at
        // most once. The row is removed directly instead of rebuilding, and force is needed since
        // _note was just cleared.
        if (_note is { } n && n.Text.Trim().Length == 0 && _mem.Items.Remove(n))
        {
            _note = null;
            if (_list.Items.OfType<ListViewItem>().FirstOrDefault(it => it.Tag == n) is { } row) _list.Items.Remove(row);
            Persist(force: true);
        }
    }

    /// <summary>Neue Liste: Name eintippen oder eine der zwei Vorlagen antippen.</summary>
    Microsoft.UI.Xaml.Controls.Flyout NewListFlyout()
    {
        var name = new TextBox { PlaceholderText = "z. B. Packliste", Width = 220 };
        AutomationProperties.SetName(name, "Name der neuen Liste");
        var flyout = new Flyout();
        void Commit(string n)
        {
            // An empty name after normalisation is ignored and the flyout stays open.
            n = Memory.NormalizeList(n);
            if (n.Length == 0) return;
            flyout.Hide();
            name.Text = "";
            _search.Text = "";
            ShowList(n);
        }
        // Enter is marked handled so that the key does not travel further.
        name.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; Commit(name.Text); } };
        var presets = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (string preset in new[] { "Einkaufsliste", "To-do" })
        {
            var b = new Button { Content = preset };
            b.Click += (_, _) => Commit(preset);
            presets.Children.Add(b);
        }
        var create = new Button { Content = "Erstellen", Style = Res.Style("AccentButtonStyle") };
        create.Click += (_, _) => Commit(name.Text);
        flyout.Content = new StackPanel { Spacing = 10, Children = { presets, name, create } };
        return flyout;
    }

    // MARK: Liste zeigen (Einkaufsliste & To-do)

    void ShowList(string list)
    {
        // Clearing _note means non-forced Persist calls save nothing while a list is open, unless
        // the timer is still running.
        DropEmptyNote();
        _note = null;
        _listName = list;
        // These entries are read once per page build. The send text, the button states and the
        // rows all use this snapshot, and each change redraws through Refresh or ShowList.
        var items = _mem.ListItems(list);

        var title = new TextBlock { Text = list, Style = Res.Style("TitleTextBlockStyle"), VerticalAlignment = VerticalAlignment.Center };
        var status = new TextBlock { Style = Res.Style("SettingsDescription"), VerticalAlignment = VerticalAlignment.Center };
        var send = IconButton("\uE8EA", "Ans Handy senden", () => status.Text = items.Count > 0 ? SendStatus(_mem.ListText(list, false)) : "Die Liste ist leer.");
        var clearDone = IconButton("\uE73E", "Erledigte entfernen", () =>
        {
            // List names are compared case-insensitively, and only entries marked done are
            // removed.
            _mem.Items.RemoveAll(i => string.Equals(i.List, list, StringComparison.OrdinalIgnoreCase) && i.Done);
            Persist(force: true);
            // Refresh redraws this page because _listName is still set.
            Refresh();
        }, enabled: items.Any(i => i.Done));
        // Deleting is disabled for an empty list.
        var delete = ConfirmButton("\uE74D", "Liste löschen", "Die " + list + " mit allen Einträgen löschen?", () =>
        {
            _mem.Items.RemoveAll(i => string.Equals(i.List, list, StringComparison.OrdinalIgnoreCase));
            _listName = null;
            Persist(force: true);
            Rebuild();
            // Falls back to the first list, then the first note, then the empty placeholder.
            if (_mem.Lists.FirstOrDefault() is { } next) Show(next); else if (_mem.Notes.FirstOrDefault() is { } n) Show(n); else ShowEmpty();
        }, enabled: items.Count > 0);

        var bar = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
        for (int i = 0; i < 4; i++) bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(title);
        Place(bar, status, 1); Place(bar, send, 2); Place(bar, clearDone, 3); Place(bar, delete, 4);

        var add = new TextBox { PlaceholderText = "Eintrag hinzufügen und Enter drücken" };
        AutomationProperties.SetName(add, "Eintrag hinzufügen");
        add.KeyDown += (_, e) =>
        {
            // Blank input is ignored and Enter is left unhandled.
            if (e.Key != VirtualKey.Enter || add.Text.Trim().Length == 0) return;
            e.Handled = true;
            _mem.AddToList(list, [add.Text]);
            _changed();
            Rebuild();
            ShowList(list);   // neu aufbauen; das Eingabefeld bekommt danach wieder den Fokus
        };

        var rows = new StackPanel { Spacing = 2 };
        foreach (var it in items) rows.Children.Add(ListRow(list, it));
        // Shows a hint while the list has no entries.
        if (items.Count == 0) rows.Children.Add(new TextBlock { Text = "Noch leer. Tipp oben etwas ein – oder sag: „Mochi, setz Milch auf die " + list + "“.", Style = Res.Style("SettingsDescription"), Margin = new Thickness(0, 8, 0, 0) });

        var page = new Grid
        {
            Padding = new Thickness(32, 20, 32, 24),
            RowSpacing = 16,
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } },
            Children =
            {
                bar,
                Place(add, 1),
                Place(new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 2),
            },
        };
        _pane.Child = page;
        // Focus waits for Loaded, as with the note editor.
        add.Loaded += (_, _) => add.Focus(FocusState.Programmatic);
    }

    UIElement ListRow(string list, MemoryItem it)
    {
        var text = new TextBlock { Text = it.Text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        // Done entries are struck through and dimmed to 55 % opacity.
        void Strike(bool done) { text.TextDecorations = done ? TextDecorations.Strikethrough : TextDecorations.None; text.Opacity = done ? 0.55 : 1; }
        Strike(it.Done);
        var box = new CheckBox { IsChecked = it.Done, Content = text, MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Toggling saves with force, then Refresh rebuilds the left pane and this whole page from
        // Memory.
        box.Click += (_, _) => { it.Done = box.IsChecked ?? false; it.Updated = DateTime.Now; Strike(it.Done); Persist(force: true); Refresh(); };
        // Removes only this entry, then saves and redraws.
        var remove = IconButton("\uE711", it.Text + " entfernen", () => { _mem.Items.Remove(it); Persist(force: true); Refresh(); });
        remove.Opacity = 0.7;
        var row = new Grid { ColumnSpacing = 8, Padding = new Thickness(4, 2, 0, 2), ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
        row.Children.Add(box);
        Place(row, remove, 1);
        return row;
    }

    // MARK: Leerer Zustand

    void ShowEmpty()
    {
        // With both cleared, only a running timer or force makes Persist save.
        _note = null;
        _listName = null;
        var page = new StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 360,
            Children =
            {
                new FontIcon { Glyph = "\uE70B", FontSize = 40, Opacity = 0.6 },
                new TextBlock { Text = "Noch keine Notizen", Style = Res.Style("SubtitleTextBlockStyle"), HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = "Schreib einfach los – oder sag „Mochi, notiere …“ bzw. „Mochi, setz Milch auf die Einkaufsliste“.",
                                Style = Res.Style("SettingsDescription"), TextAlignment = TextAlignment.Center },
                new Button { Content = "Neue Notiz", Style = Res.Style("AccentButtonStyle"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) },
            },
        };
        ((Button)page.Children[3]).Click += (_, _) => CreateNote();
        _pane.Child = page;
    }

    /// <summary>Speichert und meldet die Änderung.  Ohne <paramref name="force"/> nur, wenn der Timer noch läuft oder
    /// eine Notiz offen ist.</summary>
    void Persist(bool force = false)
    {
        // Example: with a list open and the timer idle, a plain Persist() returns without saving.
        // That is why the list and delete actions pass force: true.
        if (!force && !_saveTimer.IsRunning && _note is null) return;
        _mem.Save();
        _changed();
    }

    /// <summary>Sendet <paramref name="text"/> ans Handy und liefert die Statuszeile dazu.</summary>
    string SendStatus(string text)
    {
        // Blank text returns a message without calling the send callback.
        if (text.Trim().Length == 0) return "Die Notiz ist leer.";
        // A null name means no target was reached.
        return _sendToPhone(text) is { } name
            ? "Gesendet an " + name
            : "Kein Handy im WLAN gefunden.";
    }

    // MARK: Bausteine

    static void Place(Grid g, FrameworkElement e, int column) { Grid.SetColumn(e, column); g.Children.Add(e); }

    /// <summary>Setzt Zeile und Spalte auf <paramref name="index"/> und gibt das Element zurück (für Initialisierer).
    /// Die Grids hier haben nur Zeilen oder nur Spalten; den anderen Wert begrenzt das Grid auf seine einzige.</summary>
    static FrameworkElement Place(FrameworkElement e, int index) { Grid.SetRow(e, index); Grid.SetColumn(e, index); return e; }

    /// <summary>
    /// An icon followed by a text label, used for the two buttons above the list.
    /// </summary>
    static StackPanel Labeled(string glyph, string label) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children = { new FontIcon { Glyph = glyph, FontSize = 14 }, new TextBlock { Text = label } },
    };

    /// <summary>
    /// The tooltip and the accessible name both use label. enabled is fixed when the button is
    /// built.
    /// </summary>
    static Button IconButton(string glyph, string label, Action click, bool enabled = true)
    {
        var b = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 14 }, Padding = new Thickness(10, 6, 10, 6), IsEnabled = enabled };
        ToolTipService.SetToolTip(b, label);
        AutomationProperties.SetName(b, label);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Knopf mit Sicherheitsfrage: erst nach Bestätigung im Flyout wird <paramref name="confirm"/> ausgeführt.</summary>
    static Button ConfirmButton(string glyph, string label, string question, Action confirm, bool enabled = true)
    {
        // The button's own click does nothing; its Flyout opens on click, and confirm runs only
        // from the "Löschen" button inside.
        var b = IconButton(glyph, label, () => { }, enabled);
        var yes = new Button { Content = "Löschen", Style = Res.Style("AccentButtonStyle") };
        var flyout = new Flyout
        {
            Placement = FlyoutPlacementMode.BottomEdgeAlignedRight,
            Content = new StackPanel { Spacing = 12, MaxWidth = 260, Children = { new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap }, yes } },
        };
        // The flyout is hidden before confirm, which may replace the whole pane.
        yes.Click += (_, _) => { flyout.Hide(); confirm(); };
        b.Flyout = flyout;
        return b;
    }

    /// <summary>Flach: Hintergrund und Rahmen des Eingabefelds in allen Zuständen transparent.</summary>
    static void Flat(TextBox t)
    {
        // Fully transparent colour. Setting these theme resource keys on the TextBox itself
        // overrides the theme brushes for this control only.
        var none = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        foreach (var key in new[] { "TextControlBackgroundFocused", "TextControlBackgroundPointerOver",
                                    "TextControlBorderBrushFocused", "TextControlBorderBrushPointerOver",
                                    "TextControlBorderBrush", "TextControlBackground" }) t.Resources[key] = none;
    }
}
