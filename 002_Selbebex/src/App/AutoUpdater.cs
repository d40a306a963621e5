using Velopack;
using Selbebex.Core.Diagnostics;
using Selbebex.Core.Update;

namespace Selbebex.App;

/// <summary>
/// Background updates through a Velopack feed.
/// Rolling release, no channels: every check looks at one feed and offers the newest build
/// in it. Installing needs a restart, which would abort an in-progress dictation, so the
/// update only downloads eagerly and then applies at the next moment the app is idle.
/// Best-effort everywhere: a failed check or a dead network never touches dictation.
/// </summary>
internal sealed class AutoUpdater
{
    private readonly string _feed;
    private readonly string[] _restartArgs;
    private readonly Func<bool> _canRestart;
    private readonly Log _log;

    public AutoUpdater(string feed, string[] restartArgs, Func<bool> canRestart, Log log)
    {
        _feed = feed;
        _restartArgs = restartArgs;
        _canRestart = canRestart;
        _log = log;
    }

    public void Start()
    {
        if (_feed.Length == 0)
        {
            _log.Line("update: no feed for this environment, updater off");
            return;
        }
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        await Task.Delay(UpdatePolicy.FirstCheckDelay);
        while (true)
        {
            try
            {
                // A build that is not installed also returns false here, so it stops checking for
                // the rest of this run.
                if (!await CheckOnceAsync()) break; // a restart is already queued
            }
            catch (Exception ex)
            {
                // Any failure is logged and the loop goes on; the next attempt comes one
                // PollInterval later.
                _log.Line("update_check_failed " + ex.GetType().Name + ": " + ex.Message);
            }
            await Task.Delay(UpdatePolicy.PollInterval);
        }
    }

    /// <returns>false when an update is staged and the process is about to restart</returns>
    private async Task<bool> CheckOnceAsync()
    {
        // A fresh manager for each check. IsInstalled is read again every time.
        var manager = new UpdateManager(_feed);
        if (!manager.IsInstalled)
        {
            _log.Line("update: not an installed build, updater idle");
            return false;
        }

        var update = await manager.CheckForUpdatesAsync();
        if (update is null)
        {
            _log.Line($"update: up to date at {manager.CurrentVersion}");
            return true;
        }

        _log.Line($"update: {update.TargetFullRelease.Version} available, downloading");
        await manager.DownloadUpdatesAsync(update);
        _log.Line($"update: {update.TargetFullRelease.Version} downloaded");

        // The staged build sits on disk until the app is idle.
        while (!_canRestart())
        {
            // Logged once per retry interval for as long as dictation stays busy.
            _log.Line("update: staged, waiting for the dictation to finish");
            await Task.Delay(UpdatePolicy.RestartRetryInterval);
        }

        _log.Line($"update: applying {update.TargetFullRelease.Version} and restarting");
        // The restarted process gets _restartArgs in place of this launch's arguments.
        manager.ApplyUpdatesAndRestart(update.TargetFullRelease, _restartArgs);
        return false;
    }
}
