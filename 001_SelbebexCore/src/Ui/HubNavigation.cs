namespace Selbebex.Core.Ui;

/// Pure resolution for opening the details window against the current account state: a
/// signed-out user gets no section.
public static class HubNavigation
{
    public static bool CanOpenDetails(bool signedIn) => signedIn;

    /// <summary>
    /// Signed out always resolves to null, whatever section was asked for.
    /// </summary>
    public static HubSection? Resolve(HubSection? desired, bool signedIn)
        => signedIn ? desired : null;
}
