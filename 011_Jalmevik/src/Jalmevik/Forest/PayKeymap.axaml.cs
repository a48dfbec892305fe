namespace Jalmevik.Forest;

/// <summary>
/// 付款小键盘: digits, 删除, 总计 and 现金 (pays the typed amount).
/// </summary>
public partial class PayKeymap : KeyBoardBaseView
{
    public PayKeymap()
    {
        InitializeComponent();
    }
}
