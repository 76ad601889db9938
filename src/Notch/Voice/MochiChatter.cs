/*
 * Turns text into a 16-bit mono PCM WAV of babble. Each letter becomes one pitched syllable, with
 * its harmonics shaped by a per-vowel frequency triple. Spaces and listed punctuation become
 * silences, and the samples are wrapped in a 44-byte RIFF header.
 */
namespace Notch.Voice;

/// <summary>Synthetisches Silben-Geplapper für Mochi.</summary>
internal static class MochiChatter
{
    /// <summary>
    /// Centre frequencies in Hz for each vowel. A harmonic near one of them is boosted by a
    /// Gaussian 330 Hz wide.
    /// </summary>
    private static readonly double[][] Formants =
    [
        [650, 1200, 2500], [450, 1800, 2600], [300, 2200, 3000], [450, 850, 2400], [300, 700, 2200]
    ];

    private const int Rate = 22050;

    public static byte[] Render(string text)
    {
        var samples = new List<short>(Rate * 4);
        int syllables = 0;
        // FormD splits umlauts into a base letter plus a combining mark, and the mark is skipped,
        // so "ü" sounds like "u".
        foreach (char raw in text.Normalize(System.Text.NormalizationForm.FormD))
        {
            // Checked before each character, so the last syllable may run past five seconds
            // (110250 samples).
            if (samples.Count >= Rate * 5 || syllables >= 64) break;
            char ch = char.ToLowerInvariant(raw);
            if (!char.IsLetter(ch))
            {
                if (ch is ' ' or ',' or '.' or '!' or '?' or ';' or ':')
                    samples.AddRange(new short[(int)(Rate * (ch == ' ' ? .04 : .11))]);
                continue;
            }

            // Consonants pick a vowel from their code plus the syllable count, so a repeated
            // letter varies.
            int vowel = ch switch
            {
                'a' => 0,
                'e' => 1,
                'i' or 'y' => 2,
                'o' => 3,
                'u' => 4,
                _ => (ch + syllables) % 5
            };
            // Example: 'a' is 97, and 97 % 7 = 6, so 290 + 78 = 368 Hz, plus a drift of up to 18
            // Hz across syllables.
            double f0 = 290 + ch % 7 * 13 + Math.Sin(syllables * .9) * 18;
            int n = (int)(Rate * (ch is 'a' or 'e' or 'i' or 'o' or 'u' ? .068 : .046));
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                double u = i / (double)n; // leichter Tonhöhenbogen innerhalb der Silbe
                phase += 2 * Math.PI * f0 * (1 + .08 * Math.Sin(u * Math.PI)) / Rate;
                double y = Math.Sin(phase) * .5; // Grundton, Obertöne folgen
                for (int h = 2; h <= 10; h++)
                {
                    double hf = h * f0;
                    double amp = 0;
                    foreach (double f in Formants[vowel])
                        amp += Math.Exp(-Math.Pow((hf - f) / 330, 2)) / h;
                    y += Math.Sin(phase * h) * amp * .6;
                }
                // Linear 12 ms attack and 18 ms release. With at least 1014 samples per syllable
                // the two ramps never overlap.
                double envelope = Math.Min(1, i / (Rate * .012)) * Math.Min(1, (n - i - 1) / (Rate * .018));
                samples.Add((short)Math.Clamp(y * envelope * 5500, short.MinValue, short.MaxValue));
            }
            samples.AddRange(new short[(int)(Rate * .010)]);
            syllables++;
        }

        using var ms = new MemoryStream(44 + (samples.Count * 2));
        using (var w = new BinaryWriter(ms))
        {
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The chunk size counts the bytes after this field: the remaining 36 header bytes plus
            // the sample data.
            w.Write(36 + samples.Count * 2);
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(Rate);
            w.Write(Rate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            w.Write(samples.Count * 2);
            foreach (short sample in samples) w.Write(sample);
        }

        return ms.ToArray();
    }
}
