/*
 * Builds the settings window and the helpers its pages are made of. Res looks up shared styles in
 * the app resources and holds an icon font and two brushes. SettingsWindow keeps one builder per
 * page title and rebuilds a page into a single ScrollViewer each time its navigation item becomes
 * selected. Selecting an item raises SelectionChanged, which calls Show, which builds the page.
 * The static helpers (Page, Group, Card, Toggle, Action, Confirm) return ready-made controls for
 * page builders, and A11y sets screen-reader names.
 */
namespace Notch.UI;

using Microsoft.UI.Windowing;
using Native;
using Transfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.UI;
using WinRT.Interop;
using Automation = Microsoft.UI.Xaml.Automation;

/// <summary>Gemeinsame Stil-Helfer: Styles aus den App-Ressourcen, Icon-Schrift und Pinsel.</summary>
internal static class Res
{
    /// <summary>Style aus den Anwendungsressourcen, null wenn der Schlüssel fehlt.</summary>
    public static Style? Style(string key) =>
        Application.Current.Resources.TryGetValue(key, out object? value) && value is Style style ? style : null;

    /// <summary>
    /// The family string is a fallback list: Segoe Fluent Icons is used where installed, otherwise
    /// glyphs come from Segoe MDL2 Assets.
    /// </summary>
    public static readonly FontFamily IconFont =
        new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public static readonly SolidColorBrush InkPrimary = new(Color.FromArgb(0xFF, 0xF5, 0xF5, 0xF7));
    /// <summary>
    /// Alpha 0x14 is 20 of 255, about 8 % white laid over whatever is behind it.
    /// </summary>
    public static readonly SolidColorBrush FillSubtle = new(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
}

/// <summary>Vereinheitlichtes Einstellungs-Fenster: NavigationView wie
/// Win11-Systemeinstellungen. Die Seiten bauen die Hosts selbst (AddPage).</summary>
internal sealed class SettingsWindow : Window
{
    private readonly NavigationView _nav;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Maps a page title to a function that creates that page's content anew. The title also serves
    /// as the menu item's Tag, which links a selection back to this dictionary.
    /// </summary>
    private readonly Dictionary<string, Func<UIElement>> _pages = [];

