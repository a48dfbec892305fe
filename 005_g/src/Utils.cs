/*
 * Static helpers for building paths and creating their folders, reading and writing small UTF-8
 * files in the user's profile folder, signing a key/value set, and copying a type's public static
 * properties to and from a dictionary. WritePersonalFile and ReadPersonalFile resolve names
 * through the same personal_path, so a name written by one is found by the other. HashSign sorts
 * the entries, joins them into one string and hashes it through xapi.md5. obj2dic and dic2obj work
 * on the same public static properties, so a dictionary taken from a type can be written back to
 * it through its json.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace g
{
    public static class Utils
    {
        /// <summary>
        /// 把各段拼成本机的路径（'/' 和 '\' 都换成本机的分隔符），并建好它所在的目录。
        /// 以分隔符结尾的是目录本身，否则是文件，建它的上级目录。
        /// </summary>
        public static string EnsurePath(params string[] parts)
        {
            char sep = Path.DirectorySeparatorChar;
            // Both separator kinds become the local one before joining, so on Windows the parts
            // "a/b" and "c\d.txt" give "a\b\c\d.txt", and on Linux they give "a/b/c/d.txt".
            string path = Path.Combine(parts.Select(p => p.Replace('\\', sep).Replace('/', sep)).ToArray());
            // For "logs/" the folder logs itself is created, and for "logs/a.txt" its parent logs
            // is created.
            string dir = path.EndsWith(sep) ? path : Path.GetDirectoryName(path);
            // A bare name such as "a.txt" has no directory part, so nothing is created.
            // CreateDirectory does nothing for a folder that already exists.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            return path;
        }

        /// <summary>
        /// 当前用户目录下的个人文件，如 ".SessionInfo"
        /// </summary>
        static string personal_path(string name) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), name);

        public static void WritePersonalFile(string name, string text)
        {
            File.WriteAllText(personal_path(name), text, Encoding.UTF8);
        }

        /// <summary>
        /// 文件不存在时返回 null
        /// </summary>
        public static string ReadPersonalFile(string name)
        {
            string path = personal_path(name);
            // A missing file gives null rather than an exception, but other read errors still
            // throw.
            if (!File.Exists(path)) return null;
            return File.ReadAllText(path, Encoding.UTF8);
        }

        /// <summary>
        /// 签名：除 signname 和空值以外的项按键名升序拼成 "k1=v1&amp;k2=v2"，再接 "&amp;keyname=secret"，
        /// 取 MD5 并转大写。值为 dictionary/list 时用它的 json。
        /// </summary>
        public static string HashSign(IDictionary dic, string secret, string signname = "sign", string keyname = "key")
        {
            var sb = new StringBuilder();
            // Keys are sorted by ordinal char codes, so "B" sorts before "a". For example, {b=2,
            // a=1, sign=X} with secret "s" is hashed as "a=1&b=2&key=s".
            foreach (string k in dic.Keys.Cast<object>().Select(k => k.ToString()).OrderBy(k => k, StringComparer.Ordinal))
            {
                if (k == signname) continue;
                object v = dic[k];
                if (v == null || v is DBNull) continue;
                // A string is itself IEnumerable, so it is tested first to keep it as plain text,
                // while other enumerables such as lists and dictionaries are turned into json.
                string s = v is string || !(v is IEnumerable) ? v.ToString() : xjson.stringify(v);
                if (s.Length == 0) continue;
                sb.Append(k).Append('=').Append(s).Append('&');
            }
            sb.Append(keyname).Append('=').Append(secret);
            // xapi.md5 returns lowercase hex, and the result is uppercased here.
            return xapi.md5(sb.ToString()).ToUpper();
        }

        /// <summary>
        /// 类型的公共静态属性（可读可写的）转为 xdic
        /// </summary>
        public static xdic obj2dic(Type type)
        {
            var dic = new xdic();
            foreach (PropertyInfo p in type.GetProperties(BindingFlags.Static | BindingFlags.Public))
            {
                // Only read-write properties are taken, so every entry can be written back through
                // dic2obj.
                if (!p.CanRead || !p.CanWrite) continue;
                dic[p.Name] = p.GetValue(null);
            }
            return dic;
        }

        /// <summary>
        /// 用 json 里的同名项（不分大小写）给类型的公共静态属性赋值；没有的项和转换不了的值不动
        /// </summary>
        public static void dic2obj(string json, Type type)
        {
            xdic dic = xjson.dictify(json);
            foreach (PropertyInfo p in type.GetProperties(BindingFlags.Static | BindingFlags.Public))
            {
                // Read-only properties and keys absent from the json are left untouched.
                if (!p.CanWrite || !dic.ContainsKey(p.Name)) continue;
                object v = dic[p.Name];
                if (v == null)
                {
                    // A json null clears a property of reference type, while a value-type property
                    // keeps its current value.
                    if (!p.PropertyType.IsValueType) p.SetValue(null, null);
                }
                else if (p.PropertyType.IsInstanceOfType(v))
                {
                    p.SetValue(null, v);
                }
                else if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(p.PropertyType))
                {
                    // This covers values whose runtime type differs from the property's, such as a
                    // long 5 going into an int property.
                    p.SetValue(null, Convert.ChangeType(v, p.PropertyType));
                }
            }
        }
    }
}
