using System.IO;
using System.Windows.Forms;
using Selbebex.App.Audio;
using Selbebex.App.Hub;
using Selbebex.Core.Account;
using Selbebex.Core.Api;
using Selbebex.Core.Auth;
using Selbebex.Core.Chunking;
using Selbebex.Core.Config;
using Selbebex.Core.Deeplink;
using Selbebex.Core.Diagnostics;
using Selbebex.Core.Flow;
using Selbebex.Core.Hotkeys;
using Selbebex.Core.Hud;
using Selbebex.Core.Settings;
using Selbebex.Core.Startup;
using Selbebex.Core.Ui;
using Selbebex.Core.Vocabulary;

namespace Selbebex.App;

/// <summary>
/// Tray icon, context menu and app wiring for the Windows client.
/// </summary>
internal sealed class TrayShell : IDisposable
{
    private readonly System.Windows.Application _app;
    private readonly Log _log;
    private readonly AppEnvironment _env;
    private readonly SupabaseAuthService _auth;
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _signInOut;
    private readonly ToolStripMenuItem _dictate;
    private readonly ToolStripSeparator _dictateSep;
    private readonly ToolStripMenuItem _modeTranscribe;
    private readonly ToolStripMenuItem _modeCleanup;
    private readonly ToolStripMenuItem _modeTranslate;
    private readonly ToolStripMenuItem _targetMenu;
    private readonly RecordingFlowCoordinator _coordinator;
    private readonly HotkeyManager _hotkey;
    private readonly HoldHotkeyMonitor _holdMonitor;
    private readonly TextPaster _paster;
    private readonly HudStateMachine _hud = new();
    private readonly HudWindow _hudWindow;
    private readonly AccountStateStore _account;
    private readonly BillingClient _billing;
    private readonly MeClient _me;
    private readonly VocabularyStore _vocab;
    private readonly ILaunchAtLogin _launchAtLogin;
    private readonly WasapiTakeRecorder _recorder;
    private readonly OnboardingDemoClient _onboardingDemo;
    private readonly Func<bool> _hasUsableSession;

    private string _chord = "";
    private bool _hotkeyRegistered;
    private CompanionPanelWindow? _panel;
    private AppSettings _settings;

