using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Selbebex.Core.Api;
using Selbebex.Core.Audio;
using Selbebex.Core.Chunking;
using Selbebex.Core.Settings;

namespace Selbebex.Core.Flow;

/// <summary>
/// The dictation state machine: toggle start/stop, the first-wins stop-signal race (hotkey, cloud
/// chunk stop, no-words window, low speech density), the Processing-only cancel, the silence
/// watchdog, and the whole-take and chunked release paths. Platform-pure: every side effect goes
/// out through injectable handlers.
///
/// Exactly one stop at a time — the first stop signal while Recording flips the phase, every later
/// signal sees non-Recording and returns; Processing is unstoppable except by cancel.
///
/// Phase changes fire PhaseChanged from whichever thread transitioned; the App marshals to the UI
/// thread.
/// </summary>
public sealed class RecordingFlowCoordinator
{
    private readonly ITakeRecorder _recorder;
    private readonly EncodeHandler _encode;
    private readonly TranscribeHandler _transcribe;
    private readonly ProcessHandler _process;
    private readonly OutputModeProvider _outputModeProvider;
    private readonly Func<bool> _hasUsableSession;
    private readonly TimeSpan _noSpeechWindow;
    private readonly TimeSpan _silenceWatchdogTick;
    private readonly int _speakingSampleFloor;
    private readonly Action<string>? _log;
    private readonly ChunkedDictationManager.ChunkTranscribeHandler? _chunkTranscribe;
    private ITakeSession? _session;
    private string _dictationId = "";   // passed to transcribe and process to correlate the dictation's requests
    private (OutputMode, string, string) _latchedMode;
    private CancellationTokenSource? _watchdogCts;
    private CancellationTokenSource? _dictationCts;   // hotkey/Esc cancel; per-dictation lifetime
    private Task? _dictationTask;
    private readonly List<bool> _speakingSamples = [];

    // Per-dictation chunking. The manager exists only when the take arrives as a chunked session
    // with a chunk-transcribe handler wired; otherwise the whole-take path below runs unchanged and
    // no manager is ever created.
    private ChunkedDictationManager? _activeManager;
    private bool _didActivateChunking;

    /// Fires with the processed (or raw, for transcribe mode) text.
    public Action<string>? OnDeliver;

    /// Non-auth failures: (operation, wire detail) — e.g. ("transcribe", "audio_missing").
    public Action<string, string>? OnError;

    /// Fires when an upload/process fails because the session is gone (sign-in screen).
    public Action? OnSessionSignedOut;

    /// A record-hotkey press while no usable session exists: no take starts, nothing is uploaded;
    /// the App shows the sign-in prompt instead.
    public Action? OnRecordBlockedSignedOut;

    /// 429 quota_exceeded (transcription and output-processing quotas). Carries the server-quoted
    /// reset for the toast's window, or null when the response quoted none — the toast then renders
    /// its static hint instead.
    public Action<DateTimeOffset?>? OnQuotaExhausted;

    /// The take held nothing worth sending. The coordinator is back in Idle.
    public Action? OnSilenceSkipped;

    /// A chunked dictation delivered partial text after a budget stop — "budget" — or after a
    /// missing chunk — "gap" — so the App shows the partial toast. Never fires for a single take.
    public Action<string>? OnDeliveredPartial;

    /// Idle until ToggleRecording; Recording while a take is live; Processing from a stop signal
    /// until the text delivers or the dictation ends. Cancel discards the take from Recording, or
    /// cancels the in-flight requests from Processing.
    public FlowPhase Phase { get; private set; }

    public RecordingFlowCoordinator(
        ITakeRecorder recorder,
        EncodeHandler encode,
        TranscribeHandler transcribe,
        ProcessHandler process,
        OutputModeProvider outputModeProvider,
        Func<bool>? hasUsableSession = null,
        TimeSpan? noSpeechWindow = null,
        TimeSpan? silenceWatchdogTick = null,
        int speakingSampleFloor = 2,
        Action<string>? log = null,
        ChunkedDictationManager.ChunkTranscribeHandler? chunkTranscribe = null)
    {
        _recorder = recorder;
        _encode = encode;
        _transcribe = transcribe;
        _process = process;
        _outputModeProvider = outputModeProvider;
        // Without a session check every take is allowed to start.
        _hasUsableSession = hasUsableSession ?? (() => true);
        _noSpeechWindow = noSpeechWindow ?? TimeSpan.FromSeconds(300);
        _silenceWatchdogTick = silenceWatchdogTick ?? TimeSpan.FromSeconds(5);
        _speakingSampleFloor = speakingSampleFloor;
        _log = log;
        _chunkTranscribe = chunkTranscribe;
    }

