namespace Selbebex.Core.Hotkeys;

public readonly record struct HoldDecision(
    HoldEventKind Kind,
    bool Swallow = false,
    bool MaskMenu = false);

/// <summary>
/// Pure state machine for the hold-to-record trigger: exact modifiers or a sided
/// modifier trigger key with an optional combined-chord inner key.
/// </summary>
public sealed class HoldTriggerTracker
{
    /// <summary>
    /// Pressed physical modifier vks. Multiple may be held at once: fast two-hand
    /// chords can report the second modifier before the first one's key-up.
    /// </summary>
    private readonly HashSet<int> _pressedModifierVks = new();
    /// <summary>
    /// Modifier key-downs whose delivery OnKey reported it should swallow. The matching
    /// key-up must be swallowed too, or the target app sees a bare release with the
    /// modifier still down and opens its menu on that release anyway. Tracked
    /// by vk, not by "currently swallowing", so non-LIFO (Ctrl-Ctrl-Win-up-
    /// up-Ctrl-up) cannot leak the final bare key-up.
    /// </summary>
    private readonly HashSet<int> _swallowedDownVks = new();
    private readonly int _modifiers;
    private readonly int _virtualKey;
    private readonly bool _bareSided;
    private readonly int _sidedVk;
    private readonly bool _isChord;
    private readonly bool _maskable;
    private readonly int _menuFlag;
    private bool _active;
    private bool _comboUsed;

    public HoldTriggerTracker(int modifiers, int virtualKey = HotkeyChord.NoKey)
    {
        _modifiers = modifiers;
        _virtualKey = virtualKey;
        // A single left- or right-specific modifier with no modifier flags is a "bare sided"
        // trigger: only that exact physical key counts.
        _bareSided = modifiers == 0 && HotkeyChord.IsSidedModifierKey(virtualKey);
        _sidedVk = _bareSided ? virtualKey : 0;
        // A chord is a modifier combination plus a separate non-modifier key; recording starts on
        // that key, not on the modifiers.
        _isChord = virtualKey != HotkeyChord.NoKey && !_bareSided;
        // Only Alt- or Win-only holds (or a bare sided Alt/Win) get a menu flag, since releasing
        // those alone can open a menu; chords never do.
        _menuFlag = _isChord ? 0 : modifiers is HotkeyChord.ModAlt or HotkeyChord.ModWin ? modifiers
            : _bareSided ? ModifierFlagOf(virtualKey) & (HotkeyChord.ModAlt | HotkeyChord.ModWin) : 0;
        // Chords that include Alt or Win ask the caller to mask the menu when they start.
        _maskable = _isChord && (modifiers & (HotkeyChord.ModAlt | HotkeyChord.ModWin)) != 0;
    }

    public bool IsActive => _active;

