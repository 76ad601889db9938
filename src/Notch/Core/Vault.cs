namespace Notch.Core;

using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Notch.Shell;
using Windows.Security.Credentials.UI;

public sealed class VaultEntry
{
    /// <summary>
    /// The first 10 hex digits of a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string App { get; set; } = "";
    public List<string> Match { get; set; } = [];
    public string? Username { get; set; }
    public string Secret { get; set; } = "";
    public DateTime LastUsed { get; set; }
    public int UseCount { get; set; }
    public DateTime Created { get; set; } = DateTime.Now;
}

/// <summary>Ausgang einer Windows-Hello-Abfrage.</summary>
internal enum VaultResult { Ok, Cancelled, Failed }

/// <summary>
/// Der Tresor: gemerkte Logins und 2FA-Konten in vault.dat unter <see cref="Log.Dir"/>.
/// Die Datei ist als Ganzes mit <see cref="Protect"/> verschlüsselt (DPAPI, nur mit deinem
/// Windows-Konto lesbar); Passwörter liegen auch im Speicher verschlüsselt und werden erst
/// von <see cref="Reveal"/> entschlüsselt.
/// </summary>
internal sealed class Vault
{
    private static readonly string s_file = Path.Combine(Log.Dir, "vault.dat");
    /// <summary>
    /// Reassigned only in the constructor. It stays empty when the file is missing or unreadable.
    /// </summary>
    private readonly VaultData _data = new();

    public IReadOnlyList<VaultEntry> Entries => _data.Entries;
    public IReadOnlyList<OtpEntry> Otp => _data.Otp;

    public Vault()
    {
        if (!File.Exists(s_file)) return;
        try
        {
            var text = Unprotect(File.ReadAllText(s_file));
            // An undecryptable file is moved aside so a later Save of the empty vault cannot
            // overwrite it.
            if (text == null) { Log.Warn("Tresor: nicht zu entschlüsseln"); SetAside(); return; }
            _data = JsonSerializer.Deserialize(text, VaultJson.Default.VaultData) ?? new();
        }
        catch (Exception ex) { Log.Warn("Tresor laden: " + ex.Message); SetAside(); }
    }

    // Eine unlesbare vault.dat (beschädigt oder von einem anderen Windows-Konto) wird beiseitegelegt,
    // sonst überschriebe das nächste Speichern des leeren Tresors alle Logins und 2FA-Schlüssel darin.
    private static void SetAside()
    {
        // The second-resolution timestamp keeps repeated failures from colliding with each other.
        try { File.Move(s_file, $"{s_file}.{DateTime.Now:yyyyMMdd-HHmmss}.bad"); }
        catch (Exception ex) { Log.Warn("Tresor beiseitelegen: " + ex.Message); }
    }

    // ── Logins ────────────────────────────────────────────

    /// <summary>Der passende Login für ein Fenster, der zuletzt benutzte zuerst.</summary>
    public VaultEntry? Match(string title, string process) =>
        _data.Entries.Where(e => Fits(e.Match, title, process)).OrderByDescending(e => e.LastUsed).FirstOrDefault();

    /// <summary>Das Passwort im Klartext; null, wenn es sich nicht entschlüsseln lässt.</summary>
    public string? Reveal(VaultEntry entry) => Unprotect(entry.Secret);

    public void NoteUsed(VaultEntry entry)
    {
        entry.LastUsed = DateTime.Now;
        entry.UseCount++;
        // Every use rewrites the whole file.
        Save();
    }

    /// <summary>Merkt einen Login; derselbe Dienst mit demselben Benutzer wird ersetzt.</summary>
    public void AddOrUpdate(string app, string? user, string password, List<string>? match = null)
    {
        // The app name is compared ignoring case, the username exactly, with null matching only
        // null.
        var entry = _data.Entries.FirstOrDefault(e => e.App.Equals(app, StringComparison.OrdinalIgnoreCase) && e.Username == user);
        // A new entry's patterns default to the app name. An existing entry keeps its patterns
        // unless new ones are passed.
        if (entry == null) _data.Entries.Add(entry = new VaultEntry { App = app, Username = user, Match = match ?? [app] });
        else if (match != null) entry.Match = match;
        // Stored encrypted; plaintext comes only from Reveal.
        entry.Secret = Protect(password);
        Save();
        Log.Info("Login gespeichert: " + app);
    }

    /// <summary>Löscht alle Logins; die 2FA-Konten bleiben.</summary>
    public void Clear()
    {
        _data.Entries.Clear();
        Save();
    }

    /// <summary>Löscht einen Login.</summary>
    public void Remove(string id)
    {
        if (_data.Entries.RemoveAll(e => e.Id == id) > 0) Save();
    }

    // ── 2FA ───────────────────────────────────────────────

    /// <summary>Übernimmt gelesene Zweitfaktoren; schon vorhandene Schlüssel zählen nicht. Gibt die Zahl der neuen zurück.</summary>
    public int AddOtp(List<OtpSeed> seeds)
    {
        int added = 0;
        foreach (var seed in seeds)
        {
            string secret = Totp.ToBase32(seed.Key);
            // Duplicates are detected by the exact Base32 string of the key.
            if (_data.Otp.Any(o => o.Secret == secret)) continue;
            _data.Otp.Add(new OtpEntry
            {
                Issuer = seed.Issuer, Account = seed.Account, Secret = secret,
                Algorithm = seed.Algorithm, Digits = seed.Digits, Period = seed.Period,
                Match = seed.Issuer.Length > 0 ? [seed.Issuer] : [],
            });
            added++;
        }
        if (added > 0) Save();
        return added;
    }

