/*
 * Lets the user pick one entry from a list of dictionaries; the constructor numbers each entry
 * before binding, and tapping a row closes the dialog with that row's dictionary.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System.Collections.Generic;
using Jalmevik.Forest;

namespace SSPOS
{
    public partial class w_receipt_choose : DialogMode
    {
        public w_receipt_choose(List<ExtendedDictionary> list) : base(list)
        {
            int t = 1;
            InitializeComponent();
            foreach (ExtendedDictionary dic in list)
            {
                // Numbers from 1 in list order (three items get 1, 2, 3), writing into the
                // caller's dictionaries.
                dic["line_no"] = t;
                t++;
                dic["ri_width"] = 18;
            }
            xlist.ItemsSource = list;
        }

        private void Grid_Tapped(object? sender, Avalonia.Input.TappedEventArgs e)
        {
            // The tapped grid's DataContext is its bound list item.
            var dic = (sender as Control).DataContext as ExtendedDictionary;
            Close(dic);
        }

    }
}
