/*
 * Helpers for browsing history entries: a case-insensitive substring filter over each entry's text
 * and app, clamping an index into a list's bounds, and a single-line shortened preview of text.
 */
namespace Selbebex.Core;

public static class HistoryQuery
{
    public static IReadOnlyList<HistoryEntry> Filter(IReadOnlyList<HistoryEntry> entries, string? search)
    {
        if (entries is null || entries.Count == 0)
            return Array.Empty<HistoryEntry>();

        var q = (search ?? "").Trim();
        if (q.Length == 0)
            return entries;

        return entries
            .Where(e => (e.Text ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                || (e.App ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public static int ClampIndex(int index, int count)
    {
        if (count <= 0)
            return 0;
        // Example: index 7 with count 5 gives 4, and index -2 gives 0; a count of zero or less
        // returns 0.
        return Math.Min(Math.Max(index, 0), count - 1);
    }

    public static string Preview(string? text, int max = 56)
    {
        var t = (text ?? "")
            .Replace("\r\n", " ")
            .Replace('\n', ' ')
            .Replace('\r', ' ')
            .Trim();
        if (max > 1 && t.Length > max)
            return t[..(max - 1)].TrimEnd() + "…";
        return t;
    }
}
