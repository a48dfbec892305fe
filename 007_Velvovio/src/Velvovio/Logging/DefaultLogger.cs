/*
 * Sends each log entry to a list of providers after a logger-wide level check, and formats the
 * text only once with Logger.Build.
 */
namespace Velvovio.Logging;

class DefaultLogger : ILogger
{
    public LogLevel LogLevel { get; set; } = LogLevel.Verbose;
    readonly List<ILoggerProvider> Providers = new List<ILoggerProvider>();

    public DefaultLogger(List<ILoggerProvider> providers)
    {
        Providers = providers;
    }
    public void Log(LogLevel level, string source, string category, params object[] args)
    {
        // Two filters apply in turn: this threshold first, then each provider's own Level.
        if (level < LogLevel) return;

        string s = Logger.Build(level, source, category, args);
        foreach (ILoggerProvider p in Providers)
        {
            p.Log(level, s);
        }
    }
    public void Dispose()
    {
        foreach (ILoggerProvider p in Providers)
        {
            p.Dispose();
        }
        Providers.Clear();
        GC.SuppressFinalize(this);
    }
}
