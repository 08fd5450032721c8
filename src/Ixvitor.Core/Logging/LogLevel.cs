/*
 * Five levels numbered upward from Debug at 0 to Error at 4.
 */
namespace Ixvitor.Core.Logging;

public enum LogLevel
{
    Debug = 0,
    Info = 1,
    Success = 2,
    Warning = 3,
    Error = 4,
}
