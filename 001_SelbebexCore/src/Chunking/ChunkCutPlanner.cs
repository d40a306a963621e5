using System;

namespace Selbebex.Core.Chunking;

/// <summary>
/// Decides where one chunk ends: at a natural pause once the chunk is past its
/// target length, or — if the speaker just keeps talking — forced at the first
/// quiet frame inside a short snap window before the target plus a grace period,
/// or unconditionally at that hard cap, so a chunk can never grow without bound.
/// The planner is given only each frame slice's length and RMS, never the audio.
/// </summary>
public sealed class ChunkCutPlanner
{
    /// <param name="Reason">Why the cut is due.</param>
    /// <param name="Emit">
    /// Whether the cut should actually emit a chunk: false when the segment is
    /// shorter than the minimum chunk length.
    /// </param>
    public readonly record struct Cut(CutReason Reason, bool Emit);

    private readonly double _sampleRate;
    private readonly float _pauseThreshold;
    private readonly long _pauseHoldFrames;
    private readonly double _chunkTargetSeconds;
    private readonly double _hardCutGraceSeconds;
    private readonly double _snapWindowSeconds;
    private readonly double _minChunkSeconds;
    private long _quietFramesRun;
    private long _framesSinceSegmentStart;

    public ChunkCutPlanner(
        double sampleRate,
        float pauseThreshold = 0.003f,
        double pauseHoldSeconds = 0.5,
        double chunkTargetSeconds = 30.0,
        double hardCutGraceSeconds = 8.0,
        double snapWindowSeconds = 0.75,
        double minChunkSeconds = 0.4)
    {
        _sampleRate = sampleRate;
        _pauseThreshold = pauseThreshold;
        // Truncated to whole frames; at 16000 Hz the default 0.5 s hold is 8000 frames.
        _pauseHoldFrames = (long)(pauseHoldSeconds * sampleRate);
        _chunkTargetSeconds = chunkTargetSeconds;
        _hardCutGraceSeconds = hardCutGraceSeconds;
        _snapWindowSeconds = snapWindowSeconds;
        _minChunkSeconds = minChunkSeconds;
    }

    public double SegmentDurationSeconds => _framesSinceSegmentStart / _sampleRate;

    /// <summary>
    /// Feeds one frame slice's length (and its RMS) and reports whether a cut is
    /// due after it: a <see cref="Cut.Reason"/> of <see cref="CutReason.Pause"/>
    /// once the chunk is past its target and a real pause has been held, or
    /// <see cref="CutReason.Forced"/> near the target plus the grace period
    /// (snapping early to a quiet frame inside the snap window before that limit,
    /// or unconditionally once the limit is reached). Null when no cut is due.
    /// </summary>
    public Cut? Process(int frameCount, float rms)
    {
        // Empty or negative slices change no state and never trigger a cut.
        if (frameCount <= 0)
            return null;

        _framesSinceSegmentStart += frameCount;
        // Any loud slice resets the quiet run to zero, so a pause must be unbroken to count.
        _quietFramesRun = rms < _pauseThreshold ? _quietFramesRun + frameCount : 0;

        // A pause cut needs both conditions: at the 30 s default target, a pause held from 29.8 s
        // still cuts only once the running total passes 30 s.
        if (SegmentDurationSeconds >= _chunkTargetSeconds && _quietFramesRun >= _pauseHoldFrames)
        {
            return new Cut
            {
                Reason = CutReason.Pause,
                Emit = SegmentDurationSeconds >= _minChunkSeconds,
            };
        }

        // With the defaults, forced cuts start at 38 s; any quiet slice from 37.25 s on cuts
        // early, and one is forced unconditionally at 38 s.
        double hardCutLimitSeconds = _chunkTargetSeconds + _hardCutGraceSeconds;
        // Clamped at zero so a snap window longer than target plus grace cannot give a negative
        // start.
        double snapStartSeconds = Math.Max(0, hardCutLimitSeconds - _snapWindowSeconds);
        // A single quiet slice is enough here, unlike the held pause above.
        if (SegmentDurationSeconds >= snapStartSeconds &&
            (rms < _pauseThreshold || SegmentDurationSeconds >= hardCutLimitSeconds))
        {
            return new Cut
            {
                Reason = CutReason.Forced,
                Emit = SegmentDurationSeconds >= _minChunkSeconds,
            };
        }

        return null;
    }

    /// <summary>
    /// The planner never resets itself after returning a cut, so this must be called when a new
    /// segment starts or every later slice keeps reporting a cut.
    /// </summary>
    public void Reset()
    {
        _quietFramesRun = 0;
        _framesSinceSegmentStart = 0;
    }
}
