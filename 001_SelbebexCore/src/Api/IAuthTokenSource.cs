namespace Selbebex.Core.Api;

/// <summary>Supplies the access JWT for cloud requests and re-logs-in once on a 401.</summary>
public interface IAuthTokenSource
{
    Task<string> CurrentTokenAsync();
    /// <summary>
    /// For the single re-login after a 401, not for routine renewal.
    /// </summary>
    Task RefreshTokenAsync();
}
