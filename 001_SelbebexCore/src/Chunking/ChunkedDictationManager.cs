using System.Diagnostics;
using Selbebex.Core.Api;

namespace Selbebex.Core.Chunking;

/// <summary>
/// Decouples upload throughput from live capture during a chunked dictation.
/// Chunks are uploaded with bounded concurrency off the capture thread; quota and budget
/// exhaustion are handled identically for uploads that are already in flight when the first
/// stop signal arrives, so completed chunks are never discarded.
/// </summary>
public sealed class ChunkedDictationManager
{
    public const int MaxConcurrent = 2;
    public const int MaxFinalRetryChunks = 30;

    public enum StopKind { Quota, Budget }

    public enum AssemblyKind
    {
        /// <summary>Every chunk produced text; join as a complete recording.</summary>
        Complete,
        /// <summary>A chunk did not succeed; the text before the first such chunk is delivered.</summary>
        PartialGap,
        QuotaStopped,
        BudgetStopped,
        /// <summary>Nothing deliverable — the first chunk produced no text.</summary>
        Empty,
    }

    /// <summary>Transcribes one chunk of 16-bit mono PCM and returns its text.</summary>
    public delegate Task<string> ChunkTranscribeHandler(
        byte[] pcm16Mono,
        int sampleRate,
        int chunkIndex,
        string dictationId,
        TimeSpan? deliveryBudget,
        Action onRetry,
        CancellationToken ct);

    private enum ChunkState { Pending, Uploading, Succeeded, Failed }

    private sealed class Chunk
    {
        public required int Index { get; init; }
        public required int DurationMs { get; init; }
        public required CutReason EndedBy { get; init; }
        public required int SampleRate { get; init; }
        public byte[]? Pcm;
        public ChunkState State;
        public string Text = "";
        public int ReattemptCount;
    }

    private readonly string _dictationId;
    private readonly bool _lossyRepair;
    private readonly ChunkTranscribeHandler _transcribe;
    private readonly TimeSpan _reattemptDelay;
    private readonly TimeSpan _reattemptDelayCap;
    private readonly int _maxReattemptsPerChunk;
    private readonly TimeSpan _liveChunkDeliveryBudget;
    private readonly TimeSpan _maxFinalRetryDuration;
    private readonly int _maxConsecutiveRetryFailures;
    private readonly TimeSpan _noWordsWindow;
    private readonly Action<string>? _log;
    private readonly CancellationTokenSource _uploadCts;

    private readonly List<Chunk> _chunks = [];
    private readonly Dictionary<int, Task> _uploadTasks = [];
    private readonly CancellationTokenSource _reattemptCts = new();

    private (StopKind Kind, DateTimeOffset? ResetsAt)? _stopReason;
    private bool _uploadingStarted;
    private bool _finishing;
    private bool _cancelled;
    private int _activeUploadCount;
    private bool _noWordsFired;
    private int _consecutiveRetryFailures;
    private long? _retryDeadlineTimestamp;

    /// <summary>Fired on the first stop signal (quota or budget), carrying its ResetsAt. Dedupe is first-wins until Cancel.</summary>
    public Action<StopKind, DateTimeOffset?>? OnChunkStop;

    /// <summary>The trailing span of succeeded chunks without words reached the no-words window.</summary>
    public Action? OnNoWordsWindow;

