using System.Diagnostics.CodeAnalysis;

namespace Selbebex.Core.Delivery;

/// <summary>
/// Decides what happens to the clipboard after delivered text is pasted.
/// </summary>
public enum RestoreAction
{
    // Put back exactly what the user last had on the clipboard (their pre-delivery content).
    RestorePrior,
    // The clipboard is still what delivery put there.
    LeaveOurs,
    // The user (or another app) changed the clipboard since delivery. Never stomp their new copy.
    LeaveTheirs,
}
