/*
 * Builds the Account section as one WPF StackPanel and redraws it from scratch on every Render,
 * choosing one of three surfaces: signed-out, delete-confirm, or the normal signed-in view. Render
 * is driven by the store's Changed event, by OnShown and by the delete flow. The gift widgets are
 * built once in the constructor and only re-styled by RenderGift when the redeemer or the text box
 * changes. The flags _confirmingDelete, _deleting and _deleteError are shared by the delete
 * button, the confirm surface and DeleteAsync, and showing or hiding the section clears them.
 */
using Selbebex.App.DesignSystem;
using Brushes = Selbebex.App.DesignSystem.Tokens.Brushes;
using Selbebex.Core;
using Selbebex.Core.Account;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Windows.Documents;

namespace Selbebex.App.Hub;

/// <summary>
/// "Account" hub section: the signed-in identity (email + plan line), a gift-code redeem row,
/// log out, and the destructive "Delete account…" flow — a "Danger Zone" button, then a
/// confirm step that runs the delete callback.
///
/// <para>Signed out: a "Signed out" status row with a Sign in… button when sign-in is
/// available, otherwise a note that this build has no sign-in. Everything renders from
/// <see cref="AccountStateStore"/> and is redone on <see cref="AccountStateStore.Changed"/>.</para>
/// </summary>
internal sealed class AccountSectionView : IHubSection, IDisposable
{
    public string Title => "Account";
    public string Subtitle => "The account this app is signed in to";
    public UIElement Root => _root;

    /// <summary>
    /// Supplies Snapshot and Changed; Render is subscribed here in the constructor and unsubscribed
    /// in Dispose.
    /// </summary>
    private readonly AccountStateStore _store;
    /// <summary>
    /// Queried on every Render and in IdentityRow rather than cached, so signed-in state comes from
    /// the caller, not from the snapshot.
    /// </summary>
    private readonly Func<bool> _isSignedIn;
    private readonly System.Action _onSignIn;
    private readonly System.Action _onSignOut;
    private readonly GiftRedeemer _gift;
    /// <summary>
    /// Optional; when null, BuildNormal omits the Danger Zone block and DeleteAsync returns at
    /// once.
    /// </summary>
    private readonly Func<Task>? _onDeleteAccount;
    private readonly StackPanel _root = new();
    // Whether a sign-in flow is available in this build; without it the signed-out body
    // shows a note instead of the Sign in… button.
    private readonly bool _authAvailable;
    /// <summary>
    /// Makes Render show the confirm surface instead of the normal view; set by OnDeleteTapped and
    /// cleared by Keep account, OnShown and OnHidden.
    /// </summary>
    private bool _confirmingDelete;
    /// <summary>
    /// Blocks a second DeleteAsync while one is awaiting and dims the confirm button. It is reset
    /// only on failure or by OnShown/OnHidden, so after a successful delete it stays true.
    /// </summary>
    private bool _deleting;
    /// <summary>
    /// Non-null only after a failed delete; BuildDeleteConfirm shows it above the confirm button.
    /// </summary>
    private string? _deleteError;
    /// <summary>
    /// Built once and re-added to _root by each BuildNormal, so the same TextBox instance and its
    /// typed text survive every Clear and rebuild.
    /// </summary>
    private readonly StackPanel _giftBlock;
    private readonly TextBox _code;
    private readonly Button _redeem;
    private readonly TextBlock _giftPlaceholder;
    private readonly TextBlock _giftHelper;
    private readonly TextBlock _giftError;
    private readonly TextBlock _giftCardTitle;
    private readonly TextBlock _giftCardLine;
    private readonly FrameworkElement _giftFieldRow;
    private readonly FrameworkElement _giftSuccessCard;

