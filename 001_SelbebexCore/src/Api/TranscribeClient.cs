using System.Globalization;
using System.Net.Http.Headers;

namespace Selbebex.Core.Api;

/// <summary>
/// POST /v1/transcribe — the cloud transcription path. Sends the encoded
/// m4a with the language/prompt/vocab fields as multipart form data and
/// returns the server text. The server's display-output contract
/// (docs/architecture.md §2.4) already yields natural sentences; callers
/// still run the final text through the shared TextProcessor.
///
/// Parity with the macOS TranscribeClient: one bearer-authed POST, a
/// content-length–scaled timeout, and ONE 401-triggered session refresh
/// replay. Transient failures are replayed within a delivery budget and
/// with a retry backoff base, both of which the caller may pass
/// explicitly.
/// </summary>
public sealed class TranscribeClient
{
    public const string Platform = "windows";

    // transcription-provider-rollout.md §2.3: 30 s + ~2 s/MB; the server
    // aborts at 90 s. The per-attempt ceiling for a 30 min (≤ 27 MB) take
    // is ~84 s, under that server deadline.
    private const double BaseTimeoutSeconds = 30.0;
    private const double TimeoutSecondsPerMb = 2.0;

    private readonly HttpClient _http;
    private readonly Uri _baseUrl;
    private readonly IAuthTokenSource _auth;
    private readonly TimeSpan _deliveryBudget;
    private readonly TimeSpan _retryBaseDelay;
    private readonly Action<string>? _log;

    public TranscribeClient(
        HttpClient http,
        Uri baseUrl,
        IAuthTokenSource auth,
        TimeSpan? deliveryBudget = default,
        TimeSpan? retryBaseDelay = default,
        Action<string>? log = null)
    {
        _http = http;
        _baseUrl = baseUrl;
        _auth = auth;
        _deliveryBudget = deliveryBudget ?? TimeSpan.FromSeconds(10);
        _retryBaseDelay = retryBaseDelay ?? TimeSpan.FromMilliseconds(400);
        _log = log;
    }

    /// <summary>
    /// Backoff multiplier before retry <paramref name="attempt"/> (1-based):
    /// 1, 2, 4, …, capped at 65 536.
    /// </summary>
    public static int BackoffMultiplier(int attempt)
    {
        // Attempt 0 or below clamps to shift 0, so the multiplier is never under 1; 17 and above
        // clamp to shift 16 so 1 << shift stays far inside int range.
        var shift = Math.Min(Math.Max(attempt - 1, 0), 16);
        return 1 << shift;
    }

    public async Task<string> TranscribeAsync(
        byte[] m4a,
        string filename,
        TranscribeOptions options,
        Action? onRetry = null,
        TimeSpan? deliveryBudgetOverride = null,
        CancellationToken ct = default)
    {
        // Bounded best-effort delivery per
        // transcription-provider-rollout.md §3: replay only failures the
        // client classifies as retryable, under a per-operation delivery
        // deadline. The caller may pass the wall-clock budget explicitly;
        // without one the client's DeliveryBudget applies. Other failures
        // propagate unchanged; when the budget is spent the last
        // classified error surfaces as-is. A rate-limited reply waits out
        // its Retry-After in place of the backoff.
        var budget = deliveryBudgetOverride ?? _deliveryBudget;
        // The budget runs on this stopwatch across every attempt and sleep, not per attempt, so
        // one slow upload can use up the whole budget by itself.
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        var attempt = 0;
        while (true)
        {
            try
            {
                // Each pass gets its own 401 refresh inside WithRefreshOnceAsync, so a replay
                // after a transient error may refresh the session again.
                return await AuthRetry.WithRefreshOnceAsync(
                    _auth, token => SendAsync(token, m4a, filename, options, ct)).ConfigureAwait(false);
            }
            catch (CloudException ex) when (ex.IsRetryable && elapsed.Elapsed < budget)
            {
                // A cancelled caller stops here rather than starting another attempt, even when
                // the failure itself was retryable.
                ct.ThrowIfCancellationRequested();
                attempt++;
                onRetry?.Invoke();
                // Class labels + timings only: never chunk text, audio,
                // tokens, or API-key fragments (../crypto.md §2.13).
                _log?.Invoke($"transcribe_retry attempt={attempt} {ex.RetryDetail}");
                // With the 400 ms default the sleeps run 400, 800, 1600 ms and on; the when filter
                // checks the budget only before the sleep, so this backoff can carry the loop past
                // the budget.
                var backoff = _retryBaseDelay * BackoffMultiplier(attempt);
                if (ex.Kind == CloudErrorKind.RateLimited)
                {
                    // Bounded by the remaining budget so a final sleep can
                    // not overshoot it.
                    var remaining = budget - elapsed.Elapsed;
                    // Retry-After is taken as given in seconds; without one the exponential
                    // backoff is used and then clamped the same way.
                    var wait = ex.RetryAfterSeconds is { } retryAfter
                        ? TimeSpan.FromSeconds(retryAfter)
                        : backoff;
                    // If the budget is already spent, remaining is zero or negative, so the delay
                    // is skipped and the next failure falls through the when filter and
                    // propagates.
                    backoff = wait < remaining ? wait : remaining;
                }
                if (backoff > TimeSpan.Zero)
                {
                    await Task.Delay(backoff, ct).ConfigureAwait(false);
                }
            }
        }
    }

    private async Task<string> SendAsync(
        string token, byte[] m4a, string filename, TranscribeOptions o, CancellationToken ct)
    {
        var content = new MultipartFormDataContent();
        // Null or empty values are dropped instead of sent as empty fields, so an unset option is
        // absent from the form.
        void field(string name, string? value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                content.Add(new StringContent(value), name);
            }
        }

        field("language", o.Language);
        field("prompt", o.Prompt);
        field("audio_rms_bucket", o.AudioRmsBucket);
        field("request_key", o.RequestKey);
        field("dictation_id", o.DictationId);
        // Formatted with InvariantCulture so the index never picks up culture-specific digits or
        // separators.
        if (o.ChunkIndex is { } chunk)
        {
            field("chunk_index", chunk.ToString(CultureInfo.InvariantCulture));
        }
        // Always sent, unlike the optional fields above.
        field("platform", Platform);

        // The same byte array is wrapped again on every attempt, because SendAsync builds a fresh
        // request each time.
        var file = new ByteArrayContent(m4a);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/m4a");
        content.Add(file, "file", filename);

        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "v1/transcribe"))
        {
            Content = content,
        };
        req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
        req.Headers.TryAddWithoutValidation("Accept", "application/json");

        // Timeout worked example: a 27 MB take gives 30 + 27 × 2 = 84 s; an empty array still gets
        // the 30 s floor.
        var mb = m4a.Length / (1024.0 * 1024.0);
        var timeout = TimeSpan.FromSeconds(Math.Max(
            BaseTimeoutSeconds, BaseTimeoutSeconds + mb * TimeoutSecondsPerMb));
        return await ApiTransport.SendForTextAsync(
            _http, req, timeout, _log, "transcribe", ct).ConfigureAwait(false);
    }
}
