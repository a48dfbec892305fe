/*
 * Helpers shared by the forms: a text reader that picks its encoding from the file, builders that
 * add conditions to SQL text, wrappers for connection strings and the update package, input
 * checks, a barcode check-digit calculator and GBK width measures. gf_get_sqltable and
 * gf_add_where both rely on topword, which finds a keyword only at the outer level of a statement,
 * outside parentheses and quotes. The static constructor runs before any member is used, so the
 * shared gbk encoding used by the reader and the width functions can always be created.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using g;

namespace Jalmevik.Forest
{
    /// <summary>
    /// 常用函数：文本文件、SQL 语句拼接、条码校验、日期和中文字符串
    /// </summary>
    public static class base_function
    {
        static base_function()
        {
            // On .NET Core the gbk code page is available only after this registration; without it
            // GetEncoding("gbk") throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        static Encoding gbk => Encoding.GetEncoding("gbk");

        #region 文本文件

        /// <summary>
        /// 读文本文件，按BOM判断编码，无BOM时是UTF-8就按UTF-8，否则按GBK。
        /// </summary>
        public static string ReadAllFormatText(string filename)
        {
            Encoding enc;
            try
            {
                enc = NoName.GetType(filename);
            }
            catch
            {
                // A failing detector is handled like a detector result of Encoding.Default, so the
                // next line reads the file as GBK.
                enc = Encoding.Default;
            }
            if (enc == Encoding.Default) enc = gbk;
            return File.ReadAllText(filename, enc);
        }

        /// <summary>
        /// 同 ReadAllFormatText，文件不存在时返回空串。
        /// </summary>
        public static string readFile(string filename)
        {
            if (!File.Exists(filename)) return string.Empty;
            return ReadAllFormatText(filename);
        }

        #endregion

        #region SQL

        /// <summary>
        /// 字符串常量中的单引号写成两个。
        /// </summary>
        public static string EQ(string text)
        {
            // text must not be null, since Replace is called on it; O'Brien becomes O''Brien,
            // which fits inside a single-quoted SQL literal.
            return text.Replace("'", "''");
        }

        /// <summary>
        /// 语句中（括号和引号之外）第一个单词 word 的位置，没有时为 -1。
        /// </summary>
        static int topword(string sql, string word)
        {
            // One left-to-right pass: depth counts open parentheses and quote holds the opening
            // quote character while inside a literal, so keywords in subqueries or strings are
            // skipped. For "select a from (select b from t) x where c='from'" and word "from" the
            // result is 9, because the inner and the quoted from never match.
            int depth = 0;
            char quote = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (quote != '\0')
                {
                    // A literal closes at the next matching character; a doubled '' closes and
                    // reopens at once, so an escaped quote stays inside the literal.
                    if (c == quote) quote = '\0';
                    continue;
                }
                if (c == '\'' || c == '"' || c == '`') quote = c;
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (depth == 0 && string.Compare(sql, i, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) == 0
                    && (i == 0 || !char.IsLetterOrDigit(sql[i - 1]) && sql[i - 1] != '_')
                    && (i + word.Length >= sql.Length || !char.IsLetterOrDigit(sql[i + word.Length]) && sql[i + word.Length] != '_'))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// 查询语句的主表名（from 后的第一个名字），没有时为空串。
        /// </summary>
        public static string gf_get_sqltable(string sql)
        {
            int pos = topword(sql, "from");
            if (pos < 0) return string.Empty;
            // 4 is the length of "from". For "select * from `orders` o where ..." the name runs to
            // the first space, comma, semicolon or closing parenthesis and then loses its
            // backticks, giving orders.
            string s = sql.Substring(pos + 4).TrimStart();
            int i = 0;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != ',' && s[i] != ';' && s[i] != ')') i++;
            return s.Substring(0, i).Replace("`", "");
        }

        /// <summary>
        /// 在语句末尾加条件 as_where（以 and 开头）；语句没有 where 时改为 where。
        /// </summary>
        public static string gf_add_where(string sql, string as_where)
        {
            // When sql already has a top-level where, as_where is appended unchanged, so it must
            // begin with and itself. Otherwise the leading and is cut off: "select * from t" with
            // " and a=1" gives "select * from t where  a=1".
            if (string.IsNullOrWhiteSpace(as_where)) return sql;
            if (topword(sql, "where") >= 0) return sql + " " + as_where;
            return sql + " where " + Regex.Replace(as_where.Trim(), @"^and\b", "", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// 把条件 as_condition 加括号后以 and 加到语句上。
        /// </summary>
        public static string gf_format_where(string sql, string as_condition)
        {
            if (string.IsNullOrWhiteSpace(as_condition)) return sql;
            // The parentheses keep an or inside the condition from mixing with conditions already
            // present: "a=1 or b=2" is added as and (a=1 or b=2).
            return gf_add_where(sql, " and (" + as_condition + ")");
        }

        /// <summary>
        /// ODBC 连接串。
        /// </summary>
        public static string GenarateConnectionString(string driver, string dbms, string server, string database, string logid, string logpass, string dbparm, string serverip, string port)
        {
            // serverip goes only into the object's ServerIP property and not into the argument
            // list; the connection type is given both on the object and as the first argument.
            var conn = new SQLDbConnection { ConnectionType = "ODBC", DBMS = dbms, ServerIP = serverip };
            return conn.GetConnectionString("ODBC", dbms, server, port, database, logid, logpass, dbparm, driver);
        }

        /// <summary>
        /// OLE DB 连接串。
        /// </summary>
        public static string GenarateOleDbConnectionString(string driver, string dbms, string server, string database, string logid, string logpass, string dbparm, string serverip, string port)
        {
            var conn = new SQLDbConnection { ConnectionType = "OLEDB", DBMS = dbms, ServerIP = serverip };
            return conn.GetConnectionString("OLEDB", dbms, server, port, database, logid, logpass, dbparm, driver);
        }

        #endregion

        #region 更新包

        /// <summary>
        /// 从服务器 host:port 取本程序的更新包，存为 Update\程序名.zip（ai_option 只有 0）。
        /// 有新的更新包时返回 true。
        /// </summary>
        public static bool GetUpdatePackage(string host, int port, int ai_option)
        {
            var conn = new TeroConnection { Server = host, Port = port.ToString() };
            try
            {
                // Any failure, including one in Open, is logged through xerr.save_exception and
                // reported as false. finally closes the connection in every case, after the return
                // value has been taken.
                conn.Open();
                return conn.GetUpdatePackage();
            }
            catch (Exception ex)
            {
                xerr.save_exception(ex);
                return false;
            }
            finally
            {
                conn.Close();
            }
        }

        #endregion

        #region 校验

        public static bool IsNumber(string text) => xapi.IsNumber(text);

        /// <summary>
        /// IsDate and IsDateTime call the same check, so they give the same result for any text.
        /// </summary>
        public static bool IsDate(string text) => xapi.IsDateTime(text);

        public static bool IsDateTime(string text) => xapi.IsDateTime(text);

        /// <summary>
        /// 11 位、以 1 开头的手机号。
        /// </summary>
        public static bool IsMobilePhone(string text)
        {
            // null gives false instead of throwing; "13800138000" passes and "+8613800138000" does
            // not.
            return text != null && Regex.IsMatch(text, @"^1\d{10}$");
        }

        /// <summary>
        /// 新的 guid 文本。
        /// </summary>
        public static string GenerateGUID() => xapi.uuid();

        /// <summary>
        /// 重算条码的校验位（最后一位）：as_prefix 加在前面，
        /// as_mode 为"正校验"时权数从左起为 1,3,1,3…，否则从校验位左边起为 3,1,3,1…（EAN/GTIN）。
        /// 条码等于其返回值即为校验正确；含非数字时返回空串。
        /// </summary>
        public static string GetBarcode(string code, string as_prefix = "", string as_mode = "")
        {
            // The last digit of code counts as the old check digit and is replaced, so callers
            // pass the full barcode. Codes shorter than two characters come back unchanged, even
            // when they contain non-digits.
            code = (as_prefix ?? string.Empty) + code;
            if (code.Length < 2) return code;
            foreach (char c in code)
                if (c < '0' || c > '9') return string.Empty;

            string data = code.Substring(0, code.Length - 1);
            int sum = 0;
            for (int i = 0; i < data.Length; i++)
            {
                int digit = data[i] - '0';
                // The two modes differ only when data has an odd length, as in EAN-8. For data
                // "400638133393" the odd positions weigh 3: 4+0+3+1+3+9 = 20, plus 3×(0+6+8+3+3+3)
                // = 69, giving a sum of 89, a check digit of 1 and the result "4006381333931".
                bool three = as_mode == "正校验" ? i % 2 == 1 : (data.Length - 1 - i) % 2 == 0;
                sum += three ? digit * 3 : digit;
            }
            // The outer % 10 turns 10 into 0 when sum is already a multiple of 10.
            return data + ((10 - sum % 10) % 10).ToString();
        }

        #endregion

        #region 日期、中文

        /// <summary>
        /// 中文星期，如"星期一"，星期天为"星期日"。
        /// </summary>
        public static string GetChineseWeekday(DateTime date)
        {
            // DayOfWeek counts Sunday as 0, which picks the first character of the string.
            return "星期" + "日一二三四五六"[(int)date.DayOfWeek];
        }

        /// <summary>
        /// 按GBK计的长度（汉字为 2）。
        /// </summary>
        public static int GetChineseStringLength(string text)
        {
            // ASCII characters count 1 byte and Chinese characters 2; null counts as 0.
            return gbk.GetByteCount(text ?? string.Empty);
        }

        /// <summary>
        /// 左边按GBK计不超过 length 的部分，不截断汉字。
        /// </summary>
        public static string GetChineseSubstring(string text, int length)
        {
            if (text == null) return string.Empty;
            int width = 0;
            int i = 0;
            // Each character's byte count is added until the total passes length. For "ab中文" and
            // length 3 the total reaches 4 at 中, so "ab" is returned; a length of 0 or less gives
            // an empty string.
            for (; i < text.Length; i++)
            {
                width += gbk.GetByteCount(text[i].ToString());
                if (width > length) break;
            }
            return text.Substring(0, i);
        }

        #endregion
    }
}
