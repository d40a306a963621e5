using System.Windows;
using System.Windows.Controls;
using Selbebex.App.DesignSystem;
using static Selbebex.App.DesignSystem.Tokens;
using Selbebex.Core.Account;
using Selbebex.Core.Hotkeys;
using Selbebex.Core.Settings;
using Selbebex.Core.Startup;

namespace Selbebex.App.Hub;

/// <summary>
/// Settings tabs: Dictation owns the product controls (activation and the preview
/// of where the HUD appears); General owns the app (startup, the first-run guide,
/// version and updates); Account hosts the same account section control the
/// Account tab shows.
///
/// Controls act the instant you touch them (radios, the switch) rather than on Save.
/// </summary>
internal sealed class SettingsSectionView : IHubSection, IDisposable
{
    public string Title => "Settings";
    public string Subtitle =>
        "Tabs split product, app, and account. Each tab shows the thing it controls: the HUD pill in place.";
    public UIElement Root => _root;

    private readonly Func<AppSettings> _getSettings;
    private readonly Action<AppSettings> _applySettings;
    private readonly ILaunchAtLogin _launchAtLogin;
    private readonly Selbebex.Core.Config.AppEnvironment _env;

    private readonly ActivationRow _holdRow;
    private readonly ActivationRow _toggleRow;
    private readonly HudPlacementCard _nearCursorCard;
    private readonly HudPlacementCard _bottomCenterCard;
    private readonly TextBlock _chordNote = Chrome.Text("", Brushes.Tx2, 12);
    private readonly HotkeyCaptureControl _capture;
    private readonly SwitchControl _startupSwitch;
    private readonly TextBlock _versionValue;
    private readonly TextBlock _updatesValue;
    private readonly AccountSectionView _account;
    /// <summary>Which mode would the next captured chord rebind? Drives the
    /// "Press a chord…" state while capturing.</summary>
    private RecordingMode? _capturingMode;

    private readonly SettingsSegment _tabs;
    private readonly FrameworkElement _dictationTab;
    private readonly FrameworkElement _generalTab;
    private readonly UIElement _accountTab;
    private readonly ContentControl _body = new();
    private readonly StackPanel _root = new();
    private int _tab;