    public AccountSectionView(AccountStateStore store, Func<bool> isSignedIn, bool authAvailable,
        System.Action onSignIn, System.Action onSignOut,
        GiftRedeemer gift, Func<Task>? onDeleteAccount = null)
    {
        _store = store;
        _isSignedIn = isSignedIn;
        _authAvailable = authAvailable;
        _onSignIn = onSignIn;
        _onSignOut = onSignOut;
        _gift = gift;
        _onDeleteAccount = onDeleteAccount;


        _code = Chrome.LightField();
        _giftPlaceholder = Chrome.Text("Enter your gift code", Brushes.Tx2, 13);
        // Lets clicks fall through the overlaid placeholder to the text box under it.
        _giftPlaceholder.IsHitTestVisible = false;
        _giftPlaceholder.Margin = new Thickness(8, 0, 0, 0);
        _giftPlaceholder.VerticalAlignment = VerticalAlignment.Center;
        // The text box and the placeholder share one Grid cell, so the placeholder overlays the
        // empty box; RenderGift collapses it as soon as any text exists.
        var input = new Grid();
        input.Children.Add(_code);
        input.Children.Add(_giftPlaceholder);
        _redeem = Chrome.AccentButton("Redeem");
        _redeem.Margin = new Thickness(8, 0, 0, 0);
        _redeem.VerticalAlignment = VerticalAlignment.Center;
        var fieldRow = new Grid();
        // The star column gives the field all remaining width, and the auto column fits the Redeem
        // button.
        fieldRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fieldRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(input, 0);
        Grid.SetColumn(_redeem, 1);
        fieldRow.Children.Add(input);
        fieldRow.Children.Add(_redeem);
        _giftFieldRow = fieldRow;

        _giftHelper = Chrome.Text("Got a gift code? Enter it to add free Pro time to your account.", Brushes.Tx3, 12);
        _giftHelper.Margin = new Thickness(0, 8, 0, 0);

        _giftError = Chrome.Text("", Brushes.Rec, 13);
        _giftError.Margin = new Thickness(0, 6, 0, 0);
        _giftError.Visibility = Visibility.Collapsed;

        _giftCardTitle = Chrome.Text("", Brushes.Tx0, 13, FontWeights.SemiBold);
        _giftCardLine = Chrome.Text("", Brushes.Tx2, 13);
        var giftCardText = new StackPanel();
        giftCardText.Children.Add(_giftCardTitle);
        giftCardText.Children.Add(_giftCardLine);
        var check = Chrome.Glyph("\uE73E", Brushes.Green, 10);
        check.VerticalAlignment = VerticalAlignment.Top;
        check.Margin = new Thickness(0, 0, 8, 0);
        var giftRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        giftRow.Children.Add(check);
        giftRow.Children.Add(giftCardText);
        // Starts collapsed; RenderGift shows it only for a succeeded redeem that carries a success
        // payload.
        _giftSuccessCard = new Border
        {
            Background = Tokens.Brushes.SuccessBg, BorderBrush = Tokens.Brushes.SuccessBorder,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Visibility = Visibility.Collapsed, Child = giftRow
        };

        var giftLabel = SectionLabel("Gift");
        giftLabel.Margin = new Thickness(0, 18, 0, 8);
        _giftBlock = new StackPanel();
        _giftBlock.Children.Add(giftLabel);
        _giftBlock.Children.Add(_giftFieldRow);
        _giftBlock.Children.Add(_giftHelper);
        _giftBlock.Children.Add(_giftError);
        _giftBlock.Children.Add(_giftSuccessCard);

        // Each edit re-evaluates the Redeem button's enabled state and the placeholder.
        _code.TextChanged += (_, _) => RenderGift();
        // Enter takes the same Redeem path as the button click.
        _code.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Redeem(); };
        _redeem.Click += (_, _) => Redeem();
        _store.Changed += Render;
        _gift.Changed += RenderGift;
        // Initial render so Root has content before the section is first shown.
        Render();
    }

    /// <summary>Always starts from the overview — no stale delete-confirm or gift state —
    /// and refreshes the account snapshot.</summary>
    public void OnShown()
    {
        _confirmingDelete = false;
        _deleting = false;
        _deleteError = null;
        _gift.Reset();
        Render();
        // Fire-and-forget refresh; a new snapshot comes back through Changed, which redraws again.
        _ = _store.RefreshAsync();
    }

    /// <summary>
    /// Only clears state; nothing is redrawn until OnShown renders on the next display.
    /// </summary>
    public void OnHidden()
    {
        _confirmingDelete = false;
        _deleting = false;
        _deleteError = null;
        _gift.Reset();
    }

    public void Dispose()
    {
        _store.Changed -= Render;
        _gift.Changed -= RenderGift;
    }

    // ---- testing seams ------------------------------------------------------

    internal bool ConfirmingDeleteForTesting => _confirmingDelete;
    internal void TapDeleteForTesting() => OnDeleteTapped();
    internal Task ConfirmDeleteForTesting() => DeleteAsync();
    internal GiftState GiftStateForTesting => _gift.State;
    internal bool GiftRowVisibleForTesting => _root.Children.Contains(_giftBlock);
    internal bool GiftSuccessCardVisibleForTesting =>
        _giftSuccessCard.Visibility == Visibility.Visible;
    internal bool GiftFieldRowVisibleForTesting => _giftFieldRow.Visibility == Visibility.Visible;
    internal string GiftSuccessTitleForTesting => _giftCardTitle.Text;
    internal bool RedeemEnabledForTesting => _redeem.IsEnabled;
    /// <summary>
    /// Sets the text and runs RenderGift directly so the button and placeholder state are current
    /// when the call returns.
    /// </summary>
    internal void TypeGiftCodeForTesting(string code) { _code.Text = code; RenderGift(); }
    /// <summary>
    /// Raises the routed Click event, which reaches the handler wired in the constructor and so
    /// calls Redeem.
    /// </summary>
    internal void ClickRedeemForTesting() =>
        _redeem.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

    // ---- render -------------------------------------------------------------

    public void Render()
    {
        // Store events may arrive off the UI thread; the call is queued on the dispatcher and
        // returns at once, and Render runs later.
        if (!_root.Dispatcher.CheckAccess()) { _ = _root.Dispatcher.InvokeAsync(Render); return; }
        // Rebuilding the children drops keyboard focus from the gift field — restore it so a
        // background refresh doesn't steal the caret mid-typing.
        var hadGiftFocus = _code.IsKeyboardFocused;
        // Clear detaches every child, including the reused _giftBlock, before one surface is
        // rebuilt.
        _root.Children.Clear();
        if (!_isSignedIn())
        {
            // Signing out clears the gift outcome, so a later sign-in starts from a blank state.
            _gift.ResetOnSignOut();
            BuildSignedOut();
            return;
        }

        // The confirm step replaces the whole signed-in view, including the gift block.
        if (_confirmingDelete) { BuildDeleteConfirm(); return; }

        BuildNormal();
        // Focus is restored only when the gift block was re-added, with the caret moved to the end
        // of the existing text.
        if (hadGiftFocus && _root.Children.Contains(_giftBlock)) { _code.Focus(); _code.CaretIndex = _code.Text.Length; }
    }

    // ---- surfaces -----------------------------------------------------------

    private void BuildNormal()
    {
        var me = _store.Snapshot;
        _root.Children.Add(SectionLabel("Signed In"));
        _root.Children.Add(IdentityRow(me));

        // ShouldShowGiftRow decides from the snapshot and whether a redeem has succeeded.
        // RenderGift runs before the block is re-added so it shows the current state.
        if (PlanPresenter.ShouldShowGiftRow(_store.Snapshot, _gift.State.Status == GiftStatus.Succeeded))
        {
            RenderGift();
            _root.Children.Add(_giftBlock);
        }

        var sessionLabel = SectionLabel("Session");
        sessionLabel.Margin = new Thickness(0, 18, 0, 8);
        _root.Children.Add(sessionLabel);
        _root.Children.Add(LogoutButton());

        if (_onDeleteAccount != null)
        {
            var dangerLabel = SectionLabel("Danger Zone");
            dangerLabel.Margin = new Thickness(0, 18, 0, 8);
            _root.Children.Add(dangerLabel);
            _root.Children.Add(DeleteButton());
            var note = Chrome.Text("Permanently removes your account and data. You'll confirm on the next step.", Brushes.Tx3, 12);
            note.Margin = new Thickness(0, 8, 0, 0);
            _root.Children.Add(note);
        }
    }

    private void RenderGift()
    {
        // The redeemer may raise Changed off the UI thread, as Render handles too.
        if (!_root.Dispatcher.CheckAccess()) { _ = _root.Dispatcher.InvokeAsync(RenderGift); return; }
        // The button is disabled while redeeming or when the code is blank after trimming. For
        // example, "  " gives trimmed length 0, so the button is disabled, while the untrimmed
        // length 2 still hides the placeholder.
        var redeeming = _gift.State.Status == GiftStatus.Redeeming;
        _redeem.Content = redeeming ? "Redeeming…" : "Redeem";
        _redeem.IsEnabled = !redeeming && _code.Text.Trim().Length > 0;
        _giftPlaceholder.Visibility = _code.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A failure with no message shows an empty error line rather than null text.
        _giftError.Text = _gift.State.Status == GiftStatus.Failed ? _gift.State.Message ?? "" : "";
        _giftError.Visibility = _gift.State.Status == GiftStatus.Failed ? Visibility.Visible : Visibility.Collapsed;

        // Success needs both status Succeeded and a non-null Success payload; anything else takes
        // the else branch and shows the input field again.
        if (_gift.State.Status == GiftStatus.Succeeded && _gift.State.Success is { } ok)
        {
            _giftCardTitle.Text = $"{ok.CampaignName} applied";
            _giftCardLine.Text = GiftCopy.SuccessLine(ok);
            _giftSuccessCard.Visibility = Visibility.Visible;
            _giftFieldRow.Visibility = Visibility.Collapsed;
            _giftHelper.Visibility = Visibility.Collapsed;
            // Overrides the visibility set just above, since an error and the success card never
            // show together.
            _giftError.Visibility = Visibility.Collapsed;
            // Clearing the text raises TextChanged, which re-enters RenderGift; status is still
            // Succeeded and the text is already empty, so the same branch runs and no further
            // event follows.
            _code.Text = "";
        }
        else
        {
            _giftSuccessCard.Visibility = Visibility.Collapsed;
            _giftFieldRow.Visibility = Visibility.Visible;
            _giftHelper.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Sends the untrimmed text and does not await; the outcome returns through _gift.Changed to
    /// RenderGift.
    /// </summary>
    private void Redeem() => _ = _gift.RedeemAsync(_code.Text);

    private void BuildDeleteConfirm()
    {
        var title = Chrome.Text("Delete account?", Brushes.Tx0, 13, FontWeights.SemiBold);
        title.Margin = new Thickness(0, 8, 0, 8);
        _root.Children.Add(title);
        var body = new TextBlock { Foreground = Brushes.Tx2, FontFamily = Tokens.TypeFace.Sans, FontSize = 13, TextWrapping = TextWrapping.Wrap };
        body.Inlines.Add(new Run("This permanently erases your account, history, and saved data on every device. "));
        body.Inlines.Add(new Run("It can't be undone.") { FontWeight = FontWeights.Bold });
        body.Inlines.Add(new Run(" Your subscription will be cancelled, so you won't be charged again."));
        _root.Children.Add(body);

        if (_deleteError != null)
        {
            var err = Chrome.Text(_deleteError, Brushes.Rec, 13);
            err.Margin = new Thickness(0, 8, 0, 0);
            _root.Children.Add(err);
        }

        // While _deleting is set the label reads "Deleting…"; the click runs DeleteAsync without
        // awaiting it.
        var confirm = FullWidthButton(_deleting ? "Deleting…" : "Delete account", Brushes.OnAccent, Brushes.Rec, null, () => _ = DeleteAsync());
        // The confirm control is a Border, so clicks are blocked by turning off hit-testing, and
        // the 0.7 opacity gives the disabled look; DeleteAsync also checks _deleting.
        confirm.IsHitTestVisible = !_deleting;
        confirm.Opacity = _deleting ? 0.7 : 1;
        confirm.Margin = new Thickness(0, 12, 0, 0);
        _root.Children.Add(confirm);

        var keep = Chrome.GhostButton("Keep account");
        keep.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        keep.Margin = new Thickness(0, 8, 0, 0);
        keep.IsEnabled = !_deleting;
        // Returns to the normal signed-in view and drops any earlier error.
        keep.Click += (_, _) => { _confirmingDelete = false; _deleteError = null; Render(); };
        _root.Children.Add(keep);
    }

    private void BuildSignedOut()
    {
        var statusLabel = Chrome.Text("Signed out", Brushes.Tx0, 13);
        _root.Children.Add(Row("Status", statusLabel));

        if (_authAvailable)
        {
            var signIn = Chrome.Cta("Sign in…");
            signIn.HorizontalAlignment = HorizontalAlignment.Left;
            signIn.Margin = new Thickness(0, 18, 0, 0);
            signIn.Click += (_, _) => _onSignIn();
            _root.Children.Add(signIn);
        }
        else
        {
            var note = Chrome.Text("This build runs against the local api with a dev token — there is no sign-in.", Brushes.Tx2, 12);
            note.Margin = new Thickness(0, 18, 0, 0);
            _root.Children.Add(note);
        }
    }

    // ---- pieces --------------------------------------------------------------

    private FrameworkElement IdentityRow(MeSnapshot? s)
    {
        // Shows "—" when signed out, when there is no snapshot, or when the snapshot has no email.
        var email = _isSignedIn() ? (s?.Email ?? "—") : "—";

        // The avatar shows the first character upper-cased if it is a letter or digit, else "?".
        // For example, "x@example" gives "X" and "—" gives "?"; the length check keeps an empty
        // email off the indexer.
        var initial = Chrome.Display(email.Length > 0 && char.IsLetterOrDigit(email[0]) ? email[..1].ToUpperInvariant() : "?", Brushes.OnAccent, 17);
        initial.HorizontalAlignment = HorizontalAlignment.Center;
        initial.VerticalAlignment = VerticalAlignment.Center;
        var avatar = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
            Background = Tokens.Gradients.PermIcon, Child = initial
        };

        var nameText = Chrome.Text(email, Brushes.Tx0, 13, FontWeights.SemiBold);
        // Long emails stay on one line and end in an ellipsis instead of wrapping.
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        nameText.TextWrapping = TextWrapping.NoWrap;
        // The plan line needs both a signed-in caller and a snapshot; otherwise it shows "—".
        var planText = Chrome.Text(_isSignedIn() && s != null ? PlanPresenter.PlanLine(s) : "—", Brushes.Tx2, 13);
        planText.Margin = new Thickness(0, 3, 0, 0);

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(nameText);
        textStack.Children.Add(planText);

        var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(avatar, 0);
        Grid.SetColumn(textStack, 1);
        avatar.VerticalAlignment = VerticalAlignment.Center;
        textStack.Margin = new Thickness(12, 0, 0, 0);
        grid.Children.Add(avatar);
        grid.Children.Add(textStack);
        return grid;
    }

    /// <summary>
    /// Log out only invokes _onSignOut; this view changes surface only when a later Render finds
    /// _isSignedIn false.
    /// </summary>
    private FrameworkElement LogoutButton() => FullWidthButton(
        "Log out", Brushes.Tx1, Brushes.Card, Brushes.Line,
        () => _onSignOut(), glyph: "\uF3B1");

    private FrameworkElement DeleteButton() => FullWidthButton(
        "Delete account…", Brushes.Rec, Brushes.DangerBg, Brushes.DangerBorder,
        OnDeleteTapped, glyph: "\uE74D");

    /// <summary>
    /// Entering the confirm step clears any error left from an earlier attempt.
    /// </summary>
    private void OnDeleteTapped()
    {
        _confirmingDelete = true;
        _deleteError = null;
        Render();
    }

    /// <summary>
    /// Sets _deleting and redraws so the button reads "Deleting…" before awaiting. Any exception
    /// restores the button and shows a retry message. Success changes no local state, so the redraw
    /// has to come from the caller's side or a later show.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (_onDeleteAccount == null || _deleting) return;
        _deleting = true;
        _deleteError = null;
        Render();
        try
        {
            await _onDeleteAccount();
        }
        catch
        {
            _deleting = false;
            _deleteError = "Couldn't delete your account. Please try again.";
            Render();
        }
    }

    private static FrameworkElement FullWidthButton(string label, System.Windows.Media.Brush fg,
        System.Windows.Media.Brush fill, System.Windows.Media.Brush? border, System.Action onClick, string? glyph = null)
    {
        var labelText = Chrome.Text(label, fg, 13, FontWeights.SemiBold);
        labelText.VerticalAlignment = VerticalAlignment.Center;
        FrameworkElement content;
        if (glyph != null)
        {
            var g = Chrome.Glyph(glyph, fg, 13);
            g.Margin = new Thickness(0, 0, 8, 0);
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.HorizontalAlignment = HorizontalAlignment.Center;
            row.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(g);
            row.Children.Add(labelText);
            content = row;
        }
        else
        {
            labelText.HorizontalAlignment = HorizontalAlignment.Center;
            content = labelText;
        }

        // A border line is drawn only when a border brush is given; the confirm button passes
        // null, so its thickness is 0.
        var border2 = new Border
        {
            Background = fill,
            BorderBrush = border,
            BorderThickness = new Thickness(border != null ? 1 : 0),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(0, 11, 0, 11),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = content
        };
        // The action runs on a left-button release over the Border, which stands in for a Button's
        // click.
        border2.MouseLeftButtonUp += (_, _) => onClick();
        return border2;
    }

    private static TextBlock SectionLabel(string text)
    {
        // Labels are upper-cased, so "Danger Zone" shows as "DANGER ZONE". Callers that need a
        // larger top gap replace the default margin.
        var label = Chrome.Text(text.ToUpperInvariant(), Brushes.Tx3, 10, FontWeights.SemiBold);
        label.Margin = new Thickness(0, 0, 0, 8);
        return label;
    }

    /// <summary>
    /// The label fills the star column and the value sits right-aligned in the auto column, over a
    /// 1-pixel bottom divider.
    /// </summary>
    private static UIElement Row(string label, TextBlock value)
    {
        var l = Chrome.Text(label, Brushes.Tx2, 13);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(l, 0);
        Grid.SetColumn(value, 1);
        grid.Children.Add(l);
        grid.Children.Add(value);
        return new Border
        {
            BorderBrush = Brushes.Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid
        };
    }
}
