/*
 * Factory contract: register output providers, then create loggers over them.
 */
namespace Velvovio.Logging;

public interface ILoggerFactory : IDisposable
{
    void AddProvider(ILoggerProvider provider);
    ILogger CreateLogger(string category);
}
