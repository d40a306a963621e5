/*
 * Wraps the four bearer-authed vocabulary calls: list, create, delete and expand. Each public
 * method hands a request builder to AuthRetry.WithRefreshOnceAsync, which calls it with a token.
 * The builder sends the request through ApiTransport.SendForBodyAsync with the fixed 30 s timeout,
 * and the public method then parses the returned body with JsonDocument. The decoders turn
 * JsonException, KeyNotFoundException and InvalidOperationException into
 * CloudException.DecodingFailed, which carries only the exception type name. The client holds no
 * state beyond the dependencies passed to its constructor.
 */
using System.Text.Json;

namespace Selbebex.Core.Api;

/// <summary>
/// One row of a successful GET /v1/vocabulary. DTO only — no secrets or
/// transcript text (mirrors the macOS VocabularyEntryDTO).
/// </summary>
public sealed record VocabularyEntryDto(
    string Id,
    string Canonical,
    IReadOnlyList<string> Variants,
    string Status);

/// <summary>
/// Result of POST /v1/vocabulary/expand — the canonical form and its
/// variants (mirrors the macOS VocabularyExpansionDTO).
/// </summary>
public sealed record VocabularyExpansion(string Canonical, IReadOnlyList<string> Variants);

/// <summary>
/// The authed /v1/vocabulary API:
/// <c>GET /v1/vocabulary</c>, <c>POST /v1/vocabulary</c>,
/// <c>DELETE /v1/vocabulary/{id}</c>, <c>POST /v1/vocabulary/expand</c>.
/// Parity with the macOS VocabularyClient: bearer-authed, one 401 replay
/// through <see cref="AuthRetry.WithRefreshOnceAsync{T}"/>, 30 s timeout,
/// CloudException on non-2xx.
/// </summary>
/// <param name="http">The shared HttpClient (request-scoped timeouts only).</param>
/// <param name="baseUrl">The API base URL — set once at startup.</param>
/// <param name="auth">The session-token source.</param>
/// <param name="log">Optional breadcrumb sink (op tag + status only).</param>
public sealed class VocabularyClient : IVocabularyClient
{
    /// <summary>
    /// Passed with each request to ApiTransport rather than set on the shared HttpClient, so other
    /// users of that client keep their own timeouts.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly Uri _baseUrl;
    private readonly IAuthTokenSource _auth;
    private readonly Action<string>? _log;

    public VocabularyClient(HttpClient http, Uri baseUrl, IAuthTokenSource auth,
                            Action<string>? log = null)
    {
        _http = http;
        _baseUrl = baseUrl;
        _auth = auth;
        _log = log;
    }

    public async Task<IReadOnlyList<VocabularyEntryDto>> ListAsync(CancellationToken ct = default)
    {
        // The request is built inside the lambda, so a replay after a refreshed token gets a fresh
        // HttpRequestMessage; a message that has already been sent cannot be sent again.
        var body = await AuthRetry.WithRefreshOnceAsync(
            _auth, token => SendGetAsync(token, ct)).ConfigureAwait(false);
        return DecodeList(body);
    }

