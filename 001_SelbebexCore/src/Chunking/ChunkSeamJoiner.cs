using System.Text;

namespace Selbebex.Core.Chunking;

/// <summary>
/// Stateless helper, so Join can be called from any thread without coordination.
/// </summary>
public static class ChunkSeamJoiner
{
    // sentence-ending punctuation that is stripped off the left tail on a lossy forced-cut repair
    static readonly HashSet<char> TerminalChars = new()
    {
        '.', '。', '?', '？', '!', '！',
    };

    // common dotted abbreviations whose terminal period is not a sentence-ending full stop
    static readonly HashSet<string> AbbreviationStems = new(StringComparer.Ordinal)
    {
        "fig", "vol", "no", "etc", "approx", "dept", "govt", "inc", "co", "corp", "vs", "cf", "eg",
        "ie", "st", "dr", "mr", "mrs", "ms", "jr", "sr",
    };

    // opening punctuation that is part of the transcript; a right chunk that opens with one of these is left as it is
    static readonly HashSet<char> OpeningChars = new()
    {
        '«', '"', '\'', '(', '[', '{', '„', '“', '‘',
    };

    // pronouns and contracted forms that always capitalize, so a transcript-mid "I" or "I'm" is never lowercased on repair
    static readonly HashSet<string> AlwaysCapitalPronouns = new(StringComparer.Ordinal)
    {
        "I", "I'm", "I'll", "I've", "I'd",
    };

    // joins a left/right chunk pair across a cut seam: trims the left trailing whitespace and the
    // right leading whitespace, then joins with a single " ", or with nothing when the boundary is
    // wholly CJK (a CJK script does not put spaces between words). applies two lossy repairs, only
    // when lossyRepair is true and the left chunk ended on a forced cut: it strips the terminal run of
    // punctuation off the left tail, and de-capitalizes a plain capitalized first word on the right.
    // otherwise the text is unchanged and the join plain.
    public static string Join(
        string left,
        string right,
        CutReason leftEndedBy,
        bool lossyRepair)
    {
        var l = left.TrimEnd();
        var r = right.TrimStart();

        // Both repairs run only on a forced cut with lossyRepair set; any other cut keeps the text
        // exactly as transcribed.
        if (lossyRepair && leftEndedBy == CutReason.Forced)
        {
            l = StripTerminalRun(l);
            // Checked after stripping, so "東京。" is tested on "京" rather than on the removed "。".
            var leftEndsWithCjk = LastRune(l) is { } tail && IsCjk(tail);
            r = DeCapitalizeFirstWord(r, leftEndsWithCjk);
        }

        // An empty side returns the other unchanged, so no stray separator is added; two blank
        // inputs give "".
        if (r.Length == 0)
        {
            return l;
        }

        if (l.Length == 0)
        {
            return r;
        }

        // Example: "東京" + "大阪" gives "東京大阪", while "hello" + "world" gives "hello world".
        var separator = IsCjkBoundary(l, r) ? "" : " ";
        return $"{l}{separator}{r}";
    }

    // true when the join point is a wholly CJK boundary, so the texts abut with no space. a digit
    // touching a CJK rune on either side joins with no space too, so "第12回" and a digit text
    // preceding a CJK text both stay un-spaced.
    static bool IsCjkBoundary(string left, string right)
    {
        if (LastRune(left) is not { } lastRune || FirstRune(right) is not { } firstRune)
        {
            return false;
        }

        var leftCjk = IsCjk(lastRune);
        var rightCjk = IsCjk(firstRune);
        if (leftCjk && rightCjk)
        {
            return true;
        }

        // Rune.IsNumber also counts full-width digits, so "第" + "１２" stays unspaced.
        if (leftCjk && Rune.IsNumber(firstRune))
        {
            return true;
        }

        if (rightCjk && Rune.IsNumber(lastRune))
        {
            return true;
        }

        return false;
    }

