/*
 * Keeps this device's LocalSend identity, an in-memory registry of peers keyed by certificate
 * fingerprint, and cached HTTP clients that pin a peer's self-signed certificate. The constructor
 * seeds the registry from the known devices saved in Settings, with LastSeen set so they stay
 * hidden until seen again. Start opens the server, starts discovery and probes those saved
 * devices. Unicast /info probes and the throttled /24 subnet scan feed Upsert, which refreshes a
 * device, saves changed ones to a capped list in Settings and raises DevicesChanged. The file also
 * defines the protocol message classes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Serialization.Metadata;
using Notch.Core;

namespace Notch.Transfer;

/// <summary>Discovery‑Verwaltung, Identität, bekannte Geräte.</summary>
internal sealed class LocalSendService : IDisposable
{
    /// <summary>
    /// Start hands this to Server.Start and keeps whatever port comes back, but the subnet scan
    /// only knocks on this port.
    /// </summary>
    public const int DefaultPort = 53317;

    /// <summary>Eigene Verbindungen mit NoDelay (ohne Nagle) und großen Puffern, je Gerät eigene: dessen Zertifikat muss
    /// den behaupteten Fingerabdruck haben (SHA-256, wie LocalSend ihn bildet); ohne Fingerabdruck gilt jedes.</summary>
    internal HttpClient Http(string? fingerprint) => Client(fingerprint, TimeSpan.FromSeconds(4), Timeout.InfiniteTimeSpan);
    /// <summary>
    /// A probe gets 900 ms to connect and 2 s per request, while Http has no overall limit so long
    /// transfers aren't cut off.
    /// </summary>
    internal HttpClient Probe(string? fingerprint) => Client(fingerprint, TimeSpan.FromMilliseconds(900), TimeSpan.FromSeconds(2));

    /// <summary>
    /// The key is the upper-cased fingerprint plus the connect timeout, so Http and Probe for the
    /// same peer get separate clients. A null fingerprint keys a client that accepts any
    /// certificate. Entries are never evicted; only Dispose releases them.
    /// </summary>
    private readonly ConcurrentDictionary<(string?, TimeSpan), HttpClient> _clients = new();

    /// <summary>
    /// Upper-casing lets "ab12…" and "AB12…" share one client; the certificate check itself
    /// compares case-insensitively.
    /// </summary>
    private HttpClient Client(string? fingerprint, TimeSpan connect, TimeSpan total) =>
        _clients.GetOrAdd((fingerprint?.ToUpperInvariant(), connect), _ => CreateClient(connect, total, fingerprint));

    /// <summary>
    /// The validation callback captures the fingerprint, which is why each fingerprint needs its
    /// own handler and client.
    /// </summary>
    private HttpClient CreateClient(TimeSpan connect, TimeSpan total, string? fingerprint)
    {
        var handler = new SocketsHttpHandler {
            ConnectTimeout = connect,
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
            AutomaticDecompression = DecompressionMethods.None,
            UseProxy = false,
            MaxConnectionsPerServer = 8,
            SslOptions = new SslClientAuthenticationOptions {
                // Selbst signiert wie bei LocalSend: keine PKI-Kette, nur der SHA-256 des Zertifikats zählt.
                RemoteCertificateValidationCallback = (_, cert, _, _) => fingerprint == null || cert != null && string.Equals(
                    Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())), fingerprint, StringComparison.OrdinalIgnoreCase),
                // Das eigene Zertifikat als Client-Zertifikat: daran erkennt ein Notch-Empfänger ein vertrautes Gerät.
                LocalCertificateSelectionCallback = (_, _, _, _, _) => Identity.Certificate,
            },
            ConnectCallback = async (ctx, ct) => {
                // 4 << 20 gives a 4 MiB send buffer and 1 << 20 a 1 MiB receive buffer, sized for
                // outgoing bulk data.
                var s = new Socket(SocketType.Stream, ProtocolType.Tcp) {
                    NoDelay = true, SendBufferSize = 4 << 20, ReceiveBufferSize = 1 << 20
                };
                // Once connected, the stream owns the socket and closes it on dispose. On a failed
                // connect nothing owns the socket yet, so it is disposed here before rethrowing.
                try { await s.ConnectAsync(ctx.DnsEndPoint, ct); return new NetworkStream(s, ownsSocket: true); }
                catch { s.Dispose(); throw; }
            },
        };
        // Timeout is per request: infinite for Http clients, 2 s for Probe clients.
        var h = new HttpClient(handler) { Timeout = total };
        h.DefaultRequestVersion = System.Net.HttpVersion.Version11;
        return h;
    }

    /// <summary>
    /// Holds DefaultPort until Start replaces it with the port the server actually bound.
    /// </summary>
    public int Port { get; private set; } = DefaultPort;
    public Identity Identity { get; }
    public Settings Settings { get; }

    public Discovery Discovery { get; }
    public Server Server { get; }
    public Sender Sender { get; }
    public ClipSync Clip { get; }

    /// <summary>
    /// Raised from Upsert only for new or changed devices, on the thread that called Upsert.
    /// </summary>
    public event Action? DevicesChanged;

    /// <summary>
    /// Keyed by fingerprint, compared case-insensitively, so one peer never appears twice because
    /// of hex casing.
    /// </summary>
    private readonly ConcurrentDictionary<string, Device> _devices =
        new(StringComparer.OrdinalIgnoreCase);

    public LocalSendService(Settings settings)
    {
        Settings = settings;
        // Identity is loaded before the subsystems receive this, because they may use it.
        Identity = Identity.LoadOrCreate();

        Discovery = new Discovery(this);
        Server = new Server(this);
        Sender = new Sender(this);
        Clip = new ClipSync(this);

        foreach (var k in settings.KnownDevices)
        {
            // The fingerprint is the dictionary key, so saved entries without one are skipped.
            if (k.Fingerprint.Length == 0) continue;
            // TryAdd keeps the first of any duplicates. Remember puts the newest entry at the
            // front, so the most recent record wins.
            _devices.TryAdd(k.Fingerprint, new Device {
                Fingerprint = k.Fingerprint, Alias = k.Alias, Ip = k.Ip, Port = k.Port,
                Protocol = k.Protocol, DeviceType = k.DeviceType, DeviceModel = k.DeviceModel,
                LastSeen = DateTime.MinValue,      // noch nicht online gesehen
            });
        }
    }

    /// <summary>
    /// The server starts first, so Port holds the bound port before discovery runs and before
    /// MyInfo is built.
    /// </summary>
    public void Start()
    {
        Port = Server.Start(DefaultPort);
        Discovery.Start();
        Log.Info($"LocalSend bereit: {Settings.DeviceName} :{Port} fp={Identity.Fingerprint[..12]}…");
        // Fire-and-forget: ProbeAsync catches its own failures, so an unreachable old device only
        // costs time.
        _ = RefreshKnownAsync();               // sofort: alte Geräte per /info ermitteln
    }

    // ----- Eigene Info ------------------------------------------------------

    public LsInfo MyInfo(bool forMulticast = false, bool announce = false) => new()
    {
        Alias = Settings.DeviceName,
        Version = "2.1",
        DeviceModel = "Windows",
        DeviceType = "desktop",
        Fingerprint = Identity.Fingerprint,
        Port = Port,
        Protocol = "https",
        Download = false,
        Announce = forMulticast ? announce : null,
        Announcement = forMulticast ? announce : null,
    };

    // ----- Geräteliste ------------------------------------------------------

    public IReadOnlyList<Device> Devices =>
        _devices.Values
            .Where(d => DateTime.UtcNow - d.LastSeen < TimeSpan.FromMinutes(3))
            .OrderByDescending(d => d.IsMobile)
            .ThenBy(d => d.Alias, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// A device counts as new if it is unknown or silent for more than three minutes, the same
    /// window Devices uses. Example: last seen four minutes ago gives isNew = true, so it is saved
    /// again and the event fires.
    /// </summary>
    public void Upsert(LsInfo info, string ip)
    {
        if (string.IsNullOrEmpty(info.Fingerprint)) return;
        if (string.Equals(info.Fingerprint, Identity.Fingerprint, StringComparison.OrdinalIgnoreCase)) return; // ich selbst

        var isNew = !_devices.TryGetValue(info.Fingerprint, out var d) ||
                    (DateTime.UtcNow - d.LastSeen) > TimeSpan.FromMinutes(3);
        // GetOrAdd makes concurrent callers for one new fingerprint share a single Device
        // instance.
        d ??= _devices.GetOrAdd(info.Fingerprint, fp => new Device { Fingerprint = fp });
        // Only a new device, an alias change or an IP change triggers saving; changes to port,
        // protocol or type alone do not.
        var changed = isNew || d.Alias != info.Alias || d.Ip != ip;

        d.Alias = string.IsNullOrWhiteSpace(info.Alias) ? "Unbekannt" : info.Alias;
        d.Ip = ip;
        // A missing or non-positive port keeps the previous value.
        if (info.Port is > 0) d.Port = info.Port.Value;
        if (!string.IsNullOrEmpty(info.Protocol)) d.Protocol = info.Protocol;
        d.DeviceType = info.DeviceType ?? d.DeviceType;
        d.DeviceModel = info.DeviceModel ?? d.DeviceModel;
        // Refreshed on every call, even when unchanged, so a device that keeps answering stays
        // inside the three-minute window.
        d.LastSeen = DateTime.UtcNow;

        if (changed) { Remember(d); DevicesChanged?.Invoke(); }
    }

    /// <summary>
    /// Moves the device to the front of the saved list and caps it at 12. With 13 entries,
    /// RemoveRange(12, 1) drops the oldest. The lock on Settings also guards the snapshot in
    /// RefreshKnownAsync.
    /// </summary>
    private void Remember(Device d)
    {
        lock (Settings)
        {
            Settings.KnownDevices.RemoveAll(k => string.Equals(k.Fingerprint, d.Fingerprint, StringComparison.OrdinalIgnoreCase));
            Settings.KnownDevices.Insert(0, new KnownDevice {
                Fingerprint = d.Fingerprint, Alias = d.Alias, Ip = d.Ip, Port = d.Port,
                Protocol = d.Protocol, DeviceType = d.DeviceType, DeviceModel = d.DeviceModel,
                LastSeen = DateTime.UtcNow,
            });
            if (Settings.KnownDevices.Count > 12) Settings.KnownDevices.RemoveRange(12, Settings.KnownDevices.Count - 12);
            Settings.Save();
        }
    }

    /// <summary>
    /// Unlike Devices, this also returns devices that have not been seen for over three minutes.
    /// </summary>
    public Device? Find(string fingerprint) =>
        _devices.TryGetValue(fingerprint, out var d) ? d : null;

    // ----- Unicast /info: WLAN‑AP, portable Hotspots, Gastnetze — Multicast
    //       und Subnetz‑Scan finden das Handy dort oft nicht. --------------

    public async Task<bool> ProbeAsync(string ip, int port, CancellationToken ct = default,
                                       string? preferredProtocol = null)
    {
        // Without an explicit hint, uses the protocol of a known device at the same IP and port.
        preferredProtocol ??= _devices.Values.FirstOrDefault(d => d.Ip == ip && d.Port == port)?.Protocol;
        // Only an exact "http" hint puts plain HTTP first; otherwise HTTPS is tried first.
        foreach (var proto in preferredProtocol == "http" ? new[] { "http", "https" } : new[] { "https", "http" })
        {
            try
            {
                // IPv6 literals contain colons and must be bracketed in a URL.
                var host = ip.Contains(':') ? "[" + ip + "]" : ip;
                var url = $"{proto}://{host}:{port}/api/localsend/v2/info?fingerprint={Identity.Fingerprint}";
                // The first fetch accepts any certificate to learn the claimed fingerprint. The
                // second, through a client pinned to it, fails the handshake if the certificate
                // doesn't match, and the catch moves on to the next protocol. Plain HTTP has no
                // such check.
                var info = await Probe(null).GetFromJsonAsync(url, LsJson.Default.LsInfo, ct);
                // HTTPS: die Angaben zählen nur, wenn das Zertifikat zum behaupteten Fingerabdruck passt.
                if (info is not null && proto == "https") info = await Probe(info.Fingerprint).GetFromJsonAsync(url, LsJson.Default.LsInfo, ct);
                if (info is null) continue;
                // Fills a missing protocol or port from what actually answered, before Upsert
                // stores them.
                info.Protocol ??= proto;
                info.Port ??= port;
                Upsert(info, ip);
                return true;
            }
            catch { }
        }
        // False when both protocols threw or returned no body, including on cancellation.
        return false;
    }

    /// <summary>Alle bekannten Geräte unicast per /info prüfen.</summary>
    public async Task RefreshKnownAsync()
    {
        List<KnownDevice> known;
        // Copied under the lock because Remember can reorder the list while these probes run.
        lock (Settings) known = Settings.KnownDevices.ToList();
        // Saved devices with an empty IP are skipped; all other probes run in parallel.
        await Task.WhenAll(known.Where(k => k.Ip.Length > 0).Select(k => ProbeAsync(k.Ip, k.Port)));
    }

    // ----- Subnetz‑Scan als Fallback (z. B. wenn UDP blockiert ist) ----------
    // Erst den TCP‑Verbindungsaufbau prüfen, nur offene Ports per /info abfragen.

    private long _lastScan;

    public async Task ScanSubnetsAsync(CancellationToken ct = default)
    {
        // Returns at once if the last scan started less than 20,000 ms ago.
        if (Environment.TickCount64 - Interlocked.Read(ref _lastScan) < 20_000) return;
        Interlocked.Exchange(ref _lastScan, Environment.TickCount64);

        var targets = new List<string>();
        foreach (var (ip, mask) in LocalIPv4())
        {
            var bytes = ip.GetAddressBytes();
            if (mask.GetAddressBytes()[2] != 255) continue;   // nur gängige /24-Netze
            for (var host = 1; host < 255; host++)
                if (host != bytes[3]) targets.Add($"{bytes[0]}.{bytes[1]}.{bytes[2]}.{host}");
        }

        // At most 48 connection attempts run at the same time.
        using var gate = new SemaphoreSlim(48);
        var tasks = targets.Select(async ip => {
            await gate.WaitAsync(ct);
            try {
                // A cheap 350 ms TCP connect filters out hosts before the slower two-step /info
                // probe.
                if (await TcpOpenAsync(ip, DefaultPort, 350, ct))
                    await ProbeAsync(ip, DefaultPort, ct);
            } catch { } finally { gate.Release(); }
        });
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// A linked token source adds the timeout to the caller's token. Any failure, including the
    /// timeout, returns false, and the using closes the socket.
    /// </summary>
    private static async Task<bool> TcpOpenAsync(string ip, int port, int timeoutMs, CancellationToken ct)
    {
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        try { await s.ConnectAsync(IPAddress.Parse(ip), port, cts.Token); return true; }
        catch { return false; }
    }

    /// <summary>Aktive LAN‑IPv4‑Adressen inkl. Netzmaske (ohne Loopback/VPN/virtuelle Adapter).</summary>
    public static IEnumerable<(IPAddress ip, IPAddress mask)> LocalIPv4()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            // The filter is a substring match on the lower-cased description plus name, so any
            // adapter whose text contains these words is dropped.
            var name = (nic.Description + " " + nic.Name).ToLowerInvariant();
            if (name.Contains("virtual") || name.Contains("hyper-v") || name.Contains("vmware") ||
                name.Contains("vethernet") || name.Contains("wsl") || name.Contains("vpn") ||
                name.Contains("tap-") || name.Contains("bluetooth")) continue;
            foreach (var a in nic.GetIPProperties().UnicastAddresses)
            {
                if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                // Also drops 169.254.x.x link-local addresses, which a network without DHCP
                // assigns.
                if (IPAddress.IsLoopback(a.Address) || a.Address.ToString().StartsWith("169.254.")) continue;
                yield return (a.Address, a.IPv4Mask);
            }
        }
    }

    /// <summary>
    /// Serializes eagerly to UTF-8 bytes and sets only the media type, with no charset parameter.
    /// </summary>
    internal static HttpContent Json<T>(T value, JsonTypeInfo<T> type) =>
        new ByteArrayContent(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, type))
        { Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") } };

    public void Dispose()
    {
        Discovery.Dispose();
        Server.Dispose();
        // Releases every cached client and, through it, its handler and pooled connections.
        foreach (var c in _clients.Values) c.Dispose();
    }
}

// ----- LocalSend v2‑Protokoll-Nachrichten ----------------------------------

public sealed class LsInfo
{
    public string Alias { get; set; } = "";
    public string Version { get; set; } = "2.1";
    public string? DeviceModel { get; set; }
    public string? DeviceType { get; set; }
    public string Fingerprint { get; set; } = "";
    /// <summary>
    /// Port and Protocol are nullable so an absent value can be told apart. Upsert ignores a null
    /// or non-positive port, and ProbeAsync fills both when missing.
    /// </summary>
    public int? Port { get; set; }
    public string? Protocol { get; set; }
    public bool? Download { get; set; }
    public bool? Announce { get; set; }        // Benennung v2.0
    public bool? Announcement { get; set; }    // Benennung v2.1
}

public sealed class LsFile
{
    public string Id { get; set; } = "";
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public string FileType { get; set; } = "application/octet-stream";
    public string? Sha256 { get; set; }
    public string? Preview { get; set; }
    public LsFileMetadata? Metadata { get; set; }
}

public sealed class LsFileMetadata
{
    public string? Modified { get; set; }
    public string? Accessed { get; set; }
}

public sealed class LsPrepareRequest
{
    public LsInfo Info { get; set; } = new();
    /// <summary>
    /// Both properties start empty, so a message without them deserializes to empty objects rather
    /// than null.
    /// </summary>
    public Dictionary<string, LsFile> Files { get; set; } = [];
}

public sealed class LsPrepareResponse
{
    public string SessionId { get; set; } = "";
    public Dictionary<string, string> Files { get; set; } = [];
}
