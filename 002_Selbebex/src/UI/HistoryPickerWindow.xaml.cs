using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Selbebex.Core;

namespace Selbebex.UI;

/// <summary>
/// The history-picker panel. A single long-lived window styled like
/// Spotlight/Raycast that the controller shows over any app when you
/// press the history hotkey, then hides again. Behaviour:
///   • Any monitor: bring-up tracks the cursor's monitor via Win32 + per-monitor
///     DPI, so the panel follows the active screen instead of always landing
///     on the primary one.
///   • Deactivation closes it (alt-tab / click-elsewhere -> hide).
///   • Arrow keys move the selection, Enter pastes, Esc closes — no mouse.
///   • Typing filters the list.
/// </summary>
public partial class HistoryPickerWindow : Window
{
    /// <summary>
    /// Set by the first Show(). Only that call creates the native window, so later shows only
    /// toggle Visibility.
    /// </summary>
    private bool _hasShown;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const uint SWP_NOSIZE = 1;
    private const uint SWP_NOZORDER = 4;
    private const uint SWP_NOACTIVATE = 16;
    private const int MDT_EFFECTIVE_DPI = 0;

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

    /// <summary>
    /// One row in the filtered list — the denormalized display strings plus
    /// the source entry we paste. Built fresh on each refilter pass.
    /// </summary>
    public sealed record Row(string Preview, string Meta, HistoryEntry Entry);

    /// <summary>Fired when the user picks an entry (Enter or double-click).</summary>
    public event Action<HistoryEntry>? Submitted;

    /// <summary>The full, unfiltered history this show was opened with.</summary>
    private IReadOnlyList<HistoryEntry> _all = Array.Empty<HistoryEntry>();

    public HistoryPickerWindow()
    {
        InitializeComponent();

        // Start off-screen until ShowWith positions us over the active monitor.
        Left = -32000;
        Top = -32000;

        // Losing focus means the user moved on — close the panel rather than
        // leaving it floating where they no longer expect it.
        Deactivated += (_, _) => HidePanel();
    }

    /// <summary>
    /// Refresh the list from <paramref name="entries"/>, clear any stale
    /// search text, position the panel, and take keyboard focus.
    /// </summary>
    public void ShowWith(IReadOnlyList<HistoryEntry> entries)
    {
        // A null list is treated as empty history.
        _all = entries ?? Array.Empty<HistoryEntry>();
        // If the text actually changes, OnSearchChanged runs a refilter that keeps the old
        // selection. The explicit call below then resets the selection to the first row.
        SearchBox.Text = "";
        Refilter(resetSelection: true);

        // Show() has to run before PositionOnActiveMonitor. Until the first Show the window handle
        // is zero, and positioning returns early without moving the window.
        if (!_hasShown)
        {
            Show();
            _hasShown = true;
        }
        else
        {
            Visibility = Visibility.Visible;
        }

        PositionOnActiveMonitor();
        // Activate is followed by a direct SetForegroundWindow call, so the panel can take focus
        // from whatever app was in front when the hotkey fired.
        Activate();
        ForceForeground();

        // Deferred to Input priority so the freshly-shown window's
        // layout/visuals are committed before the focus move.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Both calls are made so the box gets logical focus and keyboard focus.
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Hide the panel without destroying it (so the next show is instant).</summary>
    public void HidePanel()
    {
        // Hiding happens only when the panel is visible, so repeated Esc presses or deactivations
        // do nothing extra.
        if (Visibility == Visibility.Visible)
        {
            Visibility = Visibility.Hidden;
        }
    }

    // ---- Search / filter ---------------------------------------------

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Show the placeholder only while the search box is empty.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        Refilter(resetSelection: false);
    }

    private void Refilter(bool resetSelection)
    {
        var previousIndex = ResultsList.SelectedIndex;

        var filtered = HistoryQuery.Filter(_all, SearchBox.Text);
        // Time is read once, so every row's relative time is measured from the same instant.
        var now = DateTime.Now;
        var rows = filtered
            .Select(e => new Row(
                HistoryQuery.Preview(e.Text, 120),
                BuildMeta(e, now),
                e))
            .ToList();

        ResultsList.ItemsSource = rows;

        if (rows.Count == 0)
        {
            // With no rows the selection is cleared, so Enter and double-click submit nothing.
            ResultsList.SelectedIndex = -1;
        }
        else if (resetSelection)
        {
            ResultsList.SelectedIndex = 0;
        }
        else
        {
            // While typing, the previous selection is kept and clamped to the new row count. A
            // missing selection (-1) starts at the first row.
            ResultsList.SelectedIndex = HistoryQuery.ClampIndex(
                previousIndex < 0 ? 0 : previousIndex, rows.Count);
        }

        // Empty-state copy depends on what context produced zero rows: a
        // brand-new profile vs. a search that filtered everything away.
        var showEmpty = rows.Count == 0;
        EmptyState.Visibility = showEmpty ? Visibility.Visible : Visibility.Collapsed;
        if (showEmpty)
        {
            // A non-empty history that yields zero rows is treated as a search miss. Only a truly
            // empty history shows the first-run message.
            var hasFilter = _all.Count > 0;
            if (!hasFilter)
            {
                EmptyGlyph.Text = "\uE720";
                EmptyTitle.Text = "No transcriptions yet";
                EmptySubtitle.Text = "Hold your push-to-talk key to dictate. Past transcripts show up here.";
            }
            else
            {
                EmptyGlyph.Text = "\uE721";
                EmptyTitle.Text = $"No matches for “{SearchBox.Text}”";
                EmptySubtitle.Text = "Try a shorter or different search term.";
            }
        }

        var count = rows.Count;
        ResultCount.Text = count == 1 ? "1 result" : $"{count} results";
    }

