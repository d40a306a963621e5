namespace Selbebex.Core.Api;

/// <summary>
/// Cloud access to the user's vocabulary: list, create, delete and expand entries. Deletes name
/// their target by the server-stamped id.
/// </summary>
public interface IVocabularyClient
{
    Task<IReadOnlyList<VocabularyEntryDto>> ListAsync(CancellationToken ct = default);
    Task<VocabularyEntryDto> CreateAsync(string canonical, IReadOnlyList<string> variants, CancellationToken ct = default);

    /// <summary>
    /// Takes the server-stamped id from ListAsync or CreateAsync, not the canonical spelling.
    /// </summary>
    Task DeleteAsync(string serverId, CancellationToken ct = default);

    /// <summary>
    /// Asks the service to expand one canonical form.
    /// </summary>
    Task<VocabularyExpansion> ExpandAsync(string canonical, CancellationToken ct = default);
}
