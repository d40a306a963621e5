using Selbebex.Core.Chunking;

namespace Selbebex.Core.Tests;

public class ChunkedDictationTests
{
    private static PcmSegment Segment(int index, CutReason endedBy) => new(new byte[320], 16_000, index, 30_000, endedBy);

    private static ChunkedDictationManager Manager(bool lossyRepair, params string[] texts)
        => new("d1", lossyRepair, (pcm, rate, index, id, budget, onRetry, ct) => Task.FromResult(texts[index]));

    [Fact]
    public async Task A_forced_cut_seam_keeps_a_dotted_abbreviation_capitalized()
    {
        var manager = Manager(true, "I met.", "Mr. Smith today.", "Then we left.");
        manager.Enqueue(Segment(0, CutReason.Forced));
        manager.Enqueue(Segment(1, CutReason.Forced));
        manager.Enqueue(Segment(2, CutReason.End));

        var result = await manager.FinishAsync();

        Assert.Equal(ChunkedDictationManager.AssemblyKind.Complete, result.Kind);
        Assert.Equal("I met Mr. Smith today then we left.", result.Text);
    }
}
