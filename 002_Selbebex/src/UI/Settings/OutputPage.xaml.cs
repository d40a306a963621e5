/*
 * Binds the output mode radio buttons and the formatting checkboxes to `AppSettings`, saving after
 * every user change. `Load` copies the settings into the controls while `_loading` is set, so the
 * Checked/Unchecked events raised by that copying do not write back. Turning the formatter off
 * disables its four sub-options.
 */
using System.Windows;
using System.Windows.Controls;
using Selbebex.Core;

namespace Selbebex.UI.Settings;

public partial class OutputPage : UserControl
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Starts true because checkbox and radio events can fire during `InitializeComponent`, before
    /// `Load` has run.
    /// </summary>
    private bool _loading = true;

    public OutputPage(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        Load();
    }

    private void Load()
    {
        _loading = true;
        // A null or unrecognised mode checks Paste, but the stored value stays unchanged until the
        // user picks one.
        switch ((_settings.OutputMode ?? "paste").ToLowerInvariant())
        {
            case "clipboard": ModeClipboard.IsChecked = true; break;
            case "type":      ModeType.IsChecked      = true; break;
            default:          ModePaste.IsChecked     = true; break;
        }
        EnableFormatterCheck.IsChecked   = _settings.EnableFormatter;
        SmartCapCheck.IsChecked          = _settings.SmartCapitalize;
        SmartEndPeriodCheck.IsChecked    = _settings.SmartEndPeriod;
        SmartSpaceBeforeCheck.IsChecked  = _settings.SmartSpaceBefore;
        StripFillerCheck.IsChecked       = _settings.StripFillerWords;
        KeepHistoryCheck.IsChecked       = _settings.KeepHistory;
        ApplyFormatterEnabledState();
        _loading = false;
    }

    private void OnModeChosen(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // The saved mode is the button's `Tag`, so the tags must match the strings `Load`
        // recognises ("clipboard", "type", anything else shows Paste).
        if (sender is RadioButton rb && rb.Tag is string tag)
        {
            _settings.OutputMode = tag;
            _settings.Save();
        }
    }

    private void OnToggle(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // One handler serves every checkbox and rewrites all six settings from the controls. A
        // null `IsChecked` counts as false.
        _settings.EnableFormatter     = EnableFormatterCheck.IsChecked  == true;
        _settings.SmartCapitalize     = SmartCapCheck.IsChecked         == true;
        _settings.SmartEndPeriod      = SmartEndPeriodCheck.IsChecked   == true;
        _settings.SmartSpaceBefore    = SmartSpaceBeforeCheck.IsChecked == true;
        _settings.StripFillerWords    = StripFillerCheck.IsChecked      == true;
        _settings.KeepHistory         = KeepHistoryCheck.IsChecked      == true;
        // Sub-options keep their checked values while disabled; only `EnableFormatter` governs
        // them.
        ApplyFormatterEnabledState();
        _settings.Save();
    }

    private void ApplyFormatterEnabledState()
    {
        bool f = _settings.EnableFormatter;
        SmartCapCheck.IsEnabled         = f;
        SmartEndPeriodCheck.IsEnabled   = f;
        SmartSpaceBeforeCheck.IsEnabled = f;
        StripFillerCheck.IsEnabled      = f;
    }
}
