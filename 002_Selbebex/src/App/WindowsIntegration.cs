/*
 * Manages two per-user HKCU registry entries: a URI scheme whose open command starts the
 * executable with the clicked URI, and a Run value that starts it with --startup at sign-in.
 * RemoveStartupEntry and RunKeyLaunchAtLogin spell the Run key and value name separately, so these
 * must stay equal for removal to hit what SetEnabled writes. Every method except SetEnabled
 * catches all exceptions and reports them through the log callback instead of throwing.
 */
using Microsoft.Win32;
using Selbebex.Core.Startup;

namespace Selbebex.App;

/// <summary>
/// Windows-specific OS integration: the selbebex-auth:// URI scheme (sign-in redirect)
/// and HKCU Run key (launch at login).
///
/// All operations are HKCU-only — no elevation required, per-user by design.
/// </summary>
internal static class WindowsIntegration
{
    private const string SchemeKey = @"Software\Classes\selbebex-auth";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string RunValueName = "Selbebex";

    /// <summary>
    /// Writes HKCU\Software\Classes\selbebex-auth for the given exe path.
    /// </summary>
    public static void RegisterUriScheme(string exePath, Action<string> log)
    {
        try
        {
            using RegistryKey scheme = Registry.CurrentUser.CreateSubKey(SchemeKey)!;
            scheme.SetValue("", "URL:Selbebex Protocol");
            // The empty "URL Protocol" value is what marks the key as a URL handler to Windows;
            // the default value is only a display name.
            scheme.SetValue("URL Protocol", "");

            using RegistryKey icon = scheme.CreateSubKey("DefaultIcon")!;
            icon.SetValue("", $"\"{exePath}\",0");

            using RegistryKey cmd = scheme.CreateSubKey(@"shell\open\command")!;
            cmd.SetValue("", $"\"{exePath}\" \"%1\"");

            log($"uri_scheme registered selbebex-auth:// → {exePath}");
        }
        catch (Exception ex)
        {
            log($"uri_scheme_register_failed {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Removes the URI scheme registry key.</summary>
    public static void UnregisterUriScheme(Action<string> log)
    {
        try
        {
            // Not throwing on a missing key lets unregistering run when nothing was registered.
            Registry.CurrentUser.DeleteSubKeyTree(SchemeKey, throwOnMissingSubKey: false);
            log("uri_scheme unregistered");
        }
        catch (Exception ex)
        {
            log($"uri_scheme_unregister_failed {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Forcibly removes the HKCU Run entry.
    /// </summary>
    public static void RemoveStartupEntry(Action<string> log)
    {
        try
        {
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // When the Run key is absent, run is null, nothing is deleted, and removal is still
            // logged.
            run?.DeleteValue(RunValueName, throwOnMissingValue: false);
            log("launch_at_login: entry removed");
        }
        catch (Exception ex)
        {
            log($"launch_at_login_remove_failed {ex.GetType().Name}: {ex.Message}");
        }
    }
}

/// <summary>
/// ILaunchAtLogin implementation that writes/reads HKCU Run\Selbebex.
/// Value data: "{exePath}" --startup
/// </summary>
internal sealed class RunKeyLaunchAtLogin(string exePath, Action<string> log) : ILaunchAtLogin
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Example: exePath C:\Apps\Selbebex.exe yields "C:\Apps\Selbebex.exe" --startup.
    /// </summary>
    private string Command => $"\"{exePath}\" --startup";

    public bool IsEnabled
    {
        get
        {
            try
            {
                using RegistryKey? run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                // Only a string value counts as enabled; other value types read as disabled.
                return run?.GetValue("Selbebex") is string;
            }
            catch (Exception ex)
            {
                log($"launch_at_login_read_failed {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }
    }

    public void SetEnabled(bool enabled)
    {
        using RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
        if (enabled)
            run.SetValue("Selbebex", Command);
        else
            run.DeleteValue("Selbebex", throwOnMissingValue: false);
        // A registry failure above is not caught and propagates to the caller.
        log($"launch_at_login: set enabled={enabled}");
    }

    public void RefreshPathIfEnabled()
    {
        try
        {
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
            // Returns when no entry exists, so refreshing never turns launch-at-login on.
            if (run?.GetValue("Selbebex") is not string existing) return;
            // A command that differs only in letter case is left alone; any other difference, such
            // as a moved executable, is rewritten.
            if (string.Equals(existing, Command, StringComparison.OrdinalIgnoreCase)) return;
            run.SetValue("Selbebex", Command);
            log($"launch_at_login: path refreshed → {Command}");
        }
        catch (Exception ex)
        {
            log($"launch_at_login_refresh_failed {ex.GetType().Name}: {ex.Message}");
        }
    }
}
