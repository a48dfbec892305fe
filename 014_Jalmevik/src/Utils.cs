/*
 * Shared runtime pieces: exception types for different severities, and NoName path, encoding, MD5
 * and reversible byte-scramble helpers. SingleLineText escapes text onto one line. SessionInfo
 * holds the logged-in user's session as static state. Load decrypts a session file with
 * SecretStore under ForestApp.DevID, and Save(JsonDictionary) encrypts and writes it back after
 * Update has refreshed the properties. IsAuth re-checks the stored credentials with the server and
 * caches the window configuration and the permission list that CheckPur reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using g;

namespace Jalmevik
{
    public class ForestException : Exception
    {
        public ForestException()
        {
        }

        public ForestException(string message) : base(message)
        {
        }
        public ForestException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
    public class ServerWarningException : Exception
    {
        public ServerWarningException()
        {
        }

        public ServerWarningException(string message) : base(message)
        {
        }
    }
    public class WarningException : Exception
    {
        public WarningException()
        {
        }

        public WarningException(string message) : base(message)
        {
        }
    }
    public class FatalException : Exception
    {
        /// <summary>
        /// A free tag for whoever throws; neither constructor sets it.
        /// </summary>
        public string Type { get; set; }
        public FatalException()
        {
        }

        public FatalException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Static helpers; the executable path is read once at type initialization, and values derived
    /// from it are cached in the fields below on first use.
    /// </summary>
    public class NoName
    {
        static string _MMFN = Process.GetCurrentProcess().MainModule.FileName;
        static string _ApplicationPath = null;
        static string _ModuleFileName = null;
        static string _ModuleModitime = null;

        /// <summary>
        /// 应用程序的完整路径（包括文件名），例如：E:/Test/MyApplication.exe。
        /// </summary>        
        public static string ApplicationFullPath
        {
            get
            {
                return _MMFN;
            }
        }

        /// <summary>
        /// 应用程序所在目录。
        /// </summary>        
        public static string ApplicationPath
        {
            get
            {
                if (_ApplicationPath == null)
                {
                    _ApplicationPath = Path.GetDirectoryName(_MMFN);
                    // Drops the six-character file:\ prefix when the directory comes back in that
                    // form.
                    if (_ApplicationPath.StartsWith(@"file:\"))
                    {
                        _ApplicationPath = _ApplicationPath.Substring(6);
                    }
                }
                return _ApplicationPath;
            }
            set
            {
                // Only this exact string is accepted; any other value is ignored and the cached
                // directory stays.
                if (value == @"D:\Jalmevik\Touch\")
                {
                    _ApplicationPath = value;
                }
            }
        }

        public static string ModuleFileName
        {
            get
            {
                if (_ModuleFileName == null)
                {
                    _ModuleFileName = Path.GetFileNameWithoutExtension(_MMFN);
                }
                return _ModuleFileName;
            }
        }

        public static string ModuleModitime
        {
            get
            {
                if (_ModuleModitime == null)
                {
                    // The bare file name is resolved against the current working directory, not
                    // ApplicationPath; for a missing file FileInfo reports a placeholder time
                    // instead of throwing.
                    _ModuleModitime = (new FileInfo(ModuleFileName + ".exe").LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                return _ModuleModitime;
            }
        }

        public static string GetStorageCardPath()
        {
            return ApplicationPath;
        }

        public static string GetQuoteID(string text)
        {
            // Takes the text from position 1 up to the first ], so "[A01]Name" gives A01; text
            // with no [ comes back unchanged.
            if (text.IndexOf('[') != -1)
                return text.Substring(1, text.IndexOf(']') - 1);
            else return text;
        }

        /// <summary>
        /// 写进程跟踪信息。
        /// </summary>
        /// <param name="format">格式字符串。</param>
        /// <param name="args">格式参数（参照 System.String.Format ）。</param>
        public static void DebugPrint(string format, params object[] args)
        {
            // Debug.Write is compiled in only when DEBUG is defined, but string.Format still runs
            // and throws on a bad format.
            Debug.Write(string.Format(format, args));
        }

        /// <summary>
        /// 根据BOM判断文本文件的编码，无BOM时检查是否为UTF-8。
        /// </summary>
        /// <param name="filename">文本文件的路径和文件名。</param>
        /// <returns></returns>
        public static Encoding GetType(string filename) //读BOM
        {
            // BOM detection runs first; only when it yields Encoding.Default is the whole file
            // read again and scanned for valid UTF-8.
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            Encoding r = GetType(fs);
            fs.Close();
            if (r == Encoding.Default)
            {
                if (IsUTF8Byte(filename))
                    r = Encoding.UTF8;
            }
            return r;
        }
        public static Encoding GetType(FileStream fs) //读BOM
        {
            // Closing the reader also closes fs, so the stream cannot be read afterwards.
            BinaryReader r = new BinaryReader(fs, Encoding.Default);
            byte[] ss = r.ReadBytes(3);
            r.Close();
            // Files shorter than three bytes count as Default, even one holding a two-byte BOM.
            if (ss.Length < 3)
                return Encoding.Default;
            // No BOM handled here starts below 0xEF, so such files end the check early.
            if (ss[0] < 0xEF)
            {
                return Encoding.Default;
            }
            else if (ss[0] == 0xEF && ss[1] == 0xBB && ss[2] == 0xBF)  //带BOM
            {
                return Encoding.UTF8;
            }
            else if (ss[0] == 0xFE && ss[1] == 0xFF)  //带BOM
            {
                return Encoding.BigEndianUnicode; //Unicode Big Endian
            }
            else if (ss[0] == 0xFF && ss[1] == 0xFE)   //带BOM
            {
                return Encoding.Unicode;
            }
            else
            {
                return Encoding.Default;
            }
        }
        #region 检查文本文件的编码格式
        /// <summary>
        /// Counts the leading 1 bits of each lead byte to learn how many continuation bytes follow,
        /// then requires each of those to have its top bit set. An empty file counts as UTF-8.
        /// </summary>
        public static bool IsUTF8Byte(string filename)
        {
            byte[] data = File.ReadAllBytes(filename); //以二进制读取
            int charByteCounter = 1;//计算这个字节是几个字节组成的 编码
            byte curByte;
            for (int i = 0; i < data.Length; i++)
            {
                curByte = data[i];
                if (charByteCounter == 1)
                {
                    if (curByte >= 0x80)
                    {
                        // 0xE4 is 11100100: two shifts still find the top bit set, so the counter
                        // reaches 3 and two continuation bytes are expected; a lone 0x80 leaves it
                        // at 1 and is rejected.
                        while (((curByte <<= 1) & 0x80) != 0)
                        { charByteCounter++; }
                        if (charByteCounter == 1 || charByteCounter > 6)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    if ((curByte & 0x80) == 0)
                    {
                        return false;
                    }
                    charByteCounter--;
                }
            }
            // A file that ends part-way through a multi-byte sequence is rejected.
            if (charByteCounter > 1)
            {
                return false;
            }
            return true;

        }
        #endregion



        public static string MD5EncodeString(string password)
        {
            // Hashes the UTF-16LE bytes of the text, not UTF-8, so the 32 lowercase hex digits
            // match only hashes made from the same encoding.
            byte[] result = Encoding.Unicode.GetBytes(password);
            MD5 md5 = new MD5CryptoServiceProvider();

            result = md5.ComputeHash(result);

            return BytesToHexString(result);
        }
        public static string BytesToHexString(byte[] bytes)
        {
            return BytesToHexString(bytes, 0, bytes.Length);
        }
        public static string BytesToHexString(byte[] bytes, int nstart, int ncount)
        {
            StringBuilder hexString = new StringBuilder();
            // Covers indexes nstart to nstart+ncount-1, two lowercase hex digits each.
            for (int i = nstart, n = nstart + ncount; i < n; i++)
            {
                hexString.Append(bytes[i].ToString("x2"));
            }
            return hexString.ToString();
        }

        /// <summary>
        /// 利用BYE加密算法对字符串进行加密。
        /// </summary>
        /// <param name="value">数，只有19960901才调用加密算法。</param>
        /// <param name="text">要加密的文本。</param>
        /// <returns></returns>
        public static byte[] BYEEncrypt(int value, string text)
        {
            // Any other value returns null without encrypting, as does empty text.
            if (value != 19960901) return null;
            if (text.Length == 0) return null;

            byte[] sour = Encoding.Default.GetBytes(text);
            // Layout: byte 0 holds the first scrambled byte, byte 1 is random with bit 3 set as a
            // marker, and byte 2 is the random key XOR 0xBD. Source bytes 1 onward go to 3 onward,
            // two places later.
            byte[] dest = new byte[sour.Length + 2];

            // GetInt32(0, 255) never returns 255; OR 8 sets the marker bit BYEDecrypt checks.
            dest[1] = (byte)(RandomNumberGenerator.GetInt32(0, 255) | 8);
            dest[2] = (byte)(RandomNumberGenerator.GetInt32(0, 255));

            for (int i = 0; i < sour.Length; i++)
            {
                byte bySour = sour[i];
                // Permutes the four 2-bit pairs: bits 3-2 to 7-6, 1-0 to 5-4, 7-6 to 3-2, 5-4 to
                // 1-0. 0x41 (01000001) becomes 0x14. Applying it twice restores the byte, so
                // BYEDecrypt repeats the same steps.
                byte byDest = (byte)(((bySour >> 2) & 3) << 6);
                byDest += (byte)((bySour & 3) << 4);
                byDest += (byte)(((bySour >> 6) & 3) << 2);
                byDest += (byte)((bySour >> 4) & 3);
                // dest[2] still holds the raw key here; the byte cast wraps, so key 3 at index 5
                // XORs with 254.
                byDest ^= (byte)(dest[2] - i);

                if (i == 0)
                {
                    dest[i] = byDest;
                }
                else
                {
                    dest[i + 2] = byDest;
                }

            }
            // The key is masked only after the loop, because the loop reads it unmasked.
            dest[2] ^= 0xBD;
            return dest;
        }

        /// <summary>
        /// 利用BYE解密算法对字符串进行解密。
        /// </summary>
        /// <param name="value">数，只有19960901才调用解密算法。</param>
        /// <param name="bytes">要解密的BYE格式编码。</param>
        /// <returns></returns>
        public static string BYEDecrypt(int value, byte[] bytes)
        {
            if (value != 19960901) return null;
            if (bytes.Length < 3) return null;
            // Input without the marker bit in byte 1 is rejected as not produced by BYEEncrypt.
            if ((bytes[1] & 8) != 8) return null;

            byte[] dest = new byte[bytes.Length - 2];
            byte nKey = (byte)(bytes[2] ^ 0xBD);

            for (int i = 0; i < bytes.Length; i++)
            {
                if (i == 1 || i == 2) continue;

                byte bySour = bytes[i];
                // Undoes the XOR before the permutation; index 0 used offset 0 and index i used i
                // - 2, its position in the source.
                bySour ^= (byte)(nKey - (((i == 0) ? 0 : (i - 2))));
                byte byDest = (byte)(((bySour >> 2) & 3) << 6);
                byDest += (byte)((bySour & 3) << 4);
                byDest += (byte)(((bySour >> 6) & 3) << 2);
                byDest += (byte)((bySour >> 4) & 3);
                if (i == 0)
                {
                    dest[i] = byDest;
                }
                else
                {
                    dest[i - 2] = byDest;
                }
            }

            return Encoding.Default.GetString(dest, 0, dest.Length);
        }

        /// <summary>
        /// 利用BYE加密算法对字符串进行加密。
        /// </summary>
        /// <param name="value">数，只有19960901才调用加密算法。</param>
        /// <param name="text">要加密的文本。</param>
        /// <returns></returns>
        public static string SetEncrypt(int value, string text)
        {
            // A null from BYEEncrypt makes Convert.ToBase64String throw ArgumentNullException.
            var encrypt = BYEEncrypt(value, text);
            var str = Convert.ToBase64String(encrypt);

            return str;
        }

        /// <summary>
        /// 利用BYE解密算法对字符串进行解密。
        /// </summary>
        /// <param name="value">数，只有19960901才调用解密算法。</param>
        /// <param name="text">要解密的BYE格式编码。</param>
        /// <returns></returns>
        public static string DecEncrypt(int value, string text)
        {
            // Text that is not valid base64 throws FormatException; a payload that is too short or
            // lacks the marker returns null.
            var startbit = Convert.FromBase64String(text);
            string temp = BYEDecrypt(19960901, startbit);

            return temp;
        }
    }

    public class SingleLineText
    {
        /// <summary>
        /// Backslashes are doubled first so the backslashes added for tab, CR and LF are not
        /// doubled again: a tab then a newline become the four characters \t\n.
        /// </summary>
        public static string encode_single_line_string(string text)
        {
            var sb = new System.Text.StringBuilder(text);
            sb.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
            return sb.ToString();
        }        
        public static string decode_single_line_string(string text)
        {
            // Read left to right, so an escaped backslash is not taken as the start of \n, \r or \t.
            return g.xjson.decode_string(text);
        }        
    }

    public static class SessionInfo
    {
        /// <summary>
        /// The last decrypted session as a dictionary; Logout edits and re-saves it, so Load must
        /// run first.
        /// </summary>
        public static JsonDictionary sInfo = null;
        /// <summary>
        /// Empty means the session lives in the personal file .SessionInfo; a path passed to Load
        /// is kept and later used by Save(JsonDictionary).
        /// </summary>
        public static string sFile = string.Empty;
        public static string access_token { get; private set; } = string.Empty;
        public static string appname { get; private set; } = string.Empty;
        public static string CorpID { get; private set; } = string.Empty;
        public static string CorpName { get; private set; } = string.Empty;
        public static string organ { get; private set; } = string.Empty;
        public static string organ_code { get; private set; } = string.Empty;
        public static string OrganName { get; private set; } = string.Empty;
        public static string posid { get; set; } = string.Empty;
        public static string LogID { get; private set; } = string.Empty;
        public static string LogName { get; private set; } = string.Empty;
        public static string LogPass { get; private set; } = string.Empty;
        public static string Mobile { get; private set; } = string.Empty;
        /// <summary>
        /// Logged in means only that a token is held; IsAuth is what checks it with the server.
        /// </summary>
        public static bool IsLogin { get => !string.IsNullOrEmpty(access_token); }
        public static JsonDictionary WindowSession { get; set; } = new JsonDictionary();
        public static object[] WindowConfig { get; set; }
        public static object[] operator_pur { get; set; }
        public static string SessionJson { get; set; }

        public static void Load(string __sFile = "")
        {
            string s = string.Empty;
            if (__sFile == string.Empty)
            {
                s = Utils.ReadPersonalFile(".SessionInfo");
            }
            else
            {
                sFile = __sFile;
                if(File.Exists(__sFile))
                    s = File.ReadAllText(__sFile);
            }
            if (s != null && s.Length > 0)
            {
                try
                {
                    // Decrypting with ForestApp.DevID fails for a corrupt file or one written
                    // under another DevID; either way the session becomes an empty dictionary
                    // instead of throwing.
                    s = SecretStore.v3decrypt(s,ForestApp.DevID);
                    sInfo = JsonHelper.to_object(s) as JsonDictionary;
                }
                catch
                {
                    sInfo = new JsonDictionary();
                    s = JsonHelper.to_string(sInfo);
                }
                
                // Gets the decrypted JSON, or "{}"-style text from the empty dictionary after a
                // failure, with the SessionInfo type.
                Utils.dic2obj(s, typeof(SessionInfo));
                SessionJson=s;
            }
            else
            {
                // No stored session: resetinfo clears every static string property.
                sInfo = new JsonDictionary();
                resetinfo();
            }
        }

        public static void Save()
        {
            // Writes the JsonHelper.stringify output to the personal file; unlike
            // Save(JsonDictionary) it does not pass through SecretStore and does not use sFile.
            var dic = Utils.obj2dic(typeof(SessionInfo));
            
            Utils.WritePersonalFile(".SessionInfo", JsonHelper.stringify(dic));
        }

        public static void Save(JsonDictionary rs)
        {
            // Updates the properties from rs before encrypting, so memory changes even if the
            // write then fails.
            SessionJson=JsonHelper.to_string(rs);
            var dir = string.Empty;
            string s = string.Empty;
            Update(rs);
            s = SecretStore.v3encrypt(JsonHelper.to_string(rs),ForestApp.DevID);
            if (sFile == string.Empty)
            {
                Utils.WritePersonalFile(".SessionInfo", s);
            }
            else
            {
                dir = new FileInfo(sFile).DirectoryName;
                // Creates the parent folder of a custom session path before writing.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(sFile, s, Encoding.UTF8);
            }
        }

        public static void Update(JsonDictionary dic)
        {
            // Keys are read as spelled here, such as corpid for CorpID and password for LogPass,
            // so saved dictionaries must use these names.
            access_token = dic.GetText("access_token");
            appname = dic.GetText("appname");
            CorpID = dic.GetText("corpid");
            CorpName = dic.GetString("CorpName");
            organ = dic.GetText("organ");
            OrganName = dic.GetText("organname");
            organ_code = dic.GetString("organ_code");
            LogID = dic.GetText("logid");
            LogName = dic.GetString("LogName");
            LogPass = dic.GetString("password");
            Mobile = dic.GetText("mobile");
        }

        public static void Logout()
        {
            // Only the token is dropped; the remaining fields are saved so the next Load still
            // knows the user, while resetinfo clears the properties in memory.
            sInfo.Remove("access_token");
            Save(sInfo);
            resetinfo();
        }

        private static void resetinfo()
        {
            // Reflection reaches private setters too, so posid and SessionJson are cleared along
            // with the rest; IsLogin, WindowSession and the arrays are not strings and are
            // skipped.
            var ps = typeof(SessionInfo).GetProperties(BindingFlags.Public | BindingFlags.Static);
            foreach(var p in ps)
            {
                if(p.PropertyType == typeof(string))
                {
                    p.SetValue(null,string.Empty);
                }
                else if(p.PropertyType == typeof(int))
                {
                    p.SetValue(null,0);
                }
            }
        }

        public static bool IsAuth()
        {
            JsonDictionary json = null;
            // The caller blocks up to 5 seconds on this event while the request runs on another
            // thread.
            AutoResetEvent signal = new(false);
            // The async lambda runs as async void: the thread ends at the first await, and the
            // rest, including Set, runs as a continuation.
            new Thread(async () =>{
                Thread.CurrentThread.IsBackground = true;
                JsonDictionary dic = new JsonDictionary{
                    ["corpid"] = CorpID,
                    ["organ"] = organ,
                    ["logid"] = LogID,
                    ["password"] = LogPass,
                    ["CorpName"]=CorpName
                };
                // Device details are added to the credentials before the authen request.
                ForestApp.filldevinfo(dic);
                try { json = await HttpClientHelper.req($"/{ForestApp.AppName}/user/authen", dic); }
                catch { }
                finally{
                    try{ signal?.Set();}
                    catch{}
                }
            }).Start();
            // A timeout counts as authorised and leaves WindowConfig and operator_pur as they
            // were.
            if(!signal.WaitOne(5000)) {
                return true;
            }
            signal.Close();
            signal = null;
            // A failed request, a caught exception or any ReturnCode other than OK clears
            // WindowConfig and returns false; operator_pur keeps its last value.
            if (json == null || json.GetText("ReturnCode") != "OK")
            {
                WindowConfig = null;
                return false;
            }
            
            // An as cast gives null when a field is missing or not an array.
            WindowConfig = json["window_config"] as object[];
            operator_pur = json["operator_pur"] as object[];
            return true;
        }

        public static bool CheckPur(string as_pur) 
        {
            // 验证是否不再拥有这个权限
            var memu =  operator_pur?.Where(row => (row as JsonDictionary).GetString("sub_name") == as_pur && (row as JsonDictionary).GetString("state") == "禁用" 
                && (row as JsonDictionary).GetString("operator") == LogID);
            // Returns false only when operator_pur holds an entry for as_pur and the current LogID
            // whose state is 禁用; with no list loaded, or no such entry, it returns true.
            if (memu != null && memu.Count()>0) 
                return false;
            return true;
        }
    }
}
