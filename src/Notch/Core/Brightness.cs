/*
 * Reads and sets display brightness as a percentage on a background task, trying WMI first and
 * falling back to DDC/CI on the primary monitor. A read takes the first WmiMonitorBrightness
 * value, or else asks Ddc with a null percent. A write clamps the value, sends it to every WMI
 * instance, and uses DDC/CI only when no instance was found or WMI threw one of the filtered
 * exceptions.
 */
using System.Management;
using System.Runtime.InteropServices;

namespace Notch.Core;

/// <summary>
/// Bildschirmhelligkeit in Prozent: der eingebaute Bildschirm über WMI (WmiMonitorBrightness),
/// sonst der Hauptmonitor über DDC/CI. null, wenn keiner sich steuern lässt (Desktop ohne DDC/CI).
/// Beides kann dauern, darum läuft es im Hintergrund.
/// </summary>
internal static class Brightness
{
    public static Task<int?> GetAsync() => Task.Run(() => Wmi() ?? Ddc(null));

    public static Task SetAsync(int percent) => Task.Run(() =>
    {
        percent = Math.Clamp(percent, 0, 100);
        if (!SetWmi(percent)) Ddc(percent);
    });

    private static int? Wmi()
    {
        try
        {
            using var search = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentBrightness FROM WmiMonitorBrightness");
            // Only the first instance is read; with none the loop ends and null is returned.
            foreach (ManagementObject o in search.Get())
                using (o) return Convert.ToInt32(o["CurrentBrightness"]);
        }
        catch (Exception ex) when (ex is ManagementException or COMException or PlatformNotSupportedException) { }
        return null;
    }

    private static bool SetWmi(int percent)
    {
        try
        {
            using var search = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM WmiMonitorBrightnessMethods");
            var done = false;
            foreach (ManagementObject o in search.Get())
                using (o)
                {
                    // Every instance gets the value, and since SetAsync already clamped it to
                    // 0–100, it fits the byte.
                    o.InvokeMethod("WmiSetBrightness", [1u, (byte)percent]);   // Timeout in s, Helligkeit
                    done = true;
                }
            return done;
        }
        catch (Exception ex) when (ex is ManagementException or COMException or PlatformNotSupportedException) { return false; }
    }

    /// <summary>Hauptmonitor per DDC/CI: liest (percent null) oder setzt; liefert den Wert in Prozent.</summary>
    private static int? Ddc(int? percent)
    {
        // The point (0,0) lies on the primary monitor; flag 1 returns the primary one anyway if no
        // monitor contains the point.
        var monitor = MonitorFromPoint(default, 1);   // MONITOR_DEFAULTTOPRIMARY
        if (!GetNumberOfPhysicalMonitorsFromHMONITOR(monitor, out var count) || count == 0) return null;
        var physical = new PhysicalMonitor[count];
        // If fetching the handles fails there is nothing to destroy, so this returns before the
        // try/finally.
        if (!GetPhysicalMonitorsFromHMONITOR(monitor, count, physical)) return null;
        try
        {
            foreach (var m in physical)
            {
                // Monitors that refuse the query or report an empty range are skipped, and the
                // next physical monitor is tried.
                if (!GetMonitorBrightness(m.Handle, out var min, out var current, out var max) || max <= min) continue;
                // Reading scales into 0–100 within the monitor's own range: min 0, max 50, current
                // 20 gives 40.
                if (percent is not int p) return (int)Math.Round((current - min) * 100.0 / (max - min));
                // Setting maps back into the monitor's range: min 10, max 90, p 40 gives 10 + 32 =
                // 42; a failed set moves on to the next monitor.
                if (SetMonitorBrightness(m.Handle, (uint)(min + Math.Round((max - min) * p / 100.0)))) return p;
            }
            return null;
        }
        finally { DestroyPhysicalMonitors(count, physical); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PhysicalMonitor
    {
        public nint Handle;
        /// <summary>
        /// Layout matches PHYSICAL_MONITOR: a handle followed by a fixed 128-character Unicode
        /// description.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
    }

    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(System.Drawing.Point pt, uint flags);
    [DllImport("dxva2.dll", SetLastError = true)] private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(nint monitor, out uint count);
    [DllImport("dxva2.dll", SetLastError = true)] private static extern bool GetPhysicalMonitorsFromHMONITOR(nint monitor, uint count, [Out] PhysicalMonitor[] monitors);
    [DllImport("dxva2.dll", SetLastError = true)] private static extern bool DestroyPhysicalMonitors(uint count, PhysicalMonitor[] monitors);
    [DllImport("dxva2.dll", SetLastError = true)] private static extern bool GetMonitorBrightness(nint monitor, out uint min, out uint current, out uint max);
    [DllImport("dxva2.dll", SetLastError = true)] private static extern bool SetMonitorBrightness(nint monitor, uint value);
}
