/*
 * Shows and edits the saved-language list held in app settings, without keeping any copy of its
 * own. Each Render pulls the current settings through the getter and rebuilds both lists from
 * scratch, filtered by the search text. Each add or remove click pushes changed settings through
 * the apply callback and then renders again. Typing in the search box also re-renders, so both
 * lists follow the latest query and settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selbebex.App.DesignSystem;
using Selbebex.Core.Settings;

namespace Selbebex.App.Hub;

    /// <summary>The Languages section: a shared "unlocked" language pool. "Your languages" lists the picked
    /// languages as removable tags; "All languages" lists everything not yet picked —
    /// press anywhere on a row to add it. The same list feeds the nav language pickers.</summary>
    internal sealed class LanguagesSectionView : IHubSection
    {
        private readonly Func<AppSettings> _getSettings;
        private readonly Action<AppSettings> _applySettings;
        private readonly TextBox _search;
        private readonly TextBlock _placeholder;
        /// <summary>
        /// Render clears and refills these hosts; their positions inside the scrolling list are
        /// fixed once in the constructor.
        /// </summary>
        private readonly StackPanel _yourHost = new();
        private readonly StackPanel _allHost = new();
        private readonly Grid _root = new();

        public string Title => "Languages";
        public string Subtitle =>
            "Add the languages you speak. They'll show up under Raw, Cleanup, and Translate so you can pick instantly.";
        public UIElement Root => _root;
        public bool FillsHeight => true;

        public LanguagesSectionView(Func<AppSettings> getSettings, Action<AppSettings> applySettings)
        {
            _getSettings = getSettings;
            _applySettings = applySettings;

            _search = Selbebex.App.DesignSystem.Chrome.LightField();
            // Every keystroke toggles the placeholder and rebuilds both lists for the new query.
            _search.TextChanged += (_, _) => { UpdatePlaceholder(); Render(); };
            _placeholder = Selbebex.App.DesignSystem.Chrome.Text("Search languages…", Tokens.Brushes.Tx2, 13);
            // The placeholder overlays the text box in the same grid cell; turning off hit testing
            // lets clicks pass through to the box beneath.
            _placeholder.IsHitTestVisible = false;
            _placeholder.Margin = new Thickness(8, 0, 0, 0);
            _placeholder.VerticalAlignment = VerticalAlignment.Center;

            var searchStack = new Grid();
            searchStack.Children.Add(_search);
            searchStack.Children.Add(_placeholder);

            var list = new StackPanel();
            list.Children.Add(SectionLabel("Your languages"));
            list.Children.Add(_yourHost);
            var allLabel = SectionLabel("All languages");
            allLabel.Margin = new Thickness(0, 14, 0, 8);
            list.Children.Add(allLabel);
            list.Children.Add(_allHost);
            var scroll = Selbebex.App.DesignSystem.Chrome.VScroller(list);
            scroll.Margin = new Thickness(0, 12, 0, 0);

            // The search field takes its natural height, and the star row gives the scroller all
            // the remaining height, in keeping with FillsHeight being true.
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(searchStack, 0);
            Grid.SetRow(scroll, 1);
            _root.Children.Add(searchStack);
            _root.Children.Add(scroll);
            // This first pass populates the view before it is ever shown.
            UpdatePlaceholder();
            Render();
        }

        /// <summary>
        /// Rendering again on show makes the lists match the settings as they stand at that moment,
        /// and then focus moves to the search box.
        /// </summary>
        public void OnShown() { Render(); _search.Focus(); }
        public void Dispose() { }

        private void UpdatePlaceholder() =>
            _placeholder.Visibility =
                _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        public void Render()
        {
            var settings = _getSettings();
            var query = _search.Text;

            // The empty note's wording depends on the trimmed query: with a blank query nothing
            // has been added, otherwise the filter excluded every added language.
            _yourHost.Children.Clear();
            var matchingPicked = LanguageFilter.Matching(query, settings.SavedLanguages);
            if (matchingPicked.Count == 0)
                _yourHost.Children.Add(EmptyNote(query.Trim().Length == 0
                    ? "No languages added yet." : "No added languages match."));
            else
            {
                var wrap = new WrapPanel();
                foreach (var code in matchingPicked)
                {
                    var tag = Selbebex.App.DesignSystem.Chrome.Tag(LanguageCatalog.DisplayName(code),
                        () =>
                        {
                            // Settings are read afresh at click time rather than reusing the
                            // snapshot captured when this tag was built.
                            _applySettings(LanguagePolicy.RemoveSaved(_getSettings(), code));
                            Render();
                        });
                    tag.Margin = new Thickness(0, 0, 6, 6);
                    wrap.Children.Add(tag);
                }
                _yourHost.Children.Add(wrap);
            }

            _allHost.Children.Clear();
            // The set is case-insensitive, so a catalog code that differs only in letter case from
            // a saved one still counts as picked and is left out of All languages.
            var savedSet = new HashSet<string>(settings.SavedLanguages, StringComparer.OrdinalIgnoreCase);
            var unpicked = LanguageFilter.Matching(
                query, LanguageCatalog.All.Select(e => e.Code).Where(c => !savedSet.Contains(c)));
            foreach (var code in unpicked)
                _allHost.Children.Add(AddRow(LanguageCatalog.DisplayName(code), () =>
                {
                    // AddSavedFront is applied to the current settings, and the rebuilt lists then
                    // reflect the change.
                    _applySettings(LanguagePolicy.AddSavedFront(_getSettings(), code));
                    Render();
                }));
        }

        private static TextBlock SectionLabel(string text) =>
            Selbebex.App.DesignSystem.Chrome.Text(text, Tokens.Brushes.Tx1, 13, FontWeights.SemiBold);

        private static TextBlock EmptyNote(string text)
        {
            var note = Selbebex.App.DesignSystem.Chrome.Text(text, Tokens.Brushes.Tx2, 13);
            note.Margin = new Thickness(0, 6, 0, 0);
            return note;
        }

        /// <summary>A label row with a hover-faded trailing "+"; whole row is the click target.</summary>
        private static UIElement AddRow(string name, Action onAdd)
        {
            var label = Selbebex.App.DesignSystem.Chrome.Text(name, Tokens.Brushes.Tx1, 13);
            label.VerticalAlignment = VerticalAlignment.Center;

            var plus = Selbebex.App.DesignSystem.Chrome.Glyph("\uE710", Tokens.Brushes.Tx0, 12);
            plus.HorizontalAlignment = HorizontalAlignment.Right;
            plus.VerticalAlignment = VerticalAlignment.Center;
            // The trailing glyph starts invisible and shows only while the pointer is over the
            // row.
            plus.Opacity = 0;

            var inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(label, 0);
            Grid.SetColumn(plus, 1);
            inner.Children.Add(label);
            inner.Children.Add(plus);

            // A Transparent background, unlike no background, makes the whole padded row
            // hit-testable, so a click on empty space still triggers onAdd.
            var row = new Border
            {
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(6, 8, 6, 8),
                Child = inner
            };
            row.MouseEnter += (_, _) => plus.Opacity = 1;
            row.MouseLeave += (_, _) => plus.Opacity = 0;
            row.MouseLeftButtonUp += (_, _) => onAdd();
            return row;
        }
    }
