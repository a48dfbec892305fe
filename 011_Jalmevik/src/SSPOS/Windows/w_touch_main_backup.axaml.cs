/*
 * Builds a touch POS window from its markup, then hands the markup's list and barcode entry to the
 * inherited fields; duplicate-using warnings are silenced.
 */
#pragma warning disable CS0105

using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Velvovio;
using SSPOS;
using static System.Net.Mime.MediaTypeNames;

namespace SSPOS.Windows
{
    public partial class w_touch_main_backup : w_pos_touch
    {



        public w_touch_main_backup(ExtendedDictionary _receid, string __barcode = "") : base(_receid, __barcode)
        {
            // Must run first, because loading the markup is what fills __xlist and __EntryBarcode
            // before they are copied.
            InitializeComponent();
            this.xlist = this.__xlist;
            this.EntryBarcode = this.__EntryBarcode;
        }

    }
}
