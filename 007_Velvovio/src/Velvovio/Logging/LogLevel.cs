/*
 * Ordered severities; a threshold drops any level that compares lower than it.
 */
namespace Velvovio.Logging;

public enum LogLevel
{
    None,
    Verbose,
    Debug,
    Information,
    Warning,
    Error,
}
