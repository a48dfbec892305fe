/*
 * String-to-string dictionary, case-insensitive by default, whose own indexer never returns null:
 * missing keys and null values read as empty, and null writes are stored as empty.
 */
using System;
using System.Collections.Generic;

namespace g
{
	/// <summary>
	/// 基于字符串的KV表
	/// </summary>
	public class xdicstring : Dictionary<string, string>
	{
		public xdicstring() : this(true) { }

		public xdicstring(bool ignoreCase)
			: base(ignoreCase ? StringComparer.CurrentCultureIgnoreCase : StringComparer.CurrentCulture)
		{
		}

		public xdicstring(params object[] args) : this(true, args) { }

		public xdicstring(bool ignoreCase, params object[] args) : this(ignoreCase)
		{
			if (args.Length % 2 != 0) throw new ArgumentOutOfRangeException();
			for (int i = 0; i < args.Length; i += 2)
			{
				// Keys and values go through ToString, so a null among args throws.
				this[args[i].ToString()] = args[i + 1].ToString();
			}
		}

		/// <summary>
		/// This indexer hides the base one, so calls made through a Dictionary&lt;string,
		/// string&gt; reference skip the empty-string handling.
		/// </summary>
		public new string this[string key]
		{
			get
			{
				string v = ContainsKey(key) ? base[key] : null;
				if (v == null) v = string.Empty;
				return v;
			}
			set => base[key] = value ?? string.Empty;
		}

		public string GetString(string key) => this[key];
	}
}
