using System.Text.Json.Serialization;

namespace Notch.Transfer;

/// <summary>Request body used when pairing with another device.</summary>
public record ClipPairRequest(string Fingerprint, string Alias, string Code);

/// <summary>Reply to a pairing request, carrying the session secret.</summary>
public record ClipPairResponse(string Secret);

/// <summary>Request body asking for the files of an offer.</summary>
public record ClipPullRequest(string Id);

/// <summary>Clipboard offer — contains the list of files available.</summary>
public record ClipOffer(string Id, List<ClipOfferFile> Files);

/// <summary>A single file entry of a <see cref="ClipOffer"/>.</summary>
public record ClipOfferFile(string Name, long Size);

/// <summary>
/// System.Text.Json source-generated context for all clipboard-transfer types.
/// </summary>
[JsonSerializable(typeof(ClipOffer))]
[JsonSerializable(typeof(ClipPairRequest))]
[JsonSerializable(typeof(ClipPairResponse))]
[JsonSerializable(typeof(ClipPullRequest))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class ClipJson : JsonSerializerContext;
