namespace Selbebex.Core.Api;

/// <summary>One typed error, thrown by the client boundary. The variants carry rich payloads
/// (quota exhaustion carries <c>resets_at</c>, rate-limit carries <c>retry_after</c>), so call
/// sites never string-match.
///
/// Thrown, not returned: every caller is async, and the shared refresh-once wrapper inspects
/// this type between attempts, so the exception carries the payload the mapper extracted
/// from the body.</summary>
public sealed class CloudException : Exception
{
    public CloudErrorKind Kind { get; }
    public string? NetworkCode { get; private init; }
    public int? StatusCode { get; private init; }
    public string? ErrorTag { get; private init; }
    public DateTimeOffset? ResetsAt { get; private init; }
    public double? RetryAfterSeconds { get; private init; }
    public string? Scope { get; private init; }
    public double? SizeMb { get; private init; }
    public int? UpstreamStatus { get; private init; }

    /// <summary>
    /// Kind is the only member set for every variant; each factory sets just the payload fields its
    /// kind carries and leaves the rest null.
    /// </summary>
    private CloudException(CloudErrorKind kind, string message) : base(message) => Kind = kind;

    // ------ factories ------

    public static CloudException NetworkFailure(string code)
        => new(CloudErrorKind.Network, "network_" + code) { NetworkCode = code };
    public static CloudException MissingToken() => new(CloudErrorKind.MissingToken, "missing_token");
    public static CloudException Auth() => new(CloudErrorKind.AuthError, "auth_error");
    public static CloudException Quota(DateTimeOffset? resetsAt)
        => new(CloudErrorKind.QuotaExceeded, "quota_exceeded") { ResetsAt = resetsAt };
    public static CloudException UpgradeRequired() => new(CloudErrorKind.UpgradeRequired, "upgrade_required");
    public static CloudException AudioTooLarge(double? sizeMb)
        => new(CloudErrorKind.AudioTooLarge, "audio_too_large") { SizeMb = sizeMb };
    public static CloudException UnsupportedMediaType() => new(CloudErrorKind.UnsupportedMediaType, "unsupported_media_type");
    public static CloudException Provider(int? upstreamStatus)
        => new(CloudErrorKind.ProviderError, "provider_error") { UpstreamStatus = upstreamStatus };
    public static CloudException Server(int statusCode)
        => new(CloudErrorKind.ServerError, $"server_{statusCode}") { StatusCode = statusCode };
    public static CloudException Unexpected(int statusCode, string? errorTag = null)
        => new(CloudErrorKind.UnexpectedStatus, errorTag is not null ? $"status_{statusCode}_{errorTag}" : "status_" + statusCode)
        {
            StatusCode = statusCode,
            ErrorTag = errorTag,
        };
    public static CloudException InvalidResponse() => new(CloudErrorKind.InvalidResponse, "invalid_response");
    public static CloudException DecodingFailed(string what) => new(CloudErrorKind.DecodingFailed, "decoding_failed_" + what);
    public static CloudException EncodingFailed(string what) => new(CloudErrorKind.EncodingFailed, "encoding_failed_" + what);
    public static CloudException RateLimited(double? retryAfterSeconds, string? scope)
        => new(CloudErrorKind.RateLimited, "rate_limited") { RetryAfterSeconds = retryAfterSeconds, Scope = scope };
    public static CloudException BudgetExhausted(double? retryAfterSeconds)
        => new(CloudErrorKind.BudgetExhausted, "budget_exhausted") { RetryAfterSeconds = retryAfterSeconds };
    public static CloudException OnboardingDemoExhausted()
        => new(CloudErrorKind.OnboardingDemoExhausted, "onboarding_demo_exhausted");

    /// <summary>The honest retry predicate — network / 5xx / rate-limited. Cost-controlled and
    /// terminal errors are NEVER retryable.</summary>
    public bool IsRetryable => Kind switch
    {
        CloudErrorKind.Network or CloudErrorKind.ProviderError or CloudErrorKind.ServerError or CloudErrorKind.RateLimited => true,
        _ => false,
    };

    /// <summary>The error's message tag — for call sites that inspect WHICH error occurred and
    /// would otherwise have to match the type plus a sub-discriminator.</summary>
    public string Detail => Message;

    /// <summary>The diagnostics-detail suffix — numeric and categorical ONLY, never the body or
    /// the token. Built from the payload the mapper extracted, so it sees the
    /// <c>rate_limited</c> scope, the decimal-second cooldown, and the provider's own status —
    /// it never parses the display <c>Message</c>.</summary>
    public string RetryDetail => Kind switch
    {
        CloudErrorKind.RateLimited => "code=rate_limited scope=" + (Scope ?? "?") + " retry_after="
            + (RetryAfterSeconds?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? "-"),
        CloudErrorKind.ServerError => $"code=server_error upstream={StatusCode}",
        CloudErrorKind.ProviderError => "code=provider_error upstream=" + (UpstreamStatus?.ToString() ?? "-"),
        CloudErrorKind.Network => "code=network detail=" + NetworkCode,
        _ => "code=" + Detail,
    };
}
