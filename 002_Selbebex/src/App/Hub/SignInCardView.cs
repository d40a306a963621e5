/*
 * Drives a three-stage sign-in card by rebuilding one StackPanel from private state whenever that
 * state changes. The stages are cold email entry, returning user and six-digit code entry. OnShow
 * derives the stage from the remembered email in settings and any pending-code email, then Render
 * clears the panel and calls the builder for that stage. A successful send through the auth
 * service switches to the code stage, records the pending email and raises PendingCodeChanged.
 * Typing six digits into a hidden TextBox triggers verification, which on success saves the email
 * to settings, forgets the pending code and calls the sign-in callback; failures set status text
 * or the rejected flag and re-render.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading.Tasks;
using Selbebex.App.DesignSystem;
using Selbebex.Core.Auth;
using Selbebex.Core.Settings;
using Selbebex.Core.Ui;

namespace Selbebex.App.Hub;

/// <summary>Step 1: sign in. Two entry states: cold (full card with
/// SSO row and email field) and returning (email remembered): one
/// CTA plus a "Use a different account" link. After sending the code
/// the same card becomes the 6-digit code entry
/// (<see cref="SignInStage.Code"/>): six centered boxes,
/// autofocus, Resend with a countdown. The remembered email lives in
/// local settings, NEVER in the UI-settings repo.</summary>
internal sealed class SignInCardView : IDisposable
{
    /// <summary>
    /// Cooldown started after each successful send or resend; a rate-limited resend replaces it
    /// with the service's own retry delay.
    /// </summary>
    private static readonly System.TimeSpan ResendCooldown = System.TimeSpan.FromSeconds(60);

    /// <summary>
    /// Sets the TextBox MaxLength, the Paint loop bound and the auto-verify trigger, while the box
    /// arrays in RenderCode are allocated with a literal 6, so the two must stay equal.
    /// </summary>
    private const int CodeLength = 6;
    /// <summary>
    /// Left margin of every box but the first, so the row is 6 × 44 + 5 × 9 = 309 units wide.
    /// </summary>
    private const double GapWidth = 9;

    /// <summary>
    /// When null, SendCodeAsync shows an unavailable message, while VerifyAsync and ResendAsync
    /// return without doing anything.
    /// </summary>
    private readonly SupabaseAuthService? _auth;
    /// <summary>
    /// Read afresh at each use, so OnShow, VerifyAsync and UseDifferentAccount see current
    /// settings; writes go through _applySettings as a `with` copy that changes only
    /// LastSignInEmail.
    /// </summary>
    private readonly Func<AppSettings> _getSettings;
    private readonly Action<AppSettings> _applySettings;
    /// <summary>
    /// Invoked after a successful verify, once the pending code has been forgotten.
    /// </summary>
    private readonly Action _onSignedIn;
    private readonly Border _root;
    /// <summary>
    /// The only content container; every Render clears it, so controls captured by lambdas belong
    /// to a single render and are dropped on the next.
    /// </summary>
    private readonly StackPanel _body = new();
    private SignInStage _stage;
    /// <summary>
    /// In the cold stage this follows the field, trimmed, on every keystroke; in the code stage it
    /// is the address the code went to and is what verify and resend use.
    /// </summary>
    private string _email = "";
    /// <summary>
    /// Disables the CTA and the Resend link only when a render happens while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// An empty string makes AddStatus add nothing; _statusIsError picks the red or the muted
    /// colour.
    /// </summary>
    private string _statusText = "";
    private bool _statusIsError;
    /// <summary>
    /// Survives OnShow, so reopening the window returns to the code stage; only ForgetPendingCode
    /// clears it.
    /// </summary>
    private string? _pendingCodeEmail;
    /// <summary>
    /// Replaced on every RenderCode; after leaving the code stage it still points at the last box
    /// built.
    /// </summary>
    private TextBox? _hiddenCode;
    /// <summary>
    /// Set by RejectCode; cleared by any change to the hidden box's text, by a successful send, by
    /// UseDifferentAccount and by OnShow outside the code stage. Drives the red colours, the shake
    /// and the warning hint.
    /// </summary>
    private bool _codeRejected;
    private bool? _lastFocusAttemptForTesting;
    /// <summary>
    /// Compared against UtcNow; its default value lies in the past, so Resend shows at once until a
    /// send sets it.
    /// </summary>
    private System.DateTimeOffset _resendReadyAt;
    private DispatcherTimer? _resendTimer;

    /// <summary>True while the shared window must stay OPEN for the
    /// code step (the user started email sign-in).</summary>
    internal bool HasPendingCode => !string.IsNullOrWhiteSpace(_pendingCodeEmail);

    /// <summary>Raised when the pending-code state changes, so the
    /// host can honor its keep-open rule.</summary>
    internal event System.Action? PendingCodeChanged;

    public FrameworkElement Root => _root;

    /// <summary>
    /// Builds no content; OnShow must run before the card shows anything.
    /// </summary>
    public SignInCardView(
        SupabaseAuthService? auth,
        Func<AppSettings> getSettings,
        Action<AppSettings> applySettings,
        Action onSignedIn)
    {
        _auth = auth;
        _getSettings = getSettings;
        _applySettings = applySettings;
        _onSignedIn = onSignedIn;
        _root = new Border();
        _root.Child = _body;
    }

    /// <summary>Re-derive the stage from the remembered email each
    /// time the hub window opens, so a fresh install (no remembered
    /// email) falls back to the full card. A live pending-code record
    /// keeps the code stage; markup is built ONLY in the active
    /// branch.</summary>
    public void OnShow()
    {
        var remembered = _getSettings().LastSignInEmail;
        // The stage comes from the remembered email and the pending-code email together.
        _stage = SignInFlow.Stage(remembered, _pendingCodeEmail);
        // In the code stage the pending address wins over the remembered one, so verify and resend
        // target the address the code was sent to.
        _email = _stage == SignInStage.Code
            ? _pendingCodeEmail ?? ""
            : remembered ?? "";
        // Any in-flight busy state is dropped on reopen, so the buttons render enabled.
        _busy = false;
        // Status and rejection survive a reopen only in the code stage, so a rate-limit note or
        // the red boxes stay visible there.
        if (_stage != SignInStage.Code)
        {
            _statusText = "";
            _statusIsError = false;
            _codeRejected = false;
        }
        Render();
    }

    public void OnHide()
    {
        // Only the timer stops; the next OnShow calls Render, which starts a new one if the
        // cooldown is still running.
        _resendTimer?.Stop();
    }

    public void Dispose()
    {
        _resendTimer?.Stop();
    }

    private void Render()
    {
        // Stops the previous countdown before its controls are discarded; RenderCode creates a new
        // timer only when needed, so at most one ticks.
        _resendTimer?.Stop();
        _body.Children.Clear();
        switch (_stage)
        {
            case SignInStage.EmailCold: RenderCold(); break;
            case SignInStage.EmailReturning: RenderReturning(); break;
            case SignInStage.Code: RenderCode(); break;
        }
    }

    private void RenderCold()
    {
        _body.Children.Add(AppMark());
        _body.Children.Add(Spacer(22));
        _body.Children.Add(BigTitle("Stop typing what\nyou've already said."));
        _body.Children.Add(Spacer(12));
        _body.Children.Add(CenteredBody("Sign in to start dictating in any app on your PC."));
        _body.Children.Add(Spacer(22));
        _body.Children.Add(SsoRow());
        _body.Children.Add(Spacer(14));
        _body.Children.Add(OrDivider());
        _body.Children.Add(Spacer(12));
        var label = Chrome.Text("EMAIL", Tokens.Brushes.Tx2, 11);
        label.Margin = new Thickness(0, 0, 0, 6);
        var field = Chrome.SignInField();
        field.Text = _email;
        // Trimming on each keystroke keeps stray spaces out of the validation and the send, while
        // the field itself keeps what was typed.
        field.TextChanged += (_, _) => _email = field.Text.Trim();
        _body.Children.Add(label);
        _body.Children.Add(field);
        _body.Children.Add(Spacer(12));
        var cta = Chrome.ObCta(_busy ? "Sending…" : "Continue with email →");
        cta.HorizontalAlignment = HorizontalAlignment.Stretch;
        cta.IsEnabled = !_busy;
        // The returned task is not awaited; SendCodeAsync reports every handled outcome by setting
        // state and re-rendering.
        cta.Click += (_, _) => SendCodeAsync();
        _body.Children.Add(cta);
        AddStatus();
        _body.Children.Add(Spacer(18));
        _body.Children.Add(Legal());
    }

    private void RenderReturning()
    {
        _body.Children.Add(AppMark());
        _body.Children.Add(Spacer(22));
        _body.Children.Add(BigTitle("Welcome back"));
        _body.Children.Add(Spacer(8));
        _body.Children.Add(CenteredBody("We'll email a 6-digit sign-in code to:"));
        _body.Children.Add(Spacer(12));
        // Shows the remembered address read-only; the only way to change it is
        // UseDifferentAccount.
        var email = Chrome.Text(_email, Tokens.Brushes.Tx0, 13, FontWeights.Medium);
        var pill = new Border
        {
            Background = Tokens.Brushes.Field,
            BorderBrush = Tokens.Brushes.Line2,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(14, 11, 14, 11),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = Center(email),
        };
        _body.Children.Add(pill);
        _body.Children.Add(Spacer(12));
        var cta = Chrome.ObCta(_busy ? "Sending…" : "Email me a sign-in code");
        cta.HorizontalAlignment = HorizontalAlignment.Stretch;
        cta.IsEnabled = !_busy;
        cta.Click += (_, _) => SendCodeAsync();
        _body.Children.Add(cta);
        _body.Children.Add(Spacer(12));
        var other = Chrome.Link("Use a different account");
        other.HorizontalAlignment = HorizontalAlignment.Center;
        other.Click += (_, _) => UseDifferentAccount();
        _body.Children.Add(other);
        AddStatus();
        _body.Children.Add(Spacer(18));
        _body.Children.Add(Legal());
    }

    private async Task SendCodeAsync()
    {
        // Captured before any await so the address sent to and the one recorded as pending are the
        // same string.
        var target = _email;
        if (_auth is null)
        {
            _statusText = "Sign-in isn't available in this build.";
            _statusIsError = true;
            Render();
            return;
        }
        if (_email.Length == 0 || !_email.Contains('@') || !_email.Contains('.'))
        {
            _statusText = "That doesn't look like an email address.";
            _statusIsError = true;
            Render();
            return;
        }
        _busy = true;
        _statusText = "";
        _statusIsError = false;
        // This render shows "Sending…" on a disabled CTA, so a second click cannot start another
        // request while this one runs.
        Render();
        try
        {
            await _auth.SendEmailOtpAsync(target);
            _busy = false;
            _codeRejected = false;
            // The stage and pending email are set before PendingCodeChanged is raised, so handlers
            // reading HasPendingCode see true.
            _stage = SignInStage.Code;
            _pendingCodeEmail = target;
            PendingCodeChanged?.Invoke();
            _statusText = "";
            // Set before Render so RenderCode finds the cooldown running and starts the countdown
            // timer.
            _resendReadyAt = System.DateTimeOffset.UtcNow + ResendCooldown;
            Render();
        }
        catch (OtpInvalidEmailException)
        {
            Fail("That doesn't look like an email address.");
        }
        catch (OtpRateLimitedException limited)
        {
            // For example, RetryAfterSeconds = 30 gives "Too many attempts — try again in 30 s."
            Fail($"Too many attempts — try again in {limited.RetryAfterSeconds} s.");
        }
        catch (OtpNetworkException)
        {
            Fail("Network error — check your connection and try again.");
        }
        catch (EmailOtpException)
        {
            Fail("Could not send the code. Try again in a minute.");
        }
    }

    /// <summary>
    /// Keeps the current stage, so the user stays on the cold or returning card with the message
    /// under the CTA.
    /// </summary>
    private void Fail(string message)
    {
        _busy = false;
        _statusText = message;
        _statusIsError = true;
        Render();
    }

    private void RenderCode()
    {
        _body.Children.Add(SentMark());
        _body.Children.Add(Spacer(14));
        _body.Children.Add(MidTitle("Enter your code"));
        _body.Children.Add(Spacer(6));
        var sub = new TextBlock
        {
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Inlines =
            {
                new Run("We emailed a 6-digit code to\n") { Foreground = Tokens.Brushes.Tx1, FontSize = 13 },
                new Run(_email) { Foreground = Tokens.Brushes.Tx1, FontSize = 13, FontWeight = FontWeights.SemiBold },
                new Run("\nType it here to sign in.") { Foreground = Tokens.Brushes.Tx1, FontSize = 13 },
            },
        };
        _body.Children.Add(sub);
        _body.Children.Add(Spacer(14));

        // One invisible TextBox owns real keyboard input (paste,
        // arrows, IME for free); the six 44x54 boxes are a pure
        // rendering of its text. A `Grid` hosts BOTH so the
        // transparent box fills the boxes region and any click there
        // lands in the box.
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // These arrays are captured by Paint below and live only as long as this render.
        var boxes = new Border[6];
        var digits = new TextBlock[6];
        var carets = new Rectangle[6];
        for (var i = 0; i < 6; i++)
        {
            digits[i] = new TextBlock
            {
                FontFamily = Tokens.TypeFace.Mono,
                FontSize = 24,
                FontWeight = FontWeights.Medium,
                Foreground = Tokens.Brushes.Tx0,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            carets[i] = new Rectangle
            {
                Width = 2,
                Height = 24,
                Fill = Tokens.Brushes.Accent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            var holder = new Grid();
            holder.Children.Add(digits[i]);
            holder.Children.Add(carets[i]);
            boxes[i] = new Border
            {
                Width = 44,
                Height = 54,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(i == 0 ? 0 : GapWidth, 0, 0, 0),
                Child = holder,
            };
            stack.Children.Add(boxes[i]);
        }
        // The transparent TextBox overlay: numbers only, 6 max.
        _hiddenCode = new TextBox
        {
            MaxLength = CodeLength,
            Opacity = 0,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Brushes.Transparent,
            CaretBrush = Brushes.Transparent,
        };
        // Numbers only: refuse anything that isn't a digit before it
        // ever lands in the (6-char-capped) TextBox.
        _hiddenCode.PreviewTextInput += (_, e) =>
            e.Handled = !e.Text.All(char.IsDigit);
        // The space key and a paste skip that filter: the space is refused, and a pasted code
        // keeps only its digits.
        _hiddenCode.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Space) e.Handled = true;
        };
        DataObject.AddPastingHandler(_hiddenCode, (_, e) =>
        {
            // Text that isn't Unicode text reads as empty and is treated as having no digits.
            var pasted = e.DataObject.GetData(DataFormats.UnicodeText) as string ?? "";
            var digitsOnly = new string(pasted.Where(char.IsDigit).ToArray());
            // A paste with no digits is cancelled; otherwise only its digits are inserted, so
            // "123-456" becomes "123456", and MaxLength still caps the box at six characters.
            if (digitsOnly.Length == 0) e.CancelCommand();
            else e.DataObject = new DataObject(DataFormats.UnicodeText, digitsOnly);
        });

        // State comes from the typed length: boxes before it are filled, the box at it holds the
        // caret, the rest are empty. For example, "123" fills boxes 0–2 and puts the caret in box
        // 3. With six digits no box has a caret, and while _codeRejected is set none does and
        // every box uses the error colours.
        void Paint(string typed)
        {
            for (var i = 0; i < CodeLength; i++)
            {
                var filled = i < typed.Length;
                var caret = !_codeRejected && i == typed.Length;
                digits[i].Text = filled ? typed[i].ToString() : "";
                digits[i].Foreground = _codeRejected ? Tokens.Brushes.Rec : Tokens.Brushes.Tx0;
                boxes[i].Background = _codeRejected
                    ? Tokens.Brushes.CodeBoxErrBg
                    : filled ? Tokens.Brushes.CardActive : Tokens.Brushes.Field;
                boxes[i].BorderBrush = _codeRejected
                    ? Tokens.Brushes.CodeBoxErrBorder
                    : caret ? Tokens.Brushes.Accent
                    : filled ? Tokens.Brushes.CodeBoxBorder
                    : Tokens.Brushes.Line2;
                boxes[i].Effect = caret
                    ? new DropShadowEffect
                    {
                        Color = Tokens.Palette.Accent, Opacity = 0.16,
                        BlurRadius = 3, ShadowDepth = 0,
                    }
                    : null;
                // The blink starts only when a caret becomes visible and stops only when it hides,
                // so repainting on each keystroke does not restart an unchanged caret; passing
                // null removes the animation.
                if (caret && carets[i].Visibility != Visibility.Visible)
                {
                    carets[i].Visibility = Visibility.Visible;
                    // Fades 1 → 0 over 0.53 s, then back, repeating for as long as the caret is
                    // shown.
                    carets[i].BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = TimeSpan.FromSeconds(0.53),
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                    });
                }
                else if (!caret && carets[i].Visibility == Visibility.Visible)
                {
                    carets[i].BeginAnimation(UIElement.OpacityProperty, null);
                    carets[i].Visibility = Visibility.Collapsed;
                }
            }
        }

        // Any text change clears the rejection first, so the first keystroke after an error
        // removes the red state; the sixth digit starts VerifyAsync without awaiting it.
        _hiddenCode.TextChanged += (_, _) =>
        {
            _codeRejected = false;
            var typed = _hiddenCode.Text;
            Paint(typed);
            if (typed.Length == CodeLength)
            {
                VerifyAsync(typed);
            }
        };
        // The new box is empty, so this puts the caret in the first box.
        Paint(_hiddenCode.Text);

        // A rejected code shakes the row.
        if (_codeRejected)
        {
            var shake = new TranslateTransform();
            stack.RenderTransform = shake;
            var anim = new DoubleAnimationUsingKeyFrames();
            for (var i = 1; i <= 3; i++)
            {
                var x = i == 3 ? 0 : (i % 2 == 1 ? 5 : -5);
                anim.KeyFrames.Add(new LinearDoubleKeyFrame(
                    x, KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(0.07 * i))));
            }
            shake.BeginAnimation(TranslateTransform.XProperty, anim);
        }

        // The TextBox is added after the stack, so it sits on top and takes clicks anywhere over
        // the boxes.
        var wrapper = new Grid();
        wrapper.Children.Add(stack);
        wrapper.Children.Add(_hiddenCode);
        // Negative horizontal margin = the box stack's own outer gap.
        var outerGap = 5.0;
        if (outerGap > 0)
        {
            // With outerGap = 5, half = Ceiling(2.5) = 3, so the wrapper extends 3 units past the
            // body on each side.
            var half = System.Math.Ceiling(outerGap / 2.0);
            wrapper.Margin = new Thickness(-half, 0, -half, 0);
        }
        _body.Children.Add(wrapper);
        // Focus is attempted once the box is in the body; the host can call FocusCodeEntry to try
        // again later.
        _hiddenCode.Focus();

        _body.Children.Add(Spacer(8));
        _body.Children.Add(Center(Chrome.Text(
            _codeRejected
                ? "⚠ Wrong or expired code. Resend a new one."
                : "Enter the code from your email · check spam if it's slow",
            _codeRejected ? Tokens.Brushes.Rec : Tokens.Brushes.Tx3, 10.5)));
        _body.Children.Add(Spacer(12));
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var resend = Chrome.Link("Resend code");
        // Disabled only when this render happens while _busy is set.
        resend.IsEnabled = !_busy;
        resend.Click += (_, _) => ResendAsync();
        var countdown = Chrome.Text("", Tokens.Brushes.Tx3, 12.5, FontWeights.SemiBold);
        countdown.VerticalAlignment = VerticalAlignment.Center;
        var separator = Chrome.Text(" · ", Tokens.Brushes.Tx3, 12.5);
        var other = Chrome.Link("Use a different account");
        other.Click += (_, _) => UseDifferentAccount();
        footer.Children.Add(resend);
        footer.Children.Add(countdown);
        footer.Children.Add(separator);
        footer.Children.Add(other);
        _body.Children.Add(footer);

        // Shows either the countdown or the Resend link, never both. For example, 59.8 s remaining
        // gives "Resend in 0:59" and 125 s gives "Resend in 2:05"; once the time has passed, the
        // link returns and the timer stops.
        void UpdateCountdown()
        {
            var remaining = _resendReadyAt - System.DateTimeOffset.UtcNow;
            var pending = remaining > System.TimeSpan.Zero;
            resend.Visibility = pending ? Visibility.Collapsed : Visibility.Visible;
            countdown.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;
            if (pending)
            {
                countdown.Text = $"Resend in {(int)remaining.TotalMinutes}:{remaining.Seconds:00}";
            }
            else
            {
                // Render has already stopped any older timer, so this stops the one created for
                // this render, and stopping an already stopped timer is harmless.
                _resendTimer?.Stop();
            }
        }

        UpdateCountdown();
        // A timer is created only while the cooldown is running and ticks once a second on the UI
        // dispatcher.
        if (_resendReadyAt > System.DateTimeOffset.UtcNow)
        {
            _resendTimer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
            _resendTimer.Tick += (_, _) => UpdateCountdown();
            _resendTimer.Start();
        }
        AddStatus();
    }

    /// <summary>
    /// Each failure goes through RejectCode, which clears the typed digits and re-renders the boxes
    /// red; success never re-renders this card and hands control to the sign-in callback.
    /// </summary>
    private async Task VerifyAsync(string code)
    {
        if (_auth is null)
        {
            return;
        }
        _busy = true;
        try
        {
            // _email here is the pending address set when the stage became Code.
            await _auth.VerifyEmailOtpAsync(_email, code);
            // Remembered email is local settings ONLY — never the
            // UI-settings repo (trust requirement).
            _applySettings(_getSettings() with { LastSignInEmail = _email });
            // The pending code is forgotten before _onSignedIn, so PendingCodeChanged handlers can
            // drop the keep-open rule before the host reacts to the sign-in.
            ForgetPendingCode();
            _busy = false;
            _onSignedIn();
        }
        catch (OtpExpiredException)
        {
            // Expired OR wrong — one honest rejection. The footer's
            // countdown still governs the separate resend affordance.
            RejectCode();
        }
        catch (OtpWrongCodeException)
        {
            // With no note, the status line stays empty and only the red hint under the boxes
            // reports the rejection.
            RejectCode();
        }
        catch (OtpRateLimitedException limited)
        {
            RejectCode($"Too many attempts — try again in {limited.RetryAfterSeconds} s.");
        }
        catch (OtpNetworkException)
        {
            RejectCode("Network error — check your connection and try again.");
        }
        catch (Exception e) when (e is EmailOtpException or SessionStoreException)
        {
            RejectCode("Sign-in failed. Try again in a minute.");
        }
    }

    private void RejectCode(string? note = null)
    {
        _busy = false;
        if (_hiddenCode is not null)
        {
            // Clearing the text raises TextChanged, which resets _codeRejected, so the flag must
            // be set after this line or the re-render would lose the rejected state.
            _hiddenCode.Text = "";
        }
        _codeRejected = true;
        _statusText = note ?? "";
        _statusIsError = true;
        Render();
    }

    /// <summary>
    /// Stays in the code stage whatever the outcome, and always re-renders so the status line and
    /// the countdown reflect the result.
    /// </summary>
    private async Task ResendAsync()
    {
        if (_auth is null)
        {
            return;
        }
        try
        {
            await _auth.SendEmailOtpAsync(_email);
            _statusText = "Code sent — check your inbox.";
            _statusIsError = false;
            // Restarts the full 60 s cooldown, so the link is replaced by "Resend in 0:59" on the
            // next render.
            _resendReadyAt = System.DateTimeOffset.UtcNow + ResendCooldown;
        }
        catch (OtpRateLimitedException limited)
        {
            // Gotrue's own window supersedes our 60s affordance —
            // extend the countdown to what it demands, so the
            // affordance reappears exactly when a resend can succeed.
            _statusText = $"Too many attempts — try again in {limited.RetryAfterSeconds} s.";
            _statusIsError = true;
            // For example, RetryAfterSeconds = 120 shows "Resend in 1:59" and the link reappears
            // after two minutes.
            _resendReadyAt = System.DateTimeOffset.UtcNow + System.TimeSpan.FromSeconds(limited.RetryAfterSeconds);
        }
        catch (EmailOtpException)
        {
            // The cooldown is left as it was; it had already run out for the link to be visible,
            // so Resend shows again at once.
            _statusText = "Could not resend. Try again in a minute.";
            _statusIsError = true;
        }
        Render();
    }

    /// <summary>Forget the pending OTP target: only an explicit
    /// "Use a different account" or a successful verify ends the
    /// code step's keep-open requirement.</summary>
    private void ForgetPendingCode()
    {
        // Raised on every call, even when nothing was pending.
        _pendingCodeEmail = null;
        PendingCodeChanged?.Invoke();
    }

    private void UseDifferentAccount()
    {
        ForgetPendingCode();
        // The remembered email is cleared too, so the next OnShow also opens the cold card instead
        // of the returning one.
        _applySettings(_getSettings() with { LastSignInEmail = null });
        _stage = SignInStage.EmailCold;
        _email = "";
        _statusText = "";
        _codeRejected = false;
        Render();
    }

    /// <summary>Focus the invisible code box so typed text lands
    /// there while the code stage is live.</summary>
    public void FocusCodeEntry()
    {
        if (_stage == SignInStage.Code)
        {
            // Records null when no code box has been built, otherwise whether Focus reported
            // success.
            _lastFocusAttemptForTesting = _hiddenCode?.Focus();
        }
    }

    // ---- test seams: let the suite drive the object (pending code,
    // resend cooldown, typing) ---

    internal SignInStage StageForTesting => _stage;

    internal string EmailForTesting => _email;

    internal System.DateTimeOffset ResendReadyAtForTesting => _resendReadyAt;

    /// <summary>
    /// True only when the keyboard focus is the current hidden box, not an older one from a
    /// previous render.
    /// </summary>
    internal bool CodeEntryFocusedForTesting =>
        System.Windows.Input.Keyboard.FocusedElement == _hiddenCode;

    /// <summary>Null until the code box has been focused; otherwise
    /// the result of the last focus attempt.</summary>
    internal bool? FocusCodeEntryResultForTesting => _lastFocusAttemptForTesting;

    /// <summary>Enter the code stage as a successful request would,
    /// then render.</summary>
    internal void EnterCodeStageForTesting(string email, System.DateTimeOffset resendReadyAt)
    {
        // Sets the same fields a successful send does, apart from the status text and the
        // rejection flag, and raises the same event before rendering.
        _pendingCodeEmail = email;
        _email = email;
        _stage = SignInStage.Code;
        _resendReadyAt = resendReadyAt;
        PendingCodeChanged?.Invoke();
        Render();
    }

    internal void UseDifferentAccountForTesting()
    {
        UseDifferentAccount();
    }

    internal Task VerifyForTesting(string code)
    {
        return VerifyAsync(code);
    }

    private void AddStatus()
    {
        // With no status, not even the spacer is added, so the layout does not shift.
        if (_statusText.Length == 0)
        {
            return;
        }
        _body.Children.Add(Spacer(8));
        // It is called last in each stage builder except the returning and cold cards, where the
        // Legal line follows it.
        _body.Children.Add(Center(Chrome.Text(
            _statusText,
            _statusIsError ? Tokens.Brushes.Rec : Tokens.Brushes.Tx2, 12)));
    }

    private static FrameworkElement AppMark()
    {
        // The icon sits above a centered product name with an 8-unit gap.
        var wrap = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        // The rounded app icon glyph at 128px.
        wrap.Children.Add(new System.Windows.Controls.Image
        {
            Width = 56,
            Height = 56,
            Source = AppIconSource,
        });
        var name = Chrome.Text("Selbebex", Tokens.Brushes.Tx0, 13, FontWeights.SemiBold);
        var centered = Center(name);
        centered.Margin = new Thickness(0, 8, 0, 0);
        wrap.Children.Add(centered);
        return wrap;
    }

    /// <summary>
    /// Built once when the type is initialized and shared by every render; Freeze makes the bitmap
    /// immutable and usable from any thread.
    /// </summary>
    private static readonly System.Windows.Media.Imaging.BitmapImage AppIconSource = BuildAppIconSource();

    private static System.Windows.Media.Imaging.BitmapImage BuildAppIconSource()
    {
        // Must run before the pack Uri below is constructed.
        _ = System.IO.Packaging.PackUriHelper.UriSchemePack; // registers pack://
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = new System.Uri(
            "pack://application:,,,/Resources/AppIcon/icon_128.png");
        // OnLoad decodes the image fully during EndInit, so no resource stream stays open
        // afterwards.
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Continue with Google — rendered read-only "Coming
    /// soon" (no in-app SSO yet).</summary>
    private static FrameworkElement SsoRow()
    {
        // Auto, star and auto columns keep the glyph and tag at their natural widths and give the
        // label the rest, which pushes the tag to the right edge.
        var glyph = Chrome.Text("G", Tokens.Brushes.Tx2, 13);
        var label = Chrome.Text("Continue with Google", Tokens.Brushes.Tx2, 13, FontWeights.Medium);
        var tag = new Border
        {
            Background = Tokens.Brushes.Field,
            BorderBrush = Tokens.Brushes.Line2,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(8, 4, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = Chrome.Text("Coming soon", Tokens.Brushes.Tx2, 10, FontWeights.SemiBold),
        };
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        label.Margin = new Thickness(12, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(glyph, 0);
        Grid.SetColumn(label, 1);
        Grid.SetColumn(tag, 2);
        row.Children.Add(glyph);
        row.Children.Add(label);
        row.Children.Add(tag);
        // The reduced opacity and the absence of any click handler leave the row inert.
        return new Border
        {
            Background = Tokens.Brushes.Card,
            BorderBrush = Tokens.Brushes.Line2,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(14, 11, 14, 11),
            Opacity = 0.85,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = row,
        };
    }

    /// <summary>The "or continue with email" divider — 1px Line
    /// hairlines around an OR label (the Grid column hairline
    /// pattern).</summary>
    private static FrameworkElement OrDivider()
    {
        var left = new Rectangle { Height = 1, Fill = Tokens.Brushes.Line, VerticalAlignment = VerticalAlignment.Center };
        var right = new Rectangle { Height = 1, Fill = Tokens.Brushes.Line, VerticalAlignment = VerticalAlignment.Center };
        var label = Chrome.Text("OR", Tokens.Brushes.Tx3, 11);
        label.Margin = new Thickness(12, 0, 12, 0);
        var row = new Grid();
        // The two star columns split the leftover width equally, so the label stays centered
        // between the hairlines.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(left, 0);
        Grid.SetColumn(label, 1);
        Grid.SetColumn(right, 2);
        row.Children.Add(left);
        row.Children.Add(label);
        row.Children.Add(right);
        return row;
    }

    private static FrameworkElement SentMark()
    {
        // A 270° direction with depth 8 casts the accent glow straight below the mark.
        var mark = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(18),
            Background = Tokens.Gradients.SentMark,
            Effect = new DropShadowEffect { Color = Tokens.Palette.Accent, Opacity = 0.5, BlurRadius = 14, ShadowDepth = 8, Direction = 270 },
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = Chrome.Glyph("\uE715", Tokens.Brushes.OnAccent, 26),
        };
        return mark;
    }

    private static TextBlock BigTitle(string text)
    {
        var block = Chrome.Text(text, Tokens.Brushes.Tx0, 22, FontWeights.Bold);
        block.TextAlignment = TextAlignment.Center;
        return block;
    }

    private static TextBlock MidTitle(string text)
    {
        var block = Chrome.Text(text, Tokens.Brushes.Tx0, 19, FontWeights.Bold);
        block.TextAlignment = TextAlignment.Center;
        return block;
    }

    private static TextBlock CenteredBody(string text)
    {
        var block = Chrome.Text(text, Tokens.Brushes.Tx1, 13);
        block.TextAlignment = TextAlignment.Center;
        return block;
    }

    private static TextBlock Legal()
    {
        return Center(Chrome.Text("By continuing you agree to our Terms and Privacy Policy.", Tokens.Brushes.Tx3, 11));
    }

    private static TextBlock Center(TextBlock t)
    {
        // Mutates and returns the same block, so callers can keep adjusting it, as AppMark does
        // with its Margin.
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.TextAlignment = TextAlignment.Center;
        return t;
    }

    private static FrameworkElement Spacer(double height)
    {
        // An empty Border is used only for its fixed height in the vertical stack.
        return new Border { Height = height };
    }
}
