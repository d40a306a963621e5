namespace Selbebex.Core.Ui;

/// Tray-panel anchor math, isolated from the UI so the placement rules stay testable.
/// All values are in device-independent pixels.
public static class PanelAnchor
{
    /// Places the panel in the bottom-right corner of the work area, `inset` from its right and
    /// bottom edges but never past its left or top edge, then shifts it up and left by
    /// `shadowPad` so the visual content, not the window rect with its shadow margin, sits at
    /// that spot.
    public static (double Left, double Top) Place(
        PanelRect workArea,
        double visualWidth,
        double visualHeight,
        double inset,
        double shadowPad)
    {
        // Example: work area right 1920, inset 12, width 360 gives left 1548; a 2000-wide panel
        // clamps to the area's left edge.
        var left = Math.Max(workArea.Left, workArea.Right - inset - visualWidth);
        var top = Math.Max(workArea.Top, workArea.Bottom - inset - visualHeight);
        // The shadow shift is applied after clamping, so with a nonzero pad the window rect can
        // sit past the work area's left or top.
        return (left - shadowPad, top - shadowPad);
    }
}
