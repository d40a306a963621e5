namespace Selbebex.Core.Vocabulary;

/// Why a candidate vocabulary entry can't be added.
public enum VocabularyError { Empty, TooLong, TooManyWords, Duplicate, CapReached, Network }

/// Result of validating candidate input: on success `Trimmed` is the normalized entry to add;
/// on any failure `Error` says why and `Trimmed` stays null.
public readonly record struct VocabularyValidation(string? Trimmed, VocabularyError? Error)
{
    /// <summary>
    /// Success and failure are told apart by Error alone; Trimmed is only meaningful when this is
    /// true.
    /// </summary>
    public bool Ok => Error is null;

    public static VocabularyValidation Success(string trimmed) => new(trimmed, null);

    public static VocabularyValidation Failure(VocabularyError error) => new(null, error);
}

/// Pure guard for the "add vocabulary" flow: trims the raw input and rejects it before it
/// reaches the cloud.
public static class VocabularyInputValidator
{
    /// Counted in characters, not UTF-16 units, so an emoji or precomposed glyph counts once
    /// (matches how the 40-character limit is stated to the user).
    public const int MaxCanonicalChars = 40;

    /// Whitespace-separated tokens; more than this reads as a phrase and is rejected.
    public const int MaxCanonicalWords = 4;

    public static VocabularyValidation Validate(
        string raw,
        IReadOnlyList<VocabularyEntry> existing,
        int cap)
    {
        // Trimming happens first, so whitespace-only input fails as Empty and the stored canonical
        // never carries outer spaces.
        var trimmed = raw.Trim();

        if (trimmed.Length == 0)
            return VocabularyValidation.Failure(VocabularyError.Empty);

        // Count code points, which counts an emoji as one. EnumerateRunes handles surrogate
        // pairs so the limit isn't halved for non-ASCII input.
        var charCount = 0;
        // Example: "café 🚀" is 6 runes but 7 UTF-16 units, so a 40-emoji entry passes where Length
        // would reject it.
        foreach (var _ in trimmed.EnumerateRunes()) charCount++;
        if (charCount > MaxCanonicalChars)
            return VocabularyValidation.Failure(VocabularyError.TooLong);

        // Splits on the space character only; tabs or newlines inside the term don't separate
        // words here.
        var wordCount = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        if (wordCount > MaxCanonicalWords)
            return VocabularyValidation.Failure(VocabularyError.TooManyWords);

        // The cap check comes before the duplicate check, so a full list reports CapReached even
        // for a term already present.
        if (existing.Count >= cap)
            return VocabularyValidation.Failure(VocabularyError.CapReached);

        // Duplicates are case-insensitive: "Claude" and "claude" collide, and the existing entry
        // keeps its casing.
        var lower = trimmed.ToLowerInvariant();
        if (existing.Any(e => e.Canonical.ToLowerInvariant() == lower))
            return VocabularyValidation.Failure(VocabularyError.Duplicate);

        return VocabularyValidation.Success(trimmed);
    }
}
