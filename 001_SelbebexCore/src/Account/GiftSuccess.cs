namespace Selbebex.Core.Account;

/// <summary>
/// Success payload of POST /v1/gifts/redeem and POST /v1/trial/start
/// (wire-contracts.md §2.5/§2.6 — structurally identical in the
/// compatibility window). The live/mock shape:
/// <c>{"ok":true,"campaign_name":"…","days_granted":30,"trial_end":null}</c>.
/// Failures ride HTTP ≥ 400 with the same {error, code} envelope;
/// redemption is denied while the account is active
/// (gifts.md §4.3 — surfaced by the dialog's inline error).
/// </summary>
public sealed record GiftSuccess(
    string CampaignName,
    int DaysGranted,
    DateTimeOffset? TrialEnd);
