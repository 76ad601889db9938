/*
 * Watches for removable drives that appear or disappear, and for paired Bluetooth devices that
 * connect, disconnect or change battery level. It raises events for these on the UI dispatcher
 * queue. Volume watcher notifications only schedule a debounced rescan of the drive roots, which
 * is compared with the last known set. Bluetooth endpoint notifications fill a lock-guarded cache
 * of name, connection state, container and device class; once the first enumeration finishes or
 * six seconds pass, connection changes are reported and a battery watcher is started or stopped
 * for each device. EjectAsync separately locks, dismounts and ejects a volume through Win32 calls,
 * and Dispose stops the watchers.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Windows.Devices.Enumeration;

namespace Notch.Core;

internal sealed class DeviceEvents : IDisposable
{
    // Laufwerksbuchstaben an/ab: USB-Massenspeicher.
    private const string VolumeSelector =
        "System.Devices.InterfaceClassGuid:=\"{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}\" " +
        "AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";

    // Alle gekoppelten Bluetooth-Geräte; Verbindung und Akkustand kommen als Eigenschaften mit.
    private const string BluetoothSelector =
        "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\" " +
        "AND System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#True";
    /// <summary>
    /// Extra endpoint properties requested from the Bluetooth watcher, so that they appear in the
    /// Added and Updated property bags that OnBluetooth reads.
    /// </summary>
    private const string IsConnected = "System.Devices.Aep.IsConnected";
    private const string ContainerId = "System.Devices.Aep.ContainerId";
    // Gerätetyp aus der Bluetooth-Geräteklasse: Haupt- und Unterklasse.
    private const string CodMajor = "System.Devices.Aep.Bluetooth.Cod.Major";
    private const string CodMinor = "System.Devices.Aep.Bluetooth.Cod.Minor";
    // Akkustand (0–100 %).
    private const string BatteryKey = "{104EA319-6EE2-4701-BD47-8DDBF425BBE5} 2";

    /// <summary>
    /// Every public event is raised through TryEnqueue on this queue, so handlers run on its
    /// thread; the enqueue result is ignored.
    /// </summary>
    private readonly DispatcherQueue _ui;
    private readonly DeviceWatcher _volumes;
    private readonly DeviceWatcher _bluetooth;
    /// <summary>
    /// Stays false until the first enumeration completes, so the Added burst for volumes already
    /// present triggers no rescan.
    /// </summary>
    private bool _volumesReady;
    /// <summary>
    /// Set once by BluetoothReady. Before then OnBluetooth only fills the cache and reports no
    /// change, and removals are not reported.
    /// </summary>
    private bool _bluetoothReady;
    /// <summary>
    /// Last known set of removable roots, seeded at construction and replaced only when a rescan
    /// finds a difference.
    /// </summary>
    private HashSet<string> _drives;
    private int _scanGeneration; // jedes Ereignis verschiebt den Vollscan nach hinten

    public event Action<UsbDrive>? UsbArrived;
    public event Action<string>? UsbRemoved;
    public event Action<BluetoothDevice>? BluetoothChanged;
    public event Action<string, int>? BluetoothBattery; // Id, Akku %

    /// <summary>
    /// Keyed by endpoint id. Its lock also guards _cod.
    /// </summary>
    private readonly Dictionary<string, (string Name, bool Connected, Guid? Container)> _bt = new();
    /// <summary>
    /// Device class per endpoint id; Cod returns (0, 0) for an id with no entry.
    /// </summary>
    private readonly Dictionary<string, (int Major, int Minor)> _cod = new();
    /// <summary>
    /// A Level of -1 means nothing has been reported yet, so the first valid reading always raises
    /// BluetoothBattery.
    /// </summary>
    private readonly Dictionary<string, (DeviceWatcher Watcher, int Level)> _batteryWatchers = new();

    public DeviceEvents(DispatcherQueue ui)
    {
        _ui = ui;
        // Seeding with the drives already present means they are never reported as arrivals.
        _drives = RemovableRoots();

        try
        {
            _volumes = DeviceInformation.CreateWatcher(VolumeSelector);
            // Both Added and Removed only trigger the same rescan; the device information they
            // carry is not used.
            _volumes.Added += (_, _) => { if (_volumesReady) RescanDrivesSoon(); };
            _volumes.Removed += (_, _) => { if (_volumesReady) RescanDrivesSoon(); };
            _volumes.EnumerationCompleted += (_, _) =>
            {
                // Die Bestandsliste beim Start löst keinen Scan aus.
                _volumesReady = true;
            };
            _volumes.Start();
        }
        catch (Exception ex) { Log.Warn("USB-Beobachtung: " + ex.Message); }

        try
        {
            _bluetooth = DeviceInformation.CreateWatcher(BluetoothSelector,
                new[] { IsConnected, ContainerId, CodMajor, CodMinor },
                DeviceInformationKind.AssociationEndpoint);
            _bluetooth.Added += (_, d) => OnBluetooth(d.Id, d.Name, d.Properties);
            _bluetooth.Updated += (_, u) => OnBluetooth(u.Id, null, u.Properties);
            _bluetooth.Removed += (_, u) =>
            {
                (string Name, bool Connected, Guid? Container) gone;
                // Unknown ids are ignored. The lock covers only the removal, and the rest runs
                // outside it.
                lock (_bt) if (!_bt.Remove(u.Id, out gone)) return;
                StopBattery(u.Id);
                // Verbunden entkoppelt: als getrennt melden, sonst bleibt es in der Anzeige.
                if (!gone.Connected || !_bluetoothReady) return;
                // _cod keeps its entry after removal, so the device class is still available for
                // this final report.
                var (major, minor) = Cod(u.Id);
                _ui.TryEnqueue(() => BluetoothChanged?.Invoke(new BluetoothDevice(u.Id, gone.Name, false, null, false, major, minor)));
            };
            _bluetooth.EnumerationCompleted += (_, _) => BluetoothReady();
            // Fallback in case EnumerationCompleted is slow: whichever call to BluetoothReady
            // comes first does the work, and the flag makes the second return at once.
            _ = Task.Delay(6000).ContinueWith(_ => BluetoothReady(), TaskScheduler.Default);
            _bluetooth.Stopped += (w, _) => Log.Warn($"Bluetooth-Beobachtung beendet: {w.Status}");
            _bluetooth.Start();
        }
        catch (Exception ex) { Log.Warn("Bluetooth-Beobachtung: " + ex.Message); }
    }

    // USB-Ereignisse lösen nur einen späteren Vollscan aus. Sechs kurze
    // Versuche über ein paar Sekunden. Scheitert alles, bleibt die alte Menge.
    private void RescanDrivesSoon()
    {
        // Each volume event increments the counter, so an older pending loop sees a mismatch after
        // its next delay and stops, leaving only the newest scan running.
        var generation = Interlocked.Increment(ref _scanGeneration);
        _ = Task.Run(async () =>
        {
            // Checks run at 600 ms, then five more every 500 ms, so the whole run takes about 3.1
            // s.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                await Task.Delay(attempt == 0 ? 600 : 500);
                if (generation != _scanGeneration) return; // ein neueres Ereignis kommt nach
                var roots = RemovableRoots();
                // Example: with _drives {E:\} and roots {e:\, F:\}, arrived is [F:\] and gone is
                // empty, because the comparison ignores case.
                var arrived = roots.Except(_drives, StringComparer.OrdinalIgnoreCase).ToList();
                var gone = _drives.Except(roots, StringComparer.OrdinalIgnoreCase).ToList();
                // No difference yet, for instance a drive not yet ready, so the loop tries again;
                // after six unchanged tries it ends without raising anything.
                if (arrived.Count == 0 && gone.Count == 0) continue;

                // Die Menge wird nur bei einem erfolgreichen Scan ersetzt: sonst
                // wäre das Ereignis für immer verbraucht.
                _drives = roots;
                // Removals are queued before arrivals, and each lambda captures its own root.
                foreach (var root in gone)
                    _ui.TryEnqueue(() => UsbRemoved?.Invoke(root));
                foreach (var root in arrived)
                {
                    // A drive that cannot be described raises no arrival event.
                    var drive = Describe(root);
                    if (drive != null)
                        _ui.TryEnqueue(() => UsbArrived?.Invoke(drive));
                }
                return;
            }
        });
    }

    // Wurzelverzeichnisse aller bereiten Wechsellaufwerke.
    private static HashSet<string> RemovableRoots()
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Only drives that are Removable and ready are collected. An exception ends
            // enumeration and returns whatever was added before it.
            foreach (var drive in DriveInfo.GetDrives())
                if (drive.DriveType == DriveType.Removable && drive.IsReady)
                    roots.Add(drive.RootDirectory.FullName);
        }
        catch { }
        return roots;
    }

    private static UsbDrive? Describe(string root)
    {
        try
        {
            var info = new DriveInfo(root);
            if (!info.IsReady) return null; // Wechselmedium immer noch leer
            // A blank or missing label falls back to a fixed display name.
            var label = string.IsNullOrWhiteSpace(info.VolumeLabel) ? "USB-Stick" : info.VolumeLabel;
            return new UsbDrive(info.RootDirectory.FullName, label, info.TotalSize, info.AvailableFreeSpace);
        }
        catch { return null; }
    }

    /// <summary>
    /// Runs on the thread pool and returns false if the volume cannot be opened, locked within the
    /// retries, or dismounted; otherwise it returns the result of the eject request. It is unsafe
    /// because the address of a local byte is passed to the native call.
    /// </summary>
    public static unsafe Task<bool> EjectAsync(string root)
    {
        return Task.Run(() =>
        {
            // Turns a root such as "E:\" into the device path "\\.\E:".
            var handle = CreateFileW(@"\\.\" + root.TrimEnd('\\'),
                0xC0000000, 3, 0, 3, 0, 0); // GENERIC_READ | GENERIC_WRITE, Teilen, OPEN_EXISTING
            if (handle == new IntPtr(-1)) return false;
            try
            {
                FlushFileBuffers(handle);
                bool locked = false;
                // Up to ten lock attempts 200 ms apart, about two seconds, while other handles on
                // the volume close.
                for (int i = 0; i < 10 && !locked; i++)
                {
                    locked = DeviceIoControl(handle, 0x00090018,          // FSCTL_LOCK_VOLUME
                        0, 0, 0, 0, out _, 0);
                    if (!locked) Thread.Sleep(200);
                }
                if (!locked) return false;
                if (!DeviceIoControl(handle, 0x00090020, 0, 0, 0, 0, out _, 0)) return false; // Dismount
                byte allow = 0;                                                                  // Sperre lösen
                // The one-byte input 0 is passed by address. This call's result is not checked;
                // only the eject result decides.
                DeviceIoControl(handle, 0x002D4804, (IntPtr)(&allow), 1, 0, 0, out _, 0);
                return DeviceIoControl(handle, 0x002D4808, 0, 0, 0, 0, out _, 0);               // Auswurf
            }
            finally
            {
                // Runs on every path once the handle was opened, including the early false
                // returns.
                CloseHandle(handle);
            }
        });
    }

    /// <summary>
    /// Takes a snapshot of connected devices under the lock, then works outside it. Each connected
    /// device gets an initial BluetoothChanged with the fifth argument true, plus a battery
    /// watcher.
    /// </summary>
    private void BluetoothReady()
    {
        if (_bluetoothReady) return;
        _bluetoothReady = true;
        List<(string Id, string Name, Guid? Container)> paired;
        lock (_bt)
        {
            Log.Info($"Bluetooth: {_bt.Count} gekoppelt, {_bt.Values.Count(v => v.Connected)} verbunden");
            paired = _bt.Where(kv => kv.Value.Connected)
                .Select(kv => (kv.Key, kv.Value.Name, kv.Value.Container)).ToList();
        }
        foreach (var (id, name, container) in paired)
        {
            _ = Task.Run(async () =>
            {
                var battery = container is Guid g ? await ReadBatteryAsync(g, delay: false) : null; // schon verbunden
                var (major, minor) = Cod(id);
                _ui.TryEnqueue(() => BluetoothChanged?.Invoke(
                    new BluetoothDevice(id, name, true, battery, true, major, minor)));
            });
            if (container is Guid c) WatchBattery(id, c);
        }
    }

    /// <summary>
    /// Read under the _bt lock, because OnBluetooth writes _cod from watcher threads.
    /// </summary>
    private (int Major, int Minor) Cod(string id)
    {
        lock (_bt) return _cod.TryGetValue(id, out var c) ? c : (0, 0);
    }

    public (int Major, int Minor) ClassOf(string id) => Cod(id);

    // Alle gekoppelten Geräte (Id, Name).
    public IReadOnlyList<(string Id, string Name)> Paired
    {
        // Returns a copied list, so callers can enumerate it without holding the lock.
        get { lock (_bt) return _bt.Select(kv => (kv.Key, kv.Value.Name)).ToList(); }
    }

    // Der Akku hängt nicht am AssociationEndpoint, sondern an einem Gerät
    // desselben Behälters. Ein eigener Beobachter pro Gerät meldet Änderungen.
    private void WatchBattery(string id, Guid container)
    {
        // An id that already has a battery watcher is skipped.
        lock (_batteryWatchers) if (_batteryWatchers.ContainsKey(id)) return;
        try
        {
            // Matches every Device-kind entry in the endpoint's container and requests the battery
            // property from each.
            DeviceWatcher child = DeviceInformation.CreateWatcher(
                $"System.Devices.ContainerId:=\"{{{container}}}\"",
                new[] { BatteryKey },
                DeviceInformationKind.Device);
            child.Added += (_, d) => ReportBattery(id, d.Properties);
            child.Updated += (_, u) => ReportBattery(id, u.Properties);
            // Registered with level -1 before Start, so that ReportBattery finds the entry and
            // reports the first reading.
            lock (_batteryWatchers) _batteryWatchers[id] = (child, -1);
            child.Start();
        }
        catch (Exception ex) { Log.Warn("Bluetooth-Akku beobachten: " + ex.Message); }
    }

    private void ReportBattery(string id, IReadOnlyDictionary<string, object?> props)
    {
        // Only a byte value from 0 to 100 counts; a missing key or another type is ignored.
        if (!(props.TryGetValue(BatteryKey, out var v) && v is byte level && level <= 100)) return;
        lock (_batteryWatchers)
        {
            // Nothing is raised if the watcher was already removed or the level is unchanged. For
            // example, readings of 80 then 80 raise a single event.
            if (!_batteryWatchers.TryGetValue(id, out var w) || w.Level == level) return;
            _batteryWatchers[id] = (w.Watcher, level);
        }
        _ui.TryEnqueue(() => BluetoothBattery?.Invoke(id, level));
    }

    /// <summary>
    /// Removes the entry under the lock and stops the watcher outside it; errors from Stop are
    /// swallowed.
    /// </summary>
    private void StopBattery(string id)
    {
        DeviceWatcher? stale = null;
        lock (_batteryWatchers)
            if (_batteryWatchers.Remove(id, out var w)) stale = w.Watcher;
        try { stale?.Stop(); } catch { }
    }

    private void OnBluetooth(string id, string? name, IReadOnlyDictionary<string, object?> props)
    {
        // Null when the property bag lacks the flag, and the cached value is then kept.
        bool? connected = props.TryGetValue(IsConnected, out var c) && c is bool b ? b : null;
        if (props.TryGetValue(CodMajor, out var maj) && maj != null
            && props.TryGetValue(CodMinor, out var min) && min != null)
        {
            // A value that cannot be converted is ignored, leaving the previous class in place.
            try { lock (_bt) _cod[id] = (Convert.ToInt32(maj), Convert.ToInt32(min)); } catch { }
        }
        (string Name, bool Connected, Guid? Container) entry;
        bool changed;
        lock (_bt)
        {
            _bt.TryGetValue(id, out var prev);
            // Added supplies a name, and Updated passes null to keep the cached one. A device
            // first seen without a name gets a generic fallback.
            entry = (name ?? prev.Name ?? "Bluetooth-Gerät",
                connected ?? prev.Connected,
                props.TryGetValue(ContainerId, out var cg) && cg is Guid g ? g : prev.Container);
            // Reports a change only after readiness, for an id already cached, when the update
            // carries a connection flag that differs. Example: cached false, update true, so
            // changed is true.
            changed = _bluetoothReady && prev.Name != null && connected.HasValue && connected.Value != prev.Connected;
            _bt[id] = entry;
        }
        if (!changed) return; // Namensänderungen und Frühphase unterdrücken

        // Connecting starts the battery watcher and disconnecting stops it.
        if (entry.Connected && entry.Container is Guid container) WatchBattery(id, container);
        else StopBattery(id);

        _ = Task.Run(async () =>
        {
            // Battery is read only for a connected device with a known container, using the
            // default 1.5 s delay.
            int? battery = entry.Connected && entry.Container is Guid g
                ? await ReadBatteryAsync(g) : null;
            var (major, minor) = Cod(id);
            _ui.TryEnqueue(() => BluetoothChanged?.Invoke(
                new BluetoothDevice(id, entry.Name, entry.Connected, battery, false, major, minor)));
        });
    }

    // Die Geräte des Behälters liefern den Akku; der erste gültige Wert zählt.
    private static async Task<int?> ReadBatteryAsync(Guid container, bool delay = true)
    {
        try
        {
            if (delay) await Task.Delay(1500); // Bluetooth-Verbindung baut sich nach der Meldung noch auf
            // One-shot query over the container's devices. Any exception is logged and gives null.
            var found = await DeviceInformation.FindAllAsync(
                $"System.Devices.ContainerId:=\"{{{container}}}\"",
                new[] { BatteryKey },
                DeviceInformationKind.Device);
            foreach (var info in found)
                if (info.Properties.TryGetValue(BatteryKey, out var v) && v is byte level && level <= 100)
                    return level;
        }
        catch (Exception ex) { Log.Warn("Bluetooth-Akku: " + ex.Message); }
        return null;
    }

    /// <summary>
    /// Stops every watcher and ignores errors from Stop; the cached state is left as it is.
    /// </summary>
    public void Dispose()
    {
        try { _volumes?.Stop(); } catch { }
        try { _bluetooth?.Stop(); } catch { }
        lock (_batteryWatchers)
            foreach (var (_, (watcher, _)) in _batteryWatchers)
                try { watcher.Stop(); } catch { }
    }

    /// <summary>
    /// Win32 imports used only by EjectAsync.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(IntPtr h, uint code, IntPtr inBuf, int inSize,
        IntPtr outBuf, int outSize, out int returned, IntPtr overlapped);

    [DllImport("kernel32.dll")]
    private static extern bool FlushFileBuffers(IntPtr h);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);
}
