using Selbebex.Core.Api;

namespace Selbebex.App;

/// <summary>
/// The API clients the shell wires stage implementations with. Billing, vocabulary, the
/// onboarding demo and the session check may be null.
/// </summary>
internal sealed record ApiClients(
    TranscribeClient Transcribe,
    ProcessClient Process,
    MeClient Me,
    BillingClient? Billing,
    VocabularyClient? Vocabulary,
    OnboardingDemoClient? OnboardingDemo,
    Func<bool>? HasUsableSession);
