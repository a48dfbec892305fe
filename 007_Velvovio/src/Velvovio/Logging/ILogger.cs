/*
 * Logger contract: a threshold plus Log with source, category and arguments.
 */
namespace Velvovio.Logging;

public interface ILogger : IDisposable
{
    LogLevel LogLevel { get; set; }
    void Log(LogLevel level, string source, string category, params object[] args);
}
