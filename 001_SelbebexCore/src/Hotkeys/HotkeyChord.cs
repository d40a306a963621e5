/*
 * Describes hotkey chords as modifier bit flags plus a virtual-key code, checks whether a
 * combination can serve as a press or hold trigger, and turns it into display text. Text is built
 * by ordering the set modifiers as Ctrl, Alt, Shift, Win and appending a key name. The hold
 * variants reuse that path, then either collapse to one left/right modifier name or drop the key
 * slot when no key is set.
 */
using System.Collections.Generic;

namespace Selbebex.Core.Hotkeys;

/// <summary>
/// Pure math behind the configurable trigger chords (no Win32 P/Invoke references).
/// </summary>
public static class HotkeyChord
{
    public const int ModAlt = 0x0001;
    public const int ModControl = 0x0002;
    public const int ModShift = 0x0004;
    public const int ModWin = 0x0008;
    public const int ModNoRepeat = 0x4000;
    public const int NoKey = 0;

    // Left/right-specific modifier vks.
    public const int VkLShift = 0xA0;
    public const int VkRShift = 0xA1;
    public const int VkLControl = 0xA2;
    public const int VkRControl = 0xA3;
    public const int VkLMenu = 0xA4;
    public const int VkRMenu = 0xA5;
    public const int VkLWin = 0x5B;
    public const int VkRWin = 0x5C;

    /// <summary>
    /// Adds the 0x4000 no-repeat bit to the chord's flags, e.g. ModControl 0x0002 becomes 0x4002.
    /// </summary>
    public static int RegistrationFlags(int modifiers) => modifiers | ModNoRepeat;

    public static string Describe(int modifiers, int virtualKey) => string.Join("+", Parts(modifiers, virtualKey));

    public static IReadOnlyList<string> Parts(int modifiers, int virtualKey)
    {
        var parts = new List<string>(5);
        if ((modifiers & ModControl) != 0)
        {
            parts.Add("Ctrl");
        }
        if ((modifiers & ModAlt) != 0)
        {
            parts.Add("Alt");
        }
        if ((modifiers & ModShift) != 0)
        {
            parts.Add("Shift");
        }
        if ((modifiers & ModWin) != 0)
        {
            parts.Add("Win");
        }
        // The key name is appended even for NoKey, which yields "0x00"; HoldParts removes it
        // again.
        parts.Add(KeyName(virtualKey));
        return parts;
    }

    /// <summary>A chord needs at least one modifier and a non-modifier key.</summary>
    public static bool IsUsable(int modifiers, int virtualKey)
        => (modifiers & (ModAlt | ModControl | ModShift | ModWin)) != 0 && !IsModifierKey(virtualKey);

    /// <summary>
    /// 0xA0 to 0xA5 covers left/right Shift, Ctrl and Alt, but the Win keys 0x5B and 0x5C lie
    /// outside that range, so they are checked separately.
    /// </summary>
    public static bool IsSidedModifierKey(int vk)
        => vk is VkLWin or VkRWin || vk is >= VkLShift and <= VkRMenu;

    public static bool IsUsableHold(int modifiers, int virtualKey)
    {
        if ((modifiers & (ModAlt | ModControl | ModShift | ModWin)) != 0)
        {
            // With modifiers, a hold may be the modifiers alone or the modifiers plus one
            // non-modifier key.
            return virtualKey == NoKey || !IsModifierKey(virtualKey);
        }
        // With no modifier flags, only a single left- or right-specific modifier key works; the
        // generic 0x10 to 0x12 codes are rejected.
        return IsSidedModifierKey(virtualKey);
    }

    public static IReadOnlyList<string> HoldParts(int modifiers, int virtualKey)
    {
        if (modifiers == NoKey && IsSidedModifierKey(virtualKey))
        {
            return [SidedModifierName(virtualKey)];
        }

        var parts = new List<string>(Parts(modifiers, virtualKey));
        if (virtualKey == NoKey)
        {
            // For example, Ctrl+Shift with no key describes as "Ctrl+Shift".
            parts.RemoveAt(parts.Count - 1); // drop the trailing "0x00"
        }
        return parts;
    }

    public static string SidedModifierName(int vk) => vk switch
    {
        VkLShift => "Left Shift",
        VkRShift => "Right Shift",
        VkLControl => "Left Ctrl",
        VkRControl => "Right Ctrl",
        VkLMenu => "Left Alt",
        VkRMenu => "Right Alt",
        VkLWin => "Left Win",
        VkRWin => "Right Win",
        _ => KeyName(vk),
    };

    public static string DescribeHold(int modifiers, int virtualKey) => string.Join("+", HoldParts(modifiers, virtualKey));

    /// <summary>
    /// 0x10 to 0x12 are the side-less Shift, Ctrl and Alt codes.
    /// </summary>
    public static bool IsModifierKey(int vk)
        => vk is >= 0x10 and <= 0x12 || IsSidedModifierKey(vk);

    /// <summary>
    /// Digit and letter codes equal their ASCII characters; 0x70 becomes F1 and 0x87 becomes F24;
    /// anything else is shown as hex, e.g. 0x2E as "0x2E".
    /// </summary>
    private static string KeyName(int vk) => vk switch
    {
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => $"F{vk - 0x70 + 1}",
        0x20 => "Space",
        _ => $"0x{vk:X2}",
    };
}
