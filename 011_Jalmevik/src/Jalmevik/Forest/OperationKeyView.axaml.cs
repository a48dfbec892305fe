namespace Jalmevik.Forest;

/// <summary>
/// 对话框小键盘: digits, 删除, 取消 and 确定; the dialog closes on 取消/确定.
/// </summary>
public partial class OperationKeyView : KeyBoardBaseView
{
    public OperationKeyView()
    {
        InitializeComponent();
    }
}
