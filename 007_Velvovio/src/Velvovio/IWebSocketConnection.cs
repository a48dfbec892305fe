/*
 * Shared contract for client and server WebSocket connections, which wrap a raw Socket and send
 * frames by opcode. The opcode and connection-state enums are defined alongside it.
 */
using System.Net.Sockets;

namespace Velvovio;

public interface IWebSocketConnection : IDisposable
{
    string ID { get; set; }
    string Token { get; set; }

    Socket Socket { get; }
    bool IsClientSide { get; }
    bool IsDetached { get; set; }

    int Send(WebSocketOpCode opcode, byte[] buffer, int offset, int count);
    Task<int> SendAsync(WebSocketOpCode opcode, byte[] buffer, int offset, int count);
    void Close();
}
/// <summary>
/// The values match WebSocket frame opcodes: 0 to 2 are data frames and 8 to 10 are control frames.
/// </summary>
public enum WebSocketOpCode
{
    Continue = 0,
    Text = 1,
    Binary = 2,
    Close = 8,
    Ping = 9,
    Pong = 10,
}
public enum WebSocketStatus
{
    /// <summary>
    /// 連線中
    /// </summary>
    Connecting,
    /// <summary>
    /// 已連線
    /// </summary>
    Open,
    /// <summary>
    /// 正在關閉中（主動發起）
    /// </summary>
    Closing,
    /// <summary>
    /// 已關閉（被動發起）
    /// </summary>
    Closed,
}
