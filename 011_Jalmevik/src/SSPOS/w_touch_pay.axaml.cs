/*
 * A touch-screen payment window built on w_pay that shows the current Bill's amounts through the
 * bf fields and routes input into the shared Fun payment routines. Input arrives three ways: Enter
 * in txtPayInfo, on-screen keypad keys, and tapped labels or borders. Keyboard focus is held on
 * txtPayInfo throughout. After a cash or credit entry, once Bill.paid reaches the smaller of
 * pay_total and total, the handler runs the total step and closes through cmbEnter_Clicked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Data;
using SSPOS;
using Touch.Dialogs;
using s = g.xapi;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace SSPOS
{
    public partial class w_touch_pay : w_pay
    {
        public w_touch_pay(ExtendedDictionary rs, string ls_barcode) : base(rs, ls_barcode)
        {
            this.InitializeComponent();

            txtPayInfo.LostFocus += EntryBarcode_LostFocus;
            txtPayInfo.KeyDown += TxtPayInfo_KeyDown;
        }

        protected override async void OnLoaded(RoutedEventArgs e)
        {
            // Seeds the four display keys with empty strings before base.OnLoaded runs, so they
            // already exist in bf during the base load.
            string ls_column = "total_yuan,total_fen,tender,paid";
            var sss = ls_column.Split(',');
            foreach (var kk in sss)
            {
                if (string.IsNullOrEmpty(kk)) continue;
                bf[kk] = "";
            }

            base.OnLoaded(e);

            CurrentEntry = this.txtPayInfo;
            Keypad.CurrentEntry = this.txtPayInfo;
            Keypad.KeyPressed += kbs_KeyPressed;

            // Splits the amount due into whole and fractional parts; for pay_total 123.45,
            // Math.Truncate gives 123 and the "0.00" text is "123.45".
            bf["total_yuan"] = Math.Truncate(Bill.pay_total);
            bf["total_fen"] = "." + s.right(Bill.pay_total.ToString("0.00"), 2);

            bf["tender"] = Bill.tender > 0 ? Bill.tender : 0;
            bf["paid"] = Bill.paid;

            // The handler yields here, so focus is applied about 200 ms after loading rather than
            // at once.
            await Task.Delay(200);

            txtPayInfo.Focus();
        }

        private async void TxtPayInfo_KeyDown(object sender, KeyEventArgs e)
        {
            string ls_barcode = string.Empty;

            if (e.Key != Key.Enter) return;

            TextBox textbox = sender as TextBox;
            if (textbox != null) ls_barcode = textbox.Text ?? "";

            if (string.IsNullOrEmpty(ls_barcode)) return;

            // Only entries longer than six characters go to StartPay; shorter text stays in the
            // box untouched.
            if (ls_barcode.Length > 6)
            {
                await StartPay(ls_barcode);
            }
        }

        private void EntryBarcode_LostFocus(object sender, RoutedEventArgs e)
        {
            // Focus is pulled back whenever the box loses it, so typed or scanned input keeps
            // landing in txtPayInfo.
            txtPayInfo.Focus();
        }

        public void Label_Tapped(object sender, TappedEventArgs e)
        {
            string ls_text = string.Empty;

            if (sender is Label m) ls_text = m.Content as string;

            switch (ls_text)
            {
                case "退出":
                case "取消":
                    // Both the exit and cancel captions cancel the payment; any other label text
                    // does nothing.
                    cmbCancel_Clicked(null, null);
                    return;
            }
        }

        private async void kbs_KeyPressed(object arg1, string arg2)
        {
            string ls_text = string.Empty;
            string ls_start = string.Empty;
            string ls_end = string.Empty;
            int li_index = 0;
            bool lb_return = false;
            int li_rc = 0;

            ls_text = arg2;

            switch (ls_text)
            {
                case "确定":
                case "现金":
                    Fun.iCommand = txtPayInfo.Text ?? "";
                    // Rejects a numeric entry more than 500 above the amount due; with pay_total
                    // 80, 581 is refused but 580 is accepted.
                    if (Fun.iCommand != string.Empty && s.IsNumber(Fun.iCommand) && Convert.ToDecimal(Fun.iCommand) > Bill.pay_total + 500)
                    {
                        await uf_errorwait("错误的付款!");
                        return;
                    }

                    // The cash pay mode is forced in the shared setup before every cash entry is
                    // processed.
                    Fun.SYS.posetup["CashPayWay"] = "叠加";
                    li_rc = await Fun.ue_key_cash();
                    // The 0.001 tolerance absorbs rounding; with paid 50, pay_total 50 and total
                    // 52, the minimum is 50 and the bill completes.
                    if (li_rc == 1 && Bill.paid + 0.001m >= Math.Min(Bill.pay_total, Bill.total))
                    {
                        li_rc = await Fun.ue_key_total();
                        if (li_rc == 1)
                        {
                            // Waits two seconds before closing, unlike the total key, which closes
                            // first and then waits briefly.
                            await Task.Delay(2000);
                            cmbEnter_Clicked(null, null);
                        }

                        return;
                    }

                    // When the bill is still short, this refreshes the displayed tender and paid
                    // amounts and clears the box for the next amount.
                    bf["tender"] = Bill.tender > 0 ? Bill.tender : 0;
                    bf["paid"] = Bill.paid;

                    txtPayInfo.Text = "";
                    break;
                case "总计":
                    li_rc = await Fun.ue_key_total();
                    if (li_rc == 1)
                    {
                        cmbEnter_Clicked(null, null);
                        await Task.Delay(200);
                    }
                    break;
            }
        }

        private async void Border_Tapped(object sender, TappedEventArgs e)
        {
            string ls_name = string.Empty;
            int li_rc = 0;

            Border border = sender as Border;
            if (border != null)
            {
                ls_name = border.Name;
            }

            switch (ls_name)
            {
                case "border_credit":
                    Fun.iCommand = txtPayInfo.Text ?? "";
                    // The credit handler's return code is overwritten unused; completion depends
                    // only on Bill.id being positive and the paid check.
                    li_rc = Fun.ue_key_creditcard();
                    if (Bill.id > 0 && Bill.paid + 0.001m >= Math.Min(Bill.pay_total, Bill.total))
                    {
                        li_rc = await Fun.ue_key_total();
                        if (li_rc == 1)
                        {
                            cmbEnter_Clicked(null, null);
                            await Task.Delay(200);
                        }

                        return;
                    }
                    break;
            }
        }
    }
}
