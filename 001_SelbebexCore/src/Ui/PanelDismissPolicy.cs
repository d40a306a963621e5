namespace Selbebex.Core.Ui;

/// Phases where losing activation must not auto-dismiss the panel: onboarding, and sign-in
/// while a code is pending.
public static class PanelDismissPolicy
{
    /// <summary>
    /// Sign-in without a pending code still dismisses on deactivate; only the code box is
    /// protected.
    /// </summary>
    public static bool SuppressesDismissOnDeactivate(PanelPhase phase, bool hasPendingCode) =>
        phase is PanelPhase.Onboarding
            || (phase is PanelPhase.SignIn && hasPendingCode);
}
