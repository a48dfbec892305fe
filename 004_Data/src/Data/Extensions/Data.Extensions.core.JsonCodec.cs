/*
 * Writes dictionaries and sequences as JSON-like text and parses such text back into
 * ObjectDictionary, object[], string, bool, null and decimal values. Writing dispatches on the
 * runtime type in to_string and recurses through _to_string for dictionaries and sequences.
 * Reading is recursive descent over a StringReader: _read_object chooses by the next character,
 * and one StringBuilder is reused as scratch space for every string and token. Only spaces are
 * skipped, and only before a value or key, so tabs, line breaks, exponents and spaces before ':',
 * ',' or a closing bracket are rejected; pretty reflows written text by tracking quoted strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace g
{
	/// <summary>
	/// 因历史原因，并非标准的json，特注明
	/// </summary>
	public static class xjson
	{
		/// <summary>把 dictionary/list 转为 json 字符串</summary>
		public static string stringify(object obj)
		{
			// A string also passes this check, since string is IEnumerable.
			if (!(obj is IEnumerable)) throw new ArgumentException();

			var sb = new StringBuilder();
			to_string(sb, obj);
			return sb.ToString();
		}

		public static string to_string(this object obj) => stringify(obj);

		public static void to_string(StringBuilder sb, object obj)
		{
			if (obj is string)
			{
				sb.Append('"').Append(encode_string(obj as string)).Append('"');
			}
			else if (obj is DateTime)
			{
				// DateTime and enum values are written with their ToString text, not passed
				// through encode_string.
				sb.Append('"').Append(obj).Append('"');
			}
			else if (obj is bool)
			{
				sb.Append((bool)obj ? "true" : "false");
			}
			else if (obj is Enum)
			{
				sb.Append('"').Append(obj).Append('"');
			}
			else if (obj is char || obj is Guid || obj is TimeSpan)
			{
				sb.Append('"').Append(encode_string(obj.ToString())).Append('"');
			}
			else if (obj is ValueType)
			{
				// Numbers are written with the invariant culture, so the decimal point is always '.'.
				sb.Append(Convert.ToString(obj, CultureInfo.InvariantCulture));
			}
			else if (obj == null || obj is DBNull)
			{
				// null is not a ValueType, so it reaches this branch after the number case.
				sb.Append("null");
			}
			else if (obj is IDictionary)
			{
				_to_string(sb, obj as IDictionary);
			}
			else if (obj is IEnumerable)
			{
				_to_string(sb, obj as IEnumerable);
			}
			else
			{
				// Any other reference type throws.
				throw new NotImplementedException(obj.GetType().ToString());
			}
		}

		/// <summary>
		/// 把 text 格式化为 json 对象。如果是 object 就返回 dictionary，如果是 list 就返回 list
		/// </summary>
		public static object to_object(string text)
		{
			var sbhelper = new StringBuilder(); // to speed up performance

			using (var reader = new StringReader(text))
			{
				// Only the first value is parsed; text after it is ignored.
				return _read_object(reader, sbhelper);
			}
		}

		/// <summary>
		/// 把json转换为 ObjectDictionary 对象
		/// </summary>
		public static ObjectDictionary dictify(string text)
		{
			ObjectDictionary dic = new ObjectDictionary();
			FillDictionary(dic, text);
			return dic;
		}

		public static ObjectDictionary ParseToDictionary(string text) => dictify(text);

		public static void FillDictionary(ObjectDictionary dic, string text)
		{
			var sbhelper = new StringBuilder(); // to speed up performance

			using (var reader = new StringReader(text))
			{
				_read_dic(dic, reader, sbhelper);
			}
		}

		public static object[] to_list(string text)
		{
			var sbhelper = new StringBuilder(); // to speed up performance

			using (var reader = new StringReader(text))
			{
				return _read_list(reader, sbhelper);
			}
		}

		public static string encode_string(string text)
		{
			var sb = new StringBuilder(text);
			// Backslashes are doubled first so the backslashes added by the later replacements are
			// not doubled again; a"b becomes a\"b.
			sb.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
			return sb.ToString();
		}

		public static string decode_string(string text)
		{
			var sb = new StringBuilder(text.Length);
			// Escapes are read left to right, so a "\\" written by encode_string is not undone into a
			// backslash that starts another escape.
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				// A lone trailing backslash is copied as is, and unknown escapes such as \x keep
				// both characters.
				if (c == '\\' && i + 1 < text.Length)
				{
					char n = text[++i];
					if (n == 't') sb.Append('\t');
					else if (n == 'r') sb.Append('\r');
					else if (n == 'n') sb.Append('\n');
					else if (n == '"' || n == '\\') sb.Append(n);
					else sb.Append(c).Append(n);
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		static object _read_object(StringReader reader, StringBuilder sbhelper)
		{
			int c = reader.Peek();
			if (c == '"')
			{
				return _read_string(reader, sbhelper);
			}
			else if (c == '{')
			{
				return _read_dic(reader, sbhelper);
			}
			else if (c == '[')
			{
				return _read_list(reader, sbhelper);
			}
			else if (c == 't')
			{
				// A token starting with t, f or n that is not exactly the keyword falls through to
				// the exception.
				if ("true" == _reader_token(reader, sbhelper)) return true;
			}
			else if (c == 'f')
			{
				if ("false" == _reader_token(reader, sbhelper)) return false;
			}
			else if (c == 'n')
			{
				if ("null" == _reader_token(reader, sbhelper)) return null;
			}
			else if (c == ' ')
			{
				reader.Read();
				return _read_object(reader, sbhelper);
			}
			else if (c != -1)
			{
				string token = _reader_token(reader, sbhelper);
				decimal n;
				// NumberStyles.Number allows a sign, a decimal point and group separators but no
				// exponent; "-1.50" gives the decimal -1.50.
				if (decimal.TryParse(token, NumberStyles.Number, CultureInfo.InvariantCulture, out n)) return n;
			}

			throw new ArgumentException();
		}

		static string _read_string(StringReader reader, StringBuilder sbhelper)
		{
			int i = reader.Read();
			while (i == ' ')
			{
				i = reader.Read();
			}

			if (i == -1 || i != '"') throw new ArgumentException();
			sbhelper.Clear();
			while (true)
			{
				i = reader.Read();
				if (i == -1) throw new ArgumentException();
				if (i == '"')
				{
					break;
				}
				else if (i == '\\')
				{
					int t = reader.Read();
					if (t == -1) throw new ArgumentException();
					if (t == '"')
					{
						sbhelper.Append('"');
					}
					else if (t == '\\')
					{
						sbhelper.Append('\\');
					}
					else if (t == '/')
					{
						sbhelper.Append('/');
					}
					else if (t == 't')
					{
						sbhelper.Append('\t');
					}
					else if (t == 'r')
					{
						sbhelper.Append('\r');
					}
					else if (t == 'n')
					{
						sbhelper.Append('\n');
					}
					else if (t == 'u')
					{
						int i1 = reader.Read();
						int i2 = reader.Read();
						int i3 = (hex(i1) << 4) + hex(i2);
						i3 <<= 8;
						i1 = reader.Read();
						i2 = reader.Read();
						i3 += (hex(i1) << 4) + hex(i2);
						char c = (char)i3;
						sbhelper.Append(c);
					}
					else
					{
						// Escapes such as \b or \f are rejected.
						throw new ArgumentException();
					}
				}
				else
				{
					sbhelper.Append((char)i);
				}
			}
			return sbhelper.ToString();
		}

		static int hex(int i)
		{
			if (i >= '0' && i <= '9') return i - '0';
			if (i >= 'A' && i <= 'F') return i - 'A' + 10;
			if (i >= 'a' && i <= 'f') return i - 'a' + 10;
			throw new ArgumentOutOfRangeException("i");
		}

		static string _reader_token(StringReader reader, StringBuilder sbhelper)
		{
			sbhelper.Clear();
			while (true)
			{
				int c = reader.Peek();
				// '-' is accepted only as the first character of a token, so "1-2" throws here.
				if (c == '-' && sbhelper.Length > 0) throw new ArgumentException();
				// The token ends at the first character outside this set, so in "12," the comma is
				// left for the caller.
				if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '-')
				{
					reader.Read();
					sbhelper.Append((char)c);
				}
				else
				{
					break;
				}
			}
			return sbhelper.ToString();
		}

		static ObjectDictionary _read_dic(StringReader reader, StringBuilder sbhelper)
		{
			var dic = new ObjectDictionary();
			_read_dic(dic, reader, sbhelper);
			return dic;
		}

		static void _read_dic(ObjectDictionary dic, StringReader reader, StringBuilder sbhelper)
		{
			// The first character is consumed unchecked, on the assumption that it is '{'.
			reader.Read();
			while (true)
			{
				if (!_reader_dic_item(dic, reader, sbhelper))
				{
					break;
				}

				if (reader.Peek() != ',')
				{
					break;
				}
				reader.Read(); // ','
			}

			if (reader.Read() != '}') throw new ArgumentException();
		}

		static bool _reader_dic_item(ObjectDictionary dic, StringReader reader, StringBuilder sbhelper)
		{
			// Handles "{}"; a ']' or other character here goes on to _read_string and throws.
			if (reader.Peek() == '}') return false;

			string key = _read_string(reader, sbhelper);
			if (reader.Read() != ':') throw new ArgumentException();
			object val = _read_object(reader, sbhelper);
			// A repeated key keeps the later value.
			dic[key] = val;
			return true;
		}

		static object[] _read_list(StringReader reader, StringBuilder sbhelper)
		{
			reader.Read();
			var list = new List<object>();

			// Only an immediate ']' is an empty list; "[ ]" reaches _read_object, gives an empty
			// token and throws.
			if (reader.Peek() == ']')
			{
				reader.Read();
				return list.ToArray();
			}

			while (true)
			{
				object obj = _read_object(reader, sbhelper);
				list.Add(obj);

				if (reader.Peek() != ',')
				{
					break;
				}
				reader.Read(); // ','
			}

			if (reader.Read() != ']') throw new ArgumentException();
			return list.ToArray();
		}

		static void _to_string(StringBuilder sb, IDictionary dic)
		{
			sb.Append('{');
			bool first = true;
			foreach (var k in dic)
			{
				if (first) first = false;
				else sb.Append(',');

				object k1 = null;
				object v1 = null;
				// A non-generic IDictionary enumerator yields DictionaryEntry items; the other
				// branch looks values up by the enumerated item.
				if (k is DictionaryEntry)
				{
					var _kv = (DictionaryEntry)k;
					k1 = _kv.Key;
					v1 = _kv.Value;
				}
				else
				{
					k1 = k;
					v1 = dic[k];
				}

				// Keys are written with their ToString text and not passed through encode_string.
				sb.Append('"').Append(k1).Append("\":");
				to_string(sb, v1);
			}
			sb.Append('}');
		}

		static void _to_string(StringBuilder sb, IEnumerable e)
		{
			sb.Append('[');
			bool first = true;
			foreach (var i in e)
			{
				if (first) first = false;
				else sb.Append(',');

				to_string(sb, i);
			}
			sb.Append(']');
		}

		public static string pretty(object obj)
		{
			return pretty(obj, "  ");
		}

		public static string pretty(object obj, string indent = "  ")
		{
			string json;
			// A string argument is taken as already-written JSON text and only reformatted.
			if (!(obj is string) && (obj is IDictionary || obj is IEnumerable))
			{
				json = stringify(obj);
			}
			else
			{
				json = obj.ToString();
			}

			StringBuilder sb = new StringBuilder(json.Length + 256);
			bool string_started = false;
			bool escaped = false;
			string indent_str = string.Empty;
			foreach (var c in json)
			{
				if (string_started)
				{
					sb.Append(c);
					// The character after a backslash is copied without effect, so an escaped
					// quote does not end the string.
					if (escaped)
					{
						escaped = false;
					}
					else if (c == '\\')
					{
						escaped = true;
					}
					else if (c == '"')
					{
						string_started = false;
					}
				}
				else
				{
					if (c == '"')
					{
						sb.Append(c);
						string_started = true;
					}
					else if (c == '{' || c == '[')
					{
						indent_str += indent;
						// Each opening bracket adds one indent step after a CRLF line break, so
						// {"a":1} becomes "{", a line "  \"a\": 1", then "}".
						sb.Append(c).Append("\r\n").Append(indent_str);
					}
					else if (c == '}' || c == ']')
					{
						// An empty {} becomes "{", an indented blank line, then "}"; a closing
						// bracket with no matching opener makes Substring throw.
						indent_str = indent_str.Substring(0, indent_str.Length - indent.Length);
						sb.Append("\r\n").Append(indent_str).Append(c);
					}
					else if (c == ':')
					{
						sb.Append(c).Append(' ');
					}
					else if (c == ',')
					{
						sb.Append(c).Append("\r\n").Append(indent_str);
					}
					else
					{
						// Any other character, including whitespace already in the text, is copied
						// unchanged.
						sb.Append(c);
					}
				}
			}

			return sb.ToString();
		}
	} // JsonCodec
}
