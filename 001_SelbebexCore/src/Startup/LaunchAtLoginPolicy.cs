/*
 * Tries once, on first run, to register the app to start at login, and logs the outcome.
 */
namespace Selbebex.Core.Startup;

using Selbebex.Core.Settings;

public static class LaunchAtLoginPolicy
{
    public static AppSettings RegisterOnFirstRun(AppSettings settings, ILaunchAtLogin startup, Action<string> log)
    {
        if (settings.StartupRegistrationAttempted)
        {
            log("launch_at_login: skipped, already attempted once");
            return settings;
        }
        // The flag is set even when SetEnabled throws, so a failed registration is not retried;
        // callers must keep the returned settings for this to hold.
        var attempted = settings with { StartupRegistrationAttempted = true };
        try
        {
            startup.SetEnabled(true);
            log("launch_at_login: registered on first run");
        }
        catch (Exception ex)
        {
            log($"launch_at_login_register_failed {ex.GetType().Name}: {ex.Message}");
        }
        return attempted;
    }
}
