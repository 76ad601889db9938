using Microsoft.UI.Xaml.Documents;
using Windows.System;

namespace Notch.Core;

/// <summary>Was ein Gerät ausführt: Art, Ziel und optional Methode und Inhalt.</summary>
public sealed record PluginAction(string Type, string Target, string? Method = null, string? Body = null);

/// <summary>Ein Gerät der Werkzeugleiste: Name, Aktion, Bild, Kategorie und Beschreibung.</summary>
public sealed record PluginManifest(
    string Name,
    PluginAction Action,
    string? Glyph = null,
    string? Category = null,
    string? Description = null);
