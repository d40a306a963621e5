/*
 * Lists the kinds of failure a cloud call can report, covering network, auth, quota and rate
 * limits, payloads, server errors and decoding.
 */
namespace Selbebex.Core.Api;

public enum CloudErrorKind
{
    Network,
    MissingToken,
    AuthError,
    QuotaExceeded,
    UpgradeRequired,
    AudioTooLarge,
    UnsupportedMediaType,
    ProviderError,
    ServerError,
    UnexpectedStatus,
    InvalidResponse,
    DecodingFailed,
    EncodingFailed,
    RateLimited,
    BudgetExhausted,
    OnboardingDemoExhausted
}
