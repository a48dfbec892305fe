/*
 * Sends form-encoded POST requests over a raw TCP socket to paths of the form
 * /Server/Token/<command>, then parses the HTTP/1.1 reply by hand. get_result builds the request
 * line, headers and url-encoded body in one MemoryStream. read_response sends that buffer, parses
 * the status line and headers into fields, and hands the stream to a body reader that leaves its
 * result in _body. read_body_string decodes text as UTF-8, while read_body_file saves the body to
 * a temporary file and then inflates or renames it to the local path named in the form. Connect
 * has to succeed before a request, because read_response fails on an unconnected socket, and each
 * call overwrites the per-request state kept in instance fields.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Net;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using g;

namespace Jalmevik.FWS;

/// <summary>
/// Stages reported through progress_delegate as a request moves from building to finish; the values
/// rise from 0 to 100, so they can serve as a rough overall percentage. For res_body the second
/// argument is the Content-Length, and for res_body_read it is the share of the body read so far,
/// from 0 to 100.
/// </summary>
public enum fclient_progress_stage
{
    start = 0,
    req_head = 10,
    req_body = 15,
    req_body_encode = 25,
    req_send = 35,
    res_recv = 50,
    res_head = 55,
    res_body = 65,
    res_body_read = 70,
    res_body_decode = 80,
    finish = 100,
}

/// <summary>
/// Inside this namespace this enum is found before System.Net.HttpStatusCode from the using
/// directive, so the bare name refers to these six values.
/// </summary>
public enum HttpStatusCode
{
    OK = 200,
    BadRequest = 400,
    Forbidden = 403,
    NotFound = 404,
    MethodNotAllowed = 405,
    InternalServerError = 500,
}

public sealed class HttpException : Exception
{
    public int StatusCode { get; private set; }

    public HttpException(HttpStatusCode statusCode) : this(statusCode, string.Empty) { }

    public HttpException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = (int)statusCode;
    }
}

public class fclient : IDisposable
{
    public fclient()
    {
    }

    public fclient(string host, int port) : this()
    {
        Host = host;
        Port = port;
    }

    private const int _retry_times = 0;
    /// <summary>
    /// Headers of the latest reply, cleared before each parse; NameValueCollection lookups ignore
    /// case, and the indexer returns a repeated header as its values joined by commas.
    /// </summary>
    private NameValueCollection _headers = new();
    private Socket? _socket;
    private progress_delegate? _progress;
    /// <summary>
    /// Form of the current request; besides being sent, it gives read_body_file the target path
    /// through its _local_file_name_ entry.
    /// </summary>
    private xdicstring? _dicform;
    /// <summary>
    /// Status from the latest parsed status line, or 0 before one is parsed; get_result reports
    /// success only for 200.
    /// </summary>
    private int _status_code;
    private int _content_length;
    private string _content_encoding;
    private string _zip_type;
    /// <summary>
    /// Returned by get_result as Item2: the text body, the saved file path, or error text from
    /// set_error or the retry branch.
    /// </summary>
    private string? _body;
    private int _uuid;
    private StreamWriter? _dbg_ws;
    private static bool _wlog;

    /// <summary>
    /// False without a socket; otherwise Socket.Connected, which reflects the last send or receive
    /// rather than probing the peer.
    /// </summary>
    public virtual bool IsConnected
    {
        get
        {
            if (_socket == null) return false;
            try
            {
                return _socket.Connected;
            }
            catch (SocketException ex)
            {
                return false;
            }
        }
    }

    static fclient()
    {
    }

    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 0;
    public int ConnectTimeout { get; set; } = 30;

    public void Dispose()
    {
        Close();
        _dbg_ws?.WriteLine($"dispose {Host}:{Port}");
        _dbg_ws?.Close();
    }

    public virtual void Connect()
    {
        _dbg_ws?.WriteLine($"connecting {Host}:{Port}");

        if (_socket != null)
        {
            Close();
        }

        debug("connect", "+---> {0}:{1}", Host, Port);

        var ip = Dns.GetHostAddresses(Host).FirstOrDefault();
        // The socket family follows the first address the host resolves to, e.g. an IPv6 socket
        // when ::1 comes first.
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            _socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
        }
        else
        {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        bool ok = g.xapi.Connect(_socket, Host, Port, ConnectTimeout);
        if (ok)
        {
            // Fills the 12-byte keep-alive structure of three 32-bit integers: enabled = 1, 30000
            // ms idle before the first probe, and 30000 ms between probes; applied only after a
            // successful connect.
            byte[] optionInValues = new byte[3 * 4];
            BitConverter.GetBytes(1).CopyTo(optionInValues, 0);
            BitConverter.GetBytes(30000).CopyTo(optionInValues, 4);
            BitConverter.GetBytes(30000).CopyTo(optionInValues, 8);
            _socket.IOControl(IOControlCode.KeepAliveValues, optionInValues, null);
        }

        debug("connect", "+{2}-> {0}:{1}", Host, Port, (ok ? "OK" : "EE"));
        _dbg_ws?.Flush();
    }
    public void Connect(string host, int port)
    {
        Host = host;
        Port = port;
        Connect();
    }

    public virtual void Close()
    {
        if (_socket == null) return;
        _dbg_ws?.WriteLine($"close {Host}:{Port}");
        debug("close", "----> {0}:{1}", Host, Port);

        if (_socket != null)
        {
            // Shutdown and Close are each wrapped so a socket that is already reset still reaches
            // Dispose and is set to null, which IsConnected and Connect test.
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
            _socket.Dispose();
            _socket = null;
        }

        debug("close", "-OK-> {0}:{1}", Host, Port);
    }

    /// <summary>
    /// Blocks until the reply is handled; Item1 is true only when the last parsed status is 200,
    /// and Item2 holds the body or error text.
    /// </summary>
    public Tuple<bool, string> PostString(string command, xdicstring dicform)
    {
        // The JSON text only feeds the debug log and chunk; the request itself carries the form
        // url-encoded by get_result.
        string qs = xjson.stringify(dicform);
        _dbg_ws?.WriteLine("start PostString " + command + ":" + qs);
        dbgchunk chunk = new dbgchunk { uuid = this._uuid, command = command, qs = qs };
        var res = get_result("POST", command, dicform, read_body_string, null, chunk);
        _dbg_ws?.WriteLine($"complete PostString {res.Item1}:{xapi.left(res.Item2, 100)}");
        _dbg_ws?.Flush();
        return res;
    }

    /// <summary>
    /// Returns at once while the request runs on a task: fnsuccess gets the body on status 200,
    /// fnfail gets the body or error text otherwise.
    /// </summary>
    public void PostString(string command, xdicstring dicform, Action<string> fnsuccess, Action<string>? fnfail = null, progress_delegate? fnprogress = null)
    {
        _dbg_ws?.WriteLine("do PostString " + command);
        get_result_async("POST", command, dicform, read_body_string, fnprogress, get_result, fnsuccess, fnfail);
    }

    /// <summary>
    /// Sends the GetFile command with the form from get_file_form; on status 200 Item2 is the local
    /// path the file was written to, otherwise the error text the server sent as the body.
    /// </summary>
    public Tuple<bool, string> PostFile(string filetype, string filename, string localfilename)
    {
        _dbg_ws?.WriteLine($"start PostFile {filetype}:{filename}:{localfilename}");
        var res = get_result("POST", "GetFile", get_file_form(filetype, filename, localfilename), read_body_file, null);
        _dbg_ws?.WriteLine($"complete PostFile {res.Item1}:{res.Item2.Length}");
        return res;
    }

    public void PostFile(string filetype, string filename, string localfilename, Action<string> fnsuccess, Action<string>? fnfail = null, progress_delegate? fnprogress = null)
    {
        _dbg_ws?.WriteLine($"do PostFile {filetype}:{filename}:{localfilename}");
        get_result_async("POST", "GetFile", get_file_form(filetype, filename, localfilename), read_body_file, fnprogress, get_result, fnsuccess, fnfail);
    }

    /// <summary>
    /// Writes a hand-built header, then the file in 4096-byte chunks, to the UploadFile command and
    /// reads no reply; it needs a socket already opened by Connect.
    /// </summary>
    public void UploadFile(string filetype, string filename, string localfilename)
    {
        _dbg_ws?.WriteLine($"do UploadFile {filetype}:{filename}:{localfilename}");
        MemoryStream ms = new();
        ms.write_http("{0} /{1}/{2}/{3} HTTP/1.1\r\n", "POST", "Server", "Token", "UploadFile");
        ms.write_http("Host: {0}", Host);
        // The port joins the Host header only when it is not 80, e.g. Host: srv:8080, but Host:
        // srv for port 80.
        if (Port != 80) ms.write_http(":{0}", Port);
        ms.write_http("\r\n");
        ms.write_http("X-File-Type: {0}\r\n", filetype);
        ms.write_http("X-File-Name: {0}\r\n", filename);
        ms.write_http("Content-Length: {0}\r\n", new FileInfo(localfilename).Length);
        ms.write_http("\r\n");
        // GetBuffer returns the whole backing array, which can be longer than the written data, so
        // the count is bounded by ms.Length.
        _socket.Send(ms.GetBuffer(), (int)ms.Length, SocketFlags.None);
        using FileStream fs = File.OpenRead(localfilename);
        byte[] buffer = new byte[4096];
        int ct;
        while ((ct = fs.Read(buffer, 0, 4096)) != 0)
        {
            _socket.Send(buffer, 0, ct, SocketFlags.None);
        }
    }

    private delegate Tuple<bool, string> get_result_delegate(string method, string command, xdicstring dicform, read_body_delegate read_body, progress_delegate? progress, dbgchunk? chunk);

    private Tuple<bool, string> get_result(string method, string command, xdicstring dicform, read_body_delegate read_body, progress_delegate? progress, dbgchunk? chunk = null)
    {
        debug("get_result", "++>> {0} {1}", method, command);

        // Kept in fields so read_response, read_stream and read_body_file reach them without
        // parameters; each call replaces the previous request's values.
        _progress = progress;
        _dicform = dicform;

        _progress?.Invoke(fclient_progress_stage.start);

        MemoryStream ms = new();
        bool ok;

        _progress?.Invoke(fclient_progress_stage.req_head);

        // Gives a request line such as POST /Server/Token/GetFile HTTP/1.1.
        ms.write_http("{0} /{1}/{2}/{3} HTTP/1.1\r\n", method, "Server", "Token", command);
        ms.write_http("Host: {0}", Host);
        if (Port != 80) ms.write_http(":{0}", Port);
        ms.write_http("\r\n");
        ms.write_http("Content-Type: application/x-www-form-urlencoded\r\n");

        MemoryStream? msp = null;
        _progress?.Invoke(fclient_progress_stage.req_body);
        if (_dicform != null)
        {
            // Content-Length counts the bytes written with Encoding.Default, e.g. a form {a: 1, b:
            // x y} becomes a=1&b=x+y, 9 bytes.
            string dics = fhelper.dic_to_urlencoded(_dicform);
            MemoryStream ms2 = new();
            xapi_io_ext.write(ms2, dics, Encoding.Default);
            _progress?.Invoke(fclient_progress_stage.req_body_encode);
            ms2.Position = 0;

            msp = ms2;

            ms.write_http("Content-Length: {0}\r\n", msp.Length);
        }
        else
        {
            ms.write_http("Content-Length: 0\r\n");
        }
        // The blank line ends the headers, and the body is appended to the same buffer, so one
        // Send carries the whole request.
        ms.write_http("\r\n");
        if (msp != null)
        {
            msp.Position = 0;
            msp.WriteTo(ms);
        }

        // Reset so the retry branch can tell whether this attempt reached a status line.
        _status_code = 0;
        int ir = 0;
        while (true)
        {
            if (ir == 0)
                debug("get_result", "reading...");
            bool retry = false;
            // A non-retryable fc_inner_ex or a non-socket IOException records error text and
            // stops. Socket errors, thrown directly or wrapped in IOException by NetworkStream,
            // and retryable fc_inner_ex mark the attempt for the retry branch.
            try
            {
                read_response(ms, read_body, chunk);
            }
            catch (fc_inner_ex ex)
            {
                if (!ex.need_retry)
                {
                    set_error(ex, -1);
                    break;
                }
                retry = true;
            }
            catch (SocketException ex)
            {
                deal_socket_ex(ex);
                retry = true;
            }
            catch (IOException ex)
            {
                if (ex.InnerException != null && ex.InnerException is SocketException)
                {
                    SocketException? se = ex.InnerException as SocketException;
                    deal_socket_ex(se);
                    retry = true;
                }
                else
                {
                    deal_general_ex(ex);
                    break;
                }
            }
            catch (Exception ex)
            {
                // Other exceptions are logged and their text put in _body; retry stays false, so
                // the loop ends at the next check.
                deal_general_ex(ex);
            }

            if (!retry) break;

            // A retryable failure replaces _body with a fixed message, one text when a status line
            // had been parsed and another when none had, then zeroes _status_code so the call
            // reports failure.
            if (++ir > 0)
            {
                if (_status_code > 0)
                {
                    _body = "ERROR\n数据传输或命令执行失败。\n";
                }
                else
                {
                    _body = "ERROR\n无法连接服务器。\n";
                }

                _status_code = 0;
                break;
            }

            debug("get_result", "retry the {0}(th) time...", ir);

            Connect();
            continue;
        }

        _progress?.Invoke(fclient_progress_stage.finish);

        ok = (_status_code == 200);
        debug("get_result", "-->> {0}", ok ? "OK" : "ERROR");

        return Tuple.Create<bool, string?>(ok, _body);
    }

    private void get_result_async(string method, string command, xdicstring dicform, read_body_delegate read_body, progress_delegate? progress, get_result_delegate func, Action<string> fnsuccess, Action<string>? fnfail)
    {
        // Exceptions from func or from fnsuccess land in the catch and reach fnfail as text; an
        // exception from fnfail itself is logged and dropped.
        Task.Factory.StartNew(() =>
        {
            try
            {
                var tuple = func(method, command, dicform, read_body, progress, null);
                if (tuple.Item1)
                {
                    fnsuccess?.Invoke(tuple.Item2);
                }
                else
                {
                    fnfail?.Invoke(tuple.Item2);
                }
            }
            catch (Exception ex)
            {
                string text = ex.ToString();
                xerr.save(ex);
                try
                {
                    fnfail?.Invoke(text);
                }
                catch (Exception ex2)
                {
                    xerr.save(ex2);
                }
            }
        });
    }

    private delegate void read_body_delegate(NetworkStream s, dbgchunk? chunk);

    private void read_response(MemoryStream ms, read_body_delegate read_body, dbgchunk? chunk = null)
    {
        // A retryable fc_inner_ex lets get_result treat an unconnected socket like a lost
        // connection.
        if (!IsConnected) throw new fc_inner_ex("1958G1160918", true);

        _progress?.Invoke(fclient_progress_stage.req_send);

        _socket.Send(ms.GetBuffer(), (int)ms.Length, SocketFlags.None);

        _progress?.Invoke(fclient_progress_stage.res_recv);

        using NetworkStream s = new NetworkStream(_socket, false);

        string line;
        line = s.read_http();
        if (line == null) throw new fc_inner_ex("1637G1160918", true);
        // Only an exact HTTP/1.1 status line with a reason of letters and spaces passes, e.g.
        // HTTP/1.1 404 Not Found gives 404, while HTTP/1.0 200 OK throws a retryable error.
        Match m = Regex.Match(line, @"^HTTP/1\.1 (\d{3}) [A-Za-z ]+$");
        if (!m.Success) throw new fc_inner_ex("1638G1160918:" + line, true);
        _status_code = int.Parse(m.Groups[1].Value);

        _progress?.Invoke(fclient_progress_stage.res_head);

        _headers.Clear();

        // Headers are read until a blank line or the end of the stream; a line without a colon
        // aborts the reply with a retryable error.
        while ((line = s.read_http()) != null && line.Length > 0)
        {
            int p = line.IndexOf(':');
            if (p == -1) throw new fc_inner_ex("1639G1160918:" + line, true);
            var name = line.Substring(0, p);
            p++;
            // A single optional space after the colon is skipped, so the value keeps any further
            // whitespace. A line that ends at the colon gives an empty value.
            if (p < line.Length && line[p] == ' ')
            {
                p++;
            }
            var val = line.Substring(p);
            _headers.Add(name, val);
        }
        this._dbg_ws?.WriteLine("header uuid " + _headers["X-UUID"]);
        // A missing Content-Length counts as 0 and gives an empty body; a value that is not an
        // integer throws FormatException, which get_result records as error text.
        _content_length = int.Parse(_headers["Content-Length"] ?? "0");
        _content_encoding = _headers["Content-Encoding"] ?? string.Empty;
        _zip_type = _headers["X-Zip-Type"] ?? string.Empty;

        _progress?.Invoke(fclient_progress_stage.res_body, _content_length);

        read_body(s, chunk);
    }

    private void read_body_string(NetworkStream s, dbgchunk? chunk)
    {
        if (_content_length > 0)
        {
            MemoryStream ms = new();
            try
            {
                read_stream(s, ms, _content_length, chunk);
            }
            catch (IOException)
            {
                // A body cut off early becomes a retryable fc_inner_ex, handled by get_result like
                // a lost connection.
                throw new fc_inner_ex("1655G1160918", true);
            }

            _progress?.Invoke(fclient_progress_stage.res_body_decode);

            var ms2 = ms;
            ms2.Position = 0;
            // Decoded as UTF-8 whatever Content-Encoding says, while headers are read with
            // Encoding.Default.
            _body = Encoding.UTF8.GetString(ms2.ToArray());
        }
        else
        {
            _body = string.Empty;
        }
    }

    /// <summary>
    /// The body goes to a temporary file first, so the old local file is deleted only after the
    /// whole body has arrived. The temporary file is then inflated into place for deflate1,
    /// rejected with NotImplementedException for sharp1p, or renamed as-is for any other
    /// X-Zip-Type.
    /// </summary>
    private void read_body_file(NetworkStream s, dbgchunk? chunk)
    {
        string localfilename = _dicform["_local_file_name_"];
        string tmpfilename = localfilename + ".106291852.tmp";
        using (FileStream fs = File.Create(tmpfilename))
            read_stream(s, fs, _content_length, null);
        _progress?.Invoke(fclient_progress_stage.res_body_decode);
        xapi.del(localfilename);
        if (_zip_type == "sharp1p")
        {
            xapi.del(tmpfilename);
            throw new NotImplementedException(_zip_type);
        }
        else if (_zip_type == "deflate1")
        {
            fencodings.undeflate(tmpfilename, localfilename);
            xapi.del(tmpfilename);
        }
        else
        {
            File.Move(tmpfilename, localfilename);
        }
        // On a non-200 reply the saved file holds the server's error text, which becomes _body
        // before the file is removed; on 200 _body is the file path.
        if (_status_code != 200)
        {
            _body = File.ReadAllText(localfilename);
            xapi.del(localfilename);
        }
        else
        {
            _body = localfilename;
        }
    }

    /// <summary>
    /// Copies exactly length bytes in reads of at most 4096 and throws IOException if the stream
    /// ends first; a length of 0 reads nothing. Progress fires only when the whole percentage
    /// changes, e.g. length 10000 read as 4096, 4096 and 1808 bytes reports 40, 81 and 100.
    /// </summary>
    private void read_stream(Stream sin, Stream sout, int length, dbgchunk? chunk = null)
    {
        Stream? dbgws = null;
        byte[] buffer = new byte[4096];
        int already = 0;
        int last_progress = 0;
        while (already < length)
        {
            int want = Math.Min(length - already, buffer.Length);
            int acted = sin.Read(buffer, 0, want);
            if (acted <= 0) throw new IOException("connection closed before the body was complete");
            sout.Write(buffer, 0, acted);
            dbgws?.Write(buffer, 0, acted);
            already += acted;
            if (_progress != null)
            {
                int new_progress = (int)(already * 100.0 / length);
                if (new_progress != last_progress)
                {
                    _progress(fclient_progress_stage.res_body_read, new_progress);
                    last_progress = new_progress;
                }
            }
        }
        if (dbgws == null) return;
        dbgws.Close();
    }

    /// <summary>
    /// get_result url-encodes every entry into the request body, _local_file_name_ included, and
    /// read_body_file reads the local path back from that entry.
    /// </summary>
    private xdicstring get_file_form(string filetype, string filename, string localfilename)
    {
        xdicstring dics = new();
        dics["zip"] = "deflate1";
        dics["type"] = filetype;
        dics["name"] = filename;
        dics["_local_file_name_"] = localfilename;
        return dics;
    }

    private void deal_socket_ex(SocketException? ex)
    {
    }

    private void deal_general_ex(Exception ex)
    {
        // The exception is logged, and its text replaces _body.
        xerr.save(ex);
        set_error(ex, -1);
    }

    private void set_error(Exception ex, int statusCode = -1)
    {
        set_error(ex.GetType().ToString(), ex.Message, ex.StackTrace, -1);
    }

    private void set_error(string type, string message, string? stackTrace = null, int statusCode = -1)
    {
        // _body becomes three lines (type, message and stack trace), each passed through
        // xapi.encode_single_line; _status_code changes only when statusCode is not -1.
        _body = xapi.encode_single_line(type) + "\n" + xapi.encode_single_line(message) + "\n" + xapi.encode_single_line(stackTrace);
        if (statusCode != -1)
        {
            _status_code = statusCode;
        }
    }

    private void debug(string cateogry, string format, params object[] args)
    {
        string descrip = "0.0.0.0:0";
        try
        {
            descrip = this._socket?.LocalEndPoint?.ToString();
        }
        catch { }
    }

    private class dbgchunk
    {
        public int uuid;
        public string command;
        public string qs;
    }

    public delegate void progress_delegate(fclient_progress_stage stage, int value = -1);
}
