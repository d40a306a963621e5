using System.Net;
using System.Net.Http;
using Selbebex.Core.Account;

namespace Selbebex.Core.Api;

/// <summary>Thin HTTP client for the API's account endpoints — auth handled centrally, one
/// refresh-and-retry on 401, typed errors out via the shared mapper.
///
///   <c>GET /v1/me</c> — the account snapshot.
///   <c>DELETE /v1/me</c> — the account-delete flow.
///
/// HTTP goes through <see cref="ApiTransport"/>, with the timeout applied per attempt.</summary>
public sealed class MeClient
{
    // 15 seconds — /v1/me is a small read; a longer wait just delays the banner.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _http;
    private readonly Uri _baseUrl;
    private readonly IAuthTokenSource _auth;
    private readonly Action<string>? _log;

    public MeClient(HttpClient http, Uri baseUrl, IAuthTokenSource auth, Action<string>? log = null)
    {
        _http = http;
        _baseUrl = baseUrl;
        _auth = auth;
        _log = log;
    }

    /// <summary><c>GET /v1/me</c>. Returns the parsed snapshot or throws a typed
    /// <see cref="CloudException"/>.</summary>
    public async Task<MeSnapshot> FetchAsync(CancellationToken ct = default)
        => MeSnapshot.Parse(await AuthRetry.WithRefreshOnceAsync(_auth, token => SendAsync(token, ct)).ConfigureAwait(false));

    /// <summary><c>DELETE /v1/me</c>. Plain DELETE, no body — the irreversibility confirmation
    /// is the <c>X-Confirm-Delete: irreversible-yes</c> header.</summary>
    public async Task DeleteAsync(CancellationToken ct = default)
        => await AuthRetry.WithRefreshOnceAsync(_auth, token => SendDeleteAsync(token, ct)).ConfigureAwait(false);

    private async Task<string> SendAsync(string token, CancellationToken ct)
    {
        // The relative path carries no leading slash, so it resolves under any path already on the
        // base URL when that base ends in a slash.
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "v1/me"));
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        return await ApiTransport.SendForBodyAsync(_http, req, RequestTimeout, _log, "me", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A new request is built on every attempt because an HttpRequestMessage cannot be sent twice,
    /// and the retry needs the refreshed token in its header.
    /// </summary>
    private async Task<string> SendDeleteAsync(string token, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Delete, new Uri(_baseUrl, "v1/me"));
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        // The delete is irreversible — the confirmation header is authoritative.
        req.Headers.TryAddWithoutValidation("X-Confirm-Delete", "irreversible-yes");
        return await ApiTransport.SendForBodyAsync(_http, req, RequestTimeout, _log, "delete_me", ct).ConfigureAwait(false);
    }
}
