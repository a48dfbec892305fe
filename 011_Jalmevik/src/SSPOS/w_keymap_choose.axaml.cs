/*
 * Numbers each record, shows them in the list, and closes with the tapped row's record as the
 * dialog result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System.Collections.Generic;


namespace SSPOS
{
    /// <summary>
    /// 查询套餐
    /// </summary>
    public partial class w_keymap_choose : Jalmevik.Forest.DialogMode
    {
        public w_keymap_choose(List<ExtendedDictionary> list) : base(list)
        {
            int li_index = 0;

            InitializeComponent();

            foreach (var x in list)
            {
                x["line_no"] = ++li_index;
                x["ri_width"] = 18;
            }

            this.xlist.ItemsSource = list;
        }

        private void Grid_Tapped(object sender, TappedEventArgs e)
        {
            // The tapped control's DataContext is the row record; if it isn't an
            // ExtendedDictionary, the dialog closes with null.
            this.Close((sender as Control).DataContext as ExtendedDictionary);
        }
    }
}
