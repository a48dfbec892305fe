using Avalonia.Controls;
using Avalonia.Input;

namespace Jalmevik.Forest;

/// <summary>
/// 储值卡付款确认: shows the card read from the server (js) and takes the amount to pay (cur_pay)
/// and the card password. 确定 returns bf, which holds every field of js; 取消 returns null.
/// </summary>
public partial class w_cardmoney : DialogMode
{
    public w_cardmoney(ExtendedDictionary js) : base(js)
    {
        InitializeComponent();
    }

    private void TextBox_GotFocus(object sender, GotFocusEventArgs e)
    {
        CurrentEntry = sender as TextBox;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Enter) Close(bf);
    }
}
