namespace Selbebex.Core.Account;

/// <summary>
/// The auth-agnostic snapshot holder behind the tray, Account dialog and
/// native login window (slice 3). Deliberately NO refresh timer — macOS's
/// AccountStateStore fetches on lifecycle edges only, never
/// timer-driven (account-login-window.md §6.4).
///
/// Refresh mechanics mirror macOS:
/// - in-flight coalescing per GENERATION, not per call: a
///   <see cref="Clear"/> bumps the generation, and a refresh belonging to
///   an older generation must never repopulate the store
///   (account-login-window.md §6.4; macOS coalesces a concurrent refresh
///   for the same client generation);
/// - a failed refresh KEEPS the last-known snapshot
///   (account-login-window.md §6.5) — the store never invents a
///   logged-out state from a transport error, and never touches the
///   dictation cache (transcription-provider-rollout.md §7).
///
/// Thread-safety: single owner. Every caller is Windows-side and
/// marshalled to the UI thread, matching the single-threaded security
/// model (crypto.md §4) — the store holds no lock and spawns nothing, so
/// it stays trivially unit-testable (docs/testing.md §2.2).
/// </summary>
public sealed class AccountStateStore
{
    private readonly Func<CancellationToken, Task<MeSnapshot>> _fetch;
    private readonly Action<string>? _log;

    // The one in-flight refresh, tagged with the generation it observed
    // at start. Cleared only by that generation's own completion.
    private (int Generation, Task Operation)? _inFlight;

    // Bumped by Clear; a refresh completing under a different value than
    // it observed at start is a stale epoch and is discarded.
    private int _generation;

    public MeSnapshot? Snapshot { get; private set; }

    /// <summary>
    /// Fires on the calling (UI) thread whenever the effective state
    /// changes — a refresh landing a snapshot, or <see cref="Clear"/>
    /// dropping one. This is the change seam the slice-6 entitlement gate
    /// re-evaluates on (capture-pipeline.md §4.2 — "account state changed
    /// mid-window": a tier loss mid-recording disables queued chunks while
    /// in-flight ones still finish).
    /// </summary>
    public event Action? Changed;

    /// <param name="fetch">
    /// GET /v1/me. A thrown exception leaves the last-known snapshot in
    /// place.
    /// </param>
    public AccountStateStore(
        Func<CancellationToken, Task<MeSnapshot>> fetch,
        Action<string>? log = null)
    {
        _fetch = fetch;
        _log = log;
    }

    /// <summary>
    /// Starts a refresh unless one is already running for the current
    /// generation, in which case that operation is returned — callers
    /// ride the existing fetch instead of stacking requests
    /// (account-login-window.md §6.4).
    ///
    /// Success replaces the snapshot; a thrown exception leaves it
    /// untouched. Exceptions are swallowed on this internal seam: a
    /// refresh trigger must never crash the lifecycle edge that fired it.
    /// </summary>
    public Task RefreshAsync(CancellationToken ct = default)
    {
        // Coalescing holds only for the same generation: after Clear, a refresh still running for
        // the old generation is ignored and a new fetch starts.
        if (_inFlight is { } current && current.Generation == _generation)
        {
            return current.Operation;
        }

        // The generation is read now, before awaiting, so RunAsync can detect a Clear that lands
        // while the fetch is in flight.
        var operation = RunAsync(_generation, ct);
        // If _fetch completes synchronously, RunAsync's finally ran before _inFlight was set, so
        // the slot must stay empty.
        if (!operation.IsCompleted)
        {
            // A synchronously finished run has already passed its slot
            // cleanup; storing it would make later refreshes of this
            // generation coalesce onto a task that is already done.
            _inFlight = (_generation, operation);
        }
        return operation;
    }

    /// <summary>
    /// Drops the snapshot and invalidates any refresh that is mid-flight.
    /// Called on explicit logout (PUT /v1/session/device → 204,
    /// wire-contracts.md §1.2) and on login success / deep-link login to
    /// erase the previous account before the new one hydrates
    /// (account-login-window.md §6.4, §8).
    /// </summary>
    public void Clear()
    {
        // Bumped even when no snapshot exists, so a refresh started before a logout or login still
        // gets discarded.
        _generation++;
        // Changed fires only on a real transition; clearing an already empty store raises no
        // event.
        if (Snapshot is null)
        {
            return;
        }

        Snapshot = null;
        Changed?.Invoke();
    }

    private async Task RunAsync(int generation, CancellationToken ct)
    {
        try
        {
            // No ConfigureAwait(false): the continuation must come back to the UI thread, because
            // the store holds no lock and Changed handlers expect that thread.
            var snapshot = await _fetch(ct);
            // A snapshot fetched for a cleared account is dropped here so the previous user's data
            // never reappears after Clear.
            if (generation != _generation)
            {
                _log?.Invoke("me_refresh_discarded stale_generation");
                return;
            }

            Snapshot = snapshot;
            // Mirrors the macOS breadcrumb: the resolved plan and quota
            // in the dev log, honouring the capture-retention scope note.
            _log?.Invoke(
                $"me_refreshed plan={snapshot.PlanCode} provider={snapshot.Provider ?? "-"} " +
                $"status={snapshot.InternalStatus ?? "-"} " +
                $"words={snapshot.WordsUsed}/" +
                $"{(snapshot.IsUnlimited ? "unlimited" : snapshot.WordsLimit.ToString())}");
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            _log?.Invoke(
                "me_refresh_failed " + ((ex as Api.CloudException)?.Detail ?? ex.GetType().Name));
        }
        finally
        {
            // Only the generation a task owns may clear its slot — a task
            // orphaned by Clear must not erase the current generation's
            // in-flight operation.
            if (_inFlight is { } current && current.Generation == generation)
            {
                _inFlight = null;
            }
        }
    }
}
