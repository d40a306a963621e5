/*
 * Enums for the panel's top-level phase, its hub sections, its onboarding and sign-in steps, and
 * the usage hero's state.
 */
namespace Selbebex.Core.Ui;

public enum HubSection
{
    Vocabulary,
    Languages,
    Plan,
    Settings
}

public enum OnboardingStep
{
    Mic,
    Shortcut,
    Demo,
    Done
}

public enum PanelPhase
{
    SignIn,
    Onboarding,
    Overview
}

public enum SignInStage
{
    EmailCold,
    EmailReturning,
    Code
}

public enum UsageHeroState
{
    Free,
    Exhausted,
    Pro
}
