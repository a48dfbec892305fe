namespace Jalmevik.Forest;

/// <summary>
/// 全键盘: letters, 删除, 数字 (the page swaps in the number pad) and 确定.
/// </summary>
public partial class KeyBoardFullView : KeyBoardBaseView
{
    public KeyBoardFullView()
    {
        InitializeComponent();
    }
}