    public ChunkedDictationManager(
        string dictationId,
        bool lossyRepair,
        ChunkTranscribeHandler transcribe,
        TimeSpan? reattemptDelay = null,
        TimeSpan? reattemptDelayCap = null,
        int maxReattemptsPerChunk = 5,
        TimeSpan? liveChunkDeliveryBudget = null,
        TimeSpan? maxFinalRetryDuration = null,
        int maxConsecutiveRetryFailures = 3,
        TimeSpan? noWordsWindow = null,
        CancellationToken ct = default,
        Action<string>? log = null)
    {
        _dictationId = dictationId;
        _lossyRepair = lossyRepair;
        _transcribe = transcribe;
        _reattemptDelay = reattemptDelay ?? TimeSpan.FromSeconds(2);
        _reattemptDelayCap = reattemptDelayCap ?? TimeSpan.FromSeconds(8);
        _maxReattemptsPerChunk = maxReattemptsPerChunk;
        // Live uploads receive a zero budget unless one is supplied.
        _liveChunkDeliveryBudget = liveChunkDeliveryBudget ?? TimeSpan.Zero;
        _maxFinalRetryDuration = maxFinalRetryDuration ?? TimeSpan.FromSeconds(90);
        _maxConsecutiveRetryFailures = maxConsecutiveRetryFailures;
        _noWordsWindow = noWordsWindow ?? TimeSpan.FromSeconds(300);
        // Linked to the caller's token, so external cancellation also aborts in-flight uploads.
        _uploadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _log = log;
    }

    /// <summary>
    /// Accepts a boundary-stamped segment from the chunker. Kicks off an upload if an upload
    /// slot is free. Segments arriving after a stop signal, finish or cancel are dropped.
    /// </summary>
    public void Enqueue(PcmSegment segment)
    {
        // A chunk arriving after a stop, finish or cancel is dropped and never assembled.
        if (_stopReason.HasValue || _finishing || _cancelled)
        {
            // Chunk enqueued after close would be a caller bug;
            // drop and log rather than leaving the manager half-alive.
            _log?.Invoke($"chunk_enqueue_after_close index={segment.Index} dropped=true");
            return;
        }
        _chunks.Add(new Chunk
        {
            Index = segment.Index,
            DurationMs = segment.DurationMs,
            EndedBy = segment.EndedBy,
            SampleRate = segment.SampleRate,
            Pcm = segment.Pcm16Mono,
        });
        PumpUploads();
    }

    /// <summary>Opens the uploading gate. Enqueued chunks wait with their PCM buffers in memory until this is called.</summary>
    public void BeginUploading()
    {
        _uploadingStarted = true;
        PumpUploads();
    }

    /// <summary>Cancellation/reset path: drop all buffers and stop issuing.</summary>
    public void Cancel()
    {
        _cancelled = true;
        _reattemptCts.Cancel();
        _uploadCts.Cancel();
        DropAllBuffers();
    }

    /// <summary>
    /// Final drain to quiescence + assembly. Cancels the live reattempt budget,
    /// hands failed chunks a bounded, time-limited retry, and joins parts.
    /// Caller must have closed the manager (no further Enqueue()).
    /// </summary>
    public async Task<AssemblyResult> FinishAsync()
    {
        _finishing = true;
        // Pending reattempt delays are cancelled, so their chunks stay Failed and fall into the
        // final retry below.
        _reattemptCts.Cancel();
        // Forces the gate open, so chunks enqueued before BeginUploading are still sent.
        _uploadingStarted = true;
        await DrainToQuiescenceAsync();

        // Quota/budget takes precedence — no final retry; assemble completed chunks.
        if (_stopReason != null)
        {
            // A stop signal takes precedence: there is no final retry, and stranded or failed
            // chunks cut the text at the first gap.
            var stranded1 = _chunks.Count(c => c.State == ChunkState.Pending);
            var failed1 = _chunks.Count(c => c.State == ChunkState.Failed);
            _log?.Invoke($"chunk_queue_killed_by_stop_reason pending={stranded1} failed={failed1} reason={_stopReason.Value.Kind}");
            return Assemble();
        }

        // Final bounded retry: fresh budget, capped failed chunks.
        var retryEligible = _chunks
            .Where((c, i) => c.State == ChunkState.Failed)
            .Select((c, i) => (Chunk: c, Index: _chunks.IndexOf(c)))
            .OrderBy(x => x.Chunk.Index)
            .ToList();

        var eligibleIdx = retryEligible.Select(x => x.Index).ToList();
        // Cap: later failed chunks beyond the cap are not retried; warn when truncating.
        var retryCap = eligibleIdx.Take(MaxFinalRetryChunks).ToList();
        if (eligibleIdx.Count > retryCap.Count)
            _log?.Invoke($"chunk_final_retry_capped cap={retryCap.Count} skipped={eligibleIdx.Count - retryCap.Count}");

        // The consecutive-failure count starts fresh for the final retry, so earlier live failures
        // do not cut it short.
        _consecutiveRetryFailures = 0;
        // The deadline is in Stopwatch ticks; with the default 90 s it is now + 90 ×
        // Stopwatch.Frequency.
        _retryDeadlineTimestamp = Stopwatch.GetTimestamp() + (long)(_maxFinalRetryDuration.TotalSeconds * Stopwatch.Frequency);
        foreach (var idx in retryCap)
            _chunks[idx].State = ChunkState.Pending;
        PumpUploads();
        await DrainToQuiescenceAsync();

        // Disarm the wall clock now that final-retry is over.
        _retryDeadlineTimestamp = null;

        var stranded = _chunks.Count(c => c.State == ChunkState.Pending);
        if (stranded > 0) _log?.Invoke($"chunk_final_retry_bounded stranded={stranded}");

        return Assemble();
    }

