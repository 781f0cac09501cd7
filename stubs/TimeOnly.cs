// Stand-in for System.TimeOnly (.NET 6), which .NET Framework 4.8 lacks: a time of day.
// Only the members this program calls.
namespace System;

public readonly struct TimeOnly
{
    private readonly TimeSpan _time;

    private TimeOnly(TimeSpan time) => _time = time;

    public static TimeOnly MinValue => new(TimeSpan.Zero);

    public TimeSpan ToTimeSpan() => _time;
}
