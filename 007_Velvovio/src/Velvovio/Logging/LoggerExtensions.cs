/*
 * Shortcut methods on any ILogger that log at a fixed level and pass null for source and category;
 * a LoggerWrapper then supplies its own.
 */
namespace Velvovio.Logging;

public static class LoggerExtensions
{
    public static void LogVerbose(this ILogger logger, params object[] args) => logger.Log(LogLevel.Verbose, null, null, args);
    public static void LogDebug(this ILogger logger, params object[] args) => logger.Log(LogLevel.Debug, null, null, args);
    public static void LogInformation(this ILogger logger, params object[] args) => logger.Log(LogLevel.Information, null, null, args);
    public static void LogWarning(this ILogger logger, params object[] args) => logger.Log(LogLevel.Warning, null, null, args);
    public static void LogError(this ILogger logger, params object[] args) => logger.Log(LogLevel.Error, null, null, args);
}
