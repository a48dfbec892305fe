/*
 * Extension methods that read and write integers, strings and byte blocks on a Stream. Integers go
 * through BitConverter in the machine's byte order, so each read_* call matches the write overload
 * of the same type on the same platform. Strings end with a zero byte when headerlength is 0, or
 * carry a 1-, 2- or 4-byte length prefix, and write(text, encoding, headerlength) round-trips with
 * read_string given the same headerlength. ReadExactly underlies every fixed-size read and returns
 * false instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace g
{
	/// <summary>
	/// IO 相关的的 x api
	/// </summary>
	public static class xapi_io_ext
	{
		#region Stream.read

		/// <summary>
		/// 需要确保读取，直到 buffer 用完时，才返回 true，否则就是返回 false,包含各种异常
		/// </summary>
		public static bool ReadFully(this Stream s, byte[] buffer)
		{
			return ReadExactly(s, buffer, 0, buffer.Length);
		}

		public static bool ReadExactly(this Stream s, byte[] buffer, int offset, int count)
		{
			try
			{
				int readed = 0;
				// Stream.Read may return fewer bytes than asked, so the loop keeps reading into
				// the remaining part of the range.
				while (readed < count)
				{
					var c = s.Read(buffer, offset + readed, count - readed);
					// A zero return means the stream ended before count bytes arrived.
					if (c == 0) return false;
					readed += c;
				}
				return true;
			}
			catch
			{
				// Every exception becomes false, so a caller cannot tell an I/O error from a short
				// stream.
				return false;
			}
		}

		public static short read_int16(this Stream s)
		{
			var b = new byte[2];
			// The result of ReadFully is not checked: if only the byte 0x05 is left, b is {0x05,
			// 0x00} and the value is 5 on a little-endian machine.
			ReadFully(s, b);
			return BitConverter.ToInt16(b, 0);
		}

		public static ushort read_uint16(this Stream s)
		{
			var b = new byte[2];
			ReadFully(s, b);
			return BitConverter.ToUInt16(b, 0);
		}

		public static int read_int32(this Stream s)
		{
			var b = new byte[4];
			ReadFully(s, b);
			return BitConverter.ToInt32(b, 0);
		}

		public static uint read_uint32(this Stream s)
		{
			var b = new byte[4];
			ReadFully(s, b);
			return BitConverter.ToUInt32(b, 0);
		}

		public static long read_int64(this Stream s)
		{
			var b = new byte[8];
			ReadFully(s, b);
			return BitConverter.ToInt64(b, 0);
		}

		public static ulong read_uint64(this Stream s)
		{
			var b = new byte[8];
			ReadFully(s, b);
			return BitConverter.ToUInt64(b, 0);
		}

		public static string read_string(this Stream s, Encoding encoding, int headerlength)
		{
			int len;
			byte[] b;

			if (headerlength == 0)
			{
				using (var ms = new MemoryStream())
				{
					while (true)
					{
						int c = s.ReadByte();
						// The terminating zero byte is consumed but not returned, and an empty
						// stream gives an empty string rather than null.
						if (c == -1 || c == '\0')
						{
							break;
						}
						ms.WriteByte((byte)c);
					}
					var buf = ms.GetBuffer();
					// GetBuffer can be longer than the data, so the length bounds the decode.
					return encoding.GetString(buf, 0, (int)ms.Length);
				}
			}
			else
			{
				switch (headerlength)
				{
					case 1:
						len = s.ReadByte();
						// Only the 1-byte header reports a missing header as null; the 2- and
						// 4-byte reads give 0 at end of stream, which returns an empty string.
						if (len == -1) return null;
						break;

					case 2:
						len = s.read_uint16();
						break;

					case 4:
						// A negative prefix makes the array allocation below throw.
						len = s.read_int32();
						break;

					default:
						throw new ArgumentOutOfRangeException("headerlength");
				}

				if (len == 0) return string.Empty;
				b = new byte[len];
				// A body shorter than the prefix says gives null.
				if (!ReadFully(s, b)) return null;
				return encoding.GetString(b);
			}
		}

		public static string read_line(this Stream s)
		{
			return s.read_line(Encoding.UTF8, 4096);
		}

		public static string read_line(this Stream s, Encoding encoding) => s.read_line(encoding, 4096);

		public static string read_line(this Stream s, Encoding encoding, int buffersize)
		{
			var buffer = new byte[buffersize];
			int index = 0;
			// A line is capped at buffersize bytes; for a longer line the first buffersize bytes
			// are returned and the rest stays in the stream for the next call.
			while (index < buffer.Length)
			{
				int c = s.ReadByte();
				if (c == -1)
				{
					// Null only when the stream ends before any byte; a last line without a line
					// break is still returned.
					if (index == 0) return null;
					break;
				}

				if (c == '\n')
				{
					break;
				}
				else if (c == '\r')
				{
					// "\r\n" and a "\r" at end of stream end the line; a "\r" followed by another
					// byte keeps both, so "a\rb\n" reads as "a\rb".
					c = s.ReadByte();

					if (c == -1 || c == '\n')
					{
						break;
					}
					// The "\r" is dropped when no room is left for both it and the byte after it.
					if (index + 1 < buffer.Length)
					{
						buffer[index++] = (byte)'\r';
					}
				}

				buffer[index++] = (byte)c;
			}

			return encoding.GetString(buffer, 0, index);
		}

		/// <summary>
		/// 把多少个字节的数据从流中读取出来，写入另一个流中。不需要考虑长度。如果当前流中的数据不足指定的 count，就返回 false
		/// </summary>
		/// <param name="s">当前流</param>
		/// <param name="d">目标流</param>
		/// <param name="count">要读取的字节数</param>
		/// <param name="buffer">传入用于缓冲的 buffer。如果为 null，函数内将使用默认的 4KB 缓冲</param>
		public static bool CopyBlocksTo(this Stream s, Stream d, int count, byte[] buffer)
		{
			if (buffer == null)
			{
				buffer = new byte[4096];
			}

			int readed = 0;
			while (readed < count)
			{
				// With count 10000 and a 4096-byte buffer the chunks are 4096, 4096 and 1808.
				int len = Math.Min(count - readed, buffer.Length);
				// On failure the chunks already read stay written to d.
				if (!ReadExactly(s, buffer, 0, len)) return false;
				d.Write(buffer, 0, len);
				readed += len;
			}

			return true;
		}

		#endregion Stream.read

		#region Stream.write

		public static void write(this Stream s, byte[] buffer)
		{
			s.Write(buffer, 0, buffer.Length);
		}

		public static void write(this Stream s, string text)
		{
			s.write(text, Encoding.UTF8);
		}

		public static void write(this Stream s, string text, Encoding encoding)
		{
			var b = encoding.GetBytes(text);
			s.Write(b, 0, b.Length);
		}

		public static void write(this Stream s, short val)
		{
			var b = BitConverter.GetBytes(val);
			s.Write(b, 0, b.Length);
		}

		public static void write(this Stream s, ushort val)
		{
			var b = BitConverter.GetBytes(val);
			s.Write(b, 0, b.Length);
		}

		public static void write(this Stream s, int val)
		{
			var b = BitConverter.GetBytes(val);
			s.Write(b, 0, b.Length);
		}

		public static void write(this Stream s, uint val)
		{
			var b = BitConverter.GetBytes(val);
			s.Write(b, 0, b.Length);
		}

		public static void write(this Stream s, long val)
		{
			var b = BitConverter.GetBytes(val);
			s.Write(b, 0, b.Length);
		}

		public static void write(this Stream s, ulong val)
		{
			var b = BitConverter.GetBytes(val);
			s.Write(b, 0, b.Length);
		}

		public static void write(this Stream s, MemoryStream ms)
		{
			ms.WriteTo(s);
		}

		public static void write(this Stream s, string text, Encoding encoding, int headerlength)
		{
			var b = encoding.GetBytes(text);

			switch (headerlength)
			{
				case 0:
					break;

				case 1:
					// A prefix must hold the byte length: a 1-byte prefix allows at most 255
					// bytes, a 2-byte prefix 65535.
					if (b.Length > 0xff) throw new ArgumentOutOfRangeException("text");
					s.WriteByte((byte)b.Length);
					break;

				case 2:
					if (b.Length > 0xffff) throw new ArgumentOutOfRangeException("text");
					s.write((ushort)b.Length);
					break;

				case 4:
					s.write(b.Length);
					break;

				default:
					throw new ArgumentOutOfRangeException("headerlength");
			}

			s.Write(b, 0, b.Length);
			// read_string with header 0 stops at the first zero byte, so text written this way
			// must not encode to one.
			if (headerlength == 0)
			{
				s.WriteByte(0);
			}
		}

		#endregion Stream.write

		public static string ToText(this MemoryStream ms) => ms.ToText(Encoding.UTF8);

		public static string ToText(this MemoryStream ms, Encoding encoding) => encoding.GetString(ms.GetBuffer(), 0, (int)ms.Length);
	}
}