    public delegate Task<byte[]> EncodeHandler(byte[] pcm16Mono, int sampleRate);

    public delegate Task<string> TranscribeHandler(
        byte[] m4a,
        string audioRmsBucket,
        string requestKey,
        string dictationId,
        CancellationToken ct);

    public delegate Task<string> ProcessHandler(
        string text,
        ProcessMode mode,
        string sourceLanguage,
        string targetLanguage,
        string dictationId,
        CancellationToken ct);

    public delegate (OutputMode, string, string) OutputModeProvider();

    public event Action<FlowPhase>? PhaseChanged;

    /// Exposed for tests: the in-flight dictation task, to await completion deterministically.
    public Task DictationTaskForTesting => _dictationTask!;

    /// The record hotkey: Idle starts recording, Recording stops and begins processing, Processing
    /// is dead input.
    public void ToggleRecording()
    {
        switch (Phase)
        {
            case FlowPhase.Idle:
                StartDictation();
                break;
            case FlowPhase.Recording:
                HandleStopSignal(StopSignal.Hotkey);
                break;
            case FlowPhase.Processing:
                break;   // cancel-only while processing
        }
    }

    /// The cancel hotkey: Recording discards the take; Processing cancels the dictation's token,
    /// which the uploads and the output processing observe. In Idle there is nothing to cancel.
    public void CancelActive()
    {
        switch (Phase)
        {
            case FlowPhase.Recording:
                CancelRecording();
                break;
            case FlowPhase.Processing:
                _dictationCts?.Cancel();
                break;
        }
    }

    /// The silence watchdog's evaluation, exposed for tests to drive without real timing.
    public void EvaluateSpeechDensityForTesting()
    {
        EvaluateSpeechDensity();
    }

    // ---- Dictation lifecycle ----

    private void StartDictation()
    {
        // A revoked session never opens a new take: every upload would be a guaranteed 401.
        if (!_hasUsableSession())
        {
            _log?.Invoke("flow_record_blocked_signed_out");
            OnRecordBlockedSignedOut?.Invoke();
            return;
        }

        ITakeSession session;
        try
        {
            session = _recorder.Start();
        }
        catch (Exception ex)
        {
            FailLocal("record_start", ex.GetType().Name + ": " + ex.Message);
            return;
        }

        // Check the start failure explicitly — never a success-bool fallback.
        var startFailure = session.StartFailure;
        if (startFailure is not null)
        {
            FailLocal("record_start", startFailure);
            return;
        }

        _session = session;
        // A fresh id per dictation; all transcribe and process requests of this take carry it.
        _dictationId = Guid.NewGuid().ToString();
        // The output mode is latched at start, so changing settings mid-take does not alter how
        // this take is processed.
        _latchedMode = _outputModeProvider();
        lock (_speakingSamples) _speakingSamples.Clear();
        // A new token source per dictation; the cancel hotkey reaches only the current take's
        // requests.
        _dictationCts = new CancellationTokenSource();
        _didActivateChunking = false;
        _activeManager = null;

        // Chunking wires only onto a chunked session with a chunk-transcribe client.
        if (session is IChunkedTakeSession chunkedSession && _chunkTranscribe is not null)
        {
            var dictationId = _dictationId;
            var transcribeOnly = _latchedMode.Item1 == OutputMode.Transcribe;
            var chunkTranscribe = _chunkTranscribe;
            var log = _log;

            // The manager captures THIS dictation's cancellation token, so a later dictation's fresh
            // CTS can never cancel this manager's in-flight requests.
            var manager = new ChunkedDictationManager(
                dictationId,
                transcribeOnly,
                chunkTranscribe,
                ct: _dictationCts.Token,
                log: log);

            // A stop signal is a stop signal wherever it came from: the first one while Recording wins.
            manager.OnChunkStop = (kind, _) =>
            {
                HandleStopSignal(kind == ChunkedDictationManager.StopKind.Quota
                    ? StopSignal.ChunkQuota
                    : StopSignal.ChunkBudget);
            };
            manager.OnNoWordsWindow = () => HandleStopSignal(StopSignal.NoWords);
            _activeManager = manager;

            chunkedSession.SegmentReady += segment => OnSegmentEmitted(manager, segment);
        }

        SetPhase(FlowPhase.Recording);
        StartSilenceWatchdog();
    }

