namespace Notch.Core;

using System.Security.Cryptography;
using System.Text;
using System.Web;

public sealed class OtpEntry
{
    /// <summary>
    /// The first ten hex characters of a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Issuer { get; set; } = "";
    public string Account { get; set; } = "";
    public string Secret { get; set; } = "";       // Base32
    public string Algorithm { get; set; } = "SHA1";
    public int Digits { get; set; } = 6;
    public int Period { get; set; } = 30;
    public List<string> Match { get; set; } = new();
    public DateTime Created { get; set; } = DateTime.Now;

    /// <summary>
    /// Falls back to Account when no issuer is known.
    /// </summary>
    public string Label => Issuer.Length > 0 ? Issuer : Account;
}

// Ein aus einem Einrichtungs-Code gelesener Zweitfaktor.
public sealed record OtpSeed(string Issuer, string Account, byte[] Key,
    string Algorithm = "SHA1", int Digits = 6, int Period = 30);

public static class Totp
{
    /// <summary>
    /// A character's index here is its 5-bit value.
    /// </summary>
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Code(byte[] key, DateTimeOffset now, string algorithm = "SHA1", int digits = 6, int period = 30)
    {
        // The time step: with period 30, Unix second 59 gives counter 1 and second 60 gives 2.
        long counter = now.ToUnixTimeSeconds() / period;
        Span<byte> bytes = stackalloc byte[8];
        // Writes the counter big-endian into the 8 bytes that are hashed.
        for (int i = 7; i >= 0; i--) { bytes[i] = (byte)(counter & 0xff); counter >>= 8; }

        // Names are matched case-insensitively; any unknown name falls back to SHA1.
        byte[] hash = algorithm.ToUpperInvariant() switch
        {
            "SHA256" => HMACSHA256.HashData(key, bytes),
            "SHA512" => HMACSHA512.HashData(key, bytes),
            _ => HMACSHA1.HashData(key, bytes)
        };

        // The low nibble of the last byte picks a start from 0 to 15, so offset + 3 is at most 18
        // and stays inside even a 20-byte SHA1 hash.
        int offset = hash[^1] & 0x0f;
        // Masking the top bit keeps the 31-bit value non-negative.
        int binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16)
                   | (hash[offset + 2] << 8) | hash[offset + 3];
        int total = (int)Math.Pow(10, digits);
        // With 6 digits, 123456789 % 1000000 gives 456789; padding keeps leading zeros, so 42
        // becomes "000042".
        return (binary % total).ToString().PadLeft(digits, '0');
    }

    // Sekunden, bis der aktuelle Code ungültig wird
    public static int SecondsLeft(DateTimeOffset now, int period = 30)
        => period - (int)(now.ToUnixTimeSeconds() % period);

    public static byte[]? FromBase32(string text)
    {
        // Spaces, hyphens and padding are dropped and letters uppercased before decoding.
        string t = new([.. text.ToUpperInvariant().Where(c => c is not (' ' or '-' or '='))]);
        // Fewer than 8 characters, including empty input, count as unreadable.
        if (t.Length < 8) return null;
        List<byte> output = new(t.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (char ch in t)
        {
            int value = Alphabet.IndexOf(ch);
            // Any character outside the alphabet makes the whole text unreadable.
            if (value < 0) return null;
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                // The byte cast keeps only the 8 bits just completed; older bits left in the
                // buffer are ignored, and fewer than 8 leftover bits at the end are dropped.
                output.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
            }
        }
        return output.ToArray();
    }

    public static string ToBase32(byte[] data)
    {
        StringBuilder sb = new();
        int buffer = 0, bits = 0;
        foreach (byte b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        // Leftover bits are left-aligned and zero-filled, so one byte gives two characters; no
        // padding is written.
        if (bits > 0)
            sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    // Argument: entweder ein otpauth://totp/…-Link (QR-Code des Dienstes), ein
    // otpauth-migration://-Export oder der nackte Secret-Text (Base32). Leere Liste,
    // wenn nichts lesbar ist.
    public static List<OtpSeed> Parse(string text, string fallbackIssuer = "")
    {
        text = text.Trim();
        if (text.StartsWith("otpauth-migration://", StringComparison.OrdinalIgnoreCase))
            return ParseMigration(text);

        if (text.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
        {
            var uri = new Uri(text);
            // Only totp links are read; anything else gives an empty list.
            if (!uri.Host.Equals("totp", StringComparison.OrdinalIgnoreCase)) return [];
            var query = HttpUtility.ParseQueryString(uri.Query);
            // A missing secret becomes "", which FromBase32 rejects, so the result is empty.
            byte[]? key = FromBase32(query["secret"] ?? "");
            if (key == null) return [];

            // A label such as "Service:user" splits into issuer and account, but an issuer query
            // parameter takes precedence.
            string label = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
            string issuer = query["issuer"] ?? "";
            string account = label;
            int colon = label.IndexOf(':');
            if (colon >= 0)
            {
                if (issuer.Length == 0) issuer = label[..colon];
                account = label[(colon + 1)..].Trim();
            }
            // Digits other than 6 or 8 fall back to 6, and periods outside 10 to 120 seconds fall
            // back to 30.
            int digits = int.TryParse(query["digits"], out int d) && d is 6 or 8 ? d : 6;
            int period = int.TryParse(query["period"], out int p) && p is >= 10 and <= 120 ? p : 30;
            return [new OtpSeed(issuer.Trim(), account, key, (query["algorithm"] ?? "SHA1").ToUpperInvariant(), digits, period)];
        }

        byte[]? bare = FromBase32(text);
        // Bare text needs at least 10 decoded bytes, so at least 16 Base32 characters.
        return bare is { Length: >= 10 } ? [new OtpSeed(fallbackIssuer.Trim(), "", bare)] : [];
    }

    // otpauth-migration://offline?data=<Base64 von protobuf OtpParameters {1:secret
    // bytes, 2:name, 3:issuer, 4:algorithm, 5:digits, 6:type}> — das Export-Format
    // von Authenticator-Apps. Alle anderen Felder werden übersprungen.
    private static List<OtpSeed> ParseMigration(string text)
    {
        string? payload = HttpUtility.ParseQueryString(new Uri(text).Query)["data"];
        if (string.IsNullOrEmpty(payload)) return [];
        // Query parsing turns an unescaped '+' into a space, so spaces are turned back before
        // Base64 decoding.
        byte[] bytes = Convert.FromBase64String(payload.Replace(' ', '+'));
        List<OtpSeed> output = [];
        foreach ((int number, object value) in Fields(bytes))
        {
            // Only top-level field 1 carries accounts, as nested byte messages.
            if (number != 1 || value is not byte[] entry) continue;
            byte[]? key = null;
            string name = "", issuer = "";
            // Defaults are chosen so missing fields map to SHA1, 6 digits and a time-based type in
            // the mapping below.
            long algorithm = 1, digits = 1, type = 2;
            foreach ((int inner, object v) in Fields(entry))
                switch (inner)
                {
                    case 1: key = v as byte[]; break;
                    case 2: name = v is byte[] s ? Encoding.UTF8.GetString(s) : ""; break;
                    case 3: issuer = v is byte[] s2 ? Encoding.UTF8.GetString(s2) : ""; break;
                    case 4: algorithm = v is long l ? l : 1; break;
                    case 5: digits = v is long l2 ? l2 : 1; break;
                    case 6: type = v is long l3 ? l3 : 2; break;
                }
            if (key == null || key.Length == 0 || type == 1) continue;   // 1 = HOTP, wird übersprungen
            // Name oft „Dienst:Konto" — genau wie beim otpauth://-Link trennen
            int colon = name.IndexOf(':');
            if (colon >= 0)
            {
                if (issuer.Length == 0) issuer = name[..colon];
                name = name[(colon + 1)..].Trim();
            }
            // Algorithm 2 maps to SHA256 and 3 to SHA512, otherwise SHA1; digits 2 gives 8,
            // otherwise 6; the period is always 30.
            output.Add(new OtpSeed(
                issuer, name, key,
                algorithm == 2 ? "SHA256" : algorithm == 3 ? "SHA512" : "SHA1",
                digits == 2 ? 8 : 6, 30));
        }
        return output;
    }

    // Schmales Protobuf-Lese-Gerüst: Varints (0) und Längen-markierte (2) Felder werden
    // geliefert, feste 64-/32-Bit-Felder (1/5) übersprungen.
    private static IEnumerable<(int Field, object Value)> Fields(byte[] buf)
    {
        // The position is shared with the local Varint function, which advances it.
        int pos = 0;
        while (pos < buf.Length)
        {
            long tag = Varint();
            // The field number sits above the 3-bit wire type, so tag 0x0A means field 1, wire
            // type 2.
            int field = (int)(tag >> 3);
            switch (tag & 7)
            {
                case 0:
                    yield return (field, Varint());
                    break;
                case 2:
                    int length = (int)Varint();
                    // Rejects lengths that run past the buffer or turn negative from a huge
                    // varint.
                    if (length < 0 || pos + length > buf.Length) throw new FormatException("Export-Code beschädigt");
                    yield return (field, buf[pos..(pos + length)]);
                    pos += length;
                    break;
                // Fixed 64-bit values are skipped as 8 bytes, fixed 32-bit values as 4.
                case 1: pos += 8; break;
                case 5: pos += 4; break;
                default: throw new FormatException("Export-Code beschädigt");
            }
        }
        // Reads 7 bits per byte, low group first, while the high bit is set; bytes 0x96 0x01 give
        // 0x16 | 1 << 7 = 150.
        long Varint()
        {
            long value = 0;
            int shift = 0;
            while (pos < buf.Length)
            {
                byte b = buf[pos++];
                value |= (long)(b & 0x7f) << shift;
                if (b < 0x80) break;
                shift += 7;
                // A varint longer than ten bytes is rejected instead of shifting past 64 bits.
                if (shift > 63) throw new FormatException();
            }
            return value;
        }
    }
}