    public SettingsSectionView(Func<AppSettings> getSettings, Action<AppSettings> applySettings,
        Func<int, int, bool> rebindHotkey, ILaunchAtLogin launchAtLogin,
        Selbebex.Core.Config.AppEnvironment env, Action showFirstRunAgain, AccountStateStore account,
        Func<bool> isSignedIn, bool authAvailable, Action onSignIn, Action onSignOut, GiftRedeemer gift,
        Action<string>? log = null, Action? hotkeyCaptureSuspend = null, Action? hotkeyCaptureResume = null,
        Func<int, int, bool>? rebindHold = null, Func<Task>? onDeleteAccount = null)
    {
        _getSettings = getSettings;
        _applySettings = applySettings;
        _launchAtLogin = launchAtLogin;
        _env = env;

        _holdRow = new ActivationRow("Hold", () => SelectMode(RecordingMode.Hold),
            () => BeginCaptureFor(RecordingMode.Hold));
        _toggleRow = new ActivationRow("Toggle", () => SelectMode(RecordingMode.Toggle),
            () => BeginCaptureFor(RecordingMode.Toggle));
        _nearCursorCard = new HudPlacementCard(HudPlacement.NearCursor, "Near cursor",
            () => Apply(_getSettings() with { HudPlacement = HudPlacement.NearCursor }));
        _bottomCenterCard = new HudPlacementCard(HudPlacement.BottomCenter, "Bottom center",
            () => Apply(_getSettings() with { HudPlacement = HudPlacement.BottomCenter }));
        _chordNote.Margin = new Thickness(0, 8, 0, 0);
        // The predicate is read live, so the capture control sees the current mode at the moment a
        // chord arrives, not the mode at construction.
        _capture = new HotkeyCaptureControl(_root, rebindHotkey, log, hotkeyCaptureSuspend, hotkeyCaptureResume,
            () => _getSettings().RecordingMode == RecordingMode.Hold, rebindHold);
        // The status message stays in the shared note under the rows. Render leaves the note alone
        // while a capture is active.
        _capture.StatusChanged += (message, isError) =>
        {
            _chordNote.Foreground = isError ? Brushes.Rec : Brushes.Tx2;
            _chordNote.Text = message;
        };
        // Every end of a capture comes through here, whether it was captured, cancelled or failed.
        // It clears the row's capturing state and repaints the keycaps.
        _capture.Ended += () => { _capturingMode = null; Render(); };
        // The chord goes to whichever mode is current in the settings. BeginCaptureFor switches
        // the mode before it arms the capture, so the mode here is the one whose row was clicked.
        _capture.Captured += (modifiers, vk) =>
        {
            // Rebinds the mode whose row you pressed, so that chord stays that mode's.
            var next = _getSettings().RecordingMode == RecordingMode.Hold
                ? _getSettings() with { HoldHotkeyVirtualKey = vk, HoldHotkeyModifiers = modifiers }
                : _getSettings() with { HotkeyVirtualKey = vk, HotkeyModifiers = modifiers };
            Apply(next);
        };

        _startupSwitch = new SwitchControl();
        _startupSwitch.Toggled += SetLaunchAtLogin;
        _versionValue = Chrome.Mono("", Brushes.Tx2);
        _updatesValue = Chrome.Mono("", Brushes.Tx2);
        // The same control the Account tab hosts: one implementation of every account
        // string, so the copies can never drift.
        _account = new AccountSectionView(account, isSignedIn, authAvailable, onSignIn, onSignOut, gift,
            onDeleteAccount);

        _dictationTab = BuildDictationTab();
        _generalTab = BuildGeneralTab(showFirstRunAgain);
        _accountTab = _account.Root;

        _tabs = new SettingsSegment(accentActive: true, fill: true);
        // Index 0 is Dictation, 1 is General and 2 is Account. Paint and SelectTab both depend on
        // this Add order.
        _tabs.Add("Dictation", () => SelectTab(0), "\uE720");
        _tabs.Add("General", () => SelectTab(1), "\uEC7A");
        _tabs.Add("Account", () => SelectTab(2), "\uE77B");
        _tabs.Root.HorizontalAlignment = HorizontalAlignment.Stretch;
        _tabs.Root.Margin = new Thickness(0, 0, 0, 14);
        _root.Children.Add(_tabs.Root);
        _root.Children.Add(_body);
        SelectTab(0);
    }

    private FrameworkElement BuildDictationTab()
    {
        var panel = new StackPanel();
        panel.Children.Add(Label("Activation & Shortcut"));
        panel.Children.Add(_holdRow.Root);
        panel.Children.Add(_toggleRow.Root);
        panel.Children.Add(_chordNote);

        var placementLabel = Label("HUD position");
        placementLabel.Margin = new Thickness(0, 22, 0, 8);
        panel.Children.Add(placementLabel);
        var cards = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Two equal star columns around an Auto column holding the 12-wide spacer keep both cards
        // the same width at any panel width.
        cards.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var spacer = new Border { Width = 12 };
        Grid.SetColumn(_nearCursorCard.Root, 0);
        Grid.SetColumn(spacer, 1);
        Grid.SetColumn(_bottomCenterCard.Root, 2);
        cards.Children.Add(_nearCursorCard.Root);
        cards.Children.Add(spacer);
        cards.Children.Add(_bottomCenterCard.Root);
        panel.Children.Add(cards);
        panel.Children.Add(Hint("Where the recording pill appears: pinned to the bottom center of the screen, or floating just above your cursor."));
        return panel;
    }

    private FrameworkElement BuildGeneralTab(Action showFirstRunAgain)
    {
        var panel = new StackPanel();
        panel.Children.Add(Label("Startup"));
        panel.Children.Add(StartupRow());

        var guideLabel = Label("First-run guide");
        guideLabel.Margin = new Thickness(0, 22, 0, 8);
        panel.Children.Add(guideLabel);
        var showButton = Chrome.SecondaryButton("Show it again");
        showButton.HorizontalAlignment = HorizontalAlignment.Left;
        showButton.Click += (_, _) => showFirstRunAgain();
        panel.Children.Add(showButton);
        panel.Children.Add(Hint("Walks through the microphone check, the shortcut and a demo dictation again. Your account and settings are untouched."));

        var aboutLabel = Label("About");
        aboutLabel.Margin = new Thickness(0, 22, 0, 8);
        panel.Children.Add(aboutLabel);
        panel.Children.Add(AboutRows());
        return panel;
    }