    /// The first segment commits the dictation to chunking; every segment enqueues for upload.
    private void OnSegmentEmitted(ChunkedDictationManager manager, PcmSegment segment)
    {
        // Only the manager of the current dictation may commit chunking; a segment raised by an
        // older session's handler still enqueues on its own manager but never commits the new
        // dictation.
        if (segment.Index == 0 && ReferenceEquals(manager, _activeManager))
        {
            CommitToChunking();
        }

        manager.Enqueue(segment);
    }

    /// Commit this dictation to the chunked route: the manager moves to its uploading phase.
    /// Idempotent — the first chunk commits, later ones find it active.
    private void CommitToChunking()
    {
        if (Phase != FlowPhase.Recording || _didActivateChunking) return;

        _didActivateChunking = true;
        _log?.Invoke("flow_chunking_activated");
        _activeManager?.BeginUploading();
    }

    private void HandleStopSignal(StopSignal signal)
    {
        // Phase is read without a lock; when stop signals from the hotkey, the manager callbacks and
        // the watchdog interleave here, StopRecordingAndProcess lets only the one that takes the
        // session through.
        var applied = Phase == FlowPhase.Recording;
        _log?.Invoke($"flow_stop_signal signal={signal} phase={Phase} applied={applied}");
        if (applied)
        {
            StopRecordingAndProcess();
        }
        // Anything else — a second hotkey tap, a stale timer — is a no-op: the first stop signal
        // always wins, every later one sees a non-Recording phase.
    }

    private void StopRecordingAndProcess()
    {
        if (Phase != FlowPhase.Recording) return;
        // The session is per-dictation; taking it atomically makes the first stop signal the only one.
        var session = Interlocked.Exchange(ref _session, null);
        if (session is null) return;

        StopWatchdog();
        SetPhase(FlowPhase.Processing);
        // The session is nulled before the release task starts, so the watchdog's density check,
        // which requires a live session, stops sampling this take at once.
        _dictationTask = RunReleaseAsync(session, _dictationId, _latchedMode, _dictationCts!.Token);
    }

    /// Cancel discards the take: signal stop, drain, no delivery, back to Idle.
    private void CancelRecording()
    {
        if (Phase != FlowPhase.Recording) return;
        var session = Interlocked.Exchange(ref _session, null);
        if (session is null) return;

        StopWatchdog();
        CancelManager();
        // Cancel passes through Processing so the record hotkey is dead input while the session
        // drains; DiscardAsync then returns to Idle.
        SetPhase(FlowPhase.Processing);
        _dictationTask = DiscardAsync(session);
    }

    private void CancelManager()
    {
        _activeManager?.Cancel();
        _activeManager = null;
    }

    private async Task DiscardAsync(ITakeSession session)
    {
        try
        {
            await session.StopAsync();
        }
        catch
        {
            // Best-effort: the session is being thrown away regardless.
        }

        _log?.Invoke("flow_recording_cancelled");
        SetPhase(FlowPhase.Idle);
    }

    // ---- Silence watchdog ----

    private void StartSilenceWatchdog()
    {
        _watchdogCts = new CancellationTokenSource();
        _ = WatchdogLoopAsync(_watchdogCts.Token);
    }

