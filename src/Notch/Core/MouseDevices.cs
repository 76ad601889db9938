using Microsoft.UI.Dispatching;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;

namespace Notch.Core;

/// <summary>
/// Angeschlossene Mäuse (HID-Maus, per USB oder Bluetooth), benannt nach ihrem Gerät („PRO WIRELESS“).
/// Meldet jede Maus, die nach dem Start angesteckt oder verbunden wird, auf dem UI-Thread – dann stellt die
/// Ansicht das gespeicherte Profil ein.
/// </summary>
internal sealed class MouseDevices
{
    const string ContainerIdKey = "System.Devices.ContainerId";

    /// <summary>Eine Maus ist dazugekommen (Name des Geräts).</summary>
    public event Action<string>? Connected;

    readonly DispatcherQueue _ui;
    /// <summary>
    /// Insertion order is what makes Current the most recently arrived mouse. Entries still waiting
    /// for their name are null and skipped.
    /// </summary>
    readonly OrderedDictionary<string, string?> _mice = [];    // Schnittstellen-Id → Gerätename (null, solange er gesucht wird), in Ankunftsreihenfolge
    DeviceWatcher? _watcher;
    bool _ready;

    public MouseDevices(DispatcherQueue ui) => _ui = ui;

    /// <summary>Die zuletzt verbundene Maus, null wenn keine.</summary>
    public string? Current { get { lock (_mice) return _mice.Values.LastOrDefault(n => n != null); } }

    public void Start()
    {
        try
        {
            _watcher = DeviceInformation.CreateWatcher(HidDevice.GetDeviceSelector(0x01, 0x02), [ContainerIdKey]);   // Generic Desktop / Mouse
            _watcher.Added += async (_, d) =>
            {
                // Read before the await, because EnumerationCompleted can set _ready while the
                // name is being looked up. A mouse present at start must not raise Connected.
                bool fresh = _ready;                         // vor dem Warten: beim Start vorhandene Mäuse sind nicht neu
                // Taking the slot now fixes the arrival order even if a later mouse's name
                // resolves first.
                lock (_mice) _mice[d.Id] = null;              // Platz in Ankunftsreihenfolge, Name folgt
                var name = await NameOf(d);
                lock (_mice) { if (!_mice.ContainsKey(d.Id)) return; _mice[d.Id] = name; }   // inzwischen abgezogen
                if (fresh) _ui.TryEnqueue(() => Connected?.Invoke(name));
            };
            _watcher.Removed += (_, u) => { lock (_mice) _mice.Remove(u.Id); };
            _watcher.EnumerationCompleted += (_, _) => _ready = true;
            _watcher.Start();
        }
        catch (Exception ex) { Log.Warn("Maus-Beobachtung: " + ex.Message); }
    }

    /// <summary>Name des Geräts (Container), nicht der Schnittstelle („HID-konforme Maus“).</summary>
    static async Task<string> NameOf(DeviceInformation d)
    {
        try
        {
            // The container id arrives as a Guid. Its default ToString has no braces, so they are
            // added for the id string.
            if (d.Properties.TryGetValue(ContainerIdKey, out var c) && c is Guid container)
            {
                var dev = await DeviceInformation.CreateFromIdAsync("{" + container + "}", null, DeviceInformationKind.DeviceContainer);
                if (!string.IsNullOrWhiteSpace(dev.Name)) return dev.Name;
            }
        }
        catch (Exception ex) { Log.Warn("Maus-Name: " + ex.Message); }
        // Falls back to the interface name whenever the container has no usable name or the lookup
        // failed.
        return d.Name;
    }
}