    private FrameworkElement StartupRow()
    {
        var copy = new StackPanel();
        copy.Children.Add(Chrome.Text("Start with Windows", Brushes.Tx0, 13, FontWeights.SemiBold));
        var note = Chrome.Text("Selbebex lives in the tray, so it is only useful when it is already running. Turning this off is remembered.", Brushes.Tx2, 12);
        note.Margin = new Thickness(0, 4, 0, 0);
        copy.Children.Add(note);
        _startupSwitch.Root.VerticalAlignment = VerticalAlignment.Center;
        var row = TwoColumn(copy, _startupSwitch.Root);
        row.Margin = new Thickness(0, 8, 0, 0);
        return row;
    }

    private FrameworkElement AboutRows()
    {
        var rows = new StackPanel();
        rows.Children.Add(KeyValueRow("Version", _versionValue));
        rows.Children.Add(new Border { Height = 1, Background = Brushes.Line });
        rows.Children.Add(KeyValueRow("Updates", _updatesValue));
        return rows;
    }

    private static FrameworkElement KeyValueRow(string label, TextBlock value)
    {
        var key = Chrome.Text(label, Brushes.Tx0, 13, FontWeights.SemiBold);
        key.VerticalAlignment = VerticalAlignment.Center;
        value.VerticalAlignment = VerticalAlignment.Center;
        value.HorizontalAlignment = HorizontalAlignment.Right;
        var row = TwoColumn(key, value);
        row.Margin = new Thickness(0, 8, 0, 8);
        return row;
    }

    /// <summary>
    /// Capture is cancelled only on a real tab change. The constructor's SelectTab(0) runs with
    /// _tab already 0, so it neither cancels nor calls the account section's OnHidden.
    /// </summary>
    private void SelectTab(int tab)
    {
        // A capture in progress does not survive changing tabs; leaving it armed
        // would let a stray chord rebind a mode the user is no longer looking at.
        if (tab != _tab) _capture.Cancel();
        // Leaving the Account tab tells the account section it is hidden.
        if (_tab == 2 && tab != 2) _account.OnHidden();
        _tab = tab;
        _tabs.Paint(tab);
        // Any index other than 0 or 1 shows the Account tab. The indices must stay in step with
        // the order of the _tabs.Add calls and with the checks for tab 2.
        _body.Content = tab switch { 0 => _dictationTab, 1 => _generalTab, _ => _accountTab };
        // OnShown is called only after the account view has become the body content, so it runs
        // while the view is actually displayed.
        if (tab == 2) _account.OnShown();
        Render();
    }

    /// <summary>The hub shows this section each time it is revealed. The account
    /// section is only told it is shown while the Account tab is the one selected.</summary>
    public void OnShown()
    {
        // Repaints from the live settings and startup state, because these may have changed while
        // the section was hidden.
        Render();
        if (_tab == 2) _account.OnShown();
    }

    public void OnHidden()
    {
        // Nothing stays armed while the section is hidden, so keys pressed elsewhere cannot rebind
        // a shortcut.
        _capture.Cancel();
        // The account section is told it is hidden whichever tab is selected. Telling it twice is
        // possible if the Account tab was already left.
        _account.OnHidden();
    }

    public void Dispose()
    {
        _capture.Cancel();
        _account.Dispose();
    }

    // ── Test hooks ──
    internal bool CaptureArmedForTesting => _capture.IsCapturing;
    internal void BeginCaptureForTesting()
    {
        // Switches to Dictation first so the rows being captured are the ones on screen. The
        // capture then targets the current mode.
        SelectTab(0);
        BeginCaptureFor(_getSettings().RecordingMode);
    }

    /// <summary>The account tab's content.</summary>
    internal AccountSectionView AccountForTesting => _account;

