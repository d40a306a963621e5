/*
 * Renders the signed-in user's plan from the store's cached snapshot and drives billing actions
 * from a button area that is rebuilt on every render. Render reads the snapshot plus three local
 * flags (confirming cancel, just canceled, not cancelable); RenderActions turns them into buttons,
 * and each button's handler changes flags or awaits a billing call and then renders again. Store
 * Changed events trigger Render and may come from any thread, so Render hops to the dispatcher
 * first. The host calls OnShown on each open, which clears the flags, and Dispose detaches the
 * Changed handler. Failed billing calls are logged and shown on the status line, and the plan
 * display stays as it was.
 */
using System.Windows;
using System.Windows.Controls;
using Selbebex.App.DesignSystem;
using static Selbebex.App.DesignSystem.Tokens;
using Selbebex.Core.Account;
using Selbebex.Core.Api;

namespace Selbebex.App.Hub;

/// <summary>
/// Plan detail panel. Shows the signed-in user's entitlements (<see cref="PlanPresenter"/> over the
/// cached <see cref="MeSnapshot"/>) and manages the subscription through the billing client:
/// upgrade (checkout in the browser), payment method (customer portal), cancel with an inline
/// confirm, and resume. Failures render a status line while the plan state is kept.
/// </summary>
internal sealed class PlanSectionView : IHubSection, IDisposable
{
    /// <summary>
    /// Source of the snapshot that Render reads; its Changed event is hooked in the constructor and
    /// unhooked in Dispose.
    /// </summary>
    private readonly AccountStateStore _store;
    private readonly BillingClient _billing;
    /// <summary>
    /// Receives short event tags; failure tags get the CloudException detail or the exception type
    /// name appended.
    /// </summary>
    private readonly Action<string> _log;

    // Entitlement view
    private readonly StackPanel _root;
    private readonly TextBlock _plan;
    private readonly Border _proPill;
    private readonly TextBlock _meta;
    private readonly TextBlock _benefitsHeading;
    private readonly StackPanel _benefits;
    private readonly StackPanel _actionArea;
    private readonly TextBlock _status;
    /// <summary>
    /// While set, the inline confirm replaces the action buttons and hides the benefit list. Keep
    /// Pro, a successful or 422 cancel, OnShown and a signed-out snapshot clear it.
    /// </summary>
    private bool _confirmingCancel;
    private bool _justCanceled; // "Canceled" note until the panel is reopened or resumed
    /// <summary>
    /// Takes precedence in RenderActions: when set, only the note is shown, with no confirm and no
    /// buttons.
    /// </summary>
    private bool _notCancelable; // backend says this account cannot manage its subscription itself

    public string Title => "Plan";
    public string Subtitle => "Manage your subscription";
    public UIElement Root => _root;

    public PlanSectionView(AccountStateStore store, BillingClient billing, Action<string> log)
    {
        _store = store;
        _billing = billing;
        _log = log;

        _plan = Chrome.Display(text: string.Empty, brush: Brushes.Tx0, size: 22);
        _proPill = Chrome.Pill("PRO");
        _proPill.Margin = new(8, 0, 0, 0);

        var crumb = new StackPanel { Orientation = Orientation.Horizontal };
        crumb.Children.Add(_plan);
        crumb.Children.Add(_proPill);

        _meta = Chrome.Text(
            text: string.Empty, brush: Brushes.Tx2, size: 13);
        _meta.Margin = new(0, 4, 0, 0);

        var heroInner = new StackPanel();
        heroInner.Children.Add(crumb);
        heroInner.Children.Add(_meta);

        var hero = new Border
        {
            Background = Gradients.HeroPlate,
            BorderBrush = Brushes.Line,
            BorderThickness = new(1),
            CornerRadius = new(18),
            Padding = new(12),
            Child = heroInner,
        };

        _benefitsHeading = Chrome.Text(
            text: string.Empty, brush: Brushes.Tx1, size: 13, weight: FontWeights.SemiBold);
        _benefitsHeading.Margin = new(0, 14, 0, 8);

        // The benefit rows are built once from PlanPresenter.ProBenefits; Render only toggles
        // their visibility and never rebuilds them.
        _benefits = new StackPanel();
        {
            foreach (var text in PlanPresenter.ProBenefits)
            {
                _benefits.Children.Add(BenefitRow(text));
            }
        }

        _actionArea = new StackPanel { Margin = new(0, 14, 0, 0) };

        _status = Chrome.Text(
            text: string.Empty, brush: Brushes.Tx1, size: 13);
        _status.Margin = new(0, 12, 0, 0);
        _status.TextWrapping = TextWrapping.Wrap;

        _root = new StackPanel();
        _root.Children.Add(hero);
        _root.Children.Add(_benefitsHeading);
        _root.Children.Add(_benefits);
        _root.Children.Add(_actionArea);
        _root.Children.Add(_status);

        // Subscribing before the first Render means later store changes redraw; the direct call
        // gives the panel content before OnShown ever runs.
        _store.Changed += Render;
        Render();
    }

