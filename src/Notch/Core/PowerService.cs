/*
 * Reads battery and charger state from PowerManager into a PowerInfo snapshot at construction,
 * then again whenever any of four PowerManager events fires. Each re-read runs on the UI
 * dispatcher queue, so after construction Current is replaced only there, and Changed receives the
 * old and new snapshots only when they differ.
 */
using Microsoft.UI.Dispatching;
using Windows.System.Power;

namespace Notch.Core;

/// <summary>
/// Watches the charger / battery state and reports every change, with the
/// state before and after, on the UI thread.
/// </summary>
internal sealed class PowerService
{
    private readonly DispatcherQueue _ui;

    public PowerInfo Current { get; private set; }

    public event Action<PowerInfo, PowerInfo>? Changed;

    public PowerService(DispatcherQueue ui)
    {
        _ui = ui;
        // Takes a first snapshot so Current is set before any event arrives.
        Current = Read();

        PowerManager.PowerSupplyStatusChanged += (_, _) => Raise();
        PowerManager.RemainingChargePercentChanged += (_, _) => Raise();
        PowerManager.BatteryStatusChanged += (_, _) => Raise();
        PowerManager.EnergySaverStatusChanged += (_, _) => Raise();
    }

    private static PowerInfo Read()
    {
        try
        {
            var status = PowerManager.BatteryStatus;
            var hasBattery = status != BatteryStatus.NotPresent;
            var plugged = PowerManager.PowerSupplyStatus != PowerSupplyStatus.NotPresent;

            // With a battery, a plugged-in supply and status Idle, both Charging and Held come out
            // true. Without a battery, Percent is reported as 100.
            return new PowerInfo(
                HasBattery: hasBattery,
                Charging: hasBattery && (status == BatteryStatus.Charging || (plugged && status != BatteryStatus.Discharging)),
                PluggedIn: plugged,
                Percent: hasBattery ? Math.Clamp(PowerManager.RemainingChargePercent, 0, 100) : 100,
                Held: hasBattery && plugged && status == BatteryStatus.Idle,
                Saver: PowerManager.EnergySaverStatus == EnergySaverStatus.On,
                // Restlaufzeit nur beim Entladen; ohne Schätzung meldet Windows einen Riesenwert
                RemainingMinutes: status == BatteryStatus.Discharging && PowerManager.RemainingDischargeTime is { TotalDays: < 2 } left
                    ? (int)left.TotalMinutes : null);
        }
        catch
        {
            // If any PowerManager read throws, this fallback reports no battery, plugged in and
            // 100 percent.
            return new PowerInfo(false, false, true, 100, false, false);
        }
    }

    private void Raise()
    {
        // Reading, comparing and raising all happen inside this queued callback, so Current
        // changes and handlers run on the UI thread.
        _ui.TryEnqueue(() =>
        {
            var before = Current;
            var after = Read();
            if (after == before) return;

            Current = after;
            Changed?.Invoke(before, after);
        });
    }
}
