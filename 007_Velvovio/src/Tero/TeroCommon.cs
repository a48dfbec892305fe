using System;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using Velvovio;
namespace Tero
{
    /// <summary>
    /// Head and body handling shared by TeroRequest and TeroResponse.
    /// On the wire a message is: int32 head length N (big-endian), then N head bytes, then the body.
    /// Head: byte version (1), byte flags (0x01 = body is deflate-compressed), int32 header count,
    /// then name/value string pairs, then the fields of onsendhead (request: Action string;
    /// response: int32 StatusCode), then int64 BodyLength. The body is BodyLength bytes as sent.
    /// </summary>
    public class TeroCommon
    {
        public const int HeadVersion = 1;
        public const int MaxHeadLength = 65536;
        public Socket BaseSocket { get; set; }
        public TeroHeaders Headers { get; } = new TeroHeaders();
        /// <summary>
        /// Length in bytes of the body as it goes on the wire (after compression).
        /// </summary>
        public long BodyLength { get; set; }
        /// <summary>
        /// Receive timeout in seconds; 0 or less waits without limit.
        /// </summary>
        public int ReadTimeout { get; set; } = 60;
        protected bool _body_zip;
        private long _body_read;
        private byte[] _body_bytes;
        private string _body;

        /// <summary>
        /// Writes the subclass's own head fields, after the headers and before BodyLength.
        /// </summary>
        protected virtual void onsendhead(BufferStream bs)
        {
        }
        /// <summary>
        /// Reads the fields written by onsendhead, in the same order.
        /// </summary>
        protected virtual void onreadhead(BufferStream bs)
        {
        }

        /// <summary>
        /// Writes the head. With flush the head goes out at once; otherwise it is kept and sent in
        /// front of the body by the next sendbody.
        /// </summary>
        public void sendhead(bool flush)
        {
            var bs = new BufferStream(new byte[MaxHeadLength]);
            bs.Position = 4;
            bs.WriteByte(HeadVersion);
            bs.WriteByte(_body_zip ? 0x01 : 0x00);
            bs.Write(Headers.Count);
            foreach (string key in Headers)
            {
                bs.Write(key);
                bs.Write(Headers[key]);
            }
            onsendhead(bs);
            bs.Write(BodyLength);
            // The head length excludes its own four bytes.
            var end = bs.Length;
            bs.Position = 0;
            bs.Write(end - 4);
            bs.Position = end;
            var head = bs.ToArray();
            if (flush)
            {
                BaseSocket.Send(head);
            }
            else
            {
                _unsent = head;
            }
        }
        private byte[] _unsent;
        /// <summary>
        /// Sends body bytes, preceded by a head kept by sendhead(false).
        /// </summary>
        protected void sendbody(byte[] data)
        {
            if (_unsent != null)
            {
                var all = new byte[_unsent.Length + data.Length];
                Array.Copy(_unsent, all, _unsent.Length);
                Array.Copy(data, 0, all, _unsent.Length, data.Length);
                _unsent = null;
                data = all;
            }
            if (data.Length != 0) BaseSocket.Send(data);
        }

        /// <summary>
        /// Reads the head. Without wait it returns false at once when nothing has arrived yet.
        /// A connection closed by the peer raises IOException.
        /// </summary>
        public bool readhead(bool wait)
        {
            BaseSocket.ReceiveTimeout = ReadTimeout > 0 ? ReadTimeout * 1000 : 0;
            if (!wait && BaseSocket.Available == 0) return false;
            var lenbytes = new byte[4];
            readfull(lenbytes, 4);
            var len = new BufferStream(lenbytes, 4).ReadInt32();
            if (len <= 0 || len > MaxHeadLength) throw new InvalidDataException("bad tero head length: " + len);
            var head = new byte[len];
            readfull(head, len);
            var bs = new BufferStream(head, len);
            var version = bs.ReadByte();
            if (version != HeadVersion) throw new InvalidDataException("bad tero head version: " + version);
            _body_zip = (bs.ReadByte() & 0x01) != 0;
            var count = bs.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var key = bs.ReadString();
                Headers[key] = bs.ReadString();
            }
            onreadhead(bs);
            BodyLength = bs.ReadInt64();
            _body_read = 0;
            _body_bytes = null;
            _body = null;
            return true;
        }
        private void readfull(byte[] buffer, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = BaseSocket.Receive(buffer, got, count - got, SocketFlags.None);
                if (n == 0) throw new IOException("connection closed by peer");
                got += n;
            }
        }
        /// <summary>
        /// Reads up to count bytes of the body that are still on the socket; 0 at its end.
        /// </summary>
        protected int readbodypart(byte[] buffer, int count)
        {
            var left = BodyLength - _body_read;
            if (left <= 0) return 0;
            if (count > left) count = (int)left;
            int n = BaseSocket.Receive(buffer, 0, count, SocketFlags.None);
            if (n == 0) throw new IOException("connection closed by peer");
            _body_read += n;
            return n;
        }
        /// <summary>
        /// Opens the body still on the socket as a stream, decompressed when the head says so.
        /// </summary>
        protected Stream openbody()
        {
            Stream s = new BodyStream(this);
            if (_body_zip) s = new DeflateStream(s, CompressionMode.Decompress);
            return s;
        }
        private byte[] bodybytes()
        {
            if (_body_bytes == null)
            {
                using var ms = new MemoryStream();
                using (var s = openbody())
                {
                    s.CopyTo(ms);
                }
                _body_bytes = ms.ToArray();
            }
            return _body_bytes;
        }
        /// <summary>
        /// Reads the whole body as UTF-8 text into Body.
        /// </summary>
        public void readbody()
        {
            _body = Encoding.UTF8.GetString(bodybytes());
        }
        /// <summary>
        /// The body as a stream of its (decompressed) bytes.
        /// </summary>
        public Stream readasstream()
        {
            return new MemoryStream(bodybytes(), false);
        }
        /// <summary>
        /// Body text; read from the socket on first use.
        /// </summary>
        public string Body
        {
            get
            {
                if (_body == null) readbody();
                return _body;
            }
        }

        private class BodyStream : Stream
        {
            private readonly TeroCommon _owner;
            public BodyStream(TeroCommon owner) { _owner = owner; }
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => _owner.BodyLength;
            public override long Position { get => _owner._body_read; set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (offset == 0) return _owner.readbodypart(buffer, count);
                var tmp = new byte[count];
                var n = _owner.readbodypart(tmp, count);
                Array.Copy(tmp, 0, buffer, offset, n);
                return n;
            }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
