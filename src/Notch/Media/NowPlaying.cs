using System;
using Windows.Media.Control;
using Windows.Media.Devices;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace Notch.Media;

/// <summary>
/// Immutable snapshot of "what's playing" read off the WinRT
/// GlobalSystemMediaTransportControlsSession fields.
///
/// <para><b>PositionTakenAt</b> is the time the snapshot was taken, so
/// consumers can interpolate playback progress against their own clock
/// without reading the media session again.</para>
/// </summary>
public sealed record NowPlaying(
    string Title,
    string Artist,
    string Album,
    string AppId,
    bool IsPlaying,
    TimeSpan Position,
    TimeSpan Duration,
    DateTimeOffset PositionTakenAt,
    IRandomAccessStreamReference? Thumbnail,
    bool CanPrev,
    bool CanNext,
    int SourceCount,
    bool IsVideo = false)
{
    /// <summary>Position at NOW, extrapolated from Position + delta-since-
    /// snapshot only when IsPlaying.  Falls back to Position if the result
    /// is negative and is capped at Duration when Duration is known.</summary>
    public TimeSpan LivePosition
    {
        get
        {
            // A paused session does not advance, so the snapshot value stands.
            if (!IsPlaying) return Position;
            var elapsed = DateTimeOffset.Now - PositionTakenAt;
            var p = Position + elapsed;
            // Elapsed is negative when PositionTakenAt is ahead of Now; a sum below zero keeps the
            // snapshot Position.
            if (p < TimeSpan.Zero) p = Position;
            // A zero Duration is treated as unknown, so no cap applies. For example, Position 10s
            // taken 3s ago gives 13s, clamped to 12s when Duration is 12s.
            if (Duration > TimeSpan.Zero && p > Duration) p = Duration;
            return p;
        }
    }
}
