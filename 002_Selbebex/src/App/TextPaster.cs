using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Selbebex.Core.Delivery;

namespace Selbebex.App;

/// <summary>
/// Delivers a transcript at the user's cursor with clipboard hygiene: clipboard → synthetic
/// Ctrl+V → restore. Whether the prior text is written back is left to
/// <see cref="ClipboardRestorePolicy"/>. Every step's outcome is reported in the result.
/// </summary>
internal sealed class TextPaster
{
    /// <param name="FailedStage">"" when the paste itself went through.</param>
    /// <param name="RestoreOutcome">What happened to the user's prior clipboard.</param>
    public sealed record PasteResult(
        bool Ok,
        string FailedStage,
        string Destination,
        string RestoreOutcome);

    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(60);
    private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(300);
    /// <summary>How long to wait before the second look when the first restore check found
    /// the clipboard changed by someone else.</summary>
    private static readonly TimeSpan EchoRecheckDelay = TimeSpan.FromMilliseconds(700);
    private const int ClipboardAttempts = 5;

    private readonly Action<string>? _log;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    public TextPaster(Action<string>? log = null) => _log = log;

    public async Task<PasteResult> PasteAsync(string text)
    {
        // 1. Read the prior clipboard so it can be restored (plain text only).
        string? prior = await TryReadTextAsync();

        // 2. Write our text.
        if (!await TrySetTextAsync(text)) { return new PasteResult(false, "clipboard_set", Destination(), "clipboard_untouched"); }
        // Taken after the clipboard write and before Ctrl+V, so it names the window that receives
        // the keystroke.
        string destination = Destination();

        // 3. Fire Ctrl+V.
        if (!InputInjector.TrySendChord(InputInjector.VK_V, new[] { InputInjector.VK_CONTROL },
                out uint sent, out int injError))
        {
            _log?.Invoke($"paste_inject_failed sent={sent} error={injError}");
            // The clipboard already holds our text, so the user can paste it by hand.
            return new PasteResult(false, "send_input", destination, "ours_left_for_manual_paste");
        }

        // 4. Let the target read, then decide the restore from what the clipboard holds now.
        await Task.Delay(SettleDelay);
        string? current = await TryReadTextAsync();
        // Decides from our text, what the clipboard holds now and the prior text; at most two
        // checks are made, 300 ms and then another 700 ms after the paste.
        RestoreAction action = ClipboardRestorePolicy.Decide(text, current, prior);
        if (action == RestoreAction.LeaveTheirs)
        {
            // Someone else's text may be a late echo; take one more look before giving up.
            _log?.Invoke("restore_check current=" + DescribeOwnership(current, text) + " — recheck after echo delay");
            await Task.Delay(EchoRecheckDelay);
            current = await TryReadTextAsync();
            action = ClipboardRestorePolicy.Decide(text, current, prior);
            if (action == RestoreAction.LeaveTheirs)
            {
                _log?.Invoke("restore_recheck current=" + DescribeOwnership(current, text));
            }
        }

        // 5. Act on the decision.
        string restoreOutcome;
        switch (action)
        {
            case RestoreAction.RestorePrior:
                // Restore is only reached with a prior text, so prior is not null here.
                restoreOutcome = await TrySetTextAsync(prior!) ? "restored_prior" : "restore_failed_ours_left";
                break;
            case RestoreAction.LeaveOurs:
                restoreOutcome = "no_prior_text_ours_left";
                break;
            default:
                restoreOutcome = "changed_midflight_left_alone";
                break;
        }
        // Ok is true even when the restore failed; that outcome is reported only in
        // RestoreOutcome.
        return new PasteResult(true, "", destination, restoreOutcome);
    }

    private static string DescribeOwnership(string? current, string ours)
    {
        if (current == null) return "null";
        // Logs only the length of someone else's text, not its content.
        return current == ours ? "ours" : $"other(len={current.Length})";
    }

    /// <summary>Runs a WinForms Clipboard operation on an STA thread — the Clipboard API
    /// requires COM STA. One fresh thread per call; the operations are short.</summary>
    private static Task<T> OnStaThread<T>(Func<T> op)
    {
        // Continuations run asynchronously so awaiting code does not resume on the short-lived STA
        // thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(op()); }
            catch (Exception ex) { tcs.SetException(ex); }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    private async Task<string?> TryReadTextAsync()
    {
        // Another process may hold the clipboard open; each try that fails with ExternalException
        // waits 60 ms, for up to 5 tries.
        for (int attempt = 0; attempt < ClipboardAttempts; attempt++)
        {
            try
            {
                var read = await OnStaThread(() =>
                {
                    if (!Clipboard.ContainsText())
                    {
                        // Non-text prior (image/file) cannot be restored as text — log, don't clobber silently.
                        var formats = Clipboard.GetDataObject()?.GetFormats();
                        return (Text: (string?)null, HadNonText: formats is { Length: > 0 });
                    }
                    // An empty string is treated as no prior text, the same as null.
                    return (Text: Clipboard.GetText() is { Length: > 0 } t ? t : null, HadNonText: false);
                });
                if (read.HadNonText) _log?.Invoke("clipboard_prior_nontext — will not be restored");
                return read.Text;
            }
            catch (ExternalException)
            {
                await Task.Delay(RetryDelay);
            }
        }
        _log?.Invoke("clipboard_read_failed after retries");
        return null;
    }

    private async Task<bool> TrySetTextAsync(string text)
    {
        for (int attempt = 0; attempt < ClipboardAttempts; attempt++)
        {
            try
            {
                await OnStaThread<object?>(() =>
                {
                    Clipboard.SetText(text);
                    return null;
                });
                return true;
            }
            catch (ExternalException)
            {
                await Task.Delay(RetryDelay);
            }
        }
        _log?.Invoke("clipboard_set_failed after retries");
        return false;
    }

    /// <summary>Describes the foreground window the paste went to, for the log.</summary>
    private static string Destination()
    {
        nint hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return "hwnd=0";
        var title = new StringBuilder(256);
        // Titles longer than 255 characters are cut off; the buffer's capacity is 256.
        GetWindowText(hwnd, title, title.Capacity);
        GetWindowThreadProcessId(hwnd, out uint pid);
        string processName = "?";
        try
        {
            // The process may have exited since the window lookup; the name then stays "?".
            processName = Process.GetProcessById((int)pid).ProcessName;
        }
        catch
        {
        }
        return $"process={processName} title=\"{title}\"";
    }
}
