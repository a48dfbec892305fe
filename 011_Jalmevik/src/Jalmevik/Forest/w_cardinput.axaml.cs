using Avalonia.Input;

namespace Jalmevik.Forest;

/// <summary>
/// 刷卡: card number swiped or typed. Returns bf with the number in txtInfo; isHandInput and LRC
/// tell the caller how it came in. A reader sends ";number?" (the check characters, if any,
/// after '?'); anything else was typed by hand.
/// </summary>
public partial class w_cardinput : DialogMode
{
    public bool isHandInput = true;
    public string LRC = string.Empty;

    public w_cardinput(ExtendedDictionary rs) : base(rs)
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
        if (xdic != null)
        {
            string ls_text = xdic.GetString("txtInfo").Trim();
            int li_end = ls_text.IndexOf('?');
            isHandInput = !(ls_text.StartsWith(";") || ls_text.StartsWith("；"));
            if (!isHandInput && li_end > 0)
            {
                LRC = ls_text.Substring(li_end + 1);
                ls_text = ls_text.Substring(0, li_end + 1);
            }
            xdic["txtInfo"] = ls_text;
        }
        base.Close(xdic);
    }
}