    // true when a codepoint falls in a CJK range: CJK ideograph blocks (4E00-9FFF, 3400-4DBF,
    // F900-FAFF, 20000-3FFFF), CJK symbols and punctuation (3000-303F), Japanese kana (3040-309F,
    // 30A0-30FF) and the full-width punctuation/ASCII range (FF00-FFEF).
    static bool IsCjk(Rune r)
    {
        var cp = r.Value;
        // A codepoint in any of these ranges counts, so a full-width "？" or "！" at the boundary
        // also suppresses the space.
        return (cp >= 0x4E00 && cp <= 0x9FFF)
            || (cp >= 0x3400 && cp <= 0x4DBF)
            || (cp >= 0xF900 && cp <= 0xFAFF)
            || (cp >= 0x20000 && cp <= 0x3FFFF)
            || (cp >= 0x3000 && cp <= 0x303F)
            || (cp >= 0x3040 && cp <= 0x309F)
            || (cp >= 0x30A0 && cp <= 0x30FF)
            || (cp >= 0xFF00 && cp <= 0xFFEF);
    }

    // strips the run of trailing terminal punctuation off the left tail, so a forced mid-phrase cut
    // reads as one unpunctuated span rather than "the same thought as its own sentence" -- includes a
    // single "…" / ASCII "..." mark. loops over each trailing terminal char (so a combined run strips
    // in one pass), and keeps a trailing "." that reads as a dotted abbreviation rather than a
    // sentence end, so real text without a terminal mark leaves the tail untouched.
    static string StripTerminalRun(string s)
    {
        // A single ellipsis mark is removed on its own and the loop is skipped, so "wait?…" keeps
        // its "?".
        if (s.EndsWith("…", StringComparison.Ordinal))
        {
            return s[..^1];
        }

        // "...." loses only its last three dots and keeps one "." that the loop never sees.
        if (s.EndsWith("...", StringComparison.Ordinal))
        {
            return s[..^3];
        }

        while (s.Length > 0 && TerminalChars.Contains(s[^1]))
        {
            // The abbreviation check applies to the current tail only, so "etc.!" loses "!" and
            // then stops at "etc.".
            if (s[^1] == '.' && EndsWithLikelyAbbreviation(s))
            {
                break;
            }

            s = s[..^1];
        }

        return s;
    }

    // true when s ends in a "." that reads as a dotted abbreviation, so it should stay even on a
    // lossy forced-cut repair. two signals: a single-letter stem always counts (such as "M." or "E."
    // from a spelled-out initialism); a longer stem counts (such as "Fig." or "etc.") only when it is
    // in the AbbreviationStems set, matched case-insensitively, so a real sentence-ending word such
    // as "done." after a forced mid-phrase cut still strips under lossyRepair.
    static bool EndsWithLikelyAbbreviation(string s)
    {
        if (s.Length == 0 || s[^1] != '.')
        {
            return false;
        }

        var end = s.Length - 1;
        var start = end;
        // Walks back over letters only, so "3." or "x-ray." give a stem of at most the letters
        // just before the dot.
        while (start > 0 && char.IsLetter(s[start - 1]))
        {
            start--;
        }

        // No letter before the dot, as in "." or "5.", means it is not an abbreviation and it gets
        // stripped.
        if (start == end)
        {
            return false;
        }

        var stem = s[start..end];
        if (stem.Length == 1)
        {
            // Any single letter counts, so a forced cut ending in "a." keeps its period.
            return true;
        }

        return AbbreviationStems.Contains(stem.ToLowerInvariant());
    }

