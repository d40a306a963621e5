/*
 * Shows whether the whisper.cpp server is installed and lists each catalog model as a row with a
 * status dot, badges and one set of actions. `Refresh` probes the disk and settings again, then
 * rebuilds every row from scratch. It runs when the page loads and after each action that changes
 * files or settings. All downloads go through one shared `SetupService`. The cancellation source
 * of the most recently started download sits in `_activeDownloadCts`, so unloading the page
 * cancels that download. `_downloadBars` lets a running model download keep reporting progress
 * after its row has been rebuilt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Selbebex.Core;

namespace Selbebex.UI.Settings;

public partial class ModelsPage : UserControl
{
    private readonly AppSettings _settings;
    private readonly SetupService _setup = new();
    /// <summary>
    /// Holds the source of the last download started, whether model or server. Each download clears
    /// it in `finally` only if it still holds that download's own source, so an earlier download
    /// finishing cannot drop a later one's source.
    /// </summary>
    private System.Threading.CancellationTokenSource? _activeDownloadCts;
    // The progress bar of each model whose download is running; a rebuilt row takes its place.
    private readonly Dictionary<string, ProgressBar> _downloadBars = new();

    public ModelsPage(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();

        Loaded   += (_, _) => Refresh();
        // Only the download whose source is held at this moment is cancelled.
        Unloaded += (_, _) => _activeDownloadCts?.Cancel();
    }

    private void Refresh()
    {
        var st = SetupService.Probe(_settings);
        ServerDot.Fill = st.WhisperServerInstalled
            ? (Brush)FindResource("GreenBrush")
            : (Brush)FindResource("RedBrush");
        ServerStatusText.Text = st.WhisperServerInstalled
            ? $"Installed at {st.WhisperServerPath}"
            : "Not installed";
        DownloadServerBtn.Content = st.WhisperServerInstalled ? "Re-install" : "Download whisper.cpp";

        // The loop stops at the first model found on disk; the "no models" banner shows only when
        // no catalog model is downloaded.
        bool anyModel = false;
        foreach (var m in ModelCatalog.All)
        {
            if (ModelCatalog.IsDownloaded(m.Id)) { anyModel = true; break; }
        }
        NoModelsBanner.Visibility = anyModel ? Visibility.Collapsed : Visibility.Visible;

        bool activeMissing = !ModelCatalog.IsDownloaded(_settings.ModelId);
        // Shown only when some model exists but the selected one does not. When no model exists,
        // the "no models" banner shows instead, so the two banners never appear together.
        MissingActiveBanner.Visibility = anyModel && activeMissing ? Visibility.Visible : Visibility.Collapsed;
        if (MissingActiveBanner.Visibility == Visibility.Visible)
            MissingActiveTitle.Text = $"Active model is missing: {_settings.ModelId}";

        // Clearing drops the old rows and their progress bars. Downloads that are still running
        // reattach to the new rows through `_downloadBars` in `BuildRow`.
        ModelList.Items.Clear();
        foreach (var m in ModelCatalog.All)
            ModelList.Items.Add(BuildRow(m));
    }

    /// <summary>
    /// Builds a three-column grid (36 px dot, stretching info, auto-sized actions). The actions are
    /// picked in this order: "Active" label if the model is active and on disk, Use/Delete if on
    /// disk, a disabled Pro button if gated, otherwise Download with a progress bar.
    /// </summary>
    private UIElement BuildRow(ModelEntry m)
    {
        bool downloaded = ModelCatalog.IsDownloaded(m.Id);
        // The active match ignores case, while `IsDownloaded` and `PathFor` receive the catalog id
        // as it is.
        bool active     = string.Equals(_settings.ModelId, m.Id, StringComparison.OrdinalIgnoreCase);
        bool isDefault  = m.Id == "ggml-base.en";
        // Gating only blocks downloading. For example, a Pro model already on disk, for a user
        // without Pro, gets the Use/Delete actions.
        bool gatedByPro = m.RequiresPro && !_settings.IsPro && !downloaded;

        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width  = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width  = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width  = GridLength.Auto });

        // The dot is green when active, even if the file is missing. It is muted when downloaded
        // and faint otherwise.
        var status = new Ellipse
        {
            Width  = 14, Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = active ? (Brush)FindResource("GreenBrush")
                 : downloaded ? (Brush)FindResource("Subtext0Brush")
                 : (Brush)FindResource("Surface1Brush"),
        };
        Grid.SetColumn(status, 0);
        grid.Children.Add(status);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        titleRow.Children.Add(new TextBlock { Text = m.DisplayName, FontSize = 14 });
        if (isDefault)
        {
            titleRow.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x40, 0xC6, 0xA0, 0xF6)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "RECOMMENDED", FontSize = 9, FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("MauveBrush"),
                },
            });
        }
        if (m.RequiresPro)
        {
            titleRow.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x40, 0xC6, 0xA0, 0xF6)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "PRO", FontSize = 9, FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource(_settings.IsPro ? "MauveBrush" : "Overlay0Brush"),
                },
            });
        }
        info.Children.Add(titleRow);
        info.Children.Add(new TextBlock
        {
            Text = $"{m.Id} · ~{m.SizeMB} MB",
            FontSize = 12, Opacity = 0.7,
        });
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // An active model whose file is missing falls through to the Pro gate or the Download
        // branch, so the selected model can be fetched again.
        if (active && downloaded)
        {
            actions.Children.Add(new TextBlock
            {
                Text = "Active", FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("GreenBrush"),
            });
        }
        else if (downloaded)
        {
            var useBtn = new Button { Content = "Use", Padding = new Thickness(12, 4, 12, 4) };
            useBtn.Click += (_, _) =>
            {
                // Saving and then rebuilding moves the "Active" label to this row.
                _settings.ModelId = m.Id;
                _settings.Save();
                Refresh();
            };
            actions.Children.Add(useBtn);

            var delBtn = new Button
            {
                Content = "Delete", Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(6, 0, 0, 0),
            };
            delBtn.Click += (_, _) =>
            {
                try
                {
                    // Delete failures are only logged. `Refresh` still runs, so the row shows what
                    // is actually on disk.
                    File.Delete(ModelCatalog.PathFor(m.Id));
                    Log.Info("Deleted model {0}", m.Id);
                }
                catch (Exception ex) { Log.Warn("Delete failed: {0}", ex.Message); }
                Refresh();
            };
            actions.Children.Add(delBtn);
        }
        else if (gatedByPro)
        {
            actions.Children.Add(new Button
            {
                Content        = "Requires Pro",
                IsEnabled      = false,
                Padding        = new Thickness(14, 5, 14, 5),
                ToolTip        = "Activate Selbebex Pro in the About section to download this model.",
            });
        }
        else
        {
            // The 0..1 range matches the fractions reported to the progress callback.
            var bar = new ProgressBar
            {
                Width = 130, Height = 6,
                Margin = new Thickness(0, 0, 8, 0),
                Minimum = 0, Maximum = 1,
                Visibility = Visibility.Collapsed,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("MauveBrush"),
                Background = (Brush)FindResource("Surface0Brush"),
            };
            actions.Children.Add(bar);

            var dlBtn = new Button
            {
                Content = $"Download ({m.SizeMB} MB)",
                Style = (Style)FindResource("AccentButton"),
                Padding = new Thickness(14, 5, 14, 5),
            };
            // A row rebuilt while its download runs keeps showing it, and offers no second one.
            if (_downloadBars.ContainsKey(m.Id))
            {
                // Points the stored entry at this new row's bar, so later progress lands on the
                // visible row instead of a discarded one.
                _downloadBars[m.Id] = bar;
                bar.Visibility = Visibility.Visible;
                dlBtn.IsEnabled = false;
            }
            dlBtn.Click += async (_, _) =>
            {
                dlBtn.IsEnabled = false;
                bar.Visibility  = Visibility.Visible;
                bar.Value       = 0;
                // Registered before the await, so a `Refresh` during the download (Use, Delete, or
                // the refresh button) rebuilds this row in its in-progress state.
                _downloadBars[m.Id] = bar;

                var cts = new System.Threading.CancellationTokenSource();
                _activeDownloadCts = cts;
                // Progress<T> posts back to the UI thread it was created on, so the row's current
                // bar can be set directly; values are expected in 0..1 to match Maximum.
                var progress = new Progress<double>(p => { if (_downloadBars.TryGetValue(m.Id, out var b)) b.Value = p; });
                try
                {
                    // A `false` result logs nothing; the `Refresh` in `finally` shows the model's
                    // state from disk either way.
                    bool ok = await _setup.DownloadModelAsync(m.Id, progress, cts.Token);
                    if (ok) Log.Info("Model {0} downloaded", m.Id);
                }
                catch (Exception ex) { Log.Error("Model download click: {0}", ex); }
                finally
                {
                    if (ReferenceEquals(_activeDownloadCts, cts)) _activeDownloadCts = null;
                    // Removing the entry lets the next rebuild offer Download again if the file
                    // did not arrive.
                    _downloadBars.Remove(m.Id);
                    dlBtn.IsEnabled = true;
                    Refresh();
                }
            };
            actions.Children.Add(dlBtn);
        }

        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        return grid;
    }

    /// <summary>
    /// Follows the same pattern as a model download. `ServerProgress` is defined in the page itself
    /// and is never rebuilt, so no lookup table is needed and progress is written to it directly.
    /// </summary>
    private async void OnDownloadWhisperClick(object sender, RoutedEventArgs e)
    {
        DownloadServerBtn.IsEnabled = false;
        ServerProgress.Visibility   = Visibility.Visible;
        ServerProgress.Value        = 0;
        var cts = new System.Threading.CancellationTokenSource();
        _activeDownloadCts = cts;

        var progress = new Progress<double>(p => ServerProgress.Value = p);
        try
        {
            await _setup.DownloadAndExtractWhisperBinariesAsync(progress, cts.Token);
        }
        catch (Exception ex)
        {
            Log.Error("whisper.cpp download click: {0}", ex);
        }
        finally
        {
            // Leaves the source alone if a model download started since and replaced it.
            if (ReferenceEquals(_activeDownloadCts, cts)) _activeDownloadCts = null;
            DownloadServerBtn.IsEnabled = true;
            ServerProgress.Visibility   = Visibility.Collapsed;
            Refresh();
        }
    }

    private void OnOpenModelsClick(object sender, RoutedEventArgs e)
        => OpenFolder(AppPaths.ModelsDir);

    private void OnRefreshClick(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>
    /// Creates the folder first so Explorer opens an empty folder rather than failing. The path is
    /// quoted so spaces survive. Any failure is only logged.
    /// </summary>
    private static void OpenFolder(string path)
    {
        try
        {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo
            {
                FileName        = "explorer.exe",
                Arguments       = "\"" + path + "\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex) { Log.Warn("OpenFolder({0}): {1}", path, ex.Message); }
    }
}
