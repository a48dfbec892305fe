/*
 * Any message at or above Level throws NotSupportedException; messages below it are ignored.
 */
namespace Velvovio.Logging;

public class SocketLogger : ILoggerProvider
{
    public LogLevel Level { get; set; } = LogLevel.Verbose;

    public void Log(LogLevel level, string text)
    {
        if (level < Level) return;
        throw new NotSupportedException();
    }
    public void Dispose()
    {
    }
}
