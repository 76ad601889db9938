/*
 * Builds the dashboard tiles from a fixed list of built-in actions followed by the installed
 * custom plugins, and turns each one into a button whose click, mouse wheel and context menu call
 * back into the view. Every tile that Tile builds is added to _tiles together with its plugin, and
 * its refresh action is stored in its DataContext. That lets later asynchronous work, as in
 * RefreshBluetoothTile and NextRgbColorAsync, find a visible tile by id and redraw it. Favorites
 * are kept as ids in the settings; ToggleFavorite adds or removes an id and rebuilds the open
 * page, and RenderDashboard clears both the panel and _tiles before it rebuilds.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Notch.Contracts;
using Notch.Core;
using Notch.Media;
using Notch.Shell;
using Notch.Voice;

namespace Notch.UI;

// Kacheln: Schalter, Werkzeuge und Plugins im Dashboard, im Schnellstart (Favoriten) und in der Leiste.
public sealed partial class NotchView
{
    /// <summary>Kacheln mit einer zweiten Aktion im Kontextmenü, mit deren Beschriftung.</summary>
    private static readonly Dictionary<string, string> s_tileSecondary = new()
    {
        ["output"] = "Mixer öffnen",
        ["timer"] = "Fokus 25 Minuten",
    };

    /// <summary>Alle Kacheln: Schalter, Werkzeuge und Mochi aus den Aktionen der Ansicht, dahinter die eigenen
    /// Plugins. Die Ids stehen so in <see cref="Settings.FavoriteTiles"/>.</summary>
    private List<INotchPlugin> Plugins()
    {
        // The ids given here are the keys stored in FavoriteTiles and looked up in
        // s_tileSecondary, so renaming one drops it from existing favorites. On the wheel
        // handlers, Math.Sign turns any wheel delta into a single step. Brightness moves by 5
        // within 0..100, but only while BrightnessRow is visible. Mouse speed moves by 1 within
        // 1..20 and is saved right away.
        var list = new List<INotchPlugin>
        {
            new ActionPlugin("bluetooth", "Bluetooth", "Schalter", "\uE702", () => _ = ToggleBluetoothAsync(),
                () => _bluetoothOn switch { true => "An", false => "Aus", _ => "" }, () => _bluetoothOn == true),
            new ActionPlugin("mic", "Mikrofon", "Schalter", "\uE720", ToggleMic,
                () => VolumeService.MicsMuted() switch { true => "Stumm", false => "An", _ => "Keins" }),
            new ActionPlugin("awake", "Wach bleiben", "Schalter", "\uE7E8", () => OnAwakeToggle(this, new RoutedEventArgs()),
                () => _awake ? "An" : "Aus", () => _awake),
            new ActionPlugin("brightness", "Helligkeit", "Schalter", "\uE706", () => OpenUrl("ms-settings:display"),
                () => BrightnessRow.Visibility == Visibility.Visible ? $"{BrightnessSlider.Value:0} %" : "",
                scroll: d => { if (BrightnessRow.Visibility == Visibility.Visible) BrightnessSlider.Value = Math.Clamp(BrightnessSlider.Value + Math.Sign(d) * 5, 0, 100); }),
            new ActionPlugin("output", "Ausgabe", "Schalter", "\uE7F5", NextOutput,
                () => AudioMixer.Outputs().FirstOrDefault(o => o.IsDefault)?.Name ?? "",
                secondary: () => OpenMixer(TileOf("output") ?? MixerButton)),
            new ActionPlugin("net", "Netzwerk", "Schalter", "\uE774", () => OpenUrl("ms-settings:network-status"),
                () => SystemTweaks.DownloadRate() is { } rate ? "↓ " + SystemTweaks.FormatRate(rate) : ""),
            new ActionPlugin("mouse", "Maus", "Schalter", "\uE962", ShowMouseProfile, MouseLabel,
                scroll: d => { SystemTweaks.MouseSpeed = Math.Clamp(SystemTweaks.MouseSpeed + Math.Sign(d), 1, 20); SaveMouseProfile(); }),
            new ActionPlugin("rgb", "Tastatur-Licht", "Schalter", "\uE765", () => _ = NextRgbColorAsync(), () => _settings.RgbColor ?? ""),

            new ActionPlugin("timer", "Timer", "Werkzeuge", "\uE916", () =>
                {
                    // No countdown running: start one for five minutes.
                    if (!TimerRunning) { StartCountdown(TimeSpan.FromMinutes(5), false); return; }
                    // Running: clearing _timerEnd and stopping _countdown cancels it, and
                    // RenderCompact redraws the compact bar without it.
                    _timerEnd = null; _countdown.Stop(); RenderCompact();
                },
                () => TimerRunning ? CompactTimerText.Text : "5 min", () => TimerRunning,
                secondary: () => StartCountdown(TimeSpan.FromMinutes(25), true)),
            new ActionPlugin("color", "Farbpipette", "Werkzeuge", "\uEF3C", StartColorPicker),
            new ActionPlugin("ocr", "Text im Screenshot", "Werkzeuge", "\uE8C8", () => _ = OcrLatestClipAsync()),
            new ActionPlugin("png", "Als PNG kopieren", "Werkzeuge", "\uEB9F", () => _ = ConvertImageAsync()),
            new ActionPlugin("plain", "Reiner Text", "Werkzeuge", "\uE8E9", () => _ = PasteAsPlain()),
            new ActionPlugin("pin", "Fenster anpinnen", "Werkzeuge", "\uE718", TogglePin),
            new ActionPlugin("ghost", "Klick-Durchlass", "Werkzeuge", "\uE7B3", ToggleGhost),
            new ActionPlugin("ports", "Offene Ports", "Werkzeuge", "\uE968", ShowPorts,
                () => SystemTweaks.ListeningPorts().Count is int n and > 0 ? $"{n} offen" : "keine"),
            new ActionPlugin("streams", "Streams im Tab", "Werkzeuge", "\uE896", () =>
                {
                    // If streams were already detected they are listed; otherwise the download tab
                    // opens instead.
                    if (_detectedStreams.Count > 0) ShowDetectedStreams();
                    else OnDownloadTab(null, new RoutedEventArgs());
                },
                () => _detectedStreams.Count > 0 ? $"{_detectedStreams.Count} erkannt" : ""),
            new ActionPlugin("sort", "Ordner ordnen", "Werkzeuge", "\uE8B7", () => _ = RunWindowsActionAsync(new Intent(IntentKind.SortFolder))),

            new ActionPlugin("note", "Schnellnotiz", "Mochi", "\uE70B", OpenQuickNote),
            new ActionPlugin("notes", "Notizen & Listen", "Mochi", "\uE8FD", () => OpenNotesWindow()),
            new ActionPlugin("chat", "Mochi fragen", "Mochi", "\uE8BD", OpenChat),
            new ActionPlugin("plugin", "Plugin installieren", "Mochi", "\uE710", () => _ = BrowsePlugin()),
            new ActionPlugin("settings", "Einstellungen", "Mochi", "\uE713", () => OpenSettingsWindow(null)),
        };
        // Custom plugins come after the built-ins. A missing category falls back to "Eigene
        // Plugins", and an empty glyph falls back to a default symbol.
        foreach (var (id, manifest) in CustomPlugins.Installed())
            list.Add(new ActionPlugin(id, manifest.Name, manifest.Category ?? "Eigene Plugins",
                string.IsNullOrEmpty(manifest.Glyph) ? "\uE74C" : manifest.Glyph, () => _ = RunCustomAsync(manifest)));
        return list;
    }

    /// <summary>Eine Kachel: Symbol, Name und Zustand; Klick führt die Hauptaktion aus, das Mausrad scrollt, das
    /// Kontextmenü heftet an die Favoriten (eigene Plugins: exportieren). <c>DataContext</c> ist ihr Auffrischen.</summary>
    private Button Tile(INotchPlugin p, bool favorite, bool small, double width = 124)
    {
        // TileScope carries the plugin, the view and the controls created below, and every handler
        // attached to this tile is one of its methods.
        var scope = new TileScope { plugin = p, view = this };
        scope.glyph = new FontIcon { Glyph = p.Glyph, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        scope.state = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)Application.Current.Resources["InkSecondaryBrush"] };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        text.Children.Add(new TextBlock { Text = p.Name, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Res.InkPrimary });
        text.Children.Add(scope.state);
        var content = new Grid();
        content.Children.Add(scope.glyph);
        content.Children.Add(text);
        // Small tiles are 54 high and the others 64; the width defaults to 124.
        scope.tile = new Button
        {
            Content = content, Width = width, Height = small ? 54 : 64, Padding = new Thickness(10, 7, 10, 7),
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(0.5),
            BorderBrush = (Brush)Application.Current.Resources["HairlineBrush"],
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        scope.tile.Click += scope.OnClick;
        // The wheel handler is attached only for scrollable plugins, so the wheel does nothing on
        // the other tiles.
        if (p.Scrollable) scope.tile.PointerWheelChanged += scope.OnWheel;

        var menu = new MenuFlyout();
        // The label and icon follow the favorite flag passed in by the caller, that is, the group
        // being rendered, not a lookup in the settings.
        var pin = new MenuFlyoutItem
        {
            Text = favorite ? "Von den Favoriten lösen" : "An die Favoriten heften",
            Icon = new FontIcon { Glyph = favorite ? "\uE77A" : "\uE718" },
        };
        pin.Click += scope.OnFavoriteClick;
        menu.Items.Add(pin);
        // Only ids listed in s_tileSecondary get a second entry, for example "timer" with the
        // 25-minute focus action.
        if (s_tileSecondary.TryGetValue(p.Id, out string? second))
        {
            var more = new MenuFlyoutItem { Text = second };
            more.Click += scope.OnSecondaryClick;
            menu.Items.Add(more);
        }
        // Only ids starting with "custom:" get an export entry.
        if (p.Id.StartsWith("custom:", StringComparison.Ordinal))
        {
            var export = new MenuFlyoutItem { Text = "Exportieren", Icon = new FontIcon { Glyph = "\uEDE1" } };
            export.Click += scope.OnExportClick;
            menu.Items.Add(export);
        }
        menu.Opened += scope.OnMenuOpened;
        menu.Closed += scope.OnMenuClosed;
        scope.tile.ContextFlyout = menu;

        // The refresh action is stored as the DataContext so code that has only the Button can
        // redraw it, as RefreshBluetoothTile does. It is then run once to fill the state text, and
        // the tile is registered in _tiles for TileOf.
        scope.tile.DataContext = new Action(scope.Refresh);
        ToolTipService.SetToolTip(scope.tile, p.Name);
        scope.Refresh();
        _tiles.Add((p, scope.tile));
        return scope.tile;
    }

    /// <summary>Die Kachel mit dieser Id, sofern sie gerade zu sehen ist.</summary>
    private Button? TileOf(string id) => _tiles.FirstOrDefault(t => t.Item1.Id == id).Item2;

    /// <summary>Kachel an die Favoriten heften oder von dort lösen; die offene Seite zeigt es gleich.</summary>
    private void ToggleFavorite(string id)
    {
        SaveSetting(() =>
        {
            // Remove returns false when the id is absent, and only then is it added, so each call
            // flips membership and never adds a second copy.
            if (!_settings.FavoriteTiles.Remove(id)) _settings.FavoriteTiles.Add(id);
        });
        Sounds.Play(Sfx.Toggle);
        // With the notch collapsed there is no page to redraw, so only the saved setting changes.
        if (_state != NotchState.Expanded) return;
        if (_page == Page.Dashboard) RenderDashboard();
        else if (_page == Page.Start) RenderStart();
    }

    /// <summary>Dashboard: oben die Favoriten in ihrer Reihenfolge, darunter alle Kacheln nach Bereich. Wird beim
    /// Öffnen neu gebaut; den Sekundentakt übernimmt <see cref="StartDashboardTimer"/>.</summary>
    private void RenderDashboard()
    {
        DashboardContent.Children.Clear();
        _tiles.Clear();
        List<INotchPlugin> plugins = Plugins();
        List<string> chosen;
        // The favorite ids are copied while the lock on _settings is held, so the lookups below
        // work on a fixed snapshot.
        lock (_settings) chosen = _settings.FavoriteTiles.ToList();
        // The order follows the settings list. An id with no matching plugin, such as a custom
        // plugin that is no longer installed, gives null from FirstOrDefault and is dropped by
        // OfType.
        var favorites = chosen.Select(id => plugins.FirstOrDefault(p => p.Id == id)).OfType<INotchPlugin>().ToList();
        if (favorites.Count > 0) DashboardGroup("FAVORITEN", favorites, true);
        // Except keeps favorites out of the area groups, so each tile appears only once. GroupBy
        // yields categories in the order they first occur in the plugin list.
        foreach (var group in plugins.Except(favorites).GroupBy(p => p.Category))
            DashboardGroup(group.Key.ToUpperInvariant(), group.ToList(), false);
        // The rebuild happens only when the dashboard opens; the timer started here handles the
        // updates each second.
        StartDashboardTimer();
        RefreshBluetoothTile();
    }

    /// <summary>Überschrift und vier Kacheln je Zeile.</summary>
    private void DashboardGroup(string title, List<INotchPlugin> plugins, bool favorites)
    {
        // Four equal columns, and a new auto-height row every fourth tile. With six plugins, tiles
        // 0–3 fill row 0, and tiles 4 and 5 go to row 1, columns 0 and 1.
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        for (int i = 0; i < 4; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < plugins.Count; i++)
        {
            if (i % 4 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Button tile = Tile(plugins[i], favorites, false);
            Grid.SetRow(tile, i / 4);
            Grid.SetColumn(tile, i % 4);
            grid.Children.Add(tile);
        }
        DashboardContent.Children.Add(DashboardHeading(title));
        DashboardContent.Children.Add(grid);
    }

    /// <summary>Kleine Überschrift in Großbuchstaben, wie über den Bereichen der Ablage.</summary>
    private static TextBlock DashboardHeading(string text) => new()
    {
        Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, CharacterSpacing = 60,
        Margin = new Thickness(2, 4, 0, 0),
        Foreground = (Brush)Application.Current.Resources["InkSecondaryBrush"],
    };

    /// <summary>Bluetooth-Funk lesen, dann seine Kachel auffrischen.</summary>
    private async void RefreshBluetoothTile()
    {
        // The tile is redrawn after the await only if it is currently visible.
        await RefreshBluetoothAsync();
        (TileOf("bluetooth")?.DataContext as Action)?.Invoke();
    }

    /// <summary>Tastatur-Licht: die nächste Farbe der Reihe auf alle OpenRGB-Geräte legen und als
    /// <see cref="Settings.RgbColor"/> merken.</summary>
    private async Task NextRgbColorAsync()
    {
        string[] colors = ["#FFFFFF", "#FF3B30", "#FF9F0A", "#30D158", "#0A84FF", "#BF5AF2"];
        // IndexOf gives -1 for a null or unknown saved color, so the first pick is white. After
        // the last color the modulo wraps around: index 5 ("#BF5AF2") becomes (5+1)%6 = 0.
        string next = colors[(Array.IndexOf(colors, _settings.RgbColor) + 1) % colors.Length];
        try
        {
            // The connection is disposed when the method leaves this block. A null result means
            // OpenRGB could not be reached, and the user gets a hint instead.
            using var rgb = await OpenRgb.ConnectAsync();
            if (rgb is null)
            {
                Toast("OpenRGB läuft nicht", "Starte OpenRGB mit SDK-Server, dann färbt Mochi Tastatur und Maus.", Mood.Idle, 3200);
                return;
            }
            // Each channel is read from its two hex digits of the "#RRGGBB" string, for example
            // "#FF9F0A" gives r=255, g=159, b=10.
            byte r = Convert.ToByte(next[1..3], 16), g = Convert.ToByte(next[3..5], 16), b = Convert.ToByte(next[5..7], 16);
            int colored = 0;
            foreach (RgbDevice d in await rgb.DevicesAsync())
            {
                // An InvalidOperationException on one device is only logged, and the loop goes on
                // with the next one. Any other exception leaves the loop through the outer catch,
                // and then the color is not saved.
                try { await rgb.SetColorAsync(d, r, g, b); colored++; }
                catch (InvalidOperationException ex) { Log.Info("RGB: " + ex.Message); }
            }
            // The color is saved even when no device took it; the error sound is the only sign of
            // that.
            SaveSetting(() => _settings.RgbColor = next);
            Sounds.Play(colored > 0 ? Sfx.Toggle : Sfx.Error);
            (TileOf("rgb")?.DataContext as Action)?.Invoke();
        }
        catch (Exception ex)
        {
            // Any other failure, including a failed connect, is logged and signalled with the
            // error sound.
            Log.Warn("RGB: " + ex.Message);
            Sounds.Play(Sfx.Error);
        }
    }
}
