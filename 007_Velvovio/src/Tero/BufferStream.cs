using System;
using System.Text;
namespace Velvovio
{
    /// <summary>
    /// Reads and writes head fields in a fixed byte array. Numbers are big-endian; a string is an
    /// int32 byte count (-1 for null) followed by its UTF-8 bytes.
    /// </summary>
    public class BufferStream
    {
        private readonly byte[] _buffer;
        private int _position;
        public BufferStream(byte[] buffer) : this(buffer, 0)
        {
        }
        /// <summary>
        /// length is the count of bytes already held, for a buffer that is to be read.
        /// </summary>
        public BufferStream(byte[] buffer, int length)
        {
            _buffer = buffer;
            Length = length;
        }
        public byte[] Buffer => _buffer;
        /// <summary>
        /// Highest position written so far (or the count given for reading).
        /// </summary>
        public int Length { get; private set; }
        public int Position
        {
            get => _position;
            set
            {
                _position = value;
                if (_position > Length) Length = _position;
            }
        }
        public void WriteByte(int value)
        {
            _buffer[_position] = (byte)value;
            Position = _position + 1;
        }
        public int ReadByte()
        {
            if (_position >= Length) throw new System.IO.EndOfStreamException();
            return _buffer[_position++];
        }
        public void Write(byte[] data, int offset, int count)
        {
            Array.Copy(data, offset, _buffer, _position, count);
            Position = _position + count;
        }
        public byte[] ReadBytes(int count)
        {
            if (_position + count > Length) throw new System.IO.EndOfStreamException();
            var data = new byte[count];
            Array.Copy(_buffer, _position, data, 0, count);
            _position += count;
            return data;
        }
        public void Write(int value)
        {
            WriteByte(value >> 24);
            WriteByte(value >> 16);
            WriteByte(value >> 8);
            WriteByte(value);
        }
        public int ReadInt32()
        {
            return (ReadByte() << 24) | (ReadByte() << 16) | (ReadByte() << 8) | ReadByte();
        }
        public void Write(long value)
        {
            Write((int)(value >> 32));
            Write((int)value);
        }
        public long ReadInt64()
        {
            long hi = (uint)ReadInt32();
            long lo = (uint)ReadInt32();
            return (hi << 32) | lo;
        }
        public void Write(string? text)
        {
            if (text == null)
            {
                Write(-1);
                return;
            }
            var data = Encoding.UTF8.GetBytes(text);
            Write(data.Length);
            Write(data, 0, data.Length);
        }
        public string? ReadString()
        {
            var len = ReadInt32();
            if (len < 0) return null;
            return Encoding.UTF8.GetString(ReadBytes(len));
        }
        /// <summary>
        /// The bytes from 0 to Length.
        /// </summary>
        public byte[] ToArray()
        {
            var data = new byte[Length];
            Array.Copy(_buffer, data, Length);
            return data;
        }
    }
}
