/*
 * Extensions for ObjectDictionary: a dotted-path lookup through nested dictionaries and lists, a
 * conditional add, a key rename, a clear that returns the dictionary, bool and double reads, and a
 * shallow copy into another dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace g
{
	/// <summary>
	/// ObjectDictionary 的扩展方法
	/// </summary>
	public static class ObjectDictionaryExtensions
	{
		public static object query(this ObjectDictionary dic, string path)
		{
			// Each dot-separated segment is a key, optionally followed by one [index];
			// "items[1].name" takes items, then its element 1, then that element's name.
			string[] ss = path.Split('.');

			object v = dic;
			foreach (var s in ss)
			{
				int pos = s.IndexOf('[');
				if (pos == -1)
				{
					// Every segment except the first needs an ObjectDictionary as the current
					// value; otherwise _t is null and ContainsKey throws.
					ObjectDictionary _t = v as ObjectDictionary;
					if (!_t.ContainsKey(s)) return null;

					v = _t[s];
				}
				else
				{
					string t = s.Substring(0, pos);
					// The index is the text between '[' and the last character: for "items[1]",
					// pos is 5 and the length 8 - 7 = 1 gives "1"; a non-numeric index throws, and
					// so does one out of range.
					int i = int.Parse(s.Substring(pos + 1, s.Length - (pos + 1 + 1)));
					ObjectDictionary _t = v as ObjectDictionary;
					if (!_t.ContainsKey(t)) return null;
					v = _t[t];
					if (v == null) return null;

					var _v = v as object[];
					if (_v != null)
					{
						v = _v[i];
					}
					else
					{
						var _v2 = v as IList<object>;
						if (_v2 != null)
						{
							v = _v2[i];
						}
						else
						{
							return null;
						}
					}
				}
			}

			return v;
		}

		public static ObjectDictionary AddIf(this ObjectDictionary dic, string key, object value, bool conditional = true)
		{
			if (conditional)
			{
				// Add throws when the key already exists, unlike the indexer.
				dic.Add(key, value);
			}

			return dic;
		}

		public static bool RenameKey(this ObjectDictionary dic, string oldkey, string newkey)
		{
			if (!dic.ContainsKey(oldkey)) return false;

			object v = dic[oldkey];
			dic.Remove(oldkey);
			// An existing newkey is overwritten.
			dic[newkey] = v;
			return true;
		}

		/// <summary>
		/// 清空成员
		/// </summary>
		public static ObjectDictionary empty(this ObjectDictionary dic)
		{
			dic.Clear();
			return dic;
		}

		/// <summary>
		/// 读取一个bool数据
		/// </summary>
		public static bool booln(this ObjectDictionary dic, string name, bool defval = false) => xapi.sbool(dic[name], defval);

		/// <summary>
		/// 读取一个double数据，缺少或不能解析时为 0
		/// </summary>
		public static double GetDouble(this ObjectDictionary dic, string name) => dic.GetValue(name, 0d, double.TryParse);

		/// <summary>
		/// 把当前盒子的数据copy到另一个盒子中
		/// </summary>
		public static void copyTo(this ObjectDictionary dicsrc, ObjectDictionary dicdst)
		{
			foreach (var kv in dicsrc)
			{
				// Values are copied by reference, and keys already in dicdst are overwritten.
				dicdst[kv.Key] = kv.Value;
			}
		}
	}
}
