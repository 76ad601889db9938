/*
 * Reads battery levels, model, colour and placement of a pair of earbuds over a Bluetooth RFCOMM
 * channel. ReadAsync connects to the service with a fixed UUID and collects incoming bytes in a
 * list, and TryTakeFrame cuts framed messages from that list. The first extended status message
 * that Parse maps to a known colour code is returned. If a callback and a follow time are given,
 * the socket, reader and buffer pass to FollowAsync, which keeps reading in the background and
 * reports only changes in which sides are out. Exceptions are caught, logged and turned into a
 * null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Notch.Core;

/// <summary>
/// Modell, Farbe, Akkustände und Trageort erkannter Buds.
/// </summary>
public sealed record BudsDetails(
    string ModelKey, string Model, string ColorKey, string ColorName,
    int? Left, int? Right, int? Case,
    bool? LeftOut = null, bool? RightOut = null)
{
    // Welche Seite gerade herausgenommen ist.
    public string OutSides => (LeftOut == true ? "L" : "") + (RightOut == true ? "R" : "");
}

internal static class BudsInfo
{
    // Farbcode → Modell und Farbe; eine unbekannte Zahl ergibt keine Anzeige, nie eine falsche.
    private static readonly Dictionary<int, (string Key, string Model, string Color, string ColorDe)> s_ids = new()
    {
        [313] = ("galaxy-buds2", "Galaxy Buds2", "white", "Weiß"),
        [314] = ("galaxy-buds2", "Galaxy Buds2", "black", "Schwarz"),
        [316] = ("galaxy-buds2", "Galaxy Buds2", "olive", "Olive"),
        [317] = ("galaxy-buds2", "Galaxy Buds2", "lavender", "Lavendel"),
        [320] = ("galaxy-buds2", "Galaxy Buds2", "black", "Schwarz"),
        [321] = ("galaxy-buds2", "Galaxy Buds2", "graphite", "Graphit"),
        [325] = ("galaxy-buds2-pro", "Galaxy Buds2 Pro", "graphite", "Graphit"),
        [326] = ("galaxy-buds2-pro", "Galaxy Buds2 Pro", "graphite", "Graphit"),
        [327] = ("galaxy-buds2-pro", "Galaxy Buds2 Pro", "white", "Weiß"),
        [328] = ("galaxy-buds2-pro", "Galaxy Buds2 Pro", "bora-purple", "Bora Purple"),
        [330] = ("galaxy-buds-fe", "Galaxy Buds FE", "graphite", "Graphit"),
        [331] = ("galaxy-buds-fe", "Galaxy Buds FE", "white", "Weiß"),
        [333] = ("galaxy-buds3", "Galaxy Buds3", "silver", "Silber"),
        [334] = ("galaxy-buds3", "Galaxy Buds3", "white", "Weiß"),
        [340] = ("galaxy-buds3-pro", "Galaxy Buds3 Pro", "silver", "Silber"),
        [341] = ("galaxy-buds3-pro", "Galaxy Buds3 Pro", "white", "Weiß"),
        [355] = ("galaxy-buds4", "Galaxy Buds4", "black", "Schwarz"),
        [356] = ("galaxy-buds4", "Galaxy Buds4", "white", "Weiß"),
        [359] = ("galaxy-buds4-pro", "Galaxy Buds4 Pro", "black", "Schwarz"),
        [360] = ("galaxy-buds4-pro", "Galaxy Buds4 Pro", "white", "Weiß"),
        [361] = ("galaxy-buds4-pro", "Galaxy Buds4 Pro", "apricot", "Apricot"),
    };

    /// <summary>
    /// Frames start with 0xFD and end with 0xDD. 0x61 and 0x60 are the message ids handed to Parse
    /// and ParseUpdate.
    /// </summary>
    private const byte Som = 0xFD, Eom = 0xDD, ExtendedStatus = 0x61, StatusUpdated = 0x60;
    /// <summary>
    /// RFCOMM service UUID the device must offer; if it is missing, ReadAsync gives up.
    /// </summary>
    private static readonly Guid SppNew = new("2e73a4ad-332d-41fc-90e2-16bef06523f2");

    /// <summary>
    /// Returns null when the device, the service or a recognisable status message is missing, or on
    /// any exception. followMs has an effect only together with updated; if either is absent, the
    /// socket is closed on return.
    /// </summary>
    public static async Task<BudsDetails?> ReadAsync(
        string deviceId, Action<BudsDetails>? updated = null, int followMs = 0)
    {
        // Declared outside try so finally can dispose it. It is set to null once FollowAsync takes
        // ownership.
        StreamSocket? socket = null;
        try
        {
            var device = await Windows.Devices.Bluetooth.BluetoothDevice.FromIdAsync(deviceId);
            using (device)
            {
                if (device is null) return null;
                // Uncached forces a fresh query of the device instead of a stored service list.
                var services = await device.GetRfcommServicesForIdAsync(
                    RfcommServiceId.FromUuid(SppNew), BluetoothCacheMode.Uncached);
                if (services.Services.Count == 0)
                {
                    Log.Info("Buds-Infos: Samsung-Kanal nicht angeboten");
                    return null;
                }
                // Only the first offered service is used.
                var service = services.Services[0];

                socket = new StreamSocket();
                // The connect is cancelled after 4 seconds, which surfaces as an exception caught
                // below.
                using var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName)
                    .AsTask(connectTimeout.Token);
                // Partial lets LoadAsync return as soon as some bytes arrive instead of waiting
                // for all 512.
                var reader = new DataReader(socket.InputStream) { InputStreamOptions = InputStreamOptions.Partial };
                // Kept across reads, because one frame can span several chunks or one chunk can
                // hold several frames.
                var buffer = new List<byte>();
                var deadline = Environment.TickCount64 + 4000; // zeitbegrenzt,
                while (Environment.TickCount64 < deadline)     // auch ohne Antwort
                {
                    // Each read waits for the remaining time, but at least 100 ms, so a read
                    // started just before the deadline is not cancelled at once.
                    using var readTimeout = new CancellationTokenSource(
                        TimeSpan.FromMilliseconds(Math.Max(100, deadline - Environment.TickCount64)));
                    uint loaded;
                    try { loaded = await reader.LoadAsync(512).AsTask(readTimeout.Token); }
                    catch (OperationCanceledException) { break; }
                    // Zero bytes loaded means the stream was closed by the other side.
                    if (loaded == 0) break;
                    var chunk = new byte[loaded];
                    reader.ReadBytes(chunk);
                    buffer.AddRange(chunk);
                    // Frames other than 0x61, and 0x61 frames whose colour code is unknown, are
                    // skipped and reading continues.
                    while (TryTakeFrame(buffer, out var id, out var framePayload))
                    {
                        var d = id == ExtendedStatus ? Parse(framePayload) : null;
                        if (d != null)
                        {
                            if (updated != null && followMs > 0)
                            {
                                // Der Socket gehört ab hier dem Nachlauschen, das ihn auch schließt.
                                var keep = socket;
                                // Clearing the local keeps finally from disposing the socket,
                                // which FollowAsync now closes itself.
                                socket = null!;
                                // Not awaited: the caller gets d at once while listening goes on.
                                _ = FollowAsync(keep, reader, buffer, d, updated, followMs);
                            }
                            return d;
                        }
                    }
                }
                Log.Info("Buds-Infos: keine Statusnachricht erhalten");
                return null;
            }
        }
        catch (Exception ex)
        {
            Log.Info("Buds-Infos nicht lesbar: " + ex.Message);
            return null;
        }
        finally
        {
            socket?.Dispose();
        }
    }

    // Nach dem ersten Lesen weiter zuhören, solange followMs reicht;
    // gemeldet wird nur ein Wechsel, welche Seite herausgenommen ist.
    private static async Task FollowAsync(StreamSocket socket, DataReader reader, List<byte> buffer,
        BudsDetails first, Action<BudsDetails> updated, int followMs)
    {
        // last is the last reported state. ParseUpdate falls back to its levels when a 0x60 frame
        // carries none, and last only advances when the out sides change.
        var last = first;
        try
        {
            var deadline = Environment.TickCount64 + followMs;
            while (Environment.TickCount64 < deadline)
            {
                using var readTimeout = new CancellationTokenSource(
                    TimeSpan.FromMilliseconds(Math.Max(100, deadline - Environment.TickCount64)));
                uint loaded;
                try { loaded = await reader.LoadAsync(512).AsTask(readTimeout.Token); }
                catch (OperationCanceledException) { return; }
                // A closed stream ends the listening.
                if (loaded == 0) return;
                var chunk = new byte[loaded];
                reader.ReadBytes(chunk);
                buffer.AddRange(chunk);
                while (TryTakeFrame(buffer, out var id, out var framePayload))
                {
                    var d = id == ExtendedStatus ? Parse(framePayload)
                        : id == StatusUpdated ? ParseUpdate(framePayload, last)
                        : null;
                    // Battery-only changes are not reported. For example, a left level dropping
                    // from 80 to 79 while OutSides stays "L" gives no callback.
                    if (d != null && d.OutSides != last.OutSides)
                    {
                        last = d;
                        updated(d);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Info("Buds-Nachlauschen beendet: " + ex.Message);
        }
        finally
        {
            // Closes the handed-over socket however the loop ends: deadline, cancellation, closed
            // stream or exception.
            socket.Dispose();
        }
    }

    /// <summary>
    /// Maps a placement nibble: 1 and 2 give true, 3 and 4 give false, and any other value gives
    /// null, which leaves that side out of OutSides.
    /// </summary>
    private static bool? Out(int placement) => placement switch
    {
        1 or 2 => true, 3 or 4 => false, _ => null,
    };

    // Statusmeldung, die die Buds von sich aus senden (0x60):
    // Akkustände L·R in Byte 1–2, Case in Byte 6,
    // Platzcode links | rechts als Halbbytes in Byte 5.
    private static BudsDetails? ParseUpdate(byte[] p, BudsDetails last)
    {
        // Only 1 to 100 counts as a level. 0 and larger values become null, so the previous value
        // from last is kept.
        int? Level(int i)
        {
            var b = p[i];
            return b > 0 && b <= 100 ? p[i] : null;
        }
        // This check comes before any index access; Level is only called after it.
        if (p.Length < 7) return null;
        Log.Info($"Buds-Status: Platz L={p[5] >> 4} R={p[5] & 0x0F}, " +
                 $"Akku L={p[1]} R={p[2]} Case={p[6]}");
        // Example: p[5] = 0x13 gives left code 1 and right code 3, so LeftOut is true, RightOut is
        // false and OutSides is "L".
        return last with
        {
            Left = Level(1) ?? last.Left,
            Right = Level(2) ?? last.Right,
            Case = Level(6) ?? last.Case,
            LeftOut = Out(p[5] >> 4),
            RightOut = Out(p[5] & 0x0F),
        };
    }

    // Aus dem Strom die erste ganze Nachricht schneiden;
    // ein angebrochener Rest bleibt zum nächsten Einlesen stehen.
    internal static bool TryTakeFrame(List<byte> buffer, out byte id, out byte[] payload)
    {
        id = 0; payload = [];
        // Bytes before the first 0xFD are discarded. With no 0xFD at all, the whole buffer is
        // noise and is cleared.
        var start = buffer.IndexOf(Som);
        if (start < 0) { buffer.Clear(); return false; }
        if (start > 0) buffer.RemoveRange(0, start);
        // The start byte, both length bytes and the id must be present before the length can be
        // read.
        if (buffer.Count < 4) return false;
        // Little-endian length from bytes 1 and 2, keeping only the low 11 bits. It counts the id
        // byte, the payload and the two bytes before the end marker.
        var payloadLen = ((buffer[1] | buffer[2] << 8) & 0x07FF);
        // Whole frame: start byte, two length bytes, payloadLen bytes and the end byte.
        var total = 3 + payloadLen + 1;
        // A length below 3 cannot hold the id and the two trailing bytes. This 0xFD is treated as
        // noise, and the search restarts at the next byte.
        if (payloadLen < 3) { buffer.RemoveAt(0); return buffer.Count > 0 && TryTakeFrame(buffer, out id, out payload); }
        // The frame is incomplete; the bytes stay for the next read.
        if (buffer.Count < total) return false;
        // The end marker is missing: drop this start byte and look for the next 0xFD.
        if (buffer[total - 1] != Eom) { buffer.RemoveAt(0); return TryTakeFrame(buffer, out id, out payload); }
        id = buffer[3];
        // Example: FD 05 00 61 AA BB x x DD gives payloadLen 5, total 9, id 0x61 and payload AA
        // BB. The two bytes before DD are not checked and are removed with the frame.
        payload = buffer.GetRange(4, payloadLen - 3).ToArray();
        buffer.RemoveRange(0, total);
        return true;
    }

    // Erweiterte Statusnachricht (0x61): Akkustände L·R in Byte 2–3, Case in Byte 7,
    // Platzcode in Byte 6, Farbcode links und rechts in Byte 14–17.
    internal static BudsDetails? Parse(byte[] p)
    {
        // Same rule as in ParseUpdate: only 1 to 100 counts, anything else gives null.
        int? Level(int i) => p[i] is > 0 and <= 100 ? p[i] : null;
        if (p.Length < 18) return null;
        // Colour codes are 16-bit little-endian, so the bytes 0x3A 0x01 give 314.
        var left = p[14] | p[15] << 8;
        var right = p[16] | p[17] << 8;
        // The right code is preferred; the left one is used only when the right one is not in the
        // table.
        var id = s_ids.ContainsKey(right) ? right : left;
        Log.Info($"Buds-Infos: Farbcode L={left} R={right}, Akku L={p[2]} R={p[3]} Case={p[7]}, " +
                 $"Platz L={p[6] >> 4} R={p[6] & 0x0F}");
        // An unknown code gives null, so ReadAsync keeps reading for another frame.
        if (!s_ids.TryGetValue(id, out var match)) return null;
        return new BudsDetails(match.Key, match.Model, match.Color, match.ColorDe,
                               Level(2), Level(3), Level(7), Out(p[6] >> 4), Out(p[6] & 0x0F));
    }
}