    public async Task<VocabularyEntryDto> CreateAsync(
        string canonical, IReadOnlyList<string> variants, CancellationToken ct = default)
    {
        // Uses object-typed values so the string and the list serialize into one JSON object. For
        // example, canonical "foo" with variants ["fo"] gives
        // {"canonical":"foo","variants":["fo"]}. It is serialized once, outside the retry lambda,
        // so a replay sends the same payload.
        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["canonical"] = canonical,
            ["variants"] = variants,
        });
        var body = await AuthRetry.WithRefreshOnceAsync(
            _auth, token => SendPostAsync(token, "v1/vocabulary", payload, "vocab_create", ct))
            .ConfigureAwait(false);
        return DecodeEntry(body);
    }

    public async Task DeleteAsync(string serverId, CancellationToken ct = default)
    {
        try
        {
            // Only status 404 is absorbed, including a 404 that follows a token refresh. Every
            // other CloudException still reaches the caller.
            await AuthRetry.WithRefreshOnceAsync(
                _auth, token => SendDeleteAsync(token, serverId, ct)).ConfigureAwait(false);
        }
        catch (CloudException ex) when (ex.StatusCode == 404)
        {
            // matches macOS: the entry is already gone, so a 404 is
            // success, not a user-facing error. Callers treat this as
            // "deleted".
            _log?.Invoke("vocab_delete_already_gone");
        }
    }

    public async Task<VocabularyExpansion> ExpandAsync(
        string canonical, CancellationToken ct = default)
    {
        var payload = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["canonical"] = canonical,
        });
        var body = await AuthRetry.WithRefreshOnceAsync(
            _auth, token => SendPostAsync(token, "v1/vocabulary/expand", payload, "vocab_expand", ct))
            .ConfigureAwait(false);
        return DecodeExpansion(body);
    }

    private async Task<string> SendGetAsync(string token, CancellationToken ct)
    {
        // new Uri(base, relative) resolves the relative path against _baseUrl. A base that does
        // not end in "/" has its last segment replaced rather than extended.
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "v1/vocabulary"));
        req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        return await ApiTransport.SendForBodyAsync(
            _http, req, RequestTimeout, _log, "vocab_list", ct).ConfigureAwait(false);
    }

    private async Task<string> SendPostAsync(
        string token, string path, string payload, string opTag, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, path))
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        return await ApiTransport.SendForBodyAsync(
            _http, req, RequestTimeout, _log, opTag, ct).ConfigureAwait(false);
    }

    private async Task<string> SendDeleteAsync(string token, string serverId, CancellationToken ct)
    {
        // EscapeDataString keeps an id containing "/" or "?" inside a single path segment.
        using var req = new HttpRequestMessage(
            HttpMethod.Delete, new Uri(_baseUrl, "v1/vocabulary/" + Uri.EscapeDataString(serverId)));
        req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
        // No Accept header is sent here. DeleteAsync ignores the returned body.
        return await ApiTransport.SendForBodyAsync(
            _http, req, RequestTimeout, _log, "vocab_delete", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Expects a root object with an "entries" array. A missing "entries" makes GetProperty throw
    /// KeyNotFoundException, and a non-array makes GetArrayLength throw InvalidOperationException;
    /// both surface as DecodingFailed. An empty array yields an empty list.
    /// </summary>
    private static IReadOnlyList<VocabularyEntryDto> DecodeList(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var entries = doc.RootElement.GetProperty("entries");
            var result = new List<VocabularyEntryDto>(entries.GetArrayLength());
            foreach (var entry in entries.EnumerateArray())
            {
                result.Add(DecodeEntryElement(entry));
            }
            return result;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Only the exception type name is passed on, never the response body.
            throw CloudException.DecodingFailed(ex.GetType().Name);
        }
    }

    private static VocabularyEntryDto DecodeEntry(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return DecodeEntryElement(doc.RootElement);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw CloudException.DecodingFailed(ex.GetType().Name);
        }
    }

    private static VocabularyExpansion DecodeExpansion(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A JSON null for canonical is turned into a JsonException so it goes through the same
            // DecodingFailed path as a missing field.
            var canonical = root.GetProperty("canonical").GetString()
                ?? throw new JsonException("canonical is null");
            return new VocabularyExpansion(canonical, DecodeStringArray(root, "variants"));
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw CloudException.DecodingFailed(ex.GetType().Name);
        }
    }

    /// <summary>
    /// id and canonical must be present, non-null strings. status must be present, but a null value
    /// falls back to "pending". A non-string value makes GetString throw InvalidOperationException,
    /// which the calling decoder converts.
    /// </summary>
    private static VocabularyEntryDto DecodeEntryElement(JsonElement e)
    {
        var id = e.GetProperty("id").GetString()
            ?? throw new JsonException("id is null");
        var canonical = e.GetProperty("canonical").GetString()
            ?? throw new JsonException("canonical is null");
        return new VocabularyEntryDto(id, canonical,
            DecodeStringArray(e, "variants"),
            e.GetProperty("status").GetString() ?? "pending");
    }

    /// <summary>
    /// Lenient by design: a missing or non-array property gives an empty list, and non-string
    /// elements are skipped. For example, ["a", 1, null, "b"] yields ["a", "b"].
    /// </summary>
    private static IReadOnlyList<string> DecodeStringArray(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var arr) ||
            arr.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        var strings = new List<string>(arr.GetArrayLength());
        foreach (var v in arr.EnumerateArray())
        {
            if (v.ValueKind == JsonValueKind.String)
            {
                // The element kind was checked as String just above, so GetString returns a
                // non-null value here.
                strings.Add(v.GetString()!);
            }
        }
        return strings;
    }
}