    internal void SelectAccountTabForTesting() => SelectTab(2);
    public void Render()
    {
        var s = _getSettings();
        var holdActive = s.RecordingMode == RecordingMode.Hold;

        // Walk each chord out with its modifiers as keycaps and its key as the wider
        // confirming cap, matching the design presets. Let the core build the
        // strings rather than guessing modifier precedence here.
        var (holdMods, holdKey) = ChordParts(RecordingMode.Hold, s);
        var (toggleMods, toggleKey) = ChordParts(RecordingMode.Toggle, s);

        _holdRow.Render(holdActive, holdMods, holdKey, _capturingMode == RecordingMode.Hold);
        _toggleRow.Render(!holdActive, toggleMods, toggleKey, _capturingMode == RecordingMode.Toggle);
        _nearCursorCard.Set(s.HudPlacement == HudPlacement.NearCursor);
        _bottomCenterCard.Set(s.HudPlacement == HudPlacement.BottomCenter);
        // The switch reflects the real startup entry, not a stored setting. After a failed
        // SetEnabled, Render snaps the switch back to whatever the entry actually is.
        _startupSwitch.Set(_launchAtLogin.IsEnabled);
        // Version and update status are recomputed on every render. UpdateStatus may construct an
        // UpdateManager each time.
        _versionValue.Text = AppVersion;
        (_updatesValue.Text, _updatesValue.Foreground) = UpdateStatus(_env);

        // Do not wipe the chord note while a capture is in progress: the capture
        // control may just have painted a message into it.
        if (!_capture.IsCapturing) _chordNote.Text = "";
    }

    /// <summary>Split a chord into its modifier names and its (non-modifier) key, for
    /// the design's keycaps. A hold chord that is a bare sided modifier shows that
    /// modifier as its key; a hold chord without a key has no key cap.</summary>
    private static (IReadOnlyList<string> Mods, string? Key) ChordParts(RecordingMode mode, AppSettings s)
    {
        if (mode == RecordingMode.Toggle)
        {
            var chord = HotkeyChord.Parts(s.HotkeyModifiers, s.HotkeyVirtualKey);
            // The last part is taken as the key and the rest as modifiers. For example, parts of
            // Ctrl, Shift, Space give mods Ctrl and Shift with key Space. This assumes Parts
            // returns at least one element.
            return (chord.Take(chord.Count - 1).ToList(), chord[^1]);
        }

        var holdModifiers = s.HoldHotkeyModifiers;
        var holdVk = s.HoldHotkeyVirtualKey;
        // The modifier key itself, for hold-Ctrl push to talk.
        if (holdModifiers == 0 && HotkeyChord.IsSidedModifierKey(holdVk))
            return (Array.Empty<string>(), HotkeyChord.SidedModifierName(holdVk));
        var holdChord = HotkeyChord.HoldParts(holdModifiers, holdVk);
        // A hold virtual key of 0 means a chord made only of modifiers. Every part is then a
        // modifier cap and no key cap is drawn.
        return holdVk == 0
            ? (holdChord, null)
            : (holdChord.Take(holdChord.Count - 1).ToList(), holdChord[^1]);
    }

    /// <summary>
    /// Selecting a mode cancels any capture in progress, so its "Press a chord…"
    /// state is not left stranded.
    /// </summary>
    private void SelectMode(RecordingMode mode)
    {
        // A capture is only cancelled when one is running, so a plain mode click does not fire
        // Ended and trigger an extra render.
        if (_capture.IsCapturing) _capture.Cancel();
        Apply(_getSettings() with { RecordingMode = mode });
    }

    /// <summary>
    /// Clicking a HOTKEY row switches to that mode first: "click Hold, press keys"
    /// must set push-to-talk's chord, not silently rebind the toggle you were using.
    /// </summary>
    private void BeginCaptureFor(RecordingMode mode)
    {
        // The old capture is cancelled before _capturingMode is set. If cancelling raises Ended,
        // that handler clears _capturingMode, so doing it later would wipe the new value.
        if (_capture.IsCapturing) _capture.Cancel();
        // This order is needed. The mode must be applied before _capture.Begin, because the
        // Captured handler and the hold predicate given to the capture control both read
        // RecordingMode from the settings. If the order were reversed, the chord could be written
        // to the other mode's fields.
        Apply(_getSettings() with { RecordingMode = mode });
        // Set before Render so the clicked row paints its "Press a chord…" pill instead of its
        // keycaps.
        _capturingMode = mode;
        Render();
        _capture.Begin();
    }

