using System;
using System.Globalization;

namespace Velnoro.Core.Search;

/// <summary>
/// File-rail filters that name a point in time: the rail then keeps the documents modified at or after
/// it. Understood: <c>today</c>, <c>yesterday</c> (from the start of that day), <c>3d</c> / <c>2w</c>
/// (the last days / weeks, counted back from now) and <c>2026-12-01</c> (from that day's start).
/// </summary>
public static class DateFilter
{
    /// <summary>The local time the filter starts from, or null when the filter is no date.</summary>
    public static DateTime? ParseSince(string filter, DateTime now)
    {
        string f = filter.Trim().ToLowerInvariant();
        if (f == "today")
            return now.Date;
        if (f == "yesterday")
            return now.Date.AddDays(-1);
        // At most four digits, so AddDays can never run past DateTime's range and throw while typing.
        if (f.Length is > 1 and <= 5 && int.TryParse(f[..^1], NumberStyles.None, CultureInfo.InvariantCulture, out int n))
        {
            if (f[^1] == 'd') return now.AddDays(-n);
            if (f[^1] == 'w') return now.AddDays(-7 * n);
        }
        return DateTime.TryParseExact(f, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day)
            ? day : null;
    }
}
