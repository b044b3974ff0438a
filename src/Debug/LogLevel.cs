/*
 * Severity levels ordered from Trace, the lowest, to Error; Log compares them by their numeric
 * values.
 */
namespace Shared.Debug;

public enum LogLevel
{
    Trace,
    Debug,
    Info,
    Warn,
    Error
}
