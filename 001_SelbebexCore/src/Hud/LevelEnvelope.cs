namespace Selbebex.Core.Hud;

/// <summary>
/// Asymmetric one-pole envelope (fast attack / slow release) so the bars rise
/// with the voice and settle with it (design spec §4.3).
/// </summary>
public struct LevelEnvelope
{
    public float Value { get; private set; }

    public float Ingest(float rms)
    {
        // Reject NaN/Infinity and the mic noise floor before smoothing.
        var level = float.IsFinite(rms) && rms >= 0.003f ? rms : 0f;
        // Rising uses the larger attack coefficient, falling the smaller release, so peaks are
        // caught quickly and fade slowly.
        var alpha = level > Value ? Waveform.EnvelopeAttack : Waveform.EnvelopeRelease;
        Value = alpha * level + (1 - alpha) * Value;
        return Value;
    }

    public void Reset() => Value = 0f;
}

/// <summary>
/// Fixed-size level ring, most recent first, zero-filled.
/// </summary>
public sealed class LevelRing
{
    private readonly float[] _levels = new float[Waveform.RingSize];

    public IReadOnlyList<float> Levels => _levels;

    /// <summary>
    /// Shifts older entries toward the end; the oldest drops off. Negative and non-finite input is
    /// stored as 0.
    /// </summary>
    public void Push(float level)
    {
        for (var i = _levels.Length - 1; i > 0; i--)
        {
            _levels[i] = _levels[i - 1];
        }
        _levels[0] = float.IsFinite(level) ? Math.Max(0f, level) : 0f;
    }

    /// <summary>
    /// Scales every entry in place, letting the bars fade during silence instead of cutting to
    /// flat.
    /// </summary>
    public void Decay(float factor)
    {
        for (var i = 0; i < _levels.Length; i++)
        {
            _levels[i] *= factor;
        }
    }

    public void Reset() => Array.Clear(_levels);
}
