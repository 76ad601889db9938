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
    StemBuds,
    RoundBuds,
    OverEar,
    OnEar,
    Controller,
    Speaker,
    Mouse,
    Keyboard,
    Trackpad,
    Generic,
}

public enum Mood { Idle, Curious, Happy, Hungry, Busy, Ask, Sleepy, Sad }

internal enum NotchState { Compact, Expanded, Activity, Drop }

internal enum Page { Music, Files, Mochi, Notes, Clips, Stash, Chat, Dashboard, Start }
