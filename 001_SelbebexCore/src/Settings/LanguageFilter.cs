/*
 * Narrows language codes to those whose display name contains the trimmed query, ignoring case; a
 * blank query returns every code in its given order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selbebex.Core.Settings;

public static class LanguageFilter
{
    public static IReadOnlyList<string> Matching(string query, IEnumerable<string> codes)
    {
        var all = codes.ToList();
        var trimmed = query.Trim();
        if (trimmed.Length == 0) return all;
        return all.Where(c => LanguageCatalog.DisplayName(c).Contains(trimmed, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}
