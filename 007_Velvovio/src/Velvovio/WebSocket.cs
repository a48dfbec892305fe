using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Velvovio;

/// <summary>
/// WebSocket opening handshake (RFC 6455) on an open socket.
/// </summary>
public static class WebSocket
{
    private const string _guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    /// <summary>
    /// Sends the upgrade request and checks the 101 answer and its Sec-WebSocket-Accept. With no
    /// URI the path is "/" and Host is the remote end point.
    /// </summary>
    public static bool ClientShake(Socket socket, Uri uri)
    {
        string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        string host = uri != null ? uri.Authority : socket.RemoteEndPoint.ToString();
        string path = uri != null ? uri.PathAndQuery : "/";
        string request = "GET " + path + " HTTP/1.1\r\n"
            + "Host: " + host + "\r\n"
            + "Upgrade: websocket\r\n"
            + "Connection: Upgrade\r\n"
            + "Sec-WebSocket-Key: " + key + "\r\n"
            + "Sec-WebSocket-Version: 13\r\n\r\n";
        socket.Send(Encoding.ASCII.GetBytes(request));

        // The answer head is read one byte at a time so no frame after it is taken.
        StringBuilder sb = new StringBuilder();
        byte[] one = new byte[1];
        while (sb.Length < 4 || sb.ToString(sb.Length - 4, 4) != "\r\n\r\n")
        {
            if (socket.Receive(one) == 0) return false;
            sb.Append((char)one[0]);
        }
        string answer = sb.ToString();
        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + _guid)));
        return answer.StartsWith("HTTP/1.1 101") && answer.Contains(accept);
    }
}
