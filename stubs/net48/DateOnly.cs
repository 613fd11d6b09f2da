// Stands in for System.DateOnly, which .NET 6 added and net48 lacks. Only the members this
// program calls are here; each one works on the date part of a DateTime.
using System.Globalization;

namespace System;

public readonly struct DateOnly : IEquatable<DateOnly>, IComparable<DateOnly>, IFormattable
{
    private readonly DateTime _date;

    private DateOnly(DateTime date) => _date = date.Date;

    public DateOnly(int year, int month, int day) : this(new DateTime(year, month, day)) { }

    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

    public int Year => _date.Year;
    public int Month => _date.Month;

    /// <summary>Days since 1 January 0001, as on .NET 6.</summary>
    public int DayNumber => (int)(_date.Ticks / TimeSpan.TicksPerDay);

    public DateOnly AddDays(int value) => new(_date.AddDays(value));

    public string ToString(string? format, IFormatProvider? provider) =>
        _date.ToString(string.IsNullOrEmpty(format) ? "d" : format, provider);

    public override string ToString() => ToString(null, null);

    public static DateOnly ParseExact(string s, string format, IFormatProvider? provider) =>
        new(DateTime.ParseExact(s, format, provider, DateTimeStyles.None));

    public static bool TryParseExact(string? s, string? format, out DateOnly result) =>
        TryParseExact(s, format, null, DateTimeStyles.None, out result);

    /// <summary>
    /// Unlike .NET's DateOnly, which rejects any style beyond the white-space ones and fails on
    /// text that carries a time, this passes both to DateTime and keeps only the date.
    /// </summary>
    public static bool TryParseExact(string? s, string? format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        var ok = DateTime.TryParseExact(s, format, provider, style, out var parsed);
        result = ok ? new DateOnly(parsed) : default;
        return ok;
    }

    public bool Equals(DateOnly other) => _date == other._date;
    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);
    public override int GetHashCode() => _date.GetHashCode();
    public int CompareTo(DateOnly other) => _date.CompareTo(other._date);

    public static bool operator ==(DateOnly left, DateOnly right) => left._date == right._date;
    public static bool operator !=(DateOnly left, DateOnly right) => left._date != right._date;
    public static bool operator <(DateOnly left, DateOnly right) => left._date < right._date;
    public static bool operator >(DateOnly left, DateOnly right) => left._date > right._date;
    public static bool operator <=(DateOnly left, DateOnly right) => left._date <= right._date;
    public static bool operator >=(DateOnly left, DateOnly right) => left._date >= right._date;
}
