/*
 * Shows a list of rows in a dialog. The typed text filters them by name or code, and tapping a row
 * closes the dialog and returns that row. Cancel closes it and returns null.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SSPOS
{
    public partial class w_basic_choose : Jalmevik.Forest.DialogMode
    {
        List<ExtendedDictionary> list = null;
        public w_basic_choose(List<ExtendedDictionary> __list) : base(__list)
        {
            int line = 1;
            InitializeComponent();

            foreach (var item in __list)
            {
                // Numbers the rows from 1 in list order. This writes into the caller's own
                // dictionaries, so the caller sees these keys afterwards.
                item["line_no"] = line++; item["ri_width"] = 18;
            }

            list = __list;
            xlist.ItemsSource = list;
        }
        protected override async void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);

            // The short delay lets the dialog finish loading before the entry takes keyboard
            // focus.
            await Task.Delay(100);
            EntryBarcode.Focus();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.Key == Key.Enter)
            {
                // Enter runs the same filter as the button. Null arguments are fine because the
                // handler never reads them.
                Button_Click(null, null);
            }
        }

        private void Grid_Tapped(object sender, TappedEventArgs e)
        {
            // The tapped row's data context is the list row, and it becomes the dialog's result.
            this.Close((sender as Control).DataContext as ExtendedDictionary);
        }

        private void MoreItem_Tapped(object sender, TappedEventArgs e)
        {
        }

        private void cmbCancel_Tapped(object sender, TappedEventArgs e)
        {
            this.Close(null);
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string ls_text = string.Empty;

            ls_text = (EntryBarcode.Text ?? string.Empty).Trim();
            // Blank input returns without resetting the list, so whatever filter was last applied
            // stays visible.
            if (ls_text == string.Empty) return;

            var s = list.FindAll((row) =>
            {
                // This is a case-sensitive substring match. For example, "ab" matches "Cabin" but
                // not "CAB".
                return row.GetString("name").IndexOf(ls_text) >= 0 || row.GetString("code").IndexOf(ls_text) >= 0;
            });

            // Each search runs over the full list, not over the previous result.
            xlist.ItemsSource = s;
        }
    }
}