    public static string DefaultSettingsPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Selbebex",
            "settings.json");

    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            // Touching PackUriHelper runs its static setup, which registers the pack scheme.
            // Without it, the Uri constructor below can throw on a pack URI when no WPF resource
            // lookup has run yet.
            _ = System.IO.Packaging.PackUriHelper.UriSchemePack;
            var info = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/AppIcon/app.ico"));
            if (info is not null) return new System.Drawing.Icon(info.Stream);
        }
        catch { }
        // Any failure (missing resource, unreadable stream, bad icon data) falls back to the stock
        // application icon, so the tray icon is never left empty.
        return System.Drawing.SystemIcons.Application;
    }

    /// <summary>
    /// Wires the client graph over one shared <see cref="ApiClients"/> instance.
    /// <paramref name="startedAtLogin"/> marks activation by the logon autostart: when set and the
    /// first run is already complete, the tray starts quietly instead of opening the Companion.
    /// </summary>
    public TrayShell(
        System.Windows.Application app,
        AppEnvironment env,
        Log log,
        SupabaseAuthService auth,
        ApiClients clients,
        ILaunchAtLogin launchAtLogin,
        bool startedAtLogin = false)
    {
        _app = app;
        _log = log;
        _env = env;
        _auth = auth;
        _launchAtLogin = launchAtLogin;

        var loaded = SettingsStore.Load(DefaultSettingsPath);
        _settings = loaded.Settings;
        _log.Line($"settings: source={loaded.Source}{(loaded.Warning is null ? "" : $" ({loaded.Warning})")} path={DefaultSettingsPath}");
        // Defaults, or settings recovered from a fallback source, are written back at once so the
        // file exists from the next launch on.
        if (loaded.Source != SettingsSource.Loaded)
        {
            SettingsStore.Save(DefaultSettingsPath, _settings);
            _log.Line("settings: defaults written");
        }

        var prepared = LaunchAtLoginPolicy.RegisterOnFirstRun(_settings, _launchAtLogin, _log.Line);
        // The first-run policy returns a new record only when it changed something, so the file is
        // saved only in that case.
        if (prepared != _settings)
        {
            _settings = prepared;
            SettingsStore.Save(DefaultSettingsPath, _settings);
        }

        _account = new AccountStateStore(clients.Me.FetchAsync, _log.Line);
        _account.Changed += UpdateAuthUi;
        _account.Changed += SyncEntitlements;
        _billing = clients.Billing;
        _me = clients.Me;
        _vocab = new VocabularyStore(clients.Vocabulary, clients.HasUsableSession, _log.Line);
        _onboardingDemo = clients.OnboardingDemo;
        _hasUsableSession = clients.HasUsableSession;
        _recorder = new WasapiTakeRecorder(_log.Line);

        _coordinator = new RecordingFlowCoordinator(
            _recorder,
            TransientEncoder.EncodeToBytesAsync,
            (m4a, bucket, requestKey, dictationId, ct) => clients.Transcribe.TranscribeAsync(
                m4a,
                "take.m4a",
                new TranscribeOptions(Language: InputLanguage(), AudioRmsBucket: bucket, RequestKey: requestKey, DictationId: dictationId),
                ct: ct),
            (text, mode, source, target, dictationId, ct) => clients.Process.ProcessAsync(
                text, mode, source, target, ToneWireValue(EffectiveTone()), dictationId, ct),
            // Entitlement gates are applied at process time, from the current settings and entitlements.
            () =>
            {
                // This provider runs when the take is processed, not when it is recorded. An
                // output-mode or entitlement change during recording therefore applies to that
                // take.
                var mode = FeatureGate.EffectiveOutputMode(_settings.OutputMode, Entitlements);
                var (source, target) = LanguagePolicy.WireFor(_settings, mode);
                return (mode, source, target);
            },
            hasUsableSession: clients.HasUsableSession,
            log: _log.Line,
            chunkTranscribe: async (pcm, sampleRate, chunkIndex, dictationId, deliveryBudget, onRetry, ct) =>
            {
                var m4a = await TransientEncoder.EncodeToBytesAsync(pcm, sampleRate);
                return await clients.Transcribe.TranscribeAsync(
                    m4a,
                    $"chunk-{chunkIndex}.m4a",
                    new TranscribeOptions(
                        Language: InputLanguage(),
                        RequestKey: $"{dictationId}-{chunkIndex}",
                        DictationId: dictationId,
                        ChunkIndex: chunkIndex),
                    onRetry: onRetry,
                    deliveryBudgetOverride: deliveryBudget,
                    ct: ct);
            });

        // The flow bar is a HUD surface: the flow phase projects through the one HUD state machine.
        _hudWindow = new HudWindow(_hud, _log.Line);
        // In hold-to-talk, releasing the trigger is the stop action, so the HUD cancel control is
        // suppressed.
        _hudWindow.SuppressCancel = () => _settings.RecordingMode == RecordingMode.Hold;
        _hudWindow.PlacementProvider = () => _settings.HudPlacement;
        _recorder.LevelReady += _hudWindow.PushLevel;
        _hudWindow.OnCancel = () =>
        {
            _log.Line("dictation cancelled from the HUD");
            _coordinator.CancelActive();
        };
        _coordinator.PhaseChanged += phase =>
        {
            _hud.OnPhase(phase);
            UpdateDictateUi();
        };
        _paster = new TextPaster(_log.Line);
        // Delivery is fire-and-forget. DeliverAsync catches its own paste failures, so a faulted
        // task is not left unobserved.
        _coordinator.OnDeliver = text => _ = DeliverAsync(text);
        _coordinator.OnError = (op, detail) => Notify($"Dictation failed at {op}: {detail}", NoticeSeverity.Error, 6, NoticeMotion.ErrorGlitch);
        _coordinator.OnSilenceSkipped = () => Notify("Silent take — nothing was sent.");
        _coordinator.OnDeliveredPartial = reason => Notify(reason == "budget"
            ? "The service hit its daily limit — pasted what was transcribed before the stop."
            : "Connection hiccup — pasted everything that reached the server.", NoticeSeverity.Warning, 6);

        // 402 limit_weekly is a coordinator quota-exhaustion event, not a generic dictation error.
        _coordinator.OnQuotaExhausted = resetsAt =>
        {
            // Usage counters are refreshed from the server rather than adjusted locally.
            _ = _account.RefreshAsync();
            // The reset time is shown in local time. When the service gives no reset time, the
            // notice omits the sentence.
            var reset = resetsAt is { } d ? $" Resets {d.ToLocalTime():g}." : "";
            Notify($"Weekly word quota reached.{reset}", NoticeSeverity.Warning, 6, NoticeMotion.QuotaDance);
        };
        // 401 on the data plane: the session is gone — end it, clear the account state and ask for a new sign-in.
        _coordinator.OnSessionSignedOut = () =>
        {
            // The vocabulary is cleared together with the account state, so no list from the
            // expired session carries over to the next sign-in.
            _auth?.SignOut();
            _account.Clear();
            _vocab.Clear();
            UpdateAuthUi();
            Notify("Your session is no longer valid — sign in from the tray menu.", NoticeSeverity.Error, 6);
        };
        // A blocked record start while signed out asks the user to sign in.
        _coordinator.OnRecordBlockedSignedOut = () =>
            Notify("Sign in first — dictation needs an account.", NoticeSeverity.Warning);

        _hotkey = new HotkeyManager
        {
            Pressed = () =>
            {
                _log.Line("hotkey pressed");
                // While the Companion's onboarding claims the hotkey, the press is consumed there
                // and no recording starts.
                if (_panel?.TryHandleOnboardingHotkey() == true) return;
                _coordinator.ToggleRecording();
            },
        };

        // Hold-to-talk (advanced, opt-in): a monitor observes the trigger's press and release;
        // this is only the wiring into the existing start/stop and cancel paths.
        _holdMonitor = new HoldHotkeyMonitor(_log.Line)
        {
            HoldStarted = () =>
            {
                if (_panel?.TryHandleOnboardingHotkey() == true) return;
                // The phase checks keep hold start and hold release one-directional. A repeated
                // press event cannot stop a take, and a release cannot start one.
                if (_coordinator.Phase == FlowPhase.Idle) _coordinator.ToggleRecording();
            },
            HoldEnded = () =>
            {
                if (_panel?.TryHandleOnboardingHotkey() == true) return;
                if (_coordinator.Phase == FlowPhase.Recording) _coordinator.ToggleRecording();
            },
            HoldAborted = () =>
            {
                if (_panel?.TryHandleOnboardingHotkey() == true) return;
                // Aborting a hold cancels the take it started instead of stopping it, so nothing is
                // sent; a previous take still Processing is left to finish.
                if (_coordinator.Phase == FlowPhase.Recording) _coordinator.CancelActive();
            },
        };

        _signInOut = new ToolStripMenuItem("Sign in…", null, (_, _) => ToggleSignInOut())
        {
            Enabled = auth is not null,
        };

        _modeTranscribe = new ToolStripMenuItem("Raw transcript", null, (_, _) => SetOutputMode(OutputMode.Transcribe));
        _modeCleanup = new ToolStripMenuItem("Cleaned", null, (_, _) => SetOutputMode(OutputMode.Cleanup));
        _modeTranslate = new ToolStripMenuItem("Translate", null, (_, _) => SetOutputMode(OutputMode.Translation));
        var modeRoot = new ToolStripMenuItem("Output mode");
        modeRoot.DropDownItems.Add(_modeTranscribe);
        modeRoot.DropDownItems.Add(_modeCleanup);
        modeRoot.DropDownItems.Add(_modeTranslate);

        _targetMenu = new ToolStripMenuItem("Translate into");

        var openHub = new ToolStripMenuItem("Open Selbebex", null, (_, _) => ShowPanel());
        openHub.Font = new System.Drawing.Font(openHub.Font, System.Drawing.FontStyle.Bold);

        _icon = new NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Visible = true,
            Text = TrayTooltip.For(env),
            ContextMenuStrip = new ContextMenuStrip(),
        };
        // The host window is the primary desktop entry: double-click opens it.
        _icon.DoubleClick += (_, _) => ShowPanel();
        _icon.ContextMenuStrip.Items.Add(openHub);
        _icon.ContextMenuStrip.Items.Add(modeRoot);
        _icon.ContextMenuStrip.Items.Add(_targetMenu);
        // Sign-in / Sign-out lives in the Companion's Account tab; the tray keeps a compact fallback.
        _dictate = new ToolStripMenuItem("Start dictation", null, (_, _) => _coordinator.ToggleRecording())
        {
            Visible = false,   // the global hotkey stays primary
        };
        _dictateSep = new ToolStripSeparator { Visible = false };
        _icon.ContextMenuStrip.Items.Add(_dictateSep);
        _icon.ContextMenuStrip.Items.Add(_dictate);
        _icon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        _icon.ContextMenuStrip.Items.Add(_signInOut);
        _icon.ContextMenuStrip.Items.Add("Quit Selbebex", null, (_, _) => _app.Shutdown());

        // Registration failure keeps the tray dictate item available.
        ApplyHotkeyMode();
        if (!_hotkeyRegistered)
        {
            // A locked-out chord is disclosed, and the tray keeps an equal start/stop affordance.
            Notify($"The global hotkey {_chord} is unavailable (in use by another app). Start dictation from the tray menu.", NoticeSeverity.Error, 8);
        }

        UpdateAuthUi();
        UpdateDictateUi();
        UpdateModeChecks();
        // A restored session confirms the account and loads its vocabulary on launch; skipped
        // without a usable session.
        if (clients.HasUsableSession()) { _ = _account.RefreshAsync(); _ = _vocab.RefreshOnceIfNeededAsync(); }
        _log.Line($"tray ready; signedIn={_auth?.HasSession() ?? false} outputMode={_settings.OutputMode}");

        // First run shows the Companion's guided setup; a logon autostart never steals focus on
        // return visits. Shell presentation faults stay non-fatal.
        try
        {
            // On first run, before onboarding completes, the Companion always opens. On later runs
            // it opens unless the app was started by the logon autostart.
            if (!_settings.OnboardingCompleted || !startedAtLogin) ShowPanel();
        }
        catch (Exception e)
        {
            // A failure to show the window is logged and swallowed, so the tray keeps running.
            _log.Line($"first_run_present_failed {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>True while no recording or processing is in flight — the seam the second-instance
    /// activation path waits for before showing the Companion.</summary>
    public bool IsIdle => _coordinator.Phase == FlowPhase.Idle;

    /// <summary>
    /// A second launch's activation args arrived. Dictation needs no argument handling (it is the
    /// hotkey / tray path); any activation brings the Companion forward.
    /// </summary>
    public void OnActivated(IReadOnlyList<string> args)
    {
        EntryPoint.LogActivation(DeepLink.FirstIn(args), _log, "activation");
        ShowPanel();
    }

    private async Task DeliverAsync(string text)
    {
        _log.Line($"dictation delivered chars={text.Length}");
        // Remote-first: usage counters change only through a fresh remote read, never by local arithmetic.
        _ = _account.RefreshAsync();
        // Usage is refreshed before the empty check, because an empty result still reached the
        // server.
        if (string.IsNullOrWhiteSpace(text))
        {
            Notify("The take reached the server, but nothing was recognized in it.", NoticeSeverity.Info, 5);
            return;
        }
        try
        {
            var result = await _paster.PasteAsync(text);
            _log.Line($"paste ok={result.Ok}{(result.Ok ? "" : " stage=" + result.FailedStage)} dest[{result.Destination}] restore={result.RestoreOutcome}");
            if (!result.Ok)
            {
                // When the clipboard could not be set, the text exists nowhere else, so it is
                // shown in a dialog for manual copying. For the other failure stages, the text is
                // already on the clipboard.
                if (result.FailedStage == "clipboard_set")
                {
                    // Clipboard seam unavailable: never hide the processed text.
                    System.Windows.MessageBox.Show(text, "Selbebex — dictation (clipboard unavailable, copy from here)");
                }
                else
                {
                    Notify("Pasting failed — the text is on your clipboard, press Ctrl+V.", NoticeSeverity.Warning, 6, NoticeMotion.SavedBreath);
                }
            }
        }
        catch (Exception e)
        {
            // The text is still shown after an unexpected exception, so a finished take is never
            // lost silently.
            _log.Line("paste_unexpected " + e.GetType().Name + ": " + e.Message);
            // Never lose the dictation: keep the text and surface it.
            System.Windows.MessageBox.Show(text, "Selbebex — dictation");
        }
    }

    private void Notify(string text, NoticeSeverity severity = NoticeSeverity.Info, double dismissAfterSeconds = 4, NoticeMotion motion = NoticeMotion.None)
        => _hud.ShowNotice(new HudNotice(text, severity, TimeSpan.FromSeconds(dismissAfterSeconds), motion));

    // MARK: settings + output modes

    /// <summary>The input language the user picked for the effective output mode; null = auto-detect.</summary>
    private string? InputLanguage() => LanguagePolicy.InputFor(
        _settings, FeatureGate.EffectiveOutputMode(_settings.OutputMode, Entitlements));

    /// <summary>The effective tone under the current entitlements — the flow's tone provider.</summary>
    private Tone? EffectiveTone() => FeatureGate.EffectiveTone(
        FeatureGate.EffectiveOutputMode(_settings.OutputMode, Entitlements), _settings.Tone, Entitlements);

    /// <summary>
    /// This maps a tone to the value sent to the service. A null tone, or one not listed, sends no
    /// tone.
    /// </summary>
    private static string? ToneWireValue(Tone? tone) => tone switch
    {
        null => null,
        Tone.Casual => "casual",
        Tone.Neutral => "neutral",
        Tone.Formal => "formal",
        _ => null,
    };

    private void SetOutputMode(OutputMode mode) => ApplySettings(_settings with { OutputMode = mode });

    /// <summary>The single apply path: settings change + menu rebuild, for both tray and Hub edits.</summary>
    private void ApplySettings(AppSettings next)
    {
        // Records compare by value, so an unchanged edit skips the disk write, the hotkey
        // rebinding and the menu rebuild.
        if (next == _settings) return;
        var previous = _settings;
        _settings = next;
        SettingsStore.Save(DefaultSettingsPath, _settings);
        _log.Line($"settings applied outputMode={_settings.OutputMode} tone={_settings.Tone}");
        // The trigger is rebuilt only when the recording mode or a chord changed. Re-registering
        // on every edit would briefly release the hotkey and could lose it to another app.
        if (previous.RecordingMode != next.RecordingMode
            || previous.HotkeyModifiers != next.HotkeyModifiers
            || previous.HotkeyVirtualKey != next.HotkeyVirtualKey
            || previous.HoldHotkeyModifiers != next.HoldHotkeyModifiers
            || previous.HoldHotkeyVirtualKey != next.HoldHotkeyVirtualKey)
            ApplyHotkeyMode();
        UpdateModeChecks();
        _panel?.SyncSettings();
    }

    /// <summary>Installs exactly one trigger: the hold monitor or the registered tap hotkey.</summary>
    private void ApplyHotkeyMode()
    {
        var isHold = _settings.RecordingMode == RecordingMode.Hold;
        if (isHold)
        {
            // Only one trigger is installed at a time. Leaving both installed would make one key
            // press start and stop a take twice.
            _hotkey.Unregister();
            _holdMonitor.Arm(_settings.HoldHotkeyModifiers, _settings.HoldHotkeyVirtualKey);
            _chord = HotkeyChord.DescribeHold(_settings.HoldHotkeyModifiers, _settings.HoldHotkeyVirtualKey);
            // The hold monitor has no registration that can fail, so hold mode always counts as
            // registered. The "hotkey unavailable" notice and the tray start item therefore apply
            // only to tap mode.
            _hotkeyRegistered = true;
            _log.Line("hold_armed trigger=" + _chord);
        }
        else
        {
            _holdMonitor.Disarm();
            _hotkeyRegistered = _hotkey.TryRegister(_settings.HotkeyModifiers, _settings.HotkeyVirtualKey, out var error);
            _chord = HotkeyChord.Describe(_settings.HotkeyModifiers, _settings.HotkeyVirtualKey);
            _log.Line(_hotkeyRegistered ? "hotkey registered chord=" + _chord : $"hotkey_register_failed chord={_chord} error={error}");
        }

        // The tray start item and its separator share one visibility flag, so the separator never
        // shows without the item.
        var policy = DictationEntryPolicy.For(_chord, _hotkeyRegistered, isHold);
        _dictateSep.Visible = policy.ShowTrayStartItem;
        _dictate.Visible = policy.ShowTrayStartItem;
        UpdateDictateUi();
    }

    /// <summary>Translation targets = the persisted list (order persisted, first = default). Hidden off TRANSLATE.</summary>
    private void UpdateTargetMenu()
    {
        // Visibility follows the effective mode, not the stored one. A stored Translate mode that
        // the entitlements downgrade hides the menu.
        var mode = FeatureGate.EffectiveOutputMode(_settings.OutputMode, Entitlements);
        _targetMenu.Visible = mode == OutputMode.Translation;
        if (!_targetMenu.Visible) return;
        // The items are rebuilt on each update so the check mark follows the persisted list and
        // its current target.
        _targetMenu.DropDownItems.Clear();
        foreach (var language in _settings.SavedLanguages)
        {
            // Each menu item captures its own copy of the language for its click handler.
            var picked = language;
            var item = new ToolStripMenuItem(
                LanguageCatalog.DisplayName(language),
                null,
                (_, _) => ApplySettings(LanguagePolicy.PickTranslateTo(_settings, picked)))
            {
                // Language codes are compared ignoring case.
                Checked = string.Equals(language, _settings.TranslateOutputLanguage, StringComparison.OrdinalIgnoreCase),
            };
            _targetMenu.DropDownItems.Add(item);
        }
    }

    private void UpdateModeChecks()
    {
        var effective = FeatureGate.EffectiveOutputMode(_settings.OutputMode, Entitlements);
        _modeTranscribe.Checked = effective == OutputMode.Transcribe;
        _modeCleanup.Checked = effective == OutputMode.Cleanup;
        _modeTranslate.Checked = effective == OutputMode.Translation;
        // With no account snapshot yet, Translate stays enabled. It is greyed out only when the
        // entitlements explicitly disable it.
        _modeTranslate.Enabled = Entitlements?.TranslationEnabled ?? true;
        UpdateTargetMenu();
    }

    /// <summary>Remote-first entitlements: the ONLY source is the last read model — nothing persisted.</summary>
    private MeEntitlements? Entitlements => _account.Snapshot?.Entitlements;

    /// <summary>
    /// Processing disables the tray item, so a click cannot toggle the flow while a take is being
    /// sent.
    /// </summary>
    private void UpdateDictateUi()
    {
        (_dictate.Text, _dictate.Enabled) = _coordinator.Phase switch
        {
            FlowPhase.Idle => ("Start dictation", true),
            FlowPhase.Recording => ("Stop dictation", true),
            FlowPhase.Processing => ("Processing…", false),
            _ => ("Start dictation", true),
        };
    }

    // MARK: Supabase account

    private void ToggleSignInOut()
    {
        if (_auth is null) return;
        if (_auth.HasSession())
        {
            _auth.SignOut();
            _account.Clear();
            _vocab.Clear();
            _log.Line("signed out");
            UpdateAuthUi();
        }
        else
        {
            // Usable sign-in is a Companion flow; the tray surface does not duplicate the form.
            ShowPanel();
        }
    }

    private async Task DeleteAccountAsync()
    {
        await _me.DeleteAsync();
        // The token is spent with the row; clear the local session so no retry runs against it.
        _auth?.SignOut();
        _account.Clear();
        _vocab.Clear();
        _log.Line("account deleted");
        UpdateAuthUi();
    }

    private void OnPanelSignedIn()
    {
        _log.Line("signed in");
        // The previous account is erased before the new one hydrates.
        _account.Clear();
        _ = _account.RefreshAsync();
        // The vocabulary is cleared before the refresh so the newly signed-in account loads its
        // own list.
        _vocab.Clear();
        _ = _vocab.RefreshOnceIfNeededAsync();
        UpdateAuthUi();
    }

    private void ShowPanel()
    {
        // The panel is created once and reused. Later calls only bring it forward, and the
        // SignedIn handler is attached only once.
        if (_panel is null)
        {
            _panel = new CompanionPanelWindow(
                _account,
                _billing,
                _vocab,
                isSignedIn: _hasUsableSession,
                auth: _auth,
                getSettings: () => _settings,
                applySettings: ApplySettings,
                env: _env,
                hotkeyRegistered: () => _hotkeyRegistered,
                onQuit: () => _app.Shutdown(),
                rebindHotkey: RebindHotkey,
                launchAtLogin: _launchAtLogin,
                recorder: _recorder,
                hud: _hud,
                onboardingDemo: _onboardingDemo,
                coordinatorPhase: () => _coordinator.Phase,
                onSignOut: ToggleSignInOut,
                log: _log.Line,
                hotkeyCaptureSuspend: SuspendHotkeyForCapture,
                hotkeyCaptureResume: ResumeHotkeyAfterCapture,
                rebindHold: RebindHoldTrigger,
                onDeleteAccount: DeleteAccountAsync);
            _panel.SignedIn += OnPanelSignedIn;
        }
        _panel.Present();
    }

    // The Companion's guided first run owns the physical keyboard while it captures the chord; the
    // global hotkey (or hold monitor) stays released until it leaves the window.
    private void SuspendHotkeyForCapture()
    {
        // Both triggers are released regardless of mode. Resuming reinstalls only the one that the
        // current settings select.
        _hotkey.Unregister();
        _holdMonitor.Disarm();
        _log.Line("hotkey_suspended_for_capture");
    }

    private void ResumeHotkeyAfterCapture()
    {
        // Resuming goes through the normal mode path, so a failed re-registration shows the tray
        // start item again.
        ApplyHotkeyMode();
        _log.Line("hotkey_resumed_after_capture");
    }

    /// <summary>
    /// Tap-mode picker "Keep". A failed registration restores the PREVIOUS chord from the settings.
    /// Returns whether the new chord is now active.
    /// </summary>
    private bool RebindHotkey(int modifiers, int virtualKey)
    {
        // The old chord is released first so the same key combination can be registered again.
        _hotkey.Unregister();
        if (_hotkey.TryRegister(modifiers, virtualKey, out var err))
        {
            _log.Line("hotkey rebound chord=" + HotkeyChord.Describe(modifiers, virtualKey));
            return true;
        }

        _log.Line($"hotkey_rebind_failed chord={HotkeyChord.Describe(modifiers, virtualKey)} error={err}");
        // Restore the previous chord so dictation keeps working, then report the failure.
        if (!_hotkey.TryRegister(_settings.HotkeyModifiers, _settings.HotkeyVirtualKey, out var restoreErr))
            _log.Line($"hotkey_restore_failed error={restoreErr}");
        return false;
    }

    /// <summary>
    /// Hold-mode capture "Keep". Chords that are not usable as a hold trigger are rejected here;
    /// returns whether the new chord is accepted.
    /// </summary>
    private bool RebindHoldTrigger(int modifiers, int virtualKey)
    {
        // The hold chord is only validated here. The monitor is armed with the chord once the
        // settings are applied.
        if (!HotkeyChord.IsUsableHold(modifiers, virtualKey)) return false;
        _log.Line("hold trigger rebound " + HotkeyChord.DescribeHold(modifiers, virtualKey));
        return true;
    }

    private void SyncEntitlements()
    {
        var snapshot = _account.Snapshot;
        // The vocabulary limit is applied only while a snapshot exists. The mode menu is refreshed
        // in either case.
        if (snapshot is not null) _vocab.ApplyEntitlements(snapshot.Entitlements.VocabularyActiveMax);
        UpdateModeChecks();
        _panel?.SyncSettings();
    }

    private void UpdateAuthUi()
    {
        _signInOut.Text = _auth?.HasSession() == true ? "Sign out" : "Sign in…";
        _panel?.SyncAuth();
    }

    public void Dispose()
    {
        _hotkey.Dispose();
        _holdMonitor.Dispose();
        // The hotkey and hold monitor are disposed first, so no trigger can start a new take while
        // the active one is cancelled and the windows close.
        _coordinator.CancelActive();
        _panel?.Close();
        _hudWindow.Close();
        // The icon is hidden before disposal so it does not linger in the notification area.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
