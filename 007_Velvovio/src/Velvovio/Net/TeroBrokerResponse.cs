/*
 * Forwards Write and WriteFile to the wrapped TeroResponse, passing true to WriteFile; reading
 * Headers throws NotSupportedException.
 */
using System.Collections.Specialized;
using Tero;

namespace Velvovio.Net;

public class TeroBrokerResponse : BrokerResponse
{
    readonly TeroResponse _response;

    public TeroBrokerResponse(TeroResponse response)
    {
        _response = response;
    }
    public override NameValueCollection Headers => throw new NotSupportedException();
    public override void Write(string text)
    {
        _response.Write(text);
    }
    public override void WriteFile(string filename)
    {
        _response.WriteFile(filename, true);
    }
}
