// Stand-in for System.DateOnly (.NET 6), which .NET Framework 4.8 lacks: a calendar date without a time of day.
// Only the members this program calls.
using System.Globalization;

namespace System;

/// <summary>
/// Wraps a DateTime cut to its date, so equality, ordering and hashing all compare that midnight
/// value; parsing and formatting go through DateTime, formatting with the short-date pattern "d"
/// when no format is given.
/// </summary>
public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>
{
    private readonly DateTime _date;

    public DateOnly(int year, int month, int day) => _date = new DateTime(year, month, day);

    private DateOnly(DateTime date) => _date = date.Date;

    public int Year => _date.Year;

    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

    public DateTime ToDateTime(TimeOnly time) => _date.Add(time.ToTimeSpan());

    public static DateOnly Parse(string s) => new(DateTime.Parse(s, CultureInfo.CurrentCulture, DateTimeStyles.None));

    public static DateOnly ParseExact(string s, string format, IFormatProvider? provider) =>
        new(DateTime.ParseExact(s, format, provider, DateTimeStyles.None));

    public string ToString(string? format) => _date.ToString(format ?? "d", CultureInfo.CurrentCulture);

    public string ToString(string? format, IFormatProvider? provider) => _date.ToString(format ?? "d", provider);

    public override string ToString() => _date.ToString("d", CultureInfo.CurrentCulture);

    public int CompareTo(DateOnly other) => _date.CompareTo(other._date);
    public bool Equals(DateOnly other) => _date == other._date;
    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);
    public override int GetHashCode() => _date.GetHashCode();

    public static bool operator ==(DateOnly left, DateOnly right) => left._date == right._date;
    public static bool operator !=(DateOnly left, DateOnly right) => left._date != right._date;
    public static bool operator <(DateOnly left, DateOnly right) => left._date < right._date;
    public static bool operator >(DateOnly left, DateOnly right) => left._date > right._date;
    public static bool operator <=(DateOnly left, DateOnly right) => left._date <= right._date;
    public static bool operator >=(DateOnly left, DateOnly right) => left._date >= right._date;
}
