/*
 * Request head that carries the action name. The read and send head hooks move Action through the
 * BufferStream and log it at verbose level, and BodyZip exposes the base's zip flag read-only.
 */
using System;
using System.IO.Compression;
using Velvovio;
using Velvovio.Logging;
namespace Tero
{
    public class TeroRequest : TeroCommon
    {
        public string? Action { get; set; }
        public RequestFrom From { get; internal set; }

        public bool BodyZip => this._body_zip;//不能外部设置
        protected override void onreadhead(BufferStream bs)
        {
            Action = bs.ReadString();
            Logger.Verbose(new object[] { "action: " + Action });
        }
        protected override void onsendhead(BufferStream bs)
        {
            bs.Write(Action);
            Logger.Verbose(new object[] { "action: " + Action });
        }
    }
}
