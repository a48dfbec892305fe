/*
 * Builds a multipart/form-data body in memory. Each add or addfile call appends one part,
 * delimited by a boundary made from a fresh uuid. The first read of body writes the closing
 * delimiter, keeps the bytes and releases the stream. After that, add and addfile throw
 * InvalidOperationException. contenttype carries the boundary the server needs to split the parts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace g
{
    public class xhttpformdata
    {
        public string contenttype { get; }
        public byte[] body
        {
            get
            {
                if (!_end) build();

                return _content;
            }
        }

        public xhttpformdata()
        {
            _boundary = "----" + xapi.uuid();
            // The boundary must appear in this header exactly as it is written between parts, so
            // both use _boundary.
            contenttype = "multipart/form-data; boundary=" + _boundary;

            _stream = new MemoryStream();
        }

        public void add(string name, object value)
        {
            // Once build has run, _stream is null and no more parts can be written.
            if (_end) throw new InvalidOperationException();

            var bdr = new StringBuilder();
            bdr.Append(string.Format("--{0}\r\n", _boundary));
            bdr.Append(string.Format("Content-Disposition: form-data; name=\"{0}\"\r\n", name));
            bdr.Append("\r\n");
            // Values are written as-is in the part's encoding, so the server sees the actual text.
            bdr.Append(string.Format("{0}\r\n", value.ToString()));
            _stream.write(bdr.ToString(), _encoding);
        }

        public void addfile(string name, string filename, string dataname = null)
        {
            if (_end) throw new InvalidOperationException();

            // Without dataname, the file name without its folder is sent, so "dir\a.png" is sent
            // as "a.png".
            dataname = dataname ?? Path.GetFileName(filename);
            string mimetype = getmimetype(filename);

            var bdr = new StringBuilder();
            bdr.Append(string.Format("--{0}\r\n", _boundary));
            bdr.Append(string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n", name, dataname));
            bdr.Append(string.Format("Content-Type: {0}\r\n", mimetype));
            bdr.Append("\r\n");

            _stream.write(bdr.ToString(), _encoding);

            // File bytes are copied raw, with no text encoding, and then closed with CRLF.
            using (var fs = File.OpenRead(filename))
            {
                fs.CopyTo(_stream);
            }

            _stream.write("\r\n");
        }

        string getmimetype(string filename)
        {
            // https://support.microsoft.com/en-us/kb/306245
            string defmimetype = "application/octet-stream";

            // The extension is lowercased before lookup, so ".PNG" is looked up as ".png".
            string ext = Path.GetExtension(filename).ToLower();
            Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ext);
            // A missing key, a missing "Content Type" value, or no extension at all gives
            // application/octet-stream.
            if (k != null)
            {
                object o = k.GetValue("Content Type");
                if (o != null)
                    return o.ToString();
            }

            return defmimetype;
        }

        void build()
        {
            // The closing delimiter "--boundary--" ends the body and is not followed by CRLF.
            _stream.write(string.Format("--{0}--", _boundary));
            _content = _stream.ToArray();

            _stream.Close();
            _stream.Dispose();
            _stream = null;

            // After this, body returns the stored bytes on every read.
            _end = true;
        }

        string _boundary = null;
        Encoding _encoding = Encoding.UTF8;

        MemoryStream _stream = null;
        byte[] _content = null;
        bool _end = false;
    }
}
