/*
 * Dictionary whose indexer returns a fresh new T() for a missing key without storing it.
 */
using System.Collections.Generic;

namespace Data.Extensions
{
	public class xdic<T> : Dictionary<string, T>
		where T : new()
	{
		public new T this[string key]
		{
			get
			{
				if (ContainsKey(key))
					return base[key];
				return new T();
			}
			set
			{
				base[key] = value;
			}
		}
	}
}
