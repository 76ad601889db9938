/*
 * Fake OpenRGB SDK endpoint for a single client. ServeAsync is started by the constructor and
 * exposed as Finished; it reads 16-byte headers and payloads until the client disconnects and logs
 * every packet in Received. It replies only to protocol version (40), controller count (0) and
 * controller data (1). Device builds the data blob returned for each device index.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Notch.Tests;

/// <summary>
/// Kleiner OpenRGB-SDK-Server auf 127.0.0.1 für einen Client: beantwortet Protokollversion,
/// Geräteanzahl und Gerätedaten und merkt sich jedes Paket (Gerät, Kennung, Inhalt).
/// </summary>
internal sealed class OpenRgbTestServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly uint _protocol;
    private readonly byte[][] _devices;

    public List<(uint Device, uint Id, byte[] Payload)> Received { get; } = [];
    public Task Finished { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public OpenRgbTestServer(uint protocol, params byte[][] devices)
    {
        _protocol = protocol;
        _devices = devices;
        _listener.Start();
        Finished = ServeAsync();
    }

    private async Task ServeAsync()
    {
        using var client = await _listener.AcceptTcpClientAsync();
        var net = client.GetStream();
        // The header is little-endian: a magic at bytes 0–3 (not read here), the device index at
        // 4, the packet id at 8 and the payload length at 12.
        var header = new byte[16];
        while (true)
        {
            // ReadExactlyAsync throws EndOfStreamException when the client closes, and that is how
            // the loop and Finished end.
            try { await net.ReadExactlyAsync(header); }
            catch (EndOfStreamException) { return; }
            var device = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
            var id = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
            var payload = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12))];
            await net.ReadExactlyAsync(payload);
            Received.Add((device, id, payload));
            byte[]? reply = id switch
            {
                40 => U32(_protocol),
                0 => U32((uint)_devices.Length),
                1 => _devices[device],
                _ => null,
            };
            // Other packet ids are only recorded and get no answer.
            if (reply is null) continue;
            var h = new byte[16];
            "ORGB"u8.CopyTo(h);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(4), device);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(8), id);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(12), (uint)reply.Length);
            // Header and payload go out in one write, echoing the request's device and id.
            await net.WriteAsync(h.Concat(reply).ToArray());
        }
    }

    /// <summary>Gerätedaten wie ab Protokoll 3, mit einer Zone und den Modi (Name, Flags, ColorsMin, ColorsMax).</summary>
    public static byte[] Device(string name, ushort leds, params (string Name, uint Flags, uint ColorsMin, uint ColorsMax)[] modes)
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // A string is a ushort length that counts the trailing NUL, then its UTF-8 bytes: "Zone"
        // has length 5 and is followed by Z, o, n, e, 0.
        void Str(string s) { var b = Encoding.UTF8.GetBytes(s + "\0"); w.Write((ushort)b.Length); w.Write(b); }
        w.Write(0u);                                        // Größe
        w.Write(0);                                         // Typ
        Str(name);
        foreach (var s in new[] { "Hersteller", "Beschreibung", "1.0", "SN", "USB" }) Str(s);
        w.Write((ushort)modes.Length);
        w.Write(0);                                         // aktiver Modus
        foreach (var (mode, flags, colorsMin, colorsMax) in modes)
        {
            Str(mode);
            w.Write(1);                                     // Wert
            // After the value come the mode fields: flags first, colorsMin and colorsMax sixth and
            // seventh, and the rest fixed. Then come colorsMin colour slots of four zero bytes
            // each, so Static with a minimum of 1 carries one colour.
            foreach (var u in new[] { flags, 0u, 0u, 0u, 100u, colorsMin, colorsMax, 0u, 50u, 0u, 0u }) w.Write(u);
            w.Write((ushort)colorsMin);
            for (var i = 0; i < colorsMin; i++) w.Write(0u);
        }
        w.Write((ushort)1);                                 // eine Zone
        Str("Zone");
        w.Write(0);
        foreach (var u in new uint[] { leds, leds, leds }) w.Write(u);
        w.Write((ushort)0);                                 // keine Matrix
        w.Write(leds);
        return ms.ToArray();
    }

    private static byte[] U32(uint v) => BitConverter.GetBytes(v);

    public void Dispose() => _listener.Stop();
}
