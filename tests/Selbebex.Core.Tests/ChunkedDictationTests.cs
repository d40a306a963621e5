/*
 * Drives RecordingFlowCoordinator with a FakeChunkedRecorder whose numbered segments go to the
 * chunkTranscribe delegate. The texts are joined at each seam, and in cleanup mode the joined text
 * goes through the processor once. Also checks that a failed chunk delivers the text before the
 * gap and that a quota or budget stop ends the take and delivers the finished text raw.
 * ChunkedDictationManager and ChunkSeamJoiner are also exercised directly.
 */
using Selbebex.Core.Api;
using Selbebex.Core.Chunking;
using Selbebex.Core.Flow;
using Selbebex.Core.Settings;

namespace Selbebex.Core.Tests;

/// Job 2: a long dictation in chunks, through the coordinator and ChunkedDictationManager.
public class ChunkedDictationTests
{
    /// <summary>
    /// The whole-take transcriber returns "whole", and no assertion ever sees it, so each take here
    /// goes through the chunk path. The processor adds "processed: ", which shows whether
    /// processing ran.
    /// </summary>
    private static (RecordingFlowCoordinator Flow, FakeChunkedRecorder Recorder, List<string> Events) Wire(
        Func<int, string> chunk, OutputMode mode = OutputMode.Transcribe)
    {
        var recorder = new FakeChunkedRecorder();
        var events = new List<string>();
        var flow = new RecordingFlowCoordinator(
            recorder,
            (pcm, rate) => Task.FromResult(new byte[1]),
            (m4a, bucket, key, id, ct) => Task.FromResult("whole"),
            (text, _, _, _, _, _) => Task.FromResult("processed: " + text),
            () => (mode, "", "en"),
            chunkTranscribe: (pcm, rate, index, id, budget, onRetry, ct) => Task.Run(() => chunk(index)));
        flow.OnDeliver = text => events.Add("deliver:" + text);
        flow.OnDeliveredPartial = reason => events.Add("partial:" + reason);
        // Only the year of the reset is recorded, which is enough to tell the quota stop apart.
        flow.OnQuotaExhausted = reset => events.Add("quota:" + reset?.Year);
        flow.OnError = (op, detail) => events.Add($"error:{op}:{detail}");
        return (flow, recorder, events);
    }

    [Fact]
    public async Task Segments_are_uploaded_joined_and_processed_as_one_text()
    {
        // Segments 0 and 1 are emitted, and stopping adds segment 2, which the default arm covers.
        var (flow, recorder, events) = Wire(i => i switch { 0 => "First part.", 1 => "And the second", _ => "ends here." },
            OutputMode.Cleanup);

        flow.ToggleRecording();
        recorder.Emit(0, CutReason.Pause);
        recorder.Emit(1, CutReason.Forced);
        flow.ToggleRecording();
        await flow.DictationTaskForTesting;

        // "First part." ends a pause cut and stays as it is. "And the second" and "ends here."
        // meet at a forced cut and are joined with a space. A single "processed: " shows the
        // processor ran once, on the whole text.
        Assert.Equal(["deliver:processed: First part. And the second ends here."], events);
    }

    [Fact]
    public async Task A_lost_chunk_delivers_the_text_before_the_gap_as_partial()
    {
        // Chunk 1 fails, and transcribe mode sends no text through the processor.
        var (flow, recorder, events) = Wire(i => i == 1 ? throw CloudException.Unexpected(422) : $"part {i}");

        flow.ToggleRecording();
        recorder.Emit(0, CutReason.Pause);
        recorder.Emit(1, CutReason.Pause);
        flow.ToggleRecording();
        await flow.DictationTaskForTesting;

        // Only the text before the gap is delivered. The final segment's text is dropped even
        // though it succeeded.
        Assert.Equal(["deliver:part 0", "partial:gap"], events);
    }

    [Theory]
    [InlineData("quota", "deliver:part 0|quota:2030")]
    [InlineData("budget", "deliver:part 0|partial:budget")]
    public async Task A_cloud_stop_ends_the_take_and_delivers_the_finished_chunks_raw(string stop, string expected)
    {
        // Chunk 0 succeeds and chunk 1 raises a quota or budget stop. Cleanup mode is on, yet
        // "part 0" is delivered without the "processed: " prefix.
        var (flow, recorder, events) = Wire(i => i == 0 ? "part 0"
            : throw (stop == "quota" ? CloudException.Quota(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero)) : CloudException.BudgetExhausted(60)),
            OutputMode.Cleanup);

        flow.ToggleRecording();
        recorder.Emit(0, CutReason.Pause);
        // The pause gives chunk 0 time to finish before chunk 1 fails.
        await Task.Delay(50);
        recorder.Emit(1, CutReason.Pause);
        // The stop signal from the manager ends the recording without a hotkey.
        for (var i = 0; i < 500 && flow.DictationTaskForTesting is null; i++) await Task.Delay(10);
        // The loop above waits up to 500 × 10 ms for the stop to create the dictation task.
        // Without it, this would await null.
        await flow.DictationTaskForTesting!;

        Assert.Equal(expected.Split('|'), events);
    }

    [Fact]
    public async Task A_forced_cut_seam_keeps_a_dotted_abbreviation_capitalized()
    {
        var texts = new[] { "I met.", "Mr. Smith today.", "Then we left." };
        // The manager is driven directly with lossy repair on, and each index reads its text from
        // the array.
        var manager = new ChunkedDictationManager("d1", lossyRepair: true,
            (pcm, rate, index, id, budget, onRetry, ct) => Task.FromResult(texts[index]));
        manager.Enqueue(FakeChunkedRecorder.Segment(0, CutReason.Forced));
        manager.Enqueue(FakeChunkedRecorder.Segment(1, CutReason.Forced));
        manager.Enqueue(FakeChunkedRecorder.Segment(2, CutReason.End));

        var result = await manager.FinishAsync();

        Assert.Equal(ChunkedDictationManager.AssemblyKind.Complete, result.Kind);
        // At each forced seam the left period goes. "Mr." keeps its dot and capital because it is
        // an abbreviation, and "Then" is lowercased. The end cut keeps the final period.
        Assert.Equal("I met Mr. Smith today then we left.", result.Text);
    }

    /// <summary>
    /// Rows: the CJK full stop is dropped and no space is added; a pause cut is left as it is; a
    /// mixed-case name and "I" keep their capitals; with lossy repair off, a forced seam is only
    /// joined with a space.
    /// </summary>
    [Theory]
    [InlineData("東京。", "大阪", CutReason.Forced, true, "東京大阪")]
    [InlineData("It was done.", "The end", CutReason.Pause, true, "It was done. The end")]
    [InlineData("We use", "DeepSeek daily", CutReason.Forced, true, "We use DeepSeek daily")]
    [InlineData("So", "I think", CutReason.Forced, true, "So I think")]
    [InlineData("Stop.", "Go", CutReason.Forced, false, "Stop. Go")]
    public void Seams_repair_only_forced_cuts_and_leave_names_pronouns_and_cjk(string left, string right, CutReason cut, bool lossy, string joined)
        => Assert.Equal(joined, ChunkSeamJoiner.Join(left, right, cut, lossy));
}
