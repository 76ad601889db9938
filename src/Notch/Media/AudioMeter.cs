namespace Notch.Media;

/// <summary>
/// Spitzenpegel der Standardausgabe (links, rechts) für die Pegelbalken. Wird oft gelesen, darum
/// bleibt die Messschnittstelle gebunden und wird nur alle zwei Sekunden neu geholt, damit ein
/// Wechsel der Ausgabe mitkommt.
/// </summary>
internal sealed class AudioMeter
{
    private IAudioMeterInformation? _meter;
    private float[] _peaks = [];
    private long _boundAt;                  // 0 = neu binden

    /// <summary>Pegel 0–1 je Seite; false, wenn es keine Ausgabe gibt.</summary>
    public bool Read(out float left, out float right)
    {
        left = right = 0;
        try
        {
            if (_boundAt == 0 || Environment.TickCount64 - _boundAt > 2000)
            {
                _boundAt = Environment.TickCount64;
                _meter = CoreAudio.Default(CoreAudio.Enumerator(), DataFlow.Render) is { } device
                    ? CoreAudio.Activate<IAudioMeterInformation>(device) : null;
                uint channels = 0;
                _meter?.GetMeteringChannelCount(out channels);
                _peaks = new float[channels];
            }
            if (_meter is null) return false;
            if (_peaks.Length >= 2)
            {
                _meter.GetChannelsPeakValues((uint)_peaks.Length, _peaks);
                (left, right) = (_peaks[0], _peaks[1]);
            }
            else
            {
                _meter.GetPeakValue(out left);
                right = left;
            }
            return true;
        }
        catch (Exception)
        {
            _meter = null;
            _boundAt = 0;
            return false;
        }
    }
}
