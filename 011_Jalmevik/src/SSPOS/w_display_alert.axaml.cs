/*
 * Once loaded, speaks the record's error_message through the shared speech object if one is set,
 * keeping only the text before the first line break at index 5 or later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using System.Text;
using System.Threading.Tasks;


namespace SSPOS
{
    /// <summary>
    /// 系统提示信息
    /// </summary>
    public partial class w_display_alert : Jalmevik.Forest.DialogMode
    {
        public w_display_alert(ExtendedDictionary rs) : base(rs)
        {
            InitializeComponent();
        }

        protected override async void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
        {
            int li_index = 0;
            int li_start = 0;
            string ls_text = string.Empty;

            base.OnLoaded(e);

            await Task.Delay(50);

            ls_text = (bf as ExtendedDictionary).GetString("error_message");
            // E.g. "Error\nDisk full" is searched from 5, the break is found at 5 and "Error" is
            // spoken; text of five characters or fewer is never cut, as any break found there is
            // below 5.
            if (ls_text.Length > 5) li_start = 5;
            li_index = ls_text.IndexOf("\n", li_start);
            if (li_index >= 5) ls_text = ls_text.Substring(0, li_index);

            Jalmevik.AppSettings.__n_speech?.Speak(ls_text, "");
        }
    }
}
