/*
 * Checks VocabularyStore working over the real VocabularyClient, with a fake HTTP server standing
 * in for the vocabulary endpoints. The tests cover a list that loads only once, local checks that
 * refuse a term before any create request, cloud error tags mapped to VocabularyError, deletes
 * that finish in the background, and a list reply dropped when it arrives after Clear.
 */
using Selbebex.Core.Api;
using Selbebex.Core.Vocabulary;

namespace Selbebex.Core.Tests;

/// Job 7: the vocabulary list, VocabularyStore over the real VocabularyClient.
public class VocabularyTests
{
    private static (VocabularyStore Store, FakeHttp Http) Wire(Func<HttpRequestMessage, string, HttpResponseMessage> server)
    {
        var http = new FakeHttp(server);
        return (new VocabularyStore(new VocabularyClient(http.Client(), FakeHttp.Base, new DevTokenSource("t")), () => true), http);
    }

    /// <summary>
    /// Requests are routed by method and path. The expand reply depends on whether the request body
    /// mentions Claude, and any other route gets a 404 with a vocabulary_not_found tag.
    /// </summary>
    private static HttpResponseMessage Server(HttpRequestMessage req, string body) => (req.Method.Method, req.RequestUri!.AbsolutePath) switch
    {
        ("GET", "/v1/vocabulary") => FakeHttp.Json(200, """{"entries":[{"id":"1","canonical":"Claude","variants":[],"status":"pending"}]}"""),
        ("POST", "/v1/vocabulary") => FakeHttp.Json(201, """{"id":"2","canonical":"DeepSeek","variants":[],"status":"pending"}"""),
        ("POST", "/v1/vocabulary/expand") => FakeHttp.Json(200, body.Contains("Claude")
            ? """{"canonical":"Claude","variants":["clawed"]}""" : """{"canonical":"DeepSeek","variants":["deep seek"]}"""),
        _ => FakeHttp.Json(404, """{"detail":{"error":"vocabulary_not_found"}}"""),
    };

    [Fact]
    public async Task The_list_loads_once_and_a_new_term_goes_first_expanded()
    {
        var (store, http) = Wire(Server);

        await store.RefreshOnceIfNeededAsync();
        // The second call sends no request; the single-GET check at the end of this test depends
        // on it.
        await store.RefreshOnceIfNeededAsync();
        // The padding is trimmed before the term is stored. The new entry is put first, and after
        // AddAsync returns both entries report Done, including Claude, which was loaded as
        // pending.
        var error = await store.AddAsync("  DeepSeek ");

        Assert.Null(error);
        Assert.Equal(["DeepSeek", "Claude"], store.Entries.Select(e => e.Canonical));
        Assert.All(store.Entries, e => Assert.Equal(ExpandStatus.Done, e.Status));
        Assert.Equal(["deep seek"], store.Entries[0].Variants);
        Assert.Single(http.Requests, r => r.Request.Method == HttpMethod.Get);
    }

    [Fact]
    public async Task Local_rules_refuse_before_the_cloud_is_asked()
    {
        var (store, http) = Wire(Server);
        await store.RefreshOnceIfNeededAsync();

        // The duplicate check ignores case, so "claude" matches the loaded "Claude".
        Assert.Equal(VocabularyError.Duplicate, await store.AddAsync("claude"));
        Assert.Equal(VocabularyError.Empty, await store.AddAsync("   "));
        Assert.Equal(VocabularyError.TooManyWords, await store.AddAsync("one two three four five"));
        // A cap of one, with one entry already loaded, refuses the next term.
        store.ApplyEntitlements(1);
        Assert.Equal(VocabularyError.CapReached, await store.AddAsync("Gemini"));
        Assert.DoesNotContain(http.Requests, r => r.Request.Method == HttpMethod.Post && r.Request.RequestUri!.AbsolutePath == "/v1/vocabulary");
    }

    [Theory]
    [InlineData(409, "vocabulary_duplicate", VocabularyError.Duplicate)]
    [InlineData(409, "vocabulary_cap_reached", VocabularyError.CapReached)]
    [InlineData(400, "canonical_too_long", VocabularyError.TooLong)]
    [InlineData(500, "boom", VocabularyError.Network)]
    public async Task Cloud_refusals_map_to_their_reason(int status, string tag, VocabularyError expected)
    {
        // Every request, the create included, gets the same error reply, so the tag and status
        // alone decide the mapped reason. A 500 comes back as Network.
        var (store, _) = Wire((_, _) => FakeHttp.Json(status, $$$"""{"detail":{"error":"{{{tag}}}"}}"""));

        Assert.Equal(expected, await store.AddAsync("Gemini"));
        Assert.Empty(store.Entries);
    }

    [Fact]
    public async Task Removing_a_term_deletes_it_on_the_server_and_a_gone_one_is_fine()
    {
        var (store, http) = Wire(Server);
        await store.RefreshOnceIfNeededAsync();

        // Remove returns at once and the DELETE is sent later, so the loop polls for up to about
        // one second.
        store.Remove("Claude");
        for (var i = 0; i < 100 && !http.Requests.Any(r => r.Request.Method == HttpMethod.Delete); i++) await Task.Delay(10);

        Assert.Empty(store.Entries);
        // The delete path uses the entry's id, not its canonical text.
        Assert.Equal("/v1/vocabulary/1", http.Requests.Last().Request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task A_list_that_arrives_after_sign_out_is_dropped()
    {
        var requested = new TaskCompletionSource();
        var reply = new TaskCompletionSource<HttpResponseMessage>();
        // The handler signals that the GET has arrived, then blocks until the test supplies the
        // reply.
        var (store, _) = Wire((_, _) => { requested.TrySetResult(); return reply.Task.Result; });

        var load = Task.Run(store.RefreshOnceIfNeededAsync);
        await requested.Task;
        // Clear runs while the load is still in flight. The list delivered afterwards must be
        // ignored.
        store.Clear();
        reply.SetResult(Server(new HttpRequestMessage(HttpMethod.Get, "http://api.test/v1/vocabulary"), ""));
        await load;

        Assert.Empty(store.Entries);
    }
}
