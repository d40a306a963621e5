using System.Windows;
using System.Windows.Input;
using Selbebex.Core.Hotkeys;

namespace Selbebex.App.Hub;

// Remapping is a button, not a text field. This captures one complete chord from real
// key events, validates it, and only reports success once the rebind has actually
// taken effect.
internal sealed class HotkeyCaptureControl
{
    public const string ArmedHint = "Hold a modifier and press a key. Esc cancels.";
    /// <summary>Held mode has a second way to set the key: press and release a bare one.</summary>
    public const string ArmedHintHold = "Press the key you want to hold — a bare modifier like Alt works. Esc cancels.";
    private const string NeedsModifier = "That needs a modifier — a bare key would be swallowed everywhere.";

    private readonly FrameworkElement _host;
    private readonly Func<int, int, bool> _rebind;
    // Whether this control sets the hold key rather than the toggle chord. Without it,
    // every capture is a toggle chord.
    private readonly Func<bool>? _holdMode;
    private readonly Func<int, int, bool>? _rebindHold;
    private readonly Action<string>? _log;
    private bool _capturing;
    // The window the key handlers were attached to; End detaches from it even after the host has
    // left the window's tree.
    private Window? _window;
    // What the arming was entered for. Decided once at Begin, not re-read per key.
    private bool _holdCapture;
    // Held mode: every modifier seen while armed, so a set that was built up and then
    // released still names it.
    private int _peakModifiers;
    private readonly Action? _suspendGlobal;
    private readonly Action? _resumeGlobal;

    public event Action<string, bool>? StatusChanged;
    public event Action<int, int>? Captured;
    public event Action? Ended;

    // Held mode: the sided modifier keys pressed while armed.
    private readonly HashSet<int> _heldSidedVks = new();

    public HotkeyCaptureControl(
        FrameworkElement host,
        Func<int, int, bool> rebind,
        Action<string>? log = null,
        // Suspends the live hotkey while capture is armed, so pressing the current
        // chord does not start a recording underneath the user.
        Action? suspendGlobal = null,
        Action? resumeGlobal = null,
        Func<bool>? holdMode = null,
        Func<int, int, bool>? rebindHold = null)
    {
        _host = host;
        _rebind = rebind;
        _log = log;
        _suspendGlobal = suspendGlobal;
        _resumeGlobal = resumeGlobal;
        _holdMode = holdMode;
        _rebindHold = rebindHold;
    }

    public bool IsCapturing => _capturing;

    /// <summary>Arms capture. Returns immediately; StatusChanged carries the prompt.</summary>
    public void Begin()
    {
        // Arming twice would attach the key handlers twice and suspend the global hotkey twice.
        if (_capturing) return;
        var window = Window.GetWindow(_host);
        // With no host window there is nothing to listen on, so the prompt is cleared and Ended is
        // raised at once. The caller always sees the capture end.
        if (window is null)
        {
            StatusChanged?.Invoke("", false);
            Ended?.Invoke();
            return;
        }
        _capturing = true;
        // Hold mode is read once here, so switching modes mid-capture does not change how keys are
        // judged.
        _holdCapture = _holdMode?.Invoke() ?? false;
        _peakModifiers = 0;
        _heldSidedVks.Clear();
        _window = window;
        window.PreviewKeyDown += OnKey;
        if (_holdCapture) window.PreviewKeyUp += OnKeyUp;
        _suspendGlobal?.Invoke();
        _log?.Invoke($"capture_armed hold={_holdCapture}");
        StatusChanged?.Invoke(_holdCapture ? ArmedHintHold : ArmedHint, false);
    }

    /// <summary>Disarms without changing the chord. Used when the pane is torn down.</summary>
    public void Cancel()
    {
        if (!_capturing) return;
        End();
        StatusChanged?.Invoke("", false);
    }

    private void End()
    {
        _capturing = false;
        var window = _window;
        _window = null;
        if (window is not null)
        {
            window.PreviewKeyDown -= OnKey;
            // Removing OnKeyUp is harmless when it was never added, so End does not need to know
            // which mode was armed.
            window.PreviewKeyUp -= OnKeyUp;
        }
        _resumeGlobal?.Invoke();
        Ended?.Invoke();
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Marked handled so the press does not also move focus or fire a default button.
        e.Handled = true;

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            Cancel();
            return;
        }

