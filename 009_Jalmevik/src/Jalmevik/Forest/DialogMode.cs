/*
 * A base dialog window that binds to itself. An optional dictionary is copied into bf; OK closes
 * the window with bf as its result, and Cancel closes it with none.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using g;
using System;
using System.Collections.Generic;
using Jalmevik;
using Avalonia.Data;
using SSPOS;
using Jalmevik.Tiger.Forest;

namespace Jalmevik.Forest
{
	public class w_dialog : SSPOS.BaseWindow
	{
		public Dictionary<string, Func<object, object>> sFunc { get => __sFunc; set => __sFunc = value; }
		/// <summary>
		/// Forwards to AppSettings.RunningInfo, so bindings see the shared, time-stamped state;
		/// setting it merges entries rather than replacing them.
		/// </summary>
		public xobsdic RunningInfo { get => AppSettings.RunningInfo; set => AppSettings.RunningInfo = value!; }
		public xobsdic bf { get; set; } = new xobsdic();
		private Dictionary<string, Func<object, object>> __sFunc = null!;
		public string txtInput = string.Empty;

		public w_dialog()
		{
			this.DataContext = this;
		}
		public w_dialog(xdic rs)
		{
			// A null dictionary is treated as empty, leaving bf empty.
			foreach (var item in rs ?? new xdic())
			{
				this.bf[item.Key] = item.Value;
			}
			this.DataContext = this;
		}
		public w_dialog(List<xdic> list)
		{
			// The list argument is not read; only the data context is set.
			this.DataContext = this;
		}

		public virtual void cmbEnter_Clicked(object sender, RoutedEventArgs e)
		{
			this.Close(bf);
		}
		public virtual void cmbCancel_Clicked(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}

}
