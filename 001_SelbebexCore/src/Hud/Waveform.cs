using Selbebex.Core.Audio;

namespace Selbebex.Core.Hud;

/// <summary>
/// Breathing waveform geometry (design spec §4.2). Levels arrive at 20 Hz; the display
/// ticks at 30 Hz and smooths between levels, so the bars breathe rather than jitter.
/// </summary>
public static class Waveform
{
    public const int BarCount = 11;
    public const double BarWidth = 3;
    public const double BarSpacing = 3;
    public const double BarMaxHeight = 20;
    public const double BarMinHeight = 2;
    public const int RingSize = 6;

    public const float EnvelopeAttack = 0.6f;
    public const float EnvelopeRelease = 0.15f;

    public const double SilenceDecaySeconds = 0.45;
    public const int SilenceDecaySteps = 7;
    public const float SilenceDecayFactor = 0.6f;

    public const double OpacityLow = 0.45;

    // Thinking dance (capture finished, before any level exists).
    public const double ThrobPeriodSeconds = 2.45; // play it fast: ~0.41 cycles/s
    public const double ThrobSharpness = 2.75;     // sharper rest-to-peak curve
    public const double ThrobCenterBias = 0.14;    // motion stays centered, not a flat row
    public const double ThrobRipple = 0.18;        // less directional travel
    public const double ThrobAmplitude = 0.92;
    public const double ThrobBaseline = 0.0;       // take the whole visual range

    /// <summary>
    /// Quota wait dance: taller, steadier movement that still reads as "thinking"
    /// rather than downloading.
    /// </summary>
    public static double[] QuotaDanceHeights(double seconds)
    {
        // A brief visible rise, then a calmer held dance. Step hits are resolved from
        // scratch on every smoothed-bar frame.
        var entrance = seconds < 0.12
            ? Math.Max(0, seconds / 0.12) : seconds > 1.3
            ? Math.Max(0, (1.85 - seconds) / 0.55) : 1;
        // Eight steps per second; each step blends from one pseudo-random pose to the next.
        var staged = seconds / 0.125;
        var step = Math.Floor(staged);
        // Smoothstep eases between poses so bars do not snap at each step boundary.
        var amount = Smoothstep(staged - step);
        var heights = new double[BarCount];
        for (var i = 0; i < BarCount; i++)
        {
            var from = Dance(i, step);
            var to = Dance(i, step + 1);
            var energy = (from + (to - from) * amount) * entrance;
            heights[i] = BarMinHeight + (BarMaxHeight - BarMinHeight) * energy;
        }
        return heights;
    }

    private static double Smoothstep(double x)
    {
        var y = Math.Clamp(x, 0, 1);
        return y * y * (3 - 2 * y);
    }

    private static double Dance(int bar, double step)
    {
        // Sine-hash pseudo-random value; the same bar and step always give the same height, so
        // frames can be recomputed from time alone.
        var value = Math.Sin(bar * 12.9898 + step * 78.233) * 43_758.5453;
        // Maps the fraction to [0.1, 1.0], so no bar drops fully to rest mid-dance.
        return 0.1 + 0.9 * (value - Math.Floor(value));
    }

    public static double BarHeight(float level)
    {
        // Anything at or below the noise floor, or non-finite, draws as the minimum bar.
        if (!float.IsFinite(level) || level <= 0.003f)
        {
            return BarMinHeight;
        }
        // Level is clamped to a fixed ceiling then square-rooted to lift quiet speech; a level of
        // a quarter of the ceiling gives half height, 2 + 0.5*18 = 11 px.
        var normalized = Math.Sqrt(Math.Clamp(level, 0f, 0.061035156f) / 0.061035156f);
        return BarMinHeight + normalized * (BarMaxHeight - BarMinHeight);
    }

    public static double Opacity(float level)
        => AudioLevel.Classify(level) == AudioLevelZone.Quiet ? OpacityLow : 1.0;

    /// <summary>
    /// Three-tap blur [0.25, 0.5, 0.25] with edge clamping (design spec §4.7).
    /// </summary>
    public static double[] Smoothed(IReadOnlyList<double> heights)
    {
        // With two or fewer bars there is no interior to blur, so a copy is returned unchanged.
        if (heights.Count <= 2)
        {
            return heights.ToArray();
        }
        var result = new double[heights.Count];
        for (var i = 0; i < heights.Count; i++)
        {
            // Edges reuse their own value for the missing neighbour, so the weights still sum to
            // 1.
            var left = heights[Math.Max(0, i - 1)];
            var center = heights[i];
            var right = heights[Math.Min(heights.Count - 1, i + 1)];
            result[i] = left * 0.25 + center * 0.5 + right * 0.25;
        }
        return result;
    }

