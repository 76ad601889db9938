/*
 * Exercises the one-time-code side of the vault from scanned text to digits, always at one fixed
 * instant so the expected codes stay stable. The export test builds its protobuf payload by hand
 * with the Bytes, Number and Varint helpers at the end of the class. The last test passes window
 * titles through LoginWatcher.Read first, as real windows arrive, and checks that a browser
 * vendor's name in a title never selects that vendor's account.
 */
using System.Text;
using Notch.Core;
using Notch.Shell;
using Xunit;

namespace Notch.Tests;

// Der Tresor speichert mit DPAPI (nur Windows): hier läuft er im Speicher, das Speichern scheitert
// und wird nur geloggt. Die 2FA-Wege laufen so wie in der Notch: Scan-Text → ParseScan → AddOtp → MatchOtp → OtpCode.
public class VaultTests
{
    /// <summary>
    /// 59 seconds after the Unix epoch; every OtpCode call in this class uses this same instant.
    /// </summary>
    static readonly DateTimeOffset T59 = DateTimeOffset.FromUnixTimeSeconds(59);   // RFC 6238, Anhang B

    [Fact]
    public void ScannedOtpauthLinkGivesTheCodeForTheMatchingWindow()
    {
        var vault = new Vault();
        // The padding checks that ParseScan accepts surrounding spaces and a trailing newline, as
        // scanner output can contain.
        var seeds = OtpExport.ParseScan(" otpauth://totp/GitHub:alice?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ&digits=8 \n");
        Assert.Equal(1, vault.AddOtp(seeds!));
        // Adding the same label and secret again counts 0 even though digits differs, so AddOtp
        // returns newly stored entries, not seeds seen.
        Assert.Equal(0, vault.AddOtp(OtpExport.ParseScan("otpauth://totp/GitHub:alice?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ")!));

        // The title carries only the domain github.com and the browser suffix, yet the GitHub
        // entry is found.
        var entry = vault.MatchOtp("Zwei-Faktor-Authentifizierung · github.com — Mozilla Firefox", "firefox");
        Assert.NotNull(entry);
        Assert.Equal(("GitHub", "alice"), (entry.Label, entry.Account));
        // Eight digits because the first scan carried digits=8 and the entry keeps it.
        Assert.Equal("94287082", vault.OtpCode(entry, T59));
        // A GitLab sign-in page must not fall back to the only stored entry.
        Assert.Null(vault.MatchOtp("Anmelden – GitLab", "firefox"));

        // After removal by Id the same title no longer matches anything.
        vault.RemoveOtp(entry.Id);
        Assert.Null(vault.MatchOtp("github.com", "firefox"));
    }

    [Fact]
    public void AuthenticatorExportGivesCodesForEachAccount()
    {
        // Google-Authenticator-Export: MigrationPayload {1: OtpParameters…, 2: version}; HOTP (Typ 1) wird übersprungen.
        byte[] payload =
        [
            .. Bytes(1, Otp("12345678901234567890123456789012", "Beispiel:bob@example.org", "", algorithm: 2, type: 2)),
            .. Bytes(1, Otp("1234567890123456789012345678901234567890123456789012345678901234", "carol", "Bank", algorithm: 3, type: 2)),
            .. Bytes(1, Otp("abcdefghij", "zähler", "Zähler", algorithm: 1, type: 1)),
            .. Number(2, 1),
        ];
        // Base64 is URL-escaped because +, / and = would otherwise be altered in the query string.
        var seeds = OtpExport.ParseScan("otpauth-migration://offline?data=" + Uri.EscapeDataString(Convert.ToBase64String(payload)));

        var vault = new Vault();
        // Two, not three: the Zähler block never becomes an entry.
        Assert.Equal(2, vault.AddOtp(seeds!));
        var sha256 = vault.MatchOtp("Beispiel – Code bestätigen", "msedge")!;
        Assert.Equal(("Beispiel", "bob@example.org"), (sha256.Issuer, sha256.Account));
        Assert.Equal("46119246", vault.OtpCode(sha256, T59));
        // The title names no service, so only the process name bank, compared with the issuer Bank
        // regardless of case, selects the entry.
        var sha512 = vault.MatchOtp("Sicherheitscode", "bank")!;                            // Prozessname passt
        Assert.Equal("90693936", vault.OtpCode(sha512, T59));
        // Zähler was the type-1 block; it never entered the vault, so no title finds it.
        Assert.Null(vault.MatchOtp("Zähler", "x"));
    }

    [Fact]
    public void ScanWithoutTwoFactorCodeOrDamagedExportGivesNothing()
    {
        // An ordinary web link is not a code scan and gives null rather than an empty list.
        Assert.Null(OtpExport.ParseScan("https://example.org/login"));
        Assert.Null(OtpExport.ParseScan("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ"));                 // nackter Schlüssel ist kein QR-Code eines Dienstes
        // 0x0A is the tag Bytes(1, …) would write (1 << 3 | 2 = 10), so the parser sees a field-1
        // block whose length overruns the data and must reject the whole export.
        byte[] cut = [0x0A, 0x20, 0x0A, 0x05];                                                // Länge 32 angekündigt, 2 Bytes da
        Assert.Null(OtpExport.ParseScan("otpauth-migration://offline?data=" + Uri.EscapeDataString(Convert.ToBase64String(cut))));
        // A recognised but unsupported hotp link gives an empty, non-null list: null means not a
        // code, empty means nothing usable.
        Assert.Empty(OtpExport.ParseScan("otpauth://hotp/Dienst:x?secret=GEZDGNBVGY3TQOJQ&counter=1")!);
    }

