using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;

namespace Notch.Core;

/// <summary>
/// Webcam / microphone in use → Notch shows a discreet dot and says who had
/// it.
///
/// Implemented against the ConsentStore in the registry rather than the WinRT
/// MediaCapture camera/microphone state APIs. The store keeps
/// <c>LastUsedTimeStop = 0</c> while the device is held, and
/// <c>RegNotifyChangeKeyValue</c> makes this event-driven – no polling at all.
/// </summary>
internal sealed unsafe partial class PrivacyWatcher : IDisposable
{
    [LibraryImport("advapi32.dll")]
    private static partial int RegNotifyChangeKeyValue(
        nint hKey, [MarshalAs(UnmanagedType.Bool)] bool watchSubtree,
        uint filter, nint hEvent, [MarshalAs(UnmanagedType.Bool)] bool async);

    private const string Root = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

    private readonly DispatcherQueue _ui;
    private readonly Thread _thread;
    private readonly AutoResetEvent _wake = new(false);
    private volatile bool _stop;

    public bool Camera { get; private set; }
    public bool Microphone { get; private set; }
    public string? CameraApp { get; private set; }
    public string? MicApp { get; private set; }

    public event Action? Changed;

    public PrivacyWatcher(DispatcherQueue ui)
    {
        _ui = ui;
        // This is a background thread, so it does not keep the process alive, and Dispose only
        // signals it rather than joining.
        _thread = new Thread(Run) { IsBackground = true, Name = "Notch.Privacy", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    private void Run()
    {
        try
        {
            // A missing key stays null and is never armed, so the wait then only wakes for the
            // other device or for _wake.
            using var cam = Registry.CurrentUser.OpenSubKey(Root + "webcam");
            using var mic = Registry.CurrentUser.OpenSubKey(Root + "microphone");

            using var camEvent = new AutoResetEvent(false);
            using var micEvent = new AutoResetEvent(false);

            Scan();
            while (!_stop)
            {
                // An async notification fires once per registration, so both keys are re-armed on
                // every pass before waiting again.
                if (cam != null)
                    RegNotifyChangeKeyValue(cam.Handle.DangerousGetHandle(), true, 0x5, camEvent.SafeWaitHandle.DangerousGetHandle(), true);
                if (mic != null)
                    RegNotifyChangeKeyValue(mic.Handle.DangerousGetHandle(), true, 0x5, micEvent.SafeWaitHandle.DangerousGetHandle(), true);

                // _wake is part of the wait set so Dispose can end the wait without any registry
                // change.
                WaitHandle.WaitAny(new WaitHandle[] { camEvent, micEvent, _wake });
                if (_stop) break;

                // The store updates a moment after the device is grabbed.
                Thread.Sleep(150);
                Scan();
            }
        }
        catch (Exception ex) { Log.Warn("Datenschutz-Anzeige: " + ex.Message); }
    }

    private void Scan()
    {
        var (cam, camApp) = InUse("webcam");
        var (mic, micApp) = InUse("microphone");
        // Only a change in flags or app names is passed on to the UI.
        if (cam == Camera && mic == Microphone && camApp == CameraApp && micApp == MicApp) return;

        // These properties are written on the watcher thread, while Changed is raised on the UI
        // thread.
        Camera = cam; Microphone = mic; CameraApp = camApp; MicApp = micApp;

        _ui.TryEnqueue(() => Changed?.Invoke());
    }

    /// <summary>Who is holding the device, if anyone. Notch itself may hold it
    /// and never implicates itself.</summary>
    private static (bool InUse, string? App) InUse(string capability)
    {
        using var cap = Registry.CurrentUser.OpenSubKey(Root + capability);
        if (cap == null) return (false, null);

        // Only the file name is compared, because registry keys end in the executable name.
        var self = Path.GetFileName(Environment.ProcessPath ?? "Notch.exe");

        foreach (var (app, key) in Apps(cap))
        {
            // The using block below is skipped for this entry, so its key is disposed here.
            if (key.EndsWith(self, StringComparison.OrdinalIgnoreCase)) { app.Dispose(); continue; }
            using (app)
            {
                // A stop of 0 with a recorded start means the device is
                // in use right now. A later stop means it is free again.
                if (app.GetValue("LastUsedTimeStop") is long stop && stop == 0L &&
                    app.GetValue("LastUsedTimeStart") is long start && start > 0L)
                    return (true, Pretty(key));
            }
        }
        return (false, null);
    }

    /// <summary>NonPackaged lists one level deeper than packaged apps.</summary>
    private static IEnumerable<(RegistryKey App, string Key)> Apps(RegistryKey root)
    {
        foreach (var name in root.GetSubKeyNames())
        {
            // NonPackaged holds one subkey per executable path, so its children are listed in
            // place of the group itself.
            if (name == "NonPackaged")
            {
                using var np = root.OpenSubKey(name);
                if (np == null) continue;
                foreach (var path in np.GetSubKeyNames())
                    if (np.OpenSubKey(path) is { } k) yield return (k, path);
            }
            else if (root.OpenSubKey(name) is { } k)
                yield return (k, name);
        }
    }

    /// <summary>
    /// A key such as "C:#Tools#rec.exe" gives "rec", and a packaged "Vendor.Camera_xyz" gives
    /// "Camera".
    /// </summary>
    private static string? Pretty(string key)
    {
        // #-separated path ends in the file name.
        var path = key.Replace('#', '\\');
        var tail = Path.GetFileNameWithoutExtension(path);
        if (!string.IsNullOrEmpty(tail) && path.Contains('\\')) return tail;

        // Packaged apps are keyed by the package family name: drop the publisher id
        // and keep the last dotted part.
        return key.Split('_')[0].Split('.').LastOrDefault();
    }

    /// <summary>
    /// The thread exits at its next check of _stop after the wake.
    /// </summary>
    public void Dispose()
    {
        _stop = true;
        _wake.Set();
    }
}
