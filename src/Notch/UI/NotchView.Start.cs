/*
 * Builds the pieces of the notch's start and side areas: side-panel sections for favourite tiles,
 * notes and copied images, settings cards for the side bar and for element sizes, and the
 * quick-start page with its header row and favourites. Size settings are applied by wrapping each
 * surface once in a scaling grid, and each size slider saves, rescales and previews in one step.
 * Recognised voice intents are mapped to named tools and run through `RunToolAsync`. Settings are
 * read and written under a lock on `_settings`. `RenderNow` stores the action for the header row
 * in `_nowAction`, and a tap handler that `RenderStart` attaches once invokes it.
 */
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Notch.Contracts;
using Notch.Core;
using Notch.Media;
using Notch.Shell;

namespace Notch.UI;

public sealed partial class NotchView
{
    /// <summary>
    /// Places favourite tiles two per row: the n-th shown tile goes to row n/2 and column n%2. For
    /// example, the third tile (shown = 2) opens a new row and lands at row 1, column 0. Ids with
    /// no matching plugin are skipped without advancing `shown`, so they leave no gaps. When no
    /// tile is shown, a hint replaces the grid.
    /// </summary>
    private UIElement SideTools()
    {
        List<INotchPlugin> plugins = Plugins();
        List<string> chosen;
        // The favourites are copied under the lock, so the loop below works on a snapshot rather
        // than the live list.
        lock (_settings) chosen = _settings.FavoriteTiles.ToList();

        Grid grid = new() { ColumnSpacing = 8, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        int shown = 0;
        foreach (string id in chosen)
        {
            INotchPlugin? plugin = plugins.FirstOrDefault(p => p.Id == id);
            if (plugin is null) continue;
            // A row is added only when a tile starts a new pair, that is, when `shown` is even.
            if (shown % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Button tile = Tile(plugin, true, true, width: 136);
            Grid.SetRow(tile, shown / 2);
            Grid.SetColumn(tile, shown % 2);
            grid.Children.Add(tile);
            shown++;
        }
        return shown == 0 ? SideHint("Hefte im Dashboard Kacheln an die Favoriten – sie erscheinen dann hier.") : grid;
    }

    private UIElement SideNotes()
    {
        // Only the first four notes, in the order `_mem.Notes` yields them, are listed.
        List<MemoryItem> notes = _mem.Notes.Take(4).ToList();
        if (notes.Count == 0) return SideHint("Keine Notizen.");

        StackPanel outer = new() { Spacing = 4 };
        foreach (MemoryItem note in notes)
        {
            Button row = new()
            {
                Content = new TextBlock { Text = note.Title, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 7, 10, 7),
                CornerRadius = new CornerRadius(10),
                Background = Res.FillSubtle,
                BorderThickness = new Thickness(0),
            };
            // The side panel is collapsed first, when there is one, and then the notes window
            // opens on the clicked note.
            row.Click += (_, _) => { _side?.Collapse(); OpenNotesWindow(note); };
            outer.Children.Add(row);
        }
        return outer;
    }

    private UIElement SideClips()
    {
        // Shows at most six images in three columns; for example, the fifth image (i = 4) goes to
        // row 1, column 1.
        List<ClipImage> clips = _clips.Items.Take(6).ToList();
        if (clips.Count == 0) return SideHint("Noch keine kopierten Bilder oder Screenshots.");

        Grid grid = new() { ColumnSpacing = 6, RowSpacing = 6 };
        for (int i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < clips.Count; i++)
        {
            if (i % 3 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ClipImage clip = clips[i];
            Image img = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill, Height = 58 };
            // The thumbnail load is not awaited, so the tile is added right away and its image
            // fills in later.
            LoadThumbAsync(img, clip.Path);
            Button tile = new()
            {
                Content = img,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = Res.FillSubtle,
            };
            A11y.SetName(tile, $"Bild von {clip.Created:HH:mm} kopieren");
            ToolTipService.SetToolTip(tile, "Klicken zum Kopieren");
            // The sound tells the user whether copying the image back to the clipboard succeeded.
            tile.Click += async (_, _) =>
            {
                if (await ClipboardWatcher.SetImageAsync(clip.Path)) Sounds.Play(Sfx.Tick);
                else Sounds.Play(Sfx.Error);
            };
            Grid.SetRow(tile, i / 3);
            Grid.SetColumn(tile, i % 3);
            grid.Children.Add(tile);
        }
        return grid;
    }

    /// <summary>
    /// The first card is a group header, followed by the main side-bar toggle and then one toggle
    /// for each entry in `s_sideWidgets`.
    /// </summary>
    private UIElement[] SideBarCards()
    {
        List<UIElement> list = new()
        {
            SettingsWindow.Group("Leiste"),
            SettingsWindow.Card("\uE8A0", "Leiste am linken Rand", "Ein schmaler Griff am linken Bildschirmrand – ein Klick zeigt die Bereiche unten. Bei Vollbild verschwindet er.",
                SettingsWindow.Toggle(_settings.SideBar, SetSideBar)),
        };
        foreach ((string id, string label, string glyph) in s_sideWidgets)
        {
            bool on;
            // Membership is read under the lock so that each toggle starts from the stored state.
            lock (_settings) on = _settings.SideBarWidgets.Contains(id);
            list.Add(SettingsWindow.Card(glyph, label, "",
                SettingsWindow.Toggle(on, v => SaveSetting(() =>
                {
                    // Removing first and adding back only when the toggle is on keeps this toggle
                    // from adding the same id twice.
                    _settings.SideBarWidgets.Remove(id);
                    if (v) _settings.SideBarWidgets.Add(id);
                }))));
        }
        return list.ToArray();
    }

    // ----------------------------------------------------------------- Größe der Elemente

    private static float UserScale(double value) => Math.Clamp((float)value, 0.7f, 1.3f);

    /// <summary>
    /// Any state other than Compact and Activity uses the expanded scale, so the drop target is
    /// sized like the large notch.
    /// </summary>
    private float StateScale(NotchState s) => s switch
    {
        NotchState.Compact => UserScale(_settings.ScaleCompact),
        NotchState.Activity => UserScale(_settings.ScaleActivity),
        _ => UserScale(_settings.ScaleExpanded),
    };

    /// <summary>Setzt die gewählte Größe um: Jede der vier Flächen bekommt beim ersten Mal einen Träger, der sie über
    /// <c>RenderTransform</c> skaliert. Der Ursprung liegt oben in der Mitte, damit die Notch an ihrem Platz bleibt.</summary>
    private void ApplyUserScale()
    {
        // On the first call for an element, it is taken out of `Surface`, wrapped in a new grid
        // and reinserted at the same index, which keeps its order among siblings. The grid is
        // cached in `_scaleHosts`, so later calls only replace the transform. The element must be
        // a direct child of `Surface` on that first call.
        void Set(FrameworkElement e, NotchState s)
        {
            if (!_scaleHosts.TryGetValue(e, out Grid? g))
            {
                Grid host = Surface;
                int i = host.Children.IndexOf(e);
                host.Children.RemoveAt(i);
                // The host takes over the element's horizontal alignment and is pinned to the top,
                // so scaling from the top centre leaves the notch in its place.
                g = new Grid { HorizontalAlignment = e.HorizontalAlignment, VerticalAlignment = VerticalAlignment.Top, RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0) };
                g.Children.Add(e);
                host.Children.Insert(i, g);
                _scaleHosts[e] = g;
            }
            float f = StateScale(s);
            g.RenderTransform = new Microsoft.UI.Xaml.Media.ScaleTransform { ScaleX = f, ScaleY = f };
        }

        Set(Compact, NotchState.Compact); Set(Expanded, NotchState.Expanded); Set(DropTarget, NotchState.Drop); Set(Activity, NotchState.Activity);
    }

    /// <summary>
    /// The slider works in percent from 70 to 130 in steps of 5, while the setting stores a
    /// fraction. For example, moving the slider to 85 calls set(0.85) and sets the label to "85 %".
    /// The starting value is the stored fraction times 100, rounded.
    /// </summary>
    private FrameworkElement SizeSlider(string name, Func<double> get, Action<double> set, Action preview)
    {
        TextBlock label = new() { Width = 46, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Text = $"{get() * 100:0} %" };
        Slider slider = new() { Minimum = 70, Maximum = 130, StepFrequency = 5, TickFrequency = 10, SnapsTo = SliderSnapsTo.StepValues, Width = 170, Value = Math.Round(get() * 100), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(slider, name);
        slider.ValueChanged += (_, e) => Safe(() =>
        {
            // The new value is stored and saved inside the same lock.
            lock (_settings) { set(e.NewValue / 100); _settings.Save(); }
            label.Text = $"{e.NewValue:0} %";
            // The scale is reapplied before the preview runs, so the preview shows the new size.
            ApplyUserScale();
            preview();
        });
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(slider);
        row.Children.Add(label);
        return row;
    }

    /// <summary>
    /// Generation counter for size previews; each call to `PreviewSize` increments it.
    /// </summary>
    private int _sizePreview;

    /// <summary>Zeigt kurz die gewählte Größe: Meldungen als Hinweis, sonst wird der Zustand geöffnet. Die große Notch
    /// schließt sich nach kurzer Zeit wieder, sofern der Zeiger nicht darin liegt und sie nicht angeheftet ist.</summary>
    private void PreviewSize(NotchState state)
    {
        // The delayed close compares the generation it captured with the current one, so only the
        // latest preview can close the notch. If the slider moves twice within 2.6 seconds, the
        // first callback sees 1 ≠ 2 and does nothing.
        int gen = ++_sizePreview;
        // Messages are previewed with a 2200 ms toast instead of a state change.
        if (state == NotchState.Activity) Toast("So groß sind Meldungen", "Mochi und Text wachsen mit", Mood.Idle, 2200);
        else Go(state, false);
        // Only the expanded preview closes by itself; a compact preview stays as it is.
        if (state == NotchState.Expanded) Later(2600, () =>
        {
            if (gen == _sizePreview && _state == NotchState.Expanded && !IsPointerInside() && !_pinned) Go(NotchState.Compact, false);
        });
    }

    private UIElement[] SizeCards() => new UIElement[]
    {
        SettingsWindow.Group("Größe"),
        SettingsWindow.Card("", "Kleine Notch", "Die geschlossene Notch oben am Bildschirmrand.", SizeSlider("Größe der kleinen Notch", () => _settings.ScaleCompact, v => _settings.ScaleCompact = v, () => { if (_state == NotchState.Compact) Go(NotchState.Compact, false); })),
        SettingsWindow.Card("", "Große Notch", "Die aufgeklappte Notch mit Musik, Senden, Ablage und Notizen.", SizeSlider("Größe der großen Notch", () => _settings.ScaleExpanded, v => _settings.ScaleExpanded = v, () => PreviewSize(NotchState.Expanded))),
        SettingsWindow.Card("", "Meldungen", "Kurze Hinweise, Fragen und Mochis Sprechblase.", SizeSlider("Größe der Meldungen", () => _settings.ScaleActivity, v => _settings.ScaleActivity = v, () => PreviewSize(NotchState.Activity))),
        SettingsWindow.Card("", "Mochi", "Wie groß Mochi in der Notch ist.", SizeSlider("Größe von Mochi", () => _settings.ScaleMochi, v => _settings.ScaleMochi = v, () => PlaceBlobForState(false))),
    };

    /// <summary>Führt eine erkannte Absicht über das passende Werkzeug aus; ohne passendes Werkzeug <c>false</c>.</summary>
    private async Task<bool> TrySkillAsync(Notch.Voice.Intent intent, string said)
    {
        // Each intent kind maps to a tool name. Kinds without a mapping return false, so the
        // caller can handle the utterance another way.
        string? tool = intent.Kind switch
        {
            Notch.Voice.IntentKind.Weather => "wetter",
            Notch.Voice.IntentKind.OpenApp => "app_oeffnen",
            Notch.Voice.IntentKind.WebSearch => "websuche",
            Notch.Voice.IntentKind.Spotify => "musik",
            Notch.Voice.IntentKind.Calculate => "rechnen",
            Notch.Voice.IntentKind.Battery => "akku",
            Notch.Voice.IntentKind.LockScreen => "bildschirm_sperren",
            Notch.Voice.IntentKind.ListAdd => "liste_hinzufuegen",
            Notch.Voice.IntentKind.ListRemove => "liste_entfernen",
            Notch.Voice.IntentKind.ListRead => "liste_lesen",
            Notch.Voice.IntentKind.ListSend => "liste_senden",
            Notch.Voice.IntentKind.NoteRead => "letzte_notiz",
            Notch.Voice.IntentKind.OpenNotes => "notizen_oeffnen",
            _ => null,
        };
        if (tool is null) return false;

        // The same text is passed under every parameter name the tools may read. `seite` is chosen
        // from `intent.Value`: 1 gives youtube, 2 gives wikipedia and any other value gives
        // google.
        Dictionary<string, string> args = new()
        {
            ["frage"] = intent.Text,
            ["name"] = intent.Text,
            ["suchbegriff"] = intent.Text,
            ["suche"] = intent.Text,
            ["ausdruck"] = intent.Text,
            ["seite"] = intent.Value switch { 1 => "youtube", 2 => "wikipedia", _ => "google" },
            ["eintraege"] = intent.Text,
            ["liste"] = intent.List ?? "",
        };
        // Opening notes ignores any list name that the intent carried.
        if (tool == "notizen_oeffnen") args["liste"] = "";
        // Outside a chat turn, a busy message appears while the weather lookup runs.
        if (tool == "wetter" && !_chatTurn) ShowActivity("Ich schaue nach dem Wetter …", said, 72f, Mood.Busy);

        string result = await RunToolAsync(tool, args);
        // The utterance, stripped of German quotation marks, is remembered together with the
        // result before the sound plays and the answer is shown.
        Notch.Voice.Assistant.Remember(said.Trim('„', '“'), result);
        Sounds.Play(Sfx.Receive);
        Answer(result, said);
        return true;
    }

    /// <summary>
    /// Returns true only when weather was a recent topic and the text, lowercased and trimmed of
    /// spaces and ?.! characters, is just a day phrase. For example, "Und morgen?" becomes "und
    /// morgen" and matches, while "morgen früh" does not.
    /// </summary>
    private static bool IsWeatherFollowUp(string text) =>
        Notch.Voice.Assistant.RecentTopic("wetter")
        && Regex.IsMatch(text.ToLowerInvariant().Trim(' ', '?', '.', '!'),
            @"^(und\s+)?(wie\s+ist\s+es\s+)?(heute|morgen|übermorgen|am wochenende|(am\s+)?(montag|dienstag|mittwoch|donnerstag|freitag|samstag|sonntag))$");

    private void OnTabStart(object s, RoutedEventArgs e) => SwitchPage(Page.Start);
    /// <summary>
    /// On the notes page, the menu button opens the notes menu; on any other page it opens the main
    /// menu.
    /// </summary>
    private void OnMochiSwitch(object s, RoutedEventArgs e) => SwitchPage(_page == Page.Notes ? Page.NotesMenu : Page.Menu);

    /// <summary>Schnellstart: Kopfzeile, Schalter und Favoriten, zuletzt der Knopf zum Dashboard. Wird beim Aufruf neu
    /// gezeichnet; der Sekundentakt startet über <see cref="StartDashboardTimer"/>.</summary>
    private void RenderStart()
    {
        // `RenderStart` runs on every visit, so the tap handler is attached only once. Attaching
        // it on each render would run `_nowAction` once per attached copy.
        if (!_startWired)
        {
            _startWired = true;
            NowRow.Tapped += (_, e) => Safe(() =>
            {
                // Die Wiedergabe-Knöpfe liegen in diesem Streifen; ihren Klick nicht zusätzlich als „öffnen“ werten.
                for (DependencyObject? o = e.OriginalSource as DependencyObject; o is not null; o = VisualTreeHelper.GetParent(o))
                    if (o == NowControls) return;
                // In the timer state `_nowAction` is null, so a tap there does nothing.
                if (_nowAction is null) return;
                Sounds.Play(Sfx.Tab); _nowAction();
            });
        }
        RenderNow();
        RefreshToggles();

        // Favoriten in benutzerdefinierter Reihenfolge; der Knopf für alle Schalter folgt am Ende.
        StartFavs.Children.Clear();
        _tiles.Clear();
        List<INotchPlugin> plugins = Plugins();
        List<string> chosen;
        lock (_settings) chosen = _settings.FavoriteTiles.ToList();
        foreach (string id in chosen)
        {
            INotchPlugin? plugin = plugins.FirstOrDefault(p => p.Id == id);
            if (plugin is not null) StartFavs.Children.Add(Tile(plugin, true, true, width: 118));
        }

        // The button that opens the dashboard is always added after the favourites, so it sits at
        // the end.
        Button all = new()
        {
            Style = Res.Style("IconButton"), Width = 34, Height = 54, CornerRadius = new CornerRadius(12), FontSize = 15, Content = "\uE712",
            Background = Res.FillSubtle, BorderThickness = new Thickness(0.5), BorderBrush = (Brush)Application.Current.Resources["HairlineBrush"],
        };
        ToolTipService.SetToolTip(all, "Alle Schalter, Werkzeuge und Plugins");
        AutomationProperties.SetName(all, "Alle Schalter, Werkzeuge und Plugins");
        all.Click += (_, _) => SwitchPage(Page.Dashboard);
        StartFavs.Children.Add(all);

        StartDashboardTimer();
    }

    /// <summary>Kopfzeile des Schnellstarts: Musik, laufender Timer, Downloads oder eine Begrüßung.</summary>
    private void RenderNow()
    {
        // Old buttons and the old artwork are cleared first, so controls from a previous state do
        // not linger.
        NowControls.Children.Clear();
        NowImage.Source = null;
        NowPlaying? now = _np;
        // The header shows, in order of priority, playing media, then a running timer, then active
        // downloads, and otherwise a greeting.
        if (now is not null)
        {
            // The header reuses the image source already loaded for the album art.
            NowImage.Source = ArtImage.Source;
            NowGlyph.Text = "\uEC4F";
            NowTitle.Text = now.Title;
            NowSub.Text = now.Artist ?? "";
            NowControls.Children.Add(NowButton("\uF8AC", "Zurück", OnPrev, 15));
            NowControls.Children.Add(NowButton(now.IsPlaying ? "\uF8AE" : "\uF5B0", now.IsPlaying ? "Pause" : "Wiedergabe", OnPlayPause, 19));
            NowControls.Children.Add(NowButton("\uF8AD", "Weiter", OnNext, 15));
            // For a browser source, an extra button offers to download the video from the tab.
            if (MediaPolicy.IsBrowserApp(now.AppId)) NowControls.Children.Add(NowButton("\uE896", "Video vom Tab laden", OnDownloadTab, 15));
            _nowAction = () => SwitchPage(Page.Music);
        }
        else if (TimerRunning)
        {
            NowGlyph.Text = "\uE916"; NowTitle.Text = _timerIsFocus ? "Fokus" : "Timer";
            NowSub.Text = "noch " + CompactTimerText.Text;
            _nowAction = null;
        }
        else if (DownloadsActive)
        {
            (double? p, double bps) = DownloadTotals();
            NowGlyph.Text = "\uE896";
            NowTitle.Text = _dl.Count == 1 ? _dl[0].Name : $"{_dl.Count} Downloads";
            // The percentage appears only when known, and a rate of 1024 bytes per second or less
            // shows as paused. For example, p = 0.42 and bps = 500 give "42 % · Pausiert".
            NowSub.Text = (p is null ? "" : $"{p.Value * 100:0} % · ") + (bps > 1024 ? SystemTweaks.FormatRate(bps) : "Pausiert");
            _nowAction = OpenDownloads;
        }
        else
        {
            DateTime time = DateTime.Now;
            NowGlyph.Text = "\uE8BD";
            // The first name is appended only when memory holds one.
            NowTitle.Text = Greeting(time) + (_mem.FirstName is { } n ? ", " + n : "");
            NowSub.Text = Summary(time) ?? "Frag mich etwas, oder sag „merk dir …“.";
            _nowAction = () => { SwitchPage(Page.Chat); BeginChatEdit(); };
        }
        // The screen-reader name combines title and subtitle, so the row reads as one item.
        AutomationProperties.SetName(NowRow, NowTitle.Text + ", " + NowSub.Text);
    }

    private static Button NowButton(string glyph, string name, RoutedEventHandler click, double size)
    {
        Button b = new() { Style = Res.Style("IconButton"), Width = 36, Height = 36, FontSize = size, Content = glyph };
        AutomationProperties.SetName(b, name);
        ToolTipService.SetToolTip(b, name);
        b.Click += click;
        return b;
    }

    // -------- Ablage

    private static string StashStore => System.IO.Path.Combine(Notch.Core.Log.Dir, "shelf");

    private void OnTabStash(object s, RoutedEventArgs e) => SwitchPage(Page.Stash);

    /// <summary>Gezogene Dateien landen auf der Ablage-Seite.</summary>
    private void RouteDrop(List<string> paths)
    {
        // An empty drop is ignored. Otherwise `_dropDirect` is cleared before the files are
        // resolved onto the stash page.
        if (paths.Count == 0) return;
        _dropDirect = null;
        ResolveDrop(Page.Stash, paths);
    }
}
