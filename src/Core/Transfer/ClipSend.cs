namespace Notch.Transfer;

/// <summary>Eine Datei in einem Zwischenablage-Angebot (Name und Grösse in Bytes).</summary>
public sealed record ClipOfferFile(string Name, long Size);

/// <summary>Zwischenablage-Angebot mit Kennung und den angebotenen Dateien.</summary>
public sealed record ClipOffer(string Id, List<ClipOfferFile> Files);

/// <summary>Pairing-Anfrage eines Geräts: Fingerabdruck, Anzeigename und Code.</summary>
public sealed record ClipPairRequest(string Fingerprint, string Alias, string Code);

/// <summary>Antwort auf eine Pairing-Anfrage mit dem gemeinsamen Geheimnis.</summary>
public sealed record ClipPairResponse(string Secret);
