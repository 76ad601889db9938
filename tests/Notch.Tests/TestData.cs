using System.Runtime.CompilerServices;

namespace Notch.Tests;

/// <summary>Legt vor jedem Test den Datenordner (NOTCH_DATA) in einen frischen Temp-Ordner; Log.Dir liest ihn einmal.</summary>
internal static class TestData
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "notch-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("NOTCH_DATA", Dir);
    }
}
