using System.Diagnostics;
using Notch.Core;

namespace Notch.Media;

/// <summary>Ein Wiedergabegerät: Kennung, Anzeigename, ob es die Standardausgabe ist.</summary>
internal sealed record AudioDevice(string Id, string Name, bool IsDefault);

/// <summary>Eine App mit Ton auf der Standardausgabe: Prozess, Name, Lautstärke 0–1, stumm.</summary>
internal sealed record AudioApp(int Pid, string Name, float Volume, bool Muted);

/// <summary>
/// Mixer wie in Windows: Ausgabegeräte und Standardausgabe wählen, Lautstärke und Stumm je App
/// (alle Audiositzungen eines Prozesses zusammen).
/// </summary>
internal static class AudioMixer
{
    private static Guid s_self = Guid.NewGuid();
    private const int SessionExpired = 2;

    public static List<AudioDevice> Outputs()
    {
        try
        {
            var devices = CoreAudio.Enumerator();
            var current = CoreAudio.Default(devices, DataFlow.Render) is { } d ? CoreAudio.Id(d) : null;
            return CoreAudio.Active(devices, DataFlow.Render)
                .Select(x => (Id: CoreAudio.Id(x), Name: CoreAudio.Name(x)))
                .Select(x => new AudioDevice(x.Id, x.Name, x.Id == current))
                .ToList();
        }
        catch (Exception ex) { Log.Warn("Ausgabegeräte: " + ex.Message); return []; }
    }

    /// <summary>Macht das Gerät zur Standardausgabe für alle Rollen; true, wenn Windows es übernommen hat.</summary>
    public static bool SetDefaultOutput(string id)
    {
        try
        {
            var policy = (IPolicyConfig)new PolicyConfigCom();
            var ok = true;
            foreach (var role in new[] { Role.Console, Role.Multimedia, Role.Communications })
                ok &= policy.SetDefaultEndpoint(id, role) >= 0;
            return ok;
        }
        catch (Exception ex) { Log.Warn("Ausgabe setzen: " + ex.Message); return false; }
    }

    /// <summary>Apps mit Audiositzung auf der Standardausgabe, je Prozess einmal (0 = Systemklänge).</summary>
    public static List<AudioApp> Apps()
    {
        var apps = new List<AudioApp>();
        try
        {
            foreach (var group in Sessions().GroupBy(s => s.Pid))
            {
                var volume = group.First().Volume;
                volume.GetMasterVolume(out var level);
                volume.GetMute(out var muted);
                if (NameOf(group.Key) is { } name) apps.Add(new AudioApp(group.Key, name, level, muted));
            }
        }
        catch (Exception ex) { Log.Warn("Apps im Mixer: " + ex.Message); }
        return apps;
    }

    public static void SetAppVolume(int pid, float volume)
    {
        try
        {
            foreach (var s in Sessions().Where(s => s.Pid == pid))
                s.Volume.SetMasterVolume(Math.Clamp(volume, 0f, 1f), ref s_self);
        }
        catch (Exception ex) { Log.Warn("App-Lautstärke: " + ex.Message); }
    }

    public static void SetAppMute(int pid, bool mute)
    {
        try
        {
            foreach (var s in Sessions().Where(s => s.Pid == pid))
                s.Volume.SetMute(mute, ref s_self);
        }
        catch (Exception ex) { Log.Warn("App stumm: " + ex.Message); }
    }

    /// <summary>Die noch lebenden Sitzungen der Standardausgabe.</summary>
    private static List<(int Pid, ISimpleAudioVolume Volume)> Sessions()
    {
        var list = new List<(int, ISimpleAudioVolume)>();
        if (CoreAudio.Default(CoreAudio.Enumerator(), DataFlow.Render) is not { } device) return list;
        CoreAudio.Activate<IAudioSessionManager2>(device).GetSessionEnumerator(out var sessions);
        sessions.GetCount(out var count);
        for (var i = 0; i < count; i++)
        {
            sessions.GetSession(i, out var session);
            var control = (IAudioSessionControl2)session;
            control.GetState(out var state);
            if (state == SessionExpired) continue;
            control.GetProcessId(out var pid);
            list.Add(((int)pid, (ISimpleAudioVolume)session));
        }
        return list;
    }

    /// <summary>Lesbarer Name des Prozesses (Dateibeschreibung, sonst Prozessname); null, wenn er schon weg ist.</summary>
    private static string? NameOf(int pid)
    {
        if (pid == 0) return "Systemklänge";
        try
        {
            using var p = Process.GetProcessById(pid);
            string? description = null;
            try { description = p.MainModule?.FileVersionInfo.FileDescription; } catch { }   // geschützte Prozesse
            return string.IsNullOrWhiteSpace(description) ? p.ProcessName : description;
        }
        catch (ArgumentException) { return null; }
    }
}
