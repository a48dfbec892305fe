namespace Velvovio.Logging;

/// <summary>
/// Writes each line to the console, coloured by level.
/// </summary>
public class ConsoleLogger : ILoggerProvider
{
    public LogLevel Level { get; set; } = LogLevel.Verbose;

    public void Log(LogLevel level, string text)
    {
        if (level < Level) return;
        ConsoleColor color = level switch
        {
            LogLevel.Error => ConsoleColor.Red,
            LogLevel.Warning => ConsoleColor.Yellow,
            LogLevel.Information => ConsoleColor.White,
            _ => ConsoleColor.Gray,
        };
        // One line at a time, so lines from two threads keep their own colour.
        lock (this)
        {
            Logger.Print(text, color);
        }
    }
    public void Dispose()
    {
    }
}
