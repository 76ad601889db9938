using System.Text.Json;
using System.Text.Json.Serialization;

namespace Notch.Voice;

[JsonSerializable(typeof(string))]
sealed partial class AssistantJson : JsonSerializerContext;
