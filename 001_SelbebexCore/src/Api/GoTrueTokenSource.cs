/*
 * Adapts the auth service's token getter and refresher to IAuthTokenSource. It translates
 * AuthException into CloudException so API callers see one error type, and other exceptions pass
 * through unchanged.
 */
using Selbebex.Core.Auth;

namespace Selbebex.Core.Api;

public sealed class GoTrueTokenSource : IAuthTokenSource
{
    private readonly Func<Task<string>> _currentToken;
    private readonly Func<Task> _refresh;

    public GoTrueTokenSource(SupabaseAuthService auth)
        : this(auth.CurrentTokenAsync, auth.RefreshTokenAsync)
    {
    }

    public GoTrueTokenSource(Func<Task<string>> currentToken, Func<Task> refresh)
    {
        _currentToken = currentToken;
        _refresh = refresh;
    }

    public async Task<string> CurrentTokenAsync()
    {
        try
        {
            return await _currentToken().ConfigureAwait(false);
        }
        catch (AuthException ex)
        {
            throw Map(ex);
        }
    }

    public async Task RefreshTokenAsync()
    {
        try
        {
            await _refresh().ConfigureAwait(false);
        }
        catch (AuthException ex)
        {
            throw Map(ex);
        }
    }

    /// <summary>
    /// Missing-token, signed-out and rejected-refresh states all become MissingToken. Every other
    /// AuthException is treated as a network failure.
    /// </summary>
    public static CloudException Map(AuthException ex) =>
        ex is MissingTokenException or SignedOutException or RefreshRejectedException
            ? CloudException.MissingToken()
            : CloudException.NetworkFailure("auth_refresh_unavailable");
}
