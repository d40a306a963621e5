/*
 * Serves a fixed token. A null or empty token yields a faulted MissingToken task, and refresh does
 * nothing, so an auth retry resends the same token.
 */
namespace Selbebex.Core.Api;

public sealed class DevTokenSource : IAuthTokenSource
{
    private string _token;

    public DevTokenSource(string token)
    {
        _token = token;
    }

    public Task<string> CurrentTokenAsync() =>
        string.IsNullOrEmpty(_token)
            ? Task.FromException<string>(CloudException.MissingToken())
            : Task.FromResult(_token);

    public Task RefreshTokenAsync() => Task.CompletedTask;
}
