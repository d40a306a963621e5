using Selbebex.Core.Audio;
using Selbebex.Core.Chunking;

namespace Selbebex.Core.Flow;
/// <summary>Finalized take: captured device name, metrics and 16-bit mono PCM audio; or a failure.</summary>
public sealed record RecordedTake(
    bool Ok,
    string Failure,
    string DeviceName,
    TakeMetrics Metrics,
    byte[] Pcm16Mono,
    int SampleRate);

/// <summary>Shared chunked-stop snapshot. <see cref="Ok"/> false means a failure, described by
/// <see cref="Failure"/>.</summary>
public sealed record ChunkedStop(
    bool Ok,
    string Failure,
    TakeMetrics Metrics,
    bool Activated,
    PcmSegment? Trailing,
    byte[] Pcm16Mono,
    int SampleRate);
