/*
 * Declares the exception that fclient raises inside its request loop to ask for either a retry or
 * a stop, plus extension methods that read and write HTTP text with Encoding.Default.
 */
using System;
using System.IO;
using System.Text;
using g;

namespace Jalmevik.FWS;

class xobj
{
    public System.Net.Sockets.Socket Socket { get; set; }
    public MemoryStream BufferStream { get; } = new MemoryStream();
}

internal class fc_inner_ex : Exception
{
    public bool need_retry { get; private set; }

    /// <summary>
    /// The parameterless constructor leaves need_retry false.
    /// </summary>
    public fc_inner_ex()
    {
    }

    public fc_inner_ex(string message, bool needRetry = true) : base(message) 
    {
        need_retry = needRetry;
    }
}

internal static class xhttpx
{
    public static string? read_http(this System.Net.Sockets.NetworkStream s) 
    {
        return g.xapi_io_ext.read_line(s, System.Text.Encoding.Default); 
    }

    public static void write_http(this MemoryStream ms, string text) 
    {
        g.xapi_io_ext.write(ms, text, System.Text.Encoding.Default); 
    }

    /// <summary>
    /// The text passes through string.Format, so any literal brace in format has to be doubled.
    /// </summary>
    public static void write_http(this MemoryStream ms, string format, params object[] args) 
    {
        g.xapi_io_ext.write(ms, string.Format(format, args), System.Text.Encoding.Default); 
    }

    /// <summary>
    /// 这为调试所用
    /// </summary>
    public static void save_memory_stream_to_file(string path, MemoryStream ms)
    {
        // Only the first ms.Length bytes of the backing buffer hold data, so the write stops
        // there.
        using (FileStream fs = File.Create(path))
        {
            fs.Write(ms.GetBuffer(), 0, (int)ms.Length);
        }
    }
}
