/*
 * Server-side connection that adds a per-connection name/value collection, Items.
 */
using System.Collections.Specialized;

namespace Velvovio;

public interface IWebSocketServerConnection : IWebSocketConnection, IDisposable
{
    NameValueCollection Items { get; }
}
