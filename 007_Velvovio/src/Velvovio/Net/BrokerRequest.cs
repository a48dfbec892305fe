/*
 * Transport-neutral view of an incoming request that actions read through Broker.Request. Each
 * member returns its default unless a subclass overrides it.
 */
using System.Collections.Specialized;
using g;

namespace Velvovio.Net;

public abstract class BrokerRequest
{
    public virtual Tero.RequestFrom From { get; }
    public virtual string Action { get; }
    public virtual NameValueCollection Headers { get; }
    public virtual NameValueCollection QueryString { get; }
    public virtual string RemoteUserAddress { get; }
    public virtual Stream InputStream { get; }
    public virtual xdic Json { get; }
    public virtual string Body { get; }
}
