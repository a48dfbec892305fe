/*
 * Handler whose Hello action writes the request body back as the response.
 */
using Velvovio;
using Velvovio.Logging;
using System.Collections.Concurrent;
using System.Net.Sockets;
using Tero;
class Meta : TeroHandler
{
    public void Hello()
    {
        this.Response.Write(this.Request.Body);
    }
}
