/*
 * Defines two exception families, under the abstract AuthException and EmailOtpException, whose
 * sealed leaves carry fixed messages so a catch can match a base or one case;
 * SessionStoreException stands apart, deriving straight from Exception.
 */
namespace Selbebex.Core.Auth;

public abstract class AuthException : Exception
{
    protected AuthException(string message) : base(message) { }
}

public sealed class MissingTokenException : AuthException
{
    public MissingTokenException() : base("no session stored") { }
}

public sealed class SignedOutException : AuthException
{
    public SignedOutException() : base("signed out") { }
}

public sealed class RefreshRejectedException : AuthException
{
    public RefreshRejectedException() : base("refresh token rejected by the server") { }
}

public sealed class RefreshFailedException : AuthException
{
    /// <summary>
    /// The detail goes verbatim after "refresh failed: ", so whatever it holds ends up in Message.
    /// </summary>
    public RefreshFailedException(string detail) : base($"refresh failed: {detail}") { }
}

/// <summary>
/// Not an AuthException, so a catch on AuthException does not take it; a given inner exception is
/// kept as InnerException.
/// </summary>
public sealed class SessionStoreException : Exception
{
    public SessionStoreException(string message, Exception? inner = null) : base(message, inner) { }
}

public abstract class EmailOtpException : Exception
{
    protected EmailOtpException(string message) : base(message) { }
}

public sealed class OtpInvalidEmailException : EmailOtpException
{
    public OtpInvalidEmailException() : base("invalid email") { }
}

public sealed class OtpWrongCodeException : EmailOtpException
{
    public OtpWrongCodeException() : base("wrong code") { }
}

public sealed class OtpExpiredException : EmailOtpException
{
    public OtpExpiredException() : base("code expired") { }
}

public sealed class OtpRateLimitedException : EmailOtpException
{
    public int RetryAfterSeconds { get; }
    /// <summary>
    /// The property keeps the number the message shows, e.g. 30 gives "rate limited, retry after
    /// 30s", so callers need not parse text.
    /// </summary>
    public OtpRateLimitedException(int retryAfterSeconds) : base($"rate limited, retry after {retryAfterSeconds}s") => RetryAfterSeconds = retryAfterSeconds;
}

public sealed class OtpNetworkException : EmailOtpException
{
    public OtpNetworkException() : base("network error") { }
}

public sealed class OtpFailedException : EmailOtpException
{
    public OtpFailedException() : base("otp failed") { }
}
