/*
 * Sends one HTTP request under the caller's token plus a timeout, reads the whole body as UTF-8,
 * and turns transport failures into CloudException network errors with a short code. It then hands
 * status, body and Retry-After to ResponseMapper.Validate before returning the body.
 * SendForTextAsync builds on that and pulls a string "text" field out of a JSON body.
 */
using System.Text;
using System.Text.Json;

namespace Selbebex.Core.Api;

internal static class ApiTransport
{
    public static async Task<string> SendForTextAsync(
        HttpClient http,
        HttpRequestMessage req,
        TimeSpan timeout,
        Action<string>? log,
        string opTag,
        CancellationToken ct)
    {
        var root = await SendForBodyAsync(http, req, timeout, log, opTag, ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(root);
            return doc.RootElement.GetProperty("text").GetString()
                ?? throw new JsonException("text is null");
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // A missing property, a non-string or null value, and malformed JSON all end here.
            // Only the exception type name is carried, never the body.
            throw CloudException.DecodingFailed(ex.GetType().Name);
        }
    }

    public static async Task<string> SendForBodyAsync(
        HttpClient http,
        HttpRequestMessage req,
        TimeSpan timeout,
        Action<string>? log,
        string opTag,
        CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on either the caller's token or the timeout. The catch filters
        // below tell the two apart by checking the caller's token alone.
        cts.CancelAfter(timeout);
        int status;
        string body;
        string? retryAfter;
        try
        {
            using var resp = await http.SendAsync(req, cts.Token).ConfigureAwait(false);
            var bytes = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            // Bodies over 8 MiB are rejected as invalid responses after being read.
            if (bytes.Length > 8 * 1024 * 1024)
            {
                throw CloudException.InvalidResponse();
            }

            status = (int)resp.StatusCode;
            body = Encoding.UTF8.GetString(bytes);
            retryAfter = resp.Headers.TryGetValues("Retry-After", out var values) ? values.FirstOrDefault() : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation — propagate without logging.
            throw;
        }
        catch (OperationCanceledException)
        {
            log?.Invoke($"{opTag}_network_error code=timed_out");
            throw CloudException.NetworkFailure("timed_out");
        }
        catch (HttpRequestException ex)
        {
            var code = TransportCode(ex);
            log?.Invoke($"{opTag}_network_error code={code}");
            throw CloudException.NetworkFailure(code);
        }

        // Validate runs outside the try, so whatever it throws is not reworded as a network
        // failure.
        ResponseMapper.Validate(status, body, retryAfter);
        return body;
    }

    // Closed vocabulary; the raw message never reaches the log.
    private static string TransportCode(HttpRequestException ex)
    {
        // Unlisted kinds become "http_" plus the lowercased enum name, e.g.
        // HttpRequestError.Unknown gives "http_unknown".
        return ex.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError => "dns_lookup_failed",
            HttpRequestError.ConnectionError => "cannot_connect_to_host",
            HttpRequestError.SecureConnectionError => "secure_connection_failed",
            var other => "http_" + other.ToString().ToLowerInvariant(),
        };
    }
}
