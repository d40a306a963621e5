using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.CoreAudioApi;
using System.IO;
using Selbebex.Core.Audio;
using Selbebex.Core.Chunking;
using Selbebex.Core.Flow;

namespace Selbebex.App.Audio;

public sealed record DeviceInfo(string Name, string Id, string State, string MixFormat, bool IsDefault);

public sealed record CaptureResult(bool Ok, string? Failure, string? DeviceName, string? DeviceMixFormat, TakeMetrics Metrics, byte[] Pcm16Mono, int Pcm16SampleRate)
{
    // Populated by the session; the record's default covers early Fail paths.
    public string Diagnostics { get; init; } = "";
}

public static class WasapiRecorder
{
    // INSPECTION: the operator can see what selbebex hears. Enumerate every
    // capture endpoint with its friendly name + the ACTUAL mix format
    // (int16/48k for USB kit mics vs float32/32k — the speed villain). The
    // isDefault flag uses GetDefaultAudioEndpoint so it matches Windows.
    public static List<DeviceInfo> Devices()
    {
        var list = new List<DeviceInfo>();
        using var en = new MMDeviceEnumerator();
        string? defaultId = null;
        // A missing default endpoint throws here; defaultId stays null, so no device is marked
        // default.
        try { using var d = en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications); defaultId = d.ID; } catch { /* no default */ }
        foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.All))
        {
            // Each enumerated device is disposed after use, including ones whose format could not
            // be read.
            using (d)
            {
                string fmt;
                // MixFormat is read through the AudioClient, which can throw for disabled or
                // unplugged endpoints; listed anyway with the exception type in place of a format.
                try { fmt = Describe(d.AudioClient.MixFormat); }
                catch (Exception e) { fmt = "<unavailable: " + e.GetType().Name + ">"; }
                list.Add(new DeviceInfo(d.FriendlyName, d.ID, d.State.ToString(), fmt, d.ID == defaultId));
            }
        }
        return list;
    }

    // Record `duration` from the communication-default capture device and
    // return the take plus metrics. Blocking; call off the UI thread.
    public static CaptureResult Capture(TimeSpan duration, int targetSampleRate = 16000)
    {
        var session = RecordingSession.Start(targetSampleRate, enableChunking: false);
        // On a start failure no audio exists; the result carries empty PCM and a rate of 0.
        if (session.StartFailure != null)
            return new CaptureResult(false, session.StartFailure, session.DeviceName, session.DeviceMixFormat, TakeMetrics.Empty, Array.Empty<byte>(), 0);
        // Blocks the calling thread for the whole duration.
        Thread.Sleep(duration);
        return session.Stop();
    }

    internal static string Describe(WaveFormat f) => $"{f.Encoding} {f.SampleRate} Hz, {f.Channels} ch, {f.BitsPerSample} bit";

    internal static float[] ToFloatSamples(byte[] buffer, int bytesRecorded, WaveFormat format)
    {
        // Only 32-bit float and 16-bit samples are decoded; any other format yields an empty
        // array. The 16-bit branch does not check the encoding tag. Trailing bytes short of a
        // whole sample are ignored.
        if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            var floats = new float[bytesRecorded / 4];
            Buffer.BlockCopy(buffer, 0, floats, 0, floats.Length * 4);
            return floats;
        }
        if (format.BitsPerSample == 16)
        {
            var floats = new float[bytesRecorded / 2];
            // Dividing by 32768 maps -32768..32767 onto -1.0..just under 1.0.
            for (int i = 0; i < floats.Length; i++) floats[i] = BitConverter.ToInt16(buffer, i * 2) / 32768f;
            return floats;
        }
        return Array.Empty<float>();
    }

    internal static byte[] ToPcm16Mono(BufferedWaveProvider buffered, int targetSampleRate)
    {
        // With ReadFully off, Read returns 0 once the buffer drains instead of padding with
        // silence, which is what ends the read loop in ConvertToPcm16Mono.
        buffered.ReadFully = false;
        return ConvertToPcm16Mono(buffered.ToSampleProvider(), targetSampleRate);
    }

    // Decode raw device bytes with the device's native format, downmix,
    // resample, convert to 16-bit PCM.
    internal static byte[] ToPcm16Mono(byte[] rawDeviceBytes, WaveFormat format, int targetSampleRate)
    {
        using var raw = new RawSourceWaveStream(new MemoryStream(rawDeviceBytes), format);
        return ConvertToPcm16Mono(raw.ToSampleProvider(), targetSampleRate);
    }

    // Drive-resilience (FR-31): anything is accepted. Stereo is downmixed,
    // more channels keep only the first; rate and 16-bit depth remain the contract.
    private static byte[] ConvertToPcm16Mono(ISampleProvider source, int targetSampleRate)
    {
        if (source.WaveFormat.Channels == 2)
        {
            source = new StereoToMonoSampleProvider(source);
        }
        else if (source.WaveFormat.Channels > 2)
        {
            source = new FirstChannelSampleProvider(source);
        }

        // Resampling runs after the downmix, so it processes one channel.
        if (source.WaveFormat.SampleRate != targetSampleRate)
            source = new WdlResamplingSampleProvider(source, targetSampleRate);

        var provider = source.ToWaveProvider16();
        using var captured = new MemoryStream();
        var tmp = new byte[16 * 1024];
        // Ceiling in bytes of 16-bit mono output: at 16000 Hz that is 16000 * 2 * 3600 =
        // 115,200,000 bytes. Anything the provider still holds past the first chunk that crosses
        // it is dropped.
        long maxBytes = (long)targetSampleRate * 2 * 60 * 60; // hard ceiling: 1h stream
        while (captured.Length < maxBytes)
        {
            int r = provider.Read(tmp, 0, tmp.Length);
            if (r <= 0) break;
            captured.Write(tmp, 0, r);
        }
        return captured.ToArray();
    }

    // interleaved float32 -> first channel only (mono target for a multi-channel mic)
    private sealed class FirstChannelSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider source;
        private readonly int _channels;
        private float[] _buffer;
        public WaveFormat WaveFormat { get; }

        public FirstChannelSampleProvider(ISampleProvider source)
        {
            this.source = source;
            _channels = source.WaveFormat.Channels;
            _buffer = Array.Empty<float>();
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // Requests `count` output samples as `count` full frames from the source, so the
            // scratch buffer grows to count * channels and is reused across reads.
            int needed = count * _channels;
            if (_buffer.Length < needed) _buffer = new float[needed];
            int read = source.Read(_buffer, 0, needed);
            int frames = 0;
            // Only whole frames are copied; a trailing partial frame in `read` is discarded, so
            // the frame count returned can be below `count` before the source ends.
            for (int i = 0; i + _channels <= read; i += _channels)
                buffer[offset + frames++] = _buffer[i];
            return frames;
        }
    }
}

