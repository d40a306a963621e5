/*
 * Calls the billing endpoints as the signed-in user. Each public method hands a request builder to
 * the shared auth retry, the builder makes a fresh POST with a bearer token and sends it through
 * ApiTransport, and the returned JSON body is read for the needed fields. Checkout, portal and
 * gift calls decode properties and turn a shape mismatch into a decoding error that names only the
 * exception type. Cancel and resume ignore the body, so success just means the transport and
 * response validation did not throw.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Selbebex.Core.Account;

namespace Selbebex.Core.Api;

// Reuses `AuthRetry.WithRefreshOnceAsync` for every call — the actual
// refresh-then-retry-once logic lives there, not in this class.
public sealed class BillingClient
{
    public const string ProMonthlyPriceCode = "pro_monthly";

    /// <summary>
    /// Applies per attempt, so a call that refreshes and retries can wait for up to two timeouts.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _http;
    private readonly Uri _baseUrl;
    private readonly IAuthTokenSource _auth;
    private readonly Action<string>? _log;

    public BillingClient(HttpClient http, Uri baseUrl, IAuthTokenSource auth, Action<string>? log = null)
    {
        _http = http;
        _baseUrl = baseUrl;
        _auth = auth;
        _log = log;
    }

    public async Task<string> CheckoutUrlAsync(string priceCode = ProMonthlyPriceCode, CancellationToken ct = default)
    {
        // The lambda is invoked again on retry, so a new request message is built for each
        // attempt. An HttpRequestMessage that was already sent cannot be sent again.
        var body = await AuthRetry.WithRefreshOnceAsync(
                _auth,
                token => SendAsync(token, priceCode, ct))
            .ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("checkout_url").GetString()
                ?? throw new JsonException("checkout_url is null");
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw CloudException.DecodingFailed(ex.GetType().Name);
        }
    }

    public async Task<string> PortalUrlAsync(CancellationToken ct = default)
    {
        var body = await AuthRetry.WithRefreshOnceAsync(
                _auth,
                token => SendNoBodyAsync(token, "v1/billing/portal", "billing_portal", ct))
            .ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("portal_url").GetString()
                ?? throw new JsonException("portal_url is null");
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw CloudException.DecodingFailed(ex.GetType().Name);
        }
    }

    /// <summary>
    /// Cancel and resume go through PostActionAsync, which drops the response body.
    /// </summary>
    public Task CancelAsync(CancellationToken ct = default) =>
        PostActionAsync("v1/billing/cancel", "billing_cancel", ct);

    public Task ResumeAsync(CancellationToken ct = default) =>
        PostActionAsync("v1/billing/resume", "billing_resume", ct);

    public async Task<GiftSuccess> RedeemGiftAsync(string code, CancellationToken ct = default)
    {
        var body = await AuthRetry.WithRefreshOnceAsync(
                _auth,
                token => SendGiftAsync(token, code, ct))
            .ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var campaignName = root.GetProperty("campaign_name").GetString()
                ?? throw new JsonException("campaign_name is null");
            // days_granted must be a JSON number read as a 32-bit integer. campaign_name must be a
            // non-null string.
            var daysGranted = root.GetProperty("days_granted").GetInt32();
            var trialEnd = OptDate(root, "trial_end");
            return new GiftSuccess(campaignName, daysGranted, trialEnd);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw CloudException.DecodingFailed(ex.GetType().Name);
        }
    }

    private async Task<string> SendGiftAsync(string token, string code, CancellationToken ct)
    {
        // Serializing through a dictionary escapes the user-entered code and yields a body of the
        // form {"code":"..."}.
        var json = JsonSerializer.Serialize(new Dictionary<string, string> { ["code"] = code });
        // new Uri(base, relative) follows standard resolution: if _baseUrl has no trailing slash,
        // its last path segment is replaced.
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "v1/billing/gift/redeem"))
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        return await ApiTransport.SendForBodyAsync(_http, req, RequestTimeout, _log, "billing_gift", ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the property is absent, is not a JSON string, or does not parse as a date
    /// in the invariant culture, so a bad trial_end never fails the whole redeem.
    /// </summary>
    private static DateTimeOffset? OptDate(JsonElement obj, string name)
    {
        if (obj.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(el.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
        {
            return value;
        }

        return null;
    }

    private async Task PostActionAsync(string path, string opTag, CancellationToken ct)
    {
        await AuthRetry.WithRefreshOnceAsync(
                _auth,
                token => SendNoBodyAsync(token, path, opTag, ct))
            .ConfigureAwait(false);
    }

    private async Task<string> SendAsync(string token, string priceCode, CancellationToken ct)
    {
        // Same shape as SendGiftAsync, but the body is {"price_code": priceCode}.
        var json = JsonSerializer.Serialize(new Dictionary<string, string> { ["price_code"] = priceCode });
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "v1/billing/checkout"))
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        return await ApiTransport.SendForBodyAsync(_http, req, RequestTimeout, _log, "billing_checkout", ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Used for endpoints that take no request body. opTag only labels network-error log lines.
    /// </summary>
    private async Task<string> SendNoBodyAsync(string token, string path, string opTag, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, path));
        req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        return await ApiTransport.SendForBodyAsync(_http, req, RequestTimeout, _log, opTag, ct)
            .ConfigureAwait(false);
    }
}
