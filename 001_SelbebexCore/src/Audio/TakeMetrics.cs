/*
 * TakeMetricsAccumulator folds the per-buffer RMS values of one take into a count, peak, mean,
 * speech flips and per-second peaks, using the production speech detector. Snapshot freezes them
 * into a TakeMetrics record that decides whether the take is delivered.
 */
namespace Selbebex.Core.Audio;

public sealed record TakeMetrics(
    int BufferCount,
    float PeakRms,
    float MeanRms,
    int SpeechFlips,
    bool EverSpokeLive,
    IReadOnlyList<float> SecondPeaks)
{
    public static TakeMetrics Empty { get; } = new(0, 0f, 0f, 0, false, Array.Empty<float>());

    public const float SilentTakePeakGate = 0.01f;

    public bool HasDetectedSpeech => PeakRms > SilentTakePeakGate;

    /// <summary>
    /// A take is delivered if its peak passed 0.01, or if the detector ever entered the speaking
    /// state even with a lower peak.
    /// </summary>
    public bool ShouldDeliver => HasDetectedSpeech || EverSpokeLive;

    public string RmsBucket => AudioLevel.BucketName(AudioLevel.Classify(MeanRms));
}

public sealed class TakeMetricsAccumulator
{
    // Shared production noise floor — see SpeechActivityDetector.ProductionThreshold.
    private readonly SpeechActivityDetector _detector = new(
        SpeechActivityDetector.ProductionThreshold,
        SpeechActivityDetector.ProductionHysteresis);
    private int _buffers;
    private float _peak;
    private double _rmsSum;
    private int _flips;
    private bool _everSpokeLive;
    private readonly List<float> _secondPeaks = new();
    private float _currentSecondPeak;
    private int _currentSecondIndex;

    public bool IsSpeaking => _detector.IsSpeaking;

    public void Add(float rms, TimeSpan elapsed)
    {
        _buffers++;
        _peak = Math.Max(_peak, rms);
        _rmsSum += rms;
        if (_detector.Process(rms))
        {
            _flips++;
        }

        if (_detector.IsSpeaking)
        {
            _everSpokeLive = true;
        }

        // Each earlier second is closed before this buffer is counted, and skipped seconds get a
        // zero peak. Negative or earlier elapsed times fold into the current second. E.g. buffers
        // at 0.2 s (0.1), 0.7 s (0.3) and 2.1 s (0.05) give peaks [0.3, 0, 0.05] after Snapshot.
        var second = Math.Max(0, (int)elapsed.TotalSeconds);
        while (_currentSecondIndex < second)
        {
            _secondPeaks.Add(_currentSecondPeak);
            _currentSecondPeak = 0f;
            _currentSecondIndex++;
        }

        _currentSecondPeak = Math.Max(_currentSecondPeak, rms);
    }

    public TakeMetrics Snapshot()
    {
        // Copies the list so later Add calls cannot change a returned snapshot. The open second is
        // appended only when at least one buffer arrived.
        var secondPeaks = new List<float>(_secondPeaks);
        if (_buffers > 0)
        {
            secondPeaks.Add(_currentSecondPeak);
        }

        return new TakeMetrics(
            _buffers,
            _peak,
            _buffers > 0 ? (float)(_rmsSum / _buffers) : 0f,
            _flips,
            _everSpokeLive,
            secondPeaks);
    }

    public void Reset()
    {
        _detector.Reset();
        _buffers = 0;
        _peak = 0f;
        _rmsSum = 0.0;
        _flips = 0;
        _everSpokeLive = false;
        _secondPeaks.Clear();
        _currentSecondPeak = 0f;
        _currentSecondIndex = 0;
    }
}
