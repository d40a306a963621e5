using System.IO;
using System.Net.Http;
using Velopack;
using Selbebex.Core.Api;
using Selbebex.Core.Audio;
using Selbebex.Core.Auth;
using Selbebex.Core.Config;
using Selbebex.Core.Deeplink;
using Selbebex.Core.Diagnostics;
using Selbebex.Core.Update;
using Selbebex.App.Audio;

namespace Selbebex.App;

public static class EntryPoint
{
    /// <summary>
    /// One HttpClient for the whole process, shared by auth and every API client.
    /// </summary>
    private static readonly HttpClient SharedHttp = new();

    /// <summary>
    /// A normal installed launch: single-instance handoff, tray UI, global hotkey.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack commands (--veloapp-*) exit here; steady launches fall through. Runs
        // before argument validation so an install or update hook is never rejected by it.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ =>
            {
                // Uninstall cleanup logs to its own file.
                using var hookLog = new Log(Path.Combine(Path.GetTempPath(), "selbebex-hooks.log"));
                WindowsIntegration.UnregisterUriScheme(hookLog.Line);
                WindowsIntegration.RemoveStartupEntry(hookLog.Line);
            })
            .Run();

        AppEnvironment env;
        string feed;
        try
        {
            env = AppEnvironment.Resolve(args, BuildDefault);
            feed = UpdatePolicy.ResolveFeed(args, env);
        }
        catch (ArgumentException ex)
        {
            // A bogus URL override is a deploy/dev mistake: fail loudly rather than talk to
            // the wrong backend. Runs before the single-instance check; it is a one-off
            // diagnostic, not a coexisting app.
            System.Windows.MessageBox.Show(ex.Message, "Selbebex");
            // Exit code 2 marks a configuration error, separate from 1 for a tray crash.
            return 2;
        }

        if (args.Contains("--selftest"))
        {
            // CI entry: verify the shipped single-file payload with no network and no mic.
            return SelfTest.Run(args, env, BuildDefault);
        }

        var startupNotes = new List<string>();
        // The log file is chosen only after this call, so its notes are buffered and replayed once
        // the log is open.
        var primary = SingleInstance.TryAcquire(l => startupNotes.Add(l), out var single);
        // The primary and a handing-off launch write to separate files, so a short second launch
        // stays out of the running instance's log.
        using var log = new Log(Path.Combine(Path.GetTempPath(),
            primary ? "selbebex-app.log" : "selbebex-handoff.log"));

        foreach (var l in startupNotes) log.Line(l);
        log.Line($"Selbebex {AppVersion} starting; env={env.Name} api={env.ApiBaseUrl} exe={ExePath}");
        log.Line($"host: os={Environment.OSVersion.VersionString} " +
                 $"arch={System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}/" +
                 $"{System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture} " +
                 $"dotnet={Environment.Version}");

        // Route the AAC encoder's diagnostics into the app log.
        AacEncoder.Log = log.Line;

        // A null handle is treated like a lost race and hands off too.
        if (!primary || single is null)
        {
            // A live Selbebex elsewhere; whatever this invocation carried belongs to it.
            log.Line("single_instance: another Selbebex owns this session, handing off");
            SingleInstance.TryHandOff(args, log.Line);
            // Returns 0 whatever TryHandOff achieved.
            return 0;
        }

        // Disposing releases single-instance ownership once the app exits.
        using (single)
        {
            // Keep the URI scheme and the autostart entry pointing at this executable.
            WindowsIntegration.RegisterUriScheme(ExePath, log.Line);
            var launchAtLogin = new RunKeyLaunchAtLogin(ExePath, log.Line);
            launchAtLogin.RefreshPathIfEnabled();

            var auth = BuildAuthService(env, log);
            var clients = BuildApiClients(env, auth, log);

            // Closing windows never ends the process; only an explicit Shutdown does.
            var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
            TrayShell? tray = null;

            app.Startup += (_, _) =>
            {
                tray = new TrayShell(app, env, log, auth, clients, launchAtLogin,
                    UpdatePolicy.StartedAtLogin(args));
                // The updater starts after the tray exists, and a null tray counts as idle.
                new AutoUpdater(feed, UpdatePolicy.ResolveRestartArgs(args),
                        canRestart: () => tray?.IsIdle ?? true, log)
                    .Start();
            };
            app.Exit += (_, _) => tray?.Dispose();

            // BeginInvoke runs the activation on the UI dispatcher, whatever thread raises
            // Activated. A throwing handler is logged and does not stop the dispatcher.
            single.Activated += incoming => app.Dispatcher.BeginInvoke(() =>
            {
                try { tray?.OnActivated(incoming); }
                catch (Exception ex) { log.Line($"activation_failed {ex}"); }
            });

            // Protocol activations can arrive via our command line rather than via the
            // duplicate-launch handoff path; log them here.
            LogActivation(DeepLink.FirstIn(args), log, "launch");

            try
            {
                // Handlers are attached before listening starts. Activations that arrive before
                // Run are queued on the dispatcher and run once the loop starts.
                single.StartListening();
                return app.Run();
            }
            catch (Exception ex)
            {
                log.Line($"[FAIL] tray shell crashed: {ex}");
                return 1;
            }
        }
    }

    internal static void LogActivation(DeepLink? link, Log log, string source)
    {
        if (link is null) return;
        // Only query keys are logged, never their values.
        log.Line($"deep_link via {source}: action={link.Action} params={string.Join(",", link.Query.Keys)}");
    }

    /// <summary>
    /// Falls back to a directory, not an executable, when ProcessPath is null.
    /// </summary>
    internal static string ExePath =>
        Environment.ProcessPath ?? AppContext.BaseDirectory;

    internal static string AppVersion =>
        typeof(EntryPoint).Assembly.GetName().Version?.ToString(3) ?? "dev";

    internal static string SessionPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Selbebex", "session.dat");

    private static SupabaseAuthService? BuildAuthService(AppEnvironment env, Log log)
    {
        // Dev builds with no Supabase URL fall back to the server's local dev token in BuildApiClients.
        if (env.SupabaseUrl.Length == 0) return null;
        return new SupabaseAuthService(
            new ProtectedSessionStore(SessionPath, new DpapiProtector()),
            SharedHttp, env.SupabaseUrl, env.SupabaseAnonKey, log: log.Line);
    }

    private static ApiClients BuildApiClients(AppEnvironment env, SupabaseAuthService? auth, Log log)
    {
        IAuthTokenSource tokens;
        Func<bool> hasSession;
        if (auth is not null)
        {
            tokens = new GoTrueTokenSource(auth);
            hasSession = auth.HasSession;
        }
        else
        {
            // No GoTrue: local dev stack only. DEV_AUTH_TOKEN lets the contract tests drive
            // the app at the server's shared dev token.
            var devToken = Environment.GetEnvironmentVariable("DEV_AUTH_TOKEN");
            // Records only whether the token is set, never its value.
            log.Line("local dev token: " + (string.IsNullOrEmpty(devToken) ? "<empty>" : "<set>"));
            tokens = new DevTokenSource(devToken);
            // Counts as signed in only while the token is non-empty.
            hasSession = () => !string.IsNullOrEmpty(devToken);
        }

        var baseUri = new Uri(env.ApiBaseUrl.EndsWith('/') ? env.ApiBaseUrl : env.ApiBaseUrl + "/");
        return new ApiClients(
            new TranscribeClient(SharedHttp, baseUri, tokens, log: log.Line),
            new ProcessClient(SharedHttp, baseUri, tokens, log: log.Line),
            new MeClient(SharedHttp, baseUri, tokens, log: log.Line),
            new BillingClient(SharedHttp, baseUri, tokens, log: log.Line),
            // Shared httpClient, baseUri and the same token source as transcribe.
            new VocabularyClient(SharedHttp, baseUri, tokens, log: log.Line),
            new OnboardingDemoClient(SharedHttp, baseUri, tokens, log: log.Line),
            hasSession);
    }

    /// <summary>
    /// Environment used when no override is given.
    /// </summary>
    internal static AppEnvironment BuildDefault => AppEnvironment.Production;
}
