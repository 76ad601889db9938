using System.Runtime.CompilerServices;
using Xunit;

// Die Tests teilen Datenordner, Ports und HOME: nacheinander laufen lassen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Notch.Tests;

/// <summary>Legt vor jedem Test den Datenordner (NOTCH_DATA) in einen frischen Temp-Ordner; Log.Dir liest ihn einmal.</summary>
internal static class TestData
{
    /// <summary>
    /// The process id in the name keeps concurrent test runs out of each other's folder.
    /// </summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "notch-tests-" + Environment.ProcessId);

    /// <summary>
    /// A module initializer runs before any code of this assembly, and so before anything reads
    /// NOTCH_DATA.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("NOTCH_DATA", Dir);
    }
}
