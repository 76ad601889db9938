using System.Text.Json.Serialization;

namespace Notch.Core;

[JsonSerializable(typeof(FolderSortJournal))]
internal partial class FolderSortJson : JsonSerializerContext { }
