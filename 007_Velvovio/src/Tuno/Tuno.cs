using System;
using System.Net.Sockets;
using Velvovio;
namespace Tuno
{
    /// <summary>
    /// Exception thrown by Tuno Protocol
    /// </summary>
    [Serializable]
    public class TunoException : Exception
    {
        public TunoException(string message) : base(message) { }
    }
    /// <summary>
    /// Tuno Frame
    /// </summary>
    public class TunoFrame
    {
        /// <summary>
        /// Create a frame of stream with specified action and whether it is reply.
        /// </summary>
        public static BufferStream Create(TunoAction action, bool reply, int length = 1024)
        {
            // Action is packed into the low four bits of the second byte, so values above 15 would
            // spill into the reply flag.
            if ((int)action > 15) throw new ArgumentOutOfRangeException(nameof(action));
            var ms = new byte[length];
            var bs = new BufferStream(ms);
            bs.WriteByte(0xA0);
            // Bit 0x10 marks a reply; e.g. a reply for action 3 gives 0x13.
            bs.WriteByte((reply ? 0x10 : 0x0) + (int)action);
            // Skips the two length bytes; Finish fills them in once the body is written.
            bs.Position += 2;
            return bs;
        }
        /// <summary>
        /// Set length of the stream.
        /// </summary>
        public static void Finish(BufferStream bs)
        {
            // Rewinds to the length slot after the marker and action bytes.
            bs.Position = 2;
            // Length excludes the four header bytes, stored big-endian; e.g. 300 gives 0x01 then
            // 0x2C.
            var length = bs.Length - 4;
            bs.WriteByte(length >> 8);
            bs.WriteByte(length & 0xFF);
        }
    }
}
