/*
 * Wires RecordingFlowCoordinator to a real TranscribeClient and ProcessClient over FakeHttp, the
 * way the tray wires them. FeatureGate and LanguagePolicy derive the mode, languages and tone from
 * AppSettings and the entitlements. Each test runs one toggled take and checks the ordered events
 * and the HTTP requests it produced. The cases are delivery after cleanup, transcribe only, a
 * silent skip, quota on process, sign-out on 401, other errors with their detail, a start blocked
 * without a session, and cancel while processing.
 */
using Selbebex.Core.Account;
using Selbebex.Core.Api;
using Selbebex.Core.Flow;
using Selbebex.Core.Settings;

namespace Selbebex.Core.Tests;

/// Job 1: a toggled whole take through the coordinator, wired to the real clients as TrayShell
/// wires them.
public class DictationFlowTests
{
    /// <summary>
    /// A mutable holder, because Flow can only be built once Http exists.
    /// </summary>
    private sealed class Run
    {
        public readonly List<string> Events = [];
        public RecordingFlowCoordinator Flow = null!;
        public FakeHttp Http = null!;
    }

    private static Run Wire(float peak, AppSettings settings, Func<HttpRequestMessage, string, HttpResponseMessage> server,
        MeEntitlements? entitlements = null, Func<bool>? hasSession = null, string token = "t")
    {
        // All requests are recorded, in order, by the one FakeHttp.
        var run = new Run { Http = new FakeHttp(server) };
        var tokens = new DevTokenSource(token);
        var transcribe = new TranscribeClient(run.Http.Client(), FakeHttp.Base, tokens, deliveryBudget: TimeSpan.Zero);
        var process = new ProcessClient(run.Http.Client(), FakeHttp.Base, tokens);
        // A local function, so the effective mode is worked out again on each call from the
        // current settings and entitlements.
        OutputMode Mode() => FeatureGate.EffectiveOutputMode(settings.OutputMode, entitlements);
        run.Flow = new RecordingFlowCoordinator(
            new FakeTakeRecorder(peak),
            (pcm, rate) => Task.FromResult(new byte[] { 1, 2, 3 }),
            (m4a, bucket, key, id, ct) => transcribe.TranscribeAsync(m4a, "take.m4a",
                new TranscribeOptions(Language: LanguagePolicy.InputFor(settings, Mode()), AudioRmsBucket: bucket, RequestKey: key, DictationId: id), ct: ct),
            (text, mode, source, target, id, ct) => process.ProcessAsync(text, mode, source, target,
                FeatureGate.EffectiveTone(Mode(), settings.Tone, entitlements)?.ToString().ToLowerInvariant(), id, ct),
            () =>
            {
                // The `!` only silences the nullable warning; a null source is passed on as is.
                var (source, target) = LanguagePolicy.WireFor(settings, Mode());
                return (Mode(), source!, target);
            },
            hasUsableSession: hasSession);
        run.Flow.OnDeliver = text => run.Events.Add("deliver:" + text);
        run.Flow.OnError = (op, detail) => run.Events.Add($"error:{op}:{detail}");
        run.Flow.OnSilenceSkipped = () => run.Events.Add("silence");
        run.Flow.OnQuotaExhausted = reset => run.Events.Add("quota:" + reset?.ToString("yyyy-MM-dd"));
        run.Flow.OnSessionSignedOut = () => run.Events.Add("signed-out");
        run.Flow.OnRecordBlockedSignedOut = () => run.Events.Add("blocked");
        return run;
    }

    /// <summary>
    /// The first toggle starts recording and the second stops it. Phase must be back to Idle once
    /// the dictation task completes.
    /// </summary>
    private static async Task Take(RecordingFlowCoordinator flow)
    {
        flow.ToggleRecording();
        Assert.Equal(FlowPhase.Recording, flow.Phase);
        flow.ToggleRecording();
        await flow.DictationTaskForTesting;
        Assert.Equal(FlowPhase.Idle, flow.Phase);
    }

    /// <summary>
    /// Transcribe replies with the filler text and every other path with the cleaned text, so the
    /// delivered text shows whether processing ran.
    /// </summary>
    private static HttpResponseMessage Server(HttpRequestMessage req, string body) => req.RequestUri!.AbsolutePath switch
    {
        "/v1/transcribe" => FakeHttp.Json(200, """{"text":"um hello world"}"""),
        _ => FakeHttp.Json(200, """{"text":"Hello world."}"""),
    };

