using System.Text.Json.Serialization;

namespace Notch.Core;

/// <summary>Ein Eintrag im Gedächtnis: Merkpunkt, Notiz oder Listenposition.</summary>
public sealed class MemoryItem
{
    /// <summary>
    /// First 10 of the 32 hex digits, so ids are short but not guaranteed unique.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Text { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime Updated { get; set; } = DateTime.Now;
    public DateTime? Due { get; set; }

    [JsonIgnore] public bool IsNote => Due is null && List is null;
    /// <summary>
    /// Only the first line counts: "\nfoo" gives "Neue Notiz".
    /// </summary>
    [JsonIgnore] public string Title => Text.Split('\n', 2)[0].Trim() is { Length: > 0 } t ? t : "Neue Notiz";
    public bool Done { get; set; }

    /// <summary>Listenname ("Einkaufsliste", "To-do") oder null = keine Liste.</summary>
    public string? List { get; set; }

    /// <summary>Steht ganz oben in der Liste der aktuellen Ansicht.</summary>
    public bool Pinned { get; set; }
}
