namespace Selbebex.Core.Vocabulary;

/// Wire statuses: "pending" = no variants persisted yet, "done" = expanded.
public enum ExpandStatus { Pending, Done }

/// One spoken term the dictation cleanup should normalize ("clawed / claud / clode" -> Claude).
/// `ServerId` is the cloud's id for the entry; null while the entry has none.
public sealed record VocabularyEntry(
    string Canonical,
    IReadOnlyList<string> Variants,
    ExpandStatus Status,
    string? ServerId)
{
    /// <summary>
    /// Only the exact lowercase "done" counts as expanded; any other or unknown wire status falls
    /// back to Pending, so it gets retried.
    /// </summary>
    public static ExpandStatus ParseStatus(string raw)
        => raw == "done" ? ExpandStatus.Done : ExpandStatus.Pending;
}
