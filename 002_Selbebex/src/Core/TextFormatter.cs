/*
 * Turns raw transcription into finished text in a fixed order. Dictionary replacements come first,
 * then voice commands, then optional filler-word removal. Whitespace and punctuation tidying
 * follows, then optional sentence capitalization and an optional closing period. All settings are
 * fixed at construction, so an instance applies the same rules to every call.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Selbebex.Core;

/// <summary>
/// Applies the user's dictionary replacements and voice commands to the final
/// transcription, then post-processes punctuation so weak models (base/tiny)
/// still produce clean, punctuated sentences.
/// </summary>
public sealed class TextFormatter
{
    public static readonly string[] FillerWords =
    {
        "um", "uh", "uhm", "you know", "like", "i mean", "sort of", "kind of",
    };

    public IReadOnlyDictionary<string, string> Dictionary { get; }
    public IReadOnlyDictionary<string, string> VoiceCommands { get; }
    public bool SmartCapitalize { get; }
    public bool SmartEndPeriod { get; }
    public bool StripFillerWords { get; }

    public TextFormatter(
        IReadOnlyDictionary<string, string> dictionary,
        IReadOnlyDictionary<string, string> voiceCommands,
        bool smartCapitalize,
        bool smartEndPeriod,
        bool stripFillerWords
    )
    {
        Dictionary = dictionary;
        VoiceCommands = voiceCommands;
        SmartCapitalize = smartCapitalize;
        SmartEndPeriod = smartEndPeriod;
        StripFillerWords = stripFillerWords;
    }

    public string Format(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return string.Empty;

        var text = raw;

        // Dictionary and voice commands are case-insensitive by default,
        // because users say "Enter" or "enter" interchangeably when dictating.
        foreach (var kv in Dictionary.OrderByDescending(k => k.Key.Length))
            text = WordReplace(text, kv.Key, kv.Value);
        // Keys run longest first, so a key "new line" would be replaced before a key "line" could
        // split it. Voice commands also see text the dictionary already changed.
        foreach (var kv in VoiceCommands.OrderByDescending(k => k.Key.Length))
            text = WordReplace(text, kv.Key, kv.Value);

        if (StripFillerWords)
        {
            foreach (var f in FillerWords)
                text = WordReplace(text, f, string.Empty);
            // A removed filler leaves the spaces that surrounded it, so space and tab runs are
            // collapsed to one.
            text = Regex.Replace(text, @"[ \t]+", " ");
        }

        // Punctuation cleanup.
        text = Regex.Replace(text, @"[ \t]+([\.,;:!?\)])", "$1");
        // The previous step deleted spaces before closing punctuation, so "hello , world" becomes
        // "hello, world". This step collapses the remaining runs.
        text = Regex.Replace(text, @"[ \t]+", " ");
        // Spaces around line breaks are removed so lines neither end with nor start with blanks.
        text = Regex.Replace(text, @"[ \t]+\n", "\n");
        text = Regex.Replace(text, @"\n[ \t]+", "\n");
        text = text.Trim();

        if (SmartCapitalize)
            text = CapitalizeSentences(text);

        if (SmartEndPeriod && text.Length > 0)
        {
            var last = text[^1];
            // Example: "see you" becomes "see you.", while "done?" is left unchanged.
            if (!(".!?,;:\n".Contains(last)))
                text += ".";
        }

        return text;
    }

    private static string WordReplace(string source, string find, string replace)
    {
        if (string.IsNullOrEmpty(find))
            return source;

        // The lookarounds forbid an ASCII letter or digit on either side, so "like" matches in
        // "like this" but not in "likely". The delegate inserts the replacement literally, so a
        // "$" in it is not read as a group reference.
        var pattern = @"(?i)(?<![A-Za-z0-9])" + Regex.Escape(find) + @"(?![A-Za-z0-9])";
        return Regex.Replace(source, pattern, _ => replace);
    }

    private static string CapitalizeSentences(string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;

        var chars = input.ToCharArray();
        // Only the first letter in the text is uppercased, even when quotes or digits come before
        // it.
        for (var i = 0; i < chars.Length; i++)
        {
            if (char.IsLetter(chars[i]))
            {
                chars[i] = char.ToUpperInvariant(chars[i]);
                break;
            }
        }

        var result = new string(chars);
        // Lowercase a-z after ".", "!" or "?" plus whitespace is uppercased, so "ok. then" becomes
        // "ok. Then".
        return Regex.Replace(
            result,
            @"([\.!?]\s+)([a-z])",
            m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant()
        );
    }
}
