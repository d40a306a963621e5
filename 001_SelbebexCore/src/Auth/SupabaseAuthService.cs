using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbebex.Core.Auth;

/// <summary>Supabase GoTrue auth over HTTP, talking straight to GoTrue rather than
/// through a Supabase SDK.
///
/// Thread-safe. Supabase ROTATES the refresh token on every refresh and rejects the old
/// one, so RefreshTokenAsync is a SINGLE-FLIGHT critical section (one refresh at a
/// time, concurrent callers share it); CurrentTokenAsync reads the store again after
/// the refresh so a caller that waited gets the freshly rotated token instead of the
/// now-revoked one.</summary>
public sealed class SupabaseAuthService
{
    // Refresh once the token is within this lead of expiry (the "5-minute refresh lead").
    private static readonly TimeSpan RefreshLead = TimeSpan.FromMinutes(5);

    // A refresh is skipped if a concurrent in-flight refresh already pushed the access
    // token well clear of its near-expiry edge.
    private static readonly TimeSpan RefreshSkipIfFresh = TimeSpan.FromMinutes(5);

    // Auth-only HTTP timeout, per request. Keeps a wedged connection from blocking a
    // caller (and any queued single-flight waiters) forever.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private readonly ISessionStore _store;
    private readonly HttpClient _http;
    private readonly Uri _supabaseUrl;
    private readonly string _anonKey;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string>? _log;

    private readonly object _refreshGate = new();
    private Task? _inFlightRefresh; // guarded by _refreshGate

    public SupabaseAuthService(
        ISessionStore store,
        HttpClient http,
        string supabaseUrl,
        string anonKey,
        Func<DateTimeOffset>? now = null,
        Action<string>? log = null)
    {
        _store = store;
        _http = http;
        // Normalise so a trailing slash isn't doubled when paths are appended.
        _supabaseUrl = new Uri(
            supabaseUrl.EndsWith("/", StringComparison.Ordinal) ? supabaseUrl : supabaseUrl + "/");
        _anonKey = anonKey;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _log = log;
    }

    /// -------------------- session predicates --------------------

    public bool HasSession() => _store.HasSession();

    /// -------------------- sign out --------------------

    // Under the refresh gate, so a refresh that is still out cannot save its tokens after it.
    public void SignOut()
    {
        lock (_refreshGate) _store.Delete();
    }

    /// -------------------- token supply --------------------

    /// <summary>The current access token, refreshing first if it is within the 5-minute
    /// lead of expiry. While the access token is still unexpired, any refresh failure
    /// returns the stored token and a later call retries. Once it has expired, a 4xx
    /// refresh rejection deletes the session and signs out; other failures propagate.</summary>
    public async Task<string> CurrentTokenAsync()
    {
        var stored = _store.Load() ?? throw new MissingTokenException();
        var expiry = stored.Expiry;
        // Still at least five minutes from expiry, so no refresh is needed. At exactly five
        // minutes this branch is taken, because the comparison is >=.
        if (expiry - _now() >= RefreshLead)
        {
            return stored.AccessToken;
        }

        // Near expiry. One concurrent refresh at a time — if a sibling call is already
        // refreshing, this joins it and then reads the freshly stored token below.
        try
        {
            // Concurrent callers all await the same in-flight task, so only one request spends the
            // rotating refresh token.
            await RefreshTokenAsync().ConfigureAwait(false);
        }
        catch (AuthException) when (_now() < expiry)
        {
            // The access token is still valid for this request; a later call retries the refresh.
            _log?.Invoke("currentToken_refresh_failed_using_valid_access_token");
            // The filter uses the expiry captured before the refresh. A failed refresh therefore
            // falls back to the old token only while that token is unexpired.
            return stored.AccessToken;
        }
        catch (RefreshRejectedException)
        {
            // Reached only once the access token has expired, since the filter above catches the
            // rejection while time remains. Deleting the session here keeps a dead refresh token
            // from being retried forever.
            _store.Delete();
            throw new SignedOutException();
        }

        // Refreshed (or a sibling did). Read whatever is stored now — if a concurrent
        // sign-out cleared the session mid-wait, the store is empty: signed out.
        return (_store.Load() ?? throw new SignedOutException()).AccessToken;
    }

