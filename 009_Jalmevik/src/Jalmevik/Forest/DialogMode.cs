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
	/// <summary>
	/// Window base whose data context is itself. Enter closes it with bf as the result, and Cancel
	/// closes it with no result.
	/// </summary>
	public class w_dialog : SSPOS.BaseWindow
	{
		public Dictionary<string, Func<object, object>> sFunc { get => __sFunc; set => __sFunc = value; }
		/// <summary>
		/// Forwards to the shared AppSettings.RunningInfo; assigning merges the entries rather than
		/// replacing them.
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
			// A null rs is treated as empty. The entries are copied, so later changes to rs do not
			// reach bf.
			foreach (var item in rs ?? new xdic())
			{
				this.bf[item.Key] = item.Value;
			}
			this.DataContext = this;
		}
		/// <summary>
		/// The list is ignored.
		/// </summary>
		public w_dialog(List<xdic> list)
		{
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

    public partial class DialogMode : IIIDialog
    {
        public Dictionary<string, Func<object, object>> sFunc { get => __sFunc; set => __sFunc = value; }
        public xobsdic RunningInfo { get => AppSettings.RunningInfo; set => AppSettings.RunningInfo = value!; }
        private Dictionary<string, Func<object, object>> __sFunc = null!;
        public string txtInput = string.Empty;

        public DialogMode()
        {
        }
        public DialogMode(xdic rs)
        {
            foreach (var item in rs ?? new xdic())
            {
                this.bf[item.Key] = item.Value;
            }
        }
        public DialogMode(List<xdic> list)
        {
        }

        /// <summary>
        /// Shows the error in an alert dialog. Afterwards this dialog is registered again as the
        /// current DialogPage, even if showing the alert throws.
        /// </summary>
        public virtual async void uf_errorwait(Exception ex, bool aHide = false)
        {
            xdic rs = new xdic();
            rs["error_message"] = ex.Message;
            DialogMode page = new w_display_alert(rs);
            page.ResetMode = false;
            try
            {
                var r = await page.ShowDialog(this.iw_parent);
            }
            finally
            {
                AppSettings.DialogPage = this;
            }
        }

        public virtual async void uf_errorwait(string? ex, bool aHide = false)
        {
            xdic rs = new xdic();
            rs["error_message"] = ex;
            
            DialogMode page = new w_display_alert(rs);
            page.ResetMode = false;
            try
            {
                var r = await page.ShowDialog(this.iw_parent);
            }
            finally
            {
                AppSettings.DialogPage = this;
            }
        }
        public virtual void cmbEnter_Clicked(object sender, RoutedEventArgs e)
        {
            Close(bf);
        }
        /// <summary>
        /// Closes with a null result, unlike Enter, which returns bf.
        /// </summary>
        public virtual void cmbCancel_Clicked(object sender, RoutedEventArgs e)
        {
            this.Close(null);
        }
    }
}
