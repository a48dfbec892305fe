using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Velvovio;
namespace Tero
{
    public class TeroResponse : TeroCommon
    {
        /// <summary>
        /// Stages reported while a file body is received, each with a byte count.
        /// </summary>
        public enum ProgressStage
        {
            /// <summary>
            /// 已讀取回應頭，數值為主體長度
            /// </summary>
            Head,
            /// <summary>
            /// 讀取主體中，數值為已讀取的位元組
            /// </summary>
            Body,
            /// <summary>
            /// 完成，數值為寫入的位元組
            /// </summary>
            Finish
        }
        /// <summary>
        /// Values as in TeroStatusCode; a new response is a success until set otherwise.
        /// </summary>
        public int StatusCode { get; set; } = (int)TeroStatusCode.Success;
        private readonly MemoryStream _out = new MemoryStream();

        protected override void onreadhead(BufferStream bs)
        {
            StatusCode = bs.ReadInt32();
        }
        protected override void onsendhead(BufferStream bs)
        {
            bs.Write(StatusCode);
        }
        /// <summary>
        /// Adds text to the body that flush sends.
        /// </summary>
        public void Write(string text)
        {
            if (text == null) return;
            var data = Encoding.UTF8.GetBytes(text);
            _out.Write(data, 0, data.Length);
        }
        /// <summary>
        /// Adds a file's bytes to the body; with zip the body is sent deflate-compressed.
        /// </summary>
        public void WriteFile(string filename, bool zip)
        {
            var data = File.ReadAllBytes(filename);
            _out.Write(data, 0, data.Length);
            if (zip) _body_zip = true;
        }
        /// <summary>
        /// Sends the head and the body written so far.
        /// </summary>
        public void flush()
        {
            var data = _out.ToArray();
            if (_body_zip)
            {
                using var ms = new MemoryStream();
                using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
                {
                    ds.Write(data, 0, data.Length);
                }
                data = ms.ToArray();
            }
            BodyLength = data.Length;
            sendhead(false);
            sendbody(data);
            _out.SetLength(0);
        }
        /// <summary>
        /// Receives the body (decompressed when needed) into a local file.
        /// </summary>
        public void ReadFile(string localfilename, Action<ProgressStage, long> progress = null)
        {
            long total = 0;
            using (var fs = File.Create(localfilename))
            using (var s = openbody())
            {
                var buffer = new byte[65536];
                int n;
                while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fs.Write(buffer, 0, n);
                    total += n;
                    progress?.Invoke(ProgressStage.Body, total);
                }
            }
            progress?.Invoke(ProgressStage.Finish, total);
        }
    }
}
