using System.Diagnostics;

namespace Velvovio;

/// <summary>
/// Sends Trace output to a TCP host through a SocketTracer; Stop removes it again. The host the code
/// names is looked up in the settings (ForestApp.HostOf).
/// </summary>
public static class SocketTraceListener
{
    private static SocketTracer _tracer;

    public static void Start(string host, int port)
    {
        Stop();
        _tracer = new SocketTracer(Jalmevik.ForestApp.HostOf(host), port);
        Trace.Listeners.Add(_tracer);
    }
    public static void Stop()
    {
        if (_tracer == null) return;
        Trace.Listeners.Remove(_tracer);
        _tracer.Dispose();
        _tracer = null;
    }
}
