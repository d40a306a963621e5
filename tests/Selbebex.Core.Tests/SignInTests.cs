/*
 * Checks SupabaseAuthService's email code sign-in, token refresh and sign-out against FakeHttp
 * standing for the GoTrue server, with sessions persisted by ProtectedSessionStore through
 * PlainProtector. Wire builds the service, its store and the handler around a fixed clock, and it
 * can share a path so that a second service reads what the first one wrote. Some tests use pairs
 * of ManualResetEventSlim to hold a request or a file read mid-way and race a sign-out against it.
 */
using System.Text.Json;
using Selbebex.Core.Api;
using Selbebex.Core.Auth;

namespace Selbebex.Core.Tests;

/// Job 4: sign in by emailed code, refresh and sign out, over a session store on disk.
public class SignInTests
{
    /// <summary>
    /// Every token expiry below is set relative to this fixed clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Double-dollar raw interpolation keeps single braces as literal JSON, while the doubled
    /// braces insert values; expires_in defaults to one hour.
    /// </summary>
    private static string Session(string access, string refresh, int expiresIn = 3600)
        => $$"""{"access_token":"{{access}}","refresh_token":"{{refresh}}","expires_in":{{expiresIn}}}""";

    private static (SupabaseAuthService Auth, ProtectedSessionStore Store, FakeHttp Http) Wire(
        Func<HttpRequestMessage, string, HttpResponseMessage> goTrue, Func<DateTimeOffset>? now = null, string? path = null)
    {
        var http = new FakeHttp(goTrue);
        var store = new ProtectedSessionStore(path ?? TempPath.New("session.dat"), new PlainProtector());
        // The anon key given here is expected back in each request's apikey header.
        return (new SupabaseAuthService(store, http.Client(), "http://auth.test", "anon", now ?? (() => Now)), store, http);
    }

    [Fact]
    public async Task An_emailed_code_signs_in_and_the_session_survives_a_restart()
    {
        var path = TempPath.New("session.dat");
        // The otp path acknowledges the send, and every other path, including verify, returns
        // session a1/r1.
        var (auth, _, http) = Wire((req, _) => req.RequestUri!.AbsolutePath == "/auth/v1/otp"
            ? FakeHttp.Json(200, "{}")
            : FakeHttp.Json(200, Session("a1", "r1")), path: path);

        await auth.SendEmailOtpAsync("me@example.com");
        await auth.VerifyEmailOtpAsync("me@example.com", "123456");

        var verify = JsonDocument.Parse(http.Requests[1].Body).RootElement;
        Assert.Equal("123456", verify.GetProperty("token").GetString());
        Assert.Equal("anon", http.Requests[1].Request.Headers.GetValues("apikey").Single());
        // A second service on the same path has a handler that throws, so HasSession and the a1
        // token must come from the saved session, whose one-hour expiry needs no refresh.
        var (restarted, _, _) = Wire((_, _) => throw new InvalidOperationException("no network"), path: path);
        Assert.True(restarted.HasSession());
        Assert.Equal("a1", await new GoTrueTokenSource(restarted).CurrentTokenAsync());

        // After sign-out, the token source throws a CloudException instead of returning the old
        // token.
        restarted.SignOut();
        Assert.False(restarted.HasSession());
        await Assert.ThrowsAsync<CloudException>(() => new GoTrueTokenSource(restarted).CurrentTokenAsync());
    }

    /// <summary>
    /// GoTrue replies map to exception types: otp_expired, otp_invalid, a 429 as rate-limited and a
    /// 500 as a network failure. In every case nothing is saved.
    /// </summary>
    [Theory]
    [InlineData(403, """{"error_code":"otp_expired"}""", typeof(OtpExpiredException))]
    [InlineData(403, """{"error_code":"otp_invalid"}""", typeof(OtpWrongCodeException))]
    [InlineData(429, "{}", typeof(OtpRateLimitedException))]
    [InlineData(500, "{}", typeof(OtpNetworkException))]
    public async Task A_refused_code_says_why(int status, string body, Type expected)
    {
        var (auth, store, _) = Wire((_, _) => FakeHttp.Json(status, body));

        var ex = await Assert.ThrowsAnyAsync<EmailOtpException>(() => auth.VerifyEmailOtpAsync("me@example.com", "000000"));

        Assert.IsType(expected, ex);
        Assert.False(store.HasSession());
    }

    [Fact]
    public async Task Sending_a_code_maps_a_bad_address_and_the_rate_limit()
    {
        var (invalid, _, _) = Wire((_, _) => FakeHttp.Json(422, """{"error_code":"validation_failed"}"""));
        await Assert.ThrowsAsync<OtpInvalidEmailException>(() => invalid.SendEmailOtpAsync("nope"));

        // The Retry-After header value of 42 must surface as RetryAfterSeconds.
        var (limited, _, _) = Wire((_, _) => FakeHttp.Json(429, "{}", retryAfter: "42"));
        var ex = await Assert.ThrowsAsync<OtpRateLimitedException>(() => limited.SendEmailOtpAsync("me@example.com"));
        Assert.Equal(42, ex.RetryAfterSeconds);
    }

