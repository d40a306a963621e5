namespace Selbebex.Core.Delivery;

/// <summary>
/// The clipboard-restore gate's pure decision. A pure input→action function so tests pin the
/// decision table without an OS clipboard.
/// </summary>
public static class ClipboardRestorePolicy
{
    /// <summary>
    /// Decide the restore gate's action from the three texts the gate reads: pastedText (the text
    /// just pasted), currentText (the clipboard's text at the end of the restore window), and
    /// priorText (the snapshot of the clipboard content before the paste, possibly empty).
    ///
    /// The equality check comes first: when the clipboard no longer holds the pasted text, the
    /// user replaced it and it is left alone, whatever the prior content was.
    /// </summary>
    public static RestoreAction Decide(string? pastedText, string? currentText, string priorText)
    {
        // Ordinal comparison; a null current and a null pasted text count as equal, so such a case
        // falls through to the prior-text check.
        if (!string.Equals(currentText, pastedText, StringComparison.Ordinal))
        {
            return RestoreAction.LeaveTheirs;   // the user replaced the clipboard during the hold
        }

        // An empty prior snapshot is never restored, since restoring it would only clear the
        // clipboard.
        if (!string.IsNullOrEmpty(priorText))
        {
            return RestoreAction.RestorePrior;
        }

        return RestoreAction.LeaveOurs;         // prior was empty: leave the pasted text
    }
}
