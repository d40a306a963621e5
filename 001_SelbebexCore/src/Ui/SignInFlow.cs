namespace Selbebex.Core.Ui;

/// Sign-in stage resolution for the floating panel. A pending code shows the code box;
/// otherwise a saved email shows the returning-user stage, and no email the cold stage.
/// Pure and stateless, so the rule is testable without the panel.
public static class SignInFlow
{
    public static SignInStage Stage(string? savedEmail, string? pendingCodeEmail)
    {
        // A pending code takes priority even when no email was saved.
        if (!string.IsNullOrWhiteSpace(pendingCodeEmail)) return SignInStage.Code;
        return string.IsNullOrWhiteSpace(savedEmail)
            ? SignInStage.EmailCold
            : SignInStage.EmailReturning;
    }
}
