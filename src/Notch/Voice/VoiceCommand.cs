/*
 * Positional record carrying text, raw text, a similarity score and decode milliseconds.
 */
namespace Notch.Voice;

public sealed record VoiceCommand(string Text, string RawText, float Similarity, double DecodeMs);
