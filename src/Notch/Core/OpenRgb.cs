/*
 * Talks to a local OpenRGB server over TCP to list its devices with their modes and to set one
 * uniform color on a device. ConnectAsync opens the socket, negotiates the protocol version and
 * sends a client name. It also sets the stream that every other call uses, so the other methods
 * need an instance it returned. Every packet starts with a 16-byte little-endian header made of
 * the magic "ORGB", a device index, a packet id and the payload length. DevicesAsync sends
 * requests with SendAsync and waits for the reply with the same id through ReceiveAsync.
 * ParseDevice decodes the controller data with Reader, and ModeBlock builds the outgoing mode
 * payload; which fields either one includes depends on Protocol.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace Notch.Core;

/// <summary>Ein LED-Modus wie <c>openrgb_mode</c> aus device.hpp.</summary>
public sealed record RgbMode(
    int Index,
    string Name,
    int Value,
    uint Flags,
    uint SpeedMin, uint SpeedMax,
    uint BrightnessMin, uint BrightnessMax,
    uint ColorsMin, uint ColorsMax,
    uint Speed, uint Brightness, uint Direction, uint ColorMode,
    uint[] Colors)
{
    /// <summary>
    /// Bit masks tested by Has against the Flags value the server sent for the mode.
    /// </summary>
    public const uint PerLedColor = 32u;
    public const uint ModeSpecificColor = 64u;
    public const uint ManualSave = 256u;
    public const uint AutomaticSave = 512u;

    /// <summary>
    /// True if any bit of flag is set; for example Flags 96 has both PerLedColor (32) and
    /// ModeSpecificColor (64).
    /// </summary>
    public bool Has(uint flag) => (Flags & flag) != 0;
}

/// <summary>Ein Gerät wie <c>RGBController</c> beim Server: Nummer, Typ, Name, Beschreibung, aktiver Modus, Modi und LED-Zahl.</summary>
public sealed record RgbDevice(int Index, int Type, string Name, string Description, int ActiveMode, List<RgbMode> Modes, int LedCount);

/// <summary>Minimaler OpenRGB-Client: alle Geräte samt Modi lesen und eine einheitliche Farbe setzen.</summary>
public sealed class OpenRgb : IDisposable
{
    public const int DefaultPort = 6742;

    /// <summary>Höchste Protokollversion, die wir sprechen.</summary>
    public const int MaxProtocol = 4;

    /// <summary>
    /// Values for the id field of the header; ReceiveAsync matches replies to Count, ControllerData
    /// and ProtocolVersion by this id.
    /// </summary>
    const uint Count = 0, ControllerData = 1;
    const uint ProtocolVersion = 40, ClientName = 50;
    const uint UpdateLeds = 1050, UpdateMode = 1101, SaveMode = 1102;

    /// <summary>
    /// NoDelay turns off Nagle's algorithm, so each small header and payload write goes out without
    /// waiting to be coalesced.
    /// </summary>
    readonly TcpClient _tcp = new() { NoDelay = true };
    NetworkStream? _net;

    /// <summary>
    /// The server's reply capped at MaxProtocol, or 0 if no usable reply came; both ParseDevice and
    /// ModeBlock branch on it.
    /// </summary>
    public uint Protocol { get; private set; }

    /// <summary>null, wenn der Server nicht läuft.</summary>
    public static async Task<OpenRgb?> ConnectAsync(int port = DefaultPort, int timeoutMs = 800)
    {
        var c = new OpenRgb();
        try
        {
            // This token only bounds the TCP connect; the replies that follow use the timers in
            // ReceiveAsync.
            using var cts = new CancellationTokenSource(timeoutMs);
            await c._tcp.ConnectAsync("127.0.0.1", port, cts.Token);
            c._net = c._tcp.GetStream();
            c._net.WriteTimeout = c._net.ReadTimeout = 3000;
            await c.SendAsync(0, ProtocolVersion, U32(MaxProtocol));
            // Waits only 600 ms. A null reply or one shorter than 4 bytes leaves Protocol at 0; a
            // reply of 5 becomes 4, and a reply of 3 stays 3.
            var reply = await c.ReceiveAsync(ProtocolVersion, 600);
            c.Protocol = reply?.Length >= 4 ? Math.Min((uint)MaxProtocol, BinaryPrimitives.ReadUInt32LittleEndian(reply)) : 0;
            // The name is sent NUL-terminated, and no reply is awaited.
            await c.SendAsync(0, ClientName, Encoding.ASCII.GetBytes("Notch\0"));
            return c;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or IOException)
        {
            // Refused connection, timeout and stream errors all end here, including the
            // IOException that ReceiveAsync throws on a wrong magic.
            c.Dispose();
            return null;
        }
    }

    public async Task<List<RgbDevice>> DevicesAsync()
    {
        await SendAsync(0, Count, Array.Empty<byte>());
        var r = await ReceiveAsync(Count) ?? throw new IOException("OpenRGB antwortet nicht");
        // The Count reply holds the number of controllers as one little-endian u32.
        var n = BinaryPrimitives.ReadUInt32LittleEndian(r);
        var devs = new List<RgbDevice>();
        for (var i = 0; i < n; i++)
        {
            // The device index goes in the header; the payload tells the server which protocol
            // layout to use, and it is empty at protocol 0.
            await SendAsync((uint)i, ControllerData, Protocol > 0 ? U32(Protocol) : Array.Empty<byte>());
            var data = await ReceiveAsync(ControllerData) ?? throw new IOException("Gerätedaten fehlen");
            // i is the server's controller index, which SetColorAsync later sends back as d.Index.
            devs.Add(ParseDevice(i, data, Protocol));
        }
        return devs;
    }

    /// <summary>Setzt eine einheitliche Farbe: erst der Modus, dann bei Bedarf jede LED einzeln.
    /// Liefert, ob und wie die Farbe gespeichert wird.</summary>
    public async Task<RgbSaved> SetColorAsync(RgbDevice d, byte r, byte g, byte b)
    {
        // Packs the color as 0x00BBGGRR; for example r=255, g=128, b=0 gives 0x000080FF, which
        // goes on the wire as FF 80 00 00.
        var color = (uint)r | ((uint)g << 8) | ((uint)b << 16);
        var mode = PickMode(d) ?? throw new InvalidOperationException(d.Name + " kennt keine feste Farbe");

        // Einheitlich, wenn der Modus das anbietet, sonst pro LED.
        var single = mode.Has(RgbMode.ModeSpecificColor) && mode.ColorsMax >= 1;
        // Uniform: ColorsMin copies of the color, but at least one, so ColorsMin 0 gives one entry
        // and ColorsMin 3 gives three. Per-LED: the mode's current colors are kept, and the LEDs
        // are colored below.
        var colors = single ? Enumerable.Repeat(color, (int)Math.Max(1, mode.ColorsMin)).ToArray() : mode.Colors;

        // Helligkeit auf das Maximum; 2 = modusspezifische Farbe, 1 = pro LED.
        var set = mode with {
            ColorMode = single ? 2u : 1u,
            Colors = colors,
            Brightness = mode.BrightnessMax > 0 ? mode.BrightnessMax : mode.Brightness,
        };

        // Sends the adjusted mode block to the device; nothing is read back.
        await SendAsync((uint)d.Index, UpdateMode, ModeBlock(set, Protocol));

        // Skipped when the mode carries the color itself or when the device reports no LEDs.
        if (!single && d.LedCount > 0)
        {
            // Layout: u32 total length, u16 LED count, then one u32 color per LED; for example 10
            // LEDs give 6 + 40 = 46 bytes.
            var block = new byte[6 + 4 * d.LedCount];
            BinaryPrimitives.WriteUInt32LittleEndian(block, (uint)block.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(4), (ushort)d.LedCount);
            for (var i = 0; i < d.LedCount; i++)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(6 + 4 * i), color);
            }

            await SendAsync((uint)d.Index, UpdateLeds, block);
        }

        // Speichern per Paket geht erst ab Protokoll 3.
        if (mode.Has(RgbMode.ManualSave) && Protocol >= 3)
        {
            // Resends the same mode block under the SaveMode id.
            await SendAsync((uint)d.Index, SaveMode, ModeBlock(set, Protocol));
            return RgbSaved.OnDevice;
        }

        // Without a save packet, only the AutomaticSave flag counts as stored on the device.
        return mode.Has(RgbMode.AutomaticSave) ? RgbSaved.OnDevice : RgbSaved.OnlyWhileRunning;
    }

    /// <summary>Statische Farbe wählen; Modi mit Speicher-Flag haben bei gleichem Namen Vorrang.</summary>
    public static RgbMode? PickMode(RgbDevice d)
    {
        // Preference: the names Static, Direct and Custom (ignoring case), and then the first mode
        // able to show a fixed color; the result is null if no mode qualifies.
        return Named("Static") ?? Named("Direct") ?? Named("Custom") ?? d.Modes.FirstOrDefault(HasColor);

        // Among modes with the same name, a mode with either save flag sorts first;
        // OrderByDescending is stable, so ties keep the server's order.
        RgbMode? Named(string n) => d.Modes
            .Where(m => m.Name.Equals(n, StringComparison.OrdinalIgnoreCase) && HasColor(m))
            .OrderByDescending(m => m.Has(RgbMode.ManualSave) || m.Has(RgbMode.AutomaticSave))
            .FirstOrDefault();
    }

    /// <summary>Modus kann eine feste Farbe darstellen.</summary>
    static bool HasColor(RgbMode m) =>
        m.Has(RgbMode.ModeSpecificColor) && m.ColorsMax >= 1 || m.Has(RgbMode.PerLedColor);

    // ---- Protokoll ---------------------------------------------------------

    async Task SendAsync(uint device, uint id, byte[] payload)
    {
        var header = new byte[16];
        "ORGB"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), device);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), id);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), (uint)payload.Length);
        await _net!.WriteAsync(header);
        // A request with an empty payload sends only the header.
        if (payload.Length > 0)
        {
            await _net.WriteAsync(payload);
        }
    }

    async Task<byte[]?> ReceiveAsync(uint id, int timeoutMs = 3000)
    {
        // One timer covers the whole loop, including skipped packets; when it expires, the method
        // returns null instead of throwing.
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            while (true)
            {
                var header = new byte[16];
                await _net!.ReadExactlyAsync(header, cts.Token);
                if (!header.AsSpan(0, 4).SequenceEqual("ORGB"u8))
                {
                    throw new IOException("Kein OpenRGB-Server");
                }

                var got = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
                var len = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
                // Rejects bodies over 16 MiB before allocating the buffer.
                if (len > 1 << 24)
                {
                    throw new IOException("Paket zu groß");
                }

                // The body is read in full even when it is skipped, so the next read starts at a
                // header.
                var body = new byte[(int)len];
                await _net.ReadExactlyAsync(body, cts.Token);
                // Only the packet id is matched; the device field of the reply is ignored.
                if (got == id)
                {
                    return body;
                }

                // Fremdes Paket (Benachrichtigung) -> überspringen
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    static byte[] U32(uint v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        return b;
    }

    /// <summary>
    /// Reads the controller-data block in wire order; Reader throws FormatException if the data
    /// ends early.
    /// </summary>
    internal static RgbDevice ParseDevice(int index, byte[] data, uint protocol)
    {
        var r = new Reader(data);
        // The leading u32 is the size of the block, which is not checked.
        r.U32();
        var type = r.I32();
        var name = r.Str();
        if (protocol >= 1)
        {
            r.Str(); // vendor (ab Protokoll 1)
        }

        var desc = r.Str();
        for (var i = 0; i < 3; i++)
        {
            r.Str(); // version, serial, location
        }

        var nModes = r.U16();
        var active = r.I32();
        var modes = new List<RgbMode>();
        for (var m = 0; m < nModes; m++)
        {
            // C# evaluates arguments left to right, so the parameter order follows the wire order.
            // The brightness bounds and Brightness are read only from protocol 3 on and are
            // otherwise 0; the last u16 sizes Colors.
            var mode = new RgbMode(
                m, r.Str(), r.I32(), r.U32(), r.U32(), r.U32(),
                protocol >= 3 ? r.U32() : 0, protocol >= 3 ? r.U32() : 0,
                r.U32(), r.U32(), r.U32(), protocol >= 3 ? r.U32() : 0,
                r.U32(), r.U32(), new uint[r.U16()]);
            for (var i = 0; i < mode.Colors.Length; i++)
            {
                mode.Colors[i] = r.U32();
            }

            modes.Add(mode);
        }

        // Each entry is skipped field by field: a string, an i32, three u32s and a block with a
        // u16 length, plus, from protocol 4 on, a counted list of sub-entries.
        for (var z = r.U16(); z > 0; z--)
        {
            r.Str(); r.I32(); r.U32(); r.U32(); r.U32();
            r.Skip(r.U16());
            if (protocol >= 4)
            {
                for (var s = r.U16(); s > 0; s--)
                {
                    r.Str(); r.I32(); r.U32(); r.U32();
                }
            }
        }

        // The u16 after these entries is the LED count; the bytes after it are not read.
        return new RgbDevice(index, type, name, desc, active, modes, r.U16());
    }

    internal static byte[] ModeBlock(RgbMode m, uint protocol)
    {
        // The name is written with its terminating NUL, and the length prefix counts that NUL.
        var nameBytes = Encoding.UTF8.GetBytes(m.Name + "\0");
        using var ms = new MemoryStream();
        // BinaryWriter writes little-endian and uses the same protocol-3 gates as ParseDevice.
        var w = new BinaryWriter(ms);
        w.Write(0u); // Paketgröße, unten nachgetragen
        w.Write(m.Index);
        w.Write((ushort)nameBytes.Length);
        w.Write(nameBytes);
        w.Write(m.Value);
        w.Write(m.Flags);
        w.Write(m.SpeedMin);
        w.Write(m.SpeedMax);
        if (protocol >= 3)
        {
            w.Write(m.BrightnessMin);
            w.Write(m.BrightnessMax);
        }

        w.Write(m.ColorsMin);
        w.Write(m.ColorsMax);
        w.Write(m.Speed);
        if (protocol >= 3)
        {
            w.Write(m.Brightness);
        }

        w.Write(m.Direction);
        w.Write(m.ColorMode);
        w.Write((ushort)m.Colors.Length);
        foreach (var c in m.Colors)
        {
            w.Write(c);
        }

        w.Flush();
        var b = ms.ToArray();
        // Overwrites the placeholder with the total length, including the 4 size bytes themselves.
        BinaryPrimitives.WriteUInt32LittleEndian(b, (uint)b.Length);
        return b;
    }

    /// <summary>
    /// Disposing the TcpClient also closes the stream it owns.
    /// </summary>
    public void Dispose() => _tcp.Dispose();

    sealed class Reader(byte[] b)
    {
        int _p;
        ReadOnlySpan<byte> Take(int n)
        {
            // Checks the bounds before slicing, so truncated data raises FormatException and no
            // exception from the span.
            if (_p + n > b.Length)
            {
                throw new FormatException("Gerätedaten unvollständig");
            }

            var s = b.AsSpan(_p, n);
            _p += n;
            return s;
        }

        public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public void Skip(int n) => Take(n);

        public string Str()
        {
            var len = U16();
            // A string is a u16 length and that many UTF-8 bytes; trailing NULs are trimmed.
            return Encoding.UTF8.GetString(Take(len)).TrimEnd('\0');
        }
    }
}
