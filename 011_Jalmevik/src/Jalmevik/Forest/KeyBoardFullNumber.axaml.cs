namespace Jalmevik.Forest;

/// <summary>
/// 数字键盘 of the full keyboard: digits, 删除, ABC (the page swaps the letters back) and 确定.
/// </summary>
public partial class KeyBoardFullNumber : KeyBoardBaseView
{
    public KeyBoardFullNumber()
    {
        InitializeComponent();
    }
}
