using Selbebex.Core.Config;

namespace Selbebex.Core.Update;

/// Command-line handling and timing for the update checker.
public static class UpdatePolicy
{
    public const string FeedArgument = "--update-feed";
    public const string StartupArgument = "--startup";

    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan PollInterval = TimeSpan.FromHours(1);
    public static readonly TimeSpan RestartRetryInterval = TimeSpan.FromSeconds(5);

    public static bool StartedAtLogin(IReadOnlyList<string> args)
    {
        // Flag match is case-insensitive; position in the list doesn't matter.
        for (var i = 0; i < args.Count; i++)
        {
            if (string.Equals(args[i], StartupArgument, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// Arguments for the relaunch after an update; always carries the startup flag.
    public static string[] ResolveRestartArgs(IReadOnlyList<string> args)
        => StartedAtLogin(args) ? args.ToArray() : [.. args, StartupArgument];

    /// The feed given on the command line, otherwise the environment's feed URL.
    public static string ResolveFeed(IReadOnlyList<string> args, AppEnvironment env)
    {
        for (var i = 0; i < args.Count; i++)
        {
            if (!string.Equals(args[i], FeedArgument, StringComparison.OrdinalIgnoreCase)) continue;
            // A trailing flag or an empty value throws rather than silently falling back to the
            // environment feed.
            if (i + 1 >= args.Count || args[i + 1].Length == 0)
                throw new ArgumentException("--update-feed needs a value: a URL or a directory path");
            // The first occurrence wins; later ones are ignored.
            return args[i + 1];
        }
        return env.UpdateFeedUrl;
    }
}
