/*
 * Adds a fixed source and category to each entry and forwards it to Logger.Default. Source and
 * category arguments that are not null take precedence.
 */
namespace Velvovio.Logging;

public class LoggerWrapper : ILogger
{
    public string Source { get; set; }
    public string Category { get; set; }
    public LogLevel LogLevel { get; set; } = LogLevel.Verbose;

    public void Log(LogLevel level, string source, string category, params object[] args)
    {
        if (level < LogLevel) return;
        Logger.Default.Log(level, source ?? Source, category ?? Category, args);
    }
    public void Dispose()
    {
    }
}
