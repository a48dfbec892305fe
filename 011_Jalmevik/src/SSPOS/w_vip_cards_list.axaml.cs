/*
 * Shows a list of dictionaries as a dialog to pick from: each row gets a number and a width before
 * binding, and tapping a row closes the dialog with that row.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System.Collections.Generic;
using Jalmevik.Forest;

namespace SSPOS
{
    using global::Avalonia.Controls;
    using global::Avalonia.Input;
    using System.Collections.Generic;
    public partial class w_vip_cards_list : DialogMode
    {
        public w_vip_cards_list(List<ExtendedDictionary> list):base(list)
        {
            int a = 1;
            InitializeComponent();
            foreach(var x in list)
            {
                // Numbers rows from 1 in list order, so the third entry gets line_no 3; the
                // caller's dictionaries are changed in place.
                x["line_no"] = a;
                a++;
                x["ri_width"] = 18;
            }
            this.xlist.ItemsSource = list;
        }

        private void Grid_Tapped(object sender, TappedEventArgs e)
        {
            // The tapped row's DataContext is its bound dictionary.
            var src = (sender as Control).DataContext as ExtendedDictionary;
            this.Close(src);
        }

    }
}
