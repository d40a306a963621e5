namespace Selbebex.Core.Audio;

/// <summary>
/// The mic-check state: while "Listening" nothing registered yet, "Heard" a peak crossed the
/// audibility threshold, "Silent" the pre-roll showed no signal at all, and "Broken" the capture
/// device itself was unusable (blocked by privacy settings, or held exclusively by another app).
/// </summary>
public enum MicCheckState
{
    Idle = 0,
    Listening = 1,
    Heard = 2,
    Silent = 3,
    Broken = 4,
}

/// <summary>
/// Latches Heard or Silent from level samples plus elapsed time; Heard and Broken are terminal
/// until Start is called again.
/// </summary>
public sealed class MicLevelCheck
{
    public static readonly TimeSpan DefaultSilentAfter = TimeSpan.FromSeconds(6);

    public const float PassThreshold = 0.003f;

    private readonly Func<DateTimeOffset> _now;
    private readonly float _threshold;
    private readonly TimeSpan _silentAfter;
    private DateTimeOffset _startedAt;
    private bool _running;

    public MicCheckState State { get; private set; }

    public float PeakLevel { get; private set; }

    public MicLevelCheck(Func<DateTimeOffset>? now = null, float threshold = PassThreshold, TimeSpan? silentAfter = null)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _threshold = threshold;
        _silentAfter = silentAfter ?? DefaultSilentAfter;
    }

    public void Start()
    {
        _startedAt = _now();
        _running = true;
        PeakLevel = 0f;
        State = MicCheckState.Listening;
    }

    public void Stop() => _running = false;

    public bool IsRunning => _running;

    /// <summary>
    /// Broken sticks: Observe and Tick return it unchanged, and only Start clears it.
    /// </summary>
    public void Fail() => State = MicCheckState.Broken;

    public MicCheckState Observe(float level)
    {
        // Once Heard or Broken, later samples neither update PeakLevel nor move the state.
        if (State is MicCheckState.Heard or MicCheckState.Broken)
        {
            return State;
        }

        // NaN and infinities are ignored both for the peak and for the pass test.
        if (float.IsFinite(level) && level > PeakLevel)
        {
            PeakLevel = level;
        }

        // Strictly greater: a level equal to the threshold does not pass.
        if (float.IsFinite(level) && level > _threshold)
        {
            State = MicCheckState.Heard;
            return State;
        }

        return Evaluate();
    }

    public MicCheckState Tick()
    {
        if (State is MicCheckState.Heard or MicCheckState.Broken)
        {
            return State;
        }

        return Evaluate();
    }

    private MicCheckState Evaluate()
    {
        // Silent is only reached while running; after Stop the state stays Listening however long
        // Tick is called.
        if (_running && _now() - _startedAt >= _silentAfter)
        {
            State = MicCheckState.Silent;
        }

        return State;
    }
}