    // de-capitalizes a plain capitalized first word on the right chunk, so a forced mid-phrase cut
    // reads as one lowercase span rather than two capitals at the join ("This is nine. And one day
    // ..."). leaves a right chunk that opens with an opening punctuation mark untouched. lowercases a
    // first word only when the word is safe to lowercase: a plain single-capital word with no
    // further uppercase runes and no period, leaving pronouns, acronyms, multi-capital words such as
    // brand names (DeepSeek, SQLite), and dotted abbreviations capitalized.
    static string DeCapitalizeFirstWord(string r, bool leftEndsWithCjk)
    {
        if (r.Length == 0)
        {
            return r;
        }

        if (OpeningChars.Contains(r[0]))
        {
            return r;
        }

        // when the left ended in CJK the right is left as it is: "とりあえず、IKIGAIは…" keeps "、IKIGAIは"
        if (leftEndsWithCjk)
        {
            return r;
        }

        // The word ends at the first whitespace, and trailing marks such as "," or "!" are removed
        // before the case checks.
        var firstWord = FirstWord(r);
        var word = StripTrailingPunctuation(firstWord);
        if (word.Length == 0)
        {
            return r;
        }

        // The match is case-sensitive against the stripped word, so "I," is kept but "i" or "IM"
        // is not matched here.
        if (AlwaysCapitalPronouns.Contains(word))
        {
            return r;
        }

        var upperCount = 0;
        var letterCount = 0;
        // Every rune is counted here, digits included, despite the counter's name.
        foreach (var rune in word.EnumerateRunes())
        {
            letterCount++;
            if (Rune.IsUpper(rune))
            {
                upperCount++;
            }
        }

        // Example: "OK" is all caps and kept, while "A" has only one rune, so it falls through and
        // becomes "a".
        var isAllCapsWord = letterCount > 1
            && word == word.ToUpperInvariant()
            && word != word.ToLowerInvariant();

        // A dot anywhere in the word as it stands keeps it, so "Mr.", "U.S" or "Ph.D" stay as written.
        if (upperCount >= 2 || isAllCapsWord || firstWord.Contains('.'))
        {
            return r;
        }

        // skip the lowering when the first letter directly follows a digit ("6X")
        var firstLetterIdx = -1;
        for (var i = 0; i < word.Length; i++)
        {
            if (char.IsLetter(word[i]))
            {
                firstLetterIdx = i;
                break;
            }
        }

        if (firstLetterIdx > 0 && char.IsNumber(word[firstLetterIdx - 1]))
        {
            return r;
        }

        // Only the first rune is lowered; an opening digit or lowercase letter returns r
        // unchanged.
        if (!Rune.TryGetRuneAt(r, 0, out var first) || !Rune.IsUpper(first))
        {
            return r;
        }

        var lower = Rune.ToLowerInvariant(first).ToString();
        // Slicing by Utf16SequenceLength keeps a surrogate pair whole when the first rune lies
        // outside the BMP.
        var tail = r[first.Utf16SequenceLength..];
        return lower + tail;
    }

    static string FirstWord(string s)
    {
        for (var i = 0; i < s.Length; i++)
        {
            if (char.IsWhiteSpace(s[i]))
            {
                return s[..i];
            }
        }

        return s;
    }

    // trims trailing punctuation off the word the case check runs on, so "Blue," and "Blue" are checked alike
    static string StripTrailingPunctuation(string s)
    {
        var end = s.Length;
        while (end > 0)
        {
            var ch = s[end - 1];
            // Apostrophes and hyphens are kept, so "Don't" and "Well-known" are checked as whole
            // words.
            if (char.IsLetter(ch) || char.IsNumber(ch) || ch == '\'' || ch == '-')
            {
                break;
            }

            end--;
        }

        return s[..end];
    }

    static Rune? LastRune(string s)
    {
        if (s.Length == 0)
        {
            return null;
        }

        var start = s.Length - 1;
        // Steps back onto the high surrogate so the final pair decodes as one rune; a lone
        // surrogate yields null.
        if (char.IsLowSurrogate(s[start]) && start > 0)
        {
            start--;
        }

        return Rune.TryGetRuneAt(s, start, out var rune) ? rune : null;
    }

    static Rune? FirstRune(string s)
    {
        return s.Length > 0 && Rune.TryGetRuneAt(s, 0, out var rune) ? rune : null;
    }
}
