using System.Diagnostics.CodeAnalysis;
using Selbebex.Core.Chunking;

namespace Selbebex.Core.Flow;

/// <summary>
/// A take session that can additionally hand off PCM segments mid-recording and split its finalize
/// along the same seam.
/// </summary>
public interface IChunkedTakeSession : ITakeSession
{
    /// <summary>
    /// Raised during recording for each segment handed off mid-take.
    /// </summary>
    event Action<PcmSegment> SegmentReady;

    /// <summary>
    /// Use instead of StopAsync to split the finalize along the same segments.
    /// </summary>
    Task<ChunkedStop> StopChunkedAsync();
}

/// <summary>Why a take stopped.</summary>
public enum StopSignal
{
    Hotkey,
    LowSpeechDensity,
    ChunkQuota,
    ChunkBudget,
    NoWords,
}
