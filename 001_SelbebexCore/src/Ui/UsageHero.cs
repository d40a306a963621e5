/*
 * Turns a usage snapshot into the panel's usage header: a state, a displayed number, a suffix and
 * a status line. Unlimited accounts show the raw number of words used. Limited accounts show usage
 * clamped to the limit and a rounded percentage, plus a countdown when a reset time is known.
 */
using System.Globalization;
using Selbebex.Core.Account;

namespace Selbebex.Core.Ui;

public static class UsageHero
{
    public static UsageHeroState State(MeSnapshot s)
    {
        if (s.IsUnlimited) return UsageHeroState.Pro;
        // A limit of zero or below makes any non-negative usage count as exhausted.
        return s.WordsUsed >= s.WordsLimit ? UsageHeroState.Exhausted : UsageHeroState.Free;
    }

    public static string Number(MeSnapshot s) =>
        Format(s.IsUnlimited ? Math.Max(0, s.WordsUsed) : DisplayedUsed(s.WordsUsed, s.WordsLimit));

    public static string Suffix(MeSnapshot s) => s.IsUnlimited ? "words" : $"/ {Format(s.WordsLimit)}";

    /// Panel member header: percentage never exceeds 100; exhausted keeps the explicit word and reset.
    public static string StatusLine(MeSnapshot s, DateTimeOffset now)
    {
        if (s.IsUnlimited) return "this week";

        var pct = PercentUsed(s.WordsUsed, s.WordsLimit);
        var line = State(s) == UsageHeroState.Exhausted ? "Quota reached" : $"{pct} used";
        if (s.PeriodResetsAt is not { } resets) return line;

        return $"{line} · {ResetsIn(now, resets)}";
    }

    public static int DisplayedUsed(int used, int limit) => Math.Max(0, Math.Min(used, limit));

    public static double Fraction(int used, int limit)
    {
        // A non-positive limit yields 0 rather than dividing by it.
        if (limit <= 0) return 0;
        return Math.Clamp(used / (double)limit, 0d, 1d);
    }

    /// <summary>
    /// Rounds the clamped fraction, so 2 of 3 words shows 67%.
    /// </summary>
    public static string PercentUsed(int used, int limit) => $"{(int)Math.Round(Fraction(used, limit) * 100)}%";

    public static string ResetsIn(DateTimeOffset now, DateTimeOffset resetsAt)
    {
        var remaining = (resetsAt - now).TotalSeconds;
        if (remaining <= 0) return "resetting…";

        // Whole hours are truncated, so 90,000 seconds is 25 hours and shows as "resets in 1d 1h".
        var hours = (int)(remaining / 3600);
        if (hours < 1) return "resets in <1h";

        var days = hours / 24;
        var rem = hours % 24;
        return days > 0 ? $"resets in {days}d {rem}h" : $"resets in {rem}h";
    }

    public static string Format(int value) => value.ToString("N0", CultureInfo.InvariantCulture);
}
