using System.Net.Sockets;

namespace Velvovio;

public static class SocketEx
{
    /// <summary>
    /// A TCP socket connected to host:port; throws SocketException when it cannot connect.
    /// </summary>
    public static Socket Connect(string host, int port)
    {
        Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(host, port);
        return socket;
    }
}
