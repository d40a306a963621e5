using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Selbebex.UI.Theme;

/// <summary>
/// Windows-11 native-chrome polish for a window: a dark title bar when the app theme is
/// dark and Mica behind the content. Both degrade silently — older builds keep the
/// light title bar and a solid background, which is still correct.
/// </summary>
internal static class WindowBackdrop
{
    /// <summary>Applies dark title bar and backdrop, now if the window exists, otherwise on create.</summary>
    public static void Apply(Window window, bool dark)
    {
        if (window == null) return;
        var hwnd = new WindowInteropHelper(window).Handle;
        // Before SourceInitialized there is no HWND, so the attributes are set once the native
        // window is created.
        if (hwnd != IntPtr.Zero) Apply(window, hwnd, dark);
        else window.SourceInitialized += (_, _) => Apply(window, new WindowInteropHelper(window).Handle, dark);
    }

    private static void Apply(Window window, IntPtr hwnd, bool dark)
    {
        // The deferred handler can still see a zero handle; DWM calls need a real window.
        if (hwnd == IntPtr.Zero) return;
        ApplyDarkTitleBar(hwnd, dark);

        // Mica behind the client area, and let it show by clearing the chrome fill.
        bool backdrop = TryApplyMica(hwnd);
        if (backdrop)
        {
            // Mica shows only through a frame extended over the whole client area and a cleared
            // composition background.
            var margins = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
            HwndSource.FromHwnd(hwnd).CompositionTarget.BackgroundColor = System.Windows.Media.Colors.Transparent;
        }
        // A transparent background lets Mica show through; without Mica fall back to the themed
        // base brush, or the system window brush if that resource is missing.
        window.Background = backdrop
            ? System.Windows.Media.Brushes.Transparent
            : window.TryFindResource("SolidBackgroundBaseBrush") as System.Windows.Media.Brush
              ?? System.Windows.SystemColors.WindowBrush;
    }

    private static void ApplyDarkTitleBar(IntPtr hwnd, bool dark)
    {
        // DWM expects a 4-byte BOOL, hence int rather than bool.
        int value = dark ? 1 : 0;
        // 20 = DWMWA_USE_IMMERSIVE_DARK_MODE; 19 is the older id on earlier Windows 10 builds.
        if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int)) != 0)
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_LEGACY, ref value, sizeof(int));
    }

    private static bool TryApplyMica(IntPtr hwnd)
    {
        // Backdrop attribute needs Win11 22H2 (build 22621).
        if (Environment.OSVersion.Version.Build < 22621) return false;
        // Value 2 selects the main-window (Mica) backdrop; a nonzero HRESULT means unsupported and
        // is reported as false.
        int backdrop = DWMSBT_MAINWINDOW; // Mica
        return DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, sizeof(int)) == 0;
    }

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);

    // The MARGINS struct: left, right, top, bottom widths; -1 on every side means the whole window.
    [StructLayout(LayoutKind.Sequential)]
    private struct Margins { public int Left, Right, Top, Bottom; }

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_LEGACY = 19;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    private const int DWMSBT_MAINWINDOW = 2; // Mica
}
