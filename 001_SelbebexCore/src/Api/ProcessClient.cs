/*
 * Sends text to POST /v1/process for raw, clean or translate handling and returns the reply text.
 * ProcessAsync serializes the request body once, then hands AuthRetry.WithRefreshOnceAsync a send
 * delegate that gets a bearer token on each attempt. Each attempt builds its own
 * HttpRequestMessage and goes through ApiTransport.SendForTextAsync with a 60-second timeout.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbebex.Core.Api;

/// <summary><c>POST /v1/process</c> — text cleanup, as a JSON POST: the shared refresh-once
/// loop + <see cref="ApiTransport"/>, auth set per attempt, timeout passed per request.
/// Returns the processed text.</summary>
public sealed class ProcessClient
{
    // Generous bound for a slow upstream language-model turn.
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;
    private readonly Uri _baseUrl;
    private readonly IAuthTokenSource _auth;
    private readonly Action<string>? _log;

    public ProcessClient(HttpClient http, Uri baseUrl, IAuthTokenSource auth, Action<string>? log = null)
    {
        _http = http;
        _baseUrl = baseUrl;
        _auth = auth;
        _log = log;
    }

    // Explicit property-name attributes pin the request field names regardless of any
    // serializer naming policy.
    private sealed class Body
    {
        [JsonPropertyName("text")] public required string Text { get; init; }
        [JsonPropertyName("mode")] public required string Mode { get; init; }
        /// <summary>
        /// Unlike tone and dictation_id, both language fields are written even when null, so the
        /// body always carries these keys.
        /// </summary>
        [JsonPropertyName("source_language")] public string? SourceLanguage { get; init; }
        [JsonPropertyName("target_language")] public string? TargetLanguage { get; init; }
        [JsonPropertyName("tone"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Tone { get; init; }
        [JsonPropertyName("dictation_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? DictationId { get; init; }
        /// <summary>
        /// ProcessAsync never sets this, so every request reports "windows".
        /// </summary>
        [JsonPropertyName("platform")] public string Platform { get; init; } = "windows";
    }

    /// <summary>
    /// Not async: a bad mode or a serialization failure throws synchronously from this call rather
    /// than from the returned Task.
    /// </summary>
    public Task<string> ProcessAsync(string text, ProcessMode mode, string? sourceLanguage, string? targetLanguage, string? tone = null, string? dictationId = null, CancellationToken ct = default)
    {
        string body;
        try
        {
            body = JsonSerializer.Serialize(new Body
            {
                Text = text,
                Mode = mode switch
                {
                    ProcessMode.Raw => "raw",
                    ProcessMode.Clean => "clean",
                    ProcessMode.Translate => "translate",
                    _ => throw new ArgumentOutOfRangeException(nameof(mode)),
                },
                SourceLanguage = sourceLanguage,
                TargetLanguage = targetLanguage,
                Tone = tone,
                DictationId = dictationId,
            });
        }
        catch (Exception ex) when (ex is not ArgumentOutOfRangeException)
        {
            // The filter lets an unknown mode escape as ArgumentOutOfRangeException; any other
            // serializer failure becomes an encoding CloudException named by its exception type.
            throw CloudException.EncodingFailed(ex.GetType().Name);
        }

        // The serialized body is captured once and reused if a 401 triggers the single
        // refresh-and-retry; only the token changes between attempts.
        return AuthRetry.WithRefreshOnceAsync(_auth, token => SendAsync(token, body, ct));
    }

    private async Task<string> SendAsync(string token, string body, CancellationToken ct)
    {
        // A new request per attempt, since an HttpRequestMessage cannot be sent twice.
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "v1/process"))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        req.Headers.TryAddWithoutValidation("Accept", "application/json");

        return await ApiTransport.SendForTextAsync(_http, req, Timeout, _log, "process", ct).ConfigureAwait(false);
    }
}
