/*
 * Lets the cashier overwrite the total of the last bulk-goods line on the current bill, and works
 * out which coupons a bill earns. ue_key_bulkcargo reads the last line and its sh_tld settings,
 * then rescales either the quantity or the unit price to the typed total. It asks for permission
 * when the total rises, or when it falls below what an active self-discount promotion allows, then
 * writes the line and reloads the bill. The two wrappers build a parameter dictionary for the
 * coupon overload that takes one. That overload either hands off to a store consumption rule or
 * sums product and category "spend x, get y" rules into one result row per rule tier.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Avalonia.Controls;
using g;
using static g.g;
using Forest.Core;
using System.Linq;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Escapes a value for use inside a quoted SQL literal by doubling backslashes and single
        /// quotes, so a'b becomes a''b.
        /// </summary>
        private static string uf_sqlvalue(object value)
        {
            return Convert.ToString(value).Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Returns 1 after the line is updated, or 0 when input is rejected, nothing changes,
        /// permission is refused or the update fails.
        /// </summary>
        public int ue_key_bulkcargo()
        {
            decimal damount = 0;
            string iCheck = string.Empty;
            int istype = 0, isplu = 0;
            decimal amount = 0, sum_sell = 0, olprice = 0, hydiscount = 0, skddjmny = 0, price = 0;
            string scode = string.Empty;
            IDataReader lds_info = null;
            // The bill must exist and have a last entered line, because every query below targets
            // Bill.id and Bill.lastrow.
            if (Bill.id <= 0 || Bill.lastrow <= 0)
            {
                uf_errornowait("未录入商品");
                return 0;
            }

            // iCommand holds the typed amount; it must be numeric, positive and no more than
            // 9999999.
            if (!base_function.IsNumber(iCommand))
            {
                uf_errornowait("错误的散货金额");
                return 0;
            }
            damount = decimal.Parse(iCommand);
            if (damount <= 0)
            {
                uf_errornowait("散货金额输入错误");
                return 0;
            }
            if (damount > 9999999)
            {
                uf_errornowait("价格输入错误");
                return 0;
            }
            // Only a line whose code exists in sh_tld and whose type is not 作废 or 删除 may be
            // changed this way.
            iCheck = string.Format("select 1 from salesitems,sh_tld where salesitems.id={0} and salesitems.line_no={1} and salesitems.code=sh_tld.code and salesitems.type not in ('作废','删除')", Bill.id, Bill.lastrow);
            if (!sqlca.Exists(iCheck))
            {
                uf_errorwait("只有散货允许使用此功能!");
                return 0;
            }
            // When price is null, the old unit price falls back to sum_sell / amount.
            iCheck = string.Format("select sh_tld.jjfs,salesitems.amount,salesitems.sum_sell,ifnull(salesitems.price,salesitems.sum_sell / salesitems.amount) as price,salesitems.code,salesitems.isplu from salesitems,sh_tld where salesitems.id={0} and salesitems.line_no={1} and salesitems.code=sh_tld.code", Bill.id, Bill.lastrow);
            using (lds_info = sqlca.GetTableReader(iCheck))
            {
                if (lds_info.Read())
                {
                    // Null columns fall back to 0 or an empty code, so a missing row leaves every
                    // value at zero.
                    istype = lds_info.IsDBNull(0) ? 0 : lds_info.GetInt32(0);
                    amount = lds_info.IsDBNull(1) ? 0 : lds_info.GetDecimal(1);
                    sum_sell = lds_info.IsDBNull(2) ? 0 : lds_info.GetDecimal(2);
                    olprice = lds_info.IsDBNull(3) ? 0 : lds_info.GetDecimal(3);
                    scode = lds_info.IsDBNull(4) ? string.Empty : lds_info.GetString(4);
                    isplu = lds_info.IsDBNull(5) ? 0 : lds_info.GetInt32(5);
                }
            }
            // A total equal to the current one writes nothing and returns 0.
            if (sum_sell == damount) return 0;
            if (sum_sell < damount)
            {
                // Raising the total recomputes the quantity at the old price when the line is a
                // PLU or shje_fs is not 折扣方式; for example, old price 5 and new total 15 give
                // amount 3. Otherwise the quantity stays and the unit price rises. Either way
                // permission is required.
                if ((isplu == 1 || SYS.posetup["shje_fs"] != "折扣方式") && olprice != 0) amount = damount / olprice;
                if (!uf_checkpur("ue_key_bulkcargo")) return 0;
                // Jjfs 1 forces a whole quantity of at least 1: 2.4 becomes 2, and 0.3 rounds to 0
                // and becomes 1.
                if (istype == 1) amount = Math.Round(amount, 0) <= 0 ? 1 : Math.Round(amount, 0);
            } 
            else
            {
                // Lowering the total rescales the quantity only in 数量同步 mode; otherwise the
                // quantity stays and the lower unit price acts as a discount.
                if (SYS.posetup["shje_fs"] == "数量同步" && olprice != 0) amount = damount / olprice;
                skddjmny = damount / amount;
                // Hydiscount is the new unit price as a percentage of the old one: total 8 over
                // amount 2 gives 4, and against an old price of 5 that is 80.
                hydiscount = olprice > 0 ? (skddjmny / olprice * 100) : 100;
                // Looks up an active 商品自主打折促销 entry for this code, valid for today's date and the
                // current time.
                iCheck = string.Format(@"select agio*1.0 from pop_info where pop_info.code='{0}' 
					and pop_info.bill_type='商品自主打折促销'
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
					and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.starttime<=date_format(now(),'%H:%i')
					and pop_info.endtime>=date_format(now(),'%H:%i')", uf_sqlvalue(scode));
                using (lds_info = sqlca.GetTableReader(iCheck))
                {
                    if (lds_info.Read())
                    {
                        // A null agio becomes -1, so no permission is asked; agio 90 against
                        // hydiscount 80 would require it.
                        price = lds_info.IsDBNull(0) ? -1 : lds_info.GetDecimal(0);
                        if (price > hydiscount)
                        {
                            if (!uf_checkpur("ue_key_bulkcargo")) return 0;
                        }
                    }
                    else
                    {
                        // With no active promotion, any price reduction needs permission.
                        if (!uf_checkpur("ue_key_bulkcargo")) return 0;
                    }
                }
            }

            // The unit price is stored as total over quantity rounded to 2 places; for example, 15
            // over 3 gives 5.00.
            iCheck = string.Format("update salesitems set amount={2},sum_sell={3},sell_price=round({3} / {2},2) where id={0} and line_no={1};", Bill.id, Bill.lastrow, amount, damount);
            try
            {
                sqlca.ExecuteTransaction(iCheck);
            }
            catch (Exception err)
            {
                uf_errorwait(err.Message);
                return 0;
            }
            // Reloads the bill so the screen shows the rewritten line.
            uf_reload_billinfo();
            return 1;
        }

        public int ue_key_cardfq()
        {
            // Builds parameters for the bak table with a fixed date and the current receipt, then
            // discards the rules returned and always reports 1.
            xdic js = new xdic();
            js["tbname"] = "bak";
            js["selldate"] = "2000-01-01";
            js["posid"] = iw_parent.SYS.posid;
            js["receipt"] = Bill.receipt;
            uf_cardfq(sqlca, js);

            return 1;
        }

        /// <summary>
        /// Builds parameters for the live salesitems table with today's date and a region marker,
        /// and returns the computed coupon rows.
        /// </summary>
        public List<xdic> uf_cardfq(IForestConnection hc, bill_status bs)
        {
            xdic js = new xdic();
            js["tbname"] = "salesitems";
            js["selldate"] = DateTime.Today.ToString("yyyy-MM-dd");
            js["posid"] = iw_parent.SYS.posid;
            js["receipt"] = bs.receipt;
            js["region"] = "增加用户选券接口";
            List<xdic> rows = uf_cardfq(sqlca, js);
            return rows;
        }
        /// <summary>
        /// Reads only receipt and vip_type itself; the whole dictionary is passed on to uf_wkqfq
        /// when a store rule applies.
        /// </summary>
        public List<xdic> uf_cardfq(IForestConnection hc, xdic js)
        {
            string sql = string.Empty;
            string billid = js.GetString("receipt");
            List<xdic> rows = null;
            decimal dsum = 0, dmax = 0;
            string wkq = string.Empty;
            string vip_type = js.GetString("vip_type");
            //最终送券规则数据集
            List<xdic> ls_detail = new List<xdic>();
            sql = "select 1 from wkq_type where enddate>=date_format(now(),'%Y-%m-%d')";
            wkq = hc.GetString(sql);
            // Returns null when no coupon type is still unexpired.
            if (wkq == string.Empty) return null;
            sql = string.Format("select 1 from salestender where id='{0}' and payment='微卡券';", uf_sqlvalue(billid));
            // Returns null when the bill was already paid with the 微卡券 tender.
            if (hc.GetString(sql) != string.Empty) return null;

            //添加微淘消费送卷的优先级最高标志
            sql = string.Format(@"select * from wkq_rule where startdate<=date_format(now(),'%Y-%m-%d') and enddate>=date_format(now(),'%Y-%m-%d') and bill_type='消费送券规则' and organ='{0}' limit 1", uf_sqlvalue(SYS.Organ));
            var wkq_rule = hc.GetSQLJSon(sql);
            if (wkq_rule != null && wkq_rule.Count > 0)
            {
                // An active 消费送券规则 for this store takes precedence, and its result is returned
                // without evaluating the product or category rules.
                return uf_wkqfq(hc, wkq_rule[0], js);
            }

            //商品满x金额送y券
            sql = string.Format(@"select
	salefq_info.billid as billid,
	salefq_info.organ,
	salefq_info.depart,
	salefq_info.code as rCode,
	s1.STYPE,
	s1.TTYPE,
	s1.sum_sell,
	s1.money_pre,
	(case when s1.max_amou<=0 then 9999 else s1.max_amou end) as max_amou,
	salefq_info.startdate,
	salefq_info.starttime,
	salefq_info.enddate,
	salefq_info.endtime,
	salefq_info.parm,
	salefq_info.spfw,
	commodity.code,
	commodity.name,
	commodity.spec,
	commodity.unit,
	salesitems.amount,
	salesitems.sum_sell as sum_price,
	salesitems.line_no,
	salesitems.selltype,
	(case when salefq_info.spfw='正价商品' and salesitems.selltype>=2 then '禁用' else salefq_info.state end) as state
from salesitems,commodity,salefq_info inner join salefq_info s1 on s1.id=salefq_info.billid
where salefq_info.type='送券规则'
	and salefq_info.enddate>=date_format(now(),'%Y-%m-%d')
	and salefq_info.startdate<=date_format(now(),'%Y-%m-%d')
	and salefq_info.depart='商品'
	and salefq_info.billid<>''
	and salesitems.id='{0}'
	and commodity.code=salesitems.code
	and salesitems.code=salefq_info.code
	and (salefq_info.vip_type='' or (salefq_info.vip_type like '%{1}%' and  '{1}'<>'') )
	and salesitems.selltype<(case when salefq_info.spfw='非特价商品' then 2 else 9999 end)
order by 
	salesitems.line_no asc,s1.sum_sell desc;", uf_sqlvalue(billid), uf_sqlvalue(vip_type));
            // Product rules join each rule line to its header s1 via billid. A max_amou of 0 or
            // less becomes 9999. 正价商品 rules mark lines with selltype 2 or more as 禁用, and 非特价商品
            // rules exclude those lines entirely.
            rows = hc.GetSQLJSon(sql);
            //大类满x金额送y券
            sql = string.Format(@"select
	salefq_info.billid as billid,
	salefq_info.organ,
	salefq_info.depart,
	salefq_info.code as rCode,
	s1.STYPE,
	s1.TTYPE,
	s1.sum_sell,
	s1.money_pre,
	(case when s1.max_amou<=0 then 9999 else s1.max_amou end) as max_amou,
	salefq_info.startdate,
	salefq_info.starttime,
	salefq_info.enddate,
	salefq_info.endtime,
	salefq_info.parm,
	salefq_info.spfw,
	commodity.code,
	commodity.name,
	commodity.spec,
	commodity.unit,
	salesitems.amount,
	salesitems.sum_sell as sum_price,
	salesitems.line_no,
	salesitems.selltype,
	(case when salefq_info.spfw='正价商品' and salesitems.selltype>=2 then '禁用' else salefq_info.state end) as state
from salesitems,commodity,salefq_info inner join salefq_info s1 on s1.id=salefq_info.billid
where salefq_info.type='送券规则'
	and salefq_info.enddate>=date_format(now(),'%Y-%m-%d')
	and salefq_info.startdate<=date_format(now(),'%Y-%m-%d')
	and salefq_info.depart='类别'
	and salefq_info.billid<>''
	and salesitems.id='{0}'
	and commodity.code=salesitems.code
	and commodity.sort like concat(salefq_info.code,'%')
	and (salefq_info.vip_type='' or (salefq_info.vip_type like '%{1}%' and '{1}'<>'') )
	and salesitems.selltype<(case when salefq_info.spfw='非特价商品' then 2 else 9999 end)
order by
	length(salefq_info.code) desc,salesitems.line_no asc,s1.sum_sell desc;", uf_sqlvalue(billid), uf_sqlvalue(vip_type));
            // Category rules match a commodity sort by the rule code as a prefix, with longer and
            // more specific codes ordered first.
            var ls_all = hc.GetSQLJSon(sql);
            //去重
            foreach (xdic rs in ls_all)
            {
                // A category row is dropped when a product row already covers the same line with
                // the same threshold and coupon value, so product rules win.
                var same = rows.FindAll(row => { return row.GetString("line_no") == rs.GetString("line_no") && row.GetDecimal("sum_sell") == rs.GetDecimal("sum_sell") && row.GetDecimal("money_pre") == rs.GetDecimal("money_pre"); });
                if (same != null && same.Count > 0) continue;
                rows.Add(rs);

            }

            //分组
            var txxx = rows.GroupBy(row => new Tuple<string, string, decimal, decimal, decimal,string>(row.GetString("billid"), row.GetString("ttype"), row.GetDecimal("sum_sell"), row.GetDecimal("money_pre"), row.GetDecimal("max_amou"),row.GetString("stype")));

            // Collects the line numbers already used by a tier that fired, so each sale line
            // counts toward at most one tier; tiers are visited in order of first appearance.
            List<string> linenos = new List<string>();
            foreach (var group in txxx)
            {
                var items = rows.FindAll(row => row.GetString("billid") == group.Key.Item1 && row.GetString("ttype") == group.Key.Item2 && row.GetDecimal("sum_sell") == group.Key.Item3 && row.GetDecimal("money_pre") == group.Key.Item4 && !linenos.Contains(row.GetString("line_no")));
                //重新计算细项总和
                dsum = rows.Sum(row => row.GetString("billid") == group.Key.Item1 && row.GetString("ttype") == group.Key.Item2 && row.GetDecimal("sum_sell") == group.Key.Item3 && row.GetDecimal("money_pre") == group.Key.Item4 && row.GetString("state") == "正常" && !linenos.Contains(row.GetString("line_no")) ? row.GetDecimal("sum_price") : 0);
                if (dsum >= group.Key.Item3 && items != null && items.Count > 0)
                {
                    //计入已消费行次，防止重复计算
                    linenos.AddRange(items.Select(row => row.GetString("line_no")));
                    //可送券次数为大于当前优惠的最高优惠

                    dmax = Math.Truncate(dsum / group.Key.Item3);
                    if (dmax > group.Key.Item5) dmax = group.Key.Item5;
                    xdic rs = new xdic();
                    rs["billid"] = group.Key.Item1;
                    rs["ttype"] = group.Key.Item2;
                    rs["sum_sell"] = group.Key.Item3;
                    rs["money_pre"] = group.Key.Item4;
                    rs["max_amou"] = group.Key.Item5;
                    rs["stype"] = group.Key.Item6;
                    rs["sum_price"] = dsum;
                    rs["total"] = dsum;
                    rs["send_amou"] = dmax;
                    // With money_pre 20 and 2 coupons, send_money is 40.
                    rs["send_money"] = dmax * rs.GetDecimal("money_pre");
                    ls_detail.Add(rs);
                }
            }
            // The result is empty, not null, when no tier reached its threshold.
            return ls_detail;
        }
    }
}