    /// <summary>Exchanges the refresh token for a new access token and (Supabase rotates)
    /// a new refresh token, then persists them. Skipped when the stored token is still
    /// well clear of expiry. Single-flight — one refresh at a time; concurrent callers
    /// share the in-flight task. Transport errors and 5xx replies throw
    /// RefreshFailedException and leave the store untouched; a 4xx reply throws
    /// RefreshRejectedException without touching the store; a reply without tokens, or a
    /// failed save, deletes the session and signs out.</summary>
    public Task RefreshTokenAsync()
    {
        // Fast path: a freshly stored token means another caller (or sibling instance
        // sharing this store) already refreshed — skip the network entirely.
        var now = _store.Load();
        // The threshold is strict, so a token exactly five minutes from expiry still refreshes.
        // When there is no stored session, this falls through to the refresh, which then throws
        // SignedOutException.
        if (now != null && now.Expiry - _now() > RefreshSkipIfFresh)
        {
            return Task.CompletedTask;
        }

        lock (_refreshGate)
        {
            // The check and the assignment happen under one lock, so two racing callers can never
            // start two refreshes. A later caller receives the task already running.
            _inFlightRefresh ??= RunRefreshAndClearAsync();
            return _inFlightRefresh;
        }
    }

    private async Task RunRefreshAndClearAsync()
    {
        // Yield first, so even a refresh that fails or finishes at once has been stored in the slot
        // before the finally below clears it.
        await Task.Yield();
        try
        {
            await PerformRefreshAsync().ConfigureAwait(false);
        }
        finally
        {
            // The slot is cleared in finally, so a failed refresh is not cached. The next caller
            // starts a fresh attempt instead of rethrowing the old failure.
            lock (_refreshGate) _inFlightRefresh = null;
        }
    }

