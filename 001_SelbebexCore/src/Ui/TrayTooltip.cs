/*
 * Supplies one fixed brand string as the tray tooltip text.
 */
using Selbebex.Core.Config;

namespace Selbebex.Core.Ui;

public static class TrayTooltip
{
    /// Brand-only tooltip text.
    public static string For(AppEnvironment env) => "Selbebex";
}