    private async Task WatchdogLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_silenceWatchdogTick, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // A phase check after each delay ends the loop for a take that already stopped, even
            // if the token cancel raced the delay.
            if (Phase != FlowPhase.Recording) return;
            EvaluateSpeechDensity();
        }
    }

    /// Sliding window over the last `noSpeechWindow / silenceWatchdogTick` speaking samples: once
    /// the window is full and holds no more than `speakingSampleFloor` speaking samples, the take
    /// stops. Any speech beyond the floor anywhere in the window keeps it alive.
    private void EvaluateSpeechDensity()
    {
        var session = _session;
        if (Phase != FlowPhase.Recording || session is null) return;

        int speakingHits;
        // The hotkey thread clears the samples when it stops the take, so the window is read and
        // written under its own lock.
        lock (_speakingSamples)
        {
            _speakingSamples.Add(session.IsSpeaking);
            // The window holds noSpeechWindow divided by the tick, rounded and at least 1; with the
            // defaults 300 s / 5 s that is 60 samples, so the take stops after a full 60 ticks hold at
            // most 2 speaking samples.
            var windowCount = Math.Max(
                1,
                (int)Math.Round(_noSpeechWindow.TotalSeconds / _silenceWatchdogTick.TotalSeconds));
            if (_speakingSamples.Count > windowCount)
            {
                // Trims the oldest samples so the list never exceeds the window; a tick larger than
                // the window gives a one-sample window.
                _speakingSamples.RemoveRange(0, _speakingSamples.Count - windowCount);
            }

            if (_speakingSamples.Count != windowCount) return;   // window not full yet

            speakingHits = _speakingSamples.Count(sample => sample);
        }
        if (speakingHits > _speakingSampleFloor) return;   // more than the floor: speech still present

        HandleStopSignal(StopSignal.LowSpeechDensity);
    }

    private void StopWatchdog()
    {
        _watchdogCts?.Cancel();
        _watchdogCts = null;
        // Clearing the samples here means a new take always starts with an empty window and cannot
        // inherit silence counted in a previous one.
        lock (_speakingSamples) _speakingSamples.Clear();
    }

    // ---- Release path: stop → silence gate → encode → upload → process → deliver ----

    /// Dispatches the release to the whole-take path (below) or, on a chunked session with an
    /// active manager, to the chunked-capable release.
    private async Task RunReleaseAsync(ITakeSession session, string dictationId, (OutputMode, string, string) latched, CancellationToken ct)
    {
        if (session is IChunkedTakeSession chunked && _activeManager is { } manager)
        {
            await RunChunkedCapableReleaseAsync(chunked, manager, dictationId, latched, ct);
            return;
        }

        RecordedTake take;
        try
        {
            take = await session.StopAsync();
        }
        catch (Exception ex)
        {
            FailLocal("record_stop", ex.GetType().Name + ": " + ex.Message);
            return;
        }

        if (!take.Ok)
        {
            FailLocal("record_stop", take.Failure ?? "unknown");
            return;
        }

        LogTake(take.Metrics);

        if (!take.Metrics.ShouldDeliver)
        {
            SkipSilence();   // no encode/upload
            return;
        }

        await ReleaseSingleAsync(
            take.Pcm16Mono,
            take.SampleRate,
            take.Metrics.RmsBucket,
            dictationId,
            latched,
            ct);
    }

    /// The take line — peak/mean levels, the bucket labeling the request, speech flips, whether
    /// speech was seen live, and the delivery decision.
    private void LogTake(TakeMetrics m)
    {
        _log?.Invoke($"flow_take peak={m.PeakRms:0.00000} mean={m.MeanRms:0.00000} bucket={m.RmsBucket} " +
                     $"flips={m.SpeechFlips} spokeLive={m.EverSpokeLive} deliver={m.ShouldDeliver}");
    }

    /// Silence-skipped: no encode, no upload. Shared by both release routes.
    private void SkipSilence()
    {
        _log?.Invoke("flow_skipped_silence");
        SetPhase(FlowPhase.Idle);
        OnSilenceSkipped?.Invoke();
    }

    /// The single-artifact release: one encode + one transcribe, then the output-mode process and
    /// delivery. Used by every whole take and by a chunked-capable take that never activated chunking.
    private async Task ReleaseSingleAsync(
        byte[] pcm16Mono,
        int sampleRate,
        string rmsBucket,
        string dictationId,
        (OutputMode, string, string) latched,
        CancellationToken ct)
    {
        byte[] m4a;
        try
        {
            m4a = await _encode(pcm16Mono, sampleRate);
        }
        catch (OperationCanceledException)
        {
            // A cancel during encode returns to Idle without any error or delivery callback.
            SetPhase(FlowPhase.Idle);   // cancel — silently
            return;
        }
        catch (Exception ex)
        {
            FailLocal("encode", ex.GetType().Name + ": " + ex.Message);
            return;
        }

        string transcript;
        try
        {
            transcript = await _transcribe(
                m4a,
                rmsBucket,
                Guid.NewGuid().ToString(),
                dictationId,        // transcribe + process are both correlatable to this dictation
                ct);
        }
        catch (OperationCanceledException)
        {
            SetPhase(FlowPhase.Idle);   // a canceled upload produces no signed-out/error surface
            return;
        }
        catch (CloudException ex)
        {
            Fail("transcribe", ex);
            return;
        }
        catch (Exception ex)
        {
            FailLocal("transcribe", ex.GetType().Name);
            return;
        }

        var delivered = await ProcessForModeAsync(transcript, dictationId, latched, ct);
        if (delivered is null) return;

        // Phase returns to Idle before OnDeliver, so a handler that starts a new take sees Idle.
        SetPhase(FlowPhase.Idle);
        OnDeliver?.Invoke(delivered.Value.text);
        if (delivered.Value.quotaExhausted)
        {
            OnQuotaExhausted?.Invoke(delivered.Value.quotaReset);
        }
    }

    /// The output-mode process for a completed transcript (Clean/Translate/Transcribe) — the
    /// shared tail of both release routes.
    ///
    /// Returns null when delivery is abandoned (canceled, or the process call failed and the
    /// coordinator has already transitioned to its error/sign-out state); otherwise the
    /// deliverable — on process quota-exhaustion that is the RAW local transcript, flagged as
    /// quota-exhausted with the server-quoted reset (null when the 429 quoted none).
    private async Task<(string text, bool quotaExhausted, DateTimeOffset? quotaReset)?> ProcessForModeAsync(
        string text,
        string dictationId,
        (OutputMode, string, string) latched,
        CancellationToken ct)
    {
        var (outputMode, sourceLanguage, targetLanguage) = latched;

        var processMode = outputMode switch
        {
            OutputMode.Transcribe => (ProcessMode?)null,   // raw local transcript, no process call
            OutputMode.Cleanup => ProcessMode.Clean,
            OutputMode.Translation => ProcessMode.Translate,
            _ => null,
        };
        if (processMode is not { } mode)
        {
            return (text, false, null);
        }

        try
        {
            var processed = await _process(text, mode, sourceLanguage, targetLanguage, dictationId, ct);
            return (processed, false, null);
        }
        catch (OperationCanceledException)
        {
            SetPhase(FlowPhase.Idle);
            return null;
        }
        catch (CloudException ex) when (ex.Kind == CloudErrorKind.QuotaExceeded)
        {
            _log?.Invoke("flow_process_quota_exceeded_deliver_raw");
            // On a process quota 429 the unprocessed transcript is still delivered, then the quota
            // toast fires after delivery.
            return (text, true, ex.ResetsAt);   // the server-quoted reset, or null → the toast's static hint
        }
        catch (CloudException ex)
        {
            Fail("process", ex);
            return null;
        }
        catch (Exception ex)
        {
            FailLocal("process", ex.GetType().Name);
            return null;
        }
    }

    /// The chunked-capable release: a take that never activated chunking goes through the
    /// whole-take path; otherwise the trailing segment is enqueued, the manager finishes every
    /// upload, and the assembly's kind decides the delivery.
    private async Task RunChunkedCapableReleaseAsync(
        IChunkedTakeSession session,
        ChunkedDictationManager manager,
        string dictationId,
        (OutputMode, string, string) latched,
        CancellationToken ct)
    {
        ChunkedStop stop;
        try
        {
            stop = await session.StopChunkedAsync();
        }
        catch (Exception ex)
        {
            CancelManager();
            FailLocal("record_stop", ex.GetType().Name + ": " + ex.Message);
            return;
        }

        if (!stop.Ok)
        {
            CancelManager();
            FailLocal("record_stop", stop.Failure ?? "unknown");
            return;
        }

        LogTake(stop.Metrics);

        if (!stop.Metrics.ShouldDeliver)
        {
            CancelManager();
            SkipSilence();   // speak-up, no further upload
            return;
        }

        // A take that never emitted segment zero has no uploaded chunks; the manager is canceled
        // so it holds no work while the captured PCM goes out as one file.
        if (!stop.Activated)
        {
            // Chunking never activated: whole-take encode-and-upload from the captured PCM.
            CancelManager();
            await ReleaseSingleAsync(stop.Pcm16Mono, stop.SampleRate, stop.Metrics.RmsBucket, dictationId, latched, ct);
            return;
        }

        if (stop.Trailing is { } trailing)
        {
            manager.Enqueue(trailing);
        }

        // FinishAsync waits for every enqueued upload, including the trailing segment, before the
        // assembly kind is read.
        var assembly = await manager.FinishAsync();
        // The manager is dropped only after the assembly resolves, so a cancel before this point
        // still reaches it through CancelManager.
        _activeManager = null;

        // A cancel landed while the assembly resolved: nothing is delivered, straight to Idle.
        if (ct.IsCancellationRequested)
        {
            SetPhase(FlowPhase.Idle);
            return;
        }

        switch (assembly.Kind)
        {
            case ChunkedDictationManager.AssemblyKind.Complete:
                await DeliverAssembledAsync(assembly.Text, isPartial: false, dictationId, latched, ct);
                break;
            case ChunkedDictationManager.AssemblyKind.PartialGap:
                await DeliverAssembledAsync(assembly.Text, isPartial: true, dictationId, latched, ct);
                break;
            case ChunkedDictationManager.AssemblyKind.Empty:
                FailLocal("transcribe", "no_chunk_succeeded");
                break;
            case ChunkedDictationManager.AssemblyKind.QuotaStopped:
                // Mid-dictation quota stop: successful chunks only, delivered raw, never processed;
                // the window toast carries the server-quoted reset (null → static hint).
                FinishChunkedQuota(assembly.Text, assembly.ResetsAt);
                break;
            case ChunkedDictationManager.AssemblyKind.BudgetStopped:
                // Dictation budget exhausted mid-take: the uploaded prefix delivers raw without
                // processing, with the budget notice; an empty assembly is a failure.
                FinishChunkedBudget(assembly.Text);
                break;
        }
    }

    private async Task DeliverAssembledAsync(
        string text,
        bool isPartial,
        string dictationId,
        (OutputMode, string, string) latched,
        CancellationToken ct)
    {
        if (string.IsNullOrEmpty(text))
        {
            FailLocal("transcribe", "empty_assembly");
            return;
        }

        var delivered = await ProcessForModeAsync(text, dictationId, latched, ct);
        if (delivered is null) return;

        SetPhase(FlowPhase.Idle);
        OnDeliver?.Invoke(delivered.Value.text);
        if (isPartial)
        {
            OnDeliveredPartial?.Invoke("gap");
        }

        if (delivered.Value.quotaExhausted)
        {
            OnQuotaExhausted?.Invoke(delivered.Value.quotaReset);
        }
    }

    /// A quota-stopped chunked dictation: the completed chunks only, delivered RAW, and the window
    /// toast fires — a stop with zero successful chunks delivers no text, just the toast.
    private void FinishChunkedQuota(string text, DateTimeOffset? resetsAt)
    {
        // Idle is set before delivery even when there is no text; the toast still fires.
        SetPhase(FlowPhase.Idle);
        if (!string.IsNullOrEmpty(text))
        {
            OnDeliver?.Invoke(text);
        }

        OnQuotaExhausted?.Invoke(resetsAt);   // the carried 429 reset — null -> the toast's static hint
    }

    /// A budget-stopped chunked dictation: the completed chunks only, delivered RAW with the
    /// budget notice and no quota toast.
    private void FinishChunkedBudget(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            FailLocal("transcribe", "budget_exhausted_today");
            return;
        }

        SetPhase(FlowPhase.Idle);
        OnDeliver?.Invoke(text);
        OnDeliveredPartial?.Invoke("budget");
    }

    private void Fail(string op, CloudException ex)
    {
        _log?.Invoke($"flow_{op}_failed detail={ex.Detail}");
        SetPhase(FlowPhase.Idle);
        // AuthError and MissingToken go to sign-out instead of OnError; quota goes to the
        // toast; everything else surfaces as an error.
        if (ex.Kind is CloudErrorKind.AuthError or CloudErrorKind.MissingToken)
        {
            // Session is gone — sign in again.
            OnSessionSignedOut?.Invoke();
        }
        else if (ex.Kind == CloudErrorKind.QuotaExceeded)
        {
            // A 429 — the window toast uses the server-quoted reset the exception carries
            // (null when the 429 quoted none → the toast's static hint).
            OnQuotaExhausted?.Invoke(ex.ResetsAt);
        }
        else
        {
            OnError?.Invoke(op, ex.Detail);
        }
    }

    private void FailLocal(string op, string detail)
    {
        _log?.Invoke($"flow_{op}_failed detail={detail}");
        SetPhase(FlowPhase.Idle);
        OnError?.Invoke(op, detail);
    }

    /// PhaseChanged fires from whichever thread performed the transition; the App marshals to its
    /// UI thread before touching tray state.
    private void SetPhase(FlowPhase phase)
    {
        // Repeated transitions to the same phase raise no event, so handlers see each change once.
        if (Phase == phase) return;   // edge-triggered
        Phase = phase;
        PhaseChanged?.Invoke(phase);
    }
}
