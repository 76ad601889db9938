namespace Notch.Core;

/// <summary>One chat bubble — a user question or Notch's answer.</summary>
// Images sind Ids der getrennt abgelegten Bilder, At der Zeitpunkt.
public sealed record ChatMessage(bool FromUser, string Text, DateTime At, List<string>? Images = null);
