/*
 * Builds minimal MP4 boxes by hand so that Mp4Inspector's duration read can be checked byte by
 * byte. Then checks how AacFormatPolicy picks a fallback encoder format, how
 * TakeMetricsAccumulator decides whether a take is delivered, the hysteresis of
 * SpeechActivityDetector, and AudioLevel's zones and RMS.
 */
using System.Buffers.Binary;
using System.Text;
using Selbebex.Core.Audio;

namespace Selbebex.Core.Tests;

/// Job 14: audio rules — the m4a the server bills from, encoder fallback, take metrics.
public class AudioTests
{
    /// <summary>
    /// Box layout: a 4-byte big-endian size that counts the 8-byte header, then the 4-byte ASCII
    /// type, then the payloads joined together. For example, Box("ftyp", new byte[8]) is 16 bytes.
    /// </summary>
    private static byte[] Box(string type, params byte[][] payload)
    {
        var body = payload.SelectMany(p => p).ToArray();
        var box = new byte[8 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(box, 4);
        body.CopyTo(box, 8);
        return box;
    }

    /// <summary>
    /// A version-0 mvhd payload puts the timescale at byte 12 and the duration at byte 16. The
    /// first 12 bytes (version, flags and two time fields) stay zero, and the payload ends after
    /// the duration.
    /// </summary>
    private static byte[] Mvhd(uint timescale, uint duration)
    {
        var p = new byte[20];
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(12), timescale);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(16), duration);
        return Box("mvhd", p);
    }

    [Fact]
    public void The_billed_duration_is_read_from_moov_mvhd()
    {
        // moov sits after mdat, so the inspector has to walk every top-level box. The duration is
        // 110,250 / 44,100 = 2.5 seconds.
        var m4a = Box("ftyp", new byte[8]).Concat(Box("mdat", new byte[40])).Concat(Box("moov", Mvhd(44_100, 110_250))).ToArray();

        Assert.Equal(2.5, Mp4Inspector.DurationSeconds(m4a));
        Assert.Equal(["ftyp", "mdat", "moov"], Mp4Inspector.TopLevelBoxes(m4a));
        Assert.Null(Mp4Inspector.DurationSeconds(Box("ftyp", new byte[8])));
        // A timescale of zero yields null instead of a division by zero, and a file with no moov
        // also yields null.
        Assert.Null(Mp4Inspector.DurationSeconds(Box("moov", Mvhd(0, 100))));
        // Cutting off the last 4 bytes leaves the moov box shorter than its declared size, and the
        // result is null.
        Assert.Null(Mp4Inspector.DurationSeconds(m4a.AsSpan(0, m4a.Length - 4)));
    }

    [Fact]
    public void The_encoder_fallback_prefers_a_mono_multiple_of_the_capture_rate_at_the_lowest_bitrate()
    {
        var offered = new[]
        {
            new AacOutputFormat(44_100, 1, 16_000),
            new AacOutputFormat(48_000, 2, 12_000),
            new AacOutputFormat(48_000, 1, 24_000),
            new AacOutputFormat(48_000, 1, 20_000),
            new AacOutputFormat(8_000, 1, 1_000),
        };

        // For a 16,000 Hz capture, 44,100 is not a multiple and 8,000 is below it, and the stereo
        // offer is passed over. Of the two mono 48,000 offers, the one at 20,000 beats 24,000, and
        // the target's second value is 160,000, eight times that 20,000.
        Assert.Equal(new AacEncodeTarget(48_000, 160_000), AacFormatPolicy.ChooseFallback(offered, 16_000));
        // No offer is a multiple of a 96,000 Hz capture, and a zero capture rate matches nothing.
        Assert.Null(AacFormatPolicy.ChooseFallback(offered, 96_000));
        Assert.Null(AacFormatPolicy.ChooseFallback(offered, 0));
    }

    [Fact]
    public void A_take_delivers_on_a_loud_peak_or_live_speech_and_buckets_its_mean_level()
    {
        var take = new TakeMetricsAccumulator();
        // 25 frames, 50 ms apart, cover 1.25 s, and frames 5 to 9 are loud. SecondPeaks therefore
        // holds 0.02 for the first second (frames 0 to 19) and 0.001 for frames 20 to 24. Speech
        // starts and stops once, which gives 2 flips.
        for (var i = 0; i < 25; i++) take.Add(i is >= 5 and < 10 ? 0.02f : 0.001f, TimeSpan.FromMilliseconds(i * 50));
        var metrics = take.Snapshot();

        Assert.True(metrics.ShouldDeliver);
        Assert.Equal(2, metrics.SpeechFlips);
        Assert.Equal("quiet", metrics.RmsBucket);
        Assert.Equal([0.02f, 0.001f], metrics.SecondPeaks);
        Assert.False(TakeMetrics.Empty.ShouldDeliver);
        Assert.True((TakeMetrics.Empty with { EverSpokeLive = true }).ShouldDeliver);
        // A peak exactly at SilentTakePeakGate does not deliver, so the gate is a strict
        // greater-than. EverSpokeLive alone is enough to deliver.
        Assert.False((TakeMetrics.Empty with { PeakRms = TakeMetrics.SilentTakePeakGate }).ShouldDeliver);
    }

    [Fact]
    public void Speech_switches_only_after_the_hysteresis_run()
    {
        var detector = new SpeechActivityDetector(threshold: 0.01f, hysteresis: 3);
        // The third loud sample in a row switches speech on. Process returns true only on the
        // sample that changes the state, so the fourth returns false.
        Assert.Equal([false, false, true, false], new[] { 0.02f, 0.02f, 0.02f, 0.02f }.Select(detector.Process));
        // A loud sample keeps speech on, then three quiet samples in a row switch it off on the
        // third.
        Assert.Equal([false, false, false, true], new[] { 0.02f, 0f, 0f, 0f }.Select(detector.Process));
        Assert.False(detector.IsSpeaking);
    }

    [Fact]
    public void Levels_are_classified_on_half_open_bands_and_rms_skips_bad_samples()
    {
        Assert.Equal(AudioLevelZone.Quiet, AudioLevel.Classify(float.NaN));
        // The bands are half-open: each Max value already belongs to the zone above it. NaN counts
        // as quiet.
        Assert.Equal(AudioLevelZone.Normal, AudioLevel.Classify(AudioLevel.LevelLowMax));
        Assert.Equal(AudioLevelZone.Loud, AudioLevel.Classify(AudioLevel.LevelLoudMax));
        // The NaN adds nothing to the sum but is still counted, so the mean is over all four
        // samples: sqrt(0.5 / 4). An empty span gives 0 instead of NaN.
        Assert.Equal(MathF.Sqrt(0.5f / 4), AudioLevel.Rms([0.5f, -0.5f, float.NaN, 0f]), 5);
        Assert.Equal(0f, AudioLevel.Rms([]));
    }
}
