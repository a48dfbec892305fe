using System.Collections.Generic;

namespace Jalmevik.Forest;

/// <summary>
/// 会员选择: the card list of SSPOS.w_vip_cards_list; the tapped row comes back.
/// </summary>
public class w_customer_choose : SSPOS.w_vip_cards_list
{
    public w_customer_choose(List<ExtendedDictionary> list) : base(list)
    {
    }
}
