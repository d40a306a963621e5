using Selbebex.Core.Api;

namespace Selbebex.Core.Vocabulary;

/// Source of truth for the vocabulary list. Owns the cloud calls and the per-session cache.
/// Entries persist cloud-side.
public sealed class VocabularyStore
{
    /// Free plan ceiling.
    public const int MaxEntriesFree = 5;

    /// <summary>
    /// Client, session probe and log are injected so the store runs without UI or network in tests.
    /// </summary>
    private readonly IVocabularyClient _client;
    private readonly Func<bool> _hasSession;
    private readonly Action<string>? _log;
    /// <summary>
    /// Newest-first order: AddAsync inserts at index zero, while a refresh keeps the cloud's order.
    /// </summary>
    private readonly List<VocabularyEntry> _entries = new();

    private bool _hasLoadedThisSession;
    private bool _isLoading;

    /// Bumped by Clear() (sign-out). Any in-flight fetch/expand continuation captures the
    /// generation it started under and bails if the store has been cleared since, so a response
    /// that returns after sign-out can't repopulate the list.
    private int _generation;

    /// Live cap for the "add" gate; null = unlimited. Seeded to the free default and
    /// overwritten by `ApplyEntitlements`.
    public int? ActiveCap { get; private set; } = MaxEntriesFree;

    /// Current entries.
    public IReadOnlyList<VocabularyEntry> Entries => _entries;

    /// Fires after the entry list or the cap changes.
    public event Action? Changed;

    public VocabularyStore(
        IVocabularyClient client,
        Func<bool> hasSession,
        Action<string>? log = null)
    {
        _client = client;
        _hasSession = hasSession;
        _log = log;
    }

    /// Live cap from the entitlements envelope; null = unlimited. Fires `Changed` whenever the
    /// cap actually changes.
    public void ApplyEntitlements(int? vocabularyActiveMax)
    {
        if (ActiveCap == vocabularyActiveMax) return;
        ActiveCap = vocabularyActiveMax;
        Changed?.Invoke();
    }

    /// Loads the list from the cloud once per session; a no-op once loaded, while a load is in
    /// flight, or without a session.
    public async Task RefreshOnceIfNeededAsync()
    {
        // The loaded flag is set only after a successful fetch, so a failed fetch leaves it unset
        // and the next call tries again.
        if (_hasLoadedThisSession || _isLoading || !_hasSession()) return;
        var gen = _generation;
        _isLoading = true;
        try
        {
            IReadOnlyList<VocabularyEntryDto> dtos;
            try
            {
                dtos = await _client.ListAsync();
            }
            catch (Exception ex)
            {
                _log?.Invoke($"vocab_fetch_failed {Detail(ex)}");
                return; // keeps whatever is already loaded; the next call retries
            }

            // Checked after the await because Clear() may run while the fetch is suspended.
            if (gen != _generation) return; // sign-out landed while this was in flight

            _entries.Clear();
            foreach (var dto in dtos) _entries.Add(Map(dto));
            _hasLoadedThisSession = true;
            Changed?.Invoke();

            // Terms left at pending get expanded now.
            await RetryPendingExpandsAsync(gen);
        }
        finally
        {
            // After Clear() the newer generation owns _isLoading; resetting it here could clear a
            // flag set by a newer session's load.
            if (gen == _generation) _isLoading = false;
        }
    }

