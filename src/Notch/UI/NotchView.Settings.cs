/*
 * Builds the settings window with its seven pages only when none is open, keeps it in
 * _settingsWindow until it closes, optionally switches to a named page and then brings it to the
 * foreground.
 */
using Notch.Native;

namespace Notch.UI;

public sealed partial class NotchView
{
    // Einstellungsfenster öffnen, auf Wunsch direkt bei einer Seite („Allgemein“, „Animationen“ …)
    internal void OpenSettingsWindow(string? page)
    {
        if (_settingsWindow == null)
        {
            _settingsWindow = new SettingsWindow();
            _settingsWindow.AddPage("Allgemein", "\uE713", GeneralPage);
            _settingsWindow.AddPage("Mochi", "\uE76E", MochiSettingsPage);
            _settingsWindow.AddPage("Sprache", "\uE720", VoicePage);
            _settingsWindow.AddPage("Dateien", "\uE8B7", FilesSettingsPage);
            _settingsWindow.AddPage("Datenschutz", "\uE72E", PrivacyPage);
            _settingsWindow.AddPage("Animationen", "\uE768", AnimationsPage);
            _settingsWindow.AddPage("Erweiterungen", "\uEA86", ExtensionsPage);
            // Resetting the field on close makes the next call build a fresh window instead of
            // showing one that has already closed.
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }
        if (page != null) _settingsWindow.Show(page);
        _settingsWindow.Activate();
        Win32.ForceForeground(WinRT.Interop.WindowNative.GetWindowHandle(_settingsWindow));
    }
}
