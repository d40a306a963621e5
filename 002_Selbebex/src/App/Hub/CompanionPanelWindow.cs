using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Selbebex.App.DesignSystem;
using Selbebex.Core.Account;
using Selbebex.Core.Api;
using Selbebex.Core.Auth;
using Selbebex.Core.Config;
using Selbebex.Core.Flow;
using Selbebex.Core.Hud;
using Selbebex.Core.Settings;
using Selbebex.Core.Startup;
using Selbebex.Core.Ui;
using Selbebex.Core.Vocabulary;
using Selbebex.App.Audio;

namespace Selbebex.App.Hub;

// The Hub is one transparent window. Its right column holds the Overview card, or the
// sign-in or onboarding card in its place. The left column holds the detail card for
// the open section. A menu layer sits on top of both.
sealed class CompanionPanelWindow : Window
{
    private readonly Func<bool> _isSignedIn;
    private readonly Func<AppSettings> _getSettings;
    private readonly Action<AppSettings> _applySettings;
    private readonly Selbebex.Core.Account.AccountStateStore _account;
    private readonly OverviewPanelView _overview;
    private readonly SignInCardView _signIn;
    private readonly OnboardingCardView _onboarding;
    private readonly PanelDetailView _detail;
    private readonly Dictionary<HubSection, IHubSection> _sections;
    private readonly FrameworkElement _cards;
    private readonly FrameworkElement _overviewCard;
    private readonly FrameworkElement _signInCard;
    private readonly FrameworkElement _onboardingCard;
    private PanelPhase _phase = PanelPhase.Overview;
    private readonly Canvas _menuLayer = new();
    private readonly Grid _layerHost = new();
    private FrameworkElement? _openMenuOwner;
    private HubSection? _openDetail;
    private const double VisualWidth = 360 + 372; // both card columns

    public bool DismissOnDeactivate { get; set; } = true;
    private bool _dismissBeforeSuppression = true;

    /// <summary>Set when the user asks to see the first run again. Cleared when onboarding
    /// completes, when the panel is dismissed, or when the panel leaves the onboarding phase.</summary>
    private bool _forceOnboarding;
    private bool _dismissSuppressed;

    public event Action? SignedIn;

