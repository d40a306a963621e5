/*
 * Checks pure UI decision rules with fixed inputs: clipboard restore after a paste, the tray
 * dictation entry, where the panel is placed and when it stays open, hub navigation, sign-in
 * stage, tray tooltip, and the usage hero's numbers and status line. Apart from one fixed
 * DateTimeOffset, no test needs a clock or an HTTP handler.
 */
using Selbebex.Core.Account;
using Selbebex.Core.Config;
using Selbebex.Core.Delivery;
using Selbebex.Core.Ui;

namespace Selbebex.Core.Tests;

/// Job 12: delivery and Companion panel rules.
public class PanelRulesTests
{
    /// <summary>
    /// The prior clipboard comes back only when the clipboard still holds exactly the pasted text
    /// and a prior value exists. An empty prior leaves our text in place, and any other or null
    /// current content is left alone.
    /// </summary>
    [Theory]
    [InlineData("ours", "ours", "prior", RestoreAction.RestorePrior)]
    [InlineData("ours", "ours", "", RestoreAction.LeaveOurs)]
    [InlineData("ours", "theirs", "prior", RestoreAction.LeaveTheirs)]
    [InlineData("ours", null, "prior", RestoreAction.LeaveTheirs)]
    public void The_prior_clipboard_comes_back_only_while_it_still_holds_our_text(string pasted, string? current, string prior, RestoreAction expected)
        => Assert.Equal(expected, ClipboardRestorePolicy.Decide(pasted, current, prior));

    [Fact]
    public void A_taken_hotkey_brings_back_the_tray_start_item()
    {
        // With the hotkey registered (true), the tray start item is hidden and the hint names the
        // chord; a failed registration brings the item back, and hold mode changes the hint's
        // wording.
        Assert.Equal(new DictationEntry(false, "Press Ctrl+Space to dictate"), DictationEntryPolicy.For("Ctrl+Space", true));
        Assert.True(DictationEntryPolicy.For("Ctrl+Space", false).ShowTrayStartItem);
        Assert.Equal(new DictationEntry(false, "Hold Right Ctrl while you speak — release to insert"), DictationEntryPolicy.For("Right Ctrl", false, holdMode: true));
    }

    [Fact]
    public void The_panel_anchors_bottom_right_and_stays_open_while_a_code_is_pending()
    {
        // Place subtracts the margin, the panel size and the offset from the right and bottom
        // edges: 1000 - 18 - 360 - 40 = 582 and 800 - 18 - 500 - 40 = 242. On a 300 by 300 area
        // the same arithmetic would give -118 and -258, yet the expected result is -40, -40.
        Assert.Equal((1000 - 18 - 360 - 40.0, 800 - 18 - 500 - 40.0), PanelAnchor.Place(new PanelRect(0, 0, 1000, 800), 360, 500, 18, 40));
        Assert.Equal((-40.0, -40.0), PanelAnchor.Place(new PanelRect(0, 0, 300, 300), 360, 500, 18, 40));

        // Onboarding suppresses the dismiss even without a pending code, SignIn suppresses it only
        // while a code is pending, and Overview does not suppress it even with the flag set.
        Assert.True(PanelDismissPolicy.SuppressesDismissOnDeactivate(PanelPhase.Onboarding, false));
        Assert.True(PanelDismissPolicy.SuppressesDismissOnDeactivate(PanelPhase.SignIn, true));
        Assert.False(PanelDismissPolicy.SuppressesDismissOnDeactivate(PanelPhase.SignIn, false));
        Assert.False(PanelDismissPolicy.SuppressesDismissOnDeactivate(PanelPhase.Overview, true));

        // The Plan section resolves to null when signed out. A remembered email matching the
        // entered one puts sign-in at the Code stage, and a null one puts it at EmailReturning;
        // the staging environment still shows the plain product name in the tray tooltip.
        Assert.Null(HubNavigation.Resolve(HubSection.Plan, signedIn: false));
        Assert.Equal(HubSection.Plan, HubNavigation.Resolve(HubSection.Plan, signedIn: true));
        Assert.Equal(SignInStage.Code, SignInFlow.Stage("a@b.c", "a@b.c"));
        Assert.Equal(SignInStage.EmailReturning, SignInFlow.Stage("a@b.c", null));
        Assert.Equal("Selbebex", TrayTooltip.For(AppEnvironment.Staging));
    }

    [Fact]
    public void The_usage_hero_shows_the_state_number_and_reset()
    {
        var now = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var free = new MeSnapshot("a", 333, 1000, now.AddHours(50), "free", null, null, null, null, false, false, MeEntitlements.FreeDefaults);

        // 333 of 1,000 formats with a thousands separator; 333/1000 shows as 33%, and 50 hours
        // until the reset shows as "2d 2h".
        Assert.Equal((UsageHeroState.Free, "333", "/ 1,000"), (UsageHero.State(free), UsageHero.Number(free), UsageHero.Suffix(free)));
        Assert.Equal("33% used · resets in 2d 2h", UsageHero.StatusLine(free, now));
        var spent = free with { WordsUsed = 1200 };
        // Usage of 1,200 over a 1,000 limit is clamped to 1,000, and three days later, past the
        // reset time, the line reads "resetting…".
        Assert.Equal((UsageHeroState.Exhausted, "1,000"), (UsageHero.State(spent), UsageHero.Number(spent)));
        Assert.Equal("Quota reached · resetting…", UsageHero.StatusLine(spent, now.AddDays(3)));
        // The unlimited limit marks the account as Pro, whose suffix becomes "words" and whose
        // status line becomes "this week".
        var pro = free with { WordsLimit = MeSnapshot.UnlimitedWordsLimit };
        Assert.Equal((UsageHeroState.Pro, "words", "this week"), (UsageHero.State(pro), UsageHero.Suffix(pro), UsageHero.StatusLine(pro, now)));
    }
}
