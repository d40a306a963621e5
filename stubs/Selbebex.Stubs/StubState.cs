// Stand-in for the accounts, sessions and one-time codes that the Selbebex cloud API and its
// Supabase GoTrue sign-in keep server-side. Everything lives in memory for one run.

using System.Security.Cryptography;

namespace Selbebex.Stubs;

public sealed class VocabularyItem
{
    public required string Id { get; init; }
    public required string Canonical { get; init; }
    public List<string> Variants { get; set; } = [];
    public string Status { get; set; } = "pending";
}

public sealed class Account(string email, int wordsLimit)
{
    public string Email { get; } = email;
    public int WordsUsed { get; set; }
    public int WordsLimit { get; } = wordsLimit;
    public DateTimeOffset PeriodResetsAt { get; } = DateTimeOffset.UtcNow.AddDays(7);
    public int DemoTries { get; set; }
    /// <summary>Newest first.</summary>
    public List<VocabularyItem> Vocabulary { get; } = [];
}

public sealed record PendingCode(string Code, DateTimeOffset SentAt, DateTimeOffset ExpiresAt);

public sealed class StubState(string? devToken, int wordsLimit, TimeSpan accessTokenLifetime, TimeSpan codeLifetime)
{
    public const string DevEmail = "dev@localhost";

    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Email, DateTimeOffset Expires)> _accessTokens = [];
    private readonly Dictionary<string, string> _refreshTokens = [];
    private readonly Dictionary<string, PendingCode> _codes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>All state is touched under this lock.</summary>
    public object Gate { get; } = new();

    public TimeSpan AccessTokenLifetime => accessTokenLifetime;

    /// <summary>The account a bearer token belongs to: the dev token or a live GoTrue access token.</summary>
    public Account? Authenticate(string? authorization)
    {
        const string prefix = "Bearer ";
        if (authorization is null || !authorization.StartsWith(prefix, StringComparison.Ordinal)) return null;
        var token = authorization[prefix.Length..].Trim();
        if (token.Length == 0) return null;
        if (!string.IsNullOrEmpty(devToken) && token == devToken) return AccountFor(DevEmail);
        return _accessTokens.TryGetValue(token, out var session) && session.Expires > DateTimeOffset.UtcNow
            ? AccountFor(session.Email)
            : null;
    }

    public Account AccountFor(string email)
    {
        if (!_accounts.TryGetValue(email, out var account))
            _accounts[email] = account = new Account(email, wordsLimit);
        return account;
    }

    /// <summary>Deletes the account's data and every token issued to it.</summary>
    public void Delete(Account account)
    {
        _accounts.Remove(account.Email);
        foreach (var (token, session) in _accessTokens.ToList())
            if (string.Equals(session.Email, account.Email, StringComparison.OrdinalIgnoreCase)) _accessTokens.Remove(token);
        foreach (var (token, email) in _refreshTokens.ToList())
            if (string.Equals(email, account.Email, StringComparison.OrdinalIgnoreCase)) _refreshTokens.Remove(token);
    }

    public PendingCode? PendingCodeFor(string email) => _codes.GetValueOrDefault(email);

    public PendingCode NewCode(string email)
    {
        var now = DateTimeOffset.UtcNow;
        var code = new PendingCode(RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"), now, now + codeLifetime);
        _codes[email] = code;
        return code;
    }

    public void ConsumeCode(string email) => _codes.Remove(email);

    /// <summary>A new access/refresh pair for the account.</summary>
    public (string Access, string Refresh, DateTimeOffset Expires) IssueSession(string email)
    {
        var access = NewToken();
        var refresh = NewToken();
        var expires = DateTimeOffset.UtcNow + accessTokenLifetime;
        _accessTokens[access] = (email, expires);
        _refreshTokens[refresh] = email;
        AccountFor(email);
        return (access, refresh, expires);
    }

    /// <summary>Rotation: the old refresh token is spent whether or not a new pair follows.</summary>
    public string? SpendRefreshToken(string refresh)
        => _refreshTokens.Remove(refresh, out var email) ? email : null;

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
