using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media;
using Notch.Core;

namespace Notch.UI;

// Schnellnotiz auf der Notizen-Seite: Tippen legt die Notiz an, gespeichert wird kurz nach dem letzten Tastendruck.
public sealed partial class NotchView
{
    /// <summary>Text geändert: beim ersten Zeichen entsteht die Notiz, gespeichert wird 500 ms nach dem Tippen.</summary>
    private void OnQuickChanged()
    {
        if (_quickRendering) return;   // ShowQuickText setzt den Text selbst
        if (_quick is null)
        {
            if (QuickNoteBox.Text.Trim().Length == 0) return;
            _quick = new MemoryItem();
            _mem.Items.Add(_quick);
            QuickNoteDelete.IsEnabled = true;
        }
        _quickSave.Stop();
        _quickSave.Start();
    }

    /// <summary>Den Text der Box in die gewählte Notiz übernehmen (Zeilenenden als \n) und die Liste auffrischen.</summary>
    private void SaveQuickNote()
    {
        _quickSave.Stop();
        if (_quick is null || !_mem.Items.Contains(_quick)) return;
        string text = QuickNoteBox.Text.Replace("\r\n", "\n").Replace('\r', '\n');
        if (text == _quick.Text) return;
        _quick.Text = text;
        _quick.Updated = DateTime.Now;
        _mem.Save();
        RenderQuickNotes();
        AfterNotesChanged();
    }

    /// <summary>Steht noch ein Speichern aus, jetzt speichern.</summary>
    private void FlushQuickNote()
    {
        if (_quickSave.IsRunning) SaveQuickNote();
    }

    /// <summary>Eine leere Notiz wird nicht aufgehoben.</summary>
    private void DropEmptyQuick()
    {
        if (_quick is null || _quick.Text.Trim().Length > 0) return;
        if (_mem.Items.Remove(_quick)) _mem.Save();
        _quick = null;
    }

    /// <summary>Löschen in zwei Schritten: der erste Klick fragt „Löschen?“, der zweite binnen 3 s löscht.</summary>
    private void OnQuickDelete()
    {
        if (_quick is null) return;
        if (!_deleteArmed)
        {
            Sounds.Play(Sfx.Tap);
            ArmQuickDelete(true);
            return;
        }
        ArmQuickDelete(false);
        _quickSave.Stop();
        _mem.Items.Remove(_quick);
        _mem.Save();
        _quick = null;
        Sounds.Play(Sfx.Tick);
        ShowQuickText();
        RenderQuickNotes();
        AfterNotesChanged();
    }

    /// <summary>Löschknopf scharf („Löschen?“, 3 s) oder wieder als Symbol.</summary>
    private void ArmQuickDelete(bool armed)
    {
        _deleteArmed = armed;
        _deleteDisarm.Stop();
        if (armed)
        {
            QuickNoteDelete.FontFamily = FontFamily.XamlAutoFontFamily;
            QuickNoteDelete.Content = "Löschen?";
            AutomationProperties.SetName(QuickNoteDelete, "Notiz wirklich löschen");
            _deleteDisarm.Start();
        }
        else
        {
            QuickNoteDelete.FontFamily = _deleteFont;
            QuickNoteDelete.Content = _deleteGlyph;
            AutomationProperties.SetName(QuickNoteDelete, "Notiz löschen");
        }
    }
}
