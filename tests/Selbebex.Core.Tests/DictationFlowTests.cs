using Selbebex.Core.Api;
using Selbebex.Core.Flow;
using Selbebex.Core.Settings;

namespace Selbebex.Core.Tests;

public class DictationFlowTests
{
    private static RecordingFlowCoordinator Flow(
        float peak,
        RecordingFlowCoordinator.TranscribeHandler transcribe,
        RecordingFlowCoordinator.ProcessHandler? process = null,
        OutputMode mode = OutputMode.Transcribe)
        => new(
            new FakeTakeRecorder(peak),
            (pcm, rate) => Task.FromResult(new byte[] { 1, 2, 3 }),
            transcribe,
            process ?? ((text, _, _, _, _, _) => Task.FromResult(text)),
            () => (mode, "auto", "en"));

    private static async Task Take(RecordingFlowCoordinator flow)
    {
        flow.ToggleRecording();
        Assert.Equal(FlowPhase.Recording, flow.Phase);
        flow.ToggleRecording();
        await flow.DictationTaskForTesting;
    }

    [Theory]
    [InlineData(CloudErrorKind.AuthError)]
    [InlineData(CloudErrorKind.MissingToken)]
    public async Task A_gone_session_on_transcribe_signs_out_instead_of_failing(CloudErrorKind kind)
    {
        var flow = Flow(0.2f, (_, _, _, _, _) => throw (kind == CloudErrorKind.AuthError
            ? CloudException.Auth() : CloudException.MissingToken()));
        var signedOut = false;
        string? error = null;
        flow.OnSessionSignedOut = () => signedOut = true;
        flow.OnError = (op, detail) => error = op;

        await Take(flow);

        Assert.True(signedOut);
        Assert.Null(error);
        Assert.Equal(FlowPhase.Idle, flow.Phase);
    }
}
