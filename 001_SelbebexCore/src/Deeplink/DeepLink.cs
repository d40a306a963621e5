namespace Selbebex.Core.Deeplink;

/// <summary>
/// Sign-in deep-link parsing for the app's custom URL scheme. The action is the URI authority
/// (host), or the path when the authority is empty; the query string is parsed into a
/// case-insensitive map. Anything that is not a well-formed link with this scheme is ignored.
/// </summary>
public sealed record DeepLink(string Action, IReadOnlyDictionary<string, string> Query, string Raw)
{
    /// <summary>The only scheme this app registers.</summary>
    public const string Scheme = "selbebex-auth";

    /// <summary>
    /// Parse one candidate URL into a DeepLink, or null when it is not a well-formed deep link
    /// (wrong scheme, malformed URI). Tolerant of surrounding whitespace; the action is the URI
    /// authority (host), lower-cased.
    /// </summary>
    public static DeepLink? TryParse(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return null;
        // Trimming happens before parsing, and Raw keeps the trimmed form.
        if (!Uri.TryCreate(candidate.Trim(), UriKind.Absolute, out var uri)) return null;
        // The scheme comparison is ordinal; Uri normalizes the scheme to lower case, so mixed-case
        // input still matches.
        if (!string.Equals(uri.Scheme, Scheme, StringComparison.Ordinal)) return null;

        // `selbebex-auth://desktop/continue` puts `desktop` in the authority; a third-slash form
        // (`selbebex-auth:///continue`) leaves the path. Accept both.
        var action = uri.Host.Length > 0 ? uri.Host : uri.AbsolutePath.Trim('/');

        return new DeepLink(action.ToLowerInvariant(), ParseQuery(uri.Query), candidate.Trim());
    }

    ///<summary>Scan a process's launch arguments for the first well-formed deep link.</summary>
    public static DeepLink? FirstIn(IReadOnlyList<string> args)
    {
        foreach (var arg in args)
        {
            var parsed = TryParse(arg);
            if (parsed is not null) return parsed;
        }
        return null;
    }

    private static IReadOnlyDictionary<string, string> ParseQuery(string query)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Empty pairs from doubled or trailing ampersands are dropped, and a pair without "=" maps
        // its key to an empty value.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            var key = idx < 0 ? pair : pair[..idx];
            var value = idx < 0 ? "" : pair[(idx + 1)..];
            // A "+" becomes a space in values only, and it is replaced before unescaping, so an
            // encoded %2B stays a literal plus; a repeated key keeps its last value.
            if (key.Length > 0) map[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        return map;
    }
}
