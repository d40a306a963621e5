/*
 * Resolves the panel phase from the sign-in and onboarding flags, and moves through a fixed,
 * ordered list of onboarding steps by array position.
 */
namespace Selbebex.Core.Ui;

public static class OnboardingFlow
{
    /// Panel resolution after sign-in changes: a signed-in user with onboarding done lands on
    /// Overview.
    public static PanelPhase Phase(bool signedIn, bool onboardingCompleted) => (signedIn, onboardingCompleted) switch
    {
        (false, _) => PanelPhase.SignIn,
        (true, false) => PanelPhase.Onboarding,
        (true, true) => PanelPhase.Overview,
    };

    public static readonly OnboardingStep[] Steps =
    {
        OnboardingStep.Mic,
        OnboardingStep.Shortcut,
        OnboardingStep.Demo,
        OnboardingStep.Done,
    };

    public static OnboardingStep? Next(OnboardingStep current)
    {
        var i = Array.IndexOf(Steps, current);
        // Yields null after the last step, Done, and for a step not in the list, because IndexOf
        // then returns -1.
        return i >= 0 && i + 1 < Steps.Length ? Steps[i + 1] : null;
    }

    public static OnboardingStep? Back(OnboardingStep current)
    {
        var i = Array.IndexOf(Steps, current);
        return i > 0 ? Steps[i - 1] : null;
    }

    /// <summary>
    /// A step not in the list reports index 0 instead of -1.
    /// </summary>
    public static int IndexOf(OnboardingStep step) => Math.Max(0, Array.IndexOf(Steps, step));

}