    [Fact]
    public async Task A_token_near_expiry_is_refreshed_and_the_refresh_token_rotates()
    {
        var (auth, store, http) = Wire((_, _) => FakeHttp.Json(200, Session("a2", "r2")));
        // An expiry two minutes ahead counts as near, so CurrentTokenAsync refreshes first,
        // posting the old refresh token r1 and saving the rotated r2.
        store.Save(new StoredSession("a1", "r1", Now.AddMinutes(2).ToUnixTimeSeconds()));

        Assert.Equal("a2", await auth.CurrentTokenAsync());

        Assert.Contains("/auth/v1/token", http.Requests.Single().Request.RequestUri!.ToString());
        Assert.Contains("\"refresh_token\":\"r1\"", http.Requests.Single().Body);
        Assert.Equal("r2", store.Load()!.RefreshToken);
    }

    [Fact]
    public async Task A_rejected_refresh_signs_out()
    {
        // An expiry one minute in the past forces a refresh, and a 400 refresh_token_not_found
        // clears the stored session and surfaces as MissingToken.
        var (auth, store, _) = Wire((_, _) => FakeHttp.Json(400, """{"error_code":"refresh_token_not_found"}"""));
        store.Save(new StoredSession("a1", "r1", Now.AddMinutes(-1).ToUnixTimeSeconds()));

        var ex = await Assert.ThrowsAsync<CloudException>(() => new GoTrueTokenSource(auth).CurrentTokenAsync());

        Assert.Equal(CloudErrorKind.MissingToken, ex.Kind);
        Assert.False(store.HasSession());
    }

    [Fact]
    public async Task A_failed_refresh_keeps_a_still_valid_token()
    {
        // A 503 during refresh with two minutes left still returns a1 and keeps the session.
        var (auth, store, _) = Wire((_, _) => FakeHttp.Json(503, "{}"));
        store.Save(new StoredSession("a1", "r1", Now.AddMinutes(2).ToUnixTimeSeconds()));

        Assert.Equal("a1", await auth.CurrentTokenAsync());
        Assert.True(store.HasSession());
    }

    [Fact]
    public async Task A_refresh_with_no_session_fails_once_and_a_later_sign_in_refreshes()
    {
        var (auth, store, _) = Wire((_, _) => FakeHttp.Json(200, Session("a2", "r2")));

        // With nothing stored, the refresh throws SignedOutException; a session saved later lets
        // the same service refresh, so the earlier failure is not remembered.
        await Assert.ThrowsAsync<SignedOutException>(() => auth.RefreshTokenAsync());
        store.Save(new StoredSession("a1", "r1", Now.AddMinutes(2).ToUnixTimeSeconds()));
        await auth.RefreshTokenAsync();

        Assert.Equal("r2", store.Load()!.RefreshToken);
    }

    [Fact]
    public async Task A_sign_out_while_a_refresh_is_out_stays_signed_out()
    {
        // requested signals that the refresh reached the server, and answer holds the reply until
        // the sign-out has run.
        using var requested = new ManualResetEventSlim();
        using var answer = new ManualResetEventSlim();
        var (auth, store, _) = Wire((_, _) =>
        {
            requested.Set();
            answer.Wait();
            return FakeHttp.Json(200, Session("a2", "r2"));
        });
        store.Save(new StoredSession("a1", "r1", Now.AddMinutes(2).ToUnixTimeSeconds()));

        var refresh = Task.Run(auth.RefreshTokenAsync);
        requested.Wait();
        auth.SignOut();
        answer.Set();
        // The late a2/r2 reply must not be written back over the sign-out.
        await refresh;

        Assert.False(auth.HasSession());
    }

    [Fact]
    public async Task A_sign_out_during_a_cold_load_is_not_undone_by_it()
    {
        var path = TempPath.New("session.dat");
        new ProtectedSessionStore(path, new PlainProtector()).Save(new StoredSession("a1", "r1", 0));
        using var reading = new ManualResetEventSlim();
        using var finish = new ManualResetEventSlim();
        // onUnprotect blocks inside the read, so Delete runs while a load is already under way.
        var store = new ProtectedSessionStore(path, new PlainProtector(() => { reading.Set(); finish.Wait(); }));

        var load = Task.Run(store.Load);
        reading.Wait();
        store.Delete();
        finish.Set();

        // The load that began before Delete must return null and leave no session behind.
        Assert.Null(await load);
        Assert.False(store.HasSession());
    }

    [Fact]
    public void An_unreadable_session_file_counts_as_signed_out()
    {
        var path = TempPath.New("session.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Non-JSON content counts as no session rather than throwing.
        File.WriteAllText(path, "not json");

        Assert.False(new ProtectedSessionStore(path, new PlainProtector()).HasSession());
    }
}