    public void RemoveOtp(string id)
    {
        if (_data.Otp.RemoveAll(o => o.Id == id) > 0) Save();
    }

    /// <summary>Das 2FA-Konto für ein Fenster, das nach einem Code fragt.</summary>
    public OtpEntry? MatchOtp(string title, string process) =>
        _data.Otp.FirstOrDefault(o => Fits(o.Match, title, process));

    /// <summary>Der Code zum Zeitpunkt; null, wenn der Schlüssel unlesbar ist.</summary>
    public string? OtpCode(OtpEntry entry, DateTimeOffset now) =>
        Totp.FromBase32(entry.Secret) is { } key ? Totp.Code(key, now, entry.Algorithm, entry.Digits, entry.Period) : null;

    /// <summary>Fragt jedes Mal neu nach Windows Hello (Gesicht, Finger oder PIN).</summary>
    public async Task<(VaultResult, string)> UnlockExplicitAsync(string reason)
    {
        try
        {
            // If Hello is unavailable, no prompt appears and the caller gets a setup hint.
            if (await UserConsentVerifier.CheckAvailabilityAsync() != UserConsentVerifierAvailability.Available)
                return (VaultResult.Failed, "Richte in den Windows-Einstellungen eine PIN oder Windows Hello ein.");
            // The prompt is tied to the process's main window.
            var result = await UserConsentVerifierInterop.RequestVerificationForWindowAsync(
                Process.GetCurrentProcess().MainWindowHandle, reason);
            return result switch
            {
                UserConsentVerificationResult.Verified => (VaultResult.Ok, ""),
                UserConsentVerificationResult.Canceled => (VaultResult.Cancelled, ""),
                UserConsentVerificationResult.RetriesExhausted => (VaultResult.Failed, "Zu viele Versuche – bitte später noch einmal."),
                UserConsentVerificationResult.DeviceBusy => (VaultResult.Failed, "Die Kamera oder der Fingerabdruckleser ist gerade belegt."),
                _ => (VaultResult.Failed, "Windows Hello ist hier nicht verfügbar (" + result + ")."),
            };
        }
        catch (Exception ex)
        {
            Log.Warn("Windows Hello: " + ex.Message);
            // Exceptions never escape; they become Failed with their message.
            return (VaultResult.Failed, ex.Message);
        }
    }

    // Ein Muster passt, wenn der Fenstertitel es enthält oder der Prozess so heißt – der Name des Browsers entscheidet nie.
    private static bool Fits(List<string> match, string title, string process) =>
        match.Any(m => m.Length > 0 && (LoginWatcher.Page(title).Contains(m, StringComparison.OrdinalIgnoreCase)
                                        || (!LoginWatcher.IsBrowser(process) && process.Equals(m, StringComparison.OrdinalIgnoreCase))));

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Log.Dir);
            // Writing to a temp file and then replacing means an interrupted write leaves the old
            // vault.dat intact. Errors are only logged; the in-memory change remains.
            var tmp = s_file + ".tmp";
            File.WriteAllText(tmp, Protect(JsonSerializer.Serialize(_data, VaultJson.Default.VaultData)));
            File.Move(tmp, s_file, true);
        }
        catch (Exception ex) { Log.Warn("Tresor speichern: " + ex.Message); }
    }

    // ── DPAPI ─────────────────────────────────────────────

    /// <summary>Verschlüsselt mit dem Windows-Konto (DPAPI); Base64.</summary>
    public static string Protect(string text) =>
        Convert.ToBase64String(Crypt(Encoding.UTF8.GetBytes(text), protect: true));

    /// <summary>Entschlüsselt, was <see cref="Protect"/> geliefert hat; null, wenn das nicht geht.</summary>
    public static string? Unprotect(string data)
    {
        // Invalid Base64 or data from another Windows account yields null, and the failure is
        // logged.
        try { return Encoding.UTF8.GetString(Crypt(Convert.FromBase64String(data), protect: false)); }
        catch (Exception ex) { Log.Warn("Entschlüsseln: " + ex.Message); return null; }
    }

    private static unsafe byte[] Crypt(byte[] input, bool protect)
    {
        fixed (byte* p = input)
        {
            var blob = new DataBlob { Size = input.Length, Data = (nint)p };
            bool ok = protect
                ? CryptProtectData(ref blob, null, 0, 0, 0, CryptProtectUiForbidden, out var output)
                : CryptUnprotectData(ref blob, 0, 0, 0, 0, CryptProtectUiForbidden, out output);
            // SetLastError on the imports keeps GetLastWin32Error meaningful here.
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            // DPAPI allocates the output with LocalAlloc, so it is copied out and then released
            // with LocalFree.
            try { return new Span<byte>((void*)output.Data, output.Size).ToArray(); }
            finally { LocalFree(output.Data); }
        }
    }

    private const int CryptProtectUiForbidden = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public nint Data;
    }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string? description, nint entropy,
        nint reserved, nint prompt, int flags, out DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, nint description, nint entropy,
        nint reserved, nint prompt, int flags, out DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint mem);
}

/// <summary>Der Inhalt von vault.dat.</summary>
internal sealed class VaultData
{
    public List<VaultEntry> Entries { get; set; } = [];
    public List<OtpEntry> Otp { get; set; } = [];
}

[JsonSerializable(typeof(VaultData))]
internal sealed partial class VaultJson : JsonSerializerContext;