    public SettingsWindow()
    {
        Title = "Notch – Einstellungen";
        // A missing or unreadable icon file is ignored, so the window still opens with the default
        // icon.
        try { AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Icons", "settings.ico")); } catch { }
        SystemBackdrop = new MicaBackdrop();
        ExtendsContentIntoTitleBar = true;

        Grid titleBar = new() { Height = 48, Padding = new Thickness(16, 0, 0, 0) };
        titleBar.Children.Add(new TextBlock
        {
            Text = "Einstellungen",
            Style = Res.Style("CaptionTextBlockStyle"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Because content extends into the title bar, this grid becomes the drag region and
        // caption area. It sits in the Auto row at the top of root.
        SetTitleBar(titleBar);

        _scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        _nav = new NavigationView
        {
            PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
            IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
            IsSettingsVisible = false,
            IsPaneToggleButtonVisible = false,
            OpenPaneLength = 220,
            CompactModeThresholdWidth = 560,
            ExpandedModeThresholdWidth = 640,
            Content = _scroll,
        };
        // Every selection change, whether from a click or from Show setting SelectedItem, ends
        // here and builds the chosen page.
        _nav.SelectionChanged += (_, e) => { if (e.SelectedItem is NavigationViewItem { Tag: string tag }) Show(tag); };

        Grid root = new();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(titleBar);
        Grid.SetRow(_nav, 1);
        root.Children.Add(_nav);
        Content = root;

        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            // Maximizing is turned off, leaving the size chosen below; minimizing stays possible.
            p.IsMaximizable = false;
            p.IsMinimizable = true;
        }

        // Fenstergrösse pro Monitor-DPI anpassen
        IntPtr hmon = Native.Win32.MonitorFromWindow(WindowNative.GetWindowHandle(this), Native.Win32.MONITOR_DEFAULTTONEAREST);
        // Effective DPI includes the user's scale setting, so the base size of 820×600 below is in
        // 96-DPI units.
        Native.Win32.GetDpiForMonitor(hmon, Native.Win32.MDT_EFFECTIVE_DPI, out uint dpi, out _);
        double scale = dpi / 96.0;
        RectInt32 work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Example: at 144 DPI the scale is 1.5, giving 1230×900. On a 1920×1040 work area the
        // height is capped at 1000 and the width stays 1230. The window is then centred with x = X
        // + 345 and y = Y + 20.
        int w = Math.Min((int)(820 * scale), work.Width - 40), h = Math.Min((int)(600 * scale), work.Height - 40);
        AppWindow.MoveAndResize(new RectInt32(work.X + (work.Width - w) / 2, work.Y + (work.Height - h) / 2, w, h));
    }

    public void AddPage(string title, string glyph, Func<UIElement> build)
    {
        // A repeated title replaces the stored builder but adds a second menu item; Show always
        // selects the first item whose Tag matches.
        _pages[title] = build;
        _nav.MenuItems.Add(new NavigationViewItem
        {
            Content = title,
            Tag = title,
            Icon = new FontIcon { Glyph = glyph },
        });
        // The first page added becomes selected. That raises SelectionChanged, so the window shows
        // content as soon as it has one page.
        _nav.SelectedItem ??= _nav.MenuItems[0];
    }

    public void Show(string title)
    {
        // Titles that were never added are ignored. For added titles a matching menu item exists,
        // so First below finds one.
        if (!_pages.TryGetValue(title, out Func<UIElement>? build)) return;
        NavigationViewItem item = _nav.MenuItems.OfType<NavigationViewItem>().First(i => (string)i.Tag == title);
        // Show runs in two passes. If the item is not yet selected, selecting it raises
        // SelectionChanged, which calls Show again. The second call finds the item selected and
        // builds the page.
        if (_nav.SelectedItem != item) { _nav.SelectedItem = item; return; }  // löst den Wechsel aus
        _scroll.Content = build();
        // Each new page starts scrolled to the top rather than at the previous page's offset.
        _scroll.ChangeView(null, 0, null, disableAnimation: true);
    }

    /// <summary>
    /// The theme is set on the root grid, so the title bar, navigation pane and page all take it,
    /// independent of the app theme.
    /// </summary>
    internal void ForceTheme(ElementTheme theme) { if (Content is FrameworkElement fe) fe.RequestedTheme = theme; }

    public void Refresh()
    {
        // The current item is already selected, so Show goes straight to rebuilding the page from
        // its builder, which picks up changed settings.
        if (_nav.SelectedItem is NavigationViewItem { Tag: string tag }) Show(tag);
    }

    // ---- Seiten-Helfer (Design-Regeln) ----

    public static StackPanel Page(string title, params UIElement[] children)
    {
        // The content is capped at 860 px wide, including 40 px of padding on each side, so text
        // lines stay readable on wide windows.
        StackPanel panel = new() { Spacing = 4, Padding = new Thickness(40, 8, 40, 40), MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            Style = Res.Style("TitleTextBlockStyle"),
            Margin = new Thickness(0, 0, 0, 20),
        });
        foreach (UIElement child in children) panel.Children.Add(child);
        return panel;
    }

    public static TextBlock Group(string title) => new()
    {
        Text = title,
        Style = Res.Style("BodyStrongTextBlockStyle"),
        Margin = new Thickness(1, 24, 0, 6),
    };

    public static Border Card(string glyph, string title, string? description, FrameworkElement? control = null)
    {
        // There are three columns: the icon (Auto), the title and description (Star, taking the
        // rest of the width) and an optional control (Auto) on the right.
        Grid grid = new() { ColumnSpacing = 16, MinHeight = 44 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new FontIcon
        {
            Glyph = glyph,
            FontSize = 18, // System-Icon-Grösse wie WinUI-SettingsCard
            VerticalAlignment = VerticalAlignment.Center,
        });
        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        text.Children.Add(new TextBlock { Text = title, Style = Res.Style("BodyTextBlockStyle"), TextWrapping = TextWrapping.Wrap });
        // A null or empty description adds no second line, so the card shows only the title.
        if (!string.IsNullOrEmpty(description))
            text.Children.Add(new TextBlock
            {
                Text = description,
                Style = Res.Style("SettingsDescription"),
            });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        if (control is not null)
        {
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 2);
            grid.Children.Add(control);
            // Toggle nennt die Zeile nicht selbst – der ToggleSwitch trägt den
            // Kartentitel als Screenreader-Namen.
            if (control is ToggleSwitch ts) A11y.SetName(ts, title);
        }
        return new Border { Child = grid, Style = Res.Style("SettingsCard") };
    }

    /// <summary>Toggle ohne Beschriftung im Karten-Control-Slot.</summary>
    public static ToggleSwitch Toggle(bool on, Action<bool> changed, bool enabled = true)
    {
        // Empty On/Off content removes the switch's own label, and MinWidth 0 lets it fit the
        // card's control column.
        ToggleSwitch ts = new() { IsOn = on, IsEnabled = enabled, OnContent = "", OffContent = "", MinWidth = 0 };
        // The handler reads IsOn at the moment of the event, so changed always receives the new
        // state.
        ts.Toggled += (_, _) => changed(ts.IsOn);
        return ts;
    }

    /// <summary>Standard-Button 120px mit optionalem Accent.</summary>
    public static Button Action(string label, Action click, bool enabled = true, bool accent = false)
    {
        Button b = new() { Content = label, IsEnabled = enabled, MinWidth = 120 };
        if (accent) b.Style = Res.Style("AccentButtonStyle");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Button → Inline-Bestätigung (Flyout).</summary>
    public static Button Confirm(string label, string question, string confirm, Action click, bool enabled = true)
    {
        Button target = new() { Content = label, IsEnabled = enabled, MinWidth = 120 };
        Button confirmButton = new() { Content = confirm, Style = Res.Style("AccentButtonStyle") };
        StackPanel panel = new() { Spacing = 12, MaxWidth = 260 };
        panel.Children.Add(new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(confirmButton);
        Flyout flyout = new() { Content = panel, Placement = FlyoutPlacementMode.TopEdgeAlignedRight };
        // The flyout is closed before the action runs, so the bubble is gone whatever the action
        // then does. Dismissing the flyout any other way does not run the action.
        confirmButton.Click += (_, _) => { flyout.Hide(); click(); };
        target.Flyout = flyout;
        return target;
    }
}

/// <summary>Screenreader-Namensgebung für WinUI-Controls. Thin Wrapper um
/// Microsoft.UI.Xaml.Automation.AutomationProperties.SetName.</summary>
internal static class A11y
{
    /// <summary>Setzt den zugänglichen Namen.</summary>
    public static void SetName(DependencyObject element, string name) =>
        Automation.AutomationProperties.SetName(element, name);
}
