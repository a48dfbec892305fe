/*
 * Output sink contract: receives formatted text, filtered by its own Level.
 */
namespace Velvovio.Logging;

public interface ILoggerProvider : IDisposable
{
    LogLevel Level { get; set; }
    void Log(LogLevel level, string text);
}
