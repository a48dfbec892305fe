using System;
using System.IO;
using System.Net.Sockets;
using Tero;
using Velvovio;
namespace Tuno
{
    /// <summary>
    /// Tero client that reaches a device through a tuno relay. On first use it connects to the
    /// relay and sends a Connect frame (int32 serial, int32 port, string tel); the relay answers
    /// with a Connect reply frame holding a string, empty when the pipe is up, else the reason.
    /// From then on the socket is a plain pipe to the device's tero port.
    /// </summary>
    public class TunoClient : IClient
    {
        public const string DefaultRelayHost = "127.0.0.1";
        public const int DefaultRelayPort = 7295;
        private readonly TeroClient _tero = new TeroClient();
        private Socket _socket;
        private int _serial;
        private int _port;
        private string _tel;
        private string _relayhost = DefaultRelayHost;
        private int _relayport = DefaultRelayPort;
        public TeroHeaders RequestHeaders { get; } = new TeroHeaders();
        public int ReadTimeout { get; set; } = -1;

        /// <summary>
        /// Sets the device (serial, port, tel) and the relay; a null relay or port 0 keeps the
        /// default. An open pipe is closed so the next request uses the new values.
        /// </summary>
        public void SetConnectionInfo(int serial, int port, string tel, string relayhost, int relayport)
        {
            Close();
            _serial = serial;
            _port = port;
            _tel = tel;
            _relayhost = relayhost ?? DefaultRelayHost;
            _relayport = relayport == 0 ? DefaultRelayPort : relayport;
        }
        private void connect()
        {
            var ip = _tero.checkip(_relayhost) ?? throw new Exception("can not resolve host: " + _relayhost);
            var sck = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                sck.Connect(ip, _relayport);
                var bs = TunoFrame.Create(TunoAction.Connect, false);
                bs.Write(_serial);
                bs.Write(_port);
                bs.Write(_tel);
                TunoFrame.Finish(bs);
                sck.Send(bs.ToArray());
                var head = receive(sck, 4);
                if (head[0] != 0xA0 || head[1] != (0x10 + (int)TunoAction.Connect))
                    throw new TunoException("unexpected tuno frame");
                var len = (head[2] << 8) | head[3];
                var reply = new BufferStream(receive(sck, len), len);
                var msg = len == 0 ? null : reply.ReadString();
                if (!string.IsNullOrEmpty(msg)) throw new TunoException(msg);
            }
            catch
            {
                sck.Close();
                throw;
            }
            _socket = sck;
            _tero.Attach(sck);
        }
        private static byte[] receive(Socket sck, int count)
        {
            var buffer = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = sck.Receive(buffer, got, count - got, SocketFlags.None);
                if (n == 0) throw new IOException("connection closed by relay");
                got += n;
            }
            return buffer;
        }
        /// <summary>
        /// Returns null when the relay has dropped the pipe.
        /// </summary>
        public TeroResponse GetResponse(string action, string body)
        {
            return exchange(action, RequestHeaders, body, true);
        }
        /// <summary>
        /// Asks for a file; only the reply head is read, the body is left for ReadFile.
        /// </summary>
        public TeroResponse GetFile(string filetype, string filename, Action<TeroResponse.ProgressStage, long> progress = null)
        {
            var headers = new TeroHeaders();
            headers.Add(RequestHeaders);
            headers["FileName"] = filename;
            headers["FileType"] = filetype;
            var res = exchange("getfile", headers, null, false);
            if (res != null) progress?.Invoke(TeroResponse.ProgressStage.Head, res.BodyLength);
            return res;
        }
        private TeroResponse exchange(string action, TeroHeaders headers, string body, bool needreadbody)
        {
            if (_socket == null) connect();
            _tero.ReadTimeout = ReadTimeout;
            try
            {
                return _tero.GetResponse(action, headers, body, needreadbody);
            }
            catch (IOException)
            {
                Close();
                return null;
            }
        }
        public void Close()
        {
            if (_socket == null) return;
            _tero.Close();
            _socket = null;
        }
        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }
    }
}
