/*
 * Provides a WPF hub section where the user types vocabulary terms, sees a limit card once a
 * capped plan is full, and browses every entry as a removable chip. Text from the field, submitted
 * by Enter or the Add button, goes through VocabularyInputValidator and then the store's async
 * add. The store's Changed event drives Render, which rebuilds the layout from the store's Entries
 * and ActiveCap. Render re-queues itself on the UI dispatcher when called off that thread. Dispose
 * detaches from Changed so the store stops calling into this view.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selbebex.App.DesignSystem;
using Selbebex.Core.Vocabulary;

namespace Selbebex.App.Hub;

/// <summary>Manage section: add field + cap card + every entry.</summary>
internal sealed class VocabularySectionView : IHubSection, IDisposable
{
    public string Title => "Vocabulary";
    public string Subtitle => "Words Selbebex should always recognize";
    public UIElement Root => _root;
    public bool FillsHeight => true;

    private readonly VocabularyStore _store;
    private readonly TextBox _draft;
    private readonly TextBlock _placeholder;
    private readonly Button _add;
    private readonly TextBlock _inlineError;
    private readonly StackPanel _addRow;
    private readonly Border _capCard;
    private readonly TextBlock _capText;
    private readonly TextBlock _count;
    private readonly StackPanel _entriesHost;
    private readonly Grid _root;

    public VocabularySectionView(VocabularyStore store)
    {
        _store = store;
        _draft = Chrome.LightField();
        // Enter submits the same way the Add button does, so both paths share HandleAdd's
        // validation.
        _draft.KeyDown += (_, e) => { if (e.Key == Key.Enter) HandleAdd(); };
        _draft.TextChanged += (_, _) => UpdateDraftState();
        _placeholder = Chrome.Text("Add a word, name, or term…", Tokens.Brushes.Tx2);
        // The placeholder shares the text box's grid cell as an overlay; hit testing is off so
        // clicks fall through to the text box underneath.
        _placeholder.IsHitTestVisible = false;
        _placeholder.Margin = new Thickness(8, 0, 0, 0);
        _placeholder.VerticalAlignment = VerticalAlignment.Center;
        var fieldStack = new Grid();
        fieldStack.Children.Add(_draft);
        fieldStack.Children.Add(_placeholder);

        _add = Chrome.AccentButton("Add");
        _add.Margin = new Thickness(8, 0, 0, 0);
        _add.VerticalAlignment = VerticalAlignment.Center;
        _add.Click += (_, _) => HandleAdd();

        var addTwoCol = TwoColumn(fieldStack, _add);
        // Starts collapsed; only ShowError makes it visible, and a successful submit hides it
        // again.
        _inlineError = Chrome.Text(string.Empty, Tokens.Brushes.Rec, 12);
        _inlineError.Margin = new Thickness(0, 6, 0, 0);
        _inlineError.Visibility = Visibility.Collapsed;

        _addRow = new StackPanel();
        _addRow.Children.Add(addTwoCol);
        _addRow.Children.Add(_inlineError);

        _capText = Chrome.Text(string.Empty, Tokens.Brushes.Tx1, 13, FontWeights.SemiBold);
        var capSub = Chrome.Text(" · unlimited on Pro", Tokens.Brushes.Tx2);
        var capL = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        capL.Children.Add(_capText);
        capL.Children.Add(capSub);
        // Hidden at first; Render shows it exactly when it hides the add row, so only one of the
        // two appears at a time.
        _capCard = new Border
        {
            Background = Tokens.Brushes.Line,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12),
            Child = TwoColumn(capL, Chrome.Pill("PRO")),
            Visibility = Visibility.Collapsed,
        };

        var countT = Chrome.Text("All vocabulary", Tokens.Brushes.Tx1, 13, FontWeights.SemiBold);
        _count = Chrome.Text(string.Empty, Tokens.Brushes.Tx2);
        var counts = TwoColumn(countT, _count);
        counts.Margin = new Thickness(0, 12, 0, 8);

        _entriesHost = new StackPanel();
        var _tagScroll = Chrome.VScroller(_entriesHost);

        _root = new Grid();
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Only the last row is star-sized, so the scrolling entry list takes whatever height
        // remains, matching FillsHeight.
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_addRow, 0);
        Grid.SetRow(_capCard, 1);
        Grid.SetRow(counts, 2);
        Grid.SetRow(_tagScroll, 3);
        _root.Children.Add(_addRow);
        _root.Children.Add(_capCard);
        _root.Children.Add(counts);
        _root.Children.Add(_tagScroll);

        // Subscribing before the first Render means any later store change redraws the section;
        // the initial calls set visibilities before the view is ever shown.
        _store.Changed += Render;
        Render();
        UpdateDraftState();
    }

    public void OnShown()
    {
        // The refresh is not awaited; any new data reaches the screen through Changed and Render.
        _ = _store.RefreshOnceIfNeededAsync();
        _draft.Focus();
    }

    public void Dispose() => _store.Changed -= Render;

    private void HandleAdd()
    {
        // A null ActiveCap means no limit, so int.MaxValue is passed to the validator as the cap.
        var v = VocabularyInputValidator.Validate(_draft.Text, _store.Entries, _store.ActiveCap ?? int.MaxValue);
        if (!v.Ok) { ShowError(v.Error!.Value); return; }
        var trimmed = v.Trimmed!;
        _inlineError.Visibility = Visibility.Collapsed;
        // The draft is cleared before the store confirms the add; AddAsync puts the text back if
        // the add fails.
        _draft.Clear();
        _ = AddAsync(trimmed);
    }

    private async Task AddAsync(string trimmed)
    {
        var err = await _store.AddAsync(trimmed);
        if (err is { } e)
        {
            // The failed term is restored only when the field is still empty, so anything the user
            // typed while waiting is not overwritten.
            if (_draft.Text.Length == 0) _draft.Text = trimmed;
            ShowError(e);
        }
    }

    private void ShowError(VocabularyError error)
    {
        var msg = InlineMessage(error);
        if (msg is null) { _inlineError.Visibility = Visibility.Collapsed; return; }
        _inlineError.Text = msg;
        _inlineError.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A null message hides the error line: Empty needs no text, and CapReached is shown by the cap
    /// card instead.
    /// </summary>
    private static string? InlineMessage(VocabularyError error) => error switch
    {
        VocabularyError.Empty => null,
        VocabularyError.TooLong => $"Too long — max {40} characters",
        VocabularyError.TooManyWords => $"Too many words — max {4} words",
        VocabularyError.Duplicate => "Already in your vocabulary",
        VocabularyError.CapReached => null, // cap card handles at Free cap.
        VocabularyError.Network => "Couldn't reach the server. Try again.",
        _ => null,
    };

    private void UpdateDraftState()
    {
        // Whitespace-only text counts as empty, which keeps the placeholder visible and the Add
        // button disabled.
        var trimmedEmpty = _draft.Text.Trim().Length == 0;
        _placeholder.Visibility = trimmedEmpty ? Visibility.Visible : Visibility.Collapsed;
        _add.IsEnabled = !trimmedEmpty;
    }

    private void Render()
    {
        // When called from another thread, Render queues itself on the UI dispatcher and returns
        // without touching any controls.
        if (!_root.Dispatcher.CheckAccess()) { _root.Dispatcher.InvokeAsync(Render); return; }
        var cap = _store.ActiveCap;
        var entries = _store.Entries.Count;
        // Example: cap 10 with 10 entries hides the add row, shows the card as "10 / 10 on Free",
        // and sets the count to "10 / 10". With no cap, the count is just the entry total.
        var atCap = cap is { } c && entries >= c;
        _addRow.Visibility = atCap ? Visibility.Collapsed : Visibility.Visible;
        _capCard.Visibility = atCap ? Visibility.Visible : Visibility.Collapsed;
        // The card text is updated only at the cap; otherwise the card is collapsed and any old
        // text stays hidden.
        if (atCap && cap is { } cv) _capText.Text = $"{cv} / {cv} on Free";
        _count.Text = cap is { } ccap ? $"{entries} / {ccap}" : entries.ToString();
        RenderTags();
    }

    private void RenderTags()
    {
        // Every call rebuilds all chips from scratch, so the list always mirrors the store's
        // current Entries order.
        _entriesHost.Children.Clear();
        var entries = _store.Entries;
        if (entries.Count == 0)
        {
            _entriesHost.Children.Add(Chrome.Text("No words yet.", Tokens.Brushes.Tx2));
            return;
        }

        var cap = _store.ActiveCap;
        // Entries at index cap and beyond are drawn as dormant. Example: cap 5 with 8 entries
        // gives 5 active chips, a divider reading "top 5", and 3 faded chips. Math.Min covers a
        // cap larger than the entry count.
        var activeCount = cap ?? entries.Count;

        var active = new WrapPanel();
        for (var i = 0; i < Math.Min(activeCount, entries.Count); i++) active.Children.Add(Chip(entries[i]));
        _entriesHost.Children.Add(active);

        if (entries.Count > activeCount)
        {
            _entriesHost.Children.Add(DormantDivider(activeCount));
            var dormant = new WrapPanel { Opacity = 0.55 };
            for (var i = activeCount; i < entries.Count; i++) dormant.Children.Add(Chip(entries[i]));
            _entriesHost.Children.Add(dormant);
        }
    }

    private UIElement Chip(VocabularyEntry entry)
    {
        // Removal goes to the store, keyed by the entry's Canonical text; the chip is not removed
        // here, and the list changes only when Render rebuilds it.
        var chip = Chrome.Tag(entry.Canonical, () => _store.Remove(entry.Canonical));
        chip.Margin = new Thickness(0, 0, 6, 6);
        return chip;
    }

    /// <summary>
    /// The two star columns share the width left over around the auto-sized label, which keeps the
    /// label centred between the two rules.
    /// </summary>
    private static UIElement DormantDivider(int cap)
    {
        var label = new TextBlock
        {
            Text = $"Dormant · top {cap} stay active on Free",
            Foreground = Tokens.Brushes.Tx3,
            FontSize = 12,
            Margin = new Thickness(6, 0, 6, 0),
        };
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var l = Rule();
        var r = Rule();
        Grid.SetColumn(l, 0);
        Grid.SetColumn(label, 1);
        Grid.SetColumn(r, 2);
        grid.Children.Add(l);
        grid.Children.Add(label);
        grid.Children.Add(r);
        return grid;
    }

    /// <summary>
    /// A 1-pixel-high, vertically centred line that fills its divider column.
    /// </summary>
    private static Border Rule() => new()
    {
        Height = 1,
        Background = Tokens.Brushes.Line,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// The left element takes all remaining width and the right element is sized to its content, so
    /// it sits flush right.
    /// </summary>
    private static Grid TwoColumn(UIElement left, UIElement right)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);
        g.Children.Add(left);
        g.Children.Add(right);
        return g;
    }
}
