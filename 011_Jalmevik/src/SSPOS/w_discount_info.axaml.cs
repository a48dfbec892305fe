/*
 * Dialog built from one record that, once loaded, reads the record's error_message text aloud
 * through the shared speech object, if one is set.
 */
using Avalonia;
using System;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Controls;

namespace SSPOS
{
    /// <summary>
    /// 整单优惠积分
    /// </summary>
    public partial class w_discount_info : Jalmevik.Forest.DialogMode
    {
        public w_discount_info(ExtendedDictionary rs) : base(rs)
        {
            InitializeComponent();
        }

        protected override async void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
        {
            base.OnLoaded(e);

            // Speech starts 50 ms after the load event rather than inside it.
            await Task.Delay(50);

            Jalmevik.AppSettings.__n_speech?.Speak((bf as ExtendedDictionary).GetString("error_message"), "");
        }
    }
}
