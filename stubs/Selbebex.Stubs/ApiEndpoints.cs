// Stand-in for the Selbebex cloud API: account (/v1/me), transcription, output processing,
// onboarding demo and vocabulary. State is per account and in memory; transcription and
// processing are plain stand-ins (see README).

using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selbebex.Core.Account;
using Selbebex.Core.Audio;
using Selbebex.Core.Vocabulary;

namespace Selbebex.Stubs;

public static class ApiEndpoints
{
    public const int DemoTriesPerAccount = 3;

    /// <summary>The error envelope Api/ResponseMapper.cs decodes: {"detail": {"error": tag, ...}}.</summary>
    public static IResult Error(int status, string tag, Dictionary<string, object?>? extra = null)
    {
        var detail = new Dictionary<string, object?> { ["error"] = tag };
        foreach (var (key, value) in extra ?? []) detail[key] = value;
        return Results.Json(new { detail }, statusCode: status);
    }

    /// <summary>Runs the handler for the bearer's account under the state lock; 401 otherwise.</summary>
    public static IResult Authed(StubState state, HttpRequest request, Func<Account, IResult> handler)
    {
        lock (state.Gate)
        {
            var account = state.Authenticate(request.Headers.Authorization);
            return account is null ? Error(401, "unauthorized") : handler(account);
        }
    }

    public static void Map(WebApplication app, StubState state)
    {
        app.MapGet("/v1/me", (HttpRequest req) => Authed(state, req, account => Results.Json(Me(account))));

        app.MapDelete("/v1/me", (HttpRequest req) => Authed(state, req, account =>
        {
            if (req.Headers["X-Confirm-Delete"] != "irreversible-yes") return Error(400, "confirmation_required");
            state.Delete(account);
            return Results.NoContent();
        }));

        app.MapPost("/v1/transcribe", async (HttpRequest req) =>
        {
            var upload = await ReadUploadAsync(req);
            return Authed(state, req, account =>
            {
                if (upload is null) return Error(400, "audio_missing");
                if (QuotaExceeded(account) is { } quota) return quota;
                var chunk = upload.Value.Form["chunk_index"].ToString();
                var text = (chunk.Length > 0 ? $"Chunk {chunk}: " : "") + Describe(upload.Value.Audio);
                account.WordsUsed += CountWords(text);
                return Results.Json(new { text });
            });
        });

        app.MapPost("/v1/onboarding-demo", async (HttpRequest req) =>
        {
            var upload = await ReadUploadAsync(req);
            return Authed(state, req, account =>
            {
                if (upload is null) return Error(400, "audio_missing");
                if (account.DemoTries >= DemoTriesPerAccount) return Error(429, "onboarding_demo_exhausted");
                account.DemoTries++;
                return Results.Json(new
                {
                    text = Describe(upload.Value.Audio),
                    duration_seconds = Mp4Inspector.DurationSeconds(upload.Value.Audio),
                });
            });
        });

        app.MapPost("/v1/process", (HttpRequest req, JsonElement body) => Authed(state, req, account =>
        {
            var text = Str(body, "text") ?? "";
            var entitlements = Entitlements(account);
            var mode = Str(body, "mode");
            if (mode is not ("raw" or "clean" or "translate")) return Error(400, "invalid_mode");
            if (mode == "clean" && !entitlements.CleanupEnabled || mode == "translate" && !entitlements.TranslationEnabled)
                return Error(403, "upgrade_required");
            if (QuotaExceeded(account) is { } quota) return quota;
            return Results.Json(new
            {
                text = mode switch
                {
                    "clean" => Clean(text),
                    "translate" => Translate(text, Str(body, "target_language"), Str(body, "tone")),
                    _ => text,
                },
            });
        }));

        app.MapGet("/v1/vocabulary", (HttpRequest req) => Authed(state, req, account =>
            Results.Json(new { entries = account.Vocabulary.Select(Entry) })));

        app.MapPost("/v1/vocabulary", (HttpRequest req, JsonElement body) => Authed(state, req, account =>
        {
            var canonical = (Str(body, "canonical") ?? "").Trim();
            if (canonical.Length == 0) return Error(400, "canonical_empty_after_normalize");
            if (canonical.EnumerateRunes().Count() > VocabularyInputValidator.MaxCanonicalChars)
                return Error(400, "canonical_too_long");
            if (account.Vocabulary.Any(v => string.Equals(v.Canonical, canonical, StringComparison.OrdinalIgnoreCase)))
                return Error(409, "vocabulary_duplicate");
            if (Entitlements(account).VocabularyActiveMax is { } cap && account.Vocabulary.Count >= cap)
                return Error(409, "vocabulary_cap_reached", new() { ["cap"] = cap });
            var variants = body.TryGetProperty("variants", out var v) && v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
                : [];
            var item = new VocabularyItem { Id = Guid.NewGuid().ToString("N"), Canonical = canonical, Variants = variants };
            account.Vocabulary.Insert(0, item);
            return Results.Json(Entry(item), statusCode: 201);
        }));

        app.MapDelete("/v1/vocabulary/{id}", (HttpRequest req, string id) => Authed(state, req, account =>
            account.Vocabulary.RemoveAll(v => v.Id == id) > 0 ? Results.NoContent() : Error(404, "vocabulary_not_found")));

        app.MapPost("/v1/vocabulary/expand", (HttpRequest req, JsonElement body) => Authed(state, req, account =>
        {
            var canonical = (Str(body, "canonical") ?? "").Trim();
            if (canonical.Length == 0) return Error(400, "canonical_empty_after_normalize");
            var variants = Variants(canonical);
            // An entry with this canonical is expanded in place.
            foreach (var item in account.Vocabulary.Where(v => string.Equals(v.Canonical, canonical, StringComparison.OrdinalIgnoreCase)))
            {
                item.Variants = variants;
                item.Status = "done";
            }
            return Results.Json(new { canonical, variants });
        }));
    }

