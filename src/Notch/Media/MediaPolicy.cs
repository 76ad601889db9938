namespace Notch.Media;

/// <summary>
/// Die Regeln hinter „Was läuft gerade?“: welche Quelle die Insel zeigt, wann ein
/// Browser-Titel veraltet ist, ob etwas Musik oder Video ist und ob es im
/// Vordergrundfenster läuft. Reine Logik ohne WinRT, damit sie sich prüfen lässt.
/// </summary>
internal static class MediaPolicy
{
    /// <summary>Eine bekannte Quelle: Schlüssel (Sitzungsobjekt), spielt sie, und wann sie zuletzt gestartet wurde.</summary>
    internal sealed record Candidate(nint Key, bool Playing, long Activity);

    private static readonly string[] s_browsers = ["chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc"];
    private static readonly string[] s_musicApps = ["spotify", "zunemusic", "applemusic", "itunes", "deezer", "tidal", "amazonmusic", "musicbee", "foobar2000", "winamp", "soundcloud"];
    private static readonly string[] s_videoApps = ["netflix", "disney", "primevideo", "zunevideo", "crunchyroll"];

    // Seiten im Fenstertitel (Endung „ - Seite“); Musikseiten zuerst, weil „YouTube Music“ auch „YouTube“ enthält.
    private static readonly string[] s_musicSites = ["YouTube Music", "Spotify", "SoundCloud", "Deezer", "TIDAL", "Apple Music", "Amazon Music"];
    private static readonly string[] s_videoSites = ["YouTube", "Netflix", "Twitch", "Prime Video", "Disney+", "Crunchyroll", "Vimeo", "ARD Mediathek", "ZDFmediathek", "Joyn"];

    // Was Browser an den Fenstertitel hängen.
    private static readonly string[] s_browserSuffixes = ["Google Chrome", "Microsoft Edge", "Microsoft\u200b Edge", "Mozilla Firefox", "Brave", "Opera", "Vivaldi", "Arc"];
    private static readonly string[] s_separators = [" - ", " — ", " – ", " | "];

    /// <summary>
    /// Die Quelle, der die Insel folgt: die bevorzugte (von Hand gewählt oder gerade pausiert),
    /// sonst die zuletzt gestartete spielende, sonst die aktuelle Sitzung des Systems, sonst die
    /// zuletzt aktive. 0, wenn es keine gibt.
    /// </summary>
    public static nint Select(List<Candidate> candidates, nint preferred, nint managerCurrent)
    {
        if (candidates.Count == 0) return 0;
        if (preferred != 0 && candidates.Any(c => c.Key == preferred)) return preferred;
        if (candidates.Where(c => c.Playing).MaxBy(c => c.Activity) is { } playing) return playing.Key;
        if (managerCurrent != 0 && candidates.Any(c => c.Key == managerCurrent)) return managerCurrent;
        return candidates.MaxBy(c => c.Activity)!.Key;
    }

    /// <summary>Ist die Quelle ein Browser (dessen Titel aus dem Tab kommt)?</summary>
    public static bool IsBrowserApp(string appId) =>
        s_browsers.Any(b => appId.Contains(b, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Ein Browser meldet beim Wechsel zum nächsten Video manchmal noch den alten Titel. Steht der
    /// gemeldete Titel in keinem offenen Browserfenster, aber eines zeigt eine Videoseite, gilt dessen
    /// Titel (das fokussierte Fenster zuerst). Liefert (Titel, Seite) oder null, wenn nichts zu korrigieren ist.
    /// </summary>
    public static (string Title, string Artist)? CorrectBrowserTitle(string appId, string title, List<string> windowTitles, string? focusTitle)
    {
        if (!IsBrowserApp(appId) || string.IsNullOrWhiteSpace(title)) return null;
        var windows = (focusTitle is { Length: > 0 } ? windowTitles.Prepend(focusTitle) : windowTitles)
            .Select(StripBrowser).Where(t => t.Length > 0).ToList();
        if (windows.Any(w => w.Contains(title, StringComparison.OrdinalIgnoreCase))) return null;   // Titel stimmt noch
        foreach (var w in windows)
            if (SiteOf(w, s_videoSites) is { } site && site.Title.Length > 0)
                return (site.Title, site.Site);
        return null;
    }

    /// <summary>
    /// Art der Wiedergabe: Video, wenn die Quelle es sagt oder App bzw. Seite eine Videoquelle ist;
    /// Musik bei Musik-Apps und -Seiten. Sonst <see cref="MediaKind.Other"/> (unbestimmt).
    /// </summary>
    public static MediaKind Classify(bool isVideo, string appId, string title, string foregroundProcess, string foregroundTitle)
    {
        if (isVideo) return MediaKind.Video;
        var app = appId.Replace(" ", "").Replace(".", "");
        if (s_musicApps.Any(a => app.Contains(a, StringComparison.OrdinalIgnoreCase))) return MediaKind.Music;
        if (s_videoApps.Any(a => app.Contains(a, StringComparison.OrdinalIgnoreCase))) return MediaKind.Video;
        if (!IsBrowserApp(appId)) return MediaKind.Other;

        // Browser: die Seite steht im Tab-Titel – im gemeldeten oder im Vordergrundfenster, wenn es diesen Titel zeigt.
        var tab = MatchesForeground(appId, title, foregroundProcess, foregroundTitle) ? StripBrowser(foregroundTitle) : title;
        if (SiteOf(tab, s_musicSites) is not null) return MediaKind.Music;
        if (SiteOf(tab, s_videoSites) is not null) return MediaKind.Video;
        return MediaKind.Other;
    }

    /// <summary>
    /// Läuft die Quelle im Vordergrundfenster? Ein Browser nur, wenn das Fenster den Titel zeigt
    /// (sonst spielt ein anderer Tab); eine App, wenn der Prozess zu ihr gehört.
    /// </summary>
    public static bool MatchesForeground(string appId, string title, string? foregroundProcess, string? foregroundTitle)
    {
        if (string.IsNullOrEmpty(foregroundProcess)) return false;
        if (!string.IsNullOrWhiteSpace(title) && foregroundTitle?.Contains(title, StringComparison.OrdinalIgnoreCase) == true)
            return true;
        return !IsBrowserApp(appId) && appId.Contains(foregroundProcess, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Fenstertitel ohne den Browsernamen am Ende.</summary>
    private static string StripBrowser(string windowTitle)
    {
        var t = windowTitle.Trim();
        foreach (var sep in s_separators)
        {
            var cut = t.LastIndexOf(sep, StringComparison.Ordinal);
            if (cut > 0 && s_browserSuffixes.Any(b => t[(cut + sep.Length)..].Contains(b, StringComparison.OrdinalIgnoreCase)))
                return t[..cut].Trim();
        }
        return t;
    }

    /// <summary>Trennt „Titel - Seite“, wenn die Endung eine der Seiten ist.</summary>
    private static (string Title, string Site)? SiteOf(string tab, string[] sites)
    {
        foreach (var site in sites)
            foreach (var sep in s_separators)
                if (tab.EndsWith(sep + site, StringComparison.OrdinalIgnoreCase))
                    return (tab[..^(sep.Length + site.Length)].Trim(), site);
        return null;
    }
}
