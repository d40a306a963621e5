/*
 * Checks how the cloud client turns HTTP replies into typed errors and how transcription retries
 * them. ResponseMapper is tested directly: each status and body maps to a CloudErrorKind, and
 * retry and reset details come from the body or the Retry-After header. TranscribeClient is then
 * driven through a fake HTTP server that plays back a fixed list of replies. These tests show that
 * transient errors are retried only within a time budget, that terminal errors stop at once, and
 * that a 401 refreshes the token and replays the request.
 */
using Selbebex.Core.Api;

namespace Selbebex.Core.Tests;

/// Job 13: transport errors — the status map and the transcribe retries.
public class TransportTests
{
    /// <summary>
    /// Status alone does not settle every kind. A 429 is split by its detail error tag, and a body
    /// that does not parse as JSON still counts as RateLimited. A 503 is told apart only by the
    /// budget tag, and a 409 whose detail is a plain string falls through to UnexpectedStatus.
    /// </summary>
    [Theory]
    [InlineData(401, "{}", CloudErrorKind.AuthError)]
    [InlineData(403, "{}", CloudErrorKind.UpgradeRequired)]
    [InlineData(413, """{"detail":{"error":"audio_too_large","size_mb":30}}""", CloudErrorKind.AudioTooLarge)]
    [InlineData(415, "{}", CloudErrorKind.UnsupportedMediaType)]
    [InlineData(429, """{"detail":{"error":"rate_limited"}}""", CloudErrorKind.RateLimited)]
    [InlineData(429, "not json", CloudErrorKind.RateLimited)]
    [InlineData(429, """{"detail":{"error":"onboarding_demo_exhausted"}}""", CloudErrorKind.OnboardingDemoExhausted)]
    [InlineData(429, """{"detail":{}}""", CloudErrorKind.QuotaExceeded)]
    [InlineData(502, """{"detail":{"upstream_status":504}}""", CloudErrorKind.ProviderError)]
    [InlineData(503, """{"detail":{"error":"budget_exhausted_today"}}""", CloudErrorKind.BudgetExhausted)]
    [InlineData(503, "{}", CloudErrorKind.ServerError)]
    [InlineData(409, """{"detail":"conflict"}""", CloudErrorKind.UnexpectedStatus)]
    public void Each_status_maps_to_its_error(int status, string body, CloudErrorKind kind)
        => Assert.Equal(kind, Assert.Throws<CloudException>(() => ResponseMapper.Validate(status, body, null)).Kind);

    [Fact]
    public void Error_payloads_are_carried_with_the_body_winning_over_the_header()
    {
        // The resets_at time in the body is parsed into ResetsAt. The ParseRetryAfter checks below
        // show that the body's 2.5 seconds beats the header's 9, a numeric header is used when the
        // body has no value, and an HTTP-date header gives null.
        var quota = Assert.Throws<CloudException>(() => ResponseMapper.Validate(429, """{"detail":{"error":"quota_exceeded","resets_at":"2030-01-06T00:00:00Z"}}""", null));
        Assert.Equal(new DateTimeOffset(2030, 1, 6, 0, 0, 0, TimeSpan.Zero), quota.ResetsAt);
        Assert.Equal(2.5, ResponseMapper.ParseRetryAfter("""{"detail":{"retry_after_seconds":2.5}}""", "9"));
        Assert.Equal(1.5, ResponseMapper.ParseRetryAfter("{}", "1.5"));
        Assert.Null(ResponseMapper.ParseRetryAfter("{}", "Wed, 21 Oct 2030 07:28:00 GMT"));
        var tagged = Assert.Throws<CloudException>(() => ResponseMapper.Validate(409, """{"detail":{"error":"vocabulary_duplicate"}}""", null));
        Assert.Equal((409, "vocabulary_duplicate"), (tagged.StatusCode, tagged.ErrorTag));
        Assert.False(quota.IsRetryable);
    }

    /// <summary>
    /// The token text includes the refresh count, so the captured Authorization headers show which
    /// token each request carried.
    /// </summary>
    private sealed class CountingTokens : IAuthTokenSource
    {
        public int Refreshes;
        public Task<string> CurrentTokenAsync() => Task.FromResult("t" + Refreshes);
        public Task RefreshTokenAsync() { Refreshes++; return Task.CompletedTask; }
    }

