/*
 * Dictionary from string keys to objects, case-insensitive under current-culture rules by default,
 * whose indexer returns null for a missing key instead of throwing. Typed getters parse the stored
 * value's ToString text through a TryParse-style delegate and fall back to a default when the key
 * is missing, the value is null or parsing fails; the remaining getters are aliases.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace g
{
	/// <summary>
	/// 基于字符串的KV表
	/// </summary>
	public class xdic : Dictionary<string, object>
	{
		/// <summary>
		/// 创建一个 ignore case 的 ObjectDictionary
		/// </summary>
		public xdic() : this(true)
		{
		}

		/// <summary>
		/// 创建一个 ObjectDictionary.
		/// ignoreCase = true 时，key 为 ignore case
		/// </summary>
		/// <param name="ignoreCase">是否把 key 设置为忽略大小写。</param>
		public xdic(bool ignoreCase)
			: base(ignoreCase ? StringComparer.CurrentCultureIgnoreCase : StringComparer.CurrentCulture)
		{
		}

		public xdic(params object[] args) : this(true, args) { }

		public xdic(bool ignoreCase, params object[] args) : this(ignoreCase)
		{
			// args alternate key and value: ("a", 1, "b", null) adds two entries, an odd count
			// throws, and a non-string key throws ArgumentException.
			if (args.Length % 2 != 0) throw new ArgumentOutOfRangeException();
			for (int i = 0; i < args.Length; i += 2)
			{
				if (args[i] is not string) throw new ArgumentException();
				// Going through the indexer, a repeated key keeps its last value instead of
				// throwing.
				this[args[i] as string] = args[i + 1];
			}
		}

		public virtual object this[string key]
		{
			get
			{
				// null covers both a missing key and a stored null.
				if (ContainsKey(key)) return base[key];
				return null;
			}
			set
			{
				base[key] = value;
			}
		}

		public string GetText(string name)
		{
			if (!ContainsKey(name)) return string.Empty;
			object v = base[name];
			if (v == null) return string.Empty;
			return v.ToString();
		}

		public int ParseInt32(string name) => this.GetValue(name, 0, int.TryParse);

		public decimal ParseDecimal(string name) => this.GetValue(name, 0m, decimal.TryParse);

		public DateTime ParseDateTime(string name) => this.GetValue(name, DateTime.MinValue, DateTime.TryParse);

		public delegate bool TryParser<T>(string s, out T val);

		public T GetValue<T>(string name, T defval, TryParser<T> parser)
		{
			if (!ContainsKey(name)) return defval;
			object v = base[name];
			if (v == null) return defval;
			// Parsing uses the value's text, so a stored decimal 12.5 read through ParseInt32
			// gives "12.5", fails int.TryParse and returns 0.
			if (parser(v.ToString(), out var t)) return t;
			return defval;
		}

		public string GetString(string name) => GetText(name);

		public int GetInt32(string name) => ParseInt32(name);

		public decimal GetDecimal(string name) => ParseDecimal(name);

		public DateTime GetDateTime(string name) => ParseDateTime(name);

		public long GetLong(string name) => GetValue(name, 0L, long.TryParse);

		public string GetItem(string name) => GetText(name);

		public void SetItem(string name, object value) => this[name] = value;

		public string str(string name) => GetText(name);

		public int int32(string name) => ParseInt32(name);

		public decimal dec(string name) => ParseDecimal(name);
	}
}
