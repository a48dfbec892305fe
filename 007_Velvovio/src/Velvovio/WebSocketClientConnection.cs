/*
 * Client end of a WebSocket. Connect opens a socket to the URI's host and port and keeps the URI
 * for the handshake in OnShake. The connection is identified by its local endpoint.
 */
using System.Net.Sockets;

namespace Velvovio;

public class WebSocketClientConnection : WebSocketConnection
{
    private Uri _uri;

    public WebSocketClientConnection()
    {
        IsClientSide = true;
    }
    public void Connect(string uri)
    {
        Connect(new Uri(uri));
    }
    public void Connect(Uri uri)
    {
        _uri = uri;
        Socket = SocketEx.Connect(_uri.Host, _uri.Port);
        attach();
    }
    /// <summary>
    /// Wraps a socket that is already connected; no URI is stored on this path.
    /// </summary>
    public static WebSocketClientConnection Attach(Socket socket)
    {
        WebSocketClientConnection wsc = new WebSocketClientConnection();
        wsc.Socket = socket;
        wsc.attach();
        return wsc;
    }
    protected override bool OnShake()
    {
        return WebSocket.ClientShake(Socket, _uri);
    }
    private void attach()
    {
        ID = Socket.LocalEndPoint.ToString();
        LogInformation("++++", "WS-Client", "CONNECTED");
    }
}
