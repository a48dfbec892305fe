/*
 * Output side that actions reach through Broker.Response; subclasses decide where text and files
 * go.
 */
using System.Collections.Specialized;

namespace Velvovio.Net;

public abstract class BrokerResponse
{
    public abstract void Write(string text);
    public abstract void WriteFile(string filename);
    public virtual NameValueCollection Headers { get; }
}
