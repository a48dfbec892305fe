namespace Jalmevik.Forest;

/// <summary>
/// 确认提示: 确定返回 bf, 取消返回 null
/// </summary>
public partial class w_confirm : DialogMode
{
    public w_confirm(ExtendedDictionary rs) : base(rs)
    {
        this.InitializeComponent();
        this.txtMessage.Text = rs.GetString("error_message");
    }
}
