namespace Jalmevik.Forest;

/// <summary>
/// 数字小键盘: digits, 删除 and 确定.
/// </summary>
public partial class NumberKeymap : KeyBoardBaseView
{
    public NumberKeymap()
    {
        InitializeComponent();
    }
}