    [Fact]
    public void AccountWithoutIssuerIsNotOfferedOnEveryCodePage()
    {
        var vault = new Vault();
        // An entry with empty issuer and label is still stored and counted.
        Assert.Equal(1, vault.AddOtp([new OtpSeed("", "", Encoding.ASCII.GetBytes("ohne-aussteller-123"))]));
        // With no issuer there is nothing to compare, so a generic code page must not be answered
        // with this account.
        Assert.Null(vault.MatchOtp("Bestätigungscode eingeben", "chrome"));
        // Its code can still be produced by picking it from the Otp list directly.
        Assert.NotNull(vault.OtpCode(Assert.Single(vault.Otp, o => o.Issuer == ""), T59));
    }

    [Fact]
    public void OfferedAccountIsThePagesNeverTheBrowsers()
    {
        var vault = new Vault();
        // Google and Microsoft are also the vendor words in browser title suffixes, which is what
        // the asserts below probe.
        foreach (var issuer in new[] { "Google", "Microsoft", "X", "GitHub" })
            vault.AddOtp([new OtpSeed(issuer, "alice", Encoding.ASCII.GetBytes("schluessel-fuer-" + issuer))]);
        // Read with false prepares title and process the way the watcher does for a code prompt;
        // its Title and Process then go to MatchOtp.
        OtpEntry? Otp(string title, string process) { var ctx = LoginWatcher.Read(title, process, false); return vault.MatchOtp(ctx.Title, ctx.Process); }
        // Google Chrome in the suffix must not pick the Google account; the page part GitHub
        // decides.
        Assert.Equal("GitHub", Otp("Zwei-Faktor-Authentifizierung · GitHub – Google Chrome", "chrome")?.Issuer);
        Assert.Equal("GitHub", Otp("Two-factor authentication · GitHub — Microsoft Edge", "msedge")?.Issuer);
        Assert.Equal("GitHub", Otp("Bestätigungscode – GitHub — Mozilla Firefox", "firefox")?.Issuer);
        // Only the browser name is left after Read, so no account is offered.
        Assert.Null(Otp("Sicherheitscode — Mozilla Firefox", "firefox"));
        // Outside a browser the word Microsoft belongs to the app itself, so here it does select
        // the Microsoft account.
        Assert.Equal("Microsoft", Otp("Microsoft Teams – Bestätigungscode", "ms-teams")?.Issuer);   // native App

        // Logins so gemerkt wie von AddOrUpdate (Match = [App]); das Passwort braucht DPAPI und bleibt hier weg.
        VaultEntry? Login(string title, string process)
        {
            // Read with true is the login variant; its Title and Process go to Match.
            var ctx = LoginWatcher.Read(title, process, true);
            return vault.Match(ctx.Title, ctx.Process);
        }
        foreach (var (title, process) in new[] { ("Anmelden – Mozilla Firefox", "firefox"), ("Anmelden – Example Shop — Google Chrome", "chrome"), ("Anmelden", "Spotify") })
        {
            // The asserts below show App becomes Example Shop for the Chrome title and Spotify for
            // the native app.
            var app = LoginWatcher.Read(title, process, true).App;
            ((List<VaultEntry>)vault.Entries).Add(new VaultEntry { App = app, Match = [app] });
        }
        // The page name carries across browsers: an entry saved from Chrome is found from Firefox.
        Assert.Equal("Example Shop", Login("Log in – Example Shop", "firefox")?.App);
        // Another shop in Firefox is not matched by the entry saved from the bare Firefox sign-in
        // window.
        Assert.Null(Login("Sign in – Other Shop — Mozilla Firefox", "firefox"));
        // Process spotify finds the entry stored with App Spotify, so the comparison ignores case.
        Assert.Equal("Spotify", Login("Passwort eingeben", "spotify")?.App);
    }

    /// <summary>
    /// One OtpParameters message: secret, name and issuer as length-delimited fields 1 to 3, then
    /// algorithm, digits and type as varint fields 4 to 6.
    /// </summary>
    static byte[] Otp(string secret, string name, string issuer, int algorithm, int type) =>
    [
        .. Bytes(1, Encoding.ASCII.GetBytes(secret)), .. Bytes(2, Encoding.UTF8.GetBytes(name)),
        .. Bytes(3, Encoding.UTF8.GetBytes(issuer)), .. Number(4, algorithm), .. Number(5, 2 /* 8 Stellen */), .. Number(6, type),
    ];

    /// <summary>
    /// Length-delimited field: tag byte field &lt;&lt; 3 | 2, the length as varint, then the raw
    /// bytes; the fields used stay below 16 so the tag fits one byte.
    /// </summary>
    static byte[] Bytes(int field, byte[] value) => [(byte)(field << 3 | 2), .. Varint(value.Length), .. value];
    /// <summary>
    /// Varint field with wire type 0; Number(2, 1) gives 0x10 0x01.
    /// </summary>
    static byte[] Number(int field, long value) => [(byte)(field << 3), .. Varint(value)];

    /// <summary>
    /// Base-128 encoding, low seven bits first, high bit set on every byte but the last.
    /// </summary>
    static byte[] Varint(long v)
    {
        List<byte> output = [];
        // The do-while writes one byte even for 0. For 300: 300 & 0x7f = 44, 300 >> 7 = 2, so 0xAC
        // (44 | 0x80) then 0x02.
        do { byte b = (byte)(v & 0x7f); v >>= 7; output.Add(v != 0 ? (byte)(b | 0x80) : b); } while (v != 0);
        return [.. output];
    }
}
