using Selbebex.Core.Hud;

namespace Selbebex.Core.Tests;

public class HudTests
{
    [Fact]
    public void Quiet_levels_draw_dimmed_and_speech_at_full_opacity()
    {
        Assert.Equal(Waveform.OpacityLow, Waveform.Opacity(0.002f));
        Assert.Equal(1.0, Waveform.Opacity(0.02f));
    }
}