    /// <summary>Benefit row: check glyph + text.</summary>
    private static FrameworkElement BenefitRow(string text)
    {
        var icon = Chrome.Glyph("\uE73E", Brushes.Green, 10); // check
        icon.VerticalAlignment = VerticalAlignment.Center;
        var label = Chrome.Text(text, Brushes.Tx1);
        label.Margin = new(8, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 6) };
        row.Children.Add(icon);
        row.Children.Add(label);
        return row;
    }

    /// <summary>Lose-row for the cancel-confirm benefit list.</summary>
    private static FrameworkElement LoseRow(string text)
    {
        var mark = Chrome.Text("×", Brushes.Tx3, 13, FontWeights.SemiBold);
        mark.VerticalAlignment = VerticalAlignment.Center;
        var label = Chrome.Text(text, Brushes.Tx2);
        label.Margin = new(8, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 6) };
        row.Children.Add(mark);
        row.Children.Add(label);
        return row;
    }

    /// <summary>
    /// Runs on every open, so a confirm left up, a canceled note or a not-cancelable note from an
    /// earlier visit does not carry over. The cached snapshot is drawn before the refresh returns.
    /// </summary>
    public void OnShown()
    {
        _confirmingCancel = false;
        _justCanceled = false;
        _notCancelable = false;
        SetStatus(string.Empty);
        Render();
        // Fire-and-forget recheck so a plan change made elsewhere shows on open.
        _store.RefreshAsync();
    }

    /// <summary>
    /// Detaching matters because the store holds a reference to Render through its Changed event.
    /// </summary>
    public void Dispose() => _store.Changed -= Render;

    private void Render()
    {
        // Changed may be raised off the UI thread, so Render re-posts itself instead of touching
        // controls; everything below always runs on the UI thread.
        if (!_root.Dispatcher.CheckAccess())
        {
            _root.Dispatcher.InvokeAsync(Render);
            return;
        }

        var s = _store.Snapshot;
        // A null snapshot means signed out: the benefit section and all actions are removed and
        // the three flags are reset, so signing back in starts from the plain action.
        if (s is null)
        {
            _plan.Text = "Signed out";
            _proPill.Visibility = Visibility.Collapsed;
            _meta.Text = "Sign in from the Account section.";
            _benefitsHeading.Visibility = Visibility.Collapsed;
            _benefits.Visibility = Visibility.Collapsed;
            _actionArea.Children.Clear();
            SetStatus(string.Empty);
            _confirmingCancel = _justCanceled = _notCancelable = false;
            return;
        }

        // The codes are compared exactly. PlanCode "pro" with InternalStatus "past_due" shows
        // "Payment failed"; any code other than "pro" shows "Free", whatever its status.
        var isPro = s.PlanCode == "pro";
        var pastDue = isPro && s.InternalStatus == "past_due";
        _plan.Text = pastDue ? "Payment failed" : isPro ? "Pro" : "Free";
        // A null TilePill result collapses the pill. Otherwise its text replaces the "PRO" the
        // pill was created with, written through the Border's child TextBlock.
        var pill = PlanPresenter.TilePill(s);
        ((TextBlock)((Border)_proPill).Child).Text = pill ?? "";
        _proPill.Visibility = pill is null ? Visibility.Collapsed : Visibility.Visible;
        _meta.Text = PlanPresenter.HeroSubstate(s);
        _meta.Visibility = Visibility.Visible;

        // While the cancel confirm is up, its own lose-list takes the place of the benefit list.
        var benefits = !_confirmingCancel;
        _benefitsHeading.Text = PlanPresenter.BenefitsHeading(s);
        _benefitsHeading.Visibility = benefits ? Visibility.Visible : Visibility.Collapsed;
        _benefits.Visibility = benefits ? Visibility.Visible : Visibility.Collapsed;

        RenderActions(s);
    }

    private void RenderActions(MeSnapshot s)
    {
        // The area is rebuilt from scratch, so buttons and Click handlers from the previous state
        // are dropped rather than updated.
        _actionArea.Children.Clear();

        if (_notCancelable)
        {
            var note = Chrome.Text(
                "Managed by Selbebex — contact support to make changes.",
                Brushes.Tx2, 13);
            note.TextWrapping = TextWrapping.Wrap;
            _actionArea.Children.Add(note);
            return;
        }

        if (_confirmingCancel)
        {
            AddCancelConfirm(s);
            return;
        }

        // Right after a successful cancel, name the outcome above the Resume button.
        if (_justCanceled && PlanPresenter.ActionFor(s) == PlanPresenter.PlanAction.Resume)
        {
            _actionArea.Children.Add(CanceledNote());
        }

        // At most one branch adds buttons; an action value that is not listed leaves the area
        // empty apart from the canceled note.
        switch (PlanPresenter.ActionFor(s))
        {
            case PlanPresenter.PlanAction.Upgrade:
                AddButton(Chrome.Cta(PlanPresenter.UpgradeCta(s)), b => UpgradeAsync(b));
                break;
            case PlanPresenter.PlanAction.ManageAndCancel:
                AddButton(Chrome.SecondaryButton("Manage payment method"), b => PortalAsync(b));
                // This button only opens the inline confirm; no request is sent until Yes, cancel.
                AddButton(Chrome.GhostButton("Cancel subscription"), _ =>
                {
                    _confirmingCancel = true;
                    SetStatus(string.Empty);
                    Render();
                    return Task.CompletedTask;
                });
                break;
            case PlanPresenter.PlanAction.Resume:
                AddButton(Chrome.Cta("Resume subscription"), b => ResumeAsync(b));
                break;
            case PlanPresenter.PlanAction.UpdatePayment:
                AddButton(Chrome.Cta("Update payment method"), b => PortalAsync(b));
                break;
        }
    }

    private void AddCancelConfirm(MeSnapshot s)
    {
        var heading = Chrome.Text("Cancel Pro?", Brushes.Tx0, 13, FontWeights.SemiBold);
        _actionArea.Children.Add(heading);

        var until = Chrome.Text(PlanPresenter.CancelUntilLine(s), Brushes.Tx2, 13);
        until.TextWrapping = TextWrapping.Wrap;
        until.Margin = new(0, 6, 0, 0);
        _actionArea.Children.Add(until);

        var loss = Chrome.Text("After that, you lose", Brushes.Tx2, 12);
        loss.Margin = new(0, 8, 0, 6);
        _actionArea.Children.Add(loss);

        // The confirm lists the same ProBenefits texts under the × mark, which is why Render hides
        // the regular benefit list while it is up.
        foreach (var text in PlanPresenter.ProBenefits)
        {
            _actionArea.Children.Add(LoseRow(text));
        }

        AddButton(Chrome.Cta("Keep Pro"), _ =>
        {
            _confirmingCancel = false;
            Render();
            return Task.CompletedTask;
        });
        AddButton(Chrome.GhostButton("Yes, cancel"), b => DoCancelAsync(b));
    }

    /// <summary>The "Canceled" note: check glyph + confirmation text.</summary>
    private FrameworkElement CanceledNote()
    {
        var icon = Chrome.Glyph("\uE73E", Brushes.Green, 10);
        icon.VerticalAlignment = VerticalAlignment.Center;
        var text = Chrome.Text("Subscription canceled — no more charges", Brushes.Green);
        text.Margin = new(8, 0, 0, 0);
        text.VerticalAlignment = VerticalAlignment.Center;
        text.TextWrapping = TextWrapping.Wrap;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 8) };
        row.Children.Add(icon);
        row.Children.Add(text);
        return row;
    }

    private void AddButton(Button btn, Func<Button, Task> onClick)
    {
        btn.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Only elements after the first get a top margin. The canceled note counts too, so a
        // Resume button drawn under it gets the 8-unit gap.
        if (_actionArea.Children.Count > 0)
        {
            btn.Margin = new(0, 8, 0, 0);
        }
        // The action's Task is awaited inside an async void handler. Every billing action below
        // catches Exception itself, so its failures end on the status line.
        btn.Click += async (_, _) => await onClick(btn);
        _actionArea.Children.Add(btn);
    }

    // --- live API actions ------------------------------------------------

    private async Task RunOnButton(Button btn, string inFlightLabel, Func<Task> body)
    {
        // The finally block restores the label and re-enables the button even when body throws. If
        // body re-rendered, this button has already left the tree, and restoring it changes
        // nothing visible.
        var original = btn.Content;
        btn.IsEnabled = false;
        btn.Content = inFlightLabel;
        // Clears any earlier error so the line shows only this attempt's outcome.
        SetStatus(string.Empty);
        try
        {
            await body();
        }
        finally
        {
            btn.Content = original;
            btn.IsEnabled = true;
        }
    }

    private Task UpgradeAsync(Button btn) => RunOnButton(btn, "Opening checkout…", async () =>
    {
        try
        {
            var url = await _billing.CheckoutUrlAsync("pro_monthly");
            // If OpenInBrowser rejects the URL, its exception is handled by the catch blocks
            // below, like a failed request.
            OpenInBrowser(url, "checkout");
        }
        catch (CloudException ex)
        {
            _log("billing_checkout_failed " + ex.Detail);
            // These two get their own wording instead of the generic checkout failure.
            var msg = ex switch
            {
                { ErrorTag: "already_subscribed" } => "You already have an active subscription.",
                { ErrorTag: "checkout_in_progress" } => "A checkout is already being prepared — try again in a minute.",
                _ => StatusFor(ex, "Could not start checkout. Try again in a minute."),
            };
            // For example, a CloudException tagged "already_subscribed" shows the subscription
            // message; an untagged Network error goes through StatusFor and shows the connection
            // message.
            SetStatus(msg, error: true);
        }
        catch (Exception ex)
        {
            _log("billing_checkout_unexpected " + ex.GetType().Name);
            SetStatus("Could not start checkout. Try again in a minute.", error: true);
        }
    });

    private Task PortalAsync(Button btn) => RunOnButton(btn, "Opening…", async () =>
    {
        try
        {
            var url = await _billing.PortalUrlAsync();
            OpenInBrowser(url, "portal");
        }
        catch (CloudException ex) when (ex.Kind == CloudErrorKind.UnexpectedStatus && ex.StatusCode == 404)
        {
            // Nothing to manage for this account: show the not-cancelable note instead of an error.
            _log("billing_portal_unavailable " + ex.Detail);
            // A 404 from the portal call is treated as not cancelable. The flag makes the next
            // Render replace all buttons with the note, and no status text is set.
            _notCancelable = true;
            Render();
        }
        catch (CloudException ex)
        {
            _log("billing_portal_failed " + ex.Detail);
            SetStatus(StatusFor(ex, "Could not open payment settings. Try again in a minute."), error: true);
        }
        catch (Exception ex)
        {
            _log("billing_portal_unexpected " + ex.GetType().Name);
            SetStatus("Could not open payment settings. Try again in a minute.", error: true);
        }
    });

    private Task DoCancelAsync(Button btn) => RunOnButton(btn, "Canceling…", async () =>
    {
        try
        {
            await _billing.CancelAsync();
            _log("billing_cancel_ok");
            // The flags change before the refresh, so a Render triggered by Changed during the
            // await already shows the canceled state. The explicit Render afterwards redraws
            // whether or not Changed was raised.
            _confirmingCancel = false;
            // The canceled note shows only while ActionFor returns Resume for the refreshed
            // snapshot.
            _justCanceled = true;
            await _store.RefreshAsync();
            Render();
        }
        catch (CloudException ex) when (ex.Kind == CloudErrorKind.UnexpectedStatus && ex.StatusCode == 422)
        {
            // Backend says this account cannot self-cancel.
            _log("billing_cancel_not_cancelable " + ex.Detail);
            _confirmingCancel = false;
            _notCancelable = true;
            Render();
        }
        catch (Exception ex)
        {
            // An exception from the refresh after a successful cancel also ends up in one of these
            // handlers.
            _log("billing_cancel_failed " + ((ex as CloudException)?.Detail ?? ex.GetType().Name));
            SetStatus(
                (ex as CloudException) is { } ce
                    ? StatusFor(ce, "Could not cancel. Try again in a minute.")
                    : "Could not cancel. Try again in a minute.",
                error: true);
        }
    });

    private Task ResumeAsync(Button btn) => RunOnButton(btn, "Resuming…", async () =>
    {
        try
        {
            await _billing.ResumeAsync();
            _log("billing_resume_ok");
            _justCanceled = false;
            await _store.RefreshAsync();
            Render();
        }
        catch (CloudException ex) when (ex.Kind == CloudErrorKind.UnexpectedStatus && ex.StatusCode == 422)
        {
            // Backend says this account cannot self-modify.
            _log("billing_resume_not_cancelable " + ex.Detail);
            // No confirm flag needs clearing here, because Resume is offered outside the confirm.
            _notCancelable = true;
            Render();
        }
        catch (Exception ex)
        {
            _log("billing_resume_failed " + ((ex as CloudException)?.Detail ?? ex.GetType().Name));
            SetStatus(
                (ex as CloudException) is { } ce
                    ? StatusFor(ce, "Could not resume. Try again in a minute.")
                    : "Could not resume. Try again in a minute.",
                error: true);
        }
    });

    /// <summary>Opens a billing URL in the default browser.</summary>
    private void OpenInBrowser(string url, string what)
    {
        // Only hand https URLs to the shell — never a path or moniker.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // The throw reaches the calling action's catch blocks, which log it and show that
            // action's failure text. The tag is "checkout_url_scheme" or "portal_url_scheme".
            throw CloudException.DecodingFailed(what + "_url_scheme");
        }
        // With UseShellExecute set, the shell opens the URL with its default handler instead of
        // treating the string as a program to run.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
        {
            UseShellExecute = true,
        });
        _log("billing_" + what + "_opened");
    }

    /// <summary>
    /// Only network and session errors get specific wording. Every other kind, and a null
    /// exception, fall back to the caller's text.
    /// </summary>
    private static string StatusFor(CloudException ex, string fallback) => ex?.Kind switch
    {
        CloudErrorKind.Network => "Network error — check your connection and try again.",
        CloudErrorKind.AuthError or CloudErrorKind.MissingToken =>
            "Your session expired — sign in again from the Account section.",
        _ => fallback,
    };

    private void SetStatus(string text, bool error = false)
    {
        _status.Text = text;
        _status.Foreground = error ? Brushes.Rec : Brushes.Tx1;
        // An empty text collapses the line so it takes no space; error picks the Rec brush, and
        // anything else uses Tx1.
        _status.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
