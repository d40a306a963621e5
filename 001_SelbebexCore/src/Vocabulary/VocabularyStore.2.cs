using System.Diagnostics.CodeAnalysis;

namespace Selbebex.Core.Vocabulary;

public enum ExpandStatus { Pending, Done }

/// <summary>
/// Reason a vocabulary entry was rejected or could not be saved.
/// </summary>
public enum VocabularyError
{
    Empty,
    TooLong,
    TooManyWords,
    Duplicate,
    CapReached,
    Network,
}
