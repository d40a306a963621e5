using System.IO;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Selbebex.Core.Audio;

namespace Selbebex.App.Audio;

/// <summary>
/// AAC encoder (NAudio wrapper over Media Foundation).
///
/// The media type the encoder selects is read back (`SampleRate`,
/// `ChannelCount`, `AverageBytesPerSecond`) and reported with the result. The
/// caller learns the rate that was actually used instead of having to assume one.
///
/// When the encoder refuses the requested rate, a fallback is chosen from the
/// formats the encoder itself offers. The PCM is then resampled to that rate
/// before encoding. If nothing usable is on offer, the request fails loudly.
/// </summary>
public static class AacEncoder
{
    /// <summary>Optional sink for encoder diagnostics.</summary>
    public static Action<string>? Log;

    /// <summary>
    /// Guards the process-wide Media Foundation startup so repeated encodes call Startup only once.
    /// The flag is a plain bool, so two threads entering together could both start it.
    /// </summary>
    private static bool _started;
    public static void EnsureStarted()
    {
        if (_started) return;
        MediaFoundationApi.Startup();
        _started = true;
    }

    /// <summary>
    /// On failure every negotiated field is zero, the box list is empty and Failure holds the
    /// reason; on success Failure is null and the rates are those read back from the media type.
    /// </summary>
    public sealed record EncodeResult(
        bool Ok, string OutputPath, long Bytes,
        int NegotiatedSampleRate, int NegotiatedChannels, int NegotiatedBytesPerSecond,
        double? ServerVisibleDuration, IReadOnlyList<string> TopLevelBoxes,
        string? Failure);

    public static EncodeResult Encode(byte[] pcm16, int sampleRate, string outputPath, int desiredBitRate = 32000)
    {
        EnsureStarted();
        var wf = new WaveFormat(sampleRate, 16, 1);
        MediaType? mt;
        try { mt = MediaFoundationEncoder.SelectMediaType(AudioSubtypes.MFAudioFormat_AAC, wf, desiredBitRate); }
        catch (Exception ex) { return Failed(outputPath, "SelectMediaType threw: " + ex.GetType().Name + ": " + ex.Message); }

        // Stays equal to the capture rate unless a fallback is taken, which is what later decides
        // whether the PCM gets resampled.
        var encodeAtRate = sampleRate;

        if (mt is null)
        {
            // The encoder refuses this target on some machines. Rather than
            // assume a rate, pick a fallback from the formats the encoder itself
            // offers. If none fits, the failure names what was asked and what
            // was available.
            var available = AvailableFormats();
            // The fallback is chosen only from what this machine enumerated, so an empty list
            // always ends in the failure below.
            var fallback = AacFormatPolicy.ChooseFallback(available, sampleRate);
            if (fallback is null)
                return Failed(outputPath,
                    $"no AAC media type for {sampleRate} Hz mono @ {desiredBitRate} bps, " +
                    "and no usable fallback among [" + Describe(available) + "]");

            try
            {
                // Asks again with the fallback's own rate and bit rate, since a rate the encoder
                // listed can still be refused under a different bit rate.
                mt = MediaFoundationEncoder.SelectMediaType(AudioSubtypes.MFAudioFormat_AAC,
                    new WaveFormat(fallback.Value.SampleRate, 16, 1), fallback.Value.BitsPerSecond);
            }
            catch (Exception ex)
            {
                return Failed(outputPath, "fallback SelectMediaType threw: " + ex.GetType().Name + ": " + ex.Message);
            }
            if (mt is null)
                return Failed(outputPath,
                    $"encoder offered {fallback.Value.SampleRate} Hz @ {fallback.Value.BitsPerSecond} bps " +
                    "and then refused it; available [" + Describe(available) + "]");

            // From here the input stays at the capture rate and EncodeWith resamples it to this
            // rate; the wave format passed on is still the capture one.
            encodeAtRate = fallback.Value.SampleRate;
            Log?.Invoke($"aac_fallback capture={sampleRate} encode={encodeAtRate} " +
                        $"bps={fallback.Value.BitsPerSecond} available=[" + Describe(available) + "]");
        }

        return EncodeWith(mt, pcm16, wf, sampleRate, encodeAtRate, outputPath);
    }

    /// <summary>
    /// Encode to a specific target rate. Unlike <see cref="Encode"/> there is no
    /// further fallback: a refusal here is returned, not retried.
    /// </summary>
    internal static EncodeResult EncodeAtTarget(byte[] pcm16, int sampleRate, AacEncodeTarget target, string outputPath)
    {
        EnsureStarted();
        MediaType? mt;
        try
        {
            mt = MediaFoundationEncoder.SelectMediaType(AudioSubtypes.MFAudioFormat_AAC,
                new WaveFormat(target.SampleRate, 16, 1), target.BitsPerSecond);
        }
        catch (Exception ex)
        {
            return Failed(outputPath, "SelectMediaType threw: " + ex.GetType().Name + ": " + ex.Message);
        }
        if (mt is null)
            return Failed(outputPath, $"no media type for target {target.SampleRate} Hz @ {target.BitsPerSecond} bps");
        // The input format stays at the capture rate, so when the target rate differs the audio is
        // resampled rather than relabelled.
        return EncodeWith(mt, pcm16, new WaveFormat(sampleRate, 16, 1), sampleRate, target.SampleRate, outputPath);
    }

