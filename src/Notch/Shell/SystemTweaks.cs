using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Notch.Core;
using Notch.Native;

namespace Notch.Shell;

/// <summary>Ein lauschender TCP-Port und das Programm dahinter.</summary>
internal sealed record ListeningPort(int Port, int Pid, string Process);

/// <summary>Kleine Systemschalter: Mausgeschwindigkeit und -beschleunigung, offene Ports, Netzwerk-Tempo.</summary>
internal static class SystemTweaks
{
    /// <summary>Zeigergeschwindigkeit wie in den Windows-Einstellungen, 1 bis 20 (Standard 10).</summary>
    public static int MouseSpeed
    {
        get => Win32.SystemParametersInfoGet(Win32.SPI_GETMOUSESPEED, 0, out int v, 0) ? v : 10;
        set => Win32.SystemParametersInfoSet(Win32.SPI_SETMOUSESPEED, 0, Math.Clamp(value, 1, 20),
            Win32.SPIF_UPDATEINIFILE | Win32.SPIF_SENDCHANGE);
    }

    /// <summary>„Zeigerbeschleunigung verbessern“.</summary>
    public static bool MouseAcceleration
    {
        get
        {
            var p = new int[3];
            return Win32.SystemParametersInfo(Win32.SPI_GETMOUSE, 0, p, 0) && p[2] != 0;
        }
        set
        {
            // Windows-Vorgabe: Schwellen 6 und 10, Stufe 1; aus: alles 0.
            int[] p = value ? [6, 10, 1] : [0, 0, 0];
            Win32.SystemParametersInfo(Win32.SPI_SETMOUSE, 0, p, Win32.SPIF_UPDATEINIFILE | Win32.SPIF_SENDCHANGE);
        }
    }

    // Dienste des Systems, die keine Entwicklungsserver sind.
    static readonly HashSet<string> s_system = new(StringComparer.OrdinalIgnoreCase)
    { "System", "Idle", "svchost", "lsass", "wininit", "services", "spoolsv", "smss", "csrss", "winlogon" };

    /// <summary>Lauschende TCP-Ports (IPv4 und IPv6) von Benutzerprogrammen, nach Port sortiert, je Port einmal.</summary>
    public static List<ListeningPort> ListeningPorts()
    {
        var found = new Dictionary<int, ListeningPort>();
        foreach (var (af, rowSize, portAt, pidAt) in new[] { (2, 24, 8, 20), (23, 56, 20, 52) })   // AF_INET, AF_INET6
        {
            int size = 0;
            Win32.GetExtendedTcpTable(0, ref size, true, af, Win32.TCP_TABLE_OWNER_PID_LISTENER, 0);
            if (size == 0) continue;
            var buf = Marshal.AllocHGlobal(size);
            try
            {
                if (Win32.GetExtendedTcpTable(buf, ref size, true, af, Win32.TCP_TABLE_OWNER_PID_LISTENER, 0) != 0) continue;
                int n = Marshal.ReadInt32(buf);
                for (int i = 0; i < n; i++)
                {
                    var row = buf + 4 + i * rowSize;
                    int raw = Marshal.ReadInt32(row, portAt), pid = Marshal.ReadInt32(row, pidAt);
                    int port = ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF);     // Netzwerk-Bytefolge
                    if (pid <= 4 || pid == Environment.ProcessId || port < 1024 || found.ContainsKey(port)) continue;
                    string name;
                    try { using var p = Process.GetProcessById(pid); name = p.ProcessName; }
                    catch { continue; }                                            // inzwischen beendet
                    if (!s_system.Contains(name)) found[port] = new ListeningPort(port, pid, name);
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        return found.Values.OrderBy(p => p.Port).ToList();
    }

    /// <summary>Prozess beenden; false wenn es nicht geht (Rechte, schon weg).</summary>
    public static bool KillProcess(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            p.Kill();
            return p.WaitForExit(3000);
        }
        catch (Exception ex) { Log.Warn($"Prozess {pid} beenden: {ex.Message}"); return false; }
    }

    static long s_rxBytes = -1, s_rxAt;

    /// <summary>Empfangene Bytes pro Sekunde über alle aktiven Netzwerkadapter seit dem letzten Aufruf;
    /// null beim ersten Aufruf (erst die zweite Messung ergibt ein Tempo).</summary>
    public static double? DownloadRate()
    {
        long bytes = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                bytes += nic.GetIPStatistics().BytesReceived;
        long now = Environment.TickCount64;
        long prev = s_rxBytes, prevAt = s_rxAt;
        s_rxBytes = bytes; s_rxAt = now;
        if (prev < 0 || now <= prevAt) return null;
        return Math.Max(0, bytes - prev) * 1000.0 / (now - prevAt);
    }

    /// <summary>Tempo lesbar: „850 KB/s“, „2,4 MB/s“, „12 MB/s“.</summary>
    public static string FormatRate(double bytesPerSecond)
    {
        double kb = bytesPerSecond / 1024, mb = kb / 1024;
        return mb >= 10 ? $"{mb:0} MB/s" : mb >= 1 ? $"{mb:0.0} MB/s" : $"{Math.Max(1, kb):0} KB/s";
    }
}
