/*
 * Attribute carrying one free-text title, set through the constructor or property.
 */
using System;
using System.Collections.Concurrent;

namespace g
{
	/// <summary>
	/// 用于标记一个类型或成员的出处，或备注许可协议等
	/// </summary>
	internal class TitleAttribute : Attribute
	{
		public string Title { get; set; }
		public TitleAttribute(string title)
		{
			Title = title;
		}
	}
}
