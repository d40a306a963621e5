using System.Globalization;
using System.Text.Json;

namespace Selbebex.Core.Api;

/// <summary>Turns an HTTP response into a typed <see cref="CloudException"/>, shared by every endpoint
/// client. Provider-agnostic: the same error map for every endpoint.</summary>
public static class ResponseMapper
{
    /// <summary>THE response-body size bound (8 MiB) — one number for every endpoint client's
    /// reader, so no reader carries its own drifted copy.</summary>
    public const int MaxResponseBytes = 8 * 1024 * 1024;

    /// <summary>200-299 passes through; every other status throws per the error map below.</summary>
    public static void Validate(int statusCode, string body, string? retryAfterHeader)
    {
        switch (statusCode)
        {
            // A 2xx reply passes regardless of its body; decoding the body is left to each client.
            case >= 200 and <= 299:
                return;
            case 400:
                throw CloudException.Unexpected(400, AnyErrorTag(body));
            case 401:
                throw CloudException.Auth();
            case 403:
                throw CloudException.UpgradeRequired();
            case 413:
                throw CloudException.AudioTooLarge(DecodeDetailNumber(body, "size_mb"));
            case 415:
                throw CloudException.UnsupportedMediaType();
            case 429:
                // Order matters: an explicit rate_limited tag wins, then a 429 with no object
                // detail is treated as a rate limit too, and only a tagged or untagged detail
                // object reaches the quota branches.
                if (DecodeErrorTag(body) == "rate_limited")
                    throw CloudException.RateLimited(ParseRetryAfter(body, retryAfterHeader), DecodeDetailString(body, "scope"));
                if (!DetailEnvelopePresent(body))
                    throw CloudException.RateLimited(ParseRetryAfter(body, retryAfterHeader), scope: null);
                // Check the wire tag, never the free-form retry_after.
                if (DecodeErrorTag(body) == "onboarding_demo_exhausted")
                    throw CloudException.OnboardingDemoExhausted();
                // Any other detail object, including one with no error tag, is read as quota
                // exhaustion, with a null reset time if resets_at is absent or unparsable.
                throw CloudException.Quota(DecodeResetsAt(body));
            case 502:
                throw CloudException.Provider(DecodeUpstreamStatus(body));
            case 503:
                // The hard daily cap is 503 budget_exhausted_today + Retry-After — a distinct
                // headline from the 429 rate_limited backoff.
                if (DecodeErrorTag(body) == "budget_exhausted_today")
                    throw CloudException.BudgetExhausted(ParseRetryAfter(body, retryAfterHeader));
                // Any other 503 is a plain server error and stays retryable, unlike the budget
                // case.
                throw CloudException.Server(503);
            // This range sits after 502 and 503, so those two keep their own mappings.
            case >= 500 and <= 599:
                throw CloudException.Server(statusCode);
            default:
                throw CloudException.Unexpected(statusCode, AnyErrorTag(body));
        }
    }

    /// <summary>The body's <c>retry_after_seconds</c> number, falling back to the Retry-After
    /// header. The header parses CULTURE-INVARIANTLY, so a decimal point reads the same on
    /// every machine locale.</summary>
    public static double? ParseRetryAfter(string body, string? retryAfterHeader)
    {
        if (DecodeDetailNumber(body, "retry_after_seconds") is { } seconds)
            return seconds;
        // A body value wins over the header; a header in HTTP-date form does not parse as a number
        // and yields null.
        return retryAfterHeader is not null
            && double.TryParse(retryAfterHeader, NumberStyles.Float, CultureInfo.InvariantCulture, out var h) ? h : null;
    }

    // Optional payload members decode to null when absent, so a schema drift that drops one
    // degrades a variant rather than bricking the error path.
    private static bool DetailEnvelopePresent(string body) => TryGetDetail(body, out var detail) && detail.ValueKind == JsonValueKind.Object;
    private static string? DecodeErrorTag(string body) => DecodeDetailString(body, "error");

    private static string? AnyErrorTag(string body)
    {
        if (!TryGetDetail(body, out var detail)) return null;
        return detail.ValueKind switch
        {
            JsonValueKind.Object when detail.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String => e.GetString(),
            JsonValueKind.String => detail.GetString(),
            _ => null,
        };
    }

    private static string? DecodeDetailString(string body, string property)
        => TryGetDetail(body, out var detail) && detail.ValueKind == JsonValueKind.Object
            && detail.TryGetProperty(property, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    private static double? DecodeDetailNumber(string body, string property)
        => TryGetDetail(body, out var detail) && detail.ValueKind == JsonValueKind.Object
            && detail.TryGetProperty(property, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : null;

    private static int? DecodeUpstreamStatus(string body)
        => TryGetDetail(body, out var detail) && detail.ValueKind == JsonValueKind.Object
            && detail.TryGetProperty("upstream_status", out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : null;

    private static DateTimeOffset? DecodeResetsAt(string body)
        => DecodeDetailString(body, "resets_at") is { } s
            && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;

    private static bool TryGetDetail(string body, out JsonElement detail)
    {
        detail = default;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A non-object root, such as an array or bare string, returns false, and so does an
            // empty or non-JSON body through the JsonException catch; either way every decoder
            // yields null.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            if (!doc.RootElement.TryGetProperty("detail", out var d)) return false;
            detail = d.Clone(); // owned copy: the document is disposed when this method returns
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