// Live recorder wiring to NAudio WASAPI.
public sealed class WasapiTakeRecorder : ITakeRecorder
{
    private readonly Action<string>? log;
    public event Action<float>? LevelReady;   // 0..1 live mic level while recording

    public WasapiTakeRecorder(Action<string>? log = null) { this.log = log; }

    public ITakeSession Start()
    {
        // Chunking is on: the flow stops every take through StopChunkedAsync.
        var session = RecordingSession.Start(16000, enableChunking: true, log: log);
        // Forwards levels from the session's capture thread; subscribers must marshal to the UI
        // themselves.
        session.OnLevel += level => LevelReady?.Invoke(level);
        return new Session(session);
    }

    private sealed class Session : IChunkedTakeSession
    {
        private readonly RecordingSession inner;
        public Session(RecordingSession inner) { this.inner = inner; }
        public string? StartFailure => inner.StartFailure;

        public bool IsSpeaking => inner.IsSpeaking;

        public event Action<PcmSegment>? SegmentReady
        {
            add { inner.OnSegment += value; }
            remove { inner.OnSegment -= value; }
        }

        /// <summary>
        /// Stop blocks, so it runs on the thread pool to keep the caller responsive.
        /// </summary>
        public Task<RecordedTake> StopAsync() => Task.Run(() =>
        {
            var r = inner.Stop();
            return new RecordedTake(r.Ok, r.Failure, r.DeviceName, r.Metrics, r.Pcm16Mono, r.Pcm16SampleRate);
        });

        public Task<ChunkedStop> StopChunkedAsync() => Task.Run(inner.StopChunked);
    }
}
