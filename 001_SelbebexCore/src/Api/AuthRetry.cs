/*
 * Runs a send with the current token. On an AuthError it refreshes, fetches the token again and
 * sends exactly once more, and any second failure propagates.
 */
namespace Selbebex.Core.Api;

internal static class AuthRetry
{
    public static async Task<string> WithRefreshOnceAsync(
        IAuthTokenSource auth,
        Func<string, Task<string>> send)
    {
        var token = await auth.CurrentTokenAsync().ConfigureAwait(false);
        try
        {
            return await send(token).ConfigureAwait(false);
        }
        catch (CloudException ex) when (ex.Kind == CloudErrorKind.AuthError)
        {
            await auth.RefreshTokenAsync().ConfigureAwait(false);
            var fresh = await auth.CurrentTokenAsync().ConfigureAwait(false);
            return await send(fresh).ConfigureAwait(false);
        }
    }
}
