/*
 * Builds the About settings page: the app version, the app icon, a license card that switches
 * between the free and activated states, and buttons that open the app's data folders in Explorer.
 * The constructor fills everything once, while the license card is redrawn by RefreshLicensePanel
 * after every activate or clear. Activation checks the pasted text with LicenseValidator, stores
 * the trimmed raw string in the shared AppSettings, saves it, and redraws. Failures while loading
 * the version, icon, links or folders are logged or replaced by a fallback and never thrown to the
 * UI.
 */
using System.Reflection;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Selbebex.Core;

namespace Selbebex.UI.Settings
{
    public partial class AboutPage : System.Windows.Controls.UserControl
    {
        private readonly AppSettings _settings;

        public AboutPage(AppSettings settings)
        {
            _settings = settings;
            InitializeComponent();
            RefreshLicensePanel();
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                VersionText.Text = version == null ? "Version (dev)" : $"Version {version.Major}.{version.Minor}.{version.Build}";
            }
            catch { VersionText.Text = "Version (dev)"; }

            try
            {
                var iconRes = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/AppIcon.ico", UriKind.Absolute));
                if (iconRes != null)
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad makes EndInit read the whole image into memory, which is why the
                    // stream can be disposed at the end of this block without blanking the image.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    using var iconStream = iconRes.Stream;
                    bmp.StreamSource = iconStream;
                    bmp.EndInit();
                    AppImage.Source = bmp;
                }
            }
            catch (Exception ex) { Log.Debug("About icon load: {0}", ex.Message); }
        }

        /// <summary>Refreshes the license card: activated state, tier and email.</summary>
        private void RefreshLicensePanel()
        {
            var info = _settings.LicenseInfo;
            // The card is treated as active whenever LicenseInfo is non-null.
            bool active = info != null;
            LicenseDot.Fill = active ? (System.Windows.Media.Brush)FindResource("GreenBrush") : (System.Windows.Media.Brush)FindResource("Overlay0Brush");
            LicenseHeading.Text = active ? "Selbebex Pro is active" : "Selbebex Free";
            LicenseCard.BorderBrush = active ? (System.Windows.Media.Brush)FindResource("GreenBrush") : (System.Windows.Media.Brush)FindResource("Surface1Brush");
            LicenseInactivePanel.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
            LicenseActivePanel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            if (active && info != null)
            {
                LicenseEmail.Text = "Licensed to " + info.Email;
                LicenseMeta.Text = $"{info.DisplayKind} license · issued {info.IssuedAt:yyyy-MM-dd}";
            }
            else
            {
                // Resets the entry state in the free view, so the activate button stays disabled
                // until OnLicenseEntryChanged sees non-blank text.
                LicenseEntry.Text = "";
                LicenseError.Visibility = Visibility.Collapsed;
                ActivateBtn.IsEnabled = false;
            }
        }

        private void OnLicenseEntryChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Any edit also hides the previous error, so a stale message never sits next to new
            // input.
            ActivateBtn.IsEnabled = !string.IsNullOrWhiteSpace(LicenseEntry.Text);
            LicenseError.Visibility = Visibility.Collapsed;
        }

        private void OnActivateLicenseClick(object sender, RoutedEventArgs e)
        {
            var raw = LicenseEntry.Text?.Trim() ?? "";
            if (raw.Length == 0) return;
            // A null result from Verify counts as an invalid license, and nothing is saved.
            if (LicenseValidator.Verify(raw) == null)
            {
                LicenseError.Text = "That license isn't valid. Check that you copied the full string — it starts with WHSP1.";
                LicenseError.Visibility = Visibility.Visible;
                return;
            }

            // The trimmed string is what gets persisted. RefreshLicensePanel then reads
            // LicenseInfo from the same settings to redraw the card.
            _settings.LicenseRaw = raw;
            _settings.Save();
            Log.Info("License activated: {0}", _settings.LicenseInfo?.Email);
            RefreshLicensePanel();
        }

        private void OnClearLicenseClick(object sender, RoutedEventArgs e)
        {
            // Clearing stores an empty string and saves it. The redraw then shows the free view if
            // LicenseInfo comes back null.
            _settings.LicenseRaw = "";
            _settings.Save();
            Log.Info("License cleared");
            RefreshLicensePanel();
        }

        private void OnHyperlink(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the OS open the URL in its default handler. Handled is set only
            // when the launch succeeds.
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); e.Handled = true; }
            catch (Exception ex) { Log.Warn("Hyperlink failed: {0}", ex.Message); }
        }

        /// <summary>
        /// The four folder buttons share Open and differ only in which AppPaths directory they
        /// pass.
        /// </summary>
        private void OnOpenLogs(object sender, RoutedEventArgs e) => Open(AppPaths.LogsDir);
        private void OnOpenSettingsFolder(object sender, RoutedEventArgs e) => Open(AppPaths.RoamingAppData);
        private void OnOpenModels(object sender, RoutedEventArgs e) => Open(AppPaths.ModelsDir);
        private void OnOpenBin(object sender, RoutedEventArgs e) => Open(AppPaths.BinDir);

        private static void Open(string path)
        {
            try
            {
                // The folder is created first so Explorer always has an existing directory to
                // show. The path is quoted so spaces stay within one argument.
                if (!System.IO.Directory.Exists(path)) System.IO.Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"\"{path}\"", UseShellExecute = true });
            }
            catch (Exception ex) { Log.Warn("Open({0}): {1}", path, ex.Message); }
        }
    }
}
