/*
 * Wraps HttpWebRequest in three styles of helper. The older methods build a request through
 * create, optionally write a body, then read the reply as bytes, as a string, or as an xhttpresult
 * that holds error details instead of throwing. fetch lets a callback fill an xhttpoptions object
 * and reports back through its done and fail callbacks. request, with get and post, accepts query,
 * content, headers and client certificates of several types, and returns an xhttpresponse in place
 * of the failures its try block catches. The read_response and write_request methods work on raw
 * streams, and the static _checkhttps flag is shared by every create call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Net.Security;
using System.Web;

namespace g
{
    public class xhttp
    {
        /// <summary>
        /// Static, so once any create call has attached the certificate callback, later calls from
        /// anywhere in the process skip it.
        /// </summary>
        static bool _checkhttps = false;

        #region "old" functions

        /// <summary>
        /// httpget true gives GET, false gives POST, and null leaves the HttpWebRequest default
        /// method. The URL is first passed through Jalmevik.ForestApp.UrlOf.
        /// </summary>
        public static HttpWebRequest create(string url, bool? httpget = true)
        {
            checkhttps();
            var req = WebRequest.Create(Jalmevik.ForestApp.UrlOf(url)) as HttpWebRequest;
            if (httpget != null) req.Method = httpget.Value ? "GET" : "POST";
            return req;
        }

        // 获取 url 内容, 该版本会返回错误信息
        public static xhttpresult get3(string url)
        {
            return readText2(create(url));
        }

        // 获取 url 内容, 该版本失败时会抛出异常
        public static string get2(string url)
        {
            return readstr(create(url));
        }

        /// <summary>
        /// Returns the raw response body; a WebException from GetResponse, including one for an
        /// error status, propagates to the caller.
        /// </summary>
        public static byte[] getbytes(string url)
        {
            return read(create(url));
        }

        /// <summary>
        /// Like get2, but a WebException is rethrown as a plain Exception whose message also holds
        /// the status line and error body (see readText).
        /// </summary>
        public static string getText(string url)
        {
            return readText(create(url));
        }

        // 提交内容
        public static byte[] post3(string url, byte[] body, string contenttype = null)
        {
            var req = create(url, false);
            // When no content type is given, the body is labelled as form data, whatever its bytes
            // are.
            req.ContentType = contenttype ?? "application/x-www-form-urlencoded";

            // ContentLength has to be set before GetRequestStream opens the upload. A null body
            // throws NullReferenceException here, before anything is sent.
            req.ContentLength = body.Length;

            using (var stream = req.GetRequestStream()) stream.Write(body, 0, body.Length);

            return read(req);
        }

        /// <summary>
        /// The string body is UTF-8 encoded by yyy, and the reply is read as text; a WebException
        /// propagates unchanged.
        /// </summary>
        public static string post3(string url, string body, string contenttype = null)
        {
            return readstr(yyy(url, body, contenttype));
        }

        public static string postText(string url, string data, string contenttype = null)
        {
            return readText(yyy(url, data, contenttype));
        }

        /// <summary>
        /// Same as the overload above, plus extra request headers added with Headers.Add.
        /// </summary>
        public static string postText(string url, string data, string contenttype, NameValueCollection headers)
        {
            return readText(yyy(url, data, contenttype, headers));
        }

        /// <summary>
        /// The callback accepts a server certificate only when SslPolicyErrors is None. Because +=
        /// is used, it joins any callbacks already on ServicePointManager, and the flag stops it
        /// from being added twice.
        /// </summary>
        static void checkhttps()
        {
            if (_checkhttps) return;

            ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, error) =>
            {
                return error == SslPolicyErrors.None;
            };

            _checkhttps = true;
        }

        /// <summary>
        /// Returns a POST request whose body has already been written, so callers only call
        /// GetResponse. Content type, length and headers are all set before GetRequestStream,
        /// because headers cannot change once the upload stream is open.
        /// </summary>
        static HttpWebRequest yyy(string url, string data, string contenttype, NameValueCollection headers = null)
        {
            var req = xhttp.create(url, false);
            req.ContentType = contenttype ?? "application/x-www-form-urlencoded";

            var buffer = Encoding.UTF8.GetBytes(data);
            req.ContentLength = buffer.Length;

            if (headers != null)
            {
                foreach (var k in headers.Keys)
                {
                    // Headers.Add appends: a key also present in the request gets a second value
                    // rather than replacing the first.
                    req.Headers.Add(k as string, headers[k as string]);
                }
            }

            using (var stream = req.GetRequestStream()) stream.Write(buffer, 0, buffer.Length);
            return req;
        }

        /// <summary>
        /// Catches every exception and reports it through errno and errmsg. A WebException that
        /// carries a response, such as a 404, still has its status, headers and body captured. Any
        /// other exception sets errno to "VelvovioGeneric", status 0, and clears headers and body.
        /// </summary>
        static xhttpresult readText2(HttpWebRequest req)
        {
            var res = new xhttpresult();
            try
            {
                using (var webres = req.GetResponse() as HttpWebResponse)
                {
                    _readraw(res, webres);
                }
            }
            catch (WebException ex)
            {
                res.errno = ex.Status.ToString();
                res.errmsg = ex.Message;
                if (ex.Response != null)
                {
                    using (var webres = ex.Response as HttpWebResponse)
                    {
                        _readraw(res, webres);
                    }
                }
            }
            catch (Exception ex)
            {
                res.errno = "VelvovioGeneric";
                res.errmsg = ex.Message;
                res.status_code = (HttpStatusCode)0;
                res.headers?.Clear();
                res._raw = null;
            }

            // ok is true only for exactly 200; 201, 204 and every failure leave it false.
            res.ok = res.status_code == HttpStatusCode.OK;
            if (res.headers != null)
            {
                var contenttype = res.headers["Content-Type"];
                if (contenttype != null)
                {
                    // For "text/html; charset=utf-8", type becomes "text/html" and encoding
                    // "utf-8". Without a ';', the whole value is the type and encoding is null.
                    // The inherited text property decodes with this encoding.
                    int idx = contenttype.IndexOf(';');
                    if (idx == -1)
                    {
                        res.type = contenttype;
                        res.encoding = null;
                    }
                    else
                    {
                        res.type = contenttype.Substring(0, idx);
                        idx = contenttype.IndexOf('=');
                        res.encoding = contenttype.Substring(idx + 1);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Copies the status and every header into a fresh collection, then reads the whole body,
        /// replacing whatever the result held before.
        /// </summary>
        static void _readraw(xhttpresult result, HttpWebResponse res)
        {
            result.status_code = res.StatusCode;
            result.headers = new NameValueCollection();
            foreach (var key in res.Headers)
            {
                result.headers[key as string] = res.Headers[key as string];
            }

            result._raw = _to_array(res);
        }

        static byte[] read(HttpWebRequest req)
        {
            using (var res = req.GetResponse() as HttpWebResponse)
            {
                // The whole body, also when its length is unknown (-1).
                return _to_array(res);
            }
        }

        /// <summary>
        /// Disposes the response after reading; the text is decoded by xhttp_ext.read_response, not
        /// by the response's charset.
        /// </summary>
        static string readstr(HttpWebRequest req)
        {
            using (var res = req.GetResponse() as HttpWebResponse)
            {
                return xhttp_ext.read_response(res);
            }
        }

        /// <summary>
        /// Any WebException becomes a plain Exception. For ProtocolError the message gains lines
        /// such as "404 Not Found" and the error body; other WebException statuses keep only the
        /// message. Non-web exceptions pass through unchanged.
        /// </summary>
        static string readText(HttpWebRequest req)
        {
            try
            {
                return readstr(req);
            }
            catch (WebException ex)
            {
                string str = ex.Message;

                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    using (var res = ex.Response as HttpWebResponse)
                    {
                        str += "\r\n" + ((int)res.StatusCode).ToString() + " " + res.StatusDescription;
                        str += "\r\n" + xhttp_ext.read_response(res);
                    }
                }                

                throw new Exception(str);
            }
        }

        #endregion

        #region read_response, write_request, 2008-08-14 codeproject C# How to build a HTTP-Server

        /// <summary>
        /// The text is encoded with Encoding.Default as given, so the caller must supply the CRLF
        /// line endings and the blank line that ends the header.
        /// </summary>
        public static void write_request(Stream s, string header)
        {
            var b = Encoding.Default.GetBytes(header);
            s.Write(b, 0, b.Length);
        }

        public static int read_response(Stream s)
        {
            return read_response(s, null);
        }

        /// <summary>
        /// Parses a raw HTTP reply from s. The first line is the status line, and its second
        /// space-separated token is the code ("HTTP/1.1 200 OK" gives 200). Header lines follow
        /// until an empty line or until read_line returns null. Only an exact, case-sensitive
        /// "Content-Length" header is used, and the body is read only when it is above zero.
        /// Returns 0 if no status line was read.
        /// </summary>
        public static int read_response(Stream s, Stream sbody)
        {
            int status = 0;
            int content_length = 0;
            string text;
            while ((text = s.read_line()) != null)
            {
                if (text.Length == 0) break;

                if (status == 0)
                {
                    status = int.Parse(text.Split(' ')[1]);
                }
                else
                {
                    // "Content-Length: 1500" splits into "Content-Length" and " 1500", which trims
                    // and parses to 1500.
                    var arr = text.Split(':');
                    if (arr[0] == "Content-Length") content_length = int.Parse(arr[1].Trim());
                }
            }

            if (content_length > 0)
            {
                byte[] m_buffer = new byte[4096];
                int pos = 0;
                int length_read;
                while (pos < content_length)
                {
                    // Min stops the read at the end of the body, so bytes after it stay in s. With
                    // 1500 bytes the reads ask for 1500, and fewer if the stream delivers less.
                    length_read = s.Read(m_buffer, 0, Math.Min(content_length - pos, m_buffer.Length));
                    // A stream that ends early stops the copy; the status is still returned and
                    // sbody holds only what arrived.
                    if (length_read == 0) break;
                    if (sbody != null) sbody.Write(m_buffer, 0, length_read);
                    pos += length_read;
                }
            }

            return status;
        }

        /// <summary>
        /// The body bytes are decoded as UTF-8 whatever charset the headers name.
        /// </summary>
        public static int read_response(Stream s, out string body)
        {
            var ss = new MemoryStream();
            int status = read_response(s, ss);
            body = Encoding.UTF8.GetString(ss.ToArray());
            return status;
        }

        #endregion

        // $.ajax
        public static void fetch(string url, Action<xhttpoptions> action)
        {
            // These defaults are set first so the callback can override method, url, data, headers
            // and the done and fail callbacks.
            var options = new xhttpoptions();
            options.method = "GET";
            options.url = url;

            action(options);

            string content = null;
            // data must be a string, and any other type throws. For methods other than POST, the
            // string goes into the query: "a=1" turns "/p" into "/p?a=1" and "/p?x=2" into
            // "/p?x=2&a=1".
            if (options.data != null)
            {
                if (options.data is string)
                {
                    content = options.data as string;
                    if (options.method != "POST")
                    {
                        if (options.url.Contains("?"))
                        {
                            options.url += '&' + content;
                        }
                        else
                        {
                            options.url += '?' + content;
                        }
                    }
                }
                else
                    throw new Exception("(1345180801)");
            }

            // create gets true only for "GET", so any other method name is sent as POST. Only
            // "POST" also writes data as the body.
            HttpWebRequest req = xhttp.create(options.url, options.method == "GET");
            foreach (var k in options.headers.Keys)
            {
                // HttpWebRequest rejects Content-Type through Headers.Add, so that key is routed
                // to the ContentType property instead. The match ignores case.
                if (string.Equals(k as string, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    req.ContentType = options.headers[k as string];
                else
                    req.Headers.Add(k as string, options.headers[k as string]);
            }

            if (options.method == "POST" && content != null)
            {
                byte[] buffer = Encoding.UTF8.GetBytes(content);
                // NameValueCollection lookups ignore case by default, so a "content-type" header
                // supplied by the caller is honoured here too.
                req.ContentType = options.headers["Content-Type"] ?? "application/x-www-form-urlencoded";
                req.ContentLength = buffer.Length;
                using (var stream = req.GetRequestStream()) stream.Write(buffer, 0, buffer.Length);
            }

            try
            {
                using (var res = req.GetResponse() as HttpWebResponse)
                {
                    // The body is read even when done is null. Because done runs inside the try,
                    // an exception it throws is reported through fail, or rethrown if fail is
                    // null.
                    string body = xhttp_ext.read_response(res);

                    if (options.done != null)
                    {
                        var headers = new NameValueCollection();
                        foreach (var k in res.Headers.Keys)
                        {
                            headers[k as string] = res.Headers[k as string];
                        }
                        options.done(body, headers);
                    }
                }
            }
            catch (WebException ex)
            {
                // Without a fail callback, every exception reaches the caller unchanged.
                if (options.fail == null) throw;

                // No response means no HTTP reply at all, such as a timeout or a name lookup
                // error. fail then receives the exception text, empty headers and status 0.
                if (ex.Response == null)
                {
                    options.fail(xerr.get_ex_text(ex), new NameValueCollection(), 0);
                    return;
                }
                using (var res = ex.Response as HttpWebResponse)
                {
                    string body = xhttp_ext.read_response(res);
                    var headers = new NameValueCollection();
                    foreach (var k in res.Headers.Keys)
                    {
                        headers[k as string] = res.Headers[k as string];
                    }
                    options.fail(body, headers, res.StatusCode);
                }
            }
            catch (Exception ex)
            {
                if (options.fail == null) throw;

                var headers = new NameValueCollection();
                options.fail(xerr.get_ex_text(ex), headers, 0);
            }
        }

        #region static xhttp.request

        /// <summary>
        /// Its try block catches every exception and turns it into the returned response. success
        /// is true whenever an HTTP reply arrived, error statuses included. ok is true only for
        /// 200. Failures before any reply leave success false and status_code 0, with the reason
        /// and message in reason and the body.
        /// </summary>
        public static xhttpresponse request(
            string method,
            string url,
            object qs = null,
            object content = null,
            string contenttype = null,
            object headers = null,
            object cert = null,
            bool allowredirect = true)
        {
            // This static property is process-wide, so every later HttpWebRequest in the process
            // also reads error bodies without a length limit.
            HttpWebRequest.DefaultMaximumErrorResponseLength = -1; // the .net default for this is 64K = 65536L;

            // xhttpoff is a struct copied into each helper call, but resobj is a reference, so
            // every copy fills the same response object.
            var u = new xhttpoff
            {
                defaultencoding = Encoding.UTF8,
                resobj = new xhttpresponse()
            };

            try
            {
                // qs may be a ready string, an IDictionary or a NameValueCollection. Any other
                // type throws xhttpexception inside the try, which ends as reason
                // "g.xhttpexception" with the message as the body.
                if (qs != null)
                {
                    string str;
                    if (qs is string)
                        str = qs as string;
                    else if (qs is IDictionary)
                        str = xapiwin.dic2qs(qs as IDictionary, u.defaultencoding);
                    else if (qs is NameValueCollection)
                        str = _dic2qs(qs as NameValueCollection, u.defaultencoding);
                    else
                        throw new xhttpexception("invalid qs type");

                    // Appends with '?' or '&' depending on whether the URL already has a query: qs
                    // "b=2" turns "/p?a=1" into "/p?a=1&b=2".
                    if (url.IndexOf('?') == -1)
                        url += '?';
                    else
                        url += '&';

                    url += str;
                }

                HttpWebRequest req = WebRequest.Create(Jalmevik.ForestApp.UrlOf(url)) as HttpWebRequest;
                req.Method = method;
                req.AllowAutoRedirect = allowredirect;
                // With Expect100Continue off, the body is sent at once instead of waiting for a
                // 100 Continue reply. The setting is on the ServicePoint, so it also applies to
                // other requests to the same host.
                req.ServicePoint.Expect100Continue = false;

                if (cert != null)
                {
                    // A string certificate is taken as a serial number and looked up in the
                    // LocalMachine MY store. If nothing matches, an empty collection is added and
                    // no client certificate is sent.
                    if (cert is string)
                        req.ClientCertificates.AddRange(_find_cert(cert as string));
                    else if (cert is X509Certificate)
                        req.ClientCertificates.Add(cert as X509Certificate);
                    else if (cert is X509CertificateCollection)
                        req.ClientCertificates.AddRange(cert as X509CertificateCollection);
                    else
                        throw new xhttpexception("invalid cert type");
                }

                if (headers != null)
                {
                    if (headers is IDictionary)
                    {
                        IDictionary dict = headers as IDictionary;
                        foreach (DictionaryEntry e in dict)
                        {
                            // Header values, not keys, are URL-encoded as UTF-8, so "a b" is sent
                            // as "a+b" and non-ASCII text as %XX escapes. The indexer replaces any
                            // existing value.
                            req.Headers[e.Key.ToString()] = HttpUtility.UrlEncode(e.Value.ToString(), u.defaultencoding);
                        }
                    }
                    else if (headers is NameValueCollection)
                    {
                        NameValueCollection nvc = headers as NameValueCollection;
                        foreach (string k in nvc)
                        {
                            req.Headers[k] = HttpUtility.UrlEncode(nvc[k], u.defaultencoding);
                        }
                    }
                    else
                        throw new xhttpexception("invalid headers type");
                }

                if (content != null)
                {
                    // Content type is set only when there is content. The short names "json",
                    // "xml" and "text" map to media types, any other value that passes xapi.valid
                    // is used as given, and the rest fall back to form encoding.
                    if (contenttype == "json")
                        req.ContentType = "application/json";
                    else if (contenttype == "xml")
                        req.ContentType = "application/xml";
                    else if (contenttype == "text")
                        req.ContentType = "text/plain";
                    else if (xapi.valid(contenttype))
                        req.ContentType = contenttype;
                    else
                        req.ContentType = "application/x-www-form-urlencoded";

                    if (content is string)
                    {
                        _write_content(req, content as string, u.defaultencoding);
                    }
                    else if (content is IDictionary)
                    {
                        string str;
                        // Only the short name "json" makes a dictionary be serialized as JSON. A
                        // full "application/json" sets that header but still sends the dictionary
                        // as query-string text.
                        if (contenttype == "json")
                            str = xjson.stringify(content as IDictionary);
                        else
                            str = xapiwin.dic2qs(content as IDictionary, u.defaultencoding);
                        _write_content(req, str, u.defaultencoding);
                    }
                    else if (content is NameValueCollection)
                    {
                        string str = _dic2qs(content as NameValueCollection, u.defaultencoding);
                        _write_content(req, str, u.defaultencoding);
                    }
                    else if (content is Byte[])
                    {
                        var buffer = content as Byte[];
                        _write_content(req, buffer);
                    }
                    else if (content is Stream)
                    {
                        var ss = content as Stream;
                        _write_content(req, ss);
                    }
                    else
                        throw new xhttpexception("invalid content type");
                }

                // _write_resobj disposes the response after copying status, headers and body.
                _write_resobj(req.GetResponse(), u.resobj, u);

                u.resobj.success = true;
                u.resobj.ok = u.resobj.status_code == HttpStatusCode.OK;
            }
            catch (WebException ex)
            {
                // ProtocolError means the server answered with an error status. That reply is
                // recorded like a normal one, with success true and ok left false. Other statuses,
                // such as Timeout, go to _fill_obj with the status name as reason.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    _write_resobj(ex.Response, u.resobj, u);
                    u.resobj.success = true;
                }
                else
                {
                    _fill_obj(u.resobj, ex.Status, ex, u);
                }
            }
            catch (Exception ex)
            {
                // reason becomes the exception's full type name, for example
                // "System.UriFormatException", and the body holds its message.
                _fill_obj(u.resobj, ex.GetType(), ex, u);
            }

            return u.resobj;
        }

        public static xhttpresponse get(string url, object headers = null, object cert = null, bool allowredirect = true)
        {
            return request("GET", url, null, null, null, headers, cert, allowredirect);
        }

        /// <summary>
        /// Unlike request, post defaults to the form media type, so content is form-encoded unless
        /// another type is passed.
        /// </summary>
        public static xhttpresponse post(string url, object content, string contenttype = "application/x-www-form-urlencoded", object headers = null, object cert = null, bool allowredirect = true)
        {
            return request("POST", url, null, content, contenttype, headers, cert, allowredirect);
        }

        /// <summary>
        /// 把 dic 以 json 提交到 api 服务的 path，返回应答；出错时应答只有 return_msg
        /// </summary>
        public static Task<xdic> req(string path, xdic dic) => Data.Extensions.ApiClient.RequestAsync(path, dic);
        #endregion

        #region package

        /// <summary>
        /// Bundles the encoding used for query, content and headers with the response being filled,
        /// so helpers get both in one argument.
        /// </summary>
        private struct xhttpoff
        {
            public Encoding defaultencoding;
            public xhttpresponse resobj;
        }

        /// <summary>
        /// Each key and value is URL-encoded: "a"=1 and "b"="x y" give "a=1&amp;b=x+y". The
        /// trailing '&amp;' is dropped, and an empty collection gives "". A key with several values
        /// yields them comma-joined as one value, encoded as "1%2c2".
        /// </summary>
        internal static string _dic2qs(NameValueCollection nvc, Encoding encoding)
        {
            StringBuilder buff = new StringBuilder();
            foreach (string k in nvc)
            {
                buff.Append(HttpUtility.UrlEncode(k, encoding)).Append('=').Append(HttpUtility.UrlEncode(nvc[k], encoding)).Append('&');
            }
            if (buff.Length > 0) buff.Length--;
            return buff.ToString();
        }
        
        /// <summary>
        /// validOnly is false, so expired or untrusted certificates with the serial number still
        /// match.
        /// </summary>
        internal static X509Certificate2Collection _find_cert(string sn)
        {
            var store = _read_store();
            return store.Find(X509FindType.FindBySerialNumber, sn, false);
        }

        /// <summary>
        /// OpenExistingOnly makes a missing store throw instead of being created. The certificate
        /// collection stays usable after Close.
        /// </summary>
        internal static X509Certificate2Collection _read_store(string name = "MY", StoreLocation location = StoreLocation.LocalMachine)
        {
            X509Store store = new X509Store(name, location);
            store.Open(OpenFlags.OpenExistingOnly);
            var certs = store.Certificates;
            store.Close();

            return certs;
        }

        internal static void _write_content(HttpWebRequest r, string str, Encoding encoding)
        {
            byte[] buffer = encoding.GetBytes(str);
            _write_content(r, buffer);
        }

        internal static void _write_content(HttpWebRequest r, byte[] buffer)
        {
            // The length is set before the request stream is opened, as HttpWebRequest requires.
            r.ContentLength = buffer.Length;
            using (var stream = r.GetRequestStream()) stream.Write(buffer, 0, buffer.Length);
        }

        internal static void _write_content(HttpWebRequest r, Stream ss)
        {
            // For a 100-byte stream at Position 40, ContentLength is 60, and CopyTo sends those
            // same 60 bytes.
            r.ContentLength = ss.Length - ss.Position;
            using (var stream = r.GetRequestStream()) ss.CopyTo(stream);
        }

        /// <summary>
        /// Status and reason are written through c.resobj and the rest through res; request passes
        /// the same object as both. "application/json; charset=utf-8" gives contenttype "json" and
        /// encoding "utf-8". Other media types are kept as sent, without parameters.
        /// </summary>
        private static void _write_resobj(WebResponse webres, xhttpresponse res, xhttpoff c)
        {
            using (var webres2 = webres as HttpWebResponse)
            {
                c.resobj.status_code = webres2.StatusCode;
                c.resobj.reason = webres2.StatusDescription;

                res.headers = new NameValueCollection();
                foreach (string key in webres.Headers)
                {
                    res.headers[key] = webres.Headers[key];
                }

                var contenttype = res.headers["Content-Type"];
                if (contenttype != null)
                {
                    int idx = contenttype.IndexOf(';');
                    if (idx == -1)
                    {
                        res.contenttype = contenttype;
                    }
                    else
                    {
                        res.contenttype = contenttype.Substring(0, idx);
                        // Here the '=' is searched only after the ';', and the charset is trimmed.
                        int i2 = contenttype.IndexOf('=', idx);
                        res.encoding = contenttype.Substring(i2 + 1).Trim();
                    }

                    if (res.contenttype == "application/json" || res.contenttype == "text/json")
                    {
                        res.contenttype = "json";
                    }
                    else if (res.contenttype == "application/xml" || res.contenttype == "text/xml")
                    {
                        res.contenttype = "xml";
                    }
                    else if (res.contenttype == "text/plain")
                    {
                        res.contenttype = "text";
                    }
                }

                res._raw = _to_array(webres2);
            }
        }

        /// <summary>
        /// status_code stays 0 and success and ok stay false. The message is stored as the body so
        /// text returns it.
        /// </summary>
        private static void _fill_obj(xhttpresponse resobj, object status, Exception ex, xhttpoff c)
        {
            resobj.reason = status.ToString();
            resobj._raw = c.defaultencoding.GetBytes(ex.Message);
        }

        static byte[] _to_array(HttpWebResponse response)
        {
            // Buffer is sized from ContentLength; an unknown length of -1 reads until end of
            // stream.
            if (response.ContentLength < 0)
            {
                using (var stream = response.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            // With a known length, the array is sized up front and filled in reads of up to 1024
            // bytes. If the stream ends early, the unread tail stays zero and the array keeps its
            // full length.
            var buffer_response = new byte[response.ContentLength];

            using (var stream = response.GetResponseStream())
            {
                var length = buffer_response.Length;
                int offset = 0;
                while (offset < length)
                {
                    var once = stream.Read(buffer_response, offset, Math.Min(1024, length - offset));
                    if (once == 0) break;

                    offset += once;
                }
            }

            return buffer_response;
        }

        #endregion

        public xhttp() { }
    }

    /// <summary>
    /// Thrown inside request for unsupported argument types, where it is caught and reported
    /// through the response.
    /// </summary>
    public class xhttpexception : Exception
    { 
        public xhttpexception(string message) : base(message)
        {

        }
    }

    /// <summary>
    /// Holds the outcome of request. text decodes raw once, using the reply's charset or UTF-8, and
    /// caches it. json parses that text with xjson.dictify.
    /// </summary>
    public class xhttpresponse
    {
        public byte[] raw
        {
            get
            {
                return _raw;
            }
        }

        public string text
        {
            get
            {
                // A null body gives null text. Once decoded, the cached text is returned even if
                // _raw changes later.
                if (_text == null && _raw != null)
                {
                    // An encoding name that Encoding.GetEncoding does not know throws here, on
                    // first access to text.
                    var enc = encoding == null ? Encoding.UTF8 : Encoding.GetEncoding(encoding);
                    _text = enc.GetString(_raw);                    
                }

                return _text;
            }
        }

        public xdic json()
        {
            return xjson.dictify(text);
        }

        /// <summary>
        /// success means an HTTP reply was received, even a 404 or 500; ok additionally requires
        /// status 200.
        /// </summary>
        public bool success { get; internal set; } = false;
        public bool ok { get; internal set; } = false;
        public HttpStatusCode status_code { get; internal set; } = 0;
        public string reason { get; internal set; } = null;
        public string contenttype { get; internal set; } = null;
        public string encoding { get; internal set; } = null;
        public NameValueCollection headers { get; internal set; } = null;

        internal byte[] _raw = null;
        string _text = null;
    }
}
