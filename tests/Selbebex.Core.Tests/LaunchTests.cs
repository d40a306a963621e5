/*
 * Checks how launch arguments are read. AppEnvironment.Resolve takes the environment from --env or
 * falls back to the build default, and refuses a flag with a bad value. DeepLink picks the app's
 * link out of the arguments and decodes its query. UpdatePolicy picks the update feed and builds
 * the arguments for a quiet restart.
 */
using Selbebex.Core.Config;
using Selbebex.Core.Deeplink;
using Selbebex.Core.Update;

namespace Selbebex.Core.Tests;

/// Job 11: launch arguments, deep links and updates.
public class LaunchTests
{
    [Fact]
    public void The_environment_comes_from_env_or_the_build_default_and_a_bad_flag_is_refused()
    {
        Assert.Same(AppEnvironment.Production, AppEnvironment.Resolve([], AppEnvironment.Production));
        // Both the flag and its value match in any case, and unrelated arguments are skipped.
        Assert.Same(AppEnvironment.Local, AppEnvironment.Resolve(["--startup", "--ENV", "Local"], AppEnvironment.Production));
        // When --env appears twice, the later one wins.
        Assert.Same(AppEnvironment.Staging, AppEnvironment.Resolve(["--env", "staging", "--env", "prod"], AppEnvironment.Production));
        // A missing value or an unknown environment name throws rather than falling back.
        Assert.Throws<ArgumentException>(() => AppEnvironment.Resolve(["--env"], AppEnvironment.Production));
        Assert.Throws<ArgumentException>(() => AppEnvironment.Resolve(["--env", "qa"], AppEnvironment.Production));
        Assert.Equal("", AppEnvironment.Local.UpdateFeedUrl);
        Assert.EndsWith("/downloads/windows", AppEnvironment.Production.UpdateFeedUrl);
    }

    [Fact]
    public void A_deep_link_is_found_among_the_arguments_with_its_query_decoded()
    {
        // The https argument is skipped. The host becomes the Action in lowercase, query keys
        // match in any case, %2B decodes to "+", "+" to a space, and a key without a value gets
        // "".
        var link = DeepLink.FirstIn(["--startup", "https://x.test/?a=1", "selbebex-auth://Callback?code=a%2Bb&next=two+words&flag"]);

        Assert.NotNull(link);
        Assert.Equal("callback", link.Action);
        Assert.Equal("a+b", link.Query["CODE"]);
        Assert.Equal("two words", link.Query["next"]);
        Assert.Equal("", link.Query["flag"]);
        Assert.Null(DeepLink.TryParse("not a uri"));
    }

    [Fact]
    public void Updates_come_from_the_override_or_the_environment_and_restarts_come_back_quietly()
    {
        // --update-feed overrides the environment's feed, and the flag without a value throws.
        Assert.Equal("C:\\feed", UpdatePolicy.ResolveFeed(["--update-feed", "C:\\feed"], AppEnvironment.Production));
        Assert.Equal(AppEnvironment.Staging.UpdateFeedUrl, UpdatePolicy.ResolveFeed([], AppEnvironment.Staging));
        Assert.Throws<ArgumentException>(() => UpdatePolicy.ResolveFeed(["--update-feed"], AppEnvironment.Production));

        // --startup is added when absent. If it is already there in any case, the arguments are
        // kept unchanged, with no duplicate.
        Assert.Equal(["--env", "local", "--startup"], UpdatePolicy.ResolveRestartArgs(["--env", "local"]));
        Assert.Equal(["--Startup"], UpdatePolicy.ResolveRestartArgs(["--Startup"]));
        Assert.True(UpdatePolicy.StartedAtLogin(["--STARTUP"]));
    }
}