        var vk = KeyInterop.VirtualKeyFromKey(key);
        var modifiers = CurrentModifiers();
        _log?.Invoke($"capture_key vk=0x{vk:X2} mods={modifiers}");

        if (HotkeyChord.IsModifierKey(vk))
        {
            // A toggle chord needs a real key pressed while the modifier is held, so a
            // bare modifier only prompts for the key.
            //
            // In held mode a bare modifier may be the hold key itself; it is set on release.
            if (_holdCapture)
            {
                _peakModifiers |= modifiers;
                if (HotkeyChord.IsSidedModifierKey(vk)) _heldSidedVks.Add(vk);
                StatusChanged?.Invoke(
                    "Release to set it as the hold key — or press a key for a chord.", false);
                return;
            }
            StatusChanged?.Invoke("Now press a key while holding it — a toggle chord needs both.",
                false);
            return;
        }
        if (_holdCapture)
        {
            // Held mode has its own rule for what makes a usable key.
            if (!HotkeyChord.IsUsableHold(modifiers, vk))
            {
                StatusChanged?.Invoke(NeedsModifier, true);
                return;
            }
            Finish(modifiers, vk, _rebindHold ?? _rebind);
            return;
        }
        if (!HotkeyChord.IsUsable(modifiers, vk))
        {
            StatusChanged?.Invoke(NeedsModifier, true);
            return;
        }

        Finish(modifiers, vk, _rebind);
    }

    // Held mode's "just press it": releasing a modifier sets the hold key. This is the only
    // place a bare modifier is accepted. Nothing happens unless a modifier was seen while armed.
    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (!_capturing || !_holdCapture) return;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var vk = KeyInterop.VirtualKeyFromKey(key);
        // A modifier release with no modifier recorded while armed is ignored. This covers a key
        // that was already held down when capture began.
        if (!HotkeyChord.IsModifierKey(vk) || _peakModifiers == 0) return;

        e.Handled = true;

        // A lone left or right Ctrl or Shift is bound as that exact key with no modifier bits. For
        // example, pressing and releasing only right Shift gives modifiers 0 and that key's vk.
        // Any other case binds the modifier mask with vk 0.
        var sided = SoleSidedCtrlOrShift();
        if (sided != 0)
        {
            _log?.Invoke($"capture_hold_release sided vk=0x{sided:X2}");
            Finish(modifiers: 0, sided, _rebindHold ?? _rebind);
            return;
        }

        _log?.Invoke($"capture_hold_release mods={_peakModifiers}");
        Finish(_peakModifiers, vk: 0, _rebindHold ?? _rebind);
    }

    // The vk of the one sided key pressed, when exactly one was pressed and the modifiers
    // seen were Ctrl alone or Shift alone; otherwise 0.
    private int SoleSidedCtrlOrShift()
    {
        if (_heldSidedVks.Count != 1)
            return 0;
        var heldModifiers = _peakModifiers;
        // Exactly one sided key alone is not enough: Ctrl+Shift held together gives 6 and is bound
        // as a mask instead.
        if (heldModifiers != 2 && heldModifiers != 4) // Ctrl, Shift
            return 0;
        // The count is already known to be 1, so the loop returns the only element.
        foreach (var vk in _heldSidedVks)
            return vk;
        return 0;
    }

    private void Finish(int modifiers, int vk, Func<int, int, bool> rebind)
    {
        // Capture ends before the rebind is tried, so the global hotkey is resumed and the
        // handlers are detached whether or not the rebind succeeds.
        End();
        // A refused rebind keeps the old binding and raises no Captured event; only a successful
        // rebind reports the new key.
        if (!rebind(modifiers, vk))
        {
            _log?.Invoke("capture_rebind_refused " + HotkeyChord.DescribeHold(modifiers, vk));
            StatusChanged?.Invoke(
                HotkeyChord.DescribeHold(modifiers, vk) + " is taken by another app. Kept the old one.", true);
            return;
        }
        _log?.Invoke("capture_rebound " + HotkeyChord.DescribeHold(modifiers, vk));
        StatusChanged?.Invoke("", false);
        Captured?.Invoke(modifiers, vk);
    }

    // Alt = 1, Ctrl = 2, Shift = 4, Win = 8.
    private static int CurrentModifiers()
    {
        var mods = 0;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) mods |= 1;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) mods |= 2;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) mods |= 4;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows)) mods |= 8;
        return mods;
    }
}