    public HoldDecision OnKey(int vk, bool isDown)
    {
        if (ModifierFlagOf(vk) != 0)
        {
            if (isDown)
            {
                // Windows auto-repeats a held modifier with repeated key-downs that
                // Add() ignores, but a second arrival is not always vk-equal to the
                // first: two hands in a fast chord can report LCTRL then RCTRL.
                // A modifier keydown while already active still means Windows key
                // repeat or a combo.
                var first = _pressedModifierVks.Add(vk);
                // While active, extra modifier downs never restart the hold; trigger modifiers are
                // swallowed so the menu does not fire.
                if (_active)
                {
                    return new HoldDecision(HoldEventKind.None, RecordSwallowIfMenu(vk));
                }
                // A repeat of an already-held vk before activation changes nothing.
                if (!first)
                {
                    return new HoldDecision(HoldEventKind.None);
                }
                if (!AllTriggerModifiersHeld())
                {
                    return new HoldDecision(HoldEventKind.None);
                }
                if (_isChord)
                {
                    // The trigger key hasn't been pressed yet (otherwise its branch
                    // below would have started it first); keep listening.
                    return new HoldDecision(HoldEventKind.None);
                }
                _active = true;
                _comboUsed = false;
                return new HoldDecision(HoldEventKind.Started, RecordSwallowIfMenu(vk));
            }

            _pressedModifierVks.Remove(vk);
            // Releasing one of two held modifiers while the trigger modifiers are
            // still covered is not the end of the hold.
            var swallowed = _swallowedDownVks.Remove(vk);
            // Losing one of two keys that map to the same flag keeps the hold going; it ends only
            // once the trigger modifiers are no longer covered.
            if (!_active || AllTriggerModifiersHeld())
            {
                return new HoldDecision(HoldEventKind.None, swallowed);
            }

            _active = false;
            // A hold already aborted by a combo reports no Ended, so no recording stop follows the
            // Aborted.
            var ended = _comboUsed ? HoldEventKind.None : HoldEventKind.Ended;
            _comboUsed = false;
            return new HoldDecision(ended, swallowed);
        }

        if (_isChord && vk == _virtualKey)
        {
            if (isDown)
            {
                // Auto-repeat of the chord key while active is swallowed without a second Started.
                if (_active)
                {
                    return new HoldDecision(HoldEventKind.None, Swallow: true);
                }
                if (!AllTriggerModifiersHeld())
                {
                    return new HoldDecision(HoldEventKind.None);
                }
                _active = true;
                return new HoldDecision(HoldEventKind.Started, Swallow: true, MaskMenu: _maskable);
            }

            if (!_active)
            {
                return new HoldDecision(HoldEventKind.None);
            }
            _active = false;
            // Releasing the chord key ends the hold even if the modifiers are still down.
            return new HoldDecision(HoldEventKind.Ended, Swallow: true);
        }

        // A non-modifier key pressed while holding a modifier-only hold isn't
        // part of a valid trigger chord ("Hold Ctrl" + F6 etc.).
        if (isDown && _active && !_isChord && !_comboUsed)
        {
            // Aborts only once per hold; further keys are ignored until the modifiers are
            // released.
            _comboUsed = true;
            return new HoldDecision(HoldEventKind.Aborted);
        }

        return new HoldDecision(HoldEventKind.None);
    }

    private bool AllTriggerModifiersHeld()
    {
        if (_bareSided)
        {
            return _pressedModifierVks.Contains(_sidedVk);
        }
        // Generic held set: at least the configured flags held, OR-merged
        // across vks.
        var needed = _modifiers;
        var held = 0;
        foreach (var vk in _pressedModifierVks)
        {
            held |= ModifierFlagOf(vk);
        }

        // Extra held modifiers beyond the configured ones do not block the match.
        return (held & needed) == needed;
    }

    private bool RecordSwallowIfMenu(int vk)
    {
        if (!IsSwallowedMenuModifier(vk))
        {
            return false;
        }
        _swallowedDownVks.Add(vk);
        return true;
    }

    private bool IsSwallowedMenuModifier(int vk)
    {
        if (_menuFlag == 0)
        {
            return false;
        }
        // For bare sided triggers only the exact vk is swallowed; otherwise any vk mapping to a
        // configured flag is.
        return _bareSided ? vk == _sidedVk : (ModifierFlagOf(vk) & _modifiers) != 0;
    }

    /// <summary>
    /// The generic vks 0x10–0x12 and the sided ones fold to the same flag, so LCTRL and RCTRL both
    /// satisfy Ctrl.
    /// </summary>
    private static int ModifierFlagOf(int vk) => vk switch
    {
        0x10 or HotkeyChord.VkLShift or HotkeyChord.VkRShift => HotkeyChord.ModShift,
        0x11 or HotkeyChord.VkLControl or HotkeyChord.VkRControl => HotkeyChord.ModControl,
        0x12 or HotkeyChord.VkLMenu or HotkeyChord.VkRMenu => HotkeyChord.ModAlt,
        HotkeyChord.VkLWin or HotkeyChord.VkRWin => HotkeyChord.ModWin,
        _ => 0,
    };
}
