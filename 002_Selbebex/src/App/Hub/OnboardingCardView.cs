using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Selbebex.App.Audio;
using Selbebex.App.DesignSystem;
using Selbebex.Core.Api;
using Selbebex.Core.Audio;
using Selbebex.Core.Flow;
using Selbebex.Core.Hotkeys;
using Selbebex.Core.Hud;
using Selbebex.Core.Settings;
using Selbebex.Core.Ui;
using Brushes = System.Windows.Media.Brushes;

namespace Selbebex.App.Hub;

/// <summary>
/// The in-window onboarding surface. It lives inside the hub panel and
/// walks four steps (<see cref="OnboardingStep"/>): the live microphone
/// check, the shortcut claim, a demo transcription round-trip and the
/// closing summary. The demo step runs a real transcription call, encoded
/// in-process by <see cref="Selbebex.App.Audio.TransientEncoder"/> and sent
/// through <see cref="OnboardingDemoClient"/>. Progress is persisted through
/// the settings callbacks; finishing raises <see cref="Completed"/>.
/// </summary>
internal sealed class OnboardingCardView : IDisposable
{
    private readonly Func<AppSettings> _getSettings;
    private readonly Action<AppSettings> _applySettings;
    private readonly ITakeRecorder _recorder;
    private readonly WasapiTakeRecorder _levelSource;
    private readonly HudStateMachine _hud;
    private readonly OnboardingDemoClient _demoClient;
    private readonly Func<FlowPhase> _coordinatorPhase;
    private readonly Func<int, int, bool> _rebindHotkey;
    private readonly Func<int, int, bool>? _rebindHold;
    private readonly Action<string>? _log;
    private readonly Action? _hotkeyCaptureSuspend;
    private readonly Action? _hotkeyCaptureResume;
    private readonly Action _onCompleted;
    private readonly Border _root;
    private readonly StackPanel _body = new();

    // The sound check's level meter reuses LevelRing +
    // Waveform.SpeakingHeights — the same mapping as the overlay.
    private readonly LevelRing _micRing = new();
    private readonly Rectangle[] _micBars = new Rectangle[11];
    private MicLevelCheck? _micCheck;
    private ITakeSession? _micSession;
    private DispatcherTimer? _micTimer;
    private LevelEnvelope _micEnvelope;
    private bool _micBusy;

    // The shortcut card's capture surface is the production
    // HotkeyCaptureControl. Its note is a card-owned mirror fed by the
    // control's StatusChanged event.
    private bool _shortcutRegistered;
    private HotkeyCaptureControl? _shortcutCapture;
    private string _shortcutNote = "";
    private bool _shortcutNoteIsError;

    // The demo transcription round-trip state (the recorder + HUD are the
    // shell's; the card drives one round).
    private enum DemoState { Waiting, Result, Exhausted }
    private DemoState _demoState;
    private string? _demoText;
    private string? _demoError;
    private ITakeSession? _demoSession;

    private OnboardingStep _step;
    private bool _active;

    public OnboardingCardView(Func<AppSettings> getSettings, Action<AppSettings> applySettings,
        WasapiTakeRecorder recorder, HudStateMachine hud, OnboardingDemoClient demoClient,
        Func<FlowPhase> coordinatorPhase, Func<int, int, bool> rebindHotkey,
        bool hotkeyRegisteredAtStartup, Action onCompleted,
        Action<string>? log = null, Action? hotkeyCaptureSuspend = null, Action? hotkeyCaptureResume = null,
        Func<int, int, bool>? rebindHold = null)
    {
        _getSettings = getSettings;
        _applySettings = applySettings;
        // The same recorder object is held twice: once as the concrete type, for its LevelReady
        // event, and once as the interface used to start takes.
        _levelSource = recorder; // always exposes LevelReady
        _recorder = recorder;
        _hud = hud;
        _demoClient = demoClient;
        _coordinatorPhase = coordinatorPhase;
        _rebindHotkey = rebindHotkey;
        _rebindHold = rebindHold;
        _log = log;
        _hotkeyCaptureSuspend = hotkeyCaptureSuspend;
        _hotkeyCaptureResume = hotkeyCaptureResume;
        // The startup registration outcome: false = the stored chord is
        // already held by another app, so the shortcut step offers a pick.
        _shortcutRegistered = hotkeyRegisteredAtStartup;
        _onCompleted = onCompleted;

        _root = new Border { Padding = new Thickness(0) };
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        stack.Children.Add(_body);
        _root.Child = stack;
    }

    /// <summary>Human completion — the host's window teardown.</summary>
    public event Action? Completed;

    /// <summary>The card's own element (the body hosts it live).</summary>
    public FrameworkElement Root => _root;

    /// <summary>Render the persisted step and start its listeners.</summary>
    public void OnShow()
    {
        var step = _getSettings().OnboardingStep;
        // Returning early when the same step is already live keeps a repeated show from opening a
        // second mic session or rebuilding the capture box.
        if (_active && step == _step)
            return;
        // The persisted step can differ from the live one while the card is showing; the old
        // step's listeners are torn down before the new one is entered.
        if (_active)
            ExitStep(_step);

        _step = step;
        _active = true;
        EnterStep(_step);
        AnimateStepIn();
    }