    /// <summary>
    /// Bar heights for a ring buffer (most recent first), mirrored around the center bar.
    /// </summary>
    public static double[] SpeakingHeights(IReadOnlyList<float> ring)
    {
        var heights = new double[BarCount];
        const int center = BarCount / 2;
        for (var i = 0; i < BarCount; i++)
        {
            var distance = Math.Abs(i - center);
            // Center bar shows ring[0], neighbours at distance d show ring[d]; with RingSize 6 and
            // BarCount 11 the distances 0 to 5 exactly cover the ring.
            heights[i] = distance < ring.Count ? BarHeight(ring[distance]) : BarMinHeight;
        }
        return Smoothed(heights);
    }

    // Thinking/processing: a deterministic traveling throb, so the mic keeps
    // visibly listening while recognition runs (HUD redesign spec §2).
    public static double[] ThrobHeights(double seconds)
    {
        var heights = new double[BarCount];
        const double center = BarCount / 2; // 5 — the exact middle bar
        var phase = seconds / ThrobPeriodSeconds * 2 * Math.PI;
        for (var i = 0; i < BarCount; i++)
        {
            // Direction-aware center throb (design spec §5). The ripple term makes one
            // side lead the other, so the eye reads a directed wave through the row
            // rather than a symmetric mirror.
            var distance = i - center;
            var wave = Math.Pow(0.5 - 0.5 * Math.Cos(phase - distance * ThrobRipple), ThrobSharpness);
            // Gaussian boost of up to ThrobCenterBias at the middle bar, so the center peaks
            // slightly higher than the ends.
            var emphasis = 0.86 + ThrobCenterBias * Math.Exp(-(distance * distance) / 18);
            var energy = ThrobBaseline + ThrobAmplitude * wave * emphasis;
            heights[i] = BarMinHeight + (BarMaxHeight - BarMinHeight) * energy; // [2,20px]
        }
        return heights;
    }

    // Transient burst envelopes (design spec §4.5): two short bursts, then the bars
    // settle back to the resting height.
    public static double[] ErrorGlitchHeights(double seconds)
    {
        var heights = new double[BarCount];
        var a = Burst(seconds, 0.06);
        var b = Burst(seconds, 0.30);
        for (var i = 0; i < BarCount; i++)
        {
            // Two bursts at 0.06 s and 0.30 s, each scaled by its own per-bar pattern; the larger
            // wins and is capped at full height.
            var random = Math.Min(1, Math.Max(a * Glitch(i, 11), b * Glitch(i, 91)));
            heights[i] = BarMinHeight + (BarMaxHeight - BarMinHeight) * random;
        }
        return heights;
    }

    // One centered breath: the middle bars rise, then settle back toward a low row.
    public static double[] SavedBreathHeights(double seconds)
    {
        // Rises over 0.45 s, then falls over 0.7 s; past 1.15 s energy is 0 and bars rest at the
        // baseline.
        var energy = seconds < 0.45 ? Smoothstep(seconds / 0.45) : 1 - Smoothstep((seconds - 0.45) / 0.7);
        var heights = new double[BarCount];
        const double center = BarCount / 2;
        for (var i = 0; i < BarCount; i++)
        {
            var d2 = (i - center) * (i - center);
            var wave = Math.Exp(-d2 / (2 * 2.4 * 2.4));
            // ThrobRipple doubles here as the resting baseline, so changing the ripple also
            // changes this row's floor.
            var height = ThrobRipple + 0.62 * energy * wave;
            heights[i] = BarMinHeight + (BarMaxHeight - BarMinHeight) * height;
        }
        return heights;
    }

    private static double Glitch(int bar, double seed)
    {
        var value = Math.Sin(bar * 45.233 + seed) * 21_817.31;
        return 0.4 + 0.6 * (value - Math.Floor(value));
    }

    private static double Burst(double seconds, double center)
    {
        // Width 0.07 s; beyond about two widths from center a burst is effectively zero.
        var x = (seconds - center) / 0.07;
        return Math.Exp(-x * x * 4);
    }

    public static double[] FlatHeights()
    {
        var heights = new double[BarCount];
        Array.Fill(heights, BarMinHeight);
        return heights;
    }
}
