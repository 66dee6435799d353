#if NETFRAMEWORK
using System.Globalization;

namespace System;

/// <summary>
/// .NET Framework has no DateOnly: this is the part of it the weather code uses (a calendar date
/// parsed from an exact format), compiled for net48 only.
/// </summary>
public readonly record struct DateOnly(int Year, int Month, int Day)
{
    public DayOfWeek DayOfWeek => ToDateTime().DayOfWeek;

    private DateTime ToDateTime() => new(Year, Month, Day);

    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly date)
    {
        date = default;
        if (!DateTime.TryParseExact(s, format, provider, style, out var dt) || dt.TimeOfDay != TimeSpan.Zero) return false;
        date = new DateOnly(dt.Year, dt.Month, dt.Day);
        return true;
    }

    public string ToString(string format, IFormatProvider? provider) => ToDateTime().ToString(format, provider);
}
#endif
