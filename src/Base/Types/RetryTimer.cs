using System;

namespace Shared.Base.Types;

/// <summary>
/// Inactive: always timed out. Normal: timed out once the interval has passed since the last restart.
/// </summary>
public class RetryTimer(TimeSpan interval)
{
    public enum Behavior
    {
        Inactive,
        Normal
    }

    private Time _start;

    public Behavior TimeoutBehavior { get; set; }

    public bool HasTimedOut(Time currentTime)
        => TimeoutBehavior == Behavior.Inactive || currentTime.Elapsed - _start.Elapsed >= interval;

    public void RestartTimer(Time currentTime, Behavior behavior)
    {
        _start          = currentTime;
        TimeoutBehavior = behavior;
    }
}