    /// <summary>Tear the step down (window hidden).</summary>
    public void OnHide()
    {
        if (!_active)
            return;
        ExitStep(_step);
        _active = false;
    }

    /// <summary>Global hotkey relay: toggles the demo take while the demo
    /// step is showing; every other step returns false so the shell
    /// handles the press itself.</summary>
    public bool TryHandleHotkey()
    {
        // Only the demo step takes the global hotkey. Returning false on every other step hands
        // the press back to the shell's normal dictation flow.
        if (!_active || _step != OnboardingStep.Demo)
            return false;
        if (_demoState == DemoState.Exhausted)
            return true; // the demo is over; consume without acting
        if (_demoSession is null)
        {
            // A real take or transcription owns the recorder, so the press is swallowed rather
            // than starting a second take on the same microphone.
            if (_coordinatorPhase() != FlowPhase.Idle)
                return true; // consume without acting
            StartDemoTake();
        }
        else
        {
            // Fire-and-forget: StopDemoTakeAsync clears _demoSession before its first await, so a
            // second press during the upload goes down the start path, not a second stop.
            _ = StopDemoTakeAsync();
        }
        return true;
    }

    public void Dispose()
    {
        // Host teardown without a hide.
        if (_active)
            ExitStep(_step);
    }

    // -- Observable test seam (platform-free asserts of listener lifecycle) ------------------

    internal bool ActiveForTesting => _active;
    internal bool MicSessionLiveForTesting => _micSession is not null;
    internal bool MicCheckRunningForTesting => _micCheck?.IsRunning ?? false;
    internal bool DemoSessionLiveForTesting => _demoSession is not null;
    internal bool ShortcutCaptureArmedForTesting => _shortcutCapture?.IsCapturing ?? false;

    /// <summary>Test helper: arm the shortcut step's Change capture with the
    /// shape a click builds — the UI automation tests reach this without
    /// hunting the control in the visual tree.</summary>
    internal void BeginShortcutCaptureForTesting() => BeginCapture();

    // -- Step lifecycle ---------------------------------------------------------------------

    private void ExitStep(OnboardingStep step)
    {
        switch (step)
        {
            case OnboardingStep.Mic:
                ExitMicStep();
                break;
            case OnboardingStep.Shortcut:
                // Step-scoped, like the mic step's session: navigating
                // away disarms the capture box — a stale click can never
                // rebind a screen that is no longer showing.
                _shortcutCapture?.Cancel();
                break;
            case OnboardingStep.Demo:
                if (_demoSession is not null)
                {
                    // The field is cleared before stopping, so any later exit or hotkey sees no
                    // live session. The HUD is set back to Idle because StartDemoTake had set it
                    // to Listening.
                    var session = _demoSession;
                    _demoSession = null;
                    _ = session.StopAsync();
                    _hud.OnPhase(FlowPhase.Idle);
                }
                break;
        }
    }

    private void EnterStep(OnboardingStep step)
    {
        switch (step)
        {
            case OnboardingStep.Mic:
                EnterMicStep();
                break;
            case OnboardingStep.Shortcut:
                _shortcutNote = "";
                RenderShortcutStep();
                break;
            case OnboardingStep.Demo:
                _demoState = DemoState.Waiting;
                _demoText = null;
                _demoError = null;
                RenderDemoStep();
                break;
            case OnboardingStep.Done:
                RenderDoneStep();
                break;
        }
    }

    private void Advance()
    {
        // Next is read before the step is exited. On the last step it yields null: the step has
        // already been exited, but _step stays put, and only the Done CTA finishes the wizard.
        var next = OnboardingFlow.Next(_step);
        ExitStep(_step);
        if (next is not { } target)
            return; // Done's CTA drives Complete instead
        _step = target;
        // Every forward path (passed or skipped) lands here, so the
        // persisted next-launch step is unconditional.
        _applySettings(_getSettings() with { OnboardingStep = target });
        EnterStep(target);
        AnimateStepIn();
    }

