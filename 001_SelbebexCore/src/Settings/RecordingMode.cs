namespace Selbebex.Core.Settings;

/// <summary>
/// OneTap uses the toggle hotkey; Hold uses the hold hotkey.
/// </summary>
public enum RecordingMode
{
    OneTap,
    Hold,
}

public enum OutputMode
{
    Transcribe,
    Cleanup,
    Translation,
}

public enum Tone
{
    Default,
    Casual,
    Excited,
    Professional,
    Formal,
}
