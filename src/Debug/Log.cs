/*
 * A process-wide threshold filter: every write compares its level with the current one, and every
 * Level assignment raises OnLogLevelChanged, even when the value is unchanged.
 */
using System;

namespace Shared.Debug;

/// <summary>
/// Writes messages at or above Level to standard error.
/// </summary>
public static class Log
{
    private static LogLevel _level = LogLevel.Info;

    public static event Action<LogLevel>? OnLogLevelChanged;

    public static LogLevel Level
    {
        get => _level;
        set
        {
            _level = value;
            OnLogLevelChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// In the enum's order, lower means more verbose: at Debug, IsDebugEnabled is true and
    /// IsTraceEnabled is false.
    /// </summary>
    public static bool IsDebugEnabled => _level <= LogLevel.Debug;
    public static bool IsTraceEnabled => _level <= LogLevel.Trace;

    public static void Trace(string message) => Write(LogLevel.Trace, message);
    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message)  => Write(LogLevel.Info, message);
    public static void Warn(string message)  => Write(LogLevel.Warn, message);
    public static void Error(string message) => Write(LogLevel.Error, message);

    private static void Write(LogLevel level, string message)
    {
        // Example: at the default Info level, Warn and Error are printed, while Trace and Debug
        // are dropped.
        if (level >= _level)
        {
            Console.Error.WriteLine($"[{level}] {message}");
        }
    }
}
