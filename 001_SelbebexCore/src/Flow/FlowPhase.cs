namespace Selbebex.Core.Flow;

/// <summary>Where the dictation flow currently is.</summary>
public enum FlowPhase
{
    Idle,
    Recording,
    /// <summary>
    /// Recording has stopped; the take's audio is still being handled.
    /// </summary>
    Processing,
}
