namespace Notch.Voice;

[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Notch.Voice.Brain.ChatReq))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Notch.Voice.Brain.ChatRes))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Notch.Voice.Brain.Tags))]
internal sealed partial class BrainJson : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