    /// Add path: validate → create against the cloud → insert → expand. Returns null on
    /// success, otherwise the reason (cap/duplicate map from the cloud's structured errors;
    /// anything else is `Network`).
    public async Task<VocabularyError?> AddAsync(string canonical)
    {
        // A null cap means unlimited, so int.MaxValue stands in and the cap check never fires.
        var validation = VocabularyInputValidator.Validate(
            canonical, _entries, ActiveCap ?? int.MaxValue);
        if (!validation.Ok) return validation.Error;
        var text = validation.Trimmed!;

        var gen = _generation;
        VocabularyEntryDto created;
        try
        {
            // Created with no variants; they are filled in by the expand call after the entry is
            // shown.
            created = await _client.CreateAsync(text, Array.Empty<string>());
        }
        catch (Exception ex)
        {
            return MapAddError(ex);
        }
        // Reported as success even though nothing is inserted, since the list belongs to a session
        // that has ended.
        if (gen != _generation) return null; // sign-out landed mid-request; don't repopulate

        // Inserted only after the cloud accepts it, so every added entry carries the cloud's id.
        _entries.Insert(0, Map(created));
        Changed?.Invoke();

        // An expand failure is logged only; the entry stays pending and is retried on the
        // next session load.
        try
        {
            var expansion = await _client.ExpandAsync(created.Canonical);
            if (gen != _generation) return null; // cleared mid-expand
            // Matched by canonical, not index, since the list may have been reordered or trimmed
            // during the await.
            UpdateEntry(created.Canonical, expansion.Variants, ExpandStatus.Done);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"vocab_expand_failed {Detail(ex)}");
        }
        return null;
    }

    /// Removes the row immediately and deletes it in the cloud in the background; a failed
    /// cloud delete is logged, not shown.
    public void Remove(string canonical)
    {
        // Match is exact and case-sensitive, unlike the validator's duplicate check.
        var index = _entries.FindIndex(e => e.Canonical == canonical);
        if (index < 0) return;

        var removed = _entries[index];
        _entries.RemoveAt(index);
        Changed?.Invoke();

        // An entry without a ServerId has no cloud row to delete.
        var serverId = removed.ServerId;
        if (serverId is null) return;

        // Fire-and-forget: the row is already gone locally and DeleteOnServerAsync catches its own
        // failures.
        _ = DeleteOnServerAsync(serverId);
    }

    /// Signed-out cleanup; resets so the next session refetches.
    public void Clear()
    {
        // Bumping first invalidates every in-flight continuation before the list is emptied.
        _generation++;
        _hasLoadedThisSession = false;
        _isLoading = false;
        // An already-empty list skips Changed so listeners aren't notified of a no-op.
        if (_entries.Count == 0) return;
        _entries.Clear();
        Changed?.Invoke();
    }

    private async Task DeleteOnServerAsync(string serverId)
    {
        try
        {
            await _client.DeleteAsync(serverId);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"vocab_delete_failed {Detail(ex)}");
        }
    }

    /// Expands every entry still at pending, one at a time; failures are logged and the next
    /// entry is tried.
    private async Task RetryPendingExpandsAsync(int gen)
    {
        // Snapshot the names first; UpdateEntry replaces list items while this loop awaits.
        var pending = _entries
            .Where(e => e.Status == ExpandStatus.Pending)
            .Select(e => e.Canonical)
            .ToList();

        foreach (var canonical in pending)
        {
            // Checked before each request so a sign-out stops the loop without another cloud call.
            if (gen != _generation) return;
            try
            {
                var expansion = await _client.ExpandAsync(canonical);
                if (gen != _generation) return; // sign-out landed mid-request; don't repopulate
                UpdateEntry(canonical, expansion.Variants, ExpandStatus.Done);
            }
            catch (Exception ex)
            {
                _log?.Invoke($"vocab_retry_failed {Detail(ex)}");
            }
        }
    }

    /// Updates the loaded entry for `canonical` in place and notifies. If the entry is gone,
    /// does nothing.
    private void UpdateEntry(string canonical, IReadOnlyList<string> variants, ExpandStatus status)
    {
        var index = _entries.FindIndex(e => e.Canonical == canonical);
        if (index < 0) return;
        _entries[index] = _entries[index] with { Variants = variants, Status = status };
        Changed?.Invoke();
    }

    private static VocabularyEntry Map(VocabularyEntryDto dto)
        => new(dto.Canonical, dto.Variants, VocabularyEntry.ParseStatus(dto.Status), dto.Id);

    /// Structured cloud error tags map to the specific inline reasons; anything else
    /// (transport failure, 5xx, timeout) is `Network`.
    private static VocabularyError MapAddError(Exception ex) => ex switch
    {
        CloudException c when c.ErrorTag == "vocabulary_duplicate" => VocabularyError.Duplicate,
        CloudException c when c.ErrorTag == "vocabulary_cap_reached" => VocabularyError.CapReached,
        CloudException c when c.ErrorTag == "canonical_too_long" => VocabularyError.TooLong,
        CloudException c when c.ErrorTag == "canonical_empty_after_normalize" => VocabularyError.Empty,
        _ => VocabularyError.Network
    };

    /// <summary>
    /// Logs the cloud's detail when present, otherwise just the exception type name.
    /// </summary>
    private static string Detail(Exception ex) => (ex as CloudException)?.Detail ?? ex.GetType().Name;
}
