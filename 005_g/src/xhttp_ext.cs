/*
 * Extension methods for HttpWebRequest and HttpWebResponse. One is a blocking GetResponse with a
 * timeout in seconds. The others read a response body into a string, a file or any stream, with
 * optional progress reports. xhttp uses the string reader for its text results.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace g
{
    static class xhttp_ext
    {
        // for HttpWebRequest
        // var webres = req.GetResponse(5);
        public static HttpWebResponse GetResponse(this HttpWebRequest req, int second_timeout)
        {
            HttpWebResponse res = null;
            bool finish = false;

            IAsyncResult rst = req.BeginGetResponse((iar) =>
            {
                var req2 = iar.AsyncState as HttpWebRequest;
                try
                {
                    res = req2.EndGetResponse(iar) as HttpWebResponse;
                }
                catch (WebException ex)
                {
                    if (ex.Status == WebExceptionStatus.RequestCanceled)
                    {
                    }
                    else if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        res = ex.Response as HttpWebResponse;
                    }
                }

                finish = true;
            }, req);

            // Despite its name, timeout is true when the request finished in time and false when
            // the wait ran out.
            bool timeout = rst.AsyncWaitHandle.WaitOne(second_timeout * 1000);//等待 second_timeout 秒，如果req.Abort()需要抛出一个System.Net.WebException
            if (timeout)
            {
                // The wait handle can signal before the callback has assigned res, so this spins
                // until the callback sets finish.
                while (!finish) { Thread.MemoryBarrier(); }
                return res;
            }
            else
            {
                req.Abort();
                return res;
            }
        }

        // read res to string
        // var str = res.read_response();
        public static string read_response(this HttpWebResponse res)
        {
            using (var s = res.GetResponseStream())
            using (var sr = new StreamReader(s))
            {
                return sr.ReadToEnd();
            }
        }

        // read res to file
        public static bool read_response(this HttpWebResponse res, string path, xapi.progress_total_delegate progress = null)
        {
            using (var ss = File.Create(path))
            {
                return res.read_response(ss, progress);
            }
        }

        /// <summary>
        /// Returns false when the stream ends before Content-Length bytes arrive. progress receives
        /// the bytes so far and the total, with -1 as the total when it is unknown. A 10000-byte
        /// body arrives in reads of 4096, 4096 and 1808.
        /// </summary>
        public static bool read_response(this HttpWebResponse res, Stream s, xapi.progress_total_delegate progress = null)
        {
            using (var ss = res.GetResponseStream())
            {
                // Content-Length of -1 makes length negative, so the loop reads until the stream ends.
                int pos = 0, length = (int)res.ContentLength;
                byte[] buffer = new byte[4096];
                while (length < 0 || pos < length)
                {
                    int once = ss.Read(buffer, 0, length < 0 ? 4096 : Math.Min(4096, length - pos));
                    if (once == 0) break;
                    s.Write(buffer, 0, once);
                    pos += once;

                    if (progress != null) progress(pos, length);
                }

                return length < 0 || pos == length;
            }
        }
    }
}
