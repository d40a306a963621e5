using System;
using Selbebex.Core.Flow;

namespace Selbebex.Core.Hud;

/// <summary>
/// Pure view of the microphone lifecycle: every phase change maps to one HUD mode.
/// Notices carry a generation so a new notice invalidates an older auto-dismiss timer
/// instead of being dismissed by it (design spec §4.5; G9).
/// </summary>
public sealed class HudStateMachine
{
    public HudMode Mode { get; private set; } = HudMode.Hidden;
    public HudNotice? Notice { get; private set; }
    public int Generation { get; private set; }

    public event Action? Changed;

    public void OnPhase(FlowPhase phase)
    {
        switch (phase)
        {
            case FlowPhase.Recording:
                Transition(HudMode.Recording);
                break;
            case FlowPhase.Processing:
                Transition(HudMode.Processing);
                break;
            case FlowPhase.Idle:
                // A reset arrives while a notice is on screen; let the notice keep
                // its own deadline rather than vanishing under it.
                if (Mode is HudMode.Processing or HudMode.Recording)
                {
                    Transition(HudMode.Hidden);
                }

                break;
        }
    }

    /// <summary>
    /// Every notice bumps Generation, so a timer captured for an earlier notice no longer matches
    /// in DismissNotice.
    /// </summary>
    public void ShowNotice(HudNotice notice) => Transition(HudMode.Notice, notice);

    public void DismissNotice(int generation)
    {
        // A stale generation or a mode other than Notice makes the dismiss a no-op.
        if (Mode != HudMode.Notice || generation != Generation)
        {
            return;
        }

        Transition(HudMode.Hidden);
    }

    /// <summary>
    /// Generation advances on every transition, not only notices, so any change invalidates pending
    /// dismisses. Notice is cleared when none is passed.
    /// </summary>
    private void Transition(HudMode mode, HudNotice? notice = null)
    {
        Mode = mode;
        Notice = notice;
        Generation++;
        Changed?.Invoke();
    }
}
