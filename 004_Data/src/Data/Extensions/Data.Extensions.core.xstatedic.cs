/*
 * ObjectDictionary that sets a modified flag when its indexer stores a value differing from the
 * old one; Reset clears the flag.
 */
using System;

namespace Data.Extensions
{
	/// <summary>
	/// 表示在修改了表内的成员以后，这个表的狀態也给修改了
	/// </summary>
	public class xstatedic : ObjectDictionary
	{
		private bool _is_modified = false;

		/// <summary>
		/// 获取一个值，表示这个表是否已经被修改过
		/// </summary>
		public bool IsModified => _is_modified;

		public override object this[string key]
		{
			get => base[key];
			set
			{
				object oldvalue = base[key];
				object newvalue = value;

				// Reference-equal values return early; otherwise Equals decides, so a boxed 5
				// replacing another boxed 5 is stored but does not set the flag.
				if (oldvalue == newvalue)
				{
					return;
				}

				base[key] = newvalue;

				bool modified;
				if (oldvalue == null)
				{
					modified = newvalue != null;
				}
				else
				{
					if (newvalue == null)
					{
						modified = oldvalue != null;
					}
					else
					{
						modified = !newvalue.Equals(oldvalue);
					}
				}

				if (modified)
				{
					_is_modified = true;
				}
			}
		}

		public void Reset()
		{
			_is_modified = false;
		}
	}
}
