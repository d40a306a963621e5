/*
 * Manages microphone choice, the HUD and sound-cue toggles, and a banner that appears when
 * microphone access is blocked or no capture device is found. PopulateDevices lists active capture
 * endpoints through NAudio and labels the Communications and Console defaults. It then picks the
 * saved entry by exact name or by partial name, falling back to the system-default entry. Every
 * handler that changes a setting saves at once, and the _loading flag keeps selections made during
 * Load or a refresh from being saved as user choices.
 */
using System.Windows;
using System.Windows.Controls;
using NAudio.CoreAudioApi;
using Selbebex.Core;

namespace Selbebex.UI.Settings;

/// <summary>Microphone selection + auxiliary toggles (HUD / sound cues). A warning banner at the top is shown when the
/// microphone is blocked by the privacy settings or no active capture endpoint exists.</summary>
public partial class MicrophonePage : UserControl
{
    private readonly AppSettings _settings;
    private bool _loading = true;

    public MicrophonePage(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        Load();
    }

    private void Load()
    {
        _loading = true;
        ShowHudCheck.IsChecked   = _settings.ShowHud;
        SoundCuesCheck.IsChecked = _settings.SoundCuesEnabled;
        // The checkboxes are set before the device list is filled, and all of this runs while
        // _loading is true, so none of their handlers save.
        PopulateDevices();            // populates the combo + selects the saved pick (or falls back to System default)
        RefreshMicWarning();
        _loading = false;
    }

    private void RefreshMicWarning()
    {
        var s = MicPermission.Check();
        // Any other status returned by MicPermission.Check hides the banner.
        MicWarningCard.Visibility = (s == MicPermission.Status.BlockedByPrivacy || s == MicPermission.Status.NoCaptureDevice)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRecheckMicClick(object sender, RoutedEventArgs e) => RefreshMicWarning();
    private void OnOpenMicPrivacyClick(object sender, RoutedEventArgs e)
    {
        // UseShellExecute is required so the ms-settings: URI is handed to the shell. A failure is
        // only logged, and the page stays usable.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "ms-settings:privacy-microphone", UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn("Could not open ms-settings:privacy-microphone: {0}", ex.Message); }
    }

    private void PopulateDevices()
    {
        DeviceCombo.Items.Clear();
        // The empty Tag stands for the system default. When MicrophoneId is null or empty, the
        // exact match below selects this entry.
        DeviceCombo.Items.Add(new ComboBoxItem { Content = "System default (Communications then Console)", Tag = "" });

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var commId    = SafeId(enumerator, Role.Communications);
            var consoleId = SafeId(enumerator, Role.Console);
            foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                var label = d.FriendlyName;
                if (d.ID == commId)    label += "  (Communications default)";
                if (d.ID == consoleId) label += "  (Console default)";
                // The Tag holds the friendly name, not the endpoint ID, so MicrophoneId ends up
                // storing a device name.
                DeviceCombo.Items.Add(new ComboBoxItem { Content = label, Tag = d.FriendlyName });
            }
            // If both lookups fail, both IDs are null, which is no shared device.
            DefaultsNote.Text = commId is not null && commId == consoleId
                ? "Both Communications and Console default endpoints point at the same device."
                : "Windows uses two separate audio defaults — “Communications” for voice apps, “Console” for everything else.";
        }
        catch (Exception ex) { Log.Warn("Device enum in Settings failed: {0}", ex.Message); DefaultsNote.Text = "Couldn't list devices — see logs."; }

        // The match is tried in two steps. First comes an exact case-insensitive name match. Then
        // comes containment, so a saved "USB Mic" selects "Microphone (USB Mic)". Both must be
        // non-empty for the second step, so the default entry is never matched by containment.
        var preferred = _settings.MicrophoneId ?? "";
        var pick = DeviceCombo.Items.OfType<ComboBoxItem>()
                       .FirstOrDefault(i => string.Equals((string?)i.Tag, preferred, StringComparison.OrdinalIgnoreCase))
                ?? DeviceCombo.Items.OfType<ComboBoxItem>()
                       .FirstOrDefault(i => { var t = (string?)i.Tag ?? ""; return t.Length > 0 && preferred.Length > 0 && t.IndexOf(preferred, StringComparison.OrdinalIgnoreCase) >= 0; });
        // If nothing matches, the default entry is selected, and settings are not changed until
        // the user chooses.
        DeviceCombo.SelectedItem = pick ?? DeviceCombo.Items[0];
    }

    /// <summary>
    /// Returns null when no default endpoint exists for the role or the lookup throws, so one
    /// failed role does not stop the listing.
    /// </summary>
    private static string? SafeId(MMDeviceEnumerator enumerator, Role role)
    { try { return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, role).ID; } catch { return null; } }

    private void OnDeviceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (DeviceCombo.SelectedItem is ComboBoxItem item && item.Tag is string id)
        {
            _settings.MicrophoneId = id;
            _settings.Save();
        }
    }

    /// <summary>
    /// Sets _loading around the rebuild because clearing and reselecting the list raises selection
    /// events that would otherwise save the fallback entry.
    /// </summary>
    private void OnRefreshClick(object sender, RoutedEventArgs e) { _loading = true; PopulateDevices(); _loading = false; }

    private void OnShowHudToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.ShowHud = ShowHudCheck.IsChecked == true;
        _settings.Save();
    }

    private void OnSoundCuesToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.SoundCuesEnabled = SoundCuesCheck.IsChecked == true;
        _settings.Save();
    }
}
