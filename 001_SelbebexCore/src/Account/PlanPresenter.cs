using System.Globalization;

namespace Selbebex.Core.Account;

/// <summary>
/// How the Plan section reads a <see cref="MeSnapshot"/>: every string and date the screen shows.
/// Pure and free of side effects.
/// </summary>
public static class PlanPresenter
{
    public enum PlanAction { Upgrade, ManageAndCancel, Resume, UpdatePayment }

    public static readonly IReadOnlyList<string> ProBenefits = ["Unlimited words", "Translation mode", "Custom tone", "Unlimited vocabulary"];

    public const string MonthlyPrice = "$14/mo";

    /// <summary>Smart manage verb — never "Manage subscription" (§2.10).</summary>
    public const string ManagePaymentLabel = "Manage payment method";

    /// <summary>§2.10 dunning CTA.</summary>
    public const string UpdatePaymentLabel = "Update payment method";

    /// <summary>The one link into Help → Cancel for an active/trialing sub (§2.18).</summary>
    public const string CancelLabel = "Cancel subscription";

    /// <summary>§2.12 reverse CTA.</summary>
    public const string ResumeLabel = "Resume subscription";

    /// <summary>Gift / dev-comp lines — there is no billing relationship to manage (§2.15.7).</summary>
    public const string NotCancelableLine = "Managed by Selbebex — contact support to make changes.";

    public const string CanceledNote = "Subscription canceled — no more charges";

    public const string CancelTitle = "Cancel Pro?";

    public const string LosePrefix = "After that, you lose";

    public const string KeepProLabel = "Keep Pro";

    public const string ConfirmCancelLabel = "Yes, cancel";

    /// <summary>
    /// Any plan code other than exactly "pro", including null, reads as the free plan.
    /// </summary>
    public static string PlanLine(MeSnapshot s)
    {
        if (s.PlanCode != "pro") return "Free plan";
        // A canceling Pro sub reads as ending, even during a trial. With no period end it falls
        // back to the trial end, then to undated wording.
        if (s.CancelAtPeriodEnd || s.InternalStatus == "canceled_active")
            return DateText(s.CurrentPeriodEnd ?? s.TrialEnd) is { Length: > 0 } end ? "Pro — ends " + end : "Pro — cancels at period end";
        if (s.InternalStatus == "trialing")
        {
            var t = DateText(s.TrialEnd);
            // Any provider other than "paddle", including null, reads as a free trial. A paddle
            // trial reads as a first charge.
            if (s.Provider != "paddle") return t.Length > 0 ? "Pro trial — until " + t : "Pro trial";
            return t.Length > 0 ? "Pro — first charge " + t : "Pro";
        }
        return "Pro";
    }

    /// <summary>The one-line substate under the heading.</summary>
    public static string HeroSubstate(MeSnapshot s) => Display(s) switch
    {
        PlanDisplay.Free => "Current plan · 2,000 words / week",
        PlanDisplay.PastDue => "Update your billing to keep Pro",
        PlanDisplay.ProCancels => DateText(s.CurrentPeriodEnd ?? s.TrialEnd) is { Length: > 0 } d ? "Cancels " + d : "Canceling",
        PlanDisplay.ProTrial => DateText(s.TrialEnd) is { Length: > 0 } d ? "Free trial ends " + d : "Free trial",
        PlanDisplay.ProPaidTrial => DateText(s.TrialEnd) is { Length: > 0 } d ? "First charge on " + d + " · " + MonthlyPrice : "Subscribed",
        _ => DateText(s.CurrentPeriodEnd) is { Length: > 0 } d ? "Renews " + d + " · " + MonthlyPrice : "Active"
    };

    /// <summary>
    /// Free → "With Pro you get"; a manual trial not set to cancel → "Your trial includes"; every
    /// other Pro state → "Your plan includes".
    /// </summary>
    public static string BenefitsHeading(MeSnapshot s)
    {
        if (s.PlanCode != "pro") return "With Pro you get";
        // A missing provider counts as manual.
        var manualTrial = s.InternalStatus == "trialing" && s.Provider is null or "manual";
        return manualTrial && !s.CancelAtPeriodEnd ? "Your trial includes" : "Your plan includes";
    }

    /// <summary>§2.10 CTA ownership table — all three strings verbatim.</summary>
    public static string UpgradeCta(MeSnapshot s) => s.PlanCode == "pro"
        ? "Subscribe to keep Pro · " + MonthlyPrice
        : "Upgrade to Pro · " + MonthlyPrice;

    /// <summary>What the primary button carries.</summary>
    public static PlanAction ActionFor(MeSnapshot s) => Display(s) switch
    {
        PlanDisplay.Free or PlanDisplay.ProTrial => PlanAction.Upgrade,
        PlanDisplay.ProPaidTrial or PlanDisplay.ProActive => PlanAction.ManageAndCancel,
        PlanDisplay.ProCancels => PlanAction.Resume,
        PlanDisplay.PastDue => PlanAction.UpdatePayment,
        _ => PlanAction.Upgrade
    };

    /// <summary>The line above the cancel modal's buttons — never claims a date when the sub row has no end date yet.</summary>
    public static string CancelUntilLine(MeSnapshot s) =>
        DateText(s.CurrentPeriodEnd ?? s.TrialEnd) is { Length: > 0 } d
            ? "You keep Pro until " + d + "."
            : "You keep Pro until the end of the current period.";

