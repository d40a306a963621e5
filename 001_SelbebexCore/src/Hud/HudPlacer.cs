/*
 * Positions a HUD window of a given visual size inside a work area, either centered along the
 * bottom or just above and beside the cursor. Both paths clamp the visible box into the work area,
 * then shift up and left by the shadow padding so that margin lies outside the box.
 */
using Selbebex.Core.Ui;

namespace Selbebex.Core.Hud;

public static class HudPlacer
{
    public static (double Left, double Top) BottomCenter(PanelRect work, double visualWidth,
        double visualHeight, double bottomOffset, double shadowPad)
    {
        var left = work.Left + (work.Width - visualWidth) / 2;
        var top = work.Bottom - visualHeight - bottomOffset;
        return Clamp(left, top, work, visualWidth, visualHeight, shadowPad);
    }

    public static (double Left, double Top) NearCursor(double cursorX, double cursorY, PanelRect work,
        double visualWidth, double visualHeight, double offsetX, double offsetY, double shadowPad)
    {
        var left = cursorX + offsetX;
        var top = cursorY - visualHeight - offsetY;
        return Clamp(left, top, work, visualWidth, visualHeight, shadowPad);
    }

    private static (double, double) Clamp(double left, double top, PanelRect work,
        double visualWidth, double visualHeight, double shadowPad)
    {
        // Math.Max keeps the upper bound at or above the lower one when the visual is wider than
        // the work area, since Math.Clamp throws if min exceeds max; the box then pins to the left
        // edge.
        left = Math.Clamp(left, work.Left, Math.Max(work.Left, work.Right - visualWidth));
        top = Math.Clamp(top, work.Top, Math.Max(work.Top, work.Bottom - visualHeight));
        return (left - shadowPad, top - shadowPad);
    }
}
