/*
 * Payment dialog built on w_pay whose scan result starts a payment; tapping the label cancels and
 * tapping the image starts the scanner.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Touch.Dialogs;

namespace SSPOS;

public partial class w_hand_pay : w_pay
{
    public w_hand_pay(ExtendedDictionary rs, string ls_barcode) : base(rs, ls_barcode)
    {
        InitializeComponent();
    }

    // 取消
    public void Label_Tapped(object? sender, TappedEventArgs e)
    {
        cmbCancel_Clicked(null, null);
    }

    private void Image_Tapped(object? sender, TappedEventArgs e)
    {
        Com.Zxing.Launcher.Wrapper.Default.Start();
    }
    protected override void scancompleted(string result)
    {
        // The payment task is discarded, not awaited, so this override returns at once.
        _ = StartPay(result);
    }
}
