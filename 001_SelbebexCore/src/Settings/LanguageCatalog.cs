/*
 * Provides the fixed list of supported language codes with their display names, plus
 * case-insensitive lookups over it. All keeps the entries in the order written here for display,
 * while ByCode indexes the same entries so that IsKnown and DisplayName, which the settings and
 * policy code use to validate and label codes, are dictionary lookups.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selbebex.Core.Settings;

/// <summary>
/// One catalog row: a short language code and the English name shown for it.
/// </summary>
public sealed record LanguageEntry(string Code, string Name);

public static class LanguageCatalog
{
    /// <summary>
    /// Null is never known; other codes match regardless of case, so "EN" and "en" are both known.
    /// </summary>
    public static bool IsKnown(string? code) => code is not null && ByCode.ContainsKey(code);

    /// <summary>
    /// Falls back to the code itself when it is not in the catalog, so DisplayName("xx") returns
    /// "xx"; unlike IsKnown it does not accept null, because dictionary lookups throw on a null
    /// key.
    /// </summary>
    public static string DisplayName(string code) =>
        ByCode.TryGetValue(code, out var name) ? name : code;

    /// <summary>
    /// Callers iterating All see the entries in exactly the order written here.
    /// </summary>
    public static IReadOnlyList<LanguageEntry> All { get; } = new[]
    {
        new LanguageEntry("sq", "Albanian"), new LanguageEntry("am", "Amharic"), new LanguageEntry("ar", "Arabic"),
        new LanguageEntry("hy", "Armenian"), new LanguageEntry("az", "Azerbaijani"), new LanguageEntry("eu", "Basque"),
        new LanguageEntry("be", "Belarusian"), new LanguageEntry("bn", "Bengali"), new LanguageEntry("bs", "Bosnian"),
        new LanguageEntry("bg", "Bulgarian"), new LanguageEntry("my", "Burmese"), new LanguageEntry("ca", "Catalan"),
        new LanguageEntry("zh", "Chinese"), new LanguageEntry("hr", "Croatian"), new LanguageEntry("cs", "Czech"),
        new LanguageEntry("da", "Danish"), new LanguageEntry("nl", "Dutch"), new LanguageEntry("en", "English"),
        new LanguageEntry("et", "Estonian"), new LanguageEntry("fi", "Finnish"), new LanguageEntry("fr", "French"),
        new LanguageEntry("gl", "Galician"), new LanguageEntry("ka", "Georgian"), new LanguageEntry("de", "German"),
        new LanguageEntry("el", "Greek"), new LanguageEntry("gu", "Gujarati"), new LanguageEntry("ht", "Haitian Creole"),
        new LanguageEntry("ha", "Hausa"), new LanguageEntry("he", "Hebrew"), new LanguageEntry("hi", "Hindi"),
        new LanguageEntry("hu", "Hungarian"), new LanguageEntry("is", "Icelandic"), new LanguageEntry("id", "Indonesian"),
        new LanguageEntry("it", "Italian"), new LanguageEntry("ja", "Japanese"), new LanguageEntry("jw", "Javanese"),
        new LanguageEntry("kn", "Kannada"), new LanguageEntry("kk", "Kazakh"), new LanguageEntry("km", "Khmer"),
        new LanguageEntry("ko", "Korean"), new LanguageEntry("lo", "Lao"), new LanguageEntry("la", "Latin"),
        new LanguageEntry("lv", "Latvian"), new LanguageEntry("ln", "Lingala"), new LanguageEntry("lt", "Lithuanian"),
        new LanguageEntry("lb", "Luxembourgish"), new LanguageEntry("mk", "Macedonian"), new LanguageEntry("mg", "Malagasy"),
        new LanguageEntry("ms", "Malay"), new LanguageEntry("ml", "Malayalam"), new LanguageEntry("mt", "Maltese"),
        new LanguageEntry("mi", "Maori"), new LanguageEntry("mr", "Marathi"), new LanguageEntry("mn", "Mongolian"),
        new LanguageEntry("ne", "Nepali"), new LanguageEntry("no", "Norwegian"), new LanguageEntry("nn", "Norwegian Nynorsk"),
        new LanguageEntry("oc", "Occitan"), new LanguageEntry("ps", "Pashto"), new LanguageEntry("fa", "Persian"),
        new LanguageEntry("pl", "Polish"), new LanguageEntry("pt", "Portuguese"), new LanguageEntry("pa", "Punjabi"),
        new LanguageEntry("ro", "Romanian"), new LanguageEntry("ru", "Russian"), new LanguageEntry("sa", "Sanskrit"),
        new LanguageEntry("sd", "Sindhi"), new LanguageEntry("sr", "Serbian"), new LanguageEntry("si", "Sinhala"),
        new LanguageEntry("sk", "Slovak"), new LanguageEntry("sl", "Slovenian"), new LanguageEntry("so", "Somali"),
        new LanguageEntry("es", "Spanish"), new LanguageEntry("su", "Sundanese"), new LanguageEntry("sw", "Swahili"),
        new LanguageEntry("sv", "Swedish"), new LanguageEntry("tl", "Tagalog"), new LanguageEntry("tg", "Tajik"),
        new LanguageEntry("ta", "Tamil"), new LanguageEntry("tt", "Tatar"), new LanguageEntry("te", "Telugu"),
        new LanguageEntry("th", "Thai"), new LanguageEntry("bo", "Tibetan"), new LanguageEntry("tr", "Turkish"),
        new LanguageEntry("tk", "Turkmen"), new LanguageEntry("uk", "Ukrainian"), new LanguageEntry("ur", "Urdu"),
        new LanguageEntry("uz", "Uzbek"), new LanguageEntry("vi", "Vietnamese"), new LanguageEntry("cy", "Welsh"),
        new LanguageEntry("yi", "Yiddish"), new LanguageEntry("yo", "Yoruba"),
    };

    /// <summary>
    /// Static field initializers run in textual order, so All is already built when ToDictionary
    /// reads it; moving this field above All would make it read null. ToDictionary also throws
    /// during type initialization if two entries share a code, ignoring case.
    /// </summary>
    private static readonly Dictionary<string, string> ByCode =
        All.ToDictionary(e => e.Code, e => e.Name, StringComparer.OrdinalIgnoreCase);
}
