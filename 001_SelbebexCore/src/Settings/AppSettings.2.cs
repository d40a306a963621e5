namespace Selbebex.Core.Settings;

/// <summary>
/// What the delivered text is: raw transcript, cleaned-up text, or a translation.
/// </summary>
public enum OutputMode
{
    Transcribe,
    Cleanup,
    Translation
}

/// <summary>
/// Toggle uses the toggle hotkey; Hold uses the hold hotkey.
/// </summary>
public enum RecordingMode { Toggle, Hold }

public enum Tone { Preserve, Casual, Neutral, Formal }

/// <summary>Where the heads-up display renders.</summary>
public enum HudPlacement { BottomCenter, NearCursor }

/// <summary>How the settings were obtained at startup.</summary>
public enum SettingsSource
{
    Missing,
    Loaded,
    CorruptFellBack
}
