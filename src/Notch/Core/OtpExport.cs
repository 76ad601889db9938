namespace Notch.Core;

/// <summary>Liest, was ein eingescannter QR-Code enthält: einen otpauth://-Link eines Dienstes
/// oder einen otpauth-migration://-Export einer Authenticator-App.</summary>
internal static class OtpExport
{
    /// <summary>Die Konten im gescannten Text; null, wenn der QR-Code kein 2FA-Code ist oder beschädigt.</summary>
    public static List<OtpSeed>? ParseScan(string text)
    {
        // Whitespace a scanner adds around the text would otherwise fail the prefix check.
        text = text.Trim();
        // Ein QR-Code mit beliebigem Text ist kein Einrichtungs-Schlüssel, auch wenn er nach Base32 aussieht.
        if (!text.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase)
            && !text.StartsWith("otpauth-migration://", StringComparison.OrdinalIgnoreCase)) return null;
        // Only FormatException is turned into null. Anything else Parse throws reaches the caller.
        try { return Totp.Parse(text); }
        catch (FormatException ex) { Log.Warn("2FA-Code lesen: " + ex.Message); return null; }
    }
}
