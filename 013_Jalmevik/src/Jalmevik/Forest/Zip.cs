/*
 * Wraps DeflateStream to compress a source stream, a UTF-8 string or a byte array into a target
 * stream, and to inflate one stream into another. Every DeflateStream is opened with leaveOpen
 * true, so callers keep ownership of the underlying streams and must close them.
 */
using System.IO;
using System.Text;
using System.IO.Compression;

namespace Jalmevik.Forest
{
	public class Zip
	{
		public static void DeflateCompress( Stream zip, Stream src )
		{
			using( var ds = new DeflateStream( zip, CompressionMode.Compress, true ) ) {
				byte[] buffer = new byte[ 1024 * 4 ];
				int read;
				while( (read = src.Read( buffer, 0, buffer.Length )) > 0 ) {
					ds.Write( buffer, 0, read );
				}
			}
		}
		
		public static void DeflateCompress( string text, Stream zip )
		{
			byte[] bytes = Encoding.UTF8.GetBytes( text );
			DeflateCompress( bytes, zip );
		}

		public static void DeflateCompress( byte[] buffer, Stream zip )
		{
			// Disposal at the end of the using block writes the final deflate block into zip.
			using( var ds = new DeflateStream( zip, CompressionMode.Compress, true ) ) {
				ds.Write( buffer, 0, buffer.Length );
			}
		}
		
		public static void DeflateDecompress( Stream zip, Stream dst )
		{
			using( var ds = new DeflateStream( zip, CompressionMode.Decompress, true ) ) {
				byte[] buffer = new byte[ 1024 * 4 ];
				int read;
				while( (read = ds.Read( buffer, 0, buffer.Length )) > 0 ) {
					dst.Write( buffer, 0, read );
				}
			}
		}
	}
}