    private void SetLaunchAtLogin(bool enabled)
    {
        // The switch never flips itself. Render reads IsEnabled afterwards, so on failure the
        // switch shows the unchanged state.
        try { _launchAtLogin.SetEnabled(enabled); }
        catch (Exception e)
        {
            // Render first, as it clears the chord note. The failure is then written into the
            // chord note. Amber sets it apart from capture errors, which use Rec.
            Render();
            _chordNote.Foreground = Brushes.Amber;
            _chordNote.Text = "Could not change the startup entry: " + e.Message;
            return;
        }
        Render();
    }

    private void Apply(AppSettings next)
    {
        // Settings are replaced whole through a `with` copy, and Render then repaints every
        // control from the result.
        _applySettings(next);
        Render();
    }

    /// <summary>The assembly version in three parts, or "dev" when it has none.</summary>
    private static string AppVersion =>
        typeof(SettingsSectionView).Assembly.GetName().Version?.ToString(3) ?? "dev";

    /// <summary>
    /// Whether this install can receive updates: an update feed configured plus
    /// Velopack's IsInstalled check. Loose, unpackaged files report "Updates off".
    /// </summary>
    private static (string Text, System.Windows.Media.Brush Color) UpdateStatus(
        Selbebex.Core.Config.AppEnvironment env)
    {
        try
        {
            // An empty feed URL skips constructing the UpdateManager. "Up to date" only reflects
            // that updates are possible; no update check is made here.
            if (env.UpdateFeedUrl.Length > 0
                && new Velopack.UpdateManager(env.UpdateFeedUrl).IsInstalled)
                return ("Up to date", Brushes.Green);
        }
        catch { /* The status below stands. */ }
        return ("Updates off", Brushes.Tx3);
    }

    // ── Helpers ──
    private static TextBlock Label(string text)
    {
        // Section labels are shown in upper case, so pass them in normal case.
        var label = Chrome.Text(text.ToUpperInvariant(), Brushes.Tx3, 10, FontWeights.SemiBold);
        label.Margin = new Thickness(0, 0, 0, 8);
        return label;
    }

    private static TextBlock Hint(string text)
    {
        var hint = Chrome.Text(text, Brushes.Tx2, 12);
        hint.Margin = new Thickness(0, 8, 0, 0);
        return hint;
    }

    /// <summary>A label that takes the spare width on the left and a control pinned
    /// hard right.</summary>
    private static Grid TwoColumn(UIElement left, UIElement right)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    // ── Small controls Chrome does not provide ──

    /// <summary>
    /// One activation-mode preset. It shows the chord as keycaps and, when asked to
    /// capture, swaps in the "Press a chord…" pill.
    /// </summary>
    private sealed class ActivationRow
    {
        public FrameworkElement Root { get; }
        private readonly Radio _radio;
        private readonly TextBlock _name;
        private readonly StackPanel _keycaps;
        private readonly Border _keycapArea;
        private readonly Border _pressPill;

        public ActivationRow(string name, Action onSelect, Action onCapture)
        {
            _radio = new Radio();
            _name = Chrome.Text(name, Brushes.Tx1, 13, FontWeights.SemiBold);
            _name.VerticalAlignment = VerticalAlignment.Center;
            _name.Margin = new Thickness(8, 0, 0, 0);

            _keycaps = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _keycapArea = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Change shortcut",
                VerticalAlignment = VerticalAlignment.Center,
                Child = _keycaps,
            };
            _keycapArea.MouseLeftButtonUp += (_, e) =>
            {
                // Marking the event handled keeps it from bubbling up to the row's own
                // MouseLeftButtonUp. That handler calls onSelect, which cancels any capture in
                // progress and would drop the capture that was just begun.
                e.Handled = true;
                onCapture();
            };
            var pressText = Chrome.Mono("Press a chord…", Brushes.Accent);
            _pressPill = new Border
            {
                Padding = new Thickness(8, 4, 8, 4),
                Background = Brushes.Card,
                BorderBrush = Brushes.Accent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Child = pressText,
            };
            var chordPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            chordPanel.Children.Add(_keycapArea);
            chordPanel.Children.Add(_pressPill);

            var line = new Grid();
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _radio.Root.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_radio.Root, 0);
            Grid.SetColumn(_name, 1);
            Grid.SetColumn(chordPanel, 2);
            line.Children.Add(_radio.Root);
            line.Children.Add(_name);
            line.Children.Add(chordPanel);

