using NAudio.CoreAudioApi;
using NAudio.Wave;
using Selbebex.Core.Audio;
using Selbebex.Core.Chunking;
using Selbebex.Core.Flow;

namespace Selbebex.App.Audio;

/// <summary>
/// Push-to-talk recording over the device's mix format. The capture is taken in
/// the device's own format and converted to mono 16-bit PCM at the target rate
/// afterwards.
/// </summary>
public sealed class RecordingSession
{
    /// <summary>
    /// Holds the output rate after conversion; capture itself always runs at the device mix
    /// format's rate.
    /// </summary>
    private readonly int _targetSampleRate;
    private readonly MMDevice? _device;
    private readonly WasapiCapture? _capture;
    private readonly BufferedWaveProvider? _buffered;
    private readonly TakeMetricsAccumulator _metrics = new();

    // Chunking. Null when chunking is not enabled; the push-to-talk path then
    // behaves exactly as it always has.
    private readonly ChunkCutPlanner? _planner;
    private readonly object _cutLock = new();
    /// <summary>
    /// Each cut's conversion is chained onto the one before, so segments convert one at a time and
    /// are raised in index order.
    /// </summary>
    private Task _conversionChain = Task.CompletedTask;
    private readonly SynchronizationContext? _uiContext;
    private readonly Action<string>? _log;

    /// <summary>
    /// Counts only bytes the device delivered, including any the buffer dropped on overflow; Stop
    /// compares it with wall time to spot gaps.
    /// </summary>
    private long _bytesFromDevice;
    private DateTime _startedAt;
    private DateTime _firstBufferAt;
    private int _segmentIndex;
    /// <summary>
    /// Set once under _cutLock by StopChunked; after that the capture callback no longer feeds the
    /// planner or cuts.
    /// </summary>
    private bool _chunkingStopped;
    /// <summary>
    /// True once any segment was emitted; StopChunked then returns only the trailing segment
    /// instead of the whole take.
    /// </summary>
    private bool _activated;

    /// <summary>Raised in order, once per cut segment; on the UI thread when one was captured at start.</summary>
    public event Action<PcmSegment>? OnSegment;
    public event Action<float>? OnLevel;

    private RecordingSession(int targetSampleRate, string deviceName, string mixFormat, string? failure,
        MMDevice? device, WasapiCapture? capture, BufferedWaveProvider? buffered, ChunkCutPlanner? planner,
        SynchronizationContext? uiContext, Action<string>? log)
    {
        _targetSampleRate = targetSampleRate;
        DeviceName = deviceName;
        DeviceMixFormat = mixFormat;
        StartFailure = failure;
        _device = device;
        _capture = capture;
        _buffered = buffered;
        _planner = planner;
        _uiContext = uiContext;
        _log = log;
    }

    public string DeviceName { get; }
    public string DeviceMixFormat { get; }
    public string? StartFailure { get; }

    /// <summary>Whether the take currently being recorded has detected speech. A UI may read this.</summary>
    public bool IsSpeaking => _metrics.IsSpeaking;

    public static RecordingSession Start(int targetSampleRate = 16000, bool enableChunking = false, Action<string>? log = null)
    {
        MMDevice device;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        }
        catch (Exception ex)
        {
            // A failed session still comes back as an object; StartFailure is set and Stop or
            // StopChunked returns that failure without touching a device.
            return new RecordingSession(targetSampleRate, "<none>", "<none>",
                "no default capture endpoint: " + ex.GetType().Name + ": " + ex.Message, null, null, null, null, null, log);
        }

        string deviceName;
        string mixFormat;
        deviceName = device.FriendlyName;
        try { mixFormat = WasapiRecorder.Describe(device.AudioClient.MixFormat); }
        catch { mixFormat = "<unavailable>"; }

        WasapiCapture? capture = null;
        try
        {
            capture = new WasapiCapture(device);
            var buffered = new BufferedWaveProvider(capture.WaveFormat)
            {
                BufferDuration = TimeSpan.FromMinutes(5),
                // A push-to-talk take may run longer than its buffer estimate.
                DiscardOnBufferOverflow = true,
            };

            ChunkCutPlanner? planner = null;
            if (enableChunking)
            {
                // Reads return only what was captured, never padding silence,
                // so each drained segment holds exactly the audio of its span.
                buffered.ReadFully = false;
                // The planner counts frames at the capture rate, not the target rate, because it
                // sees the audio before conversion.
                planner = new ChunkCutPlanner(capture.WaveFormat.SampleRate, 0.003f, 0.5, 30.0, 8.0, 0.75, 0.4);
            }

            var session = new RecordingSession(targetSampleRate, deviceName, mixFormat, null, device, capture, buffered,
                planner, enableChunking ? SynchronizationContext.Current : null, log);
            // Set before StartRecording so the first callback measures its latency from a valid
            // start time.
            session._startedAt = DateTime.UtcNow;
            capture.DataAvailable += session.OnData;
            capture.StartRecording();
            return session;
        }
        catch (Exception ex)
        {
            // The device and the capture are owned by the session only on success; on this path no
            // session holds them, so they are released here.
            capture?.Dispose();
            device.Dispose();
            return new RecordingSession(targetSampleRate, deviceName, mixFormat,
                ex.GetType().Name + ": " + ex.Message, null, null, null, null, null, log);
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded == 0 || _buffered is null || _capture is null) return;
        _buffered.AddSamples(e.Buffer, 0, e.BytesRecorded);
        _bytesFromDevice += e.BytesRecorded;

