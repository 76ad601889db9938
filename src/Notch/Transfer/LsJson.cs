#nullable enable

namespace Notch.Transfer
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Notch.Transfer.LsInfo))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Notch.Transfer.LsPrepareRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Notch.Transfer.LsPrepareResponse))]
    internal sealed partial class LsJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