            var row = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(0, 8, 0, 8),
                Child = line,
            };
            row.MouseLeftButtonUp += (_, _) => onSelect();
            Root = row;
        }

        public void Render(bool selected, IReadOnlyList<string> mods, string? key, bool capturing)
        {
            _radio.Set(selected);
            _name.Foreground = selected ? Brushes.Tx0 : Brushes.Tx1;
            _pressPill.Visibility = capturing ? Visibility.Visible : Visibility.Collapsed;
            _keycapArea.Visibility = capturing ? Visibility.Collapsed : Visibility.Visible;
            // While capturing, the keycaps are hidden and left as they were, and they are rebuilt
            // once the capture ends.
            if (capturing) return;

            // The keycaps are rebuilt from scratch on each render, so an earlier chord never
            // leaves stale caps behind.
            _keycaps.Children.Clear();
            for (var i = 0; i < mods.Count; i++)
            {
                var cap = KeyCapChip(mods[i], selected);
                // Only caps after the first get the 2-pixel gap, so the row lines up flush on the
                // left.
                if (i > 0) cap.Margin = new Thickness(2, 0, 0, 0);
                _keycaps.Children.Add(cap);
            }
            if (key is not null)
            {
                // The "+" appears only between modifiers and a key. A bare key or a bare sided
                // modifier shows as a single cap.
                if (mods.Count > 0)
                {
                    var plus = Chrome.Text("+", Brushes.Tx2, 13, FontWeights.Medium);
                    plus.VerticalAlignment = VerticalAlignment.Center;
                    plus.Margin = new Thickness(4, 0, 4, 0);
                    _keycaps.Children.Add(plus);
                }
                // Labels longer than two characters get the 56-wide cap, so "Space" is wide while
                // "K" or "F5" keeps the 28-wide minimum.
                _keycaps.Children.Add(KeyCapChip(key, selected, wide: key.Length > 2));
            }
        }

        private static Border KeyCapChip(string label, bool selected, bool wide = false)
        {
            var text = Chrome.Mono(label, selected ? Brushes.Violet : Brushes.Tx0);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
            return new Border
            {
                MinWidth = wide ? 56 : 28,
                MinHeight = 28,
                Padding = new Thickness(8, 0, 8, 0),
                Background = Brushes.Card,
                BorderBrush = selected ? Brushes.Accent : Brushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = text,
            };
        }
    }

    /// <summary>
    /// The design's stroke radio dot: a ring that takes the accent and shows a
    /// filled dot when selected.
    /// </summary>
    private sealed class Radio
    {
        public FrameworkElement Root { get; }
        private readonly System.Windows.Shapes.Ellipse _ring;
        private readonly System.Windows.Shapes.Ellipse _dot;

        public Radio()
        {
            _ring = new System.Windows.Shapes.Ellipse { Width = 16, Height = 16, StrokeThickness = 1.5, Stroke = Brushes.Line2,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = Brushes.Accent,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed };
            var host = new Grid { Width = 16, Height = 16 };
            host.Children.Add(_ring);
            host.Children.Add(_dot);
            Root = host;
        }

        public void Set(bool selected)
        {
            _ring.Stroke = selected ? Brushes.Accent : Brushes.Line2;
            _dot.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The design's HUD placement preset: a dark mock of the screen with one tiny
    /// pill and faint text lines, plus a radio and a label under it.
    /// </summary>
    private sealed class HudPlacementCard
    {
        public FrameworkElement Root => _card;
        private readonly Border _card;
        private readonly Radio _radio = new();
        private readonly TextBlock _label;

        public HudPlacementCard(HudPlacement placement, string label, Action onPick)
        {
            _label = Chrome.Text(label, Brushes.Tx1, 13, FontWeights.SemiBold);
            _label.VerticalAlignment = VerticalAlignment.Center;
            _label.Margin = new Thickness(6, 0, 0, 0);
            _radio.Root.VerticalAlignment = VerticalAlignment.Center;
            var caption = new StackPanel { Orientation = Orientation.Horizontal };
            caption.Children.Add(_radio.Root);
            caption.Children.Add(_label);
            var stack = new StackPanel();
            var thumb = HudThumbnail(placement);
            thumb.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(thumb);
            stack.Children.Add(caption);
            _card = new Border
            {
                Padding = new Thickness(6),
                CornerRadius = new CornerRadius(14),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(1.5),
                Child = stack,
            };
            _card.MouseLeftButtonUp += (_, _) => onPick();
            // The initial paint sets the background and border brushes, which the initializer does
            // not. Render then selects the right card.
            Set(false);
        }

        public void Set(bool selected)
        {
            _radio.Set(selected);
            _card.Background = selected ? Brushes.CardActive : Brushes.Field;
            _card.BorderBrush = selected ? Brushes.Accent : Brushes.Line;
            _label.Foreground = selected ? Brushes.Tx0 : Brushes.Tx1;
        }

        /// <summary>
        /// A dark mock of the screen with one placed pill and faint text lines.
        /// </summary>
        private static FrameworkElement HudThumbnail(HudPlacement placement)
        {
            // The text lines need 12 + 3×4 + 3×7 = 45 pixels in a 42-pixel screen. ClipToBounds
            // cuts off the overflow rather than letting it grow the card.
            var screen = new Grid { Height = 42, ClipToBounds = true };
            var lines = new StackPanel { Margin = new Thickness(12) };
            lines.Children.Add(TextLine(1.0));
            lines.Children.Add(TextLine(1.0));
            lines.Children.Add(TextLine(0.6));
            screen.Children.Add(lines);

            if (placement == HudPlacement.NearCursor)
            {
                // The talk cursor: a cyan caret line with the pill floating just
                // above and to the right of it, at fixed points in the mini screen.
                var cursor = new Border
                {
                    Width = 1.5,
                    Height = 13,
                    Background = Brushes.Cyan,
                    CornerRadius = new CornerRadius(1),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(58.96, 20, 0, 0),
                };
                var pill = MiniPill();
                pill.HorizontalAlignment = HorizontalAlignment.Left;
                pill.VerticalAlignment = VerticalAlignment.Top;
                // The pill starts about 8 pixels right of the caret at x 58.96, and 6 pixels above
                // the caret's top at y 20, so it reads as floating up and to the right.
                pill.Margin = new Thickness(67, 14, 0, 0);
                screen.Children.Add(cursor);
                screen.Children.Add(pill);
                return screen;
            }

            var miniPill = MiniPill();
            miniPill.HorizontalAlignment = HorizontalAlignment.Center;
            miniPill.VerticalAlignment = VerticalAlignment.Bottom;
            // The bottom-center pill is aligned rather than placed at fixed points, so it stays
            // centered at any card width.
            miniPill.Margin = new Thickness(0, 0, 0, 6);
            screen.Children.Add(miniPill);
            return screen;
        }

        private static FrameworkElement TextLine(double fraction) => new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = Brushes.Line2,
            Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 110 * fraction,
            Margin = new Thickness(0, 0, 0, 7),
        };

        private static Border MiniPill()
        {
            // A few meter bars, dark so it reads as "the pill".
            var bars = new StackPanel { Orientation = Orientation.Horizontal };
            int[] heights = { 5, 9, 13, 7, 4 };
            for (var i = 0; i < heights.Length; i++)
                bars.Children.Add(new Border
                {
                    Width = 2.5,
                    Height = heights[i],
                    CornerRadius = new CornerRadius(1),
                    Background = Brushes.OnAccent,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(i == 0 ? 0 : 2, 0, 0, 0),
                });
            return new Border
            {
                Padding = new Thickness(8, 6, 8, 6),
                CornerRadius = new CornerRadius(16),
                Background = Brushes.HudFill,
                BorderBrush = Brushes.HudBorder,
                BorderThickness = new Thickness(1),
                Child = bars,
            };
        }
    }

    /// <summary>
    /// A switch: a pill with a circular knob that moves to the right edge and takes
    /// the accent fill when on. Controlled, not self-toggling: the switch reports
    /// the click and repaints only when Set is called.
    /// </summary>
    private sealed class SwitchControl
    {
        public FrameworkElement Root => _track;
        public event Action<bool>? Toggled;
        private readonly Border _track;
        private readonly System.Windows.Shapes.Ellipse _thumb;
        private bool _on;

        public SwitchControl()
        {
            _thumb = new System.Windows.Shapes.Ellipse
            {
                Width = 16,
                Height = 16,
                Fill = Brushes.OnAccent,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(2, 0, 0, 0),
            };
            _track = new Border
            {
                Width = 36,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                Background = Brushes.SegTrack,
                BorderBrush = Brushes.Line2,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = _thumb,
            };
            // The event reports the requested state, the opposite of the last Set value. The
            // switch repaints only when Set is called again.
            _track.MouseLeftButtonUp += (_, _) => Toggled?.Invoke(!_on);
        }

        public void Set(bool on)
        {
            _on = on;
            _track.Background = on ? Brushes.Accent : Brushes.SegTrack;
            _track.BorderBrush = on ? Brushes.Accent : Brushes.Line2;
            _thumb.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            // The 2-pixel margin mirrors between sides, centring the 16-wide knob inside the
            // 20-tall track.
            _thumb.Margin = on ? new Thickness(0, 0, 2, 0) : new Thickness(2, 0, 0, 0);
        }
    }

    /// <summary>
    /// A pill of choices, the design's segmented control: a pill track holds text
    /// segments, and the chosen one lifts into the active segment.
    /// </summary>
    private sealed class SettingsSegment
    {
        public Border Root { get; }
        private readonly StackPanel _strip = new() { Orientation = Orientation.Horizontal };
        private readonly Grid _gridHost = new();
        private readonly List<Border> _chips = new();
        private readonly List<TextBlock> _labels = new();
        private readonly List<TextBlock?> _icons = new();
        private readonly bool _accentActive;
        private readonly bool _fill;

        public SettingsSegment(bool accentActive = false, bool fill = false)
        {
            _accentActive = accentActive;
            _fill = fill;
            Root = new Border
            {
                Background = Brushes.SegTrack,
                BorderBrush = Brushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(4),
                HorizontalAlignment = fill ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
                Child = fill ? _gridHost : _strip,
            };
        }

        public void Add(string label, Action onPick, string? glyph = null)
        {
            var text = Chrome.Text(label, Brushes.Tx1, 13);
            text.VerticalAlignment = VerticalAlignment.Center;
            text.HorizontalAlignment = HorizontalAlignment.Center;
            // A leading symbol glyph, painted in the same ink as the label so the
            // pair selects as one.
            TextBlock? icon = null;
            UIElement chipContent = text;
            if (glyph is not null)
            {
                icon = Chrome.Glyph(glyph, Brushes.Tx1, 13);
                icon.Opacity = 0.85;
                icon.Margin = new Thickness(0, 0, 6, 0);
                var pair = new StackPanel { Orientation = Orientation.Horizontal };
                pair.HorizontalAlignment = HorizontalAlignment.Center;
                pair.VerticalAlignment = VerticalAlignment.Center;
                pair.Children.Add(icon);
                pair.Children.Add(text);
                chipContent = pair;
            }
            var chip = new Border
            {
                Height = 30,
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(14, 0, 14, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = chipContent,
            };
            chip.MouseLeftButtonUp += (_, _) => onPick();
            _chips.Add(chip);
            _labels.Add(text);
            _icons.Add(icon);
            if (_fill)
            {
                chip.HorizontalAlignment = HorizontalAlignment.Stretch;
                _gridHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Each new chip gets its own star column at the next index, so in fill mode all
                // chips share the width equally.
                Grid.SetColumn(chip, _gridHost.ColumnDefinitions.Count - 1);
                _gridHost.Children.Add(chip);
            }
            else
            {
                _strip.Children.Add(chip);
            }
        }

        public void Paint(int selected)
        {
            for (var i = 0; i < _chips.Count; i++)
            {
                var active = i == selected;
                // The accent fill is used only when accentActive is set. Otherwise the chosen chip
                // lifts onto CardActive with Tx0 ink.
                _chips[i].Background = !active ? System.Windows.Media.Brushes.Transparent :
                    (_accentActive ? Brushes.Accent : Brushes.CardActive);
                var ink = active ? (_accentActive ? Brushes.OnAccent : Brushes.Tx0) : Brushes.Tx1;
                _labels[i].Foreground = ink;
                _labels[i].FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
                // The icon takes the same ink as its label, so a chip's glyph and text always
                // change colour together.
                if (_icons[i] is { } icon) icon.Foreground = ink;
            }
        }
    }
}
