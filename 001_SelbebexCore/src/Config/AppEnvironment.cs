using System.Collections.Generic;

namespace Selbebex.Core.Config;

/// <summary>
/// Which backend the app talks to — local Docker, the shared staging stack, or
/// production. A test build is told which one to use with <c>--env</c>; with no
/// flag the value is the build's default.
/// </summary>
public sealed record AppEnvironment(
    string Name,
    string ApiBaseUrl,
    string SupabaseUrl,
    string SupabaseAnonKey,
    string WebBaseUrl)
{
    /// <summary>
    /// The local build sets no web app and no auth values, so UpdateFeedUrl comes out empty for it.
    /// </summary>
    public static readonly AppEnvironment Local = new(
        Name: "Local",
        ApiBaseUrl: "http://localhost:8000",
        SupabaseUrl: "",
        SupabaseAnonKey: "",
        WebBaseUrl: "");

    public static readonly AppEnvironment Staging = new(
        Name: "Staging",
        ApiBaseUrl: "https://api-staging.product.example",
        SupabaseUrl: "https://auth-staging.product.example",
        SupabaseAnonKey: "<STAGING_SUPABASE_ANON_KEY>",
        WebBaseUrl: "https://staging.product.example");

    public static readonly AppEnvironment Production = new(
        Name: "Production",
        ApiBaseUrl: "https://api.product.example",
        SupabaseUrl: "https://auth.product.example",
        SupabaseAnonKey: "<PRODUCTION_SUPABASE_ANON_KEY>",
        WebBaseUrl: "https://product.example");

    /// <summary>
    /// Where Velopack looks for update releases: the <c>/downloads/windows</c> path
    /// of the web app, so updates and downloads always come from the same host.
    /// Empty when <see cref="WebBaseUrl"/> is empty (the local-dev build has no web
    /// app).
    /// </summary>
    public string UpdateFeedUrl => WebBaseUrl.Length == 0
        ? ""
        : $"{WebBaseUrl.TrimEnd('/')}/downloads/windows";

    /// <summary>
    /// Resolves the environment from an optional <c>--env &lt;name&gt;</c> pair on
    /// the command line; <paramref name="buildDefault"/> when the flag isn't there.
    /// A missing or unknown value throws (a mistyped flag must not silently change
    /// which backend the app talks to).
    /// </summary>
    public static AppEnvironment Resolve(IReadOnlyList<string> args, AppEnvironment buildDefault)
    {
        // Only the first --env is looked at; the loop returns on it, so any later --env pair is
        // never read.
        for (int i = 0; i < args.Count; i++)
        {
            // The flag name matches in any case, so --ENV and --Env count too.
            if (!string.Equals(args[i], "--env", System.StringComparison.OrdinalIgnoreCase))
                continue;
            // A trailing --env with nothing after it throws rather than quietly falling back to
            // the build default.
            if (i + 1 >= args.Count)
                throw new System.ArgumentException("--env needs a value: local | staging | prod");

            // The value is lowercased with the invariant culture, so "Staging" and "PROD" resolve
            // the same as their lowercase forms.
            return args[i + 1].ToLowerInvariant() switch
            {
                "local" => Local,
                "staging" => Staging,
                "prod" or "production" => Production,
                var unknown => throw new System.ArgumentException(
                    $"unknown --env \"{unknown}\"; expected local | staging | prod"),
            };
        }
        // Reached when no argument equals --env, including when args is empty.
        return buildDefault;
    }
}
