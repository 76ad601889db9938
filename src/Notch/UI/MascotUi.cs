using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Windows.UI;

namespace Notch.UI;

/// <summary>Geräteform für die Darstellung.</summary>
internal enum DeviceShape
{
    /// <summary>
    /// StemBuds is the zero value, so a default DeviceShape is StemBuds and not Generic.
    /// </summary>
    StemBuds,
    RoundBuds,
    OverEar,
    OnEar,
    Controller,
    Speaker,
    Mouse,
    Keyboard,
    Trackpad,
    /// <summary>
    /// Values follow declaration order. Inserting a member shifts all the values after it,
    /// including Generic.
    /// </summary>
    Generic,
}

// Zweitnamen: Zuhören und Folgen sind die aufmerksame Miene (Curious, wie bei „Ich höre …“),
// Mad und Confused die betrübte (Sad, wie bei „Kein Text gefunden“ an anderer Stelle).
public enum Mood { Idle, Curious, Happy, Hungry, Busy, Ask, Sleepy, Sad, Listen = Curious, Following = Curious, Mad = Sad, Confused = Sad }

// Zweitnamen: Ruhe, Slim, Folded, Collapsed sind die eingeklappte Kapsel (Compact); ShelfPeek ist die offene Notch
// mit der Ablage (Expanded, wie nach einem Drop mit Dateien in der Ablage).
internal enum NotchState { Compact, Expanded, Activity, Drop, Ruhe = Compact, Slim = Compact, Folded = Compact, Collapsed = Compact, ShelfPeek = Expanded }

// Zweitnamen: Media ist die Musikseite; der Mochi-Schalter wechselt zwischen Notizen und Chat
// (auf Notizen „Zurück zum Chat“: NotesMenu = Chat, sonst „Zu den Notizen“: Menu = Notes).
internal enum Page { Music, Files, Mochi, Notes, Clips, Stash, Chat, Dashboard, Start, Media = Music, Menu = Notes, NotesMenu = Chat }
