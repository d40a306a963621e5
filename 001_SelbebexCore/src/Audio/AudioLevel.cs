namespace Selbebex.Core.Audio;

/// <summary>
/// Input-level helpers: classifies a recording's level against shared thresholds
/// and computes the RMS level of a block of samples.
///
/// Pure and allocation-light so it is unit-testable on its own.
/// </summary>
public static class AudioLevel
{
    /// <summary>
    /// Peak amplitude (linear, 0..1) treated as the noise floor.
    /// </summary>
    public const float LevelNoiseFloor = 0.003f;

    /// <summary>
    /// Below this the level is QUIET.
    /// </summary>
    public const float LevelLowMax = 0.0061035156f;

    /// <summary>
    /// Below this (at/above LevelLowMax) the level is NORMAL; at/above this it is LOUD.
    /// </summary>
    public const float LevelLoudMax = 0.061035156f;

    /// <summary>
    /// Classify a level into QUIET / NORMAL / LOUD against the shared thresholds.
    /// </summary>
    public static AudioLevelZone Classify(float level)
    {
        // A non-finite value, or anything below LevelLowMax, counts as quiet.
        if (!float.IsFinite(level) || level < LevelLowMax) return AudioLevelZone.Quiet;
        // The bounds are half-open. A level equal to LevelLowMax is Normal, and one equal to
        // LevelLoudMax is Loud.
        if (level < LevelLoudMax) return AudioLevelZone.Normal;
        return AudioLevelZone.Loud;
    }

    /// <summary>
    /// Lower-case name of a zone; "unknown" for any other value.
    /// </summary>
    public static string BucketName(AudioLevelZone zone) => zone switch
    {
        AudioLevelZone.Quiet => "quiet",
        AudioLevelZone.Normal => "normal",
        AudioLevelZone.Loud => "loud",
        _ => "unknown",
    };

    /// <summary>
    /// Linear RMS level of a block of float samples. Non-finite samples add nothing to
    /// the sum but still count towards the length.
    /// </summary>
    public static float Rms(ReadOnlySpan<float> samples)
    {
        // An empty block returns 0 instead of dividing by zero.
        if (samples.Length == 0) return 0f;
        double sum = 0;
        foreach (var s in samples)
        {
            if (!float.IsFinite(s)) continue;
            // The sum accumulates in double to limit rounding over long blocks.
            sum += (double)s * s;
        }
        // Skipped samples still count in the length. For example, [0.5, -0.5, NaN, 0] gives
        // sqrt(0.5 / 4), about 0.354.
        return (float)Math.Sqrt(sum / samples.Length);
    }
}
