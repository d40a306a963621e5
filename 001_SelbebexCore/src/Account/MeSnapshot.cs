using Selbebex.Core.Api;

namespace Selbebex.Core.Account;

/// <summary>Feature entitlements the server grants this account. Each flag
/// fails SHUT per-flag (absent / non-true → false) except cleanup, which defaults on;
/// the vocabulary cap is nullable = unlimited.</summary>
public sealed record MeEntitlements(bool TranslationEnabled, bool CleanupEnabled, bool ToneEnabled, int? VocabularyActiveMax)
{
    /// <summary>FREE plan: translation and tone off, cleanup on, vocabulary capped. An ABSENT
    /// entitlements object therefore presents the capped state rather than full power.</summary>
    public const int FreeVocabularyActiveMax = 5;
    public static readonly MeEntitlements FreeDefaults = new(
        false, CleanupEnabled: true, ToneEnabled: false,
        VocabularyActiveMax: FreeVocabularyActiveMax);

}

/// <summary>Parsed /me response.</summary>
public sealed record MeSnapshot(
    string Email,
    int    WordsUsed,
    int    WordsLimit,
    DateTimeOffset? PeriodResetsAt,
    string PlanCode,            // absent → "free"
    string? Provider,
    string? InternalStatus,
    DateTimeOffset? TrialEnd,
    DateTimeOffset? CurrentPeriodEnd,
    bool    CancelAtPeriodEnd,
    bool    GiftRedeemed,
    MeEntitlements Entitlements)
{
    /// <summary>Unlimited (shown “∞”, NEVER a fill-gauge) when words_limit reaches this value.</summary>
    public const int UnlimitedWordsLimit = 1_000_000_000;
    /// <summary>
    /// Compared with &gt;=, so any limit at or above one billion, such as int.MaxValue, shows as
    /// unlimited.
    /// </summary>
    public bool IsUnlimited => WordsLimit >= UnlimitedWordsLimit;
    /// <summary>Throws CloudException.DecodingFailed on a malformed 200 body
    /// - a 2xx that won’t decode is a server contract failure, not a transport one.</summary>
    public static MeSnapshot Parse(string body)
    {
        try
        {
            using var doc  = System.Text.Json.JsonDocument.Parse(body);
            var root       = doc.RootElement;
            // A missing email throws KeyNotFoundException and a JSON null throws here; both end up
            // as DecodingFailed below.
            var email      = root.GetProperty("email").GetString() ?? throw new System.Text.Json.JsonException("email is null");
            var quota      = root.GetProperty("quota");
            return new MeSnapshot(
                Email: email,
                WordsUsed: quota.GetProperty("words_used").GetInt32(),
                WordsLimit: quota.GetProperty("words_limit").GetInt32(),
                PeriodResetsAt: OptDate(quota, "period_resets_at"),
                PlanCode:       OptString(root, "plan_code") ?? "free",
                Provider: OptString(root, "provider"), InternalStatus: OptString(root, "internal_status"),
                TrialEnd: OptDate(root, "trial_end"), CurrentPeriodEnd: OptDate(root, "current_period_end"),
                CancelAtPeriodEnd: OptBool(root, "cancel_at_period_end"), GiftRedeemed: OptBool(root, "gift_redeemed"),
                Entitlements: ParseEntitlements(root));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or System.Collections.Generic.KeyNotFoundException or InvalidOperationException or FormatException)
        { throw CloudException.DecodingFailed(ex.GetType().Name); }
    }

    /// <summary>Missing entitlements object → conservative free defaults; each flag is read
    /// per-flag via OptBool. A null cap → unlimited.</summary>
    static MeEntitlements ParseEntitlements(System.Text.Json.JsonElement root)
    {
        // A present but non-object entitlements value, such as null or an array, is treated the
        // same as absent.
        if (!root.TryGetProperty("entitlements", out var e) || e.ValueKind != System.Text.Json.JsonValueKind.Object)
            return MeEntitlements.FreeDefaults;
        return new MeEntitlements(
            TranslationEnabled: OptBool(e, "translation_enabled"),
            CleanupEnabled:     OptBool(e, "cleanup_enabled", fallback: true),
            ToneEnabled:        OptBool(e, "tone_enabled"),
            VocabularyActiveMax: OptVocabCap(e));
    }
    static int? OptVocabCap(System.Text.Json.JsonElement e)
    {
        // An absent key means the capped free value, while an explicit JSON null means unlimited,
        // so the two must not be merged.
        if (!e.TryGetProperty("vocabulary_active_max", out var v)) return MeEntitlements.FreeVocabularyActiveMax;
        return v.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Number => v.GetInt32(),
            System.Text.Json.JsonValueKind.Null   => null,
            _                                      => MeEntitlements.FreeVocabularyActiveMax,
        };
    }

    static string? OptString(System.Text.Json.JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
    static bool OptBool(System.Text.Json.JsonElement obj, string name, bool fallback = false)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.True ? true
         : obj.TryGetProperty(name, out v) && v.ValueKind == System.Text.Json.JsonValueKind.False ? false : fallback;
    static DateTimeOffset? OptDate(System.Text.Json.JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String && DateTimeOffset.TryParse(v.GetString(), System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
}
