namespace Selbebex.Core;

/// <summary>
/// Compact "X ago" formatting: "just now", "5m ago", "3h ago", "2d ago",
/// "3w ago", "1y ago".
/// </summary>
public static class RelativeTime
{
    public static string Format(DateTime timestamp, DateTime now)
    {
        var delta = now - timestamp;
        // Future timestamps, such as those caused by clock skew, are clamped to zero and show as
        // "just now".
        if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;

        if (delta.TotalSeconds < 45) return "just now";
        // Each unit ends where its rounded count would reach the next unit, so 59.7 minutes is
        // "1h ago", not "60m ago".
        if (delta.TotalMinutes < 59.5)
        {
            // Minutes round to nearest: 100 seconds is about 1.67 minutes, shown as "2m ago".
            var m = Math.Max(1, (int)Math.Round(delta.TotalMinutes));
            return $"{m}m ago";
        }
        if (delta.TotalHours < 23.5)
        {
            var h = (int)Math.Round(delta.TotalHours);
            return $"{h}h ago";
        }
        if (delta.TotalDays < 6.5)
        {
            var d = (int)Math.Round(delta.TotalDays);
            return $"{d}d ago";
        }
        if (delta.TotalDays < 365)
        {
            // Weeks truncate instead of rounding: 10 days is "1w ago" and 364 days is "52w ago".
            var w = Math.Max(1, (int)(delta.TotalDays / 7d));
            return $"{w}w ago";
        }
        // Years also truncate, so 729 days is still "1y ago".
        var y = (int)(delta.TotalDays / 365d);
        return $"{y}y ago";
    }

    public static string Format(DateTime timestamp) => Format(timestamp, DateTime.Now);
}
