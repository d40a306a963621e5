/*
 * Checks first-run onboarding without a device or network: a MicLevelCheck state machine fed audio
 * levels or a clock, an OnboardingDemoClient posting audio through the FakeHttp handler, and the
 * static OnboardingFlow rules for steps and panel phase. Each test builds its own objects, so no
 * state is shared between them.
 */
using Selbebex.Core.Api;
using Selbebex.Core.Audio;
using Selbebex.Core.Ui;

namespace Selbebex.Core.Tests;

/// Job 8: first-run onboarding — mic check, steps and the demo transcription.
public class OnboardingTests
{
    [Fact]
    public async Task The_mic_check_passes_on_speech_and_the_demo_transcribes()
    {
        var check = new MicLevelCheck();
        check.Start();
        // A level of 0.001 keeps the check Listening while 0.02 switches it to Heard; the zero
        // level that follows shows Heard is expected to stick once reached rather than fall back
        // on silence.
        Assert.Equal(MicCheckState.Listening, check.Observe(0.001f));
        Assert.Equal(MicCheckState.Heard, check.Observe(0.02f));
        Assert.Equal(MicCheckState.Heard, check.Observe(0f));

        var http = new FakeHttp((_, _) => FakeHttp.Json(200, """{"text":"Testing one two","duration_seconds":2.5}"""));
        // The reply's duration_seconds of 2.5 must come back as the result's second field, and the
        // request body is expected to include name=file.
        var demo = await new OnboardingDemoClient(http.Client(), FakeHttp.Base, new DevTokenSource("t")).TranscribeAsync([1, 2]);

        Assert.Equal(new OnboardingDemoResult("Testing one two", 2.5), demo);
        Assert.Contains("name=file", http.Requests.Single().Body);
        Assert.Equal(OnboardingStep.Demo, OnboardingFlow.Next(OnboardingStep.Shortcut));
    }

    [Fact]
    public void The_mic_check_reports_silence_after_its_window_and_a_broken_device_at_once()
    {
        var now = DateTimeOffset.UnixEpoch;
        // The clock is a lambda over the local variable, so advancing now by exactly
        // DefaultSilentAfter makes the next Tick report Silent without any real waiting.
        var check = new MicLevelCheck(() => now);
        check.Start();
        now += MicLevelCheck.DefaultSilentAfter;
        Assert.Equal(MicCheckState.Silent, check.Tick());

        check.Start();
        // After a fresh Start, Fail marks the device broken, and even a loud 0.5 level then yields
        // Broken, so a failure outranks any level.
        check.Fail();
        Assert.Equal(MicCheckState.Broken, check.Observe(0.5f));
    }

    [Fact]
    public async Task The_demo_is_limited_by_the_server()
    {
        var http = new FakeHttp((_, _) => FakeHttp.Json(429, """{"detail":{"error":"onboarding_demo_exhausted"}}"""));

        var ex = await Assert.ThrowsAsync<CloudException>(() =>
            new OnboardingDemoClient(http.Client(), FakeHttp.Base, new DevTokenSource("t")).TranscribeAsync([1]));

        Assert.Equal(CloudErrorKind.OnboardingDemoExhausted, ex.Kind);
    }

    [Fact]
    public void The_panel_shows_sign_in_then_onboarding_then_the_overview_and_steps_stay_in_range()
    {
        // Being signed out wins over everything else: it gives SignIn even when onboarding is
        // completed.
        Assert.Equal(PanelPhase.SignIn, OnboardingFlow.Phase(signedIn: false, onboardingCompleted: true));
        Assert.Equal(PanelPhase.Onboarding, OnboardingFlow.Phase(signedIn: true, onboardingCompleted: false));
        Assert.Equal(PanelPhase.Overview, OnboardingFlow.Phase(signedIn: true, onboardingCompleted: true));
        // Null marks both ends of the step sequence: nothing comes after Done and nothing comes
        // before Mic.
        Assert.Null(OnboardingFlow.Next(OnboardingStep.Done));
        Assert.Null(OnboardingFlow.Back(OnboardingStep.Mic));
        Assert.Equal(OnboardingStep.Mic, OnboardingFlow.Back(OnboardingStep.Shortcut));
    }
}