    /// <summary>Step-change motion: the card's body rises + fades in.
    /// The body is the only swapped subtree.</summary>
    private void AnimateStepIn()
    {
        // A new transform is built on each step change, so the 8 px rise and the fade always start
        // from the same place, both over 0.18 s.
        var slide = new TranslateTransform(0, 8);
        _body.RenderTransform = slide;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var d = TimeSpan.FromSeconds(0.18);
        _body.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, d) { EasingFunction = ease });
        slide.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(8, 0, d) { EasingFunction = ease });
    }

    /// <summary>Human completion core (no dialog):
    /// record the finish, let the host tear the window down.</summary>
    private void Complete()
    {
        // The completed flag is persisted before Completed fires, so a host that tears the window
        // down on the event never loses the finish.
        _applySettings(_getSettings() with { OnboardingCompleted = true });
        Completed?.Invoke();
    }

    // -- Sound step: the live system mic check ----------------------------------------------

    private void EnterMicStep()
    {
        _micCheck = new MicLevelCheck(null, 0.003f, null);
        _micRing.Reset();
        _micEnvelope.Reset();
        _micBusy = false;
        // While the coordinator is not Idle, a real take holds the mic. The check is failed at
        // once and the busy copy is shown instead of probing.
        if (_coordinatorPhase() != FlowPhase.Idle)
        {
            _micBusy = true; // a real take holds the mic — never barge
            _micCheck.Fail();
            RenderMicStep();
            return;
        }

        ITakeSession session;
        try
        {
            session = _recorder.Start();
        }
        catch (Exception)
        {
            _micCheck.Fail();
            RenderMicStep();
            return;
        }
        // A session that reports StartFailure is never stored in _micSession, so ExitMicStep has
        // nothing to stop or unsubscribe for it.
        if (session.StartFailure is not null)
        {
            _micCheck.Fail();
            RenderMicStep();
            return;
        }

        // The session is stored before LevelReady is subscribed, and ExitMicStep unsubscribes only
        // when a session is stored, so the two always pair up.
        _micSession = session;
        _micCheck.Start();
        _levelSource.LevelReady += OnMicLevel;
        _micTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(400),
        };
        // The 400 ms tick lets the check change state with no level events arriving (a stall). The
        // panel is rebuilt only when the state actually changes, so the meter isn't recreated
        // every tick.
        _micTimer.Tick += (_, _) => { var before = _micCheck?.State; _micCheck?.Tick(); if (_micCheck?.State != before) RenderMicStep(); };
        _micTimer.Start();
        RenderMicStep();
    }

    private void ExitMicStep()
    {
        if (_micSession is not null)
        {
            // The handler is detached before the session stops, so no new levels are routed here
            // for a take that is already being discarded.
            _levelSource.LevelReady -= OnMicLevel;
            var session = _micSession;
            _micSession = null;
            _ = session.StopAsync(); // probe takes are discarded
        }
        _micCheck?.Stop();
        _micTimer?.Stop();
        _micTimer = null;
    }

    private void OnMicLevel(float level)
    {
        // Levels arrive off the UI thread — hop over before the check and
        // the meter observe them.
        if (!_root.Dispatcher.CheckAccess())
        {
            _root.Dispatcher.InvokeAsync(() => OnMicLevel(level));
            return;
        }
        // The ring is fed the smoothed envelope value, while the check observes the raw level.
        _micEnvelope.Ingest(level);
        _micRing.Push(_micEnvelope.Value);
        var before = _micCheck?.State;
        _micCheck?.Observe(level);
        // Bars are repainted on every level. A full re-render happens only on a state flip,
        // because RenderMicStep rebuilds the meter and replaces every element of _micBars.
        PaintMicBars();
        if (_micCheck?.State != before)
            RenderMicStep(); // detected / failed: flip the panel
    }

    /// <summary>Meter redraw — the 11-bar ring mapping.</summary>
    private void PaintMicBars()
    {
        // The bars are null until the first BuildMicMeter call; levels arriving before that are
        // still ingested but not drawn.
        if (_micBars[0] is null)
            return;
        // One height is read per bar, so SpeakingHeights must return at least 11 values.
        var heights = Waveform.SpeakingHeights(_micRing.Levels);
        for (int i = 0; i < _micBars.Length; i++)
            _micBars[i].Height = heights[i];
    }

    private void RenderMicStep()
    {
        var state = _micCheck?.State ?? MicCheckState.Idle;
        _body.Children.Clear();
        _body.Children.Add(StepDots(OnboardingFlow.IndexOf(_step)));
        _body.Children.Add(Spacer(28));
        // Stalled and NoInput share the failure panel, and only the body copy differs. The busy
        // copy wins over both because _micBusy is checked first.
        if (state is MicCheckState.Silent or MicCheckState.Broken)
        {
            _body.Children.Add(PermIcon("\uE720"));
            _body.Children.Add(Spacer(22));
            _body.Children.Add(StepTitle("We're not hearing anything"));
            _body.Children.Add(Spacer(12));
            _body.Children.Add(StepBody(_micBusy
                ? "Selbebex is already recording something else right now."
                : state == MicCheckState.Broken
                    ? "We couldn't open a microphone — no input device answered. Two things to check."
                    : "The microphone is running but nothing is coming through. Two things to check."));
            _body.Children.Add(Spacer(18));
            _body.Children.Add(ExplainCard(
                ("1", true, "Sound settings → Input",
                    "Pick the right microphone and raise its volume. A muted or wrong device is the usual cause."),
                ("2", true, "Privacy → Microphone",
                    "\"Let desktop apps access your microphone\" has to be on. Windows gives us silence, not an error, when it is off.")));
            _body.Children.Add(Spacer(18));
            // The check fails forward: skip ahead, or open the sound
            // settings to fix the device.
            _body.Children.Add(ActionsRow(
                Secondary("Skip for now", Advance),
                Primary("Open sound settings", OpenSoundSettings, true)));
            return;
        }

        _body.Children.Add(PermIcon("\uE720"));
        _body.Children.Add(Spacer(22));
        _body.Children.Add(StepTitle("Let's check your microphone"));
        _body.Children.Add(Spacer(12));
        _body.Children.Add(StepBody("To turn what you say into text, we need to listen. Audio is sent encrypted — never stored."));
        _body.Children.Add(Spacer(22));
        _body.Children.Add(BuildMicMeter());
        _body.Children.Add(Spacer(12));
        // Continue is enabled only after the check passes. Skip is always available, and both go
        // through Advance.
        var passed = state == MicCheckState.Heard;
        _body.Children.Add(StatusRow(passed ? "We can hear you" : "Say something — we're listening", passed));
        _body.Children.Add(Spacer(22));
        _body.Children.Add(ActionsRow(
            Secondary("Skip for now", Advance),
            Primary("Continue →", Advance, passed)));
    }

    /// <summary>The level meter — 11 bottom-aligned bars tinted fg-1.</summary>
    private FrameworkElement BuildMicMeter()
    {
        var bars = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        for (int i = 0; i < _micBars.Length; i++)
        {
            _micBars[i] = new Rectangle
            {
                Width = 3,
                Height = 2,
                Fill = Tokens.Brushes.Tx1,
                RadiusX = 1.5,
                RadiusY = 1.5,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0),
            };
            bars.Children.Add(_micBars[i]);
        }
        // The fixed 20 px height gives the bottom-aligned bars a baseline to rise from; each bar
        // starts at 2 px.
        return new Border { Height = 20, Child = bars };
    }

    private static void OpenSoundSettings()
    {
        try
        {
            // UseShellExecute must be true for the ms-settings: URI to be resolved by the shell;
            // without it, Process.Start looks for an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:sound")
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            // No registered handler (headless box) — the step stays actionable.
        }
    }

    // -- Shortcut step: claim the chord ------------------------------------------------------

    /// <summary>True when recording is set to hold-to-talk, read from
    /// whatever sits in settings right now.</summary>
    private bool HoldMode =>
        _getSettings().RecordingMode == RecordingMode.Hold;

    private void RenderShortcutStep()
    {
        var settings = _getSettings();
        // Hold mode is read live from settings on every render, so switching modes elsewhere
        // changes the label, the keycaps and the copy on the next render.
        var hold = HoldMode;
        // Displayed from the stored chord the control just wrote — Change
        // flips the keycaps and the note below without a page reload.
        var label = hold
            ? HotkeyChord.DescribeHold(settings.HoldHotkeyModifiers, settings.HoldHotkeyVirtualKey)
            : HotkeyChord.Describe(settings.HotkeyModifiers, settings.HotkeyVirtualKey);
        var parts = hold
            ? HotkeyChord.HoldParts(settings.HoldHotkeyModifiers, settings.HoldHotkeyVirtualKey)
            : HotkeyChord.Parts(settings.HotkeyModifiers, settings.HotkeyVirtualKey);
        // In hold mode the step always shows as registered. _shortcutRegistered tracks only the
        // toggle chord's registration.
        var registered = hold || _shortcutRegistered;
        _body.Children.Clear();
        _body.Children.Add(StepDots(OnboardingFlow.IndexOf(_step)));
        _body.Children.Add(Spacer(28));
        _body.Children.Add(PermIcon("\uE765"));
        _body.Children.Add(Spacer(22));
        _body.Children.Add(StepTitle(hold ? "One key, held to talk" : registered ? "One shortcut, anywhere" : label + " is taken"));
        _body.Children.Add(Spacer(12));
        _body.Children.Add(StepBody(hold
            ? "Hold it in any app and speak. Release, and the text lands where your cursor is."
            : registered
                ? "Press it in any app and Selbebex starts listening. Press it again to stop — the text lands where your cursor is."
                : "Another app registered it first, so we couldn't claim it. Pick a different chord — you can change it later in Settings."));
        _body.Children.Add(Spacer(22));
        // The keycaps of an unclaimed toggle chord are drawn at 40% opacity.
        _body.Children.Add(Keycaps(parts, dim: !registered));
        _body.Children.Add(Spacer(22));
        _body.Children.Add(StatusRow(hold ? "Hold key ready" : registered ? "Shortcut registered" : "Not registered", registered, amberOff: !registered));
        if (_shortcutNote.Length > 0)
        {
            // The capture's own verdict line — claiming, unavailable,
            // escape — driven by the control's StatusChanged event.
            _body.Children.Add(Spacer(6));
            _body.Children.Add(Note(_shortcutNote, _shortcutNoteIsError));
        }
        _body.Children.Add(Spacer(22));
        // When registered, the secondary is Change and the primary is Continue. When not, the
        // secondary is Skip and the primary opens the capture.
        var secondary = registered
            ? Secondary("Change…", BeginCapture)
            : Secondary("Skip for now", Advance);
        var primary = registered
            ? Primary("Continue →", Advance, true)
            : Primary("Pick a shortcut", BeginCapture, true);
        _body.Children.Add(ActionsRow(secondary, primary));
    }

    private void BeginCapture()
    {
        // The capture control is built once and reused across re-entries. ExitStep cancels it
        // rather than discarding it, so its event handlers are attached only once.
        _shortcutCapture ??= BuildCapture();
        _shortcutCapture.Begin();
    }

    /// <summary>The production capture surface, wired for wizard use: its
    /// status line feeds the step's own note; <c>Captured</c> stores the
    /// picked chord and re-renders the keycaps and the status row.</summary>
    private HotkeyCaptureControl BuildCapture()
    {
        var capture = new HotkeyCaptureControl(_root, _rebindHotkey, _log,
            _hotkeyCaptureSuspend, _hotkeyCaptureResume, () => HoldMode, _rebindHold);
        capture.StatusChanged += (message, isError) =>
        {
            // Every status change rebuilds the whole step, so the note, the keycaps and the
            // buttons stay consistent.
            _shortcutNote = message;
            _shortcutNoteIsError = isError;
            RenderShortcutStep();
        };
        // The picked chord is written to the hold fields or the toggle fields according to the
        // mode at capture time. Only a toggle capture marks the shortcut as registered.
        capture.Captured += (modifiers, vk) =>
        {
            _shortcutNote = "";
            if (HoldMode)
                _applySettings(_getSettings() with { HoldHotkeyVirtualKey = vk, HoldHotkeyModifiers = modifiers });
            else
            {
                _shortcutRegistered = true;
                _applySettings(_getSettings() with { HotkeyVirtualKey = vk, HotkeyModifiers = modifiers });
            }
            RenderShortcutStep();
        };
        return capture;
    }

    // -- Demo step: the one-shot demo transcription round-trip -------------------------------

    /// <summary>Start the demo take: reuse the shell's recorder (one OS
    /// microphone — the wizard never opens its own). The caller (the
    /// toggle handler) already gated on coordinator Idle.</summary>
    private void StartDemoTake()
    {
        _demoText = null;
        _demoError = null;
        _demoState = DemoState.Waiting;
        try
        {
            // The shell's recorder is reused, so the demo and real dictation never hold two
            // captures on the microphone.
            _demoSession = _recorder.Start();
        }
        catch (Exception ex)
        {
            _demoSession = null;
            _demoError = ex.Message;
            RenderDemoStep();
            return;
        }
        // A start failure is shown inline as the error text, and no session is kept, so the next
        // hotkey press tries a fresh start.
        if (_demoSession.StartFailure is { } failure)
        {
            _demoSession = null;
            _demoError = failure;
            RenderDemoStep();
            return;
        }
        _hud.OnPhase(FlowPhase.Recording);
        RenderDemoStep();
    }

    /// <summary>Finish the demo take and run the real transcription call.
    /// The text is only shown, never clipboarded or pasted. Recorder →
    /// in-process encode (payload bytes never touch disk) → client;
    /// exhausted → terminal, failures → the card's inline error lane.</summary>
    private async Task StopDemoTakeAsync()
    {
        // The session is taken and the field cleared before any await. A second call, or an exit
        // during the stop, finds null and does nothing further.
        var session = _demoSession;
        _demoSession = null;
        if (session is null)
            return;
        // The HUD shows Transcribing only while the take is being stopped; it returns to Idle
        // before encoding and upload.
        _hud.OnPhase(FlowPhase.Processing);
        RecordedTake take;
        try
        {
            take = await session.StopAsync();
        }
        catch (Exception ex)
        {
            _hud.OnPhase(FlowPhase.Idle);
            _demoError = ex.Message;
            RenderDemoStep();
            return;
        }
        _hud.OnPhase(FlowPhase.Idle);
        // A failed take with no message falls back to a generic text, so the error note is never
        // empty.
        if (!take.Ok)
        {
            // Mic loss / policy refusal — an honest inline message.
            _demoError = take.Failure ?? "recording failed";
            RenderDemoStep();
            return;
        }
        // A take the metrics mark as not worth delivering is treated as silence and never sent.
        if (!take.Metrics.ShouldDeliver)
        {
            // Silence — honest, demo-specific (the real flow's silent abort).
            _demoError = "We didn't hear anything — try again a little closer to the mic.";
            RenderDemoStep();
            return;
        }

        byte[] payload;
        try
        {
            // The PCM is encoded into a byte array in memory and handed straight to the client.
            payload = await TransientEncoder.EncodeToBytesAsync(take.Pcm16Mono, take.SampleRate);
        }
        catch (Exception ex)
        {
            _demoError = ex.Message;
            RenderDemoStep();
            return;
        }
        try
        {
            // The file name only labels the payload for the call.
            var result = await _demoClient.TranscribeAsync(payload, "demo.m4a");
            _demoText = result.Text;
            _demoState = DemoState.Result;
        }
        catch (CloudException ex) when (ex.Kind == CloudErrorKind.OnboardingDemoExhausted)
        {
            _demoState = DemoState.Exhausted;
        }
        catch (CloudException ex)
        {
            _demoError = ex.Detail;
        }
        catch (Exception ex)
        {
            _demoError = ex.Message;
        }
        RenderDemoStep();
    }

    private void RenderDemoStep()
    {
        // A demo upload that returns after Skip or a hide finds another step showing: leave it.
        if (!_active || _step != OnboardingStep.Demo) return;
        _body.Children.Clear();
        _body.Children.Add(StepDots(OnboardingFlow.IndexOf(_step)));
        _body.Children.Add(Spacer(28));
        var settings = _getSettings();
        var hold = HoldMode;
        var demoParts = hold
            ? HotkeyChord.HoldParts(settings.HoldHotkeyModifiers, settings.HoldHotkeyVirtualKey)
            : HotkeyChord.Parts(settings.HotkeyModifiers, settings.HotkeyVirtualKey);

        switch (_demoState)
        {
            case DemoState.Result:
                _body.Children.Add(StepTitle("Here's what we heard"));
                _body.Children.Add(Spacer(12));
                _body.Children.Add(StepBody("That's your real transcription. Selbebex works."));
                _body.Children.Add(Spacer(18));
                // The genuine result, shown in the stage as proof the
                // round-trip worked — never clipboarded or pasted.
                _body.Children.Add(DemoResultStage(_demoText ?? ""));
                _body.Children.Add(Spacer(22));
                _body.Children.Add(ActionsRow(
                    Secondary("Try again", () => { _demoState = DemoState.Waiting; _demoText = null; RenderDemoStep(); }),
                    Primary("Continue →", Advance, true)));
                break;

            case DemoState.Exhausted:
                _body.Children.Add(StepTitle("Here's what we heard"));
                _body.Children.Add(Spacer(12));
                _body.Children.Add(StepBody("You've used up the free demo transcriptions on this account."));
                _body.Children.Add(Spacer(18));
                // The text for the exhausted state is staged at 13 px in the secondary tone.
                _body.Children.Add(Stage(Text("The demo is done here — real dictation still works the same way.",
                    Tokens.Brushes.Tx2, 13)));
                _body.Children.Add(Spacer(22));
                // Exhaustion is terminal — this card only advances.
                _body.Children.Add(ActionsRow(null, Primary("Continue →", Advance, true)));
                break;

            default:
                _body.Children.Add(StepTitle("Try it — say something"));
                _body.Children.Add(Spacer(12));
                var instruction = new TextBlock { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
                instruction.Inlines.Add(new Run(hold
                    ? "Hold your key, speak one sentence, release. "
                    : "Press your shortcut and speak one sentence. ") { Foreground = Tokens.Brushes.Tx1, FontSize = 13 });
                instruction.Inlines.Add(new Run("Nothing gets pasted — this is just a demo.")
                    { Foreground = Tokens.Brushes.Tx0, FontSize = 13, FontWeight = FontWeights.SemiBold });
                _body.Children.Add(instruction);
                _body.Children.Add(Spacer(18));
                var shortcutStage = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                shortcutStage.Children.Add(Keycaps(demoParts, dim: false));
                // The hint switches to "listening…" while a demo take is live, and re-renders on
                // start and stop keep it current.
                var shortcutHint = Text(_demoSession is not null ? "listening…" : "and start talking",
                    Tokens.Brushes.Tx2, 13);
                shortcutHint.Margin = new Thickness(8, 0, 0, 0);
                shortcutHint.VerticalAlignment = VerticalAlignment.Center;
                shortcutStage.Children.Add(shortcutHint);
                _body.Children.Add(Stage(shortcutStage));
                if (_demoError is not null)
                {
                    _body.Children.Add(Spacer(8));
                    _body.Children.Add(Note(_demoError, isError: true));
                }
                _body.Children.Add(Spacer(22));
                _body.Children.Add(ActionsRow(
                    Secondary("Skip", Advance),
                    Primary("Continue →", Advance, enabled: false)));
                break;
        }
    }

    /// <summary>The demo result: the genuine transcript in the stage.
    /// Text is selectable and copyable (a read-only box) — never
    /// clipboarded or pasted by the wizard itself.</summary>
    private static FrameworkElement DemoResultStage(string text)
    {
        var column = new StackPanel();
        column.Children.Add(Text("YOU SAID", Tokens.Brushes.Tx3, 9.5, FontWeights.SemiBold));
        // A read-only TextBox keeps the transcript selectable for the user's own copy, while the
        // wizard never writes it anywhere.
        var box = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = Tokens.Brushes.Tx0,
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };
        column.Children.Add(box);
        return Stage(column, left: true);
    }

    /// <summary>The done step's summary list: a card of rows, each a
    /// 13 px glyph + label / value, the value green when it is good.</summary>
    private static FrameworkElement SummaryList(params (string icon, string label, string value, bool good)[] rows)
    {
        var list = new StackPanel();
        for (int i = 0; i < rows.Length; i++)
        {
            var (icon, label, value, good) = rows[i];
            var grid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var glyph = Chrome.Glyph(icon, Tokens.Brushes.Tx2, 13);
            var labelText = Text(label, Tokens.Brushes.Tx1, 12.5);
            labelText.Margin = new Thickness(8, 0, 0, 0);
            var valueText = Text(value, good ? Tokens.Brushes.Green : Tokens.Brushes.Tx1, 12.5);
            valueText.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(glyph, 0);
            Grid.SetColumn(labelText, 1);
            Grid.SetColumn(valueText, 2);
            grid.Children.Add(glyph);
            grid.Children.Add(labelText);
            grid.Children.Add(valueText);
            var row = new Border { Child = grid };
            // Every row but the first gets a 1 px top border, so separators sit only between rows.
            if (i > 0)
                row.BorderThickness = new Thickness(0, 1, 0, 0);
            row.BorderBrush = Tokens.Brushes.Line;
            list.Children.Add(row);
        }
        var card = new Border { Background = Tokens.Brushes.Card, CornerRadius = new CornerRadius(14), Child = list };
        return card;
    }

    // -- The done screen: a gradient check mark, a summary list, one
    // primary call to action that finishes the wizard.
    private void RenderDoneStep()
    {
        var settings = _getSettings();
        var hold = HoldMode;
        var shortcutEcho = hold
            ? HotkeyChord.DescribeHold(settings.HoldHotkeyModifiers, settings.HoldHotkeyVirtualKey)
            : HotkeyChord.Describe(settings.HotkeyModifiers, settings.HotkeyVirtualKey);

        _body.Children.Clear();
        _body.Children.Add(StepDots(OnboardingFlow.IndexOf(_step)));
        _body.Children.Add(Spacer(28));
        _body.Children.Add(DoneMark());
        _body.Children.Add(Spacer(22));
        _body.Children.Add(StepTitle("You're all set."));
        _body.Children.Add(Spacer(12));
        _body.Children.Add(StepBody("Selbebex lives in your tray. Click the icon anytime, or press the shortcut to dictate."));
        _body.Children.Add(Spacer(18));
        // The microphone reads connected only when this run's check heard it.
        var micHeard = _micCheck?.State == MicCheckState.Heard;
        _body.Children.Add(SummaryList(
            ("\uE720", "Microphone", micHeard ? "connected" : "not confirmed", micHeard),
            ("\uE765", "Shortcut", shortcutEcho, false)));
        _body.Children.Add(Spacer(22));
        var cta = Chrome.ObCta("Start dictating →");
        cta.HorizontalAlignment = HorizontalAlignment.Stretch;
        cta.Click += (_, _) => Complete();
        _body.Children.Add(cta);
    }

    /// <summary>The done step's mark: an 80 px gradient circle with a
    /// centred 30 px check.</summary>
    private static FrameworkElement DoneMark()
    {
        var check = Chrome.Glyph("\uE73E", Tokens.Brushes.OnAccent, 30);
        var disc = new Border
        {
            Width = 80,
            Height = 80,
            CornerRadius = new CornerRadius(40),
            Background = Tokens.Gradients.DoneMark,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = check,
        };
        return disc;
    }

    // -- Building blocks ------------------------------------------------------

    /// <summary>The step indicator: N flat pips, the active one pill-wide
    /// in violet, completed ones in the past violet, future ones neutral
    /// line-2.</summary>
    private static FrameworkElement StepDots(int active, int count = 4)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        for (int i = 0; i < count; i++)
        {
            var pip = new Border
            {
                Height = 6,
                Width = i == active ? 22 : 6,
                CornerRadius = new CornerRadius(3),
                Background = i == active ? Tokens.Brushes.Violet
                    : i < active ? Tokens.Brushes.VioletPast
                    : Tokens.Brushes.Line2,
                Margin = new Thickness(i == 0 ? 0 : 6, 0, 0, 0),
            };
            stack.Children.Add(pip);
        }
        return stack;
    }

    /// <summary>The step's icon: an 84 px gradient circle with a centred
    /// 34 px glyph.</summary>
    private static FrameworkElement PermIcon(string glyph)
    {
        var icon = Chrome.Glyph(glyph, Tokens.Brushes.OnAccent, 34);
        var disc = new Border
        {
            Width = 84,
            Height = 84,
            CornerRadius = new CornerRadius(42),
            Background = Tokens.Gradients.PermIcon,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = icon,
        };
        return disc;
    }

    private static TextBlock StepTitle(string text)
    {
        var title = Text(text, Tokens.Brushes.Tx0, 17, FontWeights.SemiBold);
        title.TextAlignment = TextAlignment.Center;
        return title;
    }

    private static TextBlock StepBody(string text)
    {
        var body = Text(text, Tokens.Brushes.Tx1, 13);
        body.TextAlignment = TextAlignment.Center;
        return body;
    }

    /// <summary>The status pill: <paramref name="on"/> is a green-tinted
    /// pill with a green dot and label; otherwise a neutral card pill with
    /// an amber or muted dot and label.</summary>
    private static FrameworkElement StatusRow(string text, bool on, bool amberOff = false)
    {
        var dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = on ? Tokens.Brushes.Green : amberOff ? Tokens.Brushes.Amber : Tokens.Brushes.Tx3,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var label = Text(text, on ? Tokens.Brushes.Green : amberOff ? Tokens.Brushes.Amber : Tokens.Brushes.Tx2, 13);
        label.Margin = new Thickness(8, 0, 0, 0);
        var inner = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        inner.Children.Add(dot);
        inner.Children.Add(label);
        var pill = new Border
        {
            Background = on ? Tokens.Brushes.StatusOnBg : Tokens.Brushes.Card,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = inner,
        };
        return pill;
    }

    /// <summary>The mic-permission explain card: rows of a 22 px disc —
    /// amber for a warning, green otherwise — with a bold mark, then a
    /// title and a remedy line.</summary>
    private static FrameworkElement ExplainCard(params (string glyph, bool warn, string title, string body)[] rows)
    {
        var list = new StackPanel();
        foreach (var (glyph, warn, title, body) in rows)
        {
            var disc = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = warn ? Tokens.Brushes.ExplainAmberBg : Tokens.Brushes.ExplainGreenBg,
                Child = Center(Text(glyph, warn ? Tokens.Brushes.Amber : Tokens.Brushes.Green, 12, FontWeights.Bold)),
            };
            var titleText = Text(title, Tokens.Brushes.Tx0, 12, FontWeights.SemiBold);
            var bodyText = Text(body, Tokens.Brushes.Tx2, 11.5);
            bodyText.Margin = new Thickness(0, 2, 0, 0);
            var copy = new StackPanel();
            copy.Children.Add(titleText);
            copy.Children.Add(bodyText);
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(disc, 0);
            Grid.SetColumn(copy, 1);
            copy.Margin = new Thickness(12, 0, 0, 0);
            row.Children.Add(disc);
            row.Children.Add(copy);
            list.Children.Add(row);
        }
        var card = new Border
        {
            Background = Tokens.Brushes.Card,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12),
            Child = list,
        };
        return card;
    }

    /// <summary>The practice stage: a stroked card that centres (or
    /// left-aligns) its content.</summary>
    private static FrameworkElement Stage(FrameworkElement content, bool left = false)
    {
        return new Border
        {
            MinHeight = 104,
            Background = Tokens.Brushes.Card,
            BorderBrush = Tokens.Brushes.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = new ContentControl
            {
                Content = content,
                HorizontalContentAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>The keycap row: 22 px stroked keycaps with 12 px mono
    /// labels, 6 px apart; <paramref name="dim"/> fades a not-yet-registered
    /// chord's keycaps to 40%.</summary>
    private static FrameworkElement Keycaps(IReadOnlyList<string> parts, bool dim)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        for (int i = 0; i < parts.Count; i++)
        {
            var cap = new Border
            {
                Height = 22,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Tokens.Brushes.Card,
                BorderBrush = Tokens.Brushes.Line2,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 0, 7, 0),
                Opacity = dim ? 0.4 : 1,
                Child = Center(Chrome.Mono(parts[i], Tokens.Brushes.Tx1, 12, FontWeights.Medium)),
            };
            // Only caps after the first get the 6 px left gap, so the row stays centred on its
            // content.
            if (i > 0)
                cap.Margin = new Thickness(6, 0, 0, 0);
            row.Children.Add(cap);
        }
        return row;
    }

    /// <summary>Back/continue row: the back control anchors left, the
    /// primary CTA fills the right.</summary>
    private static FrameworkElement ActionsRow(FrameworkElement? secondary, FrameworkElement primary)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // With no secondary the first column stays empty, and the primary still sits in the right
        // column.
        if (secondary is not null)
        {
            Grid.SetColumn(secondary, 0);
            row.Children.Add(secondary);
        }
        Grid.SetColumn(primary, 2);
        row.Children.Add(primary);
        return row;
    }

    private static Button Secondary(string label, Action act)
    {
        var button = Chrome.ObSecondary(label);
        button.Click += (_, _) => act();
        return button;
    }

    private static Button Primary(string label, Action act, bool enabled)
    {
        var button = Chrome.ObCta(label);
        button.IsEnabled = enabled;
        button.Click += (_, _) => act();
        return button;
    }

    private static FrameworkElement Note(string text, bool isError) =>
        Center(Text(text, isError ? Tokens.Brushes.Rec : Tokens.Brushes.Tx3, 10.5));

    private static TextBlock Text(
        string text,
        System.Windows.Media.Brush brush,
        double size = 13,
        FontWeight? weight = null)
    {
        var t = Chrome.Text(text, brush, size, weight);
        // Every text built here is centre-aligned; callers that want other alignment set it on the
        // container.
        t.TextAlignment = TextAlignment.Center;
        return t;
    }

    private static TextBlock Center(TextBlock t)
    {
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    private static FrameworkElement Spacer(double height) =>
        new Border { Height = height };
}
