/*
 * Checks PlanPresenter's plan line, action and quota text, BillingClient's checkout, portal and
 * gift calls through FakeHttp, and GiftRedeemer's state across success, refusal and sign-out. The
 * static using lets tests call the presenter's members without a prefix.
 */
using Selbebex.Core.Account;
using Selbebex.Core.Api;
using static Selbebex.Core.Account.PlanPresenter;

namespace Selbebex.Core.Tests;

/// Job 6: plan lines and actions, billing URLs and gift codes.
public class PlanBillingTests
{
    private static readonly DateTimeOffset End = new(2030, 3, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Snapshots differ only in plan code, status, provider and the two flags; with 10 of 2,000
    /// words used, both date slots set to End so dated lines read Mar 1, 2030, and a null period
    /// reset unless a test sets PeriodResetsAt.
    /// </summary>
    private static MeSnapshot Plan(string code, string? status = null, string? provider = null, bool cancels = false, bool gift = false)
        => new("a@b.c", 10, 2000, null, code, provider, status, End, End, cancels, gift, MeEntitlements.FreeDefaults);

    [Fact]
    public void Each_plan_state_gets_its_line_and_action()
    {
        Assert.Equal(("Free plan", PlanAction.Upgrade), (PlanLine(Plan("free")), ActionFor(Plan("free"))));
        // An active paddle plan reads plain "Pro" with manage-and-cancel; a pending cancellation
        // shows the end date and offers Resume; past_due asks for a payment update. A trial
        // without a provider reads "trial — until" and still offers Upgrade, while a trial with a
        // provider reads "first charge".
        Assert.Equal(("Pro", PlanAction.ManageAndCancel), (PlanLine(Plan("pro", "active", "paddle")), ActionFor(Plan("pro", "active", "paddle"))));
        Assert.Equal(("Pro — ends Mar 1, 2030", PlanAction.Resume), (PlanLine(Plan("pro", cancels: true)), ActionFor(Plan("pro", cancels: true))));
        Assert.Equal(PlanAction.UpdatePayment, ActionFor(Plan("pro", "past_due")));
        Assert.Equal(("Pro trial — until Mar 1, 2030", PlanAction.Upgrade), (PlanLine(Plan("pro", "trialing")), ActionFor(Plan("pro", "trialing"))));
        Assert.Equal("Pro — first charge Mar 1, 2030", PlanLine(Plan("pro", "trialing", "paddle")));
    }

    [Fact]
    public void The_gift_row_shows_only_for_free_or_trial_accounts_without_a_gift()
    {
        // The row shows for a free account without a gift and hides once a gift is held or the
        // plan is active Pro. With justRedeemed set, it stays visible even on active Pro.
        Assert.True(ShouldShowGiftRow(Plan("free"), justRedeemed: false));
        Assert.False(ShouldShowGiftRow(Plan("free", gift: true), justRedeemed: false));
        Assert.False(ShouldShowGiftRow(Plan("pro", "active"), justRedeemed: false));
        Assert.True(ShouldShowGiftRow(Plan("pro", "active"), justRedeemed: true));
    }

    [Fact]
    public void The_quota_line_clamps_usage_and_names_the_reset_day()
    {
        // 2,500 used against 2,000 is clamped to "2,000 / 2,000" with a fraction of 1; 6 Jan 2030
        // falls on a Sunday, which the line names as the reset day.
        var over = Plan("free") with { WordsUsed = 2500, PeriodResetsAt = new DateTimeOffset(2030, 1, 6, 0, 0, 0, TimeSpan.Zero) };
        Assert.Equal("2,000 / 2,000 words this week. Resets Sunday", QuotaLine(over));
        Assert.Equal(1, QuotaFraction(over));
    }

    [Fact]
    public async Task Checkout_and_portal_return_the_urls_the_server_gives()
    {
        // The handler routes by path: the checkout path gets a checkout_url, and any other path
        // gets a portal_url.
        var http = new FakeHttp((req, _) => req.RequestUri!.AbsolutePath == "/v1/billing/checkout"
            ? FakeHttp.Json(200, """{"checkout_url":"https://pay.test/c"}""")
            : FakeHttp.Json(200, """{"portal_url":"https://pay.test/p"}"""));
        var billing = new BillingClient(http.Client(), FakeHttp.Base, new DevTokenSource("t"));

        Assert.Equal("https://pay.test/c", await billing.CheckoutUrlAsync());
        Assert.Equal("https://pay.test/p", await billing.PortalUrlAsync());
        // The first request, the checkout, is expected to name the pro_monthly price code in its
        // body.
        Assert.Contains("\"price_code\":\"pro_monthly\"", http.Requests[0].Body);
    }

    [Fact]
    public async Task A_redeemed_gift_succeeds_and_refreshes_the_account()
    {
        var http = new FakeHttp((_, _) => FakeHttp.Json(200, """{"ok":true,"campaign_name":"Launch","days_granted":30,"trial_end":"2030-03-01T00:00:00Z"}"""));
        var billing = new BillingClient(http.Client(), FakeHttp.Base, new DevTokenSource("t"));
        var refreshed = false;
        // The second callback only flips a flag, so the test can prove that a successful redeem
        // refreshes the account.
        var gift = new GiftRedeemer(billing.RedeemGiftAsync, () => { refreshed = true; return Task.CompletedTask; });

        // The surrounding spaces are trimmed before sending, as the body check for "LAUNCH30"
        // shows.
        await gift.RedeemAsync("  LAUNCH30 ");

        Assert.Equal(GiftStatus.Succeeded, gift.State.Status);
        // The success line is built from the reply's trial_end and days_granted.
        Assert.Equal("Pro is yours until Mar 1, 2030. 30 days added.", GiftCopy.SuccessLine(gift.State.Success));
        Assert.Contains("\"code\":\"LAUNCH30\"", http.Requests.Single().Body);
        Assert.True(refreshed);
    }

    /// <summary>
    /// A 404 with unknown_gift_code and a 503 with an empty body each map to their own message.
    /// RedeemAsync ends in Failed instead of throwing.
    /// </summary>
    [Theory]
    [InlineData(404, """{"detail":{"error":"unknown_gift_code"}}""", "We don't recognise that code. Check it and try again.")]
    [InlineData(503, "{}", "Gift codes are temporarily unavailable. Try again shortly.")]
    public async Task A_refused_gift_shows_its_copy(int status, string body, string message)
    {
        var http = new FakeHttp((_, _) => FakeHttp.Json(status, body));
        var gift = new GiftRedeemer(new BillingClient(http.Client(), FakeHttp.Base, new DevTokenSource("t")).RedeemGiftAsync);

        await gift.RedeemAsync("NOPE");

        Assert.Equal((GiftStatus.Failed, message), (gift.State.Status, gift.State.Message));
    }

    [Fact]
    public async Task A_gift_result_after_sign_out_is_discarded()
    {
        var reply = new TaskCompletionSource<GiftSuccess>();
        // The reply task stays open, so a sign-out can land between the request and its result.
        var gift = new GiftRedeemer((_, _) => reply.Task);

        var redeem = gift.RedeemAsync("CODE");
        // The reset runs before the result arrives; once the result does arrive, the state must
        // stay Idle, so the late success is dropped.
        gift.ResetOnSignOut();
        reply.SetResult(new GiftSuccess("x", 30, null));
        await redeem;

        Assert.Equal(GiftStatus.Idle, gift.State.Status);
    }
}
