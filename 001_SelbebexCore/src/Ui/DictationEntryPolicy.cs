namespace Selbebex.Core.Ui;

/// The tray's Dictation group line: whether the standalone "Dictation" start item should be
/// shown, and the hint that tells the user how to start dictating.
public readonly record struct DictationEntry(bool ShowTrayStartItem, string HubHint);

public static class DictationEntryPolicy
{
    /// Hold mode: no start item, a hold-and-release instruction.
    /// Tap mode: a registered hotkey gets a plain instruction; an unregistered one shows the
    /// tray start item and says the chord is taken.
    public static DictationEntry For(string chord, bool hotkeyRegistered, bool holdMode = false)
    {
        // Hold mode ignores hotkeyRegistered and never shows the tray start item.
        if (holdMode) return new(false, $"Hold {chord} while you speak — release to insert");
        // Only a failed hotkey registration exposes the tray item, giving the user a way to start
        // dictation.
        return hotkeyRegistered
            ? new(false, $"Press {chord} to dictate")
            : new(true, $"{chord} is taken by another app — start dictation from the tray menu");
    }
}
