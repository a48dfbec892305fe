/*
 * Adapts a TeroRequest to the BrokerRequest view by forwarding each property; QueryString throws
 * NotSupportedException.
 */
using System.Collections.Specialized;
using g;
using Tero;

namespace Velvovio.Net;

public class TeroBrokerRequest : BrokerRequest
{
    readonly TeroRequest _request;

    public override RequestFrom From => _request.From;
    public override string Action => _request.Action;
    public override NameValueCollection Headers => _request.Headers;
    public override NameValueCollection QueryString => throw new NotSupportedException();
    /// <summary>
    /// Requires the socket's remote endpoint to be an IP endpoint and returns only its address,
    /// without the port.
    /// </summary>
    public override string RemoteUserAddress => (_request.BaseSocket.RemoteEndPoint as System.Net.IPEndPoint).Address.ToString();
    public override Stream InputStream => _request.readasstream();
    public override string Body => _request.Body;
    private xdic _dic;
    public override xdic Json
    {
        get
        {
            // Parsed once and cached. A body that fails to parse gives an empty xdic, which is
            // cached as well.
            if (_dic == null)
            {
                try { _dic = xjson.dictify(Body); } catch { _dic = new xdic(); }
            }
            return _dic;
        }
    }

    public TeroBrokerRequest(TeroRequest request)
    {
        _request = request;
    }
}
