/*
 * Checks AppSettings persistence through SettingsStore, the repairs made by Normalized,
 * HotkeyChord descriptions and usability rules, the HoldTriggerTracker key-event state machine,
 * and LaunchAtLoginPolicy's one-time registration. Files go under a fresh temp folder per test via
 * TempPath, and the Startup class below implements ILaunchAtLogin with a switch to make it throw.
 */
using Selbebex.Core.Hotkeys;
using Selbebex.Core.Settings;
using Selbebex.Core.Startup;

namespace Selbebex.Core.Tests;

/// Job 9: settings on disk and the hotkeys they hold.
public class SettingsTests
{
    [Fact]
    public void Settings_round_trip_through_the_store_with_their_enum_names()
    {
        var path = TempPath.New("settings.json");
        var saved = new AppSettings
        {
            RecordingMode = RecordingMode.Hold,
            OutputMode = OutputMode.Translation,
            Tone = Tone.Formal,
            HudPlacement = HudPlacement.NearCursor,
            SavedLanguages = ["en", "de"],
            TranslateOutputLanguage = "de",
        };

        SettingsStore.Save(path, saved);
        var loaded = SettingsStore.Load(path);

        // Whole-record equality after the load covers every set field, and the file must hold enum
        // names such as "Hold" rather than numbers; a new AppSettings defaults to Toggle
        // recording.
        Assert.Equal(SettingsSource.Loaded, loaded.Source);
        Assert.Equal(saved, loaded.Settings);
        Assert.Contains("\"Hold\"", File.ReadAllText(path));
        Assert.Equal(RecordingMode.Toggle, new AppSettings().RecordingMode);
    }

    [Fact]
    public void A_missing_or_corrupt_file_falls_back_to_defaults_and_says_so()
    {
        var path = TempPath.New("settings.json");
        // A path whose folder does not exist yet loads as Missing.
        Assert.Equal(SettingsSource.Missing, SettingsStore.Load(path).Source);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ not json");
        // Unparseable JSON yields default settings, the CorruptFellBack source and a warning
        // instead of an exception.
        var corrupt = SettingsStore.Load(path);

        Assert.Equal(SettingsSource.CorruptFellBack, corrupt.Source);
        Assert.Equal(new AppSettings(), corrupt.Settings);
        Assert.NotNull(corrupt.Warning);
    }

    [Fact]
    public void Normalized_repairs_hotkeys_and_languages()
    {
        // Modifiers 0 with a plain letter is not a usable chord, so Normalized resets the hotkey
        // to its defaults and the hold key to its default key. The saved list drops the
        // unsaved-looking xx and the later duplicate de while keeping the first spelling DE; the
        // target fr moves to DE, and the cleanup input zz becomes null.
        var s = new AppSettings
        {
            HotkeyModifiers = 0,
            HotkeyVirtualKey = 0x41,
            HoldHotkeyModifiers = 0,
            HoldHotkeyVirtualKey = 0x41,
            SavedLanguages = ["xx", "DE", "de"],
            TranslateOutputLanguage = "fr",
            CleanupInputLanguage = "zz",
        }.Normalized();

        Assert.Equal((AppSettings.DefaultHotkeyModifiers, AppSettings.DefaultHotkeyVirtualKey), (s.HotkeyModifiers, s.HotkeyVirtualKey));
        Assert.Equal(AppSettings.DefaultHoldHotkeyVirtualKey, s.HoldHotkeyVirtualKey);
        Assert.Equal(["DE"], s.SavedLanguages);
        Assert.Equal("DE", s.TranslateOutputLanguage);
        Assert.Null(s.CleanupInputLanguage);
        // An empty saved list is refilled with en.
        Assert.Equal(["en"], (new AppSettings { SavedLanguages = [] }).Normalized().SavedLanguages);
    }