    /// <summary>The quota line: words used this week and when the count resets.</summary>
    public static string QuotaLine(MeSnapshot s)
    {
        var ci = CultureInfo.InvariantCulture;
        // Unlimited shows only the count, with no limit. A negative count shows as 0, e.g. 2500
        // gives "2,500 words this week".
        if (s.IsUnlimited) return Math.Max(0, s.WordsUsed).ToString("N0", ci) + " words this week";
        // Capped at the limit, so 2,300 used of 2,000 reads "2,000 / 2,000".
        var used = Math.Max(0, Math.Min(s.WordsUsed, s.WordsLimit)).ToString("N0", ci);
        var text = used + " / " + s.WordsLimit.ToString("N0", ci) + " words this week";
        // The weekday comes from the UTC time, so near midnight it can differ from the user's
        // local day.
        return s.PeriodResetsAt is { } t ? text + ". Resets " + t.UtcDateTime.ToString("dddd", ci) : text + ". Resets weekly";
    }

    /// <summary>
    /// Only a sub with no provider or a manual one can upgrade from here.
    /// </summary>
    public static bool CanUpgrade(MeSnapshot s) => s.Provider is null or "manual";

    /// <summary>
    /// Shown right after a redemption, and otherwise on Free or a manual trial until a gift has been redeemed.
    /// </summary>
    public static bool ShouldShowGiftRow(MeSnapshot s, bool justRedeemed)
    {
        // Checked before the null check, so the row still shows right after redemption with no
        // snapshot.
        if (justRedeemed) return true;
        if (s is null) return false;
        var d = Display(s);
        if (d is not (PlanDisplay.Free or PlanDisplay.ProTrial))
            return false;
        return !s.GiftRedeemed;
    }

    /// <summary>How much of the meter to fill. Unlimited is honestly full.</summary>
    public static double QuotaFraction(MeSnapshot s)
    {
        if (s.IsUnlimited) return 1;
        // A zero or negative limit avoids dividing by it: the meter is empty if nothing is used,
        // full otherwise.
        if (s.WordsLimit <= 0) return s.WordsUsed <= 0 ? 0 : 1;
        // 500 of 2,000 fills 0.25. Use past the limit stays at 1.
        return Math.Clamp(Math.Max(0, s.WordsUsed) / (double)s.WordsLimit, 0, 1);
    }

    /// <summary>The tile's right-hand meta — what the sidebar never said (§2.15).</summary>
    public static string TileMeta(MeSnapshot s) => Display(s) switch
    {
        PlanDisplay.Free => "Free",
        PlanDisplay.PastDue => "Payment failed",
        PlanDisplay.ProTrial => Dated("Trial ends", s.TrialEnd),
        PlanDisplay.ProPaidTrial => Dated("First charge", s.TrialEnd),
        PlanDisplay.ProCancels => Dated("Cancels", s.CurrentPeriodEnd ?? s.TrialEnd),
        _ => Dated("Renews", s.CurrentPeriodEnd)
    };

    /// <summary>The tile's right-aligned signal: TRIAL during a manual trial, PRO for the other Pro states except past due.</summary>
    public static string? TilePill(MeSnapshot s) => Display(s) switch
    {
        PlanDisplay.ProTrial => "TRIAL",
        PlanDisplay.ProPaidTrial or PlanDisplay.ProCancels or PlanDisplay.ProActive => "PRO",
        _ => null
    };

    /// <summary>
    /// The one decision the whole page reads off: internal_status + cancel_at_period_end (§2.10).
    /// past_due is checked before cancel_at_period_end.
    /// </summary>
    private static PlanDisplay Display(MeSnapshot s)
    {
        // Every display method starts here, so a non-pro plan is Free whatever its status.
        if (s.PlanCode != "pro") return PlanDisplay.Free;
        // past_due wins over the cancel flag, so a failed payment still asks for billing.
        if (s.InternalStatus == "past_due") return PlanDisplay.PastDue;
        if (s.CancelAtPeriodEnd || s.InternalStatus == "canceled_active") return PlanDisplay.ProCancels;
        // A manual or providerless trial is a free trial. Any other provider means a paid trial
        // with a first charge.
        if (s.InternalStatus == "trialing")
            return s.Provider is null or "manual" ? PlanDisplay.ProTrial : PlanDisplay.ProPaidTrial;
        return PlanDisplay.ProActive;
    }

    private enum PlanDisplay { Free, ProTrial, ProPaidTrial, ProActive, ProCancels, PastDue }

    /// <summary>
    /// A missing date falls back to "Pro" rather than a bare prefix.
    /// </summary>
    private static string Dated(string prefix, DateTimeOffset? d) =>
        d is { } t ? prefix + " " + t.UtcDateTime.ToString("MMM d", CultureInfo.InvariantCulture) : "Pro";

    /// <summary>
    /// Callers test Length &gt; 0 on the result to choose undated wording. Dates show in UTC as
    /// abbreviated month, day and four-digit year.
    /// </summary>
    internal static string DateText(DateTimeOffset? d) =>
        d is { } t ? t.UtcDateTime.ToString("MMM d, yyyy", CultureInfo.InvariantCulture) : "";
}

/// <summary>State of a gift redemption in the panel.</summary>
public enum GiftStatus { Idle, Redeeming, Failed, Succeeded }
