/*
 * Battery and power supply state, with optional saver flag and remaining minutes.
 */
namespace Notch.Core;

public readonly record struct PowerInfo(bool HasBattery, bool Charging, bool PluggedIn, int Percent,
    bool Held = false, bool Saver = false, int? RemainingMinutes = null);
