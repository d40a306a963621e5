/*
 * Lets the user pick the hotkey from a group of radio buttons and set the hold threshold with a
 * slider, saving each change at once. Load selects the button whose Tag equals the saved key and
 * clamps the threshold for display. While _loading is true, the change handlers ignore events so
 * that this setup is not saved back.
 */
using System.Windows;
using System.Windows.Controls;
using Selbebex.Core;

namespace Selbebex.UI.Settings;

/// <summary>Hotkey picker + tap/hold threshold.</summary>
public partial class HotkeyPage : UserControl
{
    private readonly AppSettings _settings;
    private bool _loading = true;

    public HotkeyPage(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        Load();
    }

    private void Load()
    {
        _loading = true;
        var match = KeyOptions.Children.OfType<RadioButton>().FirstOrDefault(rb => (string?)rb.Tag == _settings.Hotkey);
        (match ?? (RadioButton)KeyOptions.Children[0]).IsChecked = true;

        HotkeyPreview.Text = HotkeyDisplayName(_settings.Hotkey);
        // Only the displayed value is clamped: a saved 800 shows as 500 ms, while settings keep
        // 800 until the slider moves.
        ThresholdSlider.Value = Math.Clamp(_settings.HoldThresholdMs, 50, 500);
        ThresholdLabel.Text = $"{(int)ThresholdSlider.Value} ms";
        _loading = false;
    }

    private void OnHotkeyChosen(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        if (sender is RadioButton rb && rb.Tag is string key)
        {
            _settings.Hotkey = key;
            HotkeyPreview.Text = HotkeyDisplayName(key);
            _settings.Save();
        }
    }

    private void OnThresholdChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // The cast truncates, so a slider value of 149.7 is stored as 149.
        int ms = (int)e.NewValue;
        ThresholdLabel.Text = $"{ms} ms";
        _settings.HoldThresholdMs = ms;
        _settings.Save();
    }

    /// <summary>
    /// Known key tags get a spaced, readable label, and any other tag is shown unchanged.
    /// </summary>
    private static string HotkeyDisplayName(string key) => key switch
    {
        "RightCtrl"  => "Right Ctrl",
        "LeftCtrl"   => "Left Ctrl",
        "RightAlt"   => "Right Alt",
        "LeftAlt"    => "Left Alt",
        "RightShift" => "Right Shift",
        "LeftShift"  => "Left Shift",
        "RightWin"   => "Right Win",
        "LeftWin"    => "Left Win",
        _ => key,
    };
}
