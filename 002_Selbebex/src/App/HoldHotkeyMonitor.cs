using System.Runtime.InteropServices;
using Selbebex.Core.Hotkeys;

namespace Selbebex.App;

/// <summary>
/// Push-to-talk detection with a low-level keyboard hook.
///
/// The callback decides from the vkCode alone through the hold tracker: keys the tracker
/// claims are swallowed, everything else passes on to the next hook, and the tracker may
/// ask for a Ctrl tap that keeps a lone modifier release from opening a menu.
/// Re-arming only swaps the trigger key; the installed hook stays.
/// </summary>
internal sealed class HoldHotkeyMonitor : IDisposable
{
    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    private const int WhKeyboardLl = 13;
    private const int HcAction = 0;
    private const int WmKeydown = 0x0100;
    private const int WmKeyup = 0x0101;
    private const int WmSyskeydown = 0x0104;
    private const int WmSyskeyup = 0x0105;
    private const int VkControl = 0x11;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandleW(string? lpModuleName);

    /// <summary>
    /// Kept in a field so the GC never collects the delegate while the native hook still points at
    /// it.
    /// </summary>
    private readonly LowLevelKeyboardProc _proc;
    private readonly Action<string>? _log;
    private nint _hook;
    private HoldTriggerTracker? _tracker;

    /// <summary>Raised from the hook callback when the hold gesture starts, ends or aborts.</summary>
    public Action? HoldStarted;
    public Action? HoldEnded;
    public Action? HoldAborted;

    public HoldHotkeyMonitor(Action<string>? log = null)
    {
        _proc = HookCallback;
        _log = log;
    }

    public bool IsArmed => _hook != IntPtr.Zero;

    public void Arm(int modifiers, int virtualKey)
    {
        // The tracker is replaced before the early return, so re-arming swaps the key and drops
        // any hold in progress.
        _tracker = new HoldTriggerTracker(modifiers, virtualKey);
        if (_hook != IntPtr.Zero) return; // re-arm = new trigger key only, no reinstall
        // hMod with a null module name is correct for a hook proc in our own image.
        _hook = SetWindowsHookExW(WhKeyboardLl, _proc, GetModuleHandleW(null), 0);
        // On failure IsArmed stays false, but the tracker is still set.
        if (_hook == IntPtr.Zero)
        {
            var error = Marshal.GetLastWin32Error();
            _log?.Invoke($"hold_hook_install_failed error={error}");
        }
    }

    public void Disarm()
    {
        // Cleared first, so any callback still arriving passes keys through untouched.
        _tracker = null;
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // Negative codes must go straight to the next hook, as the hook contract requires.
        if (nCode != HcAction) return CallNextHookEx(_hook, nCode, wParam, lParam);
        // A local copy, because Arm and Disarm can swap the field mid-callback.
        var tracker = _tracker;
        if (tracker is null) return CallNextHookEx(_hook, nCode, wParam, lParam);

        var message = wParam.ToInt32();
        var isDown = message == WmKeydown || message == WmSyskeydown;
        var isUp = message == WmKeyup || message == WmSyskeyup;
        if (!isDown && !isUp) return CallNextHookEx(_hook, nCode, wParam, lParam);

        var data = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
        var decision = tracker.OnKey((int)data.vkCode, isDown);

        // A nonzero return blocks the key from the rest of the system.
        var result = decision.Swallow ? new nint(1) : CallNextHookEx(_hook, nCode, wParam, lParam);

        // The mask tap goes out once this key has been passed on or swallowed.
        if (decision.MaskMenu) SendMenuMask();

        // Handlers run inside the hook callback. Slow ones delay every keystroke, and Windows
        // drops hooks that exceed its timeout.
        switch (decision.Kind)
        {
            case HoldEventKind.Started:
                _log?.Invoke("hold_started");
                HoldStarted?.Invoke();
                break;
            case HoldEventKind.Ended:
                _log?.Invoke("hold_released");
                HoldEnded?.Invoke();
                break;
            case HoldEventKind.Aborted:
                _log?.Invoke("hold_aborted_combo");
                HoldAborted?.Invoke();
                break;
        }

        return result;
    }

    private void SendMenuMask()
    {
        if (!InputInjector.TrySendTap(VkControl, out var error))
            _log?.Invoke($"hold_mask_send_failed error={error}");
        else
            _log?.Invoke("hold_mask_sent");
    }

    public void Dispose() => Disarm();
}
