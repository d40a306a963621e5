/*
 * Checks that HudStateMachine follows the flow phases and that its notices are tied to a
 * Generation counter. Also covers Waveform's opacity and bar shapes, the rise and fall of
 * LevelEnvelope, LevelRing's ordering and decay, and where HudPlacer puts the panel inside the
 * work area.
 */
using Selbebex.Core.Flow;
using Selbebex.Core.Hud;
using Selbebex.Core.Ui;

namespace Selbebex.Core.Tests;

/// Job 10: the heads-up display — its states, bars and placement.
public class HudTests
{
    [Fact]
    public void The_hud_follows_the_flow_and_a_stale_dismiss_leaves_a_newer_notice()
    {
        var hud = new HudStateMachine();
        hud.OnPhase(FlowPhase.Recording);
        Assert.Equal(HudMode.Recording, hud.Mode);
        hud.OnPhase(FlowPhase.Processing);
        Assert.Equal(HudMode.Processing, hud.Mode);

        hud.ShowNotice(new HudNotice("first", NoticeSeverity.Info, TimeSpan.FromSeconds(4)));
        // Showing another notice moves Generation on, so a dismiss that carries this older value
        // must leave the newer notice in place.
        var first = hud.Generation;
        hud.OnPhase(FlowPhase.Idle); // a notice keeps its own deadline
        hud.ShowNotice(new HudNotice("second", NoticeSeverity.Error, TimeSpan.FromSeconds(6), NoticeMotion.ErrorGlitch));
        hud.DismissNotice(first);
        Assert.Equal("second", hud.Notice!.Text);

        // Dismissing with the current generation while the flow is Idle hides the HUD and clears
        // the notice.
        hud.DismissNotice(hud.Generation);
        Assert.Equal((HudMode.Hidden, null), (hud.Mode, hud.Notice));
    }

    [Fact]
    public void Quiet_levels_draw_dimmed_and_speech_at_full_opacity()
    {
        // A level of 0.002 is drawn at OpacityLow and 0.02 at full opacity.
        Assert.Equal(Waveform.OpacityLow, Waveform.Opacity(0.002f));
        Assert.Equal(1.0, Waveform.Opacity(0.02f));
    }

    [Fact]
    public void Processing_throb_and_saved_breath_are_centred_on_the_middle_bar()
    {
        var breath = Waveform.SavedBreathHeights(0.45);
        // The breath shape is symmetric: the middle bar is the highest and the two end bars are
        // equal.
        Assert.Equal(breath.Max(), breath[Waveform.BarCount / 2]);
        Assert.Equal(breath[0], breath[Waveform.BarCount - 1], 9);

        var throb = Waveform.ThrobHeights(0);
        // Bars 4 and 6 mirror each other around bar 5.
        Assert.Equal(throb[4], throb[6], 9);
    }

    [Fact]
    public void The_meter_rises_fast_falls_slowly_and_mirrors_the_newest_level_in_the_middle()
    {
        var envelope = new LevelEnvelope();
        // Rising from 0 toward 0.1 moves 0.6 of the gap, giving 0.06. A zero input then decays it
        // by 0.85 to 0.051, and NaN decays it the same way, as if it were zero.
        Assert.Equal(0.06f, envelope.Ingest(0.1f), 5);
        Assert.Equal(0.051f, envelope.Ingest(0f), 5);
        Assert.Equal(0.051f * 0.85f, envelope.Ingest(float.NaN), 5);

        var ring = new LevelRing();
        ring.Push(0f);
        ring.Push(0.061035156f);
        var bars = Waveform.SpeakingHeights(ring.Levels);
        // Levels[0] holds the newest level, and it is drawn on the middle bar, taller than its
        // equal neighbours.
        Assert.True(bars[5] > bars[4] && bars[4] == bars[6]);
        ring.Decay(Waveform.SilenceDecayFactor);
        Assert.Equal(0.061035156f * Waveform.SilenceDecayFactor, ring.Levels[0], 6);
        Assert.Equal(Waveform.BarMinHeight, Waveform.BarHeight(0.001f));
        // Bar heights are clamped to the range BarMinHeight to BarMaxHeight.
        Assert.Equal(Waveform.BarMaxHeight, Waveform.BarHeight(1f));
    }

    [Fact]
    public void The_hud_sits_centred_above_the_bottom_or_next_to_the_cursor_and_stays_on_screen()
    {
        var work = new PanelRect(0, 0, 1000, 800);

        // The panel is 200×40 with both insets set to 24. x is the centre 400 less 24, and y is
        // the bottom 800 less the height 40 and two 24s.
        Assert.Equal((400 - 24.0, 800 - 40 - 24 - 24.0), HudPlacer.BottomCenter(work, 200, 40, 24, 24));
        // With the cursor at (500, 500), x = 500 + 24 = 524 less 24, and y sits above the cursor
        // at 500 − 40 − 24, less a further 24.
        Assert.Equal((524 - 24.0, 500 - 40 - 24 - 24.0), HudPlacer.NearCursor(500, 500, work, 200, 40, 24, 24, 24));
        // Near the corner, x is clamped to 1000 − 200 = 800 and y to 0, and the 24 is taken off
        // after clamping.
        Assert.Equal((800 - 24.0, 0 - 24.0), HudPlacer.NearCursor(990, 10, work, 200, 40, 24, 24, 24));
    }
}
