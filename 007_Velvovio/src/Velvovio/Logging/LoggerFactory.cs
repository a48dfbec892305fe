/*
 * Collects providers and builds DefaultLogger instances over them. Each logger receives the
 * factory's own list, so providers added later also reach loggers created earlier.
 */
namespace Velvovio.Logging;

public class LoggerFactory : ILoggerFactory
{
    private readonly List<ILoggerProvider> Providers = new List<ILoggerProvider>();
    public void AddProvider(ILoggerProvider provider)
    {
        Providers.Add(provider);
    }
    public ILogger CreateLogger(string category)
    {
        return new DefaultLogger(Providers);
    }
    public void Dispose()
    {
    }
}

public static class LoggerFactoryExtensions
{
    public static LoggerFactory AddProvider<T>(this LoggerFactory factory) where T : ILoggerProvider, new()
    {
        factory.AddProvider(new T());
        return factory;
    }
}
