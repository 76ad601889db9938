/*
 * Immutable description of one recognized spoken request and its optional parameters.
 */
namespace Notch.Voice;

public sealed record Intent(IntentKind Kind, string Text = "",
    TimeSpan? Duration = null, DateTime? Due = null,
    int Value = 0, string? List = null);
