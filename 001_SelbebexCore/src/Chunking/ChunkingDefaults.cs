namespace Selbebex.Core.Chunking;

/// <summary>Tunables for cutting a recording into segments at pauses.</summary>
public static class ChunkingDefaults
{
    /// <summary>Level below which audio counts as quiet for pause detection.</summary>
    public const float PauseThreshold = 0.003f;

    /// <summary>Seconds of continuous sub-threshold audio that count as a natural pause.</summary>
    public const double PauseHoldSeconds = 0.5;

    /// <summary>A pause only ends a segment once at least this much audio has accumulated.</summary>
    public const double ChunkTargetSeconds = 30.0;

    /// <summary>Extra accumulation allowed when no pause has arrived yet at the target length.</summary>
    public const double HardCutGraceSeconds = 8.0;

    /// <summary>When a forced cut falls inside speech, cut in the quietest window of this many seconds ending at the boundary rather than mid-word.</summary>
    public const double ForcedCutSnapWindowSeconds = 0.75;

    /// <summary>Segments shorter than this (seconds) are never flushed on their own — a brief pause mid-word must not create a tiny segment.</summary>
    public const double MinChunkSeconds = 0.4;
}

/// <summary>
/// Why a segment ended.
/// </summary>
public enum CutReason
{
    /// <summary>
    /// A pause of at least 0.5 seconds, once at least 30 seconds have accumulated.
    /// </summary>
    Pause,
    /// <summary>
    /// No pause came by 30 + 8 = 38 seconds. A cut inside speech snaps to the quietest 0.75 seconds
    /// before the boundary.
    /// </summary>
    Forced,
    End,
}