    [Fact]
    public async Task A_toggled_take_is_transcribed_cleaned_and_delivered()
    {
        // The "de" input language must reach both the multipart language field and process's
        // source_language.
        var settings = new AppSettings { OutputMode = OutputMode.Cleanup, CleanupInputLanguage = "de" };
        var run = Wire(0.2f, settings, Server);

        await Take(run.Flow);

        Assert.Equal(["deliver:Hello world."], run.Events);
        // Transcribe is always the first request and process the second.
        var (transcribe, process) = (run.Http.Requests[0].Body, run.Http.Requests[1].Body);
        Assert.Contains("name=language\r\n\r\nde\r\n", transcribe);
        Assert.Contains("\"mode\":\"clean\"", process);
        Assert.Contains("\"source_language\":\"de\"", process);
        // The dictation_id sent to process must also appear in the transcribe upload, which ties
        // the two calls to one take.
        var dictationId = System.Text.Json.JsonDocument.Parse(process).RootElement.GetProperty("dictation_id").GetString();
        Assert.Contains(dictationId!, transcribe);
    }

    [Fact]
    public async Task Transcribe_mode_delivers_the_transcript_without_a_process_call()
    {
        // With these entitlements the effective mode is transcribe, not translation, as the single
        // request and the raw filler text show.
        var run = Wire(0.2f, new AppSettings { OutputMode = OutputMode.Translation }, Server,
            entitlements: MeEntitlements.FreeDefaults with { CleanupEnabled = false });

        await Take(run.Flow);

        Assert.Equal(["deliver:um hello world"], run.Events);
        Assert.Single(run.Http.Requests);
    }

    [Fact]
    public async Task A_silent_take_is_skipped_without_an_upload()
    {
        // A peak of 0.001 is below the delivery gate, so the take is skipped and nothing is
        // uploaded.
        var run = Wire(0.001f, new AppSettings(), Server);

        await Take(run.Flow);

        Assert.Equal(["silence"], run.Events);
        Assert.Empty(run.Http.Requests);
    }

    [Fact]
    public async Task Quota_on_process_delivers_the_raw_transcript_then_the_quota_notice()
    {
        // Only process returns 429 quota_exceeded. The transcript already in hand is delivered
        // raw, and the quota notice follows with its reset date.
        var run = Wire(0.2f, new AppSettings { OutputMode = OutputMode.Cleanup }, (req, body) =>
            req.RequestUri!.AbsolutePath == "/v1/process"
                ? FakeHttp.Json(429, """{"detail":{"error":"quota_exceeded","resets_at":"2030-01-06T00:00:00Z"}}""")
                : Server(req, body));

        await Take(run.Flow);

        Assert.Equal(["deliver:um hello world", "quota:2030-01-06"], run.Events);
    }

    [Theory]
    [InlineData("t")]  // a second 401 after the refresh: AuthError
    [InlineData("")]   // no token left: MissingToken
    public async Task A_gone_session_on_transcribe_signs_out_instead_of_failing(string token)
    {
        // Every request answers 401, and neither case may raise OnError.
        var run = Wire(0.2f, new AppSettings(), (_, _) => FakeHttp.Json(401, "{}"), token: token);

        await Take(run.Flow);

        Assert.Equal(["signed-out"], run.Events);
    }

    [Fact]
    public async Task Other_failures_surface_as_errors_with_their_detail()
    {
        // The op name and a detail built from the status and the server's error code reach OnError
        // as "transcribe" and "status_400_audio_missing".
        var run = Wire(0.2f, new AppSettings(), (_, _) => FakeHttp.Json(400, """{"detail":{"error":"audio_missing"}}"""));

        await Take(run.Flow);

        Assert.Equal(["error:transcribe:status_400_audio_missing"], run.Events);
    }

    [Fact]
    public async Task Without_a_session_no_take_starts()
    {
        // hasUsableSession is checked before a take starts. When it returns false, the phase stays
        // Idle and only the blocked event fires.
        var run = Wire(0.2f, new AppSettings(), Server, hasSession: () => false);

        run.Flow.ToggleRecording();

        Assert.Equal(FlowPhase.Idle, run.Flow.Phase);
        Assert.Equal(["blocked"], run.Events);
    }

    [Fact]
    public async Task Cancel_while_processing_drops_the_take_silently()
    {
        // This transcriber waits until its token is cancelled, so only CancelActive can end the
        // take.
        var flow = new RecordingFlowCoordinator(
            new FakeTakeRecorder(0.2f),
            (pcm, rate) => Task.FromResult(new byte[1]),
            async (m4a, bucket, key, id, ct) => { await Task.Delay(Timeout.Infinite, ct); return ""; },
            (text, _, _, _, _, _) => Task.FromResult(text),
            () => (OutputMode.Transcribe, "", "en"));
        var events = new List<string>();
        flow.OnDeliver = t => events.Add(t);
        flow.OnError = (op, _) => events.Add(op);

        flow.ToggleRecording();
        flow.ToggleRecording();
        Assert.Equal(FlowPhase.Processing, flow.Phase);
        flow.ToggleRecording(); // dead input while processing
        // The cancellation must end in Idle without raising OnDeliver or OnError.
        flow.CancelActive();
        await flow.DictationTaskForTesting;

        Assert.Equal(FlowPhase.Idle, flow.Phase);
        Assert.Empty(events);
    }
}
