/*
 * Compresses and inflates raw DEFLATE data with DeflateStream between memory streams, byte arrays,
 * streams and files; fclient's read_body_file uses the file-to-file undeflate for replies marked
 * deflate1.
 */
using System.IO.Compression;
using g;

namespace Jalmevik.FWS;

public static class fencodings
{
    public static void deflate_ms(MemoryStream msin, MemoryStream msout)
    {
        msin.Position = 0;
        msout.SetLength(0);
        // leaveOpen keeps msout usable after the DeflateStream is disposed, and that disposal
        // flushes the last compressed block into msout.
        using (Stream cStream = new DeflateStream(msout, CompressionMode.Compress, true))
            msin.CopyTo(cStream);
    }

    /// <summary>
    /// Compresses a file into another file. An existing output file is truncated before
    /// writing.
    /// </summary>
    public static void deflate(string filein, string fileout)
    {
        using (Stream fs1 = File.OpenRead(filein))
        using (Stream fs2 = File.Create(fileout))
        using (Stream cs = new DeflateStream(fs2, CompressionMode.Compress, true))
            fs1.CopyTo(cs);
    }

    public static byte[] undeflate(byte[] array, int offset, int count)
    {
        using var ms = new MemoryStream(array, offset, count);
        return undeflate(ms);
    }

    public static byte[] undeflate(MemoryStream msin)
    {
        using MemoryStream target_stream = new();
        msin.Position = 0;
        // Without leaveOpen, disposing the DeflateStream also disposes msin.
        using (Stream source_stream = new DeflateStream(msin, CompressionMode.Decompress))
            source_stream.CopyTo(target_stream);
        return target_stream.ToArray();
    }

    public static void undeflate(Stream sin, Stream sout)
    {
        using Stream ds = new DeflateStream(sin, CompressionMode.Decompress);
        ds.CopyTo(sout);
    }

    public static void undeflate(string filein, string fileout)
    {
        using (Stream fs1 = File.OpenRead(filein))
        using (Stream fs2 = File.Create(fileout))
        using (Stream cs = new DeflateStream(fs1, CompressionMode.Decompress, true))
            cs.CopyTo(fs2);
    }
}
