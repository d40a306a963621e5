using System.Diagnostics.CodeAnalysis;

namespace Selbebex.Core.Audio;

/// <summary>The coaching band a level sample lands in: too quiet to transcribe, good, or clipping.</summary>
public enum AudioLevelZone
{
    Quiet,
    Normal,
    Loud
}

/// <summary>
/// The mic-check state: while "Listening" nothing registered yet, "Heard" a peak crossed the
/// audibility threshold, "Silent" the pre-roll showed no signal at all, and "Broken" the capture
/// device itself was unusable (blocked by privacy settings, or held exclusively by another app).
/// </summary>
public enum MicCheckState
{
    /// <summary>
    /// Starting state, before any peak has crossed the threshold.
    /// </summary>
    Listening,
    Heard,
    Silent,
    Broken
}
