/*
 * Holds the user's preferences as an immutable record, changed through `with` copies. Normalized
 * repairs an instance: it resets unusable hotkey pairs to their defaults, keeps only known and
 * distinct saved languages, and makes the translation target and the per-mode input languages
 * agree with the catalog and the saved list. Equals and GetHashCode are written out so that
 * SavedLanguages is compared element by element, not by list reference as the synthesized record
 * members would compare it.
 */
using System.Collections.Generic;
using System.Linq;
using Selbebex.Core.Hotkeys;
using Selbebex.Core.Ui;

namespace Selbebex.Core.Settings;

public sealed record AppSettings
{
    public const int CurrentSchemaVersion = 1;
    public const int DefaultHotkeyVirtualKey = 0x20; // VK_SPACE
    public const int DefaultHotkeyModifiers = 0x0002; // MOD_CONTROL
    public const int DefaultHoldHotkeyVirtualKey = 0xA3; // VK_RCONTROL — Right Ctrl held to record
    public const int DefaultHoldHotkeyModifiers = 0; // no required modifiers — a bare key hold

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public RecordingMode RecordingMode { get; init; }
    public OutputMode OutputMode { get; init; }
    public Tone Tone { get; init; }
    public bool AnalyticsEnabled { get; init; } = true;
    public int HotkeyVirtualKey { get; init; } = DefaultHotkeyVirtualKey;
    public int HotkeyModifiers { get; init; } = DefaultHotkeyModifiers;
    public HudPlacement HudPlacement { get; init; }
    public int HoldHotkeyVirtualKey { get; init; } = DefaultHoldHotkeyVirtualKey;
    public int HoldHotkeyModifiers { get; init; } = DefaultHoldHotkeyModifiers;
    public bool StartupRegistrationAttempted { get; init; }
    public bool OnboardingCompleted { get; init; }
    public OnboardingStep OnboardingStep { get; init; }
    public string? LastSignInEmail { get; init; }

    /// <summary>
    /// Defaults to a one-element list holding DefaultLanguage, the same fallback Normalized uses
    /// when no saved code survives.
    /// </summary>
    public IReadOnlyList<string> SavedLanguages { get; init; } = new[] { DefaultLanguage };
    public const string DefaultLanguage = "en";
    public string? TranscribeInputLanguage { get; init; }
    public string? CleanupInputLanguage { get; init; }
    public string? TranslateInputLanguage { get; init; }
    public string TranslateOutputLanguage { get; init; } = DefaultLanguage;

    public AppSettings Normalized()
    {
        // Only the modifier value is checked: when it is zero, key and modifiers are both reset,
        // so key 0x41 with modifiers 0 becomes 0x20 with 0x0002.
        var s = HotkeyModifiers == 0
            ? this with
            {
                HotkeyVirtualKey = DefaultHotkeyVirtualKey,
                HotkeyModifiers = DefaultHotkeyModifiers,
            }
            : this;

        // The hold chord is judged as a pair on the possibly reset copy; if HotkeyChord rejects
        // it, key and modifiers return to their defaults together.
        if (!HotkeyChord.IsUsableHold(s.HoldHotkeyModifiers, s.HoldHotkeyVirtualKey))
        {
            s = s with
            {
                HoldHotkeyVirtualKey = DefaultHoldHotkeyVirtualKey,
                HoldHotkeyModifiers = DefaultHoldHotkeyModifiers,
            };
        }

        // Keeps the first spelling of each known code in original order, comparing
        // case-insensitively, so ["EN", "en", "xx", "fr"] becomes ["EN", "fr"] because xx is not
        // in the catalog.
        var saved = new List<string>();
        foreach (var code in s.SavedLanguages)
        {
            if (LanguageCatalog.IsKnown(code) && !saved.Contains(code, StringComparer.OrdinalIgnoreCase))
                saved.Add(code);
        }
        // The saved list is never left empty, which the saved[0] fallback below relies on.
        if (saved.Count == 0)
            saved.Add(DefaultLanguage);

        // The translation target must be a known code that is also saved; with saved ["de", "fr"]
        // and target "en", it becomes "de".
        var to = s.TranslateOutputLanguage;
        if (!LanguageCatalog.IsKnown(to) || !saved.Contains(to, StringComparer.OrdinalIgnoreCase))
            to = saved[0];

        // Input languages that are null or unknown become null, which LanguagePolicy shows as
        // Auto-detect.
        return s with
        {
            SavedLanguages = saved,
            TranslateOutputLanguage = to,
            TranscribeInputLanguage = Clean(s.TranscribeInputLanguage),
            CleanupInputLanguage = Clean(s.CleanupInputLanguage),
            TranslateInputLanguage = Clean(s.TranslateInputLanguage),
        };
    }

    private static string? Clean(string? code) => LanguageCatalog.IsKnown(code) ? code : null;

    /// <summary>
    /// SavedLanguages must match in order and with the same casing, since SequenceEqual uses
    /// default string equality.
    /// </summary>
    public bool Equals(AppSettings? other)
    {
        if (other is null) return false;
        return SchemaVersion == other.SchemaVersion
            && RecordingMode == other.RecordingMode
            && OutputMode == other.OutputMode
            && Tone == other.Tone
            && AnalyticsEnabled == other.AnalyticsEnabled
            && HotkeyVirtualKey == other.HotkeyVirtualKey
            && HotkeyModifiers == other.HotkeyModifiers
            && HoldHotkeyVirtualKey == other.HoldHotkeyVirtualKey
            && HoldHotkeyModifiers == other.HoldHotkeyModifiers
            && HudPlacement == other.HudPlacement
            && StartupRegistrationAttempted == other.StartupRegistrationAttempted
            && OnboardingCompleted == other.OnboardingCompleted
            && OnboardingStep == other.OnboardingStep
            && LastSignInEmail == other.LastSignInEmail
            && TranscribeInputLanguage == other.TranscribeInputLanguage
            && CleanupInputLanguage == other.CleanupInputLanguage
            && TranslateInputLanguage == other.TranslateInputLanguage
            && TranslateOutputLanguage == other.TranslateOutputLanguage
            && SavedLanguages.SequenceEqual(other.SavedLanguages);
    }

    /// <summary>
    /// Mixes in the same properties as Equals, each saved code in order, so equal instances hash
    /// alike.
    /// </summary>
    public override int GetHashCode()
    {
        var list = new HashCode();
        list.Add(SchemaVersion);
        list.Add(RecordingMode);
        list.Add(OutputMode);
        list.Add(Tone);
        list.Add(AnalyticsEnabled);
        list.Add(HotkeyVirtualKey);
        list.Add(HotkeyModifiers);
        list.Add(HoldHotkeyVirtualKey);
        list.Add(HoldHotkeyModifiers);
        list.Add(HudPlacement);
        list.Add(StartupRegistrationAttempted);
        list.Add(OnboardingCompleted);
        list.Add(OnboardingStep);
        list.Add(LastSignInEmail);
        list.Add(TranscribeInputLanguage);
        list.Add(CleanupInputLanguage);
        list.Add(TranslateInputLanguage);
        list.Add(TranslateOutputLanguage);
        foreach (var code in SavedLanguages) list.Add(code);
        return list.ToHashCode();
    }
}