    // ── Upload scheduling ──────────────────────────────────────

    private void PumpUploads()
    {
        // Nothing is issued before BeginUploading or FinishAsync, after Cancel, or once a stop
        // signal is recorded.
        if (!_uploadingStarted || _cancelled || _stopReason != null) return;

        while (_activeUploadCount < MaxConcurrent)
        {
            var next = NextPendingIndex();
            if (next == null) break;
            var arrIndex = next.Value;

            // Final-retry wall clock reached: stop issuing.
            if (_retryDeadlineTimestamp is { } deadline &&
                Stopwatch.GetTimestamp() >= deadline)
                break;

            StartUpload(arrIndex);
        }
    }

    private int? NextPendingIndex()
    {
        // Oldest-first: iteration is over insertion order which equals chunk index order
        // because chunks are only appended from the chunker's serial handoff.
        for (var i = 0; i < _chunks.Count; i++)
            if (_chunks[i].State == ChunkState.Pending) return i;
        return null;
    }

    private void StartUpload(int arrIndex)
    {
        var chunk = _chunks[arrIndex];
        chunk.State = ChunkState.Uploading;
        _activeUploadCount++;

        // Final-retry uploads get no per-chunk delivery budget; the final-retry wall clock bounds
        // them instead.
        var budget = _finishing ? (TimeSpan?)null : _liveChunkDeliveryBudget;
        var task = RunUploadAsync(arrIndex, chunk, budget);
        // A task that completed synchronously has already run its Remove and decrement. Storing it
        // here would leave a stale entry that the drain loop would wait on.
        if (!task.IsCompleted) _uploadTasks[arrIndex] = task;
    }

    private async Task RunUploadAsync(int arrIndex, Chunk chunk, TimeSpan? budget)
    {
        try
        {
            // Pcm can already be null once buffers were dropped; an empty array is sent in that
            // case.
            var text = await _transcribe(chunk.Pcm ?? [], chunk.SampleRate, chunk.Index, _dictationId, budget,
                () => _log?.Invoke($"chunk_retry index={chunk.Index}"), _uploadCts.Token);
            HandleUploadSuccess(chunk, text);
        }
        catch (Exception ex)
        {
            HandleUploadFailure(chunk, ex);
        }
        // The slot is freed before pumping, so the next Pending chunk can take it.
        _uploadTasks.Remove(arrIndex);
        _activeUploadCount--;
        PumpUploads();
    }

    private void HandleUploadSuccess(Chunk chunk, string text)
    {
        chunk.State = ChunkState.Succeeded;
        chunk.Text = text;
        chunk.Pcm = null; // Release memory.
        _consecutiveRetryFailures = 0;
        _log?.Invoke($"chunk_uploaded index={chunk.Index} chars={text.Length}");
        EvaluateNoWordsWindow();
    }

