/*
 * Debounces per-frame RMS into a speaking flag. The flag flips only after hysteresis consecutive
 * frames on the other side of the threshold, and Process returns true just on a flip.
 */
namespace Selbebex.Core.Audio;

public sealed class SpeechActivityDetector
{
    // Production RMS noise floor: 0.003 with 3-frame hysteresis.
    public const float ProductionThreshold = 0.003f;
    public const int ProductionHysteresis = 3;

    private readonly float _threshold;
    private readonly int _hysteresis;
    private int _consecutiveAbove;
    private int _consecutiveBelow;

    public bool IsSpeaking { get; private set; }

    public SpeechActivityDetector(float threshold = 0.01f, int hysteresis = 5)
    {
        _threshold = threshold;
        _hysteresis = hysteresis;
    }

    public bool Process(float rms)
    {
        // A value equal to the threshold counts as silence. E.g. with threshold 0.003 and
        // hysteresis 3, frames 0.005, 0.005, 0.001 reset the count, so three more frames above the
        // threshold are needed.
        if (rms > _threshold)
        {
            _consecutiveAbove++;
            _consecutiveBelow = 0;
            if (!IsSpeaking && _consecutiveAbove >= _hysteresis)
            {
                IsSpeaking = true;
                return true;
            }
        }
        else
        {
            _consecutiveBelow++;
            _consecutiveAbove = 0;
            if (IsSpeaking && _consecutiveBelow >= _hysteresis)
            {
                IsSpeaking = false;
                return true;
            }
        }

        return false;
    }

    public void Reset()
    {
        IsSpeaking = false;
        _consecutiveAbove = 0;
        _consecutiveBelow = 0;
    }
}
