/*
 * Stateless helpers for string tests and slicing, conversions that accept null and DBNull, MD5 and
 * base64/base64url encoding, random ids, environment switches, Unix time, and queries about files,
 * the host and the network. md5 and md5_file share to_hex, so both give 32 lowercase hex
 * characters. The network members read the machine's state on every call and keep nothing.
 * xapi_ext gives IsNumber an extension-method form that forwards to xapi.IsNumber.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace g
{
    /// <summary>
    /// 常用的 x api：字符串、对象、文件和网络的小工具。也以 ApiHelper 的名字使用。
    /// </summary>
    public static class xapi
    {
        /// <summary>
        /// 进度回调：已完成的字节数和总字节数
        /// </summary>
        public delegate void progress_total_delegate(int pos, int total);

        #region string

        /// <summary>
        /// 数字文本，可带正负号和小数点，如 "12"、"-1.250"；空串、空白、千分位都不算
        /// </summary>
        public static bool IsNumber(string text)
        {
            // Only a leading sign and a decimal point are allowed, under invariant culture, so
            // "-1.250" passes while "1,000", " 12", "1e3" and "" fail.
            return decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// 能按当前区域设置解析为日期时间
        /// </summary>
        public static bool IsDateTime(this string text)
        {
            // This parses with the current culture, so the same text can pass on one machine and
            // fail on another.
            return DateTime.TryParse(text, out _);
        }

        /// <summary>
        /// 不为 null 也不为空串
        /// </summary>
        public static bool valid(this string text)
        {
            return !string.IsNullOrEmpty(text);
        }

        /// <summary>
        /// text 为空时返回 defval
        /// </summary>
        public static string empty(string text, string defval)
        {
            return string.IsNullOrEmpty(text) ? defval : text;
        }

        /// <summary>
        /// 左边 length 个字符，不足时返回全部；null 返回 null
        /// </summary>
        public static string left(string text, int length)
        {
            // A negative length reaches Substring, which throws ArgumentOutOfRangeException.
            if (text == null || text.Length <= length) return text;
            return text.Substring(0, length);
        }

        /// <summary>
        /// 右边 length 个字符，不足时返回全部；null 返回空串
        /// </summary>
        public static string right(this string text, int length)
        {
            if (text == null) return string.Empty;
            if (text.Length <= length) return text;
            // For example, right("abcdef", 2) starts at index 4 and gives "ef".
            return text.Substring(text.Length - length);
        }

        /// <summary>
        /// 把换行、回车、制表符转义，使文本成为一行
        /// </summary>
        public static string encode_single_line(string text) => Jalmevik.SingleLineText.encode_single_line_string(text);

        #endregion

        #region object

        /// <summary>
        /// 转为 bool：bool 原样；"true/yes/y/1" 为 true，"false/no/n/0" 为 false（不分大小写）；其它为 defval
        /// </summary>
        public static bool sbool(object value, bool defval = false)
        {
            if (value == null || value is DBNull) return defval;
            if (value is bool b) return b;
            // The text is trimmed and lowercased before matching, so " YES " gives true and "2"
            // gives defval.
            string s = value.ToString().Trim().ToLower();
            if (s == "true" || s == "yes" || s == "y" || s == "1") return true;
            if (s == "false" || s == "no" || s == "n" || s == "0") return false;
            return defval;
        }

        /// <summary>
        /// 转为字符串，null 和 DBNull 为空串
        /// </summary>
        public static string cstr(this object value)
        {
            if (value == null || value is DBNull) return string.Empty;
            return value.ToString();
        }

        /// <summary>
        /// 转为字符串，null 和 DBNull 为 null
        /// </summary>
        public static string as_string(this object value)
        {
            if (value == null || value is DBNull) return null;
            return value.ToString();
        }

        /// <summary>
        /// 转为 int，null 和 DBNull 为 0
        /// </summary>
        public static int as_int32(this object value)
        {
            if (value == null || value is DBNull) return 0;
            // Convert.ToInt32 rounds doubles to the nearest even integer (2.5 gives 2) and parses
            // strings such as "12", while "abc" throws FormatException.
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// 转为 T，null 和 DBNull 为 default(T)
        /// </summary>
        public static T convert<T>(this object value)
        {
            if (value == null || value is DBNull) return default(T);
            // A value that is already a T is returned as is, so Convert.ChangeType, which needs
            // IConvertible, runs only when a conversion is actually needed.
            if (value is T t) return t;
            return (T)Convert.ChangeType(value, typeof(T));
        }

        #endregion

        #region encode

        /// <summary>
        /// UTF-8 文本的 MD5，32 位小写十六进制
        /// </summary>
        public static string md5(string text)
        {
            return to_hex(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// 文件内容的 MD5，32 位小写十六进制
        /// </summary>
        public static string md5_file(string path)
        {
            using (var fs = File.OpenRead(path))
            {
                // MD5.HashData reads the stream to its end.
                return to_hex(MD5.HashData(fs));
            }
        }

        static string to_hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            // The "x2" format gives two lowercase digits per byte, so a 16-byte MD5 becomes 32
            // characters.
            foreach (var b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// base64 文本解为 UTF-8 字符串
        /// </summary>
        public static string base64_decode(string text)
        {
            // Text that is not valid base64 throws FormatException.
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }

        /// <summary>
        /// base64url：'+' 换 '-'，'/' 换 '_'，去掉末尾的 '='
        /// </summary>
        public static string base64url_encode(byte[] bytes)
        {
            // For example, the bytes FB FF give "+/8=" in base64, which becomes "-_8".
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] base64url_decode(string text)
        {
            string s = text.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length mod 4, so "-_8" (length 3) becomes "+/8=". A
            // remainder of 1 can never be valid, and FromBase64String throws.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }

        #endregion

        #region id, time

        /// <summary>
        /// 新的 guid 文本，如 "3f2504e0-4f89-11d3-9a0c-0305e82c3301"
        /// </summary>
        public static string uuid()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// 32 个随机的十六进制字符
        /// </summary>
        public static string nonce()
        {
            // The "N" format drops the hyphens from the 36-character form.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 环境变量 name 的开关值："1"、"true"、"yes" 为真，其他为假，未设置时为 def
        /// </summary>
        public static bool envbool(string name, bool def)
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (value == null) return def;
            // Only an unset variable gives def. A value that is set but unrecognised, such as "on"
            // or "", gives false.
            value = value.Trim().ToLower();
            return value == "1" || value == "true" || value == "yes";
        }

        /// <summary>
        /// 从 1970-01-01 UTC 起的秒数；Local 或 Unspecified 的时间按本地时间换算
        /// </summary>
        public static long unixtime(DateTime time)
        {
            // The DateTimeOffset constructor applies the local offset to Local and Unspecified
            // times and a zero offset to Utc times.
            return new DateTimeOffset(time).ToUnixTimeSeconds();
        }

        #endregion

        #region file, machine, net

        /// <summary>
        /// 文件存在时删除
        /// </summary>
        public static void del(string path)
        {
            // A path naming a directory fails File.Exists, so nothing is deleted.
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// 本机名
        /// </summary>
        public static string hostname() => Dns.GetHostName();

        /// <summary>
        /// This property calls Dns.GetHostName again on every read.
        /// </summary>
        public static string host_name => hostname();

        /// <summary>
        /// 第一块已启用、非回环网卡的 MAC，如 "00-11-22-33-44-55"；没有时为空串
        /// </summary>
        public static string mac_addr
        {
            get
            {
                // "First" means first in the order GetAllNetworkInterfaces returns. Interfaces
                // with an empty physical address are skipped.
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.GetPhysicalAddress().GetAddressBytes().Length > 0);
                if (nic == null) return string.Empty;
                // The "X2" format gives uppercase pairs, so the bytes 0, 17, 34 start as
                // "00-11-22".
                return string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            }
        }

        /// <summary>
        /// 在 timeout 秒内连接 host:port，成功返回 true；超时或连接失败返回 false，超时会关闭 socket
        /// </summary>
        public static bool Connect(Socket socket, string host, int port, int timeout)
        {
            try
            {
                IAsyncResult ar = socket.BeginConnect(host, port, null, null);
                // timeout is in seconds and is converted to milliseconds. A value of 0 only checks
                // whether the connect has already finished. A negative value gives a wait time
                // below -1, which WaitOne rejects with ArgumentOutOfRangeException.
                if (!ar.AsyncWaitHandle.WaitOne(timeout * 1000))
                {
                    // After a timeout the socket is closed, so the caller needs a new socket to
                    // try again.
                    socket.Close();
                    return false;
                }
                // EndConnect rethrows a failed connect as SocketException, which is caught below.
                // Other exception types are not caught and reach the caller.
                socket.EndConnect(ar);
                return socket.Connected;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        #endregion
    }

    /// <summary>
    /// xapi 中以 using static 直接调用的方法，其扩展方法的写法放在这里
    /// </summary>
    public static class xapi_ext
    {
        /// <summary>
        /// Lets IsNumber be called as text.IsNumber().
        /// </summary>
        public static bool IsNumber(this string text) => xapi.IsNumber(text);
    }
}