    private static EncodeResult EncodeWith(MediaType mediaType, byte[] pcm16, WaveFormat inputFormat,
        int sampleRate, int encodeRate, string outputPath)
    {
        var ch = 0; var rate = 0; var bps = 0;
        // Reading back the negotiated values is best effort: a property that throws leaves that
        // value at zero, and the encode still goes ahead.
        try { rate = mediaType.SampleRate; ch = mediaType.ChannelCount; bps = mediaType.AverageBytesPerSecond; } catch { }

        try
        {
            using var raw = new RawSourceWaveStream(new MemoryStream(pcm16), inputFormat);
            using var enc = new MediaFoundationEncoder(mediaType);
            // Resampling happens only when the rates differ; the WDL path goes through float
            // samples and comes back as 16-bit PCM.
            IWaveProvider source = encodeRate == sampleRate
                ? raw
                : new WdlResamplingSampleProvider(raw.ToSampleProvider(), encodeRate).ToWaveProvider16();
            enc.Encode(outputPath, source);
        }
        catch (Exception ex) { return Failed(outputPath, "encode threw: " + ex.GetType().Name + ": " + ex.Message); }

        // A missing file after a normal return is treated as failure, so a result with Ok true
        // always has bytes on disk to inspect.
        if (!File.Exists(outputPath)) return Failed(outputPath, "encoder reported success but produced no file");

        var bytes = File.ReadAllBytes(outputPath);
        // Bit rate is logged in bits per second; the media type reports bytes, so 4000 B/s logs as
        // 32000 bps.
        Log?.Invoke($"aac_encode capture={sampleRate} negotiated={rate} Hz {ch}ch {bps * 8} bps bytes={bytes.LongLength}");
        return new EncodeResult(true, outputPath, bytes.LongLength, rate, ch, bps,
            Mp4Inspector.DurationSeconds(bytes), Mp4Inspector.TopLevelBoxes(bytes), null);
    }

    private static EncodeResult Failed(string path, string reason) => new(false, path, 0, 0, 0, 0, null, Array.Empty<string>(), reason);

    /// <summary>
    /// What this machine's Media Foundation will actually emit for the `aac`
    /// subtype. Read from the encoder rather than assumed.
    /// </summary>
    internal static IReadOnlyList<AacOutputFormat> AvailableFormats()
    {
        var found = new List<AacOutputFormat>();
        try
        {
            foreach (var mt in MediaFoundationEncoder.GetOutputMediaTypes(AudioSubtypes.MFAudioFormat_AAC))
            {
                try
                {
                    // A type whose properties throw is skipped, so the list holds only types that
                    // could be read in full.
                    found.Add(new AacOutputFormat(mt.SampleRate, mt.ChannelCount, mt.AverageBytesPerSecond));
                }
                catch
                {
                    // A type we cannot read is not one we can use.
                }
            }
        }
        catch (Exception ex)
        {
            // Failing to enumerate returns whatever was gathered so far, often an empty list, and
            // never throws.
            Log?.Invoke("aac_enumerate_failed " + ex.GetType().Name + ": " + ex.Message);
        }
        return found;
    }

    internal static string Describe(IReadOnlyList<AacOutputFormat> formats) =>
        formats.Count == 0
            ? "none"
            : string.Join(", ", formats.Select(f => $"{f.SampleRate}/{f.Channels}ch/{f.AverageBytesPerSecond * 8}bps"));

    /// <summary>Synthesise a mono 16-bit PCM sine tone at the given sample rate.</summary>
    public static byte[] Tone(int sampleRate, TimeSpan duration, double frequencyHz = 440.0, double amplitude = 0.3)
    {
        var n = (int)(sampleRate * duration.TotalSeconds);
        var data = new byte[n * 2];
        for (int i = 0; i < n; i++)
        {
            var t = i / (double)sampleRate;
            // A 10 ms linear fade at both ends avoids clicks. At t = 0.005 s the envelope is 0.5,
            // and it is 1.0 everywhere more than 10 ms from either end.
            var env = Math.Min(1.0, Math.Min(t, duration.TotalSeconds - t) / 0.01);
            var s = (short)(Math.Sin(2 * Math.PI * frequencyHz * t) * amplitude * env * short.MaxValue);
            // Little-endian 16-bit: low byte first, as PCM16 expects.
            data[i * 2] = (byte)(s & 0xFF); data[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }
        return data;
    }
}
