using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbebex.Core.Api;

/// <summary>The onboarding cloud-demo reply, decoded. <c>text</c> is the transcription;
/// <c>duration_seconds</c> is optional metadata echoed by the server.</summary>
public sealed record OnboardingDemoResult(string Text, double? DurationSeconds);

/// <summary><c>POST /v1/onboarding-demo</c> — the consent-gated onboarding cloud demo.
///
/// A separate route with the same refresh-once call shape as the other endpoint clients, a
/// SIZE-SCALED timeout laid directly on the request (<c>30 + size_mb × 2</c> seconds — an
/// 8 MB clip gets 46 s). <see cref="CloudException.OnboardingDemoExhausted"/> signals that the
/// demo allowance is used up; every other error keeps onboarding retryable.</summary>
public sealed class OnboardingDemoClient
{
    private const double BaseTimeoutSeconds = 30;
    private const double TimeoutSecondsPerMb = 2;

    private readonly HttpClient _http;
    private readonly Uri _baseUrl;
    private readonly IAuthTokenSource _auth;
    private readonly Action<string>? _log;

    public OnboardingDemoClient(HttpClient http, Uri baseUrl, IAuthTokenSource auth, Action<string>? log = null)
    {
        _http = http;
        _baseUrl = baseUrl;
        _auth = auth;
        _log = log;
    }

    /// <summary>Transcribe the onboarding mic clip through the cloud. Refresh-once on a 401;
    /// returns the decoded reply or throws a typed <see cref="CloudException"/>.</summary>
    public async Task<OnboardingDemoResult> TranscribeAsync(byte[] m4a, string filename = "demo.m4a", CancellationToken ct = default)
    {
        // The clip bytes are reused on the retry; SendAsync wraps them in fresh multipart content
        // each time, since sent content is disposed with its request.
        var raw = await AuthRetry.WithRefreshOnceAsync(_auth, token => SendAsync(token, m4a, filename, ct)).ConfigureAwait(false);
        return DecodeReply(raw);
    }

    private async Task<string> SendAsync(string token, byte[] m4a, string filename, CancellationToken ct)
    {
        using var multipart = new MultipartFormDataContent();
        var part = new ByteArrayContent(m4a);
        part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/m4a");
        // The part is named "file" and carries the caller's filename, which defaults to
        // "demo.m4a".
        multipart.Add(part, "file", filename);

        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "v1/onboarding-demo")) { Content = multipart };
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        req.Headers.TryAddWithoutValidation("Accept", "application/json");

        // The per-request timeout scales with the upload size.
        double sizeMb = m4a.Length / (1024.0 * 1024.0);
        var timeout = TimeSpan.FromSeconds(BaseTimeoutSeconds + sizeMb * TimeoutSecondsPerMb);
        return await ApiTransport.SendForBodyAsync(_http, req, timeout, _log, "onboarding_demo", ct).ConfigureAwait(false);
    }

    // Optional members decode to null when absent (tolerant of a server omitting them).
    private static OnboardingDemoResult DecodeReply(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var text = doc.RootElement.GetProperty("text").GetString()
                ?? throw new JsonException("text is null");
            // A duration sent as a string or null is treated as absent rather than failing the
            // whole reply.
            double? duration = doc.RootElement.TryGetProperty("duration_seconds", out var d) && d.ValueKind == JsonValueKind.Number
                ? d.GetDouble()
                : (double?)null;
            return new OnboardingDemoResult(text, duration);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw CloudException.DecodingFailed(ex.GetType().Name);
        }
    }
}
