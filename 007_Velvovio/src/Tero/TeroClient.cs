/*
 * Client side of a request/response exchange over one TCP socket. You connect or attach a socket
 * first; each GetResponse call then sends a request head and a UTF-8 body, reads the response
 * head, and optionally reads its body. Every request uses the single _socket field, so calls run
 * one after another on one connection. Connect closes any earlier socket before opening a new one.
 * ReadTimeout, when it is not -1, is copied onto each response before reading.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Velvovio;
namespace Tero
{
    public class TeroClient : IClient
    {
        private Socket _socket;
        /// <summary>
        /// -1 means no timeout is copied onto responses; any other value is set on each response
        /// before its head is read.
        /// </summary>
        public int ReadTimeout { get; set; } = -1;
        public void Connect(string host, int port)
        {
            // Reconnecting replaces the old socket, so the old one is shut down and closed before
            // the new one is opened.
            if (_socket != null)
            {
                Close();
                _socket = null;
            }
            // A null from checkip, which happens when DNS returns no addresses, is turned into an
            // exception here.
            var ip = checkip(host) ?? throw new Exception("can not resolve host: " + host);
            Connect(ip, port);
        }
        public void Connect(IPAddress address, int port)
        {
            var sck = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            // Head and body go out in separate sends; without NoDelay each request waits on the peer's delayed ACK.
            sck.NoDelay = true;
            sck.Connect(address, port);
            this._socket = sck;
        }
        /// <summary>
        /// Uses a socket opened elsewhere (e.g. a relay pipe) for the following requests.
        /// </summary>
        internal void Attach(Socket socket)
        {
            this._socket = socket;
        }
        public IPAddress? checkip(string host)
        {
            var result = Dns.GetHostAddresses(host);
            // IPv6 is preferred. Results [IPv4 a, IPv6 b] yield b, and an IPv4-only list yields
            // its first entry.
            var ipv6 = result.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetworkV6);
            if (ipv6 != null) return ipv6;
            return result.FirstOrDefault();
        }
        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }
        public void Close()
        {
            // With no socket, Close does nothing. Errors from Shutdown and from Close are
            // swallowed separately, so a failed Shutdown still lets Close run.
            if (_socket == null) return;
            try
            {
                _socket.Shutdown(SocketShutdown.Both);
            }
            catch { }
            try
            {
                _socket.Close();
            }
            catch { }
        }
        public string? GetString(string action, string? body)
        {
            var resp = this.GetResponse(action, body);
            return resp.Body;
        }
        /// <summary>
        /// 指定远程文件类型、名称，下载文件。
        /// </summary>
        public TeroResponse? GetFile(string filetype, string filename)
        {
            var header = new NameValueCollection()
            {
                ["FileName"] = filename,
                ["FileType"] = filetype,
            };
            // needreadbody is false, so only the response head is read and the file content stays
            // unread on the socket.
            return this.GetResponse("getfile", header, null, false);
        }
        public TeroResponse GetResponse(string action, string? body)
        {
            return this.GetResponse(action, null, body);
        }
        public TeroResponse GetResponse(string action, NameValueCollection? headers, string? body)
        {
            return this.GetResponse(action, headers, body, true);
        }
        public TeroResponse GetResponse(string action, NameValueCollection? headers, string? body, bool needreadbody)
        {
            var request = new TeroRequest()
            {
                 BaseSocket = this._socket,
                 Action = action
            };
            if (headers != null)
            {
                // Each key is copied once. For a key with several values, the NameValueCollection
                // indexer returns them joined with commas.
                foreach (string key in headers)
                {
                    request.Headers![key!] = headers![key!];
                }
            }
            // A null body is sent as length zero. BodyLength counts UTF-8 bytes, not characters.
            var tmpbody = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
            request.BodyLength = tmpbody.Length;
            // The head carries the byte length and goes out before the body. An empty body means
            // nothing is sent after the head.
            request.sendhead(true);
            if (tmpbody.Length != 0)
            {
                request.BaseSocket.Send(tmpbody);
            }
            var response = new TeroResponse()
            {
                 BaseSocket = request.BaseSocket
            };
            if (this.ReadTimeout != -1)
            {
                response.ReadTimeout = this.ReadTimeout;
            }
            // The response shares the request's socket, so reading starts only after the whole
            // request has been written.
            response.readhead(true);
            if (needreadbody)
            {
                response.readbody();
            }
            return response;
        }
    }
}
