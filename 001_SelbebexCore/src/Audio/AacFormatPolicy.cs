namespace Selbebex.Core.Audio;

/// <summary>
/// Pure policy for choosing a fallback AAC encode target from the output formats the
/// encoder offers and the capture sample rate.
///
/// Kept free of platform media dependencies so it can be unit-tested on every host.
/// </summary>
public readonly record struct AacOutputFormat(
    int SampleRate,
    int Channels,
    int AverageBytesPerSecond);

public readonly record struct AacEncodeTarget(int SampleRate, int BitsPerSecond);

public static class AacFormatPolicy
{
    /// <summary>
    /// Nominate the fallback encode target:
    ///
    /// - capture rate invalid (&lt;=0) → null.
    /// - candidates are mono formats with a sample rate above the capture rate and a
    ///   positive byte rate; none → null.
    /// - the preferred rate is a whole multiple of the capture rate if one exists,
    ///   then the lowest rate as the deterministic tie-break.
    /// - returns (preferred rate, lowest byte rate at that rate * 8).
    /// </summary>
    public static AacEncodeTarget? ChooseFallback(
        IEnumerable<AacOutputFormat> available,
        int captureSampleRate)
    {
        // A zero rate is rejected because the modulo below would divide by zero.
        if (captureSampleRate <= 0)
        {
            return null;
        }
        var mono = available
            .Where(f => f.Channels == 1 && f.SampleRate > captureSampleRate
                 && f.AverageBytesPerSecond > 0)
            .ToList();
        // Formats at or below the capture rate, stereo formats, and formats with no byte rate are
        // all excluded, so this can be empty.
        if (mono.Count == 0)
        {
            return null;
        }
        // Prefer a whole multiple of the capture rate, then the lowest such rate.
        var preferredRate = mono
            .Select(f => f.SampleRate)
            .Distinct()
            .OrderBy(r => r % captureSampleRate != 0 ? 1 : 0)
            .ThenBy(r => r)
            .First();
        var minByteRate = mono
            .Where(f => f.SampleRate == preferredRate)
            .Min(f => f.AverageBytesPerSecond);
        // The byte rate is converted to bits. For example, 4000 B/s gives 32000 bps.
        return new AacEncodeTarget(preferredRate, minByteRate * 8);
    }
}
