/*
 * Exception type that carries only a message.
 */
namespace Velvovio;

public class WebSocketException : Exception
{
    public WebSocketException(string message) : base(message)
    {
    }
}
