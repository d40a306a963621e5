using Selbebex.Core.Settings;

namespace Selbebex.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_round_trip_through_the_store_with_their_enum_names()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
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

        Assert.Equal(SettingsSource.Loaded, loaded.Source);
        Assert.Equal(saved, loaded.Settings);
        Assert.Contains("\"Hold\"", File.ReadAllText(path));
        Assert.Equal(RecordingMode.Toggle, new AppSettings().RecordingMode);
    }
}
