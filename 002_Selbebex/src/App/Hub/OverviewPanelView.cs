/*
 * Builds a WPF panel entirely in code. While signed in it shows output-mode, language and tone
 * pickers, a usage summary and navigation rows; while signed out it shows a sign-in prompt in the
 * same place. Render is the one repaint path. It reads settings, account and vocabulary state
 * fresh each time, runs on the UI dispatcher, and the account and vocabulary stores' Changed
 * events call it until Dispose unhooks them. Every pick goes through Apply, which closes the
 * popup, hands a new settings record to the injected apply callback and then repaints. Dropdowns
 * are opened through a callback that takes an anchor element and a row factory, so menu rows are
 * built from current settings when the menu opens. Nested classes own their visuals and expose
 * Paint, Render and Set methods that the outer Render drives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Selbebex.App.DesignSystem;
using Selbebex.Core.Account;
using Selbebex.Core.Hotkeys;
using Selbebex.Core.Settings;
using Selbebex.Core.Ui;
using Selbebex.Core.Vocabulary;
using Tokens = Selbebex.App.DesignSystem.Tokens;

namespace Selbebex.App.Hub;

/// <summary>
/// The Overview panel: output mode, language and tone pickers, the usage
/// hero and the manage rows, with a sign-in prompt in their place while
/// signed out. Built in code.
/// </summary>
internal sealed class OverviewPanelView : IDisposable
{
    /// <summary>
    /// This order fixes both the chip order and the chip indexes. Render finds the effective mode
    /// with Array.IndexOf, so chip i always stands for Modes[i].
    /// </summary>
    private static readonly Selbebex.Core.Settings.OutputMode[] Modes = { Selbebex.Core.Settings.OutputMode.Transcribe, Selbebex.Core.Settings.OutputMode.Cleanup, Selbebex.Core.Settings.OutputMode.Translation };
    /// <summary>
    /// This is the tone menu's row order. ToneRows treats Preserve as the one tone that is never
    /// locked.
    /// </summary>
    private static readonly Tone[] Tones = { Tone.Preserve, Tone.Casual, Tone.Neutral, Tone.Formal };

    private readonly Func<AppSettings> _getSettings;
    private readonly Action<AppSettings> _applySettings;
    private readonly AccountStateStore _account;
    private readonly VocabularyStore _vocab;
    /// <summary>
    /// The clock passed to the usage hero's status line. It falls back to DateTimeOffset.Now when
    /// the constructor gets null, so a fixed clock can be injected.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<HubSection> _openDetail;
    private readonly Action _onSignIn;
    private readonly Action _onQuit;
    private readonly Func<bool> _isSignedIn;

    /// <summary>
    /// Takes the anchor element and a factory rather than a finished list, so the rows reflect the
    /// settings at the moment the menu opens.
    /// </summary>
    private readonly Action<FrameworkElement, Func<IReadOnlyList<HubMenuRow>>> _openMenu;
    private readonly Action _closeMenu;

    private readonly SegmentRow _modeRow;
    private readonly LanguageRow _languageRow;
    private readonly FieldPill _tonePill;
    private readonly UsageHeroView _hero;
    private readonly ManageRow _vocabRow;
    private readonly ManageRow _languagesRow;
    private readonly ManageRow _planRow;

    /// <summary>
    /// Holds whatever element was last passed to NoteMenuOpen.
    /// </summary>
    private FrameworkElement? _openMenuOwner;

    public FrameworkElement Root { get => _root; }

    /// <summary>
    /// BuildStack replaces this with the ContentControl that is actually added to the stack. Render
    /// swaps its Content for a newly built footer on each pass.
    /// </summary>
    private ContentControl _footerHost = new();
    /// <summary>
    /// Returns true until BuildStack stores the constructor's delegate. Render consults it only in
    /// toggle recording mode.
    /// </summary>
    private Func<bool> _hotkeyRegistered = () => true;
    /// <summary>
    /// The signed-in stack and the signed-out prompt share this grid's single cell. Render
    /// collapses whichever one is not in use.
    /// </summary>
    private readonly Grid _root = new();
    private readonly StackPanel _stack = new();
    private readonly StackPanel _signedOut = new();

    public OverviewPanelView(
        Func<AppSettings> getSettings,
        Action<AppSettings> applySettings,
        AccountStateStore account,
        VocabularyStore vocab,
        Func<bool> isSignedIn,
        Func<bool> hotkeyRegistered,
        Action<HubSection> openDetail,
        Action onSignIn,
        Action onQuit,
        Action<FrameworkElement, Func<IReadOnlyList<HubMenuRow>>> openMenu,
        Action closeMenu,
        Func<DateTimeOffset>? now = null)
    {
        _openMenu = openMenu;
        _closeMenu = closeMenu;
        _getSettings = getSettings;
        _applySettings = applySettings;
        _account = account;
        _vocab = vocab;
        _isSignedIn = isSignedIn;
        _openDetail = openDetail;
        _onSignIn = onSignIn;
        _onQuit = onQuit;
        // With no clock supplied, the view reads the local wall clock at each render.
        _now = now ?? (() => DateTimeOffset.Now);

        // Each chip's handler captures its own mode through the per-iteration foreach variable. It
        // reads settings at click time, not construction time, and copies them with only
        // OutputMode changed.
        _modeRow = new SegmentRow();
        foreach (var mode in Modes)
        {
            _modeRow.Add(ModeLabel(mode), () => Apply(_getSettings() with { OutputMode = mode }));
        }

        // The swap callback runs from LanguageRow.DoSwap after the rotation animation has started.
        // LanguagePolicy.SwapTranslate computes the new settings.
        _languageRow = new LanguageRow(() => Apply(LanguagePolicy.SwapTranslate(_getSettings())));
        // Each pill opens the shared menu anchored at that pill's root, with the row factory for
        // its role. That anchor is the element NoteMenuOpen later compares against.
        _languageRow.InputClicked += () => _openMenu(_languageRow.InputPill, InputRows);
        _languageRow.FromClicked += () => _openMenu(_languageRow.FromPill, TranslateFromRows);
        _languageRow.ToClicked += () => _openMenu(_languageRow.ToPill, TranslateToRows);

        _tonePill = new FieldPill("Tone");
        _tonePill.Clicked += () => _openMenu(_tonePill.Root, ToneRows);

        // The hero's upgrade button leads to the Plan detail section, the same target as the Plan
        // manage row and the locked chips.
        _hero = new UsageHeroView(() => _openDetail(HubSection.Plan));

        // These rows only navigate. Render fills their meta text and pills on every signed-in
        // pass.
        _vocabRow = new ManageRow("\uE8F1", "Vocabulary",
            () => _openDetail(HubSection.Vocabulary));
        _languagesRow = new ManageRow("\uE774", "Languages",
            () => _openDetail(HubSection.Languages));
        _planRow = new ManageRow("\uE8C7", "Plan",
            () => _openDetail(HubSection.Plan));

        // Must run before Render. BuildStack creates the footer host that Render writes into and
        // stores the hotkey delegate that Render reads.
        BuildStack(hotkeyRegistered);
        BuildSignedOut();

        // Both panels sit in the same cell; Render sets their Visibility so only one is shown.
        _root.Children.Add(_stack);
        _root.Children.Add(_signedOut);

        // Subscribing with the method group Render yields delegates that compare equal, so the -=
        // in Dispose removes exactly these handlers.
        _account.Changed += Render;
        _vocab.Changed += Render;
        // Paints once so the panel shows state at once rather than waiting for a store change.
        Render();
    }

    public void Dispose()
    {
        // While subscribed, the stores keep a reference to this view and keep repainting it, so
        // the owner must call Dispose when the panel goes away.
        _account.Changed -= Render;
        _vocab.Changed -= Render;
    }

    public void OpenToneMenu()
    {
        // Anchors at the tone pill's root, the same element the pill's click uses, so NoteMenuOpen
        // can recognise it as the owner.
        _openMenu(_tonePill.Root, ToneRows);
    }

    /// <summary>
    /// Marks the pill that owns the open popup as open and every other
    /// pill as closed.
    /// </summary>
    public void NoteMenuOpen(FrameworkElement owner)
    {
        // The == comparison here is reference equality on FrameworkElement. An owner outside this
        // panel clears the open styling on the tone pill and all three language pills.
        _openMenuOwner = owner;
        _tonePill.SetOpen(owner == _tonePill.Root);
        _languageRow.SetOpen(owner);
    }

    /// <summary>
    /// Looks through the current footer's logical tree for a TextBlock whose Text equals s exactly.
    /// </summary>
    internal bool FooterContainsTextForTesting(string s) => ContainsText(_footerHost.Content as DependencyObject, s);

    /// <summary>
    /// Depth-first walk of the logical tree. Children that are not DependencyObjects, such as plain
    /// strings, are skipped, and the match is ordinal and case-sensitive.
    /// </summary>
    private static bool ContainsText(DependencyObject? node, string s)
    {
        if (node is null) return false;
        if (node is TextBlock tb && tb.Text == s) return true;
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject dep && ContainsText(dep, s)) return true;
        }
        return false;
    }

    /// <summary>
    /// Marks chip i as selected with every chip enabled and no locked handler. It goes through the
    /// same Paint the real render uses, so animation and highlight logic run too.
    /// </summary>
    internal void SelectModeForTesting(int i) => _modeRow.Paint(i, _ => true, null);
    /// <summary>
    /// Chips are created with a transparent background and selection is drawn by the separate
    /// sliding highlight, so this is true whenever the selected chip still has no fill of its own.
    /// </summary>
    internal bool HasMovingHighlightForTesting => !_modeRow.SelectedChipHasFill;
    /// <summary>
    /// This is -1 until the mode row has been painted at least once.
    /// </summary>
    internal int HighlightIndexForTesting => _modeRow.SelectedIndex;
    /// <summary>
    /// The cumulative target angle of the swap glyph. Each swap adds 180.
    /// </summary>
    internal double SwapAngleForTesting => _languageRow.SwapAngle;

    /// <summary>
    /// A stand-in for the click — nothing in-process can synthesise that —
    /// but it goes through the same DoSwap() the click handler calls, so
    /// the rotation it measures is the one the user actually gets, not a
    /// number this test was supplied.
    /// </summary>
    internal void TapSwapForTesting() => _languageRow.TapSwapForTesting();

    /// <summary>
    /// Repaints the whole panel from current state. Store events may arrive off the UI thread, so a
    /// call from another thread posts Render to the root's dispatcher and returns; the posted call
    /// then runs the full method on the UI thread.
    /// </summary>
    public void Render()
    {
        if (!_root.Dispatcher.CheckAccess())
        {
            _root.Dispatcher.InvokeAsync(Render);
            return;
        }

        // When signed out, only visibility changes and any open menu is closed. The signed-in
        // controls keep their last content until the next signed-in render.
        var signedIn = _isSignedIn();
        _stack.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        _signedOut.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        if (!signedIn) { _closeMenu(); return; }

        var settings = _getSettings();
        var entitlements = _account.Snapshot?.Entitlements;
        // The effective mode can differ from the saved one when entitlements forbid it. The
        // controls below paint the effective mode, while settings keep the saved value untouched.
        var effectiveMode = FeatureGate.EffectiveOutputMode(settings.OutputMode, entitlements);

        // A missing snapshot or missing entitlements counts as translation allowed, so a
        // Translation chip is not shown locked before the account loads.
        var translationAllowed = entitlements?.TranslationEnabled ?? true;
        // Chip i is enabled unless it is Translation while translation is disallowed. Clicking a
        // disabled chip opens Plan detail instead of picking it.
        _modeRow.Paint(
            Array.IndexOf(Modes, effectiveMode),
            i => Modes[i] != Selbebex.Core.Settings.OutputMode.Translation || translationAllowed,
            () => _openDetail(HubSection.Plan));

        _languageRow.Render(settings, effectiveMode);

        // In Transcribe mode the tone pill shows Preserve ("Original") and is disabled, whatever
        // tone is saved. The saved tone itself is left as it was.
        var toneLocked = effectiveMode == Selbebex.Core.Settings.OutputMode.Transcribe;
        var tone = toneLocked ? Tone.Preserve : settings.Tone;
        _tonePill.Set(ToneLabel(tone), toneLocked);

        // Hold mode describes the hold-specific modifier and key fields; toggle mode describes the
        // regular pair. In hold mode the footer treats the hotkey as registered without calling
        // _hotkeyRegistered.
        var holdMode = settings.RecordingMode == RecordingMode.Hold;
        var chord = holdMode
            ? HotkeyChord.DescribeHold(settings.HoldHotkeyModifiers, settings.HoldHotkeyVirtualKey)
            : HotkeyChord.Describe(settings.HotkeyModifiers, settings.HotkeyVirtualKey);
        // A fresh footer element is built on every render and replaces the previous one in the
        // host.
        _footerHost.Content = Footer(chord, holdMode || _hotkeyRegistered(), holdMode);

        // A null snapshot makes the hero show its pulsing skeleton instead of numbers.
        _hero.Render(_account.Snapshot, _now());

        var vocabCap = _vocab.ActiveCap;
        // With a cap of 50 and 12 entries the meta reads "12 / 50"; with no cap it reads just
        // "12".
        _vocabRow.Set(vocabCap is { } cap ? $"{_vocab.Entries.Count} / {cap}" : $"{_vocab.Entries.Count}",
            Tokens.Brushes.Cyan);

        // For example, saved ["en","de","fr","es"] shows "EN · DE · FR", because only the first
        // three are listed. An empty list shows the prompt in the dimmer Tx2 brush.
        var hasLanguages = settings.SavedLanguages.Count > 0;
        _languagesRow.Set(
            hasLanguages
                ? string.Join(" · ", settings.SavedLanguages.Take(3).Select(c => c.ToUpperInvariant()))
                : "Add languages →",
            hasLanguages ? Tokens.Brushes.Cyan : Tokens.Brushes.Tx2);

        // The plan meta turns cyan only when PlanPresenter returns a pill label. With no snapshot,
        // both the meta and the pill are hidden.
        var snapshot = _account.Snapshot;
        if (snapshot is not null)
        {
            var pill = PlanPresenter.TilePill(snapshot);
            _planRow.Set(PlanPresenter.TileMeta(snapshot), pill is null ? Tokens.Brushes.Tx2 : Tokens.Brushes.Cyan, pill);
        }
        else
        {
            _planRow.Set(null, null, null);
        }
    }

    /// <summary>
    /// Order matters: the popup closes first, then the settings are handed over, then the panel
    /// repaints. The repaint shows the new state without waiting for any store event.
    /// </summary>
    private void Apply(AppSettings next)
    {
        _closeMenu();
        _applySettings(next);
        Render();
    }

    /// <summary>
    /// Which input language is shown and written depends on the effective mode, so the mode is
    /// computed when the menu opens. Every row's action writes for that captured mode while
    /// re-reading the rest of the settings at click time.
    /// </summary>
    private IReadOnlyList<HubMenuRow> InputRows()
    {
        var settings = _getSettings();
        var mode = EffectiveMode(settings);
        var current = LanguagePolicy.InputFor(settings, mode);
        var rows = new List<HubMenuRow>
        {
            HubMenuRow.Option("Auto-detect", current is null, () => Apply(LanguagePolicy.WithInput(_getSettings(), mode, null))),
        };
        foreach (var code in settings.SavedLanguages)
        {
            // Each row captures its own language code for its click action.
            var picked = code;
            rows.Add(HubMenuRow.Option(
                LanguageCatalog.DisplayName(code), Same(current, code),
                () => Apply(LanguagePolicy.WithInput(_getSettings(), mode, picked))));
        }
        // Every language menu ends with a divider and a row that navigates to the Languages detail
        // section, even when no languages are saved.
        rows.Add(HubMenuRow.Divider);
        rows.Add(HubMenuRow.Manage("Manage languages", () => _openDetail(HubSection.Languages)));
        return rows;
    }

    /// <summary>
    /// Unlike the input menu, the From menu reads TranslateInputLanguage directly and writes
    /// through PickTranslateFrom, independent of the mode.
    /// </summary>
    private IReadOnlyList<HubMenuRow> TranslateFromRows()
    {
        var settings = _getSettings();
        var rows = new List<HubMenuRow>
        {
            HubMenuRow.Option("Auto-detect", settings.TranslateInputLanguage is null,
                () => Apply(LanguagePolicy.PickTranslateFrom(_getSettings(), null))),
        };
        foreach (var code in settings.SavedLanguages)
        {
            var picked = code;
            rows.Add(HubMenuRow.Option(LanguageCatalog.DisplayName(code),
                Same(settings.TranslateInputLanguage, code),
                () => Apply(LanguagePolicy.PickTranslateFrom(_getSettings(), picked))));
        }
        rows.Add(HubMenuRow.Divider);
        rows.Add(HubMenuRow.Manage("Manage languages", () => _openDetail(HubSection.Languages)));
        return rows;
    }

    /// <summary>
    /// The To menu offers no Auto-detect row. With no saved languages it holds only the divider and
    /// the manage row.
    /// </summary>
    private IReadOnlyList<HubMenuRow> TranslateToRows()
    {
        var settings = _getSettings();
        var rows = new List<HubMenuRow>();
        foreach (var code in settings.SavedLanguages)
        {
            var picked = code;
            rows.Add(HubMenuRow.Option(LanguageCatalog.DisplayName(code),
                Same(settings.TranslateOutputLanguage, code),
                () => Apply(LanguagePolicy.PickTranslateTo(_getSettings(), picked))));
        }
        rows.Add(HubMenuRow.Divider);
        rows.Add(HubMenuRow.Manage("Manage languages", () => _openDetail(HubSection.Languages)));
        return rows;
    }

    /// <summary>
    /// Repeats the mode computation in Render, so menus write for the same mode the panel is
    /// showing.
    /// </summary>
    private OutputMode EffectiveMode(AppSettings settings) =>
        FeatureGate.EffectiveOutputMode(settings.OutputMode, _account.Snapshot?.Entitlements);

    /// <summary>
    /// Two nulls compare equal, null against a code does not, and "EN" matches "en".
    /// </summary>
    private static bool Same(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// When entitlements disable tone, every tone except Preserve is locked and its row leads to
    /// Plan detail. With no snapshot or entitlements, all tones are allowed.
    /// </summary>
    private IReadOnlyList<HubMenuRow> ToneRows()
    {
        var settings = _getSettings();
        var toneAllowed = _account.Snapshot?.Entitlements?.ToneEnabled ?? true;
        var rows = new List<HubMenuRow>();
        foreach (var tone in Tones)
        {
            var locked = !toneAllowed && tone != Tone.Preserve;
            var picked = tone;
            rows.Add(HubMenuRow.Option(
                ToneLabel(tone), settings.Tone == tone,
                locked ? () => _openDetail(HubSection.Plan) : () => Apply(_getSettings() with { Tone = picked }),
                isLocked: locked));
        }
        return rows;
    }

    // ---- Stack + glyph vocabulary ----

    private void BuildStack(Func<bool> hotkeyRegistered)
    {
        // The vertical order is mode, language, tone, then hero, each followed by an 18-unit gap
        // that Add sets as its bottom margin.
        Add(_stack, _modeRow.Root, 18);
        Add(_stack, _languageRow.Root, 18);
        Add(_stack, _tonePill.Root, 18);
        Add(_stack, _hero.Root, 18);

        var manage = new StackPanel();
        Add(manage, _vocabRow.Root, 6);
        Add(manage, _languagesRow.Root, 6);
        // The Style row is a static, dimmed placeholder with no click handler. Render never
        // updates it.
        Add(manage, ManageRow.Soon("\uE8BD", "Style"), 6);
        Add(manage, _planRow.Root, 0);
        Add(_stack, manage, 18);

        // The footer host is appended last with no bottom margin. Render fills it with the hint
        // and the icon buttons.
        _footerHost = new ContentControl();
        _hotkeyRegistered = hotkeyRegistered;
        _stack.Children.Add(_footerHost);
    }

    private void BuildSignedOut()
    {
        // The signed-out prompt is built once. Its only interactive part is the call-to-action
        // button, which invokes the sign-in callback.
        var title = Chrome.Display("Selbebex", Tokens.Brushes.Tx0, 22);
        var body = Chrome.Text("Sign in to start dictating. Your words, cleaned up and pasted where the caret is.",
            Tokens.Brushes.Tx2, 13);
        body.Margin = new Thickness(0, 8, 0, 18);

        var cta = Chrome.Cta("Sign in…");
        cta.HorizontalAlignment = HorizontalAlignment.Left;
        cta.Click += (_, _) => _onSignIn();

        _signedOut.Children.Add(title);
        _signedOut.Children.Add(body);
        _signedOut.Children.Add(cta);
    }

    /// <summary>
    /// When the hotkey is registered the hint shows the chord. Otherwise DictationEntryPolicy
    /// supplies the hint text, shown in amber. BuildChordHint reads the recording mode from a fresh
    /// settings read.
    /// </summary>
    private FrameworkElement Footer(string chord, bool hotkeyRegistered, bool holdMode)
    {
        var entry = DictationEntryPolicy.For(chord, hotkeyRegistered, holdMode);
        var hint = hotkeyRegistered
            ? BuildChordHint(_getSettings().RecordingMode, chord)
            : Chrome.Mono(entry.HubHint, Tokens.Brushes.Amber, 12);
        hint.VerticalAlignment = VerticalAlignment.Center;

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(IconButton("\uE7E8", Tokens.Brushes.Tx2, Tokens.Brushes.Rec, "Quit Selbebex", _onQuit));
        actions.Children.Add(IconButton("\uE713", Tokens.Brushes.Tx1, Tokens.Brushes.Tx0, "Settings",
            () => _openDetail(HubSection.Settings)));

        var row = new Grid();
        // The hint gets the star column and the actions the auto column, so the icon buttons keep
        // their size and a long hint is squeezed instead.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(hint, 0);
        Grid.SetColumn(actions, 1);
        row.Children.Add(hint);
        row.Children.Add(actions);
        return row;
    }

    /// <summary>
    /// For example, Hold with chord "Ctrl+Space" renders "HOLD · Ctrl+Space to dictate", with the
    /// chord in the brighter Tx1 brush at medium weight.
    /// </summary>
    private static TextBlock BuildChordHint(RecordingMode mode, string chord)
    {
        var text = Chrome.Mono("", Tokens.Brushes.Tx2, 13);
        text.Inlines.Add(new Run((mode == RecordingMode.Hold ? "HOLD" : "TOGGLE") + " · "));
        text.Inlines.Add(new Run(chord) { Foreground = Tokens.Brushes.Tx1, FontWeight = FontWeights.Medium });
        text.Inlines.Add(new Run(" to dictate"));
        return text;
    }

    /// <summary>
    /// A Border acting as a button. Its transparent, non-null background lets the whole 28×28
    /// square receive the mouse. Hover swaps the glyph colour, and the action fires on left-button
    /// release.
    /// </summary>
    private static Border IconButton(string glyph, Brush rest, Brush hover, string tip, Action act)
    {
        var icon = Chrome.Glyph(glyph, rest, 15);
        var button = new Border
        {
            Width = 28,
            Height = 28,
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Child = icon,
        };
        button.MouseEnter += (_, _) => icon.Foreground = hover;
        button.MouseLeave += (_, _) => icon.Foreground = rest;
        button.MouseLeftButtonUp += (_, _) => act();
        return button;
    }

    private static bool IsWithin(DependencyObject? source, DependencyObject ancestor)
    {
        // Walks visual parents up from source. It returns true if ancestor is the source itself or
        // any parent, and false for a null source.
        for (var c = source; c is not null; c = VisualTreeHelper.GetParent(c))
        {
            if (ReferenceEquals(c, ancestor)) return true;
        }
        return false;
    }

    private static void Add(StackPanel host, FrameworkElement child, double gapBelow)
    {
        // This overwrites any margin the child already had, leaving only the bottom gap.
        child.Margin = new Thickness(0, 0, 0, gapBelow);
        host.Children.Add(child);
    }

    /// <summary>
    /// Any mode not listed falls back to its enum name.
    /// </summary>
    private static string ModeLabel(Selbebex.Core.Settings.OutputMode mode) => mode switch
    {
        Selbebex.Core.Settings.OutputMode.Transcribe => "Raw",
        Selbebex.Core.Settings.OutputMode.Cleanup => "Clean-up",
        Selbebex.Core.Settings.OutputMode.Translation => "Translate",
        _ => mode.ToString(),
    };

    private static string ToneLabel(Tone tone) => tone switch
    {
        Tone.Preserve => "Original",
        Tone.Casual => "Casual",
        Tone.Neutral => "Neutral",
        Tone.Formal => "Formal",
        _ => tone.ToString(),
    };

    // ---------------------------------------------------------------
    // The segmented mode row — transparent chips as hit targets, with
    // one gradient highlight Border beneath them that slides to the
    // selected chip.
    // ---------------------------------------------------------------

    private sealed class SegmentRow
    {
        public Border Root { get; }
        private readonly Grid _grid = new();
        private readonly List<Border> _chips = new();
        private readonly List<TextBlock> _labels = new();
        private readonly List<SolidColorBrush> _labelBrushes = new();
        private readonly List<TextBlock> _locks = new();
        /// <summary>
        /// A single highlight serves all chips. It sits in column 0 and is moved by _highlightX to
        /// selected × chip width.
        /// </summary>
        private readonly Border _highlight;
        private readonly TranslateTransform _highlightX = new();
        /// <summary>
        /// Paint replaces this predicate and the locked handler each time. Chip click handlers read
        /// them at click time, so clicks follow the latest paint.
        /// </summary>
        private Func<int, bool> _enabled = _ => true;
        private Action? _onLocked;
        /// <summary>
        /// Stays -1 until the first Paint. While it is -1, Paint jumps to the selection instead of
        /// animating.
        /// </summary>
        private int _lastSelected = -1;
        /// <summary>
        /// Zero until the grid has laid out. Paint animates only once this is known.
        /// </summary>
        private double _chipWidth;

        public SegmentRow()
        {
            // The highlight is added before any chip, so it draws beneath them. It is not hit-test
            // visible, so clicks pass through to the chips.
            _highlight = new Border
            {
                Background = Tokens.Gradients.Cta,
                CornerRadius = new CornerRadius(7),
                Height = 30,
                Effect = SelectedGlow,     // frozen & shared — see BuildGlow
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false,
                RenderTransform = _highlightX,
            };
            Grid.SetColumn(_highlight, 0);
            _grid.Children.Add(_highlight);
            // Recomputes chip width and the highlight position on every resize of the grid.
            _grid.SizeChanged += (_, _) => LayoutHighlight();

            Root = new Border
            {
                Background = Tokens.Brushes.SegTrack,
                BorderBrush = Tokens.Brushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(4),
                Child = _grid,
            };
        }

        public void Add(string label, Action onPick)
        {
            // The index is taken before the chip is added, so chip i lands in column i and its
            // handler passes i to the enabled predicate.
            var index = _chips.Count;
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Each label gets its own brush so Paint can animate that label's Color without
            // affecting the others.
            var labelBrush = new SolidColorBrush(Tokens.Palette.Tx1);
            var text = Chrome.Text(label, labelBrush, 13, FontWeights.Medium);
            text.VerticalAlignment = VerticalAlignment.Center;
            var lockMark = Chrome.Glyph("\uE72E", Tokens.Brushes.Accent, 10);
            lockMark.Margin = new Thickness(6, 0, 0, 0);
            lockMark.Visibility = Visibility.Collapsed;

            var inner = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            inner.Children.Add(text);
            inner.Children.Add(lockMark);

            var chip = new Border
            {
                Height = 30,
                CornerRadius = new CornerRadius(7),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Child = inner,
            };
            // Enabled chips run their pick action. Disabled chips run whatever locked handler the
            // last Paint supplied, if any.
            chip.MouseLeftButtonUp += (_, _) =>
            {
                if (_enabled(index)) onPick();
                else _onLocked?.Invoke();
            };

            Grid.SetColumn(chip, index);
            _grid.Children.Add(chip);
            _chips.Add(chip);
            _labels.Add(text);
            _labelBrushes.Add(labelBrush);
            _locks.Add(lockMark);
        }

        public void Paint(int selected, Func<int, bool> isEnabled, Action? onLocked)
        {
            _enabled = isEnabled;
            _onLocked = onLocked;
            // For example, the first paint (_lastSelected -1) snaps, repainting the same index
            // snaps, and a change after layout slides. The colour and position animations both
            // follow this flag.
            var animate = _lastSelected >= 0 && selected != _lastSelected && _chipWidth > 0;
            for (var i = 0; i < _chips.Count; i++)
            {
                var isSelected = i == selected;
                var isEnabled_i = isEnabled(i);
                // Disabled chips are dimmed to 0.55 and show the lock glyph. On the selected chip
                // the lock uses OnAccent so it stays visible against the highlight.
                _chips[i].Opacity = isEnabled_i ? 1 : 0.55;
                _locks[i].Visibility = isEnabled_i ? Visibility.Collapsed : Visibility.Visible;
                _locks[i].Foreground = isSelected ? Tokens.Brushes.OnAccent : Tokens.Brushes.Accent;
                _labels[i].FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Medium;

                var target = isSelected ? Tokens.Palette.OnAccent : Tokens.Palette.Tx1;
                if (animate)
                {
                    _labelBrushes[i].BeginAnimation(SolidColorBrush.ColorProperty,
                        new ColorAnimation(target, TimeSpan.FromSeconds(0.3)));
                }
                else
                {
                    // Passing null removes any running or held animation first. Otherwise the
                    // animated value would keep overriding the Color set next.
                    _labelBrushes[i].BeginAnimation(SolidColorBrush.ColorProperty, null);
                    _labelBrushes[i].Color = target;
                }
            }

            // For example, with chips 100 wide, selecting index 2 puts the highlight at x = 200.
            var x = selected * _chipWidth;
            if (animate)
            {
                // The BackEase amplitude of 0.1 gives a slight overshoot as the highlight settles
                // on the chip.
                var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.1 };
                _highlightX.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(x, TimeSpan.FromSeconds(0.3)) { EasingFunction = ease });
            }
            else
            {
                _highlightX.BeginAnimation(TranslateTransform.XProperty, null);
                _highlightX.X = x;
            }
            _lastSelected = selected;
        }

        /// <summary>
        /// Uses the first chip's width, since all columns are equal stars. It cancels any slide in
        /// progress and snaps to the last selection, so a resize never leaves the highlight at a
        /// stale offset.
        /// </summary>
        private void LayoutHighlight()
        {
            if (_chips.Count == 0 || _chips[0].ActualWidth <= 0) return;
            _chipWidth = _chips[0].ActualWidth;
            _highlight.Width = _chipWidth;
            _highlightX.BeginAnimation(TranslateTransform.XProperty, null);
            _highlightX.X = _lastSelected < 0 ? 0 : _lastSelected * _chipWidth;
        }

        internal bool SelectedChipHasFill => _lastSelected >= 0
            && _lastSelected < _chips.Count
            && !ReferenceEquals(_chips[_lastSelected].Background, Brushes.Transparent);
        internal int SelectedIndex => _lastSelected;

        /// <summary>
        /// One shared effect for the static highlight. Freezing it makes it immutable so the single
        /// instance can be shared.
        /// </summary>
        private static readonly Effect SelectedGlow = BuildGlow();
        private static Effect BuildGlow()
        {
            // Frozen so the one instance can be shared.
            var effect = new DropShadowEffect
            {
                Color = Tokens.Palette.Accent,
                Opacity = 0.8,
                BlurRadius = 7,
                ShadowDepth = 5,
                Direction = 270,
            };
            effect.Freeze();
            return effect;
        }
    }

    // ---------------------------------------------------------------
    // Language row — input pill, or from-pill + swap + to-pill
    // ---------------------------------------------------------------

    private sealed class LanguageRow
    {
        public FrameworkElement Root { get; }
        public FrameworkElement InputPill => _input.Root;
        public FrameworkElement FromPill => _from.Root;
        public FrameworkElement ToPill => _to.Root;

        /// <summary>
        /// These events are raised by the matching pill clicks. The outer panel uses them to open
        /// the language menus.
        /// </summary>
        public event Action? InputClicked;
        public event Action? FromClicked;
        public event Action? ToClicked;

        private readonly PairPill _input;
        private readonly PairPill _from;
        private readonly PairPill _to;
        private readonly Border _swap;
        private readonly Grid _pair;
        private readonly Action _onSwap;

        private readonly RotateTransform _swapRotate = new();
        private double _swapAngle;

        public LanguageRow(Action onSwap)
        {
            _onSwap = onSwap;
            // The pill callbacks raise the row's events at click time, so handlers added after
            // construction are still reached.
            _input = new PairPill("Input", () => InputClicked?.Invoke());
            _from = new PairPill("From", () => FromClicked?.Invoke());
            _to = new PairPill("To", () => ToClicked?.Invoke());

            var icon = Chrome.Glyph("\uE8AB", Tokens.Brushes.Accent, 13);
            // Rotates the glyph *inside* its own Border rather than the
            // Border itself — the same visual spin, but the pill's fixed
            // bounds never change so the two Star columns around it can't
            // reflow against it.
            icon.RenderTransform = _swapRotate;
            icon.RenderTransformOrigin = new Point(0.5, 0.5);
            _swap = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                Background = Tokens.Gradients.WindowBg,
                BorderBrush = Tokens.Brushes.Line2,
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0),
                Cursor = Cursors.Hand,
                ToolTip = "Swap languages",
                Child = icon,
            };
            // A real click goes through DoSwap, the same path as TapSwapForTesting.
            _swap.MouseLeftButtonUp += (_, _) => DoSwap();

            // From and To share the width equally; the swap button sits
            // between them at its own size.
            _pair = new Grid();
            _pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _pair.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(_from.Root, 0);
            Grid.SetColumn(_swap, 1);
            Grid.SetColumn(_to.Root, 2);
            _pair.Children.Add(_from.Root);
            _pair.Children.Add(_swap);
            _pair.Children.Add(_to.Root);

            // Both layouts share one cell; Render() shows one and
            // collapses the other.
            var grid = new Grid();
            grid.Children.Add(_input.Root);
            grid.Children.Add(_pair);
            Root = grid;
        }

        /// <summary>
        /// Translation shows the From, swap and To group and hides the Input pill. Other modes show
        /// the single Input pill, with the language LanguagePolicy.InputFor gives for that mode.
        /// </summary>
        public void Render(AppSettings settings, Selbebex.Core.Settings.OutputMode mode)
        {
            var translating = mode == Selbebex.Core.Settings.OutputMode.Translation;
            _input.Root.Visibility = translating ? Visibility.Collapsed : Visibility.Visible;
            _pair.Visibility = translating ? Visibility.Visible : Visibility.Collapsed;
            if (translating)
            {
                _from.Set(LanguagePolicy.Display(settings.TranslateInputLanguage));
                _to.Set(LanguagePolicy.Display(settings.TranslateOutputLanguage));
                return;
            }
            _input.Set(LanguagePolicy.Display(LanguagePolicy.InputFor(settings, mode)));
        }

        /// <summary>
        /// Each pill is compared by reference with the owner, so at most one of the three is drawn
        /// open.
        /// </summary>
        public void SetOpen(FrameworkElement owner)
        {
            _input.SetOpen(ReferenceEquals(owner, _input.Root));
            _from.SetOpen(ReferenceEquals(owner, _from.Root));
            _to.SetOpen(ReferenceEquals(owner, _to.Root));
        }

        private void DoSwap()
        {
            // The angle accumulates (0, 180, 360 and so on) instead of toggling, so each tap spins
            // the same way. A new animation starts from the current animated value, so rapid taps
            // continue the spin.
            _swapAngle += 180;
            var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 };
            _swapRotate.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(_swapAngle, TimeSpan.FromSeconds(0.4)) { EasingFunction = ease });
            // The settings change runs after the animation starts. Apply's repaint then redraws
            // the From and To pills with the swapped languages.
            _onSwap();
        }

        internal double SwapAngle => _swapAngle;

        /// <summary>
        /// Test hook — simulates the swap-glyph's own MouseLeftButtonUp,
        /// which nothing in-process can generate — taken through the same
        /// DoSwap() the real click handler calls.
        /// </summary>
        internal void TapSwapForTesting() => DoSwap();
    }

    /// <summary>
    /// A micro-label over a value + chevron, used for the input, from and
    /// to pills.
    /// </summary>
    private sealed class PairPill
    {
        public FrameworkElement Root { get; }
        private readonly Border _card;
        private readonly TextBlock _value;
        private readonly TextBlock _chevron;

        public PairPill(string microLabel, Action onClick)
        {
            // The micro-label is shown upper-cased, so "From" reads "FROM".
            var label = Chrome.Mono(microLabel.ToUpperInvariant(), Tokens.Brushes.Tx3, 10);
            label.Margin = new Thickness(0, 0, 0, 3);

            _value = Chrome.Text("", Tokens.Brushes.Tx0, 13, FontWeights.SemiBold);
            _value.TextTrimming = TextTrimming.CharacterEllipsis;
            _value.TextWrapping = TextWrapping.NoWrap;
            _value.VerticalAlignment = VerticalAlignment.Center;

            _chevron = Chrome.Glyph("\uE70D", Tokens.Brushes.Tx2, 10);
            _chevron.Margin = new Thickness(6, 0, 0, 0);

            // Only the value cell is elastic (trimmed once a name outgrows
            // it) — the chevron keeps its exact glyph-sized slot however
            // long the value gets.
            var inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_value, 0);
            Grid.SetColumn(_chevron, 1);
            inner.Children.Add(_value);
            inner.Children.Add(_chevron);

            var stack = new StackPanel();
            stack.Children.Add(label);
            stack.Children.Add(inner);

            _card = new Border
            {
                Background = Tokens.Brushes.Field,
                BorderBrush = Tokens.Brushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(11, 8, 11, 8),
                Cursor = Cursors.Hand,
                Child = stack,
            };
            _card.MouseLeftButtonUp += (_, _) => onClick();
            // The wrapper returned by WithTopAccent becomes Root. That is the element menus anchor
            // to and SetOpen compares against, not the inner card.
            Root = PanelChrome.WithTopAccent(_card, 14);
        }

        public void Set(string value) => _value.Text = value;

        /// <summary>
        /// An open pill gets the accent border and a chevron turned 180 degrees. A half-turn leaves
        /// the chevron's layout size unchanged.
        /// </summary>
        public void SetOpen(bool open)
        {
            _card.BorderBrush = open ? Tokens.Brushes.Accent : Tokens.Brushes.Line;
            _chevron.LayoutTransform = open ? new RotateTransform(180) : Transform.Identity;
        }
    }

    /// <summary>
    /// A label on the left with value and chevron on the right. The outer panel uses it for the
    /// tone picker.
    /// </summary>
    private sealed class FieldPill
    {
        public FrameworkElement Root { get; }
        private readonly Border _card;
        private readonly TextBlock _value;
        private readonly TextBlock _chevron;

        public event Action? Clicked;

        public FieldPill(string label)
        {
            var labelText = Chrome.Text(label, Tokens.Brushes.Tx2, 13);
            labelText.VerticalAlignment = VerticalAlignment.Center;
            _value = Chrome.Text("", Tokens.Brushes.Tx0, 13, FontWeights.SemiBold);
            _value.VerticalAlignment = VerticalAlignment.Center;
            _chevron = Chrome.Glyph("\uE70D", Tokens.Brushes.Tx2, 10);
            _chevron.Margin = new Thickness(8, 0, 0, 0);

            var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            right.Children.Add(_value);
            right.Children.Add(_chevron);

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(labelText, 0);
            Grid.SetColumn(right, 1);
            row.Children.Add(labelText);
            row.Children.Add(right);

            _card = new Border
            {
                Background = Tokens.Brushes.Field,
                BorderBrush = Tokens.Brushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 9, 12, 9),
                Cursor = Cursors.Hand,
                Child = row,
            };
            _card.MouseLeftButtonUp += (_, _) => Clicked?.Invoke();
            Root = PanelChrome.WithTopAccent(_card, 14);
        }

        /// <summary>
        /// A locked pill is half transparent and stops hit testing, so its card never receives the
        /// click that raises Clicked.
        /// </summary>
        public void Set(string value, bool locked)
        {
            _value.Text = value;
            Root.Opacity = locked ? 0.5 : 1;
            Root.IsHitTestVisible = !locked;
        }

        public void SetOpen(bool open)
        {
            _card.BorderBrush = open ? Tokens.Brushes.Accent : Tokens.Brushes.Line;
            _chevron.LayoutTransform = open ? new RotateTransform(180) : Transform.Identity;
        }
    }

    // ---------------------------------------------------------------
    // Usage hero — remaining quota, status line and upgrade button
    // ---------------------------------------------------------------

    private sealed class UsageHeroView
    {
        public FrameworkElement Root { get; }
        private readonly Border _glow1;
        private readonly Border _glow2;
        private readonly TextBlock _number;
        private readonly TextBlock _suffix;
        private readonly TextBlock _status;
        private readonly TextBlock _unlimited;
        private readonly Ellipse _dot;
        private readonly ColumnDefinition _fill;
        private readonly ColumnDefinition _rest;
        private readonly Border _barFill;
        private readonly Grid _plate;
        private readonly StackPanel _content;
        private readonly Border _skeleton;
        private readonly Border _cta;
        /// <summary>
        /// Tracks whether the pulse is running, so repeated renders in the same state do not
        /// restart the animation.
        /// </summary>
        private bool _skeletonPulsing;

        public UsageHeroView(Action onUpgrade)
        {
            _number = Chrome.Display("", Tokens.Brushes.Tx0, 36, FontWeights.Bold);
            _number.LineHeight = 42;
            _number.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            _suffix = Chrome.Text("", Tokens.Brushes.Tx3, 14, FontWeights.SemiBold);
            _suffix.VerticalAlignment = VerticalAlignment.Bottom;
            _suffix.Margin = new Thickness(4, 0, 0, 6);

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(_number);
            row.Children.Add(_suffix);

            // Two star columns split the bar by the quota fraction; only the
            // fill Border sits in the first, and Render() just re-weights them.
            _fill = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            _rest = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            var barGrid = new Grid();
            barGrid.ColumnDefinitions.Add(_fill);
            barGrid.ColumnDefinitions.Add(_rest);
            _barFill = new Border
            {
                Background = Tokens.Gradients.FillBar,
                CornerRadius = new CornerRadius(3),
            };
            Grid.SetColumn(_barFill, 0);
            barGrid.Children.Add(_barFill);

            var bar = new Border
            {
                Background = Tokens.Brushes.BarTrack,
                CornerRadius = new CornerRadius(3),
                Height = 6,
                Margin = new Thickness(0, 10, 0, 10),
                Child = barGrid,
            };

            _dot = new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center };
            _status = Chrome.Text("", Tokens.Brushes.Tx2, 13);
            _status.Margin = new Thickness(6, 0, 0, 0);
            var statusLine = new StackPanel { Orientation = Orientation.Horizontal };
            statusLine.Children.Add(_dot);
            statusLine.Children.Add(_status);

            _content = new StackPanel();
            _content.Children.Add(row);
            _content.Children.Add(bar);
            _content.Children.Add(statusLine);

            _skeleton = BuildSkeleton();

            _unlimited = Chrome.Text("Unlimited", Tokens.Brushes.Cyan, 12, FontWeights.SemiBold);
            _unlimited.HorizontalAlignment = HorizontalAlignment.Right;
            _unlimited.VerticalAlignment = VerticalAlignment.Top;

            // The two glow layers sit over the base gradient plate. SetGlows recolours them by
            // usage state.
            _glow1 = Plate(null);
            _glow2 = Plate(null);
            // All plate layers stack in one cell. The content, the Unlimited label and the
            // skeleton share the same padded area, and Render toggles their visibility.
            _plate = new Grid { MinHeight = 120 };
            _plate.Children.Add(Plate(Tokens.Gradients.HeroPlate));
            _plate.Children.Add(_glow1);
            _plate.Children.Add(_glow2);
            _plate.Children.Add(new Border
            {
                BorderBrush = Tokens.Brushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18),
            });
            _plate.Children.Add(new Border { Padding = new Thickness(12), Child = _content });
            _plate.Children.Add(new Border { Padding = new Thickness(12), Child = _unlimited });
            _plate.Children.Add(new Border { Padding = new Thickness(12), Child = _skeleton });

            _cta = BuildCta(onUpgrade);

            var outer = new StackPanel();
            outer.Children.Add(_plate);
            outer.Children.Add(_cta);
            Root = outer;
        }

        /// <param name="snapshot">null before the first load.</param>
        public void Render(MeSnapshot? snapshot, DateTimeOffset now)
        {
            // Before the first load, the skeleton pulses under the Free glows, and the content,
            // label and upgrade button are hidden.
            if (snapshot is null)
            {
                _content.Visibility = Visibility.Collapsed;
                _unlimited.Visibility = Visibility.Collapsed;
                _skeleton.Visibility = Visibility.Visible;
                _cta.Visibility = Visibility.Collapsed;
                SetGlows(UsageHeroState.Free);
                PulseSkeleton(true);
                return;
            }

            // Stops the pulse before revealing the content. PulseSkeleton ignores the call when no
            // pulse is running.
            PulseSkeleton(false);
            _skeleton.Visibility = Visibility.Collapsed;
            _content.Visibility = Visibility.Visible;

            // The usage state from UsageHero drives the glows, the number colour, the status
            // colours, the bar gradient and which extras are shown.
            var state = UsageHero.State(snapshot);
            SetGlows(state);

            _number.Text = UsageHero.Number(snapshot);
            _number.Foreground = state == UsageHeroState.Exhausted ? Tokens.Brushes.Rec : Tokens.Brushes.Tx0;
            _suffix.Text = UsageHero.Suffix(snapshot);
            _status.Text = UsageHero.StatusLine(snapshot, now);

            var statusBrush = state == UsageHeroState.Exhausted ? (Brush)Tokens.Brushes.Rec : (Brush)Tokens.Brushes.Cyan;
            _dot.Fill = statusBrush;
            // In the Free state the dot is cyan but the status text stays in the dimmer Tx2 brush.
            _status.Foreground = state == UsageHeroState.Free ? Tokens.Brushes.Tx2 : statusBrush;

            var fraction = PlanPresenter.QuotaFraction(snapshot);
            // The two star weights split the bar. A fraction of 0.4 gives columns of 0.4* and
            // 0.6*, so the fill covers 40% of the track.
            _fill.Width = new GridLength(fraction, GridUnitType.Star);
            _rest.Width = new GridLength(1 - fraction, GridUnitType.Star);
            _barFill.Background = state == UsageHeroState.Exhausted
                ? (Brush)Tokens.Gradients.FillBarRec
                : Tokens.Gradients.FillBar;

            // Only the Pro state shows the Unlimited label, and only the Exhausted state shows the
            // upgrade button.
            _unlimited.Visibility = state == UsageHeroState.Pro ? Visibility.Visible : Visibility.Collapsed;
            _cta.Visibility = state == UsageHeroState.Exhausted ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Exhausted and Pro get their own glow pairs. Every other state, including Free, uses the
        /// violet and cyan pair.
        /// </summary>
        private void SetGlows(UsageHeroState state)
        {
            (var top, var bottom) = state switch
            {
                UsageHeroState.Exhausted => ((Brush)Tokens.Gradients.GlowExhaustedRec, (Brush)Tokens.Gradients.GlowExhaustedAmber),
                UsageHeroState.Pro => ((Brush)Tokens.Gradients.GlowProBlue, (Brush)Tokens.Gradients.GlowProCyan),
                _ => ((Brush)Tokens.Gradients.GlowFreeViolet, (Brush)Tokens.Gradients.GlowFreeCyan),
            };
            _glow1.Background = top;
            _glow2.Background = bottom;
        }

        private static Border Plate(Brush? fill) => new()
        {
            Background = fill,
            CornerRadius = new CornerRadius(18),
        };

        private static Border BuildSkeleton()
        {
            var inner = new StackPanel();
            inner.Children.Add(new Border
            {
                Width = 96,
                Height = 26,
                Background = Tokens.Brushes.Card,
                CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Left,
            });
            inner.Children.Add(new Border
            {
                Height = 6,
                Background = Tokens.Brushes.BarTrack,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 10, 0, 10),
            });
            inner.Children.Add(new Border
            {
                Width = 140,
                Height = 12,
                Background = Tokens.Brushes.Card,
                CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Left,
            });

            // The skeleton's three blocks sit where the number, the bar and the status line appear
            // once loaded.
            return new Border { Child = inner };
        }

        private void PulseSkeleton(bool on)
        {
            if (_skeletonPulsing == on) return;
            _skeletonPulsing = on;
            // Turning on fades opacity between 0.35 and 0.85 over 0.75 s, reversing forever.
            // Turning off passes null, which removes the animation and restores the element's own
            // opacity.
            _skeleton.BeginAnimation(UIElement.OpacityProperty, on
                ? new DoubleAnimation(0.35, 0.85, TimeSpan.FromSeconds(0.75))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                }
                : null);
        }

        private static Border BuildCta(Action onUpgrade)
        {
            var label = Chrome.Text("Upgrade to Pro", Tokens.Brushes.OnAccent, 13, FontWeights.SemiBold);
            label.VerticalAlignment = VerticalAlignment.Center;
            var bolt = Chrome.Glyph("\uE9D2", Tokens.Brushes.OnAccent, 13);
            bolt.Margin = new Thickness(0, 0, 8, 0);

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            row.Children.Add(bolt);
            row.Children.Add(label);

            // Each call builds and freezes its own shadow effect for the upgrade button.
            var glow = new DropShadowEffect
            {
                Color = Tokens.Palette.Accent,
                Opacity = 0.8,
                BlurRadius = 12,
                ShadowDepth = 8,
                Direction = 270,
            };
            glow.Freeze();

            var button = new Border
            {
                Background = Tokens.Gradients.Cta,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(0, 11, 0, 11),
                Margin = new Thickness(0, 9, 0, 0),
                Cursor = Cursors.Hand,
                Effect = glow,
                Child = row,
            };
            // The button fires on left-button release, like the other clickable Borders in this
            // panel.
            button.MouseLeftButtonUp += (_, _) => onUpgrade();
            return button;
        }
    }

    // ---------------------------------------------------------------
    // Manage rows — Vocabulary / Languages / Plan / ghost Style
    // ---------------------------------------------------------------

    private sealed class ManageRow
    {
        public FrameworkElement Root { get; }
        private readonly TextBlock _meta;
        private readonly Border _pill;
        private readonly TextBlock _pillLabel;

        public ManageRow(string glyph, string title, Action onTap)
        {
            // The meta starts empty and the pill starts collapsed, until Set is first called.
            _meta = Chrome.Mono("", Tokens.Brushes.Tx2);
            _meta.VerticalAlignment = VerticalAlignment.Center;
            _pill = Chrome.Pill("");
            _pill.Visibility = Visibility.Collapsed;
            // The cast expects Chrome.Pill to return a Border whose Child is a TextBlock. Set
            // writes the pill text through this reference.
            _pillLabel = (TextBlock)_pill.Child;
            Root = Build(glyph, title, _pill, _meta, chevron: true, dim: false, soonTag: null);
            Root.Cursor = Cursors.Hand;
            Root.MouseLeftButtonUp += (_, _) => onTap();
        }

        /// <summary>
        /// A placeholder row with no click handler, chevron, meta or pill. It is dimmed to 0.6 and
        /// shows a "Coming soon" tag.
        /// </summary>
        public static FrameworkElement Soon(string glyph, string title) =>
            Build(glyph, title, null, null, chevron: false, dim: true, soonTag: "Coming soon");

        /// <summary>
        /// A null meta hides the meta text, a null brush falls back to Tx2, and a null pill hides
        /// the pill. Passing all three as null clears the right side apart from the chevron.
        /// </summary>
        public void Set(string? meta, Brush? metaBrush, string? pill = null)
        {
            _meta.Text = meta ?? "";
            _meta.Foreground = metaBrush ?? Tokens.Brushes.Tx2;
            _meta.Visibility = meta is null ? Visibility.Collapsed : Visibility.Visible;

            _pillLabel.Text = pill ?? "";
            _pill.Visibility = pill is null ? Visibility.Collapsed : Visibility.Visible;
        }

        private static FrameworkElement Build(string glyph, string title, Border? pill, TextBlock? meta,
            bool chevron, bool dim, string? soonTag)
        {
            var tile = new Border
            {
                Width = 30,
                Height = 30,
                Background = Tokens.Brushes.Card,
                BorderBrush = Tokens.Brushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = Chrome.Glyph(glyph, Tokens.Brushes.Tx1, 13),
            };

            var titleText = Chrome.Text(title, Tokens.Brushes.Tx0, 13, FontWeights.SemiBold);
            titleText.VerticalAlignment = VerticalAlignment.Center;
            titleText.Margin = new Thickness(11, 0, 0, 0);

            var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // On the right side the pill comes first, then the soon tag, then the meta and the
            // chevron, each added only when supplied.
            if (pill is not null) right.Children.Add(pill);
            if (soonTag is not null) right.Children.Add(SoonTag(soonTag));
            if (meta is not null)
            {
                meta.Margin = new Thickness(8, 0, 0, 0);
                right.Children.Add(meta);
            }
            if (chevron)
            {
                var glyphMark = Chrome.Glyph("\uE76C", Tokens.Brushes.Tx3, 10);
                glyphMark.Margin = new Thickness(8, 0, 0, 0);
                right.Children.Add(glyphMark);
            }

            // Three columns hold the icon tile, the title and the right-hand group. Only the title
            // column stretches.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(tile, 0);
            Grid.SetColumn(titleText, 1);
            Grid.SetColumn(right, 2);
            row.Children.Add(tile);
            row.Children.Add(titleText);
            row.Children.Add(right);

            var card = new Border
            {
                Background = Tokens.Brushes.Card,
                BorderBrush = Tokens.Brushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 11, 12, 11),
                Child = row,
            };
            var framed = PanelChrome.WithTopAccent(card, 14);
            // Dimming is applied to the framed wrapper, so the accent and the card fade together.
            framed.Opacity = dim ? 0.6 : 1;
            return framed;
        }

        private static Border SoonTag(string label) => new()
        {
            Background = Tokens.Brushes.Card,
            BorderBrush = Tokens.Brushes.Line2,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 4, 6, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Chrome.Mono(label, Tokens.Brushes.Tx2, 10),
        };
    }
}
