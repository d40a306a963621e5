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

    [Fact]
    public void Processing_throb_and_saved_breath_are_centred_on_the_middle_bar()
    {
        var breath = Waveform.SavedBreathHeights(0.45);
        Assert.Equal(breath.Max(), breath[Waveform.BarCount / 2]);
        Assert.Equal(breath[0], breath[Waveform.BarCount - 1], 9);

        var throb = Waveform.ThrobHeights(0);
        Assert.Equal(throb[4], throb[6], 9);
    }
}
