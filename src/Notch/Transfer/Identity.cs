using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Notch.Core;

namespace Notch.Transfer;

/// <summary>
/// Die eigene LocalSend-Identität: ein selbst signiertes Zertifikat (mit privatem Schlüssel) unter
/// <see cref="Log.Dir"/>, damit der Fingerabdruck über Neustarts gleich bleibt.
/// Fingerabdruck = SHA-256 des Zertifikats, wie LocalSend ihn bildet.
/// </summary>
internal sealed class Identity
{
    public X509Certificate2 Certificate { get; }
    public string Fingerprint { get; }

    private Identity(X509Certificate2 certificate)
    {
        Certificate = certificate;
        Fingerprint = Convert.ToHexString(SHA256.HashData(certificate.RawData));
    }

    public static Identity LoadOrCreate()
    {
        var file = Path.Combine(Log.Dir, "identity.pfx");
        try
        {
            if (File.Exists(file)) return new Identity(X509CertificateLoader.LoadPkcs12FromFile(file, null));
        }
        catch (Exception ex) { Log.Warn("Zertifikat unlesbar, lege ein neues an: " + ex.Message); }

        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=Notch", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var created = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        var pfx = created.Export(X509ContentType.Pfx);
        try
        {
            Directory.CreateDirectory(Log.Dir);
            File.WriteAllBytes(file, pfx);
        }
        catch (Exception ex) { Log.Warn("Zertifikat speichern: " + ex.Message); }
        // Aus dem PFX neu laden: SChannel braucht einen gespeicherten, keinen flüchtigen Schlüssel.
        return new Identity(X509CertificateLoader.LoadPkcs12(pfx, null));
    }
}
