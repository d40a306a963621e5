/*
 * Records microphone audio through WASAPI into an in-memory buffer and turns each take into a 16
 * kHz, 16-bit mono WAV file in the temp folder. StartAsync picks a capture endpoint, opens an
 * event-driven capture and hooks OnDataAvailable, which appends raw bytes to the buffer and raises
 * LevelUpdated with a scaled RMS level. StopAsync detaches the capture, buffer and format under
 * the lock and waits briefly for the stop callback. It then resamples with Media Foundation, or
 * with WaveFormatConversionStream if that throws. Start, stop and cleanup share one lock, while
 * the capture callback reads the fields without it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using NAudio.MediaFoundation;

namespace Selbebex.Core;

internal sealed class AudioRecorder : IDisposable
{
    private readonly AppSettings _settings;
    private WasapiCapture? _capture;
    private MemoryStream? _buffer;
    private WaveFormat?    _captureFormat;
    /// <summary>
    /// Completed by the RecordingStopped handler of the current take; StopAsync waits on it with a
    /// timeout.
    /// </summary>
    private TaskCompletionSource? _stoppedTcs;
    /// <summary>
    /// Set only after Startup succeeds, so Dispose calls Shutdown only to balance a successful
    /// Startup.
    /// </summary>
    private bool _mediaFoundationStarted;
    private bool _devicesLogged;
    private readonly object _lock = new();

    public event Action<float>? LevelUpdated;
    public bool IsRecording { get; private set; }

    public AudioRecorder(AppSettings settings) => _settings = settings;

    public void EnsureMediaFoundationInit()
    {
        // A failed Startup leaves the flag false, so the next StartAsync retries it; recording
        // still goes ahead, and StopAsync's fallback converter covers a resampler that then fails.
        if (_mediaFoundationStarted) return;
        try
        {
            MediaFoundationApi.Startup();
            _mediaFoundationStarted = true;
            Log.Info("MediaFoundation initialized");
        }
        catch (Exception ex)
        {
            Log.Warn("MediaFoundation init failed: {0}", ex.Message);
        }
    }

    /// <summary>
    /// The returned task is already complete: false if a take is running or setup threw (partial
    /// state is then cleaned up), true once capture has started.
    /// </summary>
    public Task<bool> StartAsync()
    {
        lock (_lock)
        {
            if (IsRecording) return Task.FromResult(false);
            try
            {
                EnsureMediaFoundationInit();
                using var enumerator = new MMDeviceEnumerator();
                LogDevicesOnce(enumerator);
                var device = PickDevice(enumerator);
                Log.Info("Recording from: {0}", device.FriendlyName);

                // The 50 ms buffer makes DataAvailable fire in small chunks; the reported format
                // is kept because the buffer holds headerless bytes that StopAsync must read back
                // in that format.
                _capture = new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: 50);
                _captureFormat = _capture.WaveFormat;

                // 2 MiB is only the starting capacity; the stream grows as needed.
                _buffer = new MemoryStream(2 * 1024 * 1024);
                // Held in a local so the handler completes this take's source even after StopAsync
                // has cleared the field.
                var stoppedTcs = new TaskCompletionSource();
                _stoppedTcs = stoppedTcs;

                _capture.DataAvailable += OnDataAvailable;
                _capture.RecordingStopped += (_, e) =>
                {
                    if (e.Exception != null)
                        Log.Warn("Capture stopped with error: {0}", e.Exception.Message);
                    stoppedTcs.TrySetResult();
                };

                _capture.StartRecording();
                IsRecording = true;
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to start recording: {0}", ex);
                CleanupNoLock();
                return Task.FromResult(false);
            }
        }
    }

    private MMDevice PickDevice(MMDeviceEnumerator enumerator)
    {
        // A null or blank setting becomes empty and skips the search.
        var wanted = _settings.MicrophoneId?.Trim() ?? "";
        if (wanted.Length > 0)
        {
            // The first active endpoint whose friendly name contains the setting, or whose ID
            // equals it, wins, ignoring case; "usb" would match a device named "USB Microphone".
            foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                if (d.FriendlyName.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0)
                    return d;
                if (string.Equals(d.ID, wanted, StringComparison.OrdinalIgnoreCase))
                    return d;
            }
            Log.Warn("No capture device matched '{0}' — falling back to system default", wanted);
        }
        // Falls back from the Communications default to the Console default; if both throw,
        // StartAsync's catch handles it.
        try
        {
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications);
        }
        catch
        {
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, NAudio.CoreAudioApi.Role.Console);
        }
    }

    private void LogDevicesOnce(MMDeviceEnumerator enumerator)
    {
        // The flag is set before enumerating, so a failing enumeration is not retried on later
        // starts.
        if (_devicesLogged) return;
        _devicesLogged = true;
        try
        {
            foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                Log.Info("Capture device available: {0}", d.FriendlyName);
        }
        catch (Exception ex)
        {
            Log.Debug("Device enumeration: {0}", ex.Message);
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // The buffer is null once StopAsync has detached it, and a late callback of a capture that
        // is no longer the current one is ignored, so it never writes into a newer take.
        if (!ReferenceEquals(sender, _capture) || _buffer is null || e.BytesRecorded == 0) return;

        try { _buffer.Write(e.Buffer, 0, e.BytesRecorded); }
        catch (Exception ex) { Log.Warn("Buffer write failed: {0}", ex.Message); return; }

        // Read once into a local because StopAsync may clear the field from another thread.
        var fmt = _captureFormat;
        if (fmt is null) return;
        var rms = ComputeRms(e.Buffer, e.BytesRecorded, fmt);
        // -1 means an unsupported format: the bytes are still buffered, only the level event is
        // skipped.
        if (rms < 0) return;
        // Scaled by 4 and clamped, so RMS 0.1 shows as 0.4 and anything from 0.25 up shows as 1.
        LevelUpdated?.Invoke(Math.Clamp(rms * 4f, 0f, 1f));
    }

    /// <summary>
    /// Handles only 32-bit float and 16-bit PCM, averaging over all interleaved samples of every
    /// channel; returns -1 for other formats or if reading throws.
    /// </summary>
    private static float ComputeRms(byte[] buffer, int bytes, WaveFormat fmt)
    {
        try
        {
            int ch = fmt.Channels;
            if (fmt.Encoding == WaveFormatEncoding.IeeeFloat && fmt.BitsPerSample == 32)
            {
                int samples = bytes / 4;
                if (samples == 0) return 0f;
                double sum = 0;
                for (int i = 0; i + 4 <= bytes; i += 4)
                {
                    var f = BitConverter.ToSingle(buffer, i);
                    sum += f * f;
                }
                return (float)Math.Sqrt(sum / samples);
            }
            if (fmt.Encoding == WaveFormatEncoding.Pcm && fmt.BitsPerSample == 16)
            {
                int samples = bytes / 2;
                if (samples == 0) return 0f;
                double sum = 0;
                for (int i = 0; i + 2 <= bytes; i += 2)
                {
                    // Dividing by 32768 maps a sample into the range -1 to just under 1, matching
                    // the float path.
                    var s16 = BitConverter.ToInt16(buffer, i) / 32768.0;
                    sum += s16 * s16;
                }
                return (float)Math.Sqrt(sum / samples);
            }
        }
        catch { }
        return -1f;
    }

    /// <summary>
    /// Returns the WAV path, or null when no take is running, the take is too short, or encoding
    /// fails.
    /// </summary>
    public async Task<string?> StopAsync(TimeSpan? timeout = null)
    {
        var sw = Stopwatch.StartNew();

        WasapiCapture? capture;
        MemoryStream?   buffer;
        WaveFormat?     captureFormat;
        TaskCompletionSource? stoppedTcs;
        // Clearing the fields under the lock lets a new StartAsync begin at once, and makes
        // OnDataAvailable ignore late callbacks from this capture.
        lock (_lock)
        {
            if (!IsRecording) return null;
            capture       = _capture;
            buffer        = _buffer;
            captureFormat = _captureFormat;
            stoppedTcs    = _stoppedTcs;
            _capture      = null;
            _buffer       = null;
            _captureFormat = null;
            _stoppedTcs   = null;
            IsRecording = false;
        }

        try { capture!.StopRecording(); }
        catch (Exception ex) { Log.Warn("StopRecording threw: {0}", ex.Message); }

        var waitTask = stoppedTcs?.Task ?? Task.CompletedTask;
        var capWait  = timeout ?? TimeSpan.FromMilliseconds(200);
        // Waits for RecordingStopped or the timeout (200 ms by default), whichever comes first; a
        // timeout does not abort the stop.
        await Task.WhenAny(waitTask, Task.Delay(capWait));

        try { capture?.Dispose(); } catch { }

        // At least 0.1 s of audio is required: for 48 kHz stereo float, 384000 bytes per second
        // gives a threshold of 38400 bytes.
        if (buffer is null || captureFormat is null || buffer.Length < (long)(captureFormat.AverageBytesPerSecond * 0.1))
        {
            var discardedLength = buffer?.Length ?? 0;
            buffer?.Dispose();
            Log.Warn("Recording too short, discarded ({0} bytes)", discardedLength);
            return null;
        }

        try
        {
            buffer.Position = 0;
            using var sourceStream = new RawSourceWaveStream(buffer, captureFormat);

            var target = new WaveFormat(16000, 16, 1);
            // The millisecond timestamp keeps names distinct between takes.
            var outPath = Path.Combine(AppPaths.TempDir, $"rec-{DateTime.Now:yyyyMMdd-HHmmss-fff}.wav");

            try
            {
                using var resampler = new MediaFoundationResampler(sourceStream, target)
                {
                    ResamplerQuality = 30
                };
                WaveFileWriter.CreateWaveFile(outPath, resampler);
            }
            catch (Exception mfEx)
            {
                Log.Warn("MediaFoundationResampler failed, falling back: {0}", mfEx.Message);
                // Rewound because the failed resampler may already have read part of the buffer.
                buffer.Position = 0;
                using var fbStream = new RawSourceWaveStream(buffer, captureFormat);
                using var conv = new WaveFormatConversionStream(target, fbStream);
                WaveFileWriter.CreateWaveFile(outPath, conv);
            }

            Log.Info("Wrote WAV {0} ({1} bytes) — stop+encode {2:F0}ms",
                outPath, new FileInfo(outPath).Length, sw.Elapsed.TotalMilliseconds);
            buffer.Dispose();
            return outPath;
        }
        catch (Exception ex)
        {
            Log.Error("Failed to encode WAV: {0}", ex);
            buffer?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Callers must hold _lock; used after a failed start and by Dispose.
    /// </summary>
    private void CleanupNoLock()
    {
        try { _capture?.Dispose(); } catch { }
        try { _buffer?.Dispose(); } catch { }
        _capture       = null;
        _buffer        = null;
        _captureFormat = null;
        _stoppedTcs    = null;
        IsRecording    = false;
    }

    /// <summary>
    /// A running take is dropped without waiting for its stop event or writing a file.
    /// </summary>
    public void Dispose()
    {
        lock (_lock) { CleanupNoLock(); }
        if (_mediaFoundationStarted)
        {
            try { MediaFoundationApi.Shutdown(); } catch { }
            _mediaFoundationStarted = false;
        }
    }
}