    public CompanionPanelWindow(
        AccountStateStore account, BillingClient billing, VocabularyStore vocab,
        Func<bool> isSignedIn, SupabaseAuthService? auth,
        Func<AppSettings> getSettings, Action<AppSettings> applySettings,
        AppEnvironment env, Func<bool> hotkeyRegistered,
        Action onQuit, Func<int, int, bool> rebindHotkey,
        ILaunchAtLogin launchAtLogin,
        WasapiTakeRecorder recorder, HudStateMachine hud,
        OnboardingDemoClient onboardingDemo, Func<FlowPhase> coordinatorPhase,
        Action onSignOut, Action<string> log,
        Action? hotkeyCaptureSuspend = null, Action? hotkeyCaptureResume = null,
        Func<int, int, bool>? rebindHold = null,
        Func<Task>? onDeleteAccount = null,
        GiftRedeemer? gift = null)
    {
        _isSignedIn = isSignedIn;
        _getSettings = getSettings;
        _applySettings = applySettings;
        _account = account;

        var signedIn = auth is not null;

        _sections = new Dictionary<HubSection, IHubSection>
        {
            [HubSection.Vocabulary] = new VocabularySectionView(vocab),
            [HubSection.Languages] = new LanguagesSectionView(getSettings, applySettings),
            [HubSection.Plan] = new PlanSectionView(account, billing, log),
            [HubSection.Settings] = new SettingsSectionView(
                getSettings, applySettings, rebindHotkey, launchAtLogin, env,
                showFirstRunAgain: ShowFirstRunAgain,
                account: account, isSignedIn: isSignedIn,
                authAvailable: signedIn, onSignIn: () => RenderPhase(), onSignOut: onSignOut,
                gift: gift ?? new GiftRedeemer(
                    (code, ct) => billing.RedeemGiftAsync(code, ct),
                    () => account.RefreshAsync(),
                    log),
                log: log,
                hotkeyCaptureSuspend: hotkeyCaptureSuspend,
                hotkeyCaptureResume: hotkeyCaptureResume,
                rebindHold: rebindHold,
                onDeleteAccount: onDeleteAccount),
        };

        _overview = new OverviewPanelView(getSettings, applySettings, account, vocab, isSignedIn,
            hotkeyRegistered, OpenDetail, RenderPhase, onQuit,
            openMenu: (owner, rows) => OpenMenu(owner, rows),
            closeMenu: CloseMenu);

        _signIn = new SignInCardView(auth, getSettings, applySettings, () =>
        {
            RenderPhase();
            SignedIn?.Invoke();
        });

        _onboarding = new OnboardingCardView(getSettings, applySettings,
            recorder, hud, onboardingDemo, coordinatorPhase,
            rebindHotkey, hotkeyRegistered(), () => { },
            log: log, hotkeyCaptureSuspend: hotkeyCaptureSuspend, hotkeyCaptureResume: hotkeyCaptureResume,
            rebindHold: rebindHold);
        // Clearing the force flag before RenderPhase lets the completed settings decide the phase;
        // otherwise the flag would keep onboarding on screen.
        _onboarding.Completed += () => { _forceOnboarding = false; RenderPhase(); };

        // While a sign-in code is pending, the panel stays open when focus leaves it,
        // so the user can fetch the code from elsewhere.
        _signIn.PendingCodeChanged += ApplyDismissOverride;

        _detail = new PanelDetailView();

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        // 812: both card columns plus the 40px margin on each side.
        SizeToContent = SizeToContent.Height;
        Width = 360 + 372 + 80;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Title = "Selbebex";

        var overview = new Border { Padding = new Thickness(14), Child = _overview.Root };
        _overviewCard = PanelChrome.Card(overview);
        _overviewCard.Width = 360;
        // The detail card is capped at the overview card's height, so it cannot grow
        // the window past the card beside it.
        _detail.Root.SetBinding(MaxHeightProperty, new System.Windows.Data.Binding("ActualHeight")
        {
            Source = _overviewCard,
        });

        var signInInner = new Border { Padding = new Thickness(28), Child = _signIn.Root };
        _signInCard = PanelChrome.Card(signInInner);
        _signInCard.Width = 360;
        _signInCard.Visibility = Visibility.Collapsed;

        var onboardingInner = new Border { Padding = new Thickness(28), Child = _onboarding.Root };
        _onboardingCard = PanelChrome.Card(onboardingInner);
        _onboardingCard.Width = 360;
        _onboardingCard.Visibility = Visibility.Collapsed;

        // Overview, sign-in and onboarding share one column; only one of them is visible
        // at a time.
        var layer = new Grid();
        layer.Children.Add(_overviewCard);
        layer.Children.Add(_signInCard);
        layer.Children.Add(_onboardingCard);

        // Two columns: the detail card (372) on the left, the card layer (360) on the right.
        var cards = new Grid();
        cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(372) });
        cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        Grid.SetColumn(_detail.Root, 0);
        Grid.SetColumn(layer, 1);
        cards.Children.Add(_detail.Root);
        cards.Children.Add(layer);
        _cards = cards;

        // Menu layer: transparent and on top of every card. It holds children only while
        // a menu is open, so a click that does not land on a menu reaches the card
        // underneath. One window-level home for menus, so a menu from either column is
        // never covered by the other card.
        _layerHost.Children.Add(new Border() { Margin = new Thickness(40), Child = cards });
        _layerHost.Children.Add(_menuLayer);
        Content = _layerHost;

        PreviewMouseDown += OnPreviewMouseDown;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Dismiss(); };
        // ApplyDismissOverride may have switched this property off, which keeps the panel open
        // while a sign-in code is pending.
        Deactivated += (_, _) => { if (DismissOnDeactivate) Dismiss(); };
        SizeChanged += (_, _) => Reposition();
    }

    public void Present()
    {
        RenderPhase();
        Show();
        Reposition();
        Activate();
        // Focus is set after Activate, so the code entry receives it inside an active window.
        if (_phase == PanelPhase.SignIn) _signIn.FocusCodeEntry();
        // The account refresh is fire-and-forget and only runs when signed in; the panel shows at
        // once with cached state.
        if (_isSignedIn()) _ = _account.RefreshAsync();
    }

    /// <summary>Called when the user signs in or out while the panel is open. Decides
    /// whether we are now at sign-in or onboarding or the overview, and re-renders
    /// accordingly.</summary>
    public void SyncAuth()
    {
        RenderPhase();
        // An open detail section that no longer resolves for the current sign-in state
        // is closed.
        if (HubNavigation.Resolve(_openDetail, _isSignedIn()) != _openDetail) CloseDetail();
    }

    public void SyncSettings() => _overview.Render();

    public void Dismiss()
    {
        _forceOnboarding = false;
        _onboarding.OnHide();
        _signIn.OnHide();
        CloseDetail();
        CloseMenu();
        Hide();
    }

    private void ShowFirstRunAgain()
    {
        _applySettings(_getSettings() with { OnboardingStep = OnboardingStep.Mic });
        _forceOnboarding = true;
        RenderPhase();
    }

    internal void ShowFirstRunAgainForTesting() => ShowFirstRunAgain();
    internal PanelPhase PhaseForTesting => _phase;
    internal double DetailCardWidthForTesting => _detail.Root.Width;
    internal OnboardingCardView OnboardingForTesting => _onboarding;
    internal SettingsSectionView SettingsSectionForTesting => (SettingsSectionView)_sections[HubSection.Settings];
    internal OverviewPanelView OverviewForTesting => _overview;
    internal SignInCardView SignInForTesting => _signIn;
    internal bool DetailHeaderHasCloseForTesting => _detail.HeaderContainsGlyphForTesting("×");
    internal IHubSection? DetailShownForTesting => _detail.ShownForTesting;
    internal double OpacityForTesting => _detail.OpacityForTesting;

    public bool TryHandleOnboardingHotkey() =>
        _phase == PanelPhase.Onboarding && _onboarding.TryHandleHotkey();

    private void RenderPhase()
    {
        var phase = OnboardingFlow.Phase(_isSignedIn(), _getSettings().OnboardingCompleted);
        // A forced first-run never overrides sign-in: a signed-out user still sees the sign-in
        // card even after asking for onboarding again.
        _phase = _forceOnboarding && phase != PanelPhase.SignIn ? PanelPhase.Onboarding : phase;
        // Leaving onboarding by any route drops the force flag, so a later sign-in or settings
        // change does not bring the first run back.
        if (_phase != PanelPhase.Onboarding) _forceOnboarding = false;
        // Runs after _phase is set, because the policy reads the new phase together with the
        // pending sign-in code.
        ApplyDismissOverride();

        _overviewCard.Visibility = _phase == PanelPhase.Overview ? Visibility.Visible : Visibility.Collapsed;
        _signInCard.Visibility = _phase == PanelPhase.SignIn ? Visibility.Visible : Visibility.Collapsed;
        _onboardingCard.Visibility = _phase == PanelPhase.Onboarding ? Visibility.Visible : Visibility.Collapsed;

        // The detail card only lives beside the Overview; any other phase closes it so it cannot
        // sit next to the sign-in or onboarding card.
        if (_phase == PanelPhase.Overview) _overview.Render();
        else CloseDetail();

        if (_phase == PanelPhase.SignIn) _signIn.OnShow();
        else _signIn.OnHide();

        if (_phase == PanelPhase.Onboarding) _onboarding.OnShow();
        else _onboarding.OnHide();
    }

    // Turns DismissOnDeactivate off while the policy asks for it, and restores the
    // previous value once it no longer does.
    private void ApplyDismissOverride()
    {
        var suppress = PanelDismissPolicy.SuppressesDismissOnDeactivate(_phase, _signIn.HasPendingCode);
        // Only the change into suppression saves the caller's value. Saving on every call while
        // suppressed would overwrite it with false and lose the original setting.
        if (suppress && !_dismissSuppressed)
        {
            _dismissBeforeSuppression = DismissOnDeactivate;
            DismissOnDeactivate = false;
        }
        else if (!suppress && _dismissSuppressed)
        {
            // This restores the value saved on entry, so a caller that had turned
            // DismissOnDeactivate off before suppression keeps it off afterwards.
            DismissOnDeactivate = _dismissBeforeSuppression;
        }
        _dismissSuppressed = suppress;
    }

    //  Menu layer: open, close, outside click, coordinate math

    /// <summary>Opens a menu under its owner. Opening it again from the same owner closes it.</summary>
    public void OpenMenu(FrameworkElement owner, Func<IReadOnlyList<HubMenuRow>> rows)
    {
        // The owner is compared before CloseMenu, because CloseMenu clears _openMenuOwner.
        var toggle = ReferenceEquals(_openMenuOwner, owner);
        CloseMenu();
        if (toggle) return;

        // The menu is at least 140 wide, so a narrow owner button still gets a readable menu.
        var menu = HubMenu.Build(rows(), Math.Max(owner.ActualWidth, 140), CloseMenu);
        // The position is taken relative to _layerHost, the parent of the menu canvas. The point
        // (0, owner height) is the owner's bottom-left corner, and the menu sits 6 below it.
        var origin = owner.TransformToAncestor(_layerHost)
            .Transform(new System.Windows.Point(0, owner.ActualHeight));
        Canvas.SetLeft(menu, origin.X);
        Canvas.SetTop(menu, origin.Y + 6);
        _menuLayer.Children.Add(menu);
        _openMenuOwner = owner;
        _overview.NoteMenuOpen(owner);
    }

    public void CloseMenu()
    {
        _menuLayer.Children.Clear();
        _openMenuOwner = null;
        // The null check matters because the section views are built before _overview is assigned.
        // A CloseMenu reached during construction would otherwise throw.
        _overview?.NoteMenuOpen(null);
    }

    protected override void OnClosed(EventArgs e)
    {
        _overview.Dispose();
        _signIn.Dispose();
        _onboarding.Dispose();
        foreach (var section in _sections.Values)
            section.Dispose();
        base.OnClosed(e);
    }

    /// <summary>Opens the detail card on a section; asking for the section that is already
    /// open closes it. Only while the Overview is showing, and only for sections that
    /// resolve for the current sign-in state.</summary>
    public void OpenDetail(HubSection desired)
    {
        if (_phase != PanelPhase.Overview) return;
        CloseMenu();
        var section = HubNavigation.Resolve(desired, _isSignedIn());
        // A section that does not resolve for the current sign-in state closes any open detail
        // instead of showing nothing.
        if (section is not { } resolved) { CloseDetail(); return; }

        // Comparison is on the resolved section, so a request that maps to the section already
        // open acts as a toggle.
        if (_openDetail == resolved) { CloseDetail(); return; }

        _openDetail = resolved;
        _detail.Show(_sections[resolved]);
        Reposition();
    }

    public void OpenToneMenu() => _overview.OpenToneMenu();

    private void CloseDetail()
    {
        _openDetail = null;
        _detail.Hide();
        Reposition();
    }

    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        // A click with no element source falls through to Dismiss, the same as a click outside the
        // cards.
        if (source is not null)
        {
            // A click inside the open menu must reach the menu, or its rows die and
            // the outside-click dismissal eats the selection.
            if (IsWithin(source, _menuLayer)) return;

            // The owner gets its own say: clicking the same button a second time is a
            // toggle, not a close-then-reopen.
            if (_openMenuOwner is not null && IsWithin(source, _openMenuOwner))
                return;

            // A click elsewhere on the cards closes only the menu, not the panel; the
            // click still does its own work underneath.
            if (IsWithinCards(source))
            {
                CloseMenu();
                return;
            }
        }
        // A click that reaches this point landed outside the cards, for example in the transparent
        // 40px margin, and closes the whole panel.
        Dismiss();
    }

    private bool IsWithinCards(DependencyObject source) => IsWithin(source, _cards);

    internal static bool IsWithin(DependencyObject source, DependencyObject ancestor)
    {
        for (var node = source; node is not null; node = ParentOf(node))
            if (ReferenceEquals(node, ancestor)) return true;
        return false;
    }

    /// <summary>
    /// Visuals walk the visual tree. Content elements such as text runs have no visual parent and
    /// need the logical or content parent, or the walk would stop early and a click on text inside
    /// a card would count as outside.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject node) => node switch
    {
        Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(node),
        FrameworkContentElement f => f.Parent,
        ContentElement c => ContentOperations.GetParent(c),
        _ => null,
    };

    private void Reposition()
    {
        var work = SystemParameters.WorkArea;
        var (left, top) = PanelAnchor.Place(
            new PanelRect(work.Left, work.Top, work.Width, work.Height),
            VisualWidth, ActualHeight - 80, 18, 40);
        Left = left;
        Top = top;
    }
}