    [Fact]
    public void Chords_are_described_and_checked_for_use()
    {
        // Describe joins modifier names with a plus. DescribeHold names a lone right control by
        // its side, and with NoKey it lists only the modifiers.
        Assert.Equal("Ctrl+Shift+Space", HotkeyChord.Describe(HotkeyChord.ModControl | HotkeyChord.ModShift, 0x20));
        Assert.Equal("Right Ctrl", HotkeyChord.DescribeHold(0, HotkeyChord.VkRControl));
        Assert.Equal("Ctrl+Alt", HotkeyChord.DescribeHold(HotkeyChord.ModControl | HotkeyChord.ModAlt, HotkeyChord.NoKey));
        // A letter without modifiers, or a modifier key used as the main key, is rejected. For
        // hold, right control alone is accepted but the side-neutral 0x11 is not.
        Assert.False(HotkeyChord.IsUsable(0, 0x41));
        Assert.False(HotkeyChord.IsUsable(HotkeyChord.ModControl, HotkeyChord.VkLShift));
        Assert.True(HotkeyChord.IsUsableHold(0, HotkeyChord.VkRControl));
        Assert.False(HotkeyChord.IsUsableHold(0, 0x11));
        // RegistrationFlags adds ModNoRepeat to the chord's modifiers.
        Assert.Equal(HotkeyChord.ModAlt | HotkeyChord.ModNoRepeat, HotkeyChord.RegistrationFlags(HotkeyChord.ModAlt));
    }

    [Fact]
    public void Holding_right_ctrl_starts_and_releasing_ends_a_take()
    {
        // No modifiers, with right control as the hold key.
        var hold = new HoldTriggerTracker(0, HotkeyChord.VkRControl);

        // Left control presses are ignored, so only the configured side starts a take, and a
        // repeated key-down while held yields None, so auto-repeat cannot restart it.
        Assert.Equal(HoldEventKind.None, hold.OnKey(HotkeyChord.VkLControl, true).Kind);
        Assert.Equal(HoldEventKind.None, hold.OnKey(HotkeyChord.VkLControl, false).Kind);
        Assert.Equal(HoldEventKind.Started, hold.OnKey(HotkeyChord.VkRControl, true).Kind);
        Assert.Equal(HoldEventKind.None, hold.OnKey(HotkeyChord.VkRControl, true).Kind); // auto-repeat
        Assert.Equal(HoldEventKind.Ended, hold.OnKey(HotkeyChord.VkRControl, false).Kind);
    }

    [Fact]
    public void A_combo_pressed_during_the_hold_aborts_once_and_the_release_ends_nothing()
    {
        var hold = new HoldTriggerTracker(0, HotkeyChord.VkRControl);
        hold.OnKey(HotkeyChord.VkRControl, true);

        // Any other key pressed during the hold aborts the take once. Later keys give None, and
        // the hold key's release then ends nothing.
        Assert.Equal(HoldEventKind.Aborted, hold.OnKey(0x43, true).Kind);
        Assert.Equal(HoldEventKind.None, hold.OnKey(0x56, true).Kind);
        Assert.Equal(HoldEventKind.None, hold.OnKey(HotkeyChord.VkRControl, false).Kind);
    }

    [Fact]
    public void A_chord_hold_swallows_its_key_and_masks_the_alt_menu()
    {
        // Alt goes down first, then space starts the take; the start decision swallows the space
        // and masks the menu, and releasing space ends the take with a swallow but no mask.
        var hold = new HoldTriggerTracker(HotkeyChord.ModAlt, 0x20);
        hold.OnKey(HotkeyChord.VkLMenu, true);

        var start = hold.OnKey(0x20, true);
        Assert.Equal(new HoldDecision(HoldEventKind.Started, Swallow: true, MaskMenu: true), start);
        Assert.Equal(new HoldDecision(HoldEventKind.Ended, Swallow: true), hold.OnKey(0x20, false));
    }

    private sealed class Startup(bool fails) : ILaunchAtLogin
    {
        public bool IsEnabled { get; private set; }
        /// <summary>
        /// With fails set, SetEnabled throws before assigning, so IsEnabled stays false.
        /// </summary>
        public void SetEnabled(bool enabled) => IsEnabled = fails ? throw new UnauthorizedAccessException() : enabled;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Launch_at_login_is_registered_on_the_first_run_only(bool fails)
    {
        var startup = new Startup(fails);

        // The first run marks StartupRegistrationAttempted whether SetEnabled succeeded or threw.
        var first = LaunchAtLoginPolicy.RegisterOnFirstRun(new AppSettings(), startup, _ => { });

        Assert.True(first.StartupRegistrationAttempted);
        Assert.Equal(!fails, startup.IsEnabled);
        // Once the attempt is recorded, the policy returns the same settings instance.
        Assert.Same(first, LaunchAtLoginPolicy.RegisterOnFirstRun(first, new Startup(true), _ => { }));
    }
}
