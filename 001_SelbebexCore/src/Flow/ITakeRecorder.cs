namespace Selbebex.Core.Flow;

/// <summary>Begins a new recording.</summary>
public interface ITakeRecorder
{
    /// <summary>
    /// Each call begins a new take; the session reports any StartFailure.
    /// </summary>
    ITakeSession Start();
}
