using Avalonia.Input;

namespace Jalmevik.Forest;

/// <summary>
/// 输入框: one line of text (barcode, receipt number, price, quantity). 确定 or Enter returns bf
/// with the text in txtInfo (and txtInput); 取消 returns null. rs may preset tips and txtInfo.
/// </summary>
public partial class w_invoice : DialogMode
{
    public w_invoice() : this(null)
    {
    }

    public w_invoice(ExtendedDictionary rs) : base(rs)
    {
        InitializeComponent();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Enter) Close(bf);
    }

    public override void Close(ExtendedDictionary xdic = null)
    {
        if (xdic != null) xdic["txtInput"] = xdic["txtInfo"];
        base.Close(xdic);
    }
}
