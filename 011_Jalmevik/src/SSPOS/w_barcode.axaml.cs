/*
 * Dialog that closes with bf when Return is pressed, after base key handling has run; other keys
 * leave it open.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Jalmevik.Forest;

namespace SSPOS
{
    public partial class w_barcode : DialogMode
    {
        public w_barcode(ExtendedDictionary rs) : base(rs)
        {
            this.InitializeComponent();
        }


        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Return)
            {
                this.Close(bf);
            }

        }
    }

}
