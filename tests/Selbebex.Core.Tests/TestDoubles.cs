using Selbebex.Core.Audio;
using Selbebex.Core.Flow;

namespace Selbebex.Core.Tests;

/// A recorder host whose every take stops with the given peak level and one second of PCM.
internal sealed class FakeTakeRecorder(float peak) : ITakeRecorder, ITakeSession
{
    public string? StartFailure => null;
    public bool IsSpeaking => peak > 0.01f;
    public ITakeSession Start() => this;

    public Task<RecordedTake> StopAsync() => Task.FromResult(new RecordedTake(
        true, "", "mic", new TakeMetrics(20, peak, peak / 2, 0, false, []), new byte[32_000], 16_000));
}