    private static (TranscribeClient Client, FakeHttp Http, CountingTokens Tokens) Wire(TimeSpan budget, params HttpResponseMessage[] replies)
    {
        var queue = new Queue<HttpResponseMessage>(replies);
        // Replies are taken in order until one is left, and that last reply then answers every
        // later request.
        var http = new FakeHttp((_, _) => queue.Count > 1 ? queue.Dequeue() : queue.Peek());
        var tokens = new CountingTokens();
        return (new TranscribeClient(http.Client(), FakeHttp.Base, tokens, budget, TimeSpan.FromMilliseconds(1)), http, tokens);
    }

    [Fact]
    public async Task Transient_failures_are_retried_within_the_delivery_budget()
    {
        var retries = 0;
        var (client, http, _) = Wire(TimeSpan.FromSeconds(5),
            FakeHttp.Json(503, "{}"), FakeHttp.Json(502, "{}"), FakeHttp.Json(200, """{"text":"done"}"""));

        // The callback is counted once per retry, so three requests give two retries.
        Assert.Equal("done", await client.TranscribeAsync([1], "take.m4a", new TranscribeOptions(), () => retries++));
        Assert.Equal((3, 2), (http.Requests.Count, retries));
    }

    [Fact]
    public async Task Without_budget_the_failure_surfaces_and_terminal_errors_are_never_retried()
    {
        // With a zero budget the first 503 is thrown as it is, and the queued 200 is never
        // requested.
        var (spent, spentHttp, _) = Wire(TimeSpan.Zero, FakeHttp.Json(503, "{}"), FakeHttp.Json(200, """{"text":"late"}"""));
        Assert.Equal(CloudErrorKind.ServerError, (await Assert.ThrowsAsync<CloudException>(() => spent.TranscribeAsync([1], "t.m4a", new TranscribeOptions()))).Kind);
        Assert.Single(spentHttp.Requests);

        // Even with five seconds of budget, quota_exceeded is never retried.
        var (quota, quotaHttp, _) = Wire(TimeSpan.FromSeconds(5), FakeHttp.Json(429, """{"detail":{"error":"quota_exceeded"}}"""));
        Assert.Equal(CloudErrorKind.QuotaExceeded, (await Assert.ThrowsAsync<CloudException>(() => quota.TranscribeAsync([1], "t.m4a", new TranscribeOptions()))).Kind);
        Assert.Single(quotaHttp.Requests);
    }

    [Fact]
    public async Task A_rate_limit_waits_its_retry_after_bounded_by_the_budget()
    {
        // The server asks for a 60-second wait but the budget is 300 ms. The test expects the
        // retry after at least 250 ms and well under 5 s, so the wait is capped by the budget.
        var (client, http, _) = Wire(TimeSpan.FromMilliseconds(300),
            FakeHttp.Json(429, """{"detail":{"error":"rate_limited","retry_after_seconds":60}}"""), FakeHttp.Json(200, """{"text":"ok"}"""));
        var clock = System.Diagnostics.Stopwatch.StartNew();

        Assert.Equal("ok", await client.TranscribeAsync([1], "t.m4a", new TranscribeOptions()));

        Assert.InRange(clock.Elapsed, TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(5));
        Assert.Equal(2, http.Requests.Count);
    }

    [Fact]
    public async Task A_401_refreshes_the_session_once_and_replays_with_the_new_token()
    {
        // The budget is zero here, yet the 401 is still replayed, so the refresh-and-replay does
        // not depend on the retry budget.
        var (client, http, tokens) = Wire(TimeSpan.Zero, FakeHttp.Json(401, "{}"), FakeHttp.Json(200, """{"text":"ok"}"""));

        Assert.Equal("ok", await client.TranscribeAsync([1], "t.m4a", new TranscribeOptions(RequestKey: "k", ChunkIndex: 3)));

        Assert.Equal(1, tokens.Refreshes);
        Assert.Equal(["Bearer t0", "Bearer t1"], http.Requests.Select(r => r.Request.Headers.Authorization!.ToString()));
        // The replayed multipart body still holds the option fields, such as the chunk index and
        // the platform.
        Assert.Contains("name=chunk_index\r\n\r\n3\r\n", http.Requests[1].Body);
        Assert.Contains("name=platform\r\n\r\nwindows\r\n", http.Requests[1].Body);
    }
}
