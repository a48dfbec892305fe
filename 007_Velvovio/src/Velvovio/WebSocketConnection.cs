/*
 * Frames and sends WebSocket messages over a socket that a subclass supplies, running the
 * subclass's handshake lazily inside the first Send. Send, Close and Dispose share _status, which
 * moves from Connecting to Open once OnShake succeeds and to Closed after Close. Send locks the
 * instance, so a handshake and its frame never interleave with another thread's frame. SendAsync
 * only runs that same call on the thread pool.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using Velvovio.Logging;

namespace Velvovio;

/// <summary>
/// One end of a WebSocket connection over a plain socket. The handshake (OnShake) runs before the
/// first frame is sent; frames from the client side are masked.
/// </summary>
public abstract class WebSocketConnection : IWebSocketConnection
{
    public string ID { get; set; }
    public string Token { get; set; }
    public Socket Socket { get; protected set; }
    public bool IsClientSide { get; protected set; }
    public bool IsDetached { get; set; }

    /// <summary>
    /// Stays Connecting when OnShake returns false, so the next Send tries the handshake again.
    /// </summary>
    private WebSocketStatus _status = WebSocketStatus.Connecting;

    protected abstract bool OnShake();

    public int Send(WebSocketOpCode opcode, byte[] buffer, int offset, int count)
    {
        lock (this)
        {
            if (_status == WebSocketStatus.Connecting)
            {
                if (!OnShake()) throw new WebSocketException("handshake failed");
                _status = WebSocketStatus.Open;
            }
            if (_status != WebSocketStatus.Open) throw new WebSocketException("connection closed");
            Socket.Send(frame(opcode, buffer, offset, count));
            return count;
        }
    }
    public Task<int> SendAsync(WebSocketOpCode opcode, byte[] buffer, int offset, int count)
    {
        return Task.Run(() => Send(opcode, buffer, offset, count));
    }
    public void Close()
    {
        if (Socket == null) return;
        try
        {
            // Send failures are swallowed so the socket is still closed and the status still ends
            // as Closed.
            if (_status == WebSocketStatus.Open) Send(WebSocketOpCode.Close, Array.Empty<byte>(), 0, 0);
        }
        catch (Exception)
        {
        }
        _status = WebSocketStatus.Closed;
        Socket.Close();
        LogInformation("----", "CLOSED");
    }
    public void Dispose()
    {
        Close();
        GC.SuppressFinalize(this);
    }
    protected void LogInformation(params object[] args) => Logger.Default.Log(LogLevel.Information, ID, null, args);

    /// <summary>
    /// FIN frame: 7-bit, 16-bit or 64-bit length, then the 4-byte mask key and masked payload when
    /// sent by the client.
    /// </summary>
    private byte[] frame(WebSocketOpCode opcode, byte[] buffer, int offset, int count)
    {
        // Length field size: count 5 gives head 2; 300 gives head 4 with bytes 126, 1, 44; 70000
        // gives head 10 with 127 and an 8-byte big-endian length.
        int head = count < 126 ? 2 : count <= 0xFFFF ? 4 : 10;
        int mask = IsClientSide ? 4 : 0;
        byte[] f = new byte[head + mask + count];
        f[0] = (byte)(0x80 | (int)opcode);
        if (head == 2)
        {
            f[1] = (byte)count;
        }
        else if (head == 4)
        {
            f[1] = 126;
            f[2] = (byte)(count >> 8);
            f[3] = (byte)count;
        }
        else
        {
            f[1] = 127;
            for (int i = 0; i < 8; i++) f[2 + i] = (byte)((long)count >> (56 - 8 * i));
        }
        if (IsClientSide)
        {
            f[1] |= 0x80;
            RandomNumberGenerator.Fill(f.AsSpan(head, 4));
        }
        for (int i = 0; i < count; i++)
        {
            byte b = buffer[offset + i];
            // Client payload byte i is XORed with mask key byte i mod 4, and the key sits right
            // after the length field.
            f[head + mask + i] = IsClientSide ? (byte)(b ^ f[head + (i & 3)]) : b;
        }
        return f;
    }
}
