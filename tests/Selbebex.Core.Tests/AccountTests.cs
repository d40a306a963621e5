/*
 * Checks the account path: MeClient.FetchAsync is passed to AccountStateStore as its fetch
 * delegate, RefreshAsync fills Snapshot from the /v1/me body, and Clear empties it, raising
 * Changed each time. Overlapping refreshes share one fetch, and a reply that arrives after Clear
 * is dropped. A failed refresh leaves the last snapshot in place, and MeSnapshot.Parse fills
 * missing fields with defaults but rejects a body without an email. DeleteAsync must send a
 * confirmation header.
 */
using Selbebex.Core.Account;
using Selbebex.Core.Api;

namespace Selbebex.Core.Tests;

/// Job 5: the account read through MeClient into AccountStateStore, and its deletion.
public class AccountTests
{
    /// <summary>
    /// The entitlements here are asserted equal to MeEntitlements.FreeDefaults, so this body also
    /// shows what those defaults hold.
    /// </summary>
    private const string Me = """
        {"email":"me@example.com","quota":{"words_used":120,"words_limit":2000,"period_resets_at":"2030-01-06T00:00:00Z"},
         "plan_code":"free","entitlements":{"translation_enabled":false,"cleanup_enabled":true,"tone_enabled":false,"vocabulary_active_max":5}}
        """;

    [Fact]
    public async Task A_refresh_hydrates_the_account_and_clear_erases_it()
    {
        // Every request gets this body with status 200, whatever its path, so the path assertion
        // below is what proves the client called /v1/me.
        var http = new FakeHttp((_, _) => FakeHttp.Json(200, Me));
        // The store takes only the fetch method, so the same store can run on the fakes in the
        // tests below.
        var store = new AccountStateStore(new MeClient(http.Client(), FakeHttp.Base, new DevTokenSource("t")).FetchAsync);
        var changes = 0;
        store.Changed += () => changes++;

        await store.RefreshAsync();

        var s = store.Snapshot!;
        Assert.Equal(("me@example.com", 120, 2000, "free"), (s.Email, s.WordsUsed, s.WordsLimit, s.PlanCode));
        Assert.Equal(MeEntitlements.FreeDefaults, s.Entitlements);
        Assert.Equal("/v1/me", http.Requests.Single().Request.RequestUri!.AbsolutePath);

        store.Clear();
        Assert.Null(store.Snapshot);
        // One Changed event comes from the refresh and one from Clear.
        Assert.Equal(2, changes);
    }

    [Fact]
    public async Task A_refresh_that_lands_after_clear_is_discarded_and_concurrent_refreshes_share_one_call()
    {
        // The fetch stays pending until SetResult, so the test decides whether Clear runs before
        // or after the reply arrives.
        var reply = new TaskCompletionSource<MeSnapshot>();
        var calls = 0;
        var store = new AccountStateStore(_ => { calls++; return reply.Task; });

        var first = store.RefreshAsync();
        // A refresh started while another is pending gets back the same Task instance, which is
        // why calls stays at 1.
        Assert.Same(first, store.RefreshAsync());
        store.Clear();
        // The reply completes only after Clear, so its snapshot must be thrown away, and Snapshot
        // stays null.
        reply.SetResult(MeSnapshot.Parse(Me));
        await first;

        Assert.Equal(1, calls);
        Assert.Null(store.Snapshot);
    }

    [Fact]
    public async Task A_failed_refresh_keeps_the_last_snapshot()
    {
        var fail = false;
        // When fail is set, the delegate throws during the call itself instead of returning a
        // faulted task. The second RefreshAsync is awaited without Assert.Throws, so the store
        // must absorb that failure.
        var store = new AccountStateStore(_ => fail ? throw CloudException.Server(500) : Task.FromResult(MeSnapshot.Parse(Me)));
        await store.RefreshAsync();

        fail = true;
        await store.RefreshAsync();

        Assert.Equal("me@example.com", store.Snapshot!.Email);
    }

    [Fact]
    public void The_snapshot_reads_absent_fields_conservatively()
    {
        // words_limit 1,000,000,000 counts as unlimited. With no plan_code the plan reads "free",
        // and missing entitlements fall back to FreeDefaults.
        var bare = MeSnapshot.Parse("""{"email":"a@b.c","quota":{"words_used":1,"words_limit":1000000000}}""");
        Assert.Equal(("free", true), (bare.PlanCode, bare.IsUnlimited));
        Assert.Equal(MeEntitlements.FreeDefaults, bare.Entitlements);

        // An explicit null vocabulary_active_max stays null rather than taking the default, while
        // the absent cleanup_enabled still defaults to true.
        var unlimitedVocabulary = MeSnapshot.Parse("""{"email":"a","quota":{"words_used":1,"words_limit":5},"entitlements":{"vocabulary_active_max":null}}""");
        Assert.Null(unlimitedVocabulary.Entitlements.VocabularyActiveMax);
        Assert.True(unlimitedVocabulary.Entitlements.CleanupEnabled);

        // No email means decoding fails with DecodingFailed, not a partly filled snapshot.
        var ex = Assert.Throws<CloudException>(() => MeSnapshot.Parse("""{"quota":{}}"""));
        Assert.Equal(CloudErrorKind.DecodingFailed, ex.Kind);
    }

    [Fact]
    public async Task Deleting_the_account_sends_the_irreversible_confirmation()
    {
        // A 204 with an empty body is the success reply, so DeleteAsync must not try to parse a
        // body.
        var http = new FakeHttp((_, _) => FakeHttp.Json(204, ""));

        await new MeClient(http.Client(), FakeHttp.Base, new DevTokenSource("t")).DeleteAsync();

        var request = http.Requests.Single().Request;
        Assert.Equal(HttpMethod.Delete, request.Method);
        Assert.Equal("irreversible-yes", request.Headers.GetValues("X-Confirm-Delete").Single());
    }
}
