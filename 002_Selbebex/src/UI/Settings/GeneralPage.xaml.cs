/*
 * Shows and saves two general settings: the interface language and whether the app starts at
 * login. Each change is written to the shared AppSettings right away. Load fills the language
 * list, selects the saved code, and brings the stored login flag in line with the actual startup
 * registration. The _loading flag stays true during that setup, so selection events raised by the
 * code itself are not treated as user edits.
 */
using System.Windows;
using System.Windows.Controls;
using Selbebex.Core;

namespace Selbebex.UI.Settings;

/// <summary>Language + Launch-at-login. Language picker is grouped Auto / English / everything-else.</summary>
public partial class GeneralPage : UserControl
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Starts true so that events fired by InitializeComponent and Load return early; Load clears
    /// it at its end.
    /// </summary>
    private bool _loading = true;

    public GeneralPage(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        Load();
    }

    private void Load()
    {
        _loading = true;
        PopulateLanguages();
        // Codes are compared with case-sensitive string equality, and the Separator is skipped
        // because it is not a ComboBoxItem.
        var pick = LanguageCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == _settings.Language);
        if (pick is not null) LanguageCombo.SelectedItem = pick;
        else
        {
            // A saved code that is not in the list is reset to "auto" and saved, so the stored
            // value always matches what the picker shows.
            _settings.Language = "auto";
            LanguageCombo.SelectedItem = LanguageCombo.Items.OfType<ComboBoxItem>().First(i => (string?)i.Tag == "auto");
            _settings.Save();
        }

        // The startup registration is the source of truth, and the stored flag is overwritten only
        // when it differs.
        var live = StartupRegistration.IsEnabled();
        LaunchAtLoginCheck.IsChecked = live;
        if (_settings.LaunchAtLogin != live) { _settings.LaunchAtLogin = live; _settings.Save(); }
        _loading = false;
        UpdateLangModelWarning();
    }

    private void PopulateLanguages()
    {
        LanguageCombo.Items.Clear();
        LanguageCombo.Items.Add(new ComboBoxItem { Content = "Auto-detect", Tag = "auto" });
        LanguageCombo.Items.Add(new ComboBoxItem { Content = "English",     Tag = "en" });
        LanguageCombo.Items.Add(new Separator());
        foreach (var entry in LanguageCatalog.AllSortedByName)
        {
            // English already has its fixed slot near the top, so it is dropped here in any letter
            // case to avoid a duplicate entry.
            if (string.Equals(entry.Code, "en", StringComparison.OrdinalIgnoreCase)) continue;
            LanguageCombo.Items.Add(new ComboBoxItem { Content = entry.Name, Tag = entry.Code });
        }
    }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (LanguageCombo.SelectedItem is ComboBoxItem item && item.Tag is string code)
        {
            _settings.Language = code;
            _settings.Save();
            UpdateLangModelWarning();
        }
    }

    private void UpdateLangModelWarning()
    {
        // The warning appears only when both conditions hold, for example a language that needs a
        // multilingual model while the active model is English-only.
        bool show = LanguageCatalog.RequiresMultilingual(_settings.Language) &&
                    ModelCatalog.IsEnglishOnly(_settings.ModelId);
        LangModelWarning.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
            LangModelWarningText.Text =
                $"“{LanguageCatalog.DisplayName(_settings.Language)}” needs a multilingual model — " +
                $"the active model ({_settings.ModelId}) is English-only.";
    }

    private void OnLaunchAtLoginToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.LaunchAtLogin = LaunchAtLoginCheck.IsChecked == true;
        // The registration is applied before saving, so the startup entry changes even if saving
        // settings fails later.
        StartupRegistration.Apply(_settings.LaunchAtLogin);
        _settings.Save();
    }
}
