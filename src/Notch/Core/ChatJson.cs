using System.Text.Json.Serialization;

namespace Notch.Core;

[JsonSerializable(typeof(List<ChatMessage>))]
internal sealed partial class ChatJson : JsonSerializerContext;
