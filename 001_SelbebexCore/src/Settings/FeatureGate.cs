/*
 * Maps the user's chosen output mode and tone to what the account's entitlements allow; null
 * entitlements leave the chosen mode as it is.
 */
using Selbebex.Core.Account;

namespace Selbebex.Core.Settings;

public static class FeatureGate
{
    public static OutputMode EffectiveOutputMode(OutputMode selected, MeEntitlements? entitlements)
    {
        if (entitlements is null) return selected;
        // Translation falls back one step at a time: with translation off and cleanup on it
        // becomes Cleanup, with both off it becomes Transcribe.
        return selected switch
        {
            OutputMode.Cleanup when !entitlements.CleanupEnabled => OutputMode.Transcribe,
            OutputMode.Translation when !entitlements.TranslationEnabled =>
                entitlements.CleanupEnabled ? OutputMode.Cleanup : OutputMode.Transcribe,
            _ => selected,
        };
    }

    /// <summary>
    /// Null means no tone is applied: plain transcription, the Preserve tone, or a plan without
    /// tone.
    /// </summary>
    public static Tone? EffectiveTone(OutputMode effectiveMode, Tone selected, MeEntitlements? entitlements)
    {
        if (effectiveMode == OutputMode.Transcribe) return null;
        if (selected == Tone.Preserve) return null;
        if (entitlements is not null && !entitlements.ToneEnabled) return null;
        return selected;
    }
}
