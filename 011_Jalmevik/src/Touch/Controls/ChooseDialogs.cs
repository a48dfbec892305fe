using System.Collections.Generic;

namespace Touch.Controls
{
    /// <summary>
    /// 会员列表: the card list of SSPOS.w_vip_cards_list, for ShowDialog("Touch.Controls.w_customers_list").
    /// </summary>
    public class w_customers_list : SSPOS.w_vip_cards_list
    {
        public w_customers_list(List<ExtendedDictionary> list) : base(list)
        {
        }
    }

    /// <summary>
    /// 尺码/颜色选择: code_list rows (code, name) in SSPOS.w_basic_choose.
    /// </summary>
    public class w_code_list_choose : SSPOS.w_basic_choose
    {
        public w_code_list_choose(List<ExtendedDictionary> list) : base(list)
        {
        }
    }

    /// <summary>
    /// 商品列表: SSPOS.w_commodity_list under the name the callers give.
    /// </summary>
    public class w_commodity_list : SSPOS.w_commodity_list
    {
        public w_commodity_list(List<ExtendedDictionary> list) : base(list)
        {
        }
    }
}