    private static string BuildMeta(HistoryEntry e, DateTime now)
    {
        // The app name is trimmed. A blank or whitespace app name leaves only the relative time in
        // the meta line.
        var app = string.IsNullOrWhiteSpace(e.App) ? "" : e.App.Trim();
        var ago = RelativeTime.Format(e.Timestamp, now);
        return string.IsNullOrEmpty(app) ? ago : $"{app}  ·  {ago}";
    }

    // ---- Keyboard -----------------------------------------------------

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                Move(1);
                e.Handled = true;
                break;
            case Key.Up:
                Move(-1);
                e.Handled = true;
                break;
            case Key.Enter:
                SubmitSelected();
                e.Handled = true;
                break;
            case Key.Escape:
                HidePanel();
                e.Handled = true;
                break;
        }

        // The base handler still runs after keys are marked handled. Other keys reach the search
        // box unchanged.
        base.OnPreviewKeyDown(e);
    }

    private void Move(int delta)
    {
        // With an empty list there is nothing to move to, so ClampIndex is never called with a
        // count of zero.
        var count = ResultsList.Items.Count;
        if (count == 0)
        {
            return;
        }

        // Clamping stops the selection at the first and last rows instead of wrapping around.
        var next = HistoryQuery.ClampIndex(ResultsList.SelectedIndex + delta, count);
        ResultsList.SelectedIndex = next;
        ResultsList.ScrollIntoView(ResultsList.SelectedItem);
    }

    // ---- Mouse --------------------------------------------------------

    private void OnResultsDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ResultsList.SelectedItem is Row)
        {
            SubmitSelected();
        }
    }

    // ---- Submit -------------------------------------------------------

    private void SubmitSelected()
    {
        if (ResultsList.SelectedItem is not Row row)
        {
            return;
        }

        Submitted?.Invoke(row.Entry);
    }

    // ---- Positioning: center on the monitor that has the cursor -------

    /// <summary>
    /// Moves the window so it sits horizontally centered on the work area of
    /// the monitor that currently has the mouse (per-monitor DPI, Windows).
    /// Leaves the window where it is when any lookup fails.
    /// </summary>
    private void PositionOnActiveMonitor()
    {
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            if (!GetCursorPos(out var cursor))
            {
                return;
            }

            var monitor = MonitorFromPoint(cursor, MONITOR_DEFAULTTONEAREST);
            if (monitor == IntPtr.Zero)
            {
                return;
            }

            // If the DPI lookup fails, the scale stays at 1.0, which means sizes are treated as 96
            // DPI.
            double dpiX = 1.0, dpiY = 1.0;
            if (GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dx, out var dy) == 0)
            {
                // Converts effective DPI into a scale factor. For example, 144 DPI gives 1.5, so a
                // 640-wide panel spans 960 physical pixels.
                dpiX = dx / 96.0;
                dpiY = dy / 96.0;
            }

            // cbSize must be filled in before GetMonitorInfo is called.
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(monitor, ref mi))
            {
                return;
            }

            // ActualWidth and ActualHeight are 0 until layout has run, so the declared Width and
            // Height are used instead.
            var panelWpxDouble = ActualWidth > 0 ? ActualWidth : Width;
            var panelHpxDouble = ActualHeight > 0 ? ActualHeight : Height;
            var panelWpx = (int)Math.Round(panelWpxDouble * dpiX);
            var panelHpx = (int)Math.Round(panelHpxDouble * dpiY);

            var workW = mi.rcWork.right - mi.rcWork.left;
            var workH = mi.rcWork.bottom - mi.rcWork.top;
            // The panel is centred in the work area, which excludes the taskbar. For example, a
            // work area starting at 0 and 1920 wide with a 960 px panel gives px = 480. A panel
            // wider than the work area gives a px left of rcWork.left.
            var px = mi.rcWork.left + (workW - panelWpx) / 2;
            // Slightly above vertical center, like Spotlight.
            var py = mi.rcWork.top + (int)((workH - panelHpx) * 0.30);

            // Only the position changes. NOSIZE keeps the size, NOZORDER keeps the Topmost
            // placement, and NOACTIVATE is used because Activate and ForceForeground follow in
            // ShowWith.
            SetWindowPos(hwnd, IntPtr.Zero, px, py, 0, 0,
                SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        }
        catch (Exception ex)
        {
            Log.Debug("Picker positioning failed: {0}", ex.Message);
        }
    }

    private void ForceForeground()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero)
        {
            SetForegroundWindow(hwnd);
        }
    }
}
