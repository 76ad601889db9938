using System.Runtime.InteropServices;
using Notch.Core;

namespace Notch.Media;

/// <summary>
/// Systemlautstärke der Standardausgabe (Core Audio): lesen, setzen, stumm schalten, und melden,
/// wenn sie außerhalb der Notch geändert wurde (Tastatur, Laptop-Tasten, Windows-Regler).
/// Eigene Änderungen tragen eine eigene Kennung und werden deshalb nicht zurückgemeldet.
/// Dazu die Mikrofone: alle zusammen stumm oder an.
/// </summary>
internal sealed class VolumeService
{
    private static Guid s_self = Guid.NewGuid();

    private readonly IMMDeviceEnumerator? _devices;
    private readonly object _gate = new();
    private IAudioEndpointVolume? _endpoint;
    private string? _endpointId;
    private bool _watching;
    private Callback? _callback;
    private DefaultFollower? _follower;     // hält den COM-Rückruf am Leben

    /// <summary>Lautstärke außerhalb der Notch geändert: (stumm, Pegel 0–1), auf einem Audio-Thread.</summary>
    public event Action<bool, float>? ChangedExternally;

    public VolumeService()
    {
        try { _devices = CoreAudio.Enumerator(); }
        catch (Exception ex) { Log.Warn("Lautstärke: " + ex.Message); }
    }

    /// <summary>Pegel 0–1, oder -1 ohne Ausgabegerät.</summary>
    public float Get()
    {
        try
        {
            if (Endpoint() is not { } e) return -1;
            e.GetMasterVolumeLevelScalar(out var level);
            return level;
        }
        catch (Exception) { return -1; }
    }

    public void Set(float level)
    {
        try { Endpoint()?.SetMasterVolumeLevelScalar(Math.Clamp(level, 0f, 1f), ref s_self); }
        catch (Exception ex) { Log.Warn("Lautstärke setzen: " + ex.Message); }
    }

    public bool IsMuted()
    {
        try
        {
            if (Endpoint() is not { } e) return false;
            e.GetMute(out var muted);
            return muted;
        }
        catch (Exception) { return false; }
    }

    public void SetMute(bool mute)
    {
        try { Endpoint()?.SetMute(mute, ref s_self); }
        catch (Exception ex) { Log.Warn("Stumm schalten: " + ex.Message); }
    }

    /// <summary>Ab jetzt Änderungen von außen melden, auch nach einem Wechsel der Standardausgabe.</summary>
    public void Watch()
    {
        if (_devices is null) return;
        try
        {
            lock (_gate) _watching = true;
            _follower ??= new DefaultFollower(this);
            _devices.RegisterEndpointNotificationCallback(_follower);
            Endpoint();
        }
        catch (Exception ex) { Log.Warn("Lautstärke beobachten: " + ex.Message); }
    }

    /// <summary>Die Lautstärke der aktuellen Standardausgabe; wechselt sie, zieht die Beobachtung mit.</summary>
    private IAudioEndpointVolume? Endpoint()
    {
        if (_devices is null || CoreAudio.Default(_devices, DataFlow.Render) is not { } device) return null;
        var id = CoreAudio.Id(device);
        lock (_gate)
        {
            if (id == _endpointId && _endpoint is not null) return _endpoint;
            if (_callback is not null)
            {
                try { _endpoint?.UnregisterControlChangeNotify(_callback); } catch (COMException) { }
                _callback = null;
            }
            _endpoint = CoreAudio.Activate<IAudioEndpointVolume>(device);
            _endpointId = id;
            if (_watching)
            {
                _callback = new Callback(this);
                _endpoint.RegisterControlChangeNotify(_callback);
            }
            return _endpoint;
        }
    }

    /// <summary>Sind alle aktiven Mikrofone stumm? null, wenn keins angeschlossen ist.</summary>
    public static bool? MicsMuted()
    {
        try
        {
            var mics = CoreAudio.Active(CoreAudio.Enumerator(), DataFlow.Capture);
            if (mics.Count == 0) return null;
            return mics.All(m =>
            {
                CoreAudio.Activate<IAudioEndpointVolume>(m).GetMute(out var muted);
                return muted;
            });
        }
        catch (Exception ex) { Log.Warn("Mikrofone lesen: " + ex.Message); return null; }
    }

    /// <summary>Alle aktiven Mikrofone stumm schalten oder wieder an.</summary>
    public static void MuteMics(bool mute)
    {
        try
        {
            foreach (var m in CoreAudio.Active(CoreAudio.Enumerator(), DataFlow.Capture))
                CoreAudio.Activate<IAudioEndpointVolume>(m).SetMute(mute, ref s_self);
        }
        catch (Exception ex) { Log.Warn("Mikrofone schalten: " + ex.Message); }
    }

    /// <summary>Rückruf der Lautstärke: meldet nur, was nicht von uns kam.</summary>
    private sealed class Callback(VolumeService owner) : IAudioEndpointVolumeCallback
    {
        public int OnNotify(nint data)
        {
            try
            {
                var n = Marshal.PtrToStructure<VolumeNotification>(data);
                if (n.Context != s_self) owner.ChangedExternally?.Invoke(n.Muted != 0, n.Master);
            }
            catch (Exception ex) { Log.Warn("Lautstärke-Meldung: " + ex.Message); }
            return 0;
        }
    }

    /// <summary>Folgt der Standardausgabe; neu gebunden wird außerhalb des Rückrufs, wie Core Audio es verlangt.</summary>
    private sealed class DefaultFollower(VolumeService owner) : IMMNotificationClient
    {
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string? id)
        {
            if (flow == DataFlow.Render && role == Role.Multimedia)
                Task.Run(() =>
                {
                    try { owner.Endpoint(); }
                    catch (Exception ex) { Log.Warn("Lautstärke: Standardausgabe folgen: " + ex.Message); }
                });
        }

        public void OnDeviceStateChanged(string id, uint state) { }
        public void OnDeviceAdded(string id) { }
        public void OnDeviceRemoved(string id) { }
        public void OnPropertyValueChanged(string id, PropertyKey key) { }
    }
}