        var now = DateTime.UtcNow;
        // Records the first delivery only; default means no audio has arrived yet, which Stop
        // reports in its diagnostics.
        if (_firstBufferAt == default) _firstBufferAt = now;

        var rms = AudioLevel.Rms(WasapiRecorder.ToFloatSamples(e.Buffer, e.BytesRecorded, _capture.WaveFormat));
        _metrics.Add(rms, now - _startedAt);
        OnLevel?.Invoke(rms);

        if (_planner is null) return;

        // Frames, not bytes: the planner is format-agnostic.
        var blockAlign = _capture.WaveFormat.BlockAlign;
        // A zero BlockAlign gives zero frames rather than a divide-by-zero.
        var frames = blockAlign > 0 ? e.BytesRecorded / blockAlign : 0;

        lock (_cutLock)
        {
            // Checked under the lock so a callback racing StopChunked cannot cut after the
            // trailing drain has begun.
            if (_chunkingStopped) return;
            var cut = _planner.Process(frames, rms);
            if (cut is { } c) HandleCutLocked(c);
        }
    }

    /// <summary>Called under <see cref="_cutLock"/>, from the capture callback.</summary>
    private void HandleCutLocked(ChunkCutPlanner.Cut cut)
    {
        var durationMs = (int)(_planner!.SegmentDurationSeconds * 1000.0);
        // Taken before Reset, which clears the accumulated duration.
        _planner.Reset();          // always start over, whether or not we emit

        // Drained even for a dropped cut, so the discarded audio never leaks into the next
        // segment.
        var raw = DrainBufferedLocked();

        if (!cut.Emit)
        {
            // Nothing worth sending in this interval: drop it. The buffer has
            // already been drained, so the next segment starts clean.
            _log?.Invoke($"chunk_micro_dropped durationMs={durationMs}");
            return;
        }

        var index = _segmentIndex++;
        _activated = true;
        _log?.Invoke($"chunk_cut index={index} reason={cut.Reason} durationMs={durationMs} rawBytes={raw.Length}");

        // Convert off the capture thread so the capture callback is not held up.
        var format = _capture!.WaveFormat;
        // The raw bytes and index are captured here, so later cuts cannot change what this link
        // converts.
        _conversionChain = _conversionChain.ContinueWith(_ =>
        {
            try
            {
                var pcm = WasapiRecorder.ToPcm16Mono(raw, format, _targetSampleRate);
                var seg = new PcmSegment(pcm, _targetSampleRate, index, durationMs, cut.Reason);
                // Posting keeps segment order, since posts from the serial chain are queued in
                // sequence.
                if (_uiContext is not null)
                    _uiContext.Post(_ => OnSegment?.Invoke(seg), null);
                else
                    OnSegment?.Invoke(seg);
            }
            catch (Exception ex)
            {
                _log?.Invoke($"chunk_convert_failed index={index} {ex.GetType().Name}");
            }
        }, TaskScheduler.Default);
    }

    /// <summary>Reads and empties the format-native buffer. Must be called under <see cref="_cutLock"/>.</summary>
    private byte[] DrainBufferedLocked()
    {
        var n = _buffered!.BufferedBytes;
        var raw = new byte[n];
        var got = n > 0 ? _buffered.Read(raw, 0, n) : 0;
        // Trims the array if the buffer returned less than it reported.
        if (got < n) Array.Resize(ref raw, got);
        return raw;
    }

    public CaptureResult Stop()
    {
        if (StartFailure is not null || _capture is null || _buffered is null)
            return new CaptureResult(false, StartFailure ?? "session never started",
                DeviceName, DeviceMixFormat, TakeMetrics.Empty, Array.Empty<byte>(), 0);
        var stoppedAt = DateTime.UtcNow;
        try
        {
            using var stopped = new ManualResetEventSlim(false);
            // The 300 ms wait below returns false when this handler never runs.
            _capture.RecordingStopped += (_, _) => stopped.Set();
            _capture.StopRecording();
            // Bounded: never block the UI thread on a device that stopped
            // delivering.
            var cleanStop = stopped.Wait(TimeSpan.FromMilliseconds(300));

            var metrics = _metrics.Snapshot();
            var wall = stoppedAt - _startedAt;

            var format = _capture.WaveFormat;
            var deviceSeconds = format.AverageBytesPerSecond > 0
                ? _bytesFromDevice / (double)format.AverageBytesPerSecond : 0.0;

            // Converts whatever is still buffered; audio dropped on overflow after five minutes is
            // missing from this result.
            var pcm = WasapiRecorder.ToPcm16Mono(_buffered, _targetSampleRate);
            var convertedSeconds = pcm.Length / (double)(_targetSampleRate * 2);

            var perSecond = string.Join(" ", metrics.SecondPeaks.Select(v => v.ToString("0.000")));
            var timing = _firstBufferAt == default
                ? "no audio ever arrived"
                : $"{(_firstBufferAt - _startedAt).TotalSeconds:0.00}s to first buffer";
            var stopNote = cleanStop ? "" : "; RecordingStopped never fired (bounded 300ms wait)";

            // Measured from the first buffer, so startup latency is not counted as a gap.
            var gaps = _firstBufferAt == default ? 0 : (stoppedAt - _firstBufferAt).TotalSeconds;
            var diag = $"startup {timing}{stopNote}; " +
                       $"per-second peak RMS: [{perSecond}]; " +
                       $"capture format {WasapiRecorder.Describe(format)} ({format.AverageBytesPerSecond} B/s); " +
                       $"wall {wall.TotalSeconds:0.00}s; device delivered {_bytesFromDevice} B = {deviceSeconds:0.00}s; " +
                       $"converted {convertedSeconds:0.00}s";
            // Flags takes longer than a second where the device delivered under 90% of the elapsed
            // time; for example, 4.0 s delivered over 5.0 s is flagged.
            if (gaps > 1.0 && deviceSeconds < gaps * 0.9)
                diag += $"  <-- GAPS IN THE STREAM ({deviceSeconds:0.00}s of audio for {gaps:0.00}s since first buffer)";

            return new CaptureResult(true, null, DeviceName, DeviceMixFormat, metrics, pcm, _targetSampleRate)
            {
                Diagnostics = diag,
            };
        }
        catch (Exception ex)
        {
            return new CaptureResult(false, ex.GetType().Name + ": " + ex.Message,
                DeviceName, DeviceMixFormat, _metrics.Snapshot(), Array.Empty<byte>(), 0);
        }
        finally
        {
            // Always disposed, so a session can be stopped only once.
            _capture.Dispose();
            _device?.Dispose();
        }
    }

    /// <summary>
    /// Finalizes a chunked session: stops capture, waits for segments already
    /// handed off for conversion, and returns either the whole take (when no cut
    /// was ever emitted) or the trailing segment.
    /// </summary>
    public ChunkedStop StopChunked()
    {
        if (StartFailure is not null || _capture is null || _buffered is null || _planner is null)
            return new ChunkedStop(false, StartFailure ?? "session never started (or chunking not enabled)",
                TakeMetrics.Empty, false, null, Array.Empty<byte>(), 0);
        try
        {
            lock (_cutLock)
            {
                // Set before stopping capture so no new cut can be queued after the chain wait
                // below.
                _chunkingStopped = true;       // from here on the callback ignores the planner
            }

            using var stopped = new ManualResetEventSlim(false);
            _capture.RecordingStopped += (_, _) => stopped.Set();
            _capture.StopRecording();
            // Bounded: never block the UI thread on a device that stopped delivering.
            stopped.Wait(TimeSpan.FromMilliseconds(300));

            // Conversion is serialised on one task, so waiting on its tail covers
            // every cut already handed off, even if a chain link is still running.
            _conversionChain.Wait(TimeSpan.FromSeconds(10));

            var metrics = _metrics.Snapshot();

            bool activated;
            int trailingDurationMs;
            lock (_cutLock)
            {
                activated = _activated;
                // Captured BEFORE Reset, which clears the accumulated duration.
                trailingDurationMs = (int)(_planner.SegmentDurationSeconds * 1000.0);
                _planner.Reset();
            }

            // No cut was ever made, so the buffer still holds the whole take and nothing has been
            // drained.
            if (!activated)
            {
                // No cut was ever emitted: a single chunk, transcribed exactly
                // as without chunking.
                var pcm = WasapiRecorder.ToPcm16Mono(_buffered, _targetSampleRate);
                return new ChunkedStop(true, null, metrics, false, null, pcm, _targetSampleRate);
            }

            byte[] raw;
            lock (_cutLock) { raw = DrainBufferedLocked(); }

            var trailingPcm = raw.Length == 0
                ? Array.Empty<byte>()
                : WasapiRecorder.ToPcm16Mono(raw, _capture.WaveFormat, _targetSampleRate);
            // An empty trailing drain yields no segment, so the caller receives null rather than
            // an empty chunk.
            var trailing = trailingPcm.Length == 0
                ? null
                : new PcmSegment(trailingPcm, _targetSampleRate, _segmentIndex, trailingDurationMs,
                                 CutReason.End);
            _log?.Invoke($"chunk_trailing index={_segmentIndex} durationMs={trailingDurationMs} pcmBytes={trailingPcm.Length}");
            return new ChunkedStop(true, null, metrics, true, trailing, Array.Empty<byte>(), _targetSampleRate);
        }
        catch (Exception ex)
        {
            return new ChunkedStop(false, ex.GetType().Name + ": " + ex.Message,
                _metrics.Snapshot(), false, null, Array.Empty<byte>(), 0);
        }
        finally
        {
            _capture.Dispose();
            _device?.Dispose();
        }
    }
}
