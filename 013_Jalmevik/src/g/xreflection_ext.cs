using System;
using System.Reflection;

namespace g
{
	public static class xreflection_ext
	{
		// mi.attr<TitleAttribute>(false): the attribute of that type on the member, or null
		public static T attr<T>( this MemberInfo member, bool inherit ) where T : Attribute
		{
			return member.GetCustomAttribute<T>( inherit );
		}
	}
}