    private async Task PerformRefreshAsync()
    {
        // The token is loaded inside the single flight, so it is the newest one saved, possibly by
        // a sign-in that landed after the fast-path check.
        var stored = _store.Load() ?? throw new SignedOutException();

        HttpReply reply;
        try
        {
            reply = await PostJsonAsync(
                "auth/v1/token?grant_type=refresh_token",
                JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    ["refresh_token"] = stored.RefreshToken,
                })).ConfigureAwait(false);
        }
        catch (Exception e) when (IsTransport(e))
        {
            // Connectivity/timeout: transient — the stored session stays intact.
            _log?.Invoke($"supabase_refresh_network_error type={e.GetType().Name}");
            throw new RefreshFailedException(e.GetType().Name);
        }

        // Any non-200 status outside 400..499, including 1xx and 3xx, falls to the default branch
        // and counts as a transient server failure.
        switch (reply.Status)
        {
            case 200:
                var resp = TryDeserialize<TokenResponse>(reply.Body);
                // A 200 reply without both tokens cannot be kept. The old refresh token may
                // already have been rotated away, so the session is dropped.
                if (resp?.AccessToken is null || resp.RefreshToken is null)
                {
                    _store.Delete();
                    throw new SignedOutException();
                }

                // expires_at wins. Otherwise expiry is now plus expires_in, defaulting to 3600 s.
                // For example, now = 1000000 and expires_in absent gives 1003600.
                var expSec = resp.ExpiresAt
                    ?? _now().ToUnixTimeSeconds() + (resp.ExpiresIn ?? 3600d);
                var fresh = new StoredSession(resp.AccessToken, resp.RefreshToken, expSec);
                try
                {
                    // Only SessionStoreException is converted here. Any other exception from Save
                    // propagates unchanged.
                    lock (_refreshGate)
                    {
                        // A sign-out (or another sign-in) while the request was out wins: these
                        // tokens belong to a session that is no longer stored.
                        if (_store.Load()?.RefreshToken != stored.RefreshToken) return;
                        _store.Save(fresh);
                    }
                }
                catch (SessionStoreException)
                {
                    // A failed save isn't a rejected refresh token — degrade to signed out.
                    _log?.Invoke("auth_refresh_save_failed");
                    _store.Delete();
                    throw new SignedOutException();
                }
                return;

            case >= 400 and < 500:
                // The refresh token is genuinely dead. The store is left alone here —
                // a fresher sign-in may already have overwritten it; CurrentTokenAsync
                // decides whether to delete.
                _log?.Invoke($"supabase_refresh_4xx status={reply.Status}");
                // Not caught in this method, so it reaches CurrentTokenAsync or any direct caller
                // of RefreshTokenAsync.
                throw new RefreshRejectedException();

            default:
                _log?.Invoke($"supabase_refresh_5xx status={reply.Status}");
                throw new RefreshFailedException($"server error {reply.Status}");
        }
    }

    /// -------------------- email OTP --------------------

    /// <summary>Ask Supabase to email a sign-in code to <paramref name="email"/>.
    /// Two-step auth: the user then signs in with <see cref="VerifyEmailOtpAsync"/>.
    /// <c>create_user</c> lets an unknown email create an account.</summary>
    public async Task SendEmailOtpAsync(string email)
    {
        HttpReply reply;
        try
        {
            var payload = new Dictionary<string, object?>
            {
                ["email"] = email,
                ["create_user"] = true,
            };
            reply = await PostJsonAsync("auth/v1/otp", JsonSerializer.Serialize(payload)).ConfigureAwait(false);
        }
        catch (Exception e) when (IsTransport(e))
        {
            // Connectivity/timeout: a friendly network failure.
            _log?.Invoke($"otp_send_network_error type={e.GetType().Name}");
            throw new OtpNetworkException();
        }

        _log?.Invoke($"otp_send_status={reply.Status}");

        // Statuses not listed fall to the default branch, where 5xx and anything below 400 read as
        // network trouble and other 4xx as a generic failure.
        switch (reply.Status)
        {
            case 200:
                return; // code emailed — proceed to code-entry

            case 400 or 422:
                // Bad email. The code is the stable GoTrue signal; treat the known
                // invalid-email codes as such, anything else as a generic failure.
                var code = ParseGoTrueErrorCode(reply.Body);
                // A missing or unparseable error body gives a null code, which maps to
                // OtpFailedException, not to an invalid email.
                if (code is "invalid_email" or "email_invalid" or "validation_failed")
                {
                    throw new OtpInvalidEmailException();
                }
                throw new OtpFailedException();

            case 429:
                // Retry-After is used when present as whole seconds. Otherwise the caller is told
                // to wait 60 s.
                throw new OtpRateLimitedException(reply.RetryAfterSeconds ?? 60);

            default:
                if (reply.Status >= 500 || reply.Status < 400)
                {
                    _log?.Invoke($"otp_send_5xx status={reply.Status}");
                    throw new OtpNetworkException();
                }
                throw new OtpFailedException();
        }
    }

    /// <summary>Exchange the emailed six-digit <paramref name="code"/> for tokens via
    /// POST /auth/v1/verify (type "email"), persisting an ordinary rotating session — the
    /// same StoredSession/ISessionStore shape the refresh path uses.</summary>
    public async Task<StoredSession> VerifyEmailOtpAsync(string email, string code)
    {
        HttpReply reply;
        try
        {
            reply = await PostJsonAsync("auth/v1/verify", JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["type"] = "email",
                ["email"] = email,
                ["token"] = code,
            })).ConfigureAwait(false);
        }
        catch (Exception e) when (IsTransport(e))
        {
            // Connectivity/timeout: a friendly, retryable network failure.
            _log?.Invoke($"otp_verify_network_error type={e.GetType().Name}");
            throw new OtpNetworkException();
        }

        _log?.Invoke($"otp_verify_status={reply.Status}");

        switch (reply.Status)
        {
            case 200:
                var resp = TryDeserialize<TokenResponse>(reply.Body);
                // Unlike refresh, a malformed success here leaves the store untouched, because no
                // session existed to lose.
                if (resp?.AccessToken is null || resp.RefreshToken is null)
                {
                    throw new OtpFailedException();
                }
                var expSec = resp.ExpiresAt
                    ?? _now().ToUnixTimeSeconds() + (resp.ExpiresIn ?? 3600d);
                var fresh = new StoredSession(resp.AccessToken, resp.RefreshToken, expSec);
                // Any exception from Save propagates to the caller, and no session is returned.
                _store.Save(fresh);
                return fresh;

            case 400 or 401 or 403 or 422:
                // A wrong code is the overwhelming case; GoTrue also surfaces "expired"
                // here (otp_expired). Map on the stable error_code; anything
                // unrecognised is reported as a wrong code.
                var errorCode = ParseGoTrueErrorCode(reply.Body);
                // A missing or unparseable error_code lands on the wrong-code path, not on
                // expired.
                if (errorCode == "otp_expired")
                {
                    throw new OtpExpiredException();
                }
                throw new OtpWrongCodeException();

            case 429:
                throw new OtpRateLimitedException(reply.RetryAfterSeconds ?? 60);

            default:
                // A 5xx (or anything unexpected) is a server/retryable network problem —
                // NEVER surfaced as a "wrong code".
                _log?.Invoke($"otp_verify_5xx status={reply.Status}");
                throw new OtpNetworkException();
        }
    }

    /// <summary>POST a JSON body to an auth endpoint, returning status + raw body +
    /// optional Retry-After. Applies the anon key when one is set and the per-request
    /// timeout. Transport errors / timeouts propagate as exceptions for the caller to
    /// translate; HTTP error statuses are returned, not thrown, so the caller can map
    /// codes.</summary>
    private async Task<HttpReply> PostJsonAsync(string pathAndQuery, string jsonBody)
    {
        var uri = new Uri(_supabaseUrl, pathAndQuery);
        using var req = new HttpRequestMessage(HttpMethod.Post, uri);
        // Ask for JSON so error bodies can be parsed for their error code too.
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        // An empty key sends no apikey header at all, rather than an empty one.
        if (_anonKey.Length > 0)
        {
            req.Headers.TryAddWithoutValidation("apikey", _anonKey);
        }
        req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        // One timeout spans both the send and the body read, so the 15 s limit covers the whole
        // exchange.
        using var timeout = new CancellationTokenSource(RequestTimeout);
        using var resp = await _http.SendAsync(req, timeout.Token).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);

        int? retryAfter = null;
        // Only the integer-seconds form of Retry-After parses. An HTTP-date value, or a missing
        // header, yields null.
        if (resp.Headers.TryGetValues("Retry-After", out var values)
            && int.TryParse(values.FirstOrDefault(), out var secs))
        {
            retryAfter = secs;
        }

        return new HttpReply((int)resp.StatusCode, body, retryAfter);
    }

    /// True for connectivity / timeout failures worth a retry or a generic "network down" message.
    private static bool IsTransport(Exception ex) =>
        ex is HttpRequestException || ex is TaskCanceledException || ex is OperationCanceledException;

    private static T? TryDeserialize<T>(string body) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(body);
        }
        catch (JsonException)
        {
            // Only JsonException is swallowed. A literal "null" body also deserializes to null.
            return null; // malformed body treated as a failure by the caller
        }
    }

    /// The stable GoTrue error code (e.g. "otp_expired") from an error envelope, or null
    /// when absent/unparseable.
    private static string? ParseGoTrueErrorCode(string body) =>
        TryDeserialize<GoTrueErrorBody>(body)?.ErrorCode;

    /// Raw HTTP reply: status code, response body, optional Retry-After seconds.
    private sealed record HttpReply(int Status, string Body, int? RetryAfterSeconds);

    /// GoTrue token response. expires_at is an absolute instant (epoch seconds); expires_in
    /// (seconds from now) is the fallback when expires_at is absent.
    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }

        [JsonPropertyName("expires_at")]
        public double? ExpiresAt { get; set; }

        [JsonPropertyName("expires_in")]
        public double? ExpiresIn { get; set; }
    }

    /// GoTrue error envelope; only the machine-readable code is relevant here.
    private sealed class GoTrueErrorBody
    {
        [JsonPropertyName("error_code")]
        public string? ErrorCode { get; set; }
    }
}
