using System;
using System.Diagnostics;

namespace Shared.Base.Types;

/// <summary>
/// A point in time on a monotonic clock, as the time elapsed since the clock's start.
/// </summary>
public readonly record struct Time(TimeSpan Elapsed)
{
    public static Time Now => new(Stopwatch.GetElapsedTime(0));
}
