namespace Selbebex.Core.Account;

/// <summary>What the gift-code row renders: Idle | Redeeming | Failed(message) | Succeeded.
/// The message carries the copy, so the view never branches on a CloudException.</summary>
public sealed record GiftState(GiftStatus Status, string Message, GiftSuccess Success)
{
    public static readonly GiftState Idle     = new(GiftStatus.Idle,      Message: null, Success: null);
    public static readonly GiftState Redeeming = new(GiftStatus.Redeeming, Message: null, Success: null);

    public static GiftState Failed(string message) => new(GiftStatus.Failed, message, Success: null);
    public static GiftState Succeeded(GiftSuccess s) => new(GiftStatus.Succeeded, Message: null, Success: s);
}

/// <summary>User-facing copy for gift-code redemption.
/// Known error tags map to their own line; a rate-limited request gets a “wait and retry” line,
/// a 503 the unavailable line, and everything else the generic line.</summary>
public static class GiftCopy
{
    public const string Generic     = "Something went wrong. Check your connection and try again.";
    public const string RateLimited = "Too many attempts. Wait a moment and try again.";

    static readonly Dictionary<string, string> Known = new()
    {
        ["unknown_gift_code"]             = "We don't recognise that code. Check it and try again.",
        ["gift_campaign_disabled"]        = "This gift code is no longer active.",
        ["gift_campaign_expired"]         = "This gift code has expired.",
        ["gift_campaign_exhausted"]       = "This code has already been used up.",
        ["gift_not_available_on_paid_plan"] = "You're already on a paid plan, so there's nothing to add.",
        ["gift_already_active"]           = "You already have Pro on this account.",
        ["gift_already_redeemed"]         = "This account has already used a gift code.",
        // Also used for a 503 that carries no known tag.
        ["gift_unavailable"]              = "Gift codes are temporarily unavailable. Try again shortly.",
    };

    /// <summary>
    /// Order matters: a known tag wins over status, so a 503 carrying "gift_campaign_expired" shows
    /// the expired line, not the unavailable one.
    /// </summary>
    public static string Message(Exception ex) => ex switch
    {
        Selbebex.Core.Api.CloudException c => c.ErrorTag is { } t && Known.TryGetValue(t, out var m) ? m
            : c.Kind == Selbebex.Core.Api.CloudErrorKind.RateLimited ? RateLimited
            : c.Kind == Selbebex.Core.Api.CloudErrorKind.ServerError && c.StatusCode == 503 ? Known["gift_unavailable"]
            : Generic,
        _ => Generic
    };

    /// <summary>
    /// With no trial end, the line reports only the day count.
    /// </summary>
    public static string SuccessLine(GiftSuccess s) =>
        s.TrialEnd is { } e
            ? $"Pro is yours until {PlanPresenter.DateText(e)}. {s.DaysGranted} days added."
            : $"Pro extended by {s.DaysGranted} days.";
}

/// <summary>Owns the gift-code state machine: Redeeming →
/// Failed / Succeeded, plus a generation counter so a result that lands after the token
/// was revoked is discarded rather than flipping a signed-out UI to “added 30 days”.</summary>
public sealed class GiftRedeemer
{
    public GiftState State { get; private set; } = GiftState.Idle;

    /// <summary>Seam over the client's gift redemption call.</summary>
    readonly Func<string, CancellationToken, Task<GiftSuccess>> _redeem;
    readonly Func<Task>? _onRedeemed;
    readonly Action<string>? _log;
    public GiftRedeemer(Func<string, CancellationToken, Task<GiftSuccess>> redeem, Func<Task>? onRedeemed = null, Action<string>? log = null)
    { _redeem = redeem; _onRedeemed = onRedeemed; _log = log; }

    /// <summary>The surface subscribes and re-reads State.</summary>
    public event Action? Changed;

    int _generation;

    public async Task RedeemAsync(string rawCode, CancellationToken ct = default)
    {
        // A second tap while a call is in flight is ignored rather than queued, so at most one
        // redeem runs at a time.
        if (State.Status == GiftStatus.Redeeming) return;          // in-flight re-entry guard
        var code = rawCode.Trim();
        // Whitespace-only input sends no request and leaves State untouched, with no Changed
        // event.
        if (code.Length == 0) return;
        // Captured before the await; any later ResetOnSignOut makes it differ from _generation.
        var gen = _generation;
        State = GiftState.Redeeming; Changed?.Invoke();
        try
        {
            var success = await _redeem(code, ct);
            // The sign-out bump happened while the call was awaited, so this result belongs to a
            // dead session; leave State as ResetOnSignOut set it.
            if (gen != _generation) { _log?.Invoke("gift_redeem_discarded stale_generation"); return; }
            State = GiftState.Succeeded(success); Changed?.Invoke();
        }
        catch (Exception ex)
        {
            // Same check on failure: an error from a revoked token must not show a Failed message
            // on a signed-out surface.
            if (gen != _generation) { _log?.Invoke("gift_redeem_discarded stale_generation"); return; }
            State = GiftState.Failed(GiftCopy.Message(ex)); Changed?.Invoke();
            _log?.Invoke("gift_redeem_failed " + ((ex as Selbebex.Core.Api.CloudException)?.Detail ?? ex.GetType().Name));
        }

        // A successful redeem refreshes the account so the granted days show without a relaunch.
        // Best-effort: a failed refresh must never undo the Succeeded state.
        if (State.Status == GiftStatus.Succeeded && _onRedeemed is { } onOk)
            try { await onOk(); } catch (Exception ex) { _log?.Invoke("gift_me_refresh_failed " + ex.GetType().Name); }
    }

    public void Reset()
    {
        // Returning here keeps the Redeeming state intact so the pending result can still land.
        if (State.Status == GiftStatus.Redeeming) return;          // never reset mid request; disable instead
        State = GiftState.Idle;
    }

    /// <summary>Token dies. Bump first so a redeem still in flight is ignored
    /// when it resolves, then clear.</summary>
    public void ResetOnSignOut()
    {
        // Bump before clearing; the counter only grows, so every request started earlier is stale
        // from now on.
        _generation++;
        State = GiftState.Idle;
    }
}
