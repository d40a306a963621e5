namespace Selbebex.Core.Chunking;

// one emitted segment's 16-bit mono PCM. SampleRate is carried with the PCM rather than assumed.
public sealed record PcmSegment(byte[] Pcm16Mono, int SampleRate, int Index, int DurationMs, CutReason EndedBy);