    /// <summary>Every account is on the free plan here: nothing can be paid for.</summary>
    public static MeEntitlements Entitlements(Account account) => MeEntitlements.FreeDefaults;

    private static object Me(Account account)
    {
        var e = Entitlements(account);
        return new
        {
            email = account.Email,
            quota = new
            {
                words_used = account.WordsUsed,
                words_limit = account.WordsLimit,
                period_resets_at = account.PeriodResetsAt.ToString("O", CultureInfo.InvariantCulture),
            },
            plan_code = "free",
            cancel_at_period_end = false,
            gift_redeemed = false,
            entitlements = new
            {
                translation_enabled = e.TranslationEnabled,
                cleanup_enabled = e.CleanupEnabled,
                tone_enabled = e.ToneEnabled,
                vocabulary_active_max = e.VocabularyActiveMax,
            },
        };
    }

    private static IResult? QuotaExceeded(Account account) => account.WordsUsed < account.WordsLimit
        ? null
        : Error(429, "quota_exceeded", new() { ["resets_at"] = account.PeriodResetsAt.ToString("O", CultureInfo.InvariantCulture) });

    private static async Task<(IFormCollection Form, byte[] Audio)?> ReadUploadAsync(HttpRequest req)
    {
        if (!req.HasFormContentType) return null;
        var form = await req.ReadFormAsync();
        if (form.Files["file"] is not { Length: > 0 } file) return null;
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        return (form, buffer.ToArray());
    }

    /// <summary>No recogniser: the text says what was heard — the m4a's duration, else its size.</summary>
    private static string Describe(byte[] audio) => Mp4Inspector.DurationSeconds(audio) is { } seconds
        ? string.Create(CultureInfo.InvariantCulture, $"Heard {seconds:0.0} seconds of audio in {audio.Length} bytes.")
        : $"Heard {audio.Length} bytes of audio.";

    private static int CountWords(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>No language model: fillers dropped, spaces folded, first letter up, a closing period.</summary>
    private static string Clean(string text)
    {
        var cleaned = Regex.Replace(Regex.Replace(text, @"\b(um+|uh+|erm)\b[,.]?\s*", "", RegexOptions.IgnoreCase), @"\s+", " ").Trim();
        if (cleaned.Length == 0) return cleaned;
        cleaned = char.ToUpperInvariant(cleaned[0]) + cleaned[1..];
        return ".!?".Contains(cleaned[^1]) ? cleaned : cleaned + ".";
    }

    /// <summary>No language model: the text tagged with its target language and tone.</summary>
    private static string Translate(string text, string? target, string? tone)
        => $"[{target ?? "en"}{(tone is null ? "" : ", " + tone)}] {text}";

    /// <summary>Simple spelling variants: lower case, joined, and split at case changes.</summary>
    private static List<string> Variants(string canonical)
    {
        var lower = canonical.ToLowerInvariant();
        return new[]
            {
                lower,
                Regex.Replace(lower, @"[\s\-]+", ""),
                Regex.Replace(canonical, @"(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant(),
            }
            .Where(v => v.Length > 0 && v != canonical)
            .Distinct()
            .ToList();
    }

    private static object Entry(VocabularyItem item)
        => new { id = item.Id, canonical = item.Canonical, variants = item.Variants, status = item.Status };

    public static string? Str(JsonElement body, string name)
        => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
