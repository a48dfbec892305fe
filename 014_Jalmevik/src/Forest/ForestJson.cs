/*
 * Reads and writes fields of json rows and turns rows into SQL statements or delimited result
 * text. rows() accepts one dictionary or any non-string collection and yields only its dictionary
 * items, so every public method takes a single row or a list alike; Clone and GetColumn use only
 * the first row. sqlvalue renders values as SQL literals for to_sql and to_updatesql, while
 * textvalue gives the plain text used by GetItem and to_result. fieldlist parses the
 * comma-separated field arguments, so a null or empty list means no fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using g;

namespace Jalmevik.Forest
{
    /// <summary>
    /// json 行（xdic，或 xdic 的列表/数组）的存取，以及由行生成 SQL 语句和结果文本
    /// </summary>
    public static class ForestJson
    {
        /// <summary>
        /// 一行或多行数据中的各行。
        /// </summary>
        static IEnumerable<IDictionary<string, object>> rows(object data)
        {
            // The dictionary test must come first: a dictionary is also IEnumerable of key-value
            // pairs, which are not dictionaries, so the list branch would yield nothing for it.
            if (data is IDictionary<string, object> dic)
            {
                yield return dic;
            }
            else if (data is IEnumerable list && !(data is string))
            {
                foreach (object item in list)
                {
                    // Items that are not dictionaries, such as null or numbers, are skipped
                    // without error.
                    if (item is IDictionary<string, object> row) yield return row;
                }
            }
        }

        /// <summary>
        /// 逗号分隔的字段表，空串为空表。
        /// </summary>
        static string[] fieldlist(string fields)
        {
            // Null counts as empty, and entries are trimmed with blanks dropped, so "a, ,b," gives
            // a and b.
            return (fields ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>
        /// 值在 SQL 中的写法：null 为 null，数字原样，bool 为 1/0，日期为 'yyyy-MM-dd HH:mm:ss.fff'，
        /// 对象和数组为 json 文本，其它为字符串常量（\ 和 ' 转义）。
        /// </summary>
        static string sqlvalue(object value)
        {
            switch (value)
            {
                case null:
                // DBNull, as a data reader returns it, is written the same as C# null.
                case DBNull:
                    return "null";
                case bool b:
                    return b ? "1" : "0";
                case DateTime dt:
                    return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss.fff") + "'";
                // Invariant culture keeps '.' as the decimal point whatever the machine locale, so
                // 12.5m becomes 12.5.
                case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            // Dictionaries and non-string collections become json text and are then quoted like
            // any other string.
            string text = (value is IDictionary || value is IEnumerable && !(value is string)) ? xjson.stringify(value) : value.ToString();
            // For example, O'Brien\x becomes 'O''Brien\\x'.
            return "'" + text.Replace("\\", "\\\\").Replace("'", "''") + "'";
        }

        /// <summary>
        /// 值的文本：null 为空串，日期为 yyyy-MM-dd HH:mm:ss。
        /// </summary>
        static string textvalue(object value)
        {
            // Unlike sqlvalue, milliseconds are dropped here.
            if (value is DateTime dt) return dt.ToString("yyyy-MM-dd HH:mm:ss");
            return value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// 字段的文本值，没有时为空串。
        /// </summary>
        public static string GetItem(object data, string name)
        {
            // Only a single dictionary is read; a list of rows or a missing name both give an
            // empty string, the same as an empty value.
            if (data is IDictionary<string, object> dic && dic.TryGetValue(name, out object value)) return textvalue(value);
            return string.Empty;
        }

        public static string GetItemString(object data, string name) => GetItem(data, name);

        /// <summary>
        /// 设置字段的值。
        /// </summary>
        public static void SetItem(object data, string name, object value)
        {
            // Data that is not a dictionary is ignored without error.
            if (data is IDictionary<string, object> dic) dic[name] = value;
        }

        /// <summary>
        /// 复制一行。
        /// </summary>
        public static xdic Clone(object data)
        {
            xdic dic = new xdic();
            // Only the first row of a list is copied; with no rows the result is an empty xdic.
            foreach (var row in rows(data).Take(1))
            {
                foreach (var kv in row) dic[kv.Key] = kv.Value;
            }
            return dic;
        }

        /// <summary>
        /// 只含指定字段（有的那些）的新行。
        /// </summary>
        public static xdic GetColumn(object data, string fields)
        {
            xdic dic = new xdic();
            foreach (var row in rows(data).Take(1))
            {
                foreach (string f in fieldlist(fields))
                {
                    // Names the row lacks are left out rather than added as null.
                    if (row.ContainsKey(f)) dic[f] = row[f];
                }
            }
            return dic;
        }

        /// <summary>
        /// 每行一条 insert 语句，以 sep 结尾。paymode 含 replace 时为 replace into；
        /// default_fields 为写入的字段（空为行中所有字段，行中没有的字段不写）；
        /// replace_fields 为不写入的字段（如自增的 nd）；row 大于 0 时只写第 row 行。
        /// 没有行时返回空串。
        /// </summary>
        public static string to_sql(this object data, string table, string paymode = "", string default_fields = "", string replace_fields = "", string sep = ";", int row = 0)
        {
            StringBuilder sb = new StringBuilder();
            // Any paymode containing replace, in any case, such as "REPLACE_ALL", selects replace
            // into.
            string insert = (paymode ?? string.Empty).IndexOf("replace", StringComparison.OrdinalIgnoreCase) >= 0 ? "replace" : "insert";
            string[] fields = fieldlist(default_fields);
            string[] drops = fieldlist(replace_fields);
            int n = 0;
            foreach (var dic in rows(data))
            {
                n++;
                // row is 1-based and n counts every row, so row 2 writes only the second row, and
                // a row past the end gives an empty string.
                if (row > 0 && n != row) continue;

                // With default_fields the column order follows that list, otherwise the row's key
                // order; dropped names are matched ignoring case.
                var names = (fields.Length > 0 ? fields.Where(dic.ContainsKey) : dic.Keys)
                    .Where(f => !drops.Contains(f, StringComparer.OrdinalIgnoreCase)).ToList();
                // A row left with no columns writes nothing rather than an empty column list.
                if (names.Count == 0) continue;

                // For example, row {id:1, name:"a"} and table t give: insert into t(id,name)
                // values(1,'a'); followed by CRLF.
                sb.AppendFormat("{0} into {1}({2}) values({3}){4}\r\n", insert, table, string.Join(",", names),
                    string.Join(",", names.Select(f => sqlvalue(dic[f]))), sep);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 同上：replace 为 paymode，exc 为写入的字段。
        /// </summary>
        public static string to_sql(object data, string table, string replace, string exc)
        {
            // exc is passed as default_fields.
            return to_sql(data, table, paymode: replace, default_fields: exc);
        }

        /// <summary>
        /// 每行一条 update 语句，以 sep 结尾：set cols 各字段（行中有的），按 keys 各字段相等定位，
        /// where 不为空时再加上这个条件。没有行时返回空串。
        /// </summary>
        public static string to_updatesql(object data, string table, string keys, string cols, string where = "", string sep = ";")
        {
            StringBuilder sb = new StringBuilder();
            string[] keylist = fieldlist(keys);
            string[] collist = fieldlist(cols);
            foreach (var dic in rows(data))
            {
                var sets = collist.Where(dic.ContainsKey).Select(f => f + "=" + sqlvalue(dic[f])).ToList();
                if (sets.Count == 0) continue;

                // A key the row lacks is compared with null.
                string cond = string.Join(" and ", keylist.Select(f => f + "=" + sqlvalue(dic.ContainsKey(f) ? dic[f] : null)));
                // With keys "id" and where "stat=0" the condition is id=5 and (stat=0); with no
                // keys it is just (stat=0); with neither, the statement has no where clause.
                if (!string.IsNullOrWhiteSpace(where)) cond += (cond == string.Empty ? "" : " and ") + "(" + where + ")";

                sb.AppendFormat("update {0} set {1}{2}{3}\r\n", table, string.Join(",", sets), cond == string.Empty ? "" : " where " + cond, sep);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 结果文本：每行一行，字段值以 sep 分隔。fields 为 ALL 时为所有字段，否则为逗号分隔的字段表。
        /// data 可以是 IDataReader（读到末尾）、一行或多行。
        /// </summary>
        public static string to_result(object data, string fields, string sep)
        {
            StringBuilder sb = new StringBuilder();
            // "ALL" in any case selects every field, and the list parsed from it is then unused.
            bool all = string.Equals(fields, "ALL", StringComparison.OrdinalIgnoreCase);
            string[] list = fieldlist(fields);

            if (data is IDataReader dr)
            {
                // The reader is read to its end, so the caller cannot read its rows again.
                while (dr.Read())
                {
                    var values = new List<string>();
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        // Columns come out in reader order, not in the order of fields, and names
                        // match ignoring case.
                        if (all || list.Contains(dr.GetName(i), StringComparer.OrdinalIgnoreCase))
                            values.Add(dr.IsDBNull(i) ? string.Empty : textvalue(dr.GetValue(i)));
                    }
                    // Lines end with LF only, unlike the CRLF after each to_sql statement.
                    sb.Append(string.Join(sep, values)).Append('\n');
                }
                return sb.ToString();
            }

            foreach (var dic in rows(data))
            {
                // A named field list keeps every line the same width, with an empty cell for a
                // missing field; ALL uses each row's own keys, so widths can differ.
                var names = all ? dic.Keys.ToArray() : list;
                sb.Append(string.Join(sep, names.Select(f => dic.ContainsKey(f) ? textvalue(dic[f]) : string.Empty))).Append('\n');
            }
            return sb.ToString();
        }
    }
}
