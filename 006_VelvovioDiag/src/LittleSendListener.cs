/*
 * Sends each trace line to a remote TCP endpoint as UTF-8 text ending in a newline. The
 * constructor starts a background connect, and until it succeeds lines are dropped, with each
 * dropped line able to start another attempt. A failed send closes the socket, so the next line
 * reconnects, within one shared retry budget.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Velvovio.Diag;
#nullable enable
/// <summary>
/// 将发送 Trace 跟踪输出的 TraceListener
/// </summary>
public class LittleSendListener : TextWriterTraceListener
{
    private const int _default_port = 7255;
    private Socket? _socket;
    private string _host;
    private int _port;
    private volatile bool _connecting;
    /// <summary>
    /// Retry budget: every attempt, successful or not, decrements it, and connect stops once it is
    /// negative, so starting at 3 allows four attempts in total.
    /// </summary>
    private int _ttl = 3;
    public LittleSendListener(string? host = null, int port = 0)
    {
        _host = Jalmevik.ForestApp.HostOf(host ?? "trace-collector.example");
        _port = port == 0 ? _default_port : port;
        connect();
    }
    public static void Use(string? host = null, int port = 0)
    {
        Trace.Listeners.Add(new LittleSendListener(host, port));
    }
    public override void WriteLine(string? message)
    {
        if (message is null) return;
        var socket = _socket;
        if (socket is null)
        {
            if (!_connecting)
            {
                connect();
            }
            return;
        }
        var count = Encoding.UTF8.GetByteCount(message);
        // One extra byte for the newline terminator, so "ab" becomes a three-byte buffer.
        var buffer = new byte[count + 1];
        Encoding.UTF8.GetBytes(message, 0, message.Length, buffer, 0);
        buffer[buffer.Length - 1] = (byte)'\n';
        try
        {
            socket.Send(buffer);
        }
        catch (SocketException)
        {
            try
            { socket.Shutdown(SocketShutdown.Both); }
            catch { }
            socket.Close();
            // Clearing the dead socket lets the next WriteLine start a reconnect if the budget
            // allows.
            _socket = null;
        }
        catch { }
    }
    private void connect()
    {
        if (_ttl < 0) return;
        if (_connecting)
            return;
        _connecting = true;
        Task.Run(delegate
        {
            try
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(_host, _port);
                this._socket = socket;
            }
            catch { }
            _connecting = false;
            _ttl--;
        });
    }
}
