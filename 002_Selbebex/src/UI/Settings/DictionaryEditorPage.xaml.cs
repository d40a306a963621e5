/*
 * Edits one of two string-to-string maps in AppSettings, either the dictionary of auto-corrections
 * or the voice-command phrases, chosen by the constructor flag. Every add, remove or reset writes
 * straight into that map, saves the settings, and then rebuilds the bound grid rows from the map.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Selbebex.Core;

namespace Selbebex.UI.Settings
{
    public partial class DictionaryEditorPage : System.Windows.Controls.UserControl
    {
        private readonly AppSettings _settings;
        /// <summary>
        /// Fixed for the page's lifetime. Every handler uses it to pick the same map.
        /// </summary>
        private readonly bool _voiceCommands;
        private readonly ObservableCollection<Row> _rows = new();

        public DictionaryEditorPage(AppSettings settings, bool voiceCommands)
        {
            _settings = settings;
            _voiceCommands = voiceCommands;
            InitializeComponent();
            HelpText.Text = voiceCommands
                ? "Spoken phrases that get substituted with text (e.g. saying \"new line\" inserts a line break)."
                : "Auto-corrections applied before formatting (e.g. \"neo vim\" → nvim).";
            Grid.ItemsSource = _rows;
            Reload();
        }

        private void Reload()
        {
            _rows.Clear();
            // The rows are rebuilt from scratch, sorted by key ignoring case, so "Apple" and
            // "banana" list in that order.
            foreach (var kv in (_voiceCommands ? _settings.VoiceCommands : _settings.Dictionary)
                                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
                _rows.Add(new Row(kv.Key, kv.Value));
        }

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            var key = NewKey.Text?.Trim();
            var value = (NewValue.Text ?? "");
            if (string.IsNullOrEmpty(key)) return;
            // Typed escapes become real characters, so entering "a\nb" stores "a", a newline, and
            // "b". An existing key is overwritten.
            value = value.Replace("\\n", "\n").Replace("\\t", "\t");
            (_voiceCommands ? _settings.VoiceCommands : _settings.Dictionary)[key] = value;
            _settings.Save();
            NewKey.Text = "";
            NewValue.Text = "";
            Reload();
        }

        private void OnRemoveSelected(object sender, RoutedEventArgs e)
        {
            if (Grid.SelectedItems.Count == 0) return;
            var dict = _voiceCommands ? _settings.VoiceCommands : _settings.Dictionary;
            // The selection is copied first, so the loop runs over a fixed list.
            foreach (Row r in Grid.SelectedItems.Cast<Row>().ToList())
                dict.Remove(r.Key);
            _settings.Save();
            Reload();
        }

        private void OnResetDefaults(object sender, RoutedEventArgs e)
        {
            var defaults = _voiceCommands ? AppSettings.DefaultVoiceCommands : AppSettings.DefaultDictionary;
            var dict = _voiceCommands ? _settings.VoiceCommands : _settings.Dictionary;
            // Clearing before copying drops user-added keys, leaving exactly the defaults.
            dict.Clear();
            foreach (var kv in defaults) dict[kv.Key] = kv.Value;
            _settings.Save();
            Reload();
        }

        public sealed class Row
        {
            public string Key { get; }
            public string Value { get; }
            /// <summary>
            /// Shows newlines as ↵ and tabs as ⇥ so each value fits on one grid line, while Value
            /// keeps the real characters.
            /// </summary>
            public string DisplayValue => Value.Replace("\n", "↵").Replace("\t", "⇥");
            public Row(string k, string v) { Key = k; Value = v; }
        }
    }
}
