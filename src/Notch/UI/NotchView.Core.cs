using System.Net.NetworkInformation;
using Microsoft.UI.Xaml;
using Notch.Core;

namespace Notch.UI;

// Kern der Ansicht: die kleine Pille, Einstellungen speichern, Mochi kurz zeigen, Reaktionen aufs Netz.
public sealed partial class NotchView
{
    /// <summary>Zählt, welches kurze Hervorholen (<see cref="ShowMochiBriefly"/>) zuletzt kam.</summary>
    private int _popOutGeneration;

    private bool TimerRunning => _timerEnd is not null;

    /// <summary>Inhalt der kleinen Pille: mit Musik links das Cover und rechts die Balken, sonst rechts der Timer oder
    /// der Fortschritt (Senden, Empfangen, Link, Download), dazu die Punkte eines arbeitenden Agenten. Solange die
    /// Lautstärke angezeigt wird, weicht der Rest.</summary>
    private void RenderCompact()
    {
        bool volume = _volumeHudOn;
        bool progress = !volume && (_job != null || _incoming != null || _linkProgress != null || DownloadsActive);
        bool timer = !volume && !progress && TimerRunning;
        bool music = IsMusicCompact;
        Visibility bars = music && !volume && !progress && !timer ? Visibility.Visible : Visibility.Collapsed;

        CompactArtImage.Visibility = music ? Visibility.Visible : Visibility.Collapsed;
        foreach (var bar in new[] { Bar0, Bar1, Bar2, Bar3 }) bar.Visibility = bars;
        CompactTimerGlyph.Visibility = timer ? Visibility.Visible : Visibility.Collapsed;
        CompactTimerText.Visibility = timer ? Visibility.Visible : Visibility.Collapsed;
        if (CompactProgressFill.Parent is UIElement track) track.Visibility = progress ? Visibility.Visible : Visibility.Collapsed;
        CompactProgressText.Visibility = progress ? Visibility.Visible : Visibility.Collapsed;
        SetAgentDots(AgentWorking && !volume && !progress);
    }

    /// <summary>Eine Einstellung ändern und gleich speichern.</summary>
    private void SaveSetting(Action change)
    {
        lock (_settings) { change(); _settings.Save(); }
    }

    /// <summary>Holt Mochi für <paramref name="ms"/> aus dem schmalen Streifen in die volle Pille, damit seine
    /// Reaktion zu sehen ist. false, wenn er gerade nicht erscheinen kann (Pure, Vollbild, Diagnose).</summary>
    private bool ShowMochiBriefly(int ms)
    {
        if (Pure || _fullscreen || _gameFullscreen || _shapeDiagnostics) return false;
        if (_state != NotchState.Compact) return _blobScale > 0.05f;
        if (!_slim) return true;
        int generation = ++_popOutGeneration;
        if (!_popOut)
        {
            _popOut = true;
            Go(NotchState.Compact);
        }
        Later(ms, () => Safe(() =>
        {
            if (generation != _popOutGeneration || !_popOut) return;
            _popOut = false;
            if (_state == NotchState.Compact) Go(NotchState.Compact);   // wieder zum Streifen
        }));
        return true;
    }

    /// <summary>Schnellnotiz verlassen: gespeichert wird sofort, eine leere Notiz fällt weg. Mit
    /// <paramref name="collapse"/> (Esc) klappt die Notch danach zu, sonst nur, wenn der Zeiger draußen ist.</summary>
    private void EndQuickEdit(bool collapse)
    {
        if (!_quickEditing) return;
        FlushQuickNote();
        DropEmptyQuick();
        _quickEditing = false;
        _pinned = false;
        _win.EndInput();
        if (_state == NotchState.Expanded && (collapse || !IsPointerInside(6f)))
            _leaveTimer.Start();
    }

    /// <summary>Mochi reagiert aufs Netz: Verbindung weg, Verbindung zurück.</summary>
    private void InitReactions()
    {
        _online = NetworkInterface.GetIsNetworkAvailable();
        NetworkChange.NetworkAvailabilityChanged += (_, e) => _ui.TryEnqueue(() => Safe(() => OnNetwork(e.IsAvailable)));
    }
}
