/*
 * Builds the hub's chip dropdown content from row records. Callers create rows with the HubMenuRow
 * factories and pass them, along with a width and a close callback, to HubMenu.Build. Build
 * renders the rows in list order into a stack, then wraps that stack in a scroller and a rounded,
 * bordered panel. Clicking any non-divider row runs the close callback first and then the row's
 * own action.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Selbebex.App.DesignSystem;

namespace Selbebex.App.Hub;

    /// <summary>A custom hub menu row. <see cref="Kind"/> decides how it renders: normal option, section
    /// divider, or accent "manage" row.</summary>
    internal sealed record HubMenuRow(HubMenuRowKind Kind, string Label, bool IsSelected,
        bool IsLocked, Action Act)
    {
        public static HubMenuRow Option(string label, bool isSelected, Action act,
            bool isLocked = false) =>
            new(HubMenuRowKind.Option, label, isSelected, isLocked, act);
        /// <summary>
        /// Manage rows are never selected or locked, so they get no trailing mark and keep a
        /// transparent background.
        /// </summary>
        public static HubMenuRow Manage(string label, Action act) =>
            new(HubMenuRowKind.Manage, label, false, false, act);
        /// <summary>A non-clickable divider between option sections.</summary>
        public static HubMenuRow Divider { get; } =
            new(HubMenuRowKind.Divider, "", false, false, () => { });
    }

    /// <summary>The shared control for the hub's chip dropdowns: a fixed-width dark panel holding full-width
    /// rows — option/manage rows with a check or lock icon, or non-clickable dividers between
    /// sections.</summary>
    internal static class HubMenu
    {
        /// <summary>
        /// The stack's 4-unit margin sits inside the scroller, which gets a maxHeight of 220, while
        /// the outer border fixes the panel's width.
        /// </summary>
        public static FrameworkElement Build(IReadOnlyList<HubMenuRow> rows, double width, Action close)
        {
            var panel = new StackPanel { Margin = new Thickness(4) };
            foreach (var row in rows)
                panel.Children.Add(Render(row, close));
            var scroll = Selbebex.App.DesignSystem.Chrome.VScroller(panel, maxHeight: 220);
            return new Border
            {
                Width = width, Background = Tokens.Gradients.WindowBg, BorderBrush = Tokens.Brushes.Line2,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Child = scroll
            };
        }

        private static UIElement Render(HubMenuRow row, Action close)
        {
            // A divider returns a bare one-unit rule with horizontal insets and no click handler,
            // so the Divider's no-op action is never invoked.
            if (row.Kind == HubMenuRowKind.Divider)
            {
                var rule = new Rectangle { Height = 1, Fill = Tokens.Brushes.Line };
                rule.Margin = new Thickness(8, 4, 8, 4);
                return rule;
            }
            // The label brush is chosen in priority order: manage rows use the accent brush,
            // selected rows use cyan, and all others use Tx1; manage and selected rows are
            // semibold.
            var manage = row.Kind == HubMenuRowKind.Manage;
            var text = Selbebex.App.DesignSystem.Chrome.Text(row.Label,
                manage ? Tokens.Brushes.Accent : row.IsSelected ? Tokens.Brushes.Cyan : Tokens.Brushes.Tx1, 13,
                manage || row.IsSelected ? FontWeights.SemiBold : FontWeights.Normal);
            text.VerticalAlignment = VerticalAlignment.Center;
            // There are three columns: a leading glyph (manage rows only), the star-sized label
            // and a trailing mark; an Auto column left empty takes zero width.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (manage)
            {
                var icon = Selbebex.App.DesignSystem.Chrome.Glyph("\uE710", Tokens.Brushes.Accent, 12);
                icon.Margin = new Thickness(0, 0, 8, 0);
                Grid.SetColumn(icon, 0);
                grid.Children.Add(icon);
            }
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            // Selected wins over locked: a row that is both shows the selected mark in cyan, and
            // only locked rows that are not selected get the accent-colored mark.
            var mark = row.IsSelected ? "\uE73E" : row.IsLocked ? "\uE72E" : null;
            if (mark is not null)
            {
                var check = Selbebex.App.DesignSystem.Chrome.Glyph(mark,
                    row.IsSelected ? Tokens.Brushes.Cyan : Tokens.Brushes.Accent, 10);
                Grid.SetColumn(check, 2);
                grid.Children.Add(check);
            }
            var border = new Border
            {
                Background = row.IsSelected ? Tokens.Brushes.ChipOnBg : Brushes.Transparent,
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8),
                Cursor = System.Windows.Input.Cursors.Hand, Child = grid
            };
            // Locking only lowers the opacity to 0.55; the click handler below is attached in the
            // same way for locked rows.
            border.Opacity = row.IsLocked ? 0.55 : 1;
            // The dropdown's close callback runs before the row's action.
            border.MouseLeftButtonUp += (_, _) => { close(); row.Act(); };
            return border;
        }
    }
