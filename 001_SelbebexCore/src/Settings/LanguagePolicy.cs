/*
 * Reads and updates the per-mode input languages and the shared translation target on AppSettings,
 * returning new copies instead of changing the one passed in. The translate pickers swap the two
 * sides rather than letting input equal output, and every saved-list edit ends with Normalized so
 * the invariants of AppSettings keep holding.
 */
using System.Linq;

namespace Selbebex.Core.Settings;

public static class LanguagePolicy
{
    public const string AutoDetectLabel = "Auto-detect";

    public static string Display(string? code) => code is null ? AutoDetectLabel : LanguageCatalog.DisplayName(code);

    public static string? InputFor(AppSettings s, OutputMode mode) => mode switch
    {
        OutputMode.Transcribe => s.TranscribeInputLanguage,
        OutputMode.Cleanup => s.CleanupInputLanguage,
        OutputMode.Translation => s.TranslateInputLanguage,
        _ => null,
    };

    public static AppSettings WithInput(AppSettings s, OutputMode mode, string? code)
    {
        var clean = LanguageCatalog.IsKnown(code) ? code : null;
        return mode switch
        {
            OutputMode.Transcribe => s with { TranscribeInputLanguage = clean },
            OutputMode.Cleanup => s with { CleanupInputLanguage = clean },
            OutputMode.Translation => s with { TranslateInputLanguage = clean },
            _ => s,
        };
    }

    /// <summary>
    /// Every mode sends the translation target as its output, not only Translation.
    /// </summary>
    public static (string? input, string output) WireFor(AppSettings s, OutputMode mode) =>
        (InputFor(s, mode), s.TranslateOutputLanguage);

    public static AppSettings PickTranslateFrom(AppSettings s, string? code)
    {
        if (code is null || !LanguageCatalog.IsKnown(code)) return s with { TranslateInputLanguage = null };
        if (!Same(code, s.TranslateOutputLanguage)) return s with { TranslateInputLanguage = code };
        // Choosing the current target as source swaps sides: input "fr", output "en", pick "en"
        // gives input "en", output "fr"; with auto-detect input, the output becomes the first
        // other saved code, or stays as it is if there is none.
        var swapTarget = s.TranslateInputLanguage ?? s.SavedLanguages.FirstOrDefault(c => !Same(c, code));
        return s with { TranslateInputLanguage = code, TranslateOutputLanguage = swapTarget ?? s.TranslateOutputLanguage };
    }

    public static AppSettings PickTranslateTo(AppSettings s, string code)
    {
        if (!LanguageCatalog.IsKnown(code)) return s;
        if (!Same(code, s.TranslateInputLanguage)) return s with { TranslateOutputLanguage = code };
        // Picking the current source as target swaps sides: input "de", output "en", pick "de"
        // gives input "en", output "de".
        return s with { TranslateInputLanguage = s.TranslateOutputLanguage, TranslateOutputLanguage = code };
    }

    public static AppSettings SwapTranslate(AppSettings s)
    {
        var from = s.TranslateInputLanguage ?? s.TranslateOutputLanguage;
        var oldTo = s.TranslateOutputLanguage;
        // An auto-detect input takes the target's place; when the two would match, output moves to
        // the first other saved code, so output "en" with saved ["en", "es"] gives input "en",
        // output "es".
        var newTo = Same(from, oldTo) ? s.SavedLanguages.FirstOrDefault(c => !Same(c, oldTo)) ?? oldTo : from;
        return s with { TranslateInputLanguage = oldTo, TranslateOutputLanguage = newTo };
    }

    public static AppSettings AddSaved(AppSettings s, string code)
    {
        if (!LanguageCatalog.IsKnown(code) || s.SavedLanguages.Contains(code, StringComparer.OrdinalIgnoreCase))
            return s;
        return (s with { SavedLanguages = s.SavedLanguages.Concat(new[] { code }).ToArray() }).Normalized();
    }

    public static AppSettings AddSavedFront(AppSettings s, string code)
    {
        if (!LanguageCatalog.IsKnown(code)) return s;
        var rest = s.SavedLanguages.Where(c => !Same(c, code)).ToList();
        rest.Insert(0, code);
        return (s with { SavedLanguages = rest }).Normalized();
    }

    public static AppSettings RemoveSaved(AppSettings s, string code)
    {
        var remaining = s.SavedLanguages.Where(c => !Same(c, code)).ToList();
        // Nothing matched, case-insensitively, so the settings come back unchanged; otherwise
        // inputs set to the removed code revert to auto-detect, and Normalized picks a new target
        // or restores the default list if it emptied.
        if (remaining.Count == s.SavedLanguages.Count) return s;
        return (s with
        {
            SavedLanguages = remaining,
            TranscribeInputLanguage = Drop(s.TranscribeInputLanguage, code),
            CleanupInputLanguage = Drop(s.CleanupInputLanguage, code),
            TranslateInputLanguage = Drop(s.TranslateInputLanguage, code),
        }).Normalized();
    }

    private static string? Drop(string? current, string removed) => Same(current, removed) ? null : current;

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
