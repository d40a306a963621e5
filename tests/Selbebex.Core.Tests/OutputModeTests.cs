/*
 * Checks how the chosen output mode, tone and translate languages are gated by plan entitlements
 * and then written by ProcessClient into the JSON request body. LanguagePolicy picks and repairs
 * languages on AppSettings records, and FeatureGate steps modes and tones down to what the
 * entitlements allow. The FakeHttp handler captures the outgoing request so its body and
 * Authorization header can be inspected.
 */
using System.Text.Json;
using Selbebex.Core.Account;
using Selbebex.Core.Api;
using Selbebex.Core.Settings;

namespace Selbebex.Core.Tests;

/// Job 3: output mode, tone and languages as they reach the wire.
public class OutputModeTests
{
    /// <summary>
    /// All three boolean flags are set and the fourth value is null; the tests below rely on this
    /// plan keeping both Translation and a Formal tone.
    /// </summary>
    private static readonly MeEntitlements Pro = new(true, true, true, null);

    [Fact]
    public async Task A_translation_goes_out_with_its_languages_and_tone()
    {
        var http = new FakeHttp((_, _) => FakeHttp.Json(200, """{"text":"Hallo"}"""));
        var client = new ProcessClient(http.Client(), FakeHttp.Base, new DevTokenSource("t"));
        // Picking de as the target while the input is en yields the pair en to de, which WireFor
        // then turns into the source and target sent on the wire.
        var settings = LanguagePolicy.PickTranslateTo(new AppSettings { SavedLanguages = ["en", "de"], TranslateInputLanguage = "en" }, "de");
        var mode = FeatureGate.EffectiveOutputMode(OutputMode.Translation, Pro);
        var (source, target) = LanguagePolicy.WireFor(settings, mode);

        // The tone enum name is lowercased before the call, so the body is expected to carry
        // "formal" rather than "Formal".
        var text = await client.ProcessAsync("Hello", ProcessMode.Translate, source, target,
            FeatureGate.EffectiveTone(mode, Tone.Formal, Pro)?.ToString().ToLowerInvariant(), "d1");

        Assert.Equal("Hallo", text);
        var body = JsonDocument.Parse(http.Requests.Single().Body).RootElement;
        Assert.Equal("translate", body.GetProperty("mode").GetString());
        Assert.Equal("en", body.GetProperty("source_language").GetString());
        Assert.Equal("de", body.GetProperty("target_language").GetString());
        Assert.Equal("formal", body.GetProperty("tone").GetString());
        Assert.Equal("Bearer t", http.Requests.Single().Request.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task No_tone_is_sent_when_none_applies()
    {
        var http = new FakeHttp((_, _) => FakeHttp.Json(200, """{"text":"x"}"""));
        // Cleanup on the free defaults gives a null tone, and a null tone must leave the tone key
        // out of the JSON entirely rather than send it as null.
        await new ProcessClient(http.Client(), FakeHttp.Base, new DevTokenSource("t"))
            .ProcessAsync("x", ProcessMode.Clean, null, "en", FeatureGate.EffectiveTone(OutputMode.Cleanup, Tone.Casual, MeEntitlements.FreeDefaults)?.ToString());

        Assert.False(JsonDocument.Parse(http.Requests.Single().Body).RootElement.TryGetProperty("tone", out _));
    }

    /// <summary>
    /// The first entitlement flag is false in every row. Without it, Translation falls to Cleanup
    /// when the cleanup flag is set and to Transcribe when it is not, while Cleanup itself survives
    /// only with the cleanup flag.
    /// </summary>
    [Theory]
    [InlineData(OutputMode.Translation, true, OutputMode.Cleanup)]
    [InlineData(OutputMode.Translation, false, OutputMode.Transcribe)]
    [InlineData(OutputMode.Cleanup, false, OutputMode.Transcribe)]
    [InlineData(OutputMode.Cleanup, true, OutputMode.Cleanup)]
    public void Modes_the_plan_lacks_step_down(OutputMode selected, bool cleanup, OutputMode effective)
        => Assert.Equal(effective, FeatureGate.EffectiveOutputMode(selected, new MeEntitlements(false, cleanup, false, 5)));

    [Fact]
    public void Tone_applies_only_to_processed_text_on_a_plan_with_tone()
    {
        Assert.Null(FeatureGate.EffectiveTone(OutputMode.Transcribe, Tone.Formal, Pro));
        // Preserve counts as no tone. With null entitlements, the tone and the mode pass through
        // unchanged instead of being stepped down.
        Assert.Null(FeatureGate.EffectiveTone(OutputMode.Cleanup, Tone.Preserve, Pro));
        Assert.Null(FeatureGate.EffectiveTone(OutputMode.Cleanup, Tone.Formal, MeEntitlements.FreeDefaults));
        Assert.Equal(Tone.Casual, FeatureGate.EffectiveTone(OutputMode.Cleanup, Tone.Casual, null));
        Assert.Equal(OutputMode.Translation, FeatureGate.EffectiveOutputMode(OutputMode.Translation, null));
    }

    [Fact]
    public void Picking_or_swapping_translate_languages_never_leaves_source_equal_to_target()
    {
        var s = new AppSettings { SavedLanguages = ["en", "de", "fr"], TranslateInputLanguage = "de", TranslateOutputLanguage = "en" };

        // Picking en as input while the output is already en moves the old input de over to the
        // output, so source and target never match.
        var picked = LanguagePolicy.PickTranslateFrom(s, "en");
        Assert.Equal(("en", "de"), (picked.TranslateInputLanguage, picked.TranslateOutputLanguage));

        // With auto-detect input (null), a swap is expected to yield en to de: the old output en
        // becomes the input.
        var auto = LanguagePolicy.SwapTranslate(s with { TranslateInputLanguage = null });
        Assert.Equal(("en", "de"), (auto.TranslateInputLanguage, auto.TranslateOutputLanguage));

        // Picking de as the target while de is the input sends the old output en back to the
        // input.
        var to = LanguagePolicy.PickTranslateTo(s, "de");
        Assert.Equal(("en", "de"), (to.TranslateInputLanguage, to.TranslateOutputLanguage));
    }

    [Fact]
    public void The_saved_list_keeps_inputs_and_target_valid()
    {
        var s = new AppSettings { SavedLanguages = ["en", "de"], TranslateOutputLanguage = "de", CleanupInputLanguage = "de" };

        // Removal matches case-insensitively, so "DE" removes "de". A target that pointed at it
        // falls back to the remaining en, and an input that pointed at it resets to null.
        var removed = LanguagePolicy.RemoveSaved(s, "DE");
        Assert.Equal(["en"], removed.SavedLanguages);
        Assert.Equal("en", removed.TranslateOutputLanguage);
        Assert.Null(removed.CleanupInputLanguage);

        // AddSavedFront prepends the code. AddSaved returns the very same instance when the code
        // is already saved under any casing, an unsaved code such as xx set as input reads back as
        // null, and a null language displays as "Auto-detect".
        Assert.Equal(["fr", "en", "de"], LanguagePolicy.AddSavedFront(s, "fr").SavedLanguages);
        Assert.Same(s, LanguagePolicy.AddSaved(s, "En"));
        Assert.Null(LanguagePolicy.InputFor(LanguagePolicy.WithInput(s, OutputMode.Transcribe, "xx"), OutputMode.Transcribe));
        Assert.Equal("Auto-detect", LanguagePolicy.Display(null));
    }
}
