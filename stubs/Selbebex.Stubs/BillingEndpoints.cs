// Stand-in for billing (/v1/billing/*). No payment provider stands behind it: it answers unpaid.
// Checkout and portal URLs point at pages on this server that say nothing is paid; the plan stays
// free, cancel and resume have no subscription to act on, and no gift code is known.

using System.Text.Json;

namespace Selbebex.Stubs;

public static class BillingEndpoints
{
    private const string UnpaidPage =
        "<!doctype html><title>Selbebex billing stand-in</title>" +
        "<p>This is the billing stand-in. Nothing is paid here, and the plan stays free.</p>";

    public static void Map(WebApplication app, StubState state)
    {
        app.MapPost("/v1/billing/checkout", (HttpRequest req, JsonElement body) => ApiEndpoints.Authed(state, req, _ =>
            Results.Json(new
            {
                checkout_url = $"{req.Scheme}://{req.Host}/billing/checkout?price_code="
                    + Uri.EscapeDataString(ApiEndpoints.Str(body, "price_code") ?? ""),
            })));

        app.MapPost("/v1/billing/portal", (HttpRequest req) => ApiEndpoints.Authed(state, req, _ =>
            Results.Json(new { portal_url = $"{req.Scheme}://{req.Host}/billing/portal" })));

        app.MapPost("/v1/billing/cancel", (HttpRequest req) => ApiEndpoints.Authed(state, req, _ =>
            ApiEndpoints.Error(409, "no_subscription")));

        app.MapPost("/v1/billing/resume", (HttpRequest req) => ApiEndpoints.Authed(state, req, _ =>
            ApiEndpoints.Error(409, "no_subscription")));

        app.MapPost("/v1/billing/gift/redeem", (HttpRequest req) => ApiEndpoints.Authed(state, req, _ =>
            ApiEndpoints.Error(404, "unknown_gift_code")));

        app.MapGet("/billing/checkout", () => Results.Content(UnpaidPage, "text/html"));
        app.MapGet("/billing/portal", () => Results.Content(UnpaidPage, "text/html"));
    }
}
