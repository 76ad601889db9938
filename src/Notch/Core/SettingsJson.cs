using System.Text.Json.Serialization;

namespace Notch.Core;

// Source-gen JSON context — keeps Native AOT binaries free of reflection (no trimming hazards).
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Settings))]
internal sealed partial class SettingsJson : JsonSerializerContext { }
