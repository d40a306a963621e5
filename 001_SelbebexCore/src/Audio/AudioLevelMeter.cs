using System.Diagnostics.CodeAnalysis;

namespace Selbebex.Core.Audio;

/// <summary>The coaching band a level sample lands in: too quiet to transcribe, good, or clipping.</summary>
public enum AudioLevelZone
{
    Quiet,
    Normal,
    Loud
}
