// Stand-in for Supabase GoTrue's email one-time-code sign-in (/auth/v1/otp, /verify, /token).
// No mail is sent: the six-digit code is printed to this server's console instead.

using System.Net.Mail;
using System.Text.Json;

namespace Selbebex.Stubs;

public static class GoTrueEndpoints
{
    /// <summary>One code per address per minute, as GoTrue's email rate limit.</summary>
    public static readonly TimeSpan ResendInterval = TimeSpan.FromMinutes(1);

    private static IResult Error(int status, string code, string message)
        => Results.Json(new { error_code = code, msg = message }, statusCode: status);

    public static void Map(WebApplication app, StubState state)
    {
        app.MapPost("/auth/v1/otp", (JsonElement body, HttpResponse response) =>
        {
            var email = ApiEndpoints.Str(body, "email")?.Trim() ?? "";
            if (!MailAddress.TryCreate(email, out var parsed) || parsed.Address != email || !parsed.Host.Contains('.'))
                return Error(422, "validation_failed", "Unable to validate email address: invalid format");
            lock (state.Gate)
            {
                var now = DateTimeOffset.UtcNow;
                if (state.PendingCodeFor(email) is { } last && now - last.SentAt < ResendInterval)
                {
                    var wait = (int)Math.Ceiling((ResendInterval - (now - last.SentAt)).TotalSeconds);
                    response.Headers.RetryAfter = wait.ToString();
                    return Error(429, "over_email_send_rate_limit", $"For security purposes, you can only request this after {wait} seconds.");
                }
                var code = state.NewCode(email);
                Console.WriteLine($"[stand-in mail] sign-in code for {email}: {code.Code} (valid until {code.ExpiresAt:HH:mm:ss} UTC)");
                return Results.Json(new { });
            }
        });

        app.MapPost("/auth/v1/verify", (JsonElement body) =>
        {
            var email = ApiEndpoints.Str(body, "email")?.Trim() ?? "";
            var token = ApiEndpoints.Str(body, "token") ?? "";
            lock (state.Gate)
            {
                if (state.PendingCodeFor(email) is not { } pending || pending.Code != token)
                    return Error(403, "otp_invalid", "Token is invalid");
                if (pending.ExpiresAt <= DateTimeOffset.UtcNow)
                    return Error(403, "otp_expired", "Token has expired");
                state.ConsumeCode(email);
                return Session(state, email);
            }
        });

        app.MapPost("/auth/v1/token", (HttpRequest req, JsonElement body) =>
        {
            if (req.Query["grant_type"] != "refresh_token")
                return Error(400, "unsupported_grant_type", "Unsupported grant type");
            lock (state.Gate)
            {
                return state.SpendRefreshToken(ApiEndpoints.Str(body, "refresh_token") ?? "") is { } email
                    ? Session(state, email)
                    : Error(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
            }
        });
    }

    private static IResult Session(StubState state, string email)
    {
        var (access, refresh, expires) = state.IssueSession(email);
        return Results.Json(new
        {
            access_token = access,
            refresh_token = refresh,
            token_type = "bearer",
            expires_in = (int)state.AccessTokenLifetime.TotalSeconds,
            expires_at = expires.ToUnixTimeSeconds(),
            user = new { email },
        });
    }
}
