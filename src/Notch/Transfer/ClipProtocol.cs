using System.Text.Json.Serialization;

namespace Notch.Transfer;

/// <summary>Pairing-Anfrage eines Geräts: Fingerabdruck, Anzeigename und Code.</summary>
public sealed record ClipPairRequest(string Fingerprint, string Alias, string Code);

/// <summary>Antwort auf eine Pairing-Anfrage mit dem gemeinsamen Geheimnis.</summary>
public sealed record ClipPairResponse(string Secret);

/// <summary>Anfrage nach den Dateien eines Angebots.</summary>
public sealed record ClipPullRequest(string Id);

/// <summary>Zwischenablage-Angebot mit Kennung und den angebotenen Dateien.</summary>
public sealed record ClipOffer(string Id, List<ClipOfferFile> Files);

/// <summary>Eine Datei in einem Zwischenablage-Angebot (Name und Grösse in Bytes).</summary>
public sealed record ClipOfferFile(string Name, long Size);

/// <summary>
/// System.Text.Json source-generated context for all clipboard-transfer types.
/// </summary>
[JsonSerializable(typeof(ClipOffer))]
[JsonSerializable(typeof(ClipPairRequest))]
[JsonSerializable(typeof(ClipPairResponse))]
[JsonSerializable(typeof(ClipPullRequest))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class ClipJson : JsonSerializerContext;