    private void HandleUploadFailure(Chunk chunk, Exception error)
    {
        // Cancelled uploads are marked Failed without raising a stop signal or scheduling a
        // reattempt.
        if (error is OperationCanceledException || _cancelled)
        {
            chunk.State = ChunkState.Failed;
            return;
        }

        chunk.State = ChunkState.Failed;
        _log?.Invoke($"chunk_upload_failed index={chunk.Index} {(error as CloudException)?.Detail ?? error.GetType().Name}");

        // Quota/budget: first stop wins until Cancel.
        if (error is CloudException { Kind: CloudErrorKind.QuotaExceeded } quota)
        {
            // Only the first stop signal is recorded and reported; later quota or budget failures
            // from uploads in flight just stay Failed.
            if (_stopReason == null)
            {
                _stopReason = (StopKind.Quota, quota.ResetsAt);
                OnChunkStop?.Invoke(StopKind.Quota, quota.ResetsAt);
            }
            return;
        }
        if (error is CloudException { Kind: CloudErrorKind.BudgetExhausted })
        {
            if (_stopReason == null)
            {
                _stopReason = (StopKind.Budget, null);
                OnChunkStop?.Invoke(StopKind.Budget, null);
            }
            return;
        }

        if (_retryDeadlineTimestamp != null)
        {
            // Final wall-clock window armed — count the failure; enough consecutive failures give up early.
            _consecutiveRetryFailures++;
            if (_consecutiveRetryFailures >= _maxConsecutiveRetryFailures)
            {
                _log?.Invoke($"chunk_final_retry_gave_up consecutive={_consecutiveRetryFailures}");
                // Pulling the deadline back to now makes PumpUploads stop issuing. Uploads already
                // in flight still run to completion, and the chunks left Pending are counted as
                // stranded.
                _retryDeadlineTimestamp = Stopwatch.GetTimestamp();
            }
            return;
        }

        // Non-retryable failures stay Failed and are left for the final retry.
        if (error is not CloudException { IsRetryable: true }) return;

        // Local in-queue reattempt (bounded number).
        if (_stopReason != null || _finishing || _cancelled) return;
        // Once the per-chunk reattempt limit is reached, the chunk stays Failed until the final
        // retry.
        if (chunk.ReattemptCount >= _maxReattemptsPerChunk)
        {
            _log?.Invoke($"chunk_reattempts_exhausted index={chunk.Index} attempts={chunk.ReattemptCount}");
            return; // Leave as Failed.
        }

        ScheduleReattempt(chunk, error);
    }

    private void ScheduleReattempt(Chunk chunk, Exception error)
    {
        // Exponential backoff from the base delay, capped: with the defaults, reattempts 0, 1 and
        // 2 wait 2 s, 4 s and 8 s, and every later one also waits 8 s. The shift is clamped at 16
        // so a large ReattemptCount cannot overflow the int shift.
        var backoff = _reattemptDelay * (1 << Math.Min(chunk.ReattemptCount, 16));
        var delay = backoff > _reattemptDelayCap ? _reattemptDelayCap : backoff;
        // A rate-limit Retry-After hint can only lengthen the wait, and it may push the delay past
        // the cap.
        if (error is CloudException { Kind: CloudErrorKind.RateLimited, RetryAfterSeconds: { } s })
        {
            var cooldown = TimeSpan.FromSeconds(s);
            if (cooldown > delay) delay = cooldown;
        }
        chunk.ReattemptCount++;
        _ = ReattemptAfterAsync(chunk, delay);
    }

    private async Task ReattemptAfterAsync(Chunk chunk, TimeSpan delay)
    {
        try { await Task.Delay(delay, _reattemptCts.Token); }
        catch (OperationCanceledException) { return; }
        // State is re-checked after the delay because a stop, finish, cancel or another upload may
        // have changed things meanwhile.
        if (_stopReason != null || _finishing || _cancelled || chunk.State != ChunkState.Failed) return;
        chunk.State = ChunkState.Pending;
        PumpUploads();
    }

    // ── Drain and assembly ─────────────────────────────────────

