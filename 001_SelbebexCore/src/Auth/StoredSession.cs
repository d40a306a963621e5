namespace Selbebex.Core.Auth;

// Seconds match GoTrue's expires_at in the token response. Expiry is derived, not separately stored, so a refresh writes one consistent value.
public sealed record StoredSession(string AccessToken, string RefreshToken, double ExpiresAtUnixSeconds)
{
    /// <summary>
    /// Milliseconds keep the fractional part of the seconds value, and the cast truncates anything
    /// smaller.
    /// </summary>
    public DateTimeOffset Expiry => DateTimeOffset.FromUnixTimeMilliseconds((long)(ExpiresAtUnixSeconds * 1000));
}
