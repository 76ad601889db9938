/*
 * Keeps per-mouse profiles in _settings.MouseProfiles, keyed by the device name, as two integers:
 * speed and acceleration, with nonzero meaning on. When a mouse connects, its stored profile is
 * applied to the system settings. Saving stores the current system values for the current mouse.
 * Every access to the profile table locks _settings, and saving writes the settings inside that
 * same lock.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Notch.Core;
using Notch.Shell;

namespace Notch.UI;

/// <summary>Maus-Profile: Geschwindigkeit und Beschleunigung pro Gerät speichern und beim
/// Verbinden wieder einstellen.</summary>
public sealed partial class NotchView
{
    void InitMice()
    {
        _mice = new MouseDevices(_ui);
        _mice.Connected += name => Safe(() =>
        {
            int[]? p;
            lock (_settings) _settings.MouseProfiles.TryGetValue(name, out p);
            // Anything but exactly two values, including a missing profile, leaves the system
            // settings untouched.
            if (p is not { Length: 2 }) return;                                      // noch nichts gespeichert
            SystemTweaks.MouseSpeed = p[0];
            SystemTweaks.MouseAcceleration = p[1] != 0;
            Log.Info($"Maus-Profil übernommen: {name} ({p[0]}/20, Beschleunigung {(p[1] != 0 ? "an" : "aus")})");
            // The confirmation toast appears only outside quiet mode and while the notch is
            // compact.
            if (!IsQuiet && _state == NotchState.Compact) Toast(name, $"Dein Profil: Geschwindigkeit {p[0]}, Beschleunigung {(p[1] != 0 ? "an" : "aus")}", Mood.Idle, 2600);
        });
        _mice.Start();
        _ = RefreshBluetoothAsync();
    }

    string MouseLabel()
    {
        var name = _mice?.Current; if (name == null) return "Keine Maus";
        // A Bluetooth entry matches if either name contains the other, ignoring case. Without a
        // match the default tuple has no battery, so no percentage is added.
        var bt = _btConnected.Values.FirstOrDefault(d => d.Name.Contains(name, StringComparison.OrdinalIgnoreCase) || name.Contains(d.Name, StringComparison.OrdinalIgnoreCase));
        return Truncate(name, 18) + (bt.Battery is int b ? $" · {b} %" : "");   // z. B. „PRO WIRELESS · 72 %"
    }

    /// <summary>Geschwindigkeit und Beschleunigung der verbundenen Maus als Profil merken.</summary>
    void SaveMouseProfile()
    {
        var name = _mice?.Current; if (name == null) return;
        // Acceleration is stored as 1 or 0 so it fits the integer array read back in InitMice.
        lock (_settings) { _settings.MouseProfiles[name] = [SystemTweaks.MouseSpeed, SystemTweaks.MouseAcceleration ? 1 : 0]; _settings.Save(); }
    }

    void ShowMouseProfile()
    {
        var name = _mice?.Current; if (name == null) { Toast("Keine Maus erkannt", "Steck eine Maus an oder verbinde sie per Bluetooth.", Mood.Idle, 2400); return; }
        bool has; lock (_settings) has = _settings.MouseProfiles.ContainsKey(name);
        // The first time a mouse is shown, its current values are saved so they are applied on its
        // next connection.
        if (!has) SaveMouseProfile();                                                // erst mal speichern
        Toast(name, $"Geschwindigkeit {SystemTweaks.MouseSpeed}, Beschleunigung {(SystemTweaks.MouseAcceleration ? "an" : "aus")} – stelle ich beim Anstecken automatisch ein.", Mood.Happy, 3200);
    }

}
