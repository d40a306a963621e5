namespace Selbebex.Core.Flow;

/// <summary>An in-flight recording. Stops and reports accumulated audio + peak energy.</summary>
public interface ITakeSession
{
    // First recording failure, if capture failed.
    string? StartFailure { get; }

    // Whether the take's tail sound is speech.
    bool IsSpeaking { get; }

    /// <summary>
    /// Ends the recording; the take carries the accumulated audio and peak energy.
    /// </summary>
    Task<RecordedTake> StopAsync();
}
