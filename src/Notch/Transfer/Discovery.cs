using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Notch.Core;

namespace Notch.Transfer;

/// <summary>
/// LocalSend-Multicast auf 224.0.0.167:53317: lauscht auf Ankündigungen anderer Geräte, antwortet
/// ihnen per <c>/register</c> (sonst per Multicast ohne <c>announce</c>) und kündigt sich selbst an.
/// </summary>
internal sealed class Discovery(LocalSendService svc) : IDisposable
{
    private static readonly IPAddress Group = IPAddress.Parse("224.0.0.167");
    private readonly CancellationTokenSource _cts = new();
    private UdpClient? _udp;

    public void Start()
    {
        UdpClient? udp = null;
        try
        {
            udp = new UdpClient(AddressFamily.InterNetwork);
            // ReuseAddress must be set before Bind so the port can be shared with another program
            // listening on it.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, LocalSendService.DefaultPort));
            // Auf jeder LAN-Schnittstelle beitreten, sonst hört Windows nur auf der Standardroute.
            var joined = false;
            foreach (var (ip, _) in LocalSendService.LocalIPv4())
                try { udp.JoinMulticastGroup(Group, ip); joined = true; } catch { }
            // With no interface joined, fall back to the system's default interface.
            if (!joined) udp.JoinMulticastGroup(Group);
            _udp = udp;
            // The loop is not awaited and ends through _cts or disposal.
            _ = ListenAsync(udp, _cts.Token);
        }
        catch (Exception ex) { udp?.Dispose(); Log.Warn("Multicast lauschen: " + ex.Message); }
    }

    private async Task ListenAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync(ct); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { break; }
            catch (SocketException) { continue; }

            LsInfo? info;
            try { info = JsonSerializer.Deserialize(r.Buffer, LsJson.Default.LsInfo); }
            catch { continue; }
            // The comparison ignores case, so the device's own multicast echo is recognised.
            if (info == null || string.Equals(info.Fingerprint, svc.Identity.Fingerprint, StringComparison.OrdinalIgnoreCase))
                continue;   // das eigene Echo

            var ip = r.RemoteEndPoint.Address.ToString();
            // Defaults fill in fields that minimal announcements omit, before the device is
            // stored.
            info.Port ??= LocalSendService.DefaultPort;
            info.Protocol ??= "https";
            svc.Upsert(info, ip);
            // Both flag spellings trigger a reply. The reply is not awaited, so receiving
            // continues.
            if (info.Announce == true || info.Announcement == true) _ = AnswerAsync(info, ip);
        }
    }

    /// <summary>Antwort auf eine Ankündigung: per HTTP an <c>/register</c>, klappt das nicht, per Multicast.</summary>
    private async Task AnswerAsync(LsInfo to, string ip)
    {
        try
        {
            using var r = await svc.Probe(to.Fingerprint).PostAsync($"{to.Protocol}://{ip}:{to.Port}/api/localsend/v2/register",
                LocalSendService.Json(svc.MyInfo(), LsJson.Default.LsInfo));
            if (r.IsSuccessStatusCode) return;
        }
        catch { }
        // Multicast fallback, sent as a reply without announce (per the class summary), so
        // receivers do not answer again.
        await SendAsync(svc.MyInfo(true, false));
    }

    /// <summary>Kündigt dieses Gerät an – wie LocalSend dreimal, weil UDP verloren gehen kann.</summary>
    public async Task AnnounceBurstAsync()
    {
        // The delays add up, so sends go out at about 0.1 s, 0.6 s and 2.6 s.
        foreach (var wait in new[] { 100, 500, 2000 })
        {
            await Task.Delay(wait);
            await SendAsync(svc.MyInfo(true, true));
        }
    }

    private static async Task SendAsync(LsInfo info)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(info, LsJson.Default.LsInfo);
        var target = new IPEndPoint(Group, LocalSendService.DefaultPort);
        var sources = LocalSendService.LocalIPv4().Select(a => a.ip).ToList();
        // With no LAN address, send once via the default route.
        if (sources.Count == 0) sources.Add(IPAddress.Any);
        foreach (var src in sources)   // über jede LAN-Schnittstelle
        {
            try
            {
                // Each socket is bound to one source address, so every send leaves through that
                // interface.
                using var udp = new UdpClient(new IPEndPoint(src, 0));
                if (!src.Equals(IPAddress.Any))
                    udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, src.GetAddressBytes());
                await udp.SendAsync(data, target);
            }
            catch (Exception ex) { Log.Warn($"Multicast über {src}: {ex.Message}"); }
        }
    }

    public void Dispose()
    {
        // Cancel first, so the receive loop treats the following disposal as shutdown rather than
        // an error.
        _cts.Cancel();
        _udp?.Dispose();
    }
}
