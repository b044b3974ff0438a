/*
 * The two states a logic component reports: working or idle.
 */
namespace Shared.Base.Types;

public enum LogicStatus
{
    Working,
    Idle
}
