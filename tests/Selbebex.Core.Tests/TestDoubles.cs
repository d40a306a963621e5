using System.Net;
using System.Text;
using Selbebex.Core.Audio;
using Selbebex.Core.Auth;
using Selbebex.Core.Chunking;
using Selbebex.Core.Flow;

namespace Selbebex.Core.Tests;

/// A recorder host whose every take stops with the given peak level and one second of PCM.
internal sealed class FakeTakeRecorder(float peak) : ITakeRecorder, ITakeSession
{
    public string? StartFailure => null;
    public bool IsSpeaking => peak > 0.01f;
    public ITakeSession Start() => this;

    public Task<RecordedTake> StopAsync() => Task.FromResult(new RecordedTake(
        true, "", "mic", new TakeMetrics(20, peak, peak / 2, 0, false, []), new byte[32_000], 16_000));
}

/// A chunking recorder host: the test raises segments; the stop hands back the trailing one.
internal sealed class FakeChunkedRecorder : ITakeRecorder, IChunkedTakeSession
{
    public event Action<PcmSegment>? SegmentReady;
    public string? StartFailure => null;
    public bool IsSpeaking => true;
    public ITakeSession Start() => this;
    public void Emit(int index, CutReason endedBy) => SegmentReady?.Invoke(Segment(index, endedBy));
    public Task<RecordedTake> StopAsync() => throw new InvalidOperationException("chunked takes stop through StopChunkedAsync");

    public Task<ChunkedStop> StopChunkedAsync() => Task.FromResult(new ChunkedStop(
        true, "", new TakeMetrics(20, 0.2f, 0.1f, 2, true, []), Activated: true, Trailing: Segment(9, CutReason.End), [], 16_000));

    public static PcmSegment Segment(int index, CutReason endedBy) => new(new byte[320], 16_000, index, 30_000, endedBy);
}

/// The HTTP host behind the real clients: answers every request and records it with its body.
internal sealed class FakeHttp(Func<HttpRequestMessage, string, HttpResponseMessage> respond) : HttpMessageHandler
{
    public static readonly Uri Base = new("http://api.test/");
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    public HttpClient Client() => new(this);

    public static HttpResponseMessage Json(int status, string json, string? retryAfter = null)
    {
        var response = new HttpResponseMessage((HttpStatusCode)status)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        if (retryAfter is not null) response.Headers.TryAddWithoutValidation("Retry-After", retryAfter);
        return response;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        lock (Requests) Requests.Add((request, body));
        return respond(request, body);
    }
}

/// Leaves the blob as it is; onUnprotect runs inside each read, to hold a load mid-way.
internal sealed class PlainProtector(Action? onUnprotect = null) : IDataProtector
{
    public byte[] Protect(byte[] plaintext) => plaintext;
    public byte[] Unprotect(byte[] ciphertext) { onUnprotect?.Invoke(); return ciphertext; }
}

internal static class TempPath
{
    public static string New(string name) => Path.Combine(Path.GetTempPath(), "selbebex-tests-" + Guid.NewGuid().ToString("N"), name);
}
