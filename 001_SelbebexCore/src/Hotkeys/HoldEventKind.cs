/*
 * Classifies a hold-hotkey event as none, started, ended or aborted.
 */
using System.Diagnostics.CodeAnalysis;

namespace Selbebex.Core.Hotkeys;

public enum HoldEventKind
{
    None,
    Started,
    Ended,
    Aborted
}