    private async Task DrainToQuiescenceAsync()
    {
        while (_chunks.Any(c => c.State is ChunkState.Pending or ChunkState.Uploading))
        {
            // Wait for any in-flight upload to complete. If nothing is in flight but Pending
            // chunks remain, nothing will issue them any more — stop.
            Task? waitTarget = null;
            // Waits on any one in-flight task, then loops to re-check state, because a completion
            // may have queued more work.
            foreach (var t in _uploadTasks.Values) { waitTarget = t; break; }
            // With nothing in flight, the remaining Pending chunks are never issued, so the drain
            // ends here instead of spinning.
            if (waitTarget == null) break;
            await waitTarget;
        }
    }

    /// <summary>
    /// Null while the chunk has not succeeded; otherwise whether its text holds any
    /// character that is neither whitespace nor a control character.
    /// </summary>
    private static bool? NoWordsVerdict(Chunk chunk)
    {
        if (chunk.State != ChunkState.Succeeded) return null;
        var text = chunk.Text;
        // True means the chunk has words. An all-whitespace or empty text counts toward the
        // no-words span.
        return text.Any(ch => !char.IsWhiteSpace(ch) && !char.IsControl(ch));
    }

    /// <summary>Fires OnNoWordsWindow once when the most recent succeeded chunks hold no words across the window.</summary>
    private void EvaluateNoWordsWindow()
    {
        if (_noWordsFired) return;
        var windowMs = (long)_noWordsWindow.TotalMilliseconds;
        long cumulativeEmpty = 0;
        // Walks newest first. Any non-succeeded chunk or chunk with words ends the scan. For
        // example, with a 300 s window, five trailing empty 60 s chunks fire the event.
        foreach (var chunk in _chunks.OrderByDescending(c => c.Index))
        {
            var verdict = NoWordsVerdict(chunk);
            if (verdict == null) return; // Not succeeded.
            if (verdict == true) return; // Words in window.
            cumulativeEmpty += chunk.DurationMs;
            if (cumulativeEmpty >= windowMs)
            {
                _noWordsFired = true;
                _log?.Invoke($"chunk_no_words_window span={cumulativeEmpty}");
                OnNoWordsWindow?.Invoke();
                return;
            }
        }
    }

    private AssemblyResult Assemble()
    {
        string? text = null;
        CutReason? prevEnd = null;
        bool anyText = false, anyFailed = false;
        foreach (var chunk in _chunks.OrderBy(c => c.Index))
        {
            // Assembly stops at the first chunk that did not succeed, so text from any later
            // succeeded chunk is not delivered.
            if (chunk.State != ChunkState.Succeeded) { anyFailed = true; break; }
            anyText = true;
            // The first chunk is taken as is. Each later seam is joined according to how the
            // previous chunk was cut.
            text = text == null || prevEnd == null
                ? chunk.Text
                : ChunkSeamJoiner.Join(text, chunk.Text, prevEnd.Value, _lossyRepair);
            prevEnd = chunk.EndedBy;
        }
        var joinedText = text ?? "";
        // Buffers are released once text is assembled; Pcm is no longer needed for any path.
        DropAllBuffers();

        // A stop reason outranks completeness. The Budget arm must precede the generic non-null
        // arm, which maps everything else to Quota.
        return _stopReason switch
        {
            { Kind: StopKind.Budget } => new AssemblyResult(AssemblyKind.BudgetStopped, joinedText),
            { } q => new AssemblyResult(AssemblyKind.QuotaStopped, joinedText, q.ResetsAt),
            null => anyText
                ? new AssemblyResult(anyFailed ? AssemblyKind.PartialGap : AssemblyKind.Complete, joinedText)
                : new AssemblyResult(AssemblyKind.Empty, ""),
        };
    }

    private void DropAllBuffers()
    {
        foreach (var c in _chunks) c.Pcm = null;
    }

    public sealed record AssemblyResult(AssemblyKind Kind, string Text, DateTimeOffset? ResetsAt = null);
}
