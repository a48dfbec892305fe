/*
 * Shows receipt entries in a dialog, numbering them from 1 and giving each an ri_width of 18
 * before binding them to xlist; tapping a row closes with that row's dictionary, while the button
 * closes with bf marked clearall.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using System.Collections.Generic;


using Velvovio;
using Microsoft.Win32;

using Avalonia;
using Avalonia.Controls.Primitives;

using Avalonia.Layout;
using Avalonia.Data.Core;

namespace SSPOS
{
    public partial class w_receipt_proc : Jalmevik.Forest.DialogMode
    {

        public w_receipt_proc(List<ExtendedDictionary> list) : base(list)
        {
            // The counter starts at 1, so three entries get line_no 1, 2 and 3 in list order.
            int no = 1;
            InitializeComponent();
            foreach (var it in list)
            {
                it["line_no"] = no;
                no++;
                it["ri_width"] = 18;
            }
            // Binding happens after the loop, so every entry already carries line_no and ri_width.
            this.xlist.ItemsSource = list;
        }

        private void Grid_Tapped(object sender, Avalonia.Input.TappedEventArgs e)
        {
            // The tapped element's DataContext is the row's dictionary, which becomes the dialog
            // result.
            base.Close((sender as Avalonia.Controls.Control).DataContext as ExtendedDictionary);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.bf["clearall"] = "YES";
            // Unlike a row tap, the result here is bf rather than a row.
            base.Close(this.bf);
        }
    }
}
