/*
 * Applies the bill's promotions to the current bill (Bill.id) in a set order: bundle deals,
 * exchange purchases, quantity-reach deals and the rows returned by uf_hyth. Each step works on
 * salesitems rows, through SQL and through in-memory g.xdic lists. After a step changes rows,
 * uf_reload_billinfo refreshes Bill, and the drop in Bill.pay_total or the summed line discounts
 * is stored in dic under the step's label and added to 总优惠金额. The sales.xj flag marks a bill whose
 * promotions were kept, and such a bill is skipped on entry. A run with ab_exec false that finds a
 * discount restores the lines loaded before the bundle step and returns CANCEL. A run with no
 * discount may instead apply a card discount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Jalmevik;
using Jalmevik.Forest;
using Velvovio.Gui;
using Velvovio.Devices;
using Jalmevik.Maxpos.PAY;
using Jalmevik.MaxList;
using Avalonia.Platform;
using Velvovio.Gui.Themes;
using System.Data;
using Avalonia.VisualTree;
using Avalonia.Input;
using Avalonia.Controls.Primitives;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        //获取优惠信息
        public async Task<object> uf_get_discount(bool ab_exec = false)
        {
            string ls_sql = string.Empty;
            string ls_billid = string.Empty;
            // li_loop holds the number of complete bundles the current bundle bill can form. The
            // start value 99999 is rejected by the 9999 check below.
            decimal li_loop = 99999;
            // Counter for line numbers given to lines split off by the bundle step.
            int li_line_no = 0;
            string ls_code = string.Empty;

            StringBuilder sb = new StringBuilder();


            // dic collects each step's discount under a Chinese label and is what the method
            // returns. 优惠项目 builds a comma-prefixed list of the applied steps, e.g. ",捆绑促销,达量促销".
            g.xdic dic = new g.xdic();
            List<g.xdic> salesitems = null;
            List<g.xdic> salesitems_bak = null;
            decimal ld_total = 0;
            decimal ld_discount = 0;
            List<g.xdic> list2 = new List<g.xdic>();
            // Only its "loop" entry is used, by the rebuild check after the bundle loop.
            g.xdic __rs = new g.xdic();
            // The VIP type is escaped because it is placed inside quoted literals and LIKE
            // patterns in the queries below.
            string ls_vip_type = MySqlConnector.MySqlHelper.EscapeString($"{Bill.vip_type}");
            // ab_yh starts false and is set true only on the paths that finish the calculation.
            // The early null return and the CANCEL path leave it false.
            Bill.ab_yh = false;
            ls_sql = $"select 1 from sales where id={Bill.id} and xj>0";
            // A bill id of zero or below, or a bill whose sales.xj is already above zero, returns
            // null with nothing changed. The ab_exec path at the end sets xj=1, so kept promotions
            // are not applied a second time.
            if (Bill.id <= 0 || sqlca.Exists(ls_sql)) return null;

            // Baseline for measuring the bundle discount after the rebuild.
            dic["优惠前金额"] = Bill.pay_total;

            List<g.xdic> bill = null;
            // The bundle step runs only when the bill has at least one line.
            if (Bill.lastrow >= 1)
            {
                //组合促销基础数据
                ls_sql = $@"select 
					salesitems.*,
					commodity.name,
					commodity.spec,
					commodity.unit,
					commodity.sort,
					commodity.provider,
					commodity.nature,
					'正常' as state
				from salesitems inner join commodity on commodity.code=salesitems.code
				where salesitems.id={Bill.id} 
					and salesitems.type not in ('作废','删除')";
                // The same query runs twice into separate lists. salesitems is rewritten in memory
                // by the bundle step. salesitems_bak stays as loaded and is written back to undo
                // every step when ab_exec is false.
                salesitems = sqlca.GetSQLJSon(ls_sql);
                salesitems_bak = sqlca.GetSQLJSon(ls_sql);
                //当前最大行号
                li_line_no = Bill.lastrow;
                if (salesitems != null && salesitems.Count > 0) //查询出每执行单,可执行的最大次数
                {
                    // Lists, once per billid, each active bundle bill (商品捆绑促销单) with at least one
                    // component code on this bill.
                    ls_sql = $@"select pop_info.billid from pop_info,salesitems where salesitems.id={Bill.id} and salesitems.type not in ('删除','作废') and pop_info.code=salesitems.code
					and pop_info.bill_type='商品捆绑促销单' and pop_info.enddate>=date_format(now(),'%Y-%m-%d') 
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d') group by pop_info.billid";
                    bill = sqlca.GetSQLJSon(ls_sql);
                    if (bill != null && bill.Count > 0)
                    {
                        foreach (var b1 in bill)
                        {
                            // Reset for each bundle bill so every bill gets its own minimum.
                            li_loop = 99999;
                            ls_billid = MySqlConnector.MySqlHelper.EscapeString($"{b1.GetString("billid")}");
                            // A bundle bill is skipped if any of its rows has already ended, even
                            // when other rows are still in range.
                            ls_sql = $"select 1 from pop_info where billid='{ls_billid}' and enddate<date_format(now(),'%Y-%m-%d')";
                            if (!sqlca.Exists(ls_sql))
                            {
                                // For each component code of this bundle bill, total_amou is the
                                // bill quantity of that code that is not voided and not already
                                // bound (selltype 35). The left join keeps components that are
                                // absent from the bill. Only components from departments of the
                                // current organ are read.
                                ls_sql = $@"select pop_info.code,pop_info.amount,pop_info.spec_price,sum(salesitems.amount) as total_amou from pop_info left join salesitems
						on salesitems.id={Bill.id} and salesitems.code=pop_info.code and salesitems.selltype<>35 and salesitems.type not in ('作废','删除')
						where pop_info.billid='{ls_billid}' and ifnull(pop_info.code,'')<>''
							and exists(select 1 from sys_depart where sys_depart.organ='{SYS.Organ}' and sys_depart.code=pop_info.depart)
						group by pop_info.code,pop_info.amount,pop_info.spec_price";
                                var pop_info = sqlca.GetSQLJSon(ls_sql);
                                b1["pop_info"] = pop_info;
                                foreach (var p1 in pop_info)
                                {
                                    // Whole bundles this component supports: needing 2 per bundle
                                    // with 5 on the bill gives truncate(2.5) = 2. The bill's loop
                                    // is the smallest value over all components, so a second
                                    // component needing 1 with 1 on the bill caps it at 1.
                                    decimal li_index = Math.Truncate(p1.GetDecimal("total_amou") / p1.GetDecimal("amount"));
                                    if (li_index < li_loop) li_loop = li_index;
                                }
                                // Zero means some component is short. Values of 9999 and above,
                                // including the start value 99999 left when no component rows came
                                // back, also skip the bill.
                                if (li_loop <= 0 || li_loop >= 9999)
                                {
                                    continue;
                                }
                                b1["loop"] = li_loop;
                                // Becomes positive whenever a bundle bill qualifies, which alone
                                // is enough to trigger the rebuild below.
                                __rs["loop"] = b1.GetDecimal("loop") + li_loop;
                                foreach (var p1 in pop_info)
                                {
                                    ls_code = p1.GetString("code");
                                    // cur_amou is the quantity of this code still to be bound:
                                    // amount per bundle times bundles, e.g. 2 × 2 = 4.
                                    p1["cur_amou"] = p1.GetDecimal("amount") * li_loop;
                                    // The match list is taken before the loop, so copies added to
                                    // salesitems further down are not visited here. Lines already
                                    // at a bundle price (selltype 35) cannot be bound again.
                                    var rows = salesitems.FindAll(row => row.GetString("code") == ls_code && row.GetString("type") != "作废" && row.GetString("type") != "删除" && row.GetInt32("selltype") != 35);
                                    foreach (var s1 in rows)
                                    {
                                        if (p1.GetDecimal("cur_amou") == 0)
                                        {
                                            break;
                                        }
                                        //大于整单
                                        if (p1.GetDecimal("cur_amou") >= s1.GetDecimal("amount"))
                                        {
                                            // The whole line joins the bundle. Its price drops to
                                            // spec_price only when that is cheaper than what the
                                            // line already costs; otherwise the line keeps its
                                            // price and selltype.
                                            if (s1.GetDecimal("sum_sell") > s1.GetDecimal("amount") * p1.GetDecimal("spec_price"))
                                            {
                                                s1["selltype"] = 35;
                                                s1["sum_sell"] = s1.GetDecimal("amount") * p1.GetDecimal("spec_price");
                                                s1["sell_price"] = p1["spec_price"];
                                                //整单捆绑,减去捆绑价
                                            }
                                            // The line's full quantity counts against cur_amou
                                            // whether or not its price changed.
                                            p1["cur_amou"] = p1.GetDecimal("cur_amou") - s1.GetDecimal("amount");
                                        }
                                        else
                                        {
                                            // Only part of the line is needed, so the line is
                                            // split. The copy s2 keeps the rest at the line's
                                            // original unit price.
                                            g.xdic s2 = new g.xdic();
                                            foreach (var v in s1)
                                            {
                                                s2[v.Key] = v.Value;
                                            }
                                            li_line_no++;
                                            // Example: a line of 5 at sum_sell 50 with cur_amou 4
                                            // gives s2 sum_sell 50 / 5 × 1 = 10, amount 1 and
                                            // sell_price 10.
                                            s2["sum_sell"] = s2.GetDecimal("sum_sell") / s2.GetDecimal("amount") * (s1.GetDecimal("amount") - p1.GetDecimal("cur_amou"));
                                            s2["amount"] = s1.GetDecimal("amount") - p1.GetDecimal("cur_amou");
                                            s2["sell_price"] = Math.Round(s2.GetDecimal("sum_sell") / s2.GetDecimal("amount"), 2);
                                            s2["line_no"] = li_line_no;
                                            salesitems.Add(s2);
                                            //整单捆绑,减去捆绑价
                                            if (s1.GetDecimal("sum_sell") > s1.GetDecimal("amount") * p1.GetDecimal("spec_price"))
                                            {
                                                // The bound part: with spec_price 8 and the same
                                                // line, 50 > 5 × 8, so s1 becomes amount 4 at
                                                // sum_sell 32. The check uses the whole line, before
                                                // s1's amount is reduced.
                                                s1["sum_sell"] = p1.GetDecimal("cur_amou") * p1.GetDecimal("spec_price");
                                                s1["sell_price"] = p1.GetDecimal("spec_price");
                                                s1["selltype"] = 35;
                                            }
                                            s1["amount"] = p1.GetDecimal("cur_amou");
                                            // Everything is now placed, so the next pass over rows
                                            // breaks.
                                            p1["cur_amou"] = 0;
                                        }
                                    }
                                    // Any quantity left means the matching in-memory lines ran out
                                    // before the bundle was filled. The method then stops with a
                                    // warning before the bundle step writes anything.
                                    if (p1.GetDecimal("cur_amou") > 0 || p1.GetDecimal("cur_amou") < 0) throw new WarningException("组合商品处理出错!");
                                }
                            }
                        }

                        // && binds before ||. The rebuild therefore runs when the last bundle bill
                        // checked gave a usable loop, or when an earlier one did through __rs.
                        if (li_loop > 0 && li_loop < 9999 || __rs.GetDecimal("loop") > 0) //捆绑出来以后,重构salesitems json
                        {
                            // The bill's live lines are deleted and the whole in-memory list,
                            // split copies included, is written back with the listed columns. Both
                            // statements go in one batch.
                            ls_sql = $"delete from salesitems where id={Bill.id} and type not in ('作废','删除');";
                            sb.AppendLine(ls_sql);

                            ls_sql = ForestJson.to_sql(salesitems, "salesitems", "replace", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,tare,specflag,qflag,barcode,uncode,seller,pay_info,disc_info");
                            sb.AppendLine(ls_sql);
                            sqlca.ExecuteTransaction(sb.ToString());
                            //重载log_bill,pay_item
                            uf_reload_billinfo(Bill.id);
                            dic["优惠项目"] = dic.GetString("优惠项目") + ",捆绑促销";
                            // The reload refreshes Bill.pay_total, so the bundle discount is the
                            // drop from the baseline: 120 before and 110 after gives 10.
                            dic["捆绑促销优惠后金额"] = Bill.pay_total;
                            dic["捆绑促销"] = dic.GetDecimal("优惠前金额") - dic.GetDecimal("捆绑促销优惠后金额");
                            dic["总优惠金额"] = dic.GetDecimal("总优惠金额") + dic.GetDecimal("捆绑促销");
                        }
                    }
                }
            }
            //商品换购
            List<g.xdic> rss = new List<g.xdic>();
            // Exchange purchase (商品换购) has two modes, read from the POS setup. With 收银台换购, this
            // step only reads candidate offers and matching lines and changes no rows. With any
            // other value, the exchange price is applied to lines already on the bill.
            if (SYS.posetup["SYS_HGFS"] == "收银台换购")
            {
                // Selects offers whose spend threshold sum_sell the bill total reaches. amount is
                // how many exchange items the total earns, capped by maxamou_buy when that is
                // above zero: a total of 250 with threshold 100 gives floor(2.5) = 2, or 1 if
                // maxamou_buy is 1. An empty vip_type applies to every bill; otherwise it must
                // contain the bill's VIP type.
                ls_sql = $@"select 
					0 as ifchoosed,
					pop_info.*,
					(case when floor({Bill.pay_total} / pop_info.sum_sell) > pop_info.maxamou_buy and pop_info.maxamou_buy>0 then pop_info.maxamou_buy else floor({Bill.pay_total} / pop_info.sum_sell) end) as amount,
					commodity.depart,
					commodity.name,
					commodity.spec,
					commodity.unit,
					commodity.sort,
					commodity.nature,
					commodity.costprice,
					commodity.price,
					commodity.provider
				from pop_info,commodity
				where 
					pop_info.bill_type='商品换购促销单' 
					and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
					and pop_info.corpid='{SYS.corpid}'
					and pop_info.organ='{SYS.Organ}'
					and pop_info.sum_sell<={Bill.pay_total}
					and (pop_info.vip_type='' or (pop_info.vip_type like '%{ls_vip_type}%' and '{ls_vip_type}'<>'') )
					and commodity.code=pop_info.code
				order by
					pop_info.sum_sell desc,
					pop_info.code,
					length(pop_info.depart) desc
				; ";
                rss = sqlca.GetSQLJSon(ls_sql);
                // Finds bill lines whose commodity sort starts with a 类别 offer's depart code.
                // Sorting by depart length puts longer, more specific category codes first.
                ls_sql = $@"select 
					salesitems.*,
					pop_info.spec_price,
					pop_info.sum_sell as sum_sell1,
					pop_info.maxamou_buy,
					pop_info.state,
					pop_info.kd
				from commodity,salesitems inner join pop_info on pop_info.bill_type='商品换购促销单' and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
					and pop_info.corpid='{SYS.corpid}'
					and pop_info.organ='{SYS.Organ}'
					and pop_info.type='类别'
					and (pop_info.vip_type='' or (pop_info.vip_type like '%{ls_vip_type}%' and '{ls_vip_type}'<>''))
				where 
					salesitems.id={Bill.id}
					and commodity.code=salesitems.code
					and commodity.sort like concat(pop_info.depart,'%')
				order by
					length(pop_info.depart) desc,
					salesitems.code asc,
					pop_info.sum_sell desc
				";
                List<g.xdic> __salesitems1 = sqlca.GetSQLJSon(ls_sql);
                // The same lookup by supplier: 供应商 offers in state 正常 whose depart equals the
                // commodity's provider.
                ls_sql = $@"select 
					salesitems.*,
					pop_info.spec_price,
					pop_info.sum_sell as sum_sell1,
					pop_info.maxamou_buy,
					pop_info.state,
					pop_info.kd
				from commodity,salesitems inner join pop_info on pop_info.bill_type='商品换购促销单' and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
					and pop_info.corpid='{SYS.corpid}'
					and pop_info.organ='{SYS.Organ}'
					and pop_info.type='供应商'
					and pop_info.state='正常'
					and (pop_info.vip_type='' or (pop_info.vip_type like '%{ls_vip_type}%' and '{ls_vip_type}'<>'') )
				where 
					salesitems.id={Bill.id}
					and commodity.code=salesitems.code
					and commodity.provider=pop_info.depart
				order by
					length(pop_info.depart) desc,
					salesitems.code asc,
					pop_info.sum_sell desc
				";
                List<g.xdic> __salesitems2 = sqlca.GetSQLJSon(ls_sql);
                List<g.xdic> __salesitems = new List<g.xdic>();
                // The merge keeps the first row for each line_no. Category matches win over
                // supplier matches, and lines with neither are added last from salesitems, so a
                // line found by both queries keeps its category offer.
                foreach (var item in __salesitems1)
                {
                    if (__salesitems.Exists(row => row.GetInt32("line_no") == item.GetInt32("line_no")))
                    {
                        continue;
                    }
                    __salesitems.Add(item);
                }
                foreach (var item in __salesitems2)
                {
                    if (__salesitems.Exists(row => row.GetInt32("line_no") == item.GetInt32("line_no")))
                    {
                        continue;
                    }
                    __salesitems.Add(item);
                }
                // salesitems stays null on a bill with no lines yet.
                foreach (var item in salesitems ?? new List<g.xdic>())
                {
                    if (__salesitems.Exists(row => row.GetInt32("line_no") == item.GetInt32("line_no")))
                    {
                        continue;
                    }
                    __salesitems.Add(item);
                }
            }
            else
            {
                //换购现改掉代码页面换购
                ls_sql = $@"select
	salesitems.*,
	pop_info.billid,
	pop_info.spec_price,
	pop_info.minamou_buy,
	(case when {Bill.pay_total} / pop_info.sum_sell >= pop_info.maxamou_buy and pop_info.maxamou_buy>0  then pop_info.maxamou_buy else floor({Bill.pay_total} / pop_info.sum_sell) end) as maxamou_buy
from salesitems,pop_info
where salesitems.id={Bill.id}
	and salesitems.type not in ('删除','作废')
	-- 后面增加会增加换购按键(付款前,有换购,弹出换购商品,确认后,salesitems增加一项,百事可乐1听,单价1元)
	and salesitems.selltype<>36
	and pop_info.bill_type='商品换购促销单'
	and pop_info.code=salesitems.code
	and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
	and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
	and pop_info.corpid='{SYS.corpid}'
	and pop_info.organ='{SYS.Organ}'
	and pop_info.sum_sell<={Bill.pay_total};";
                // Each row is a bill line whose code has an active exchange offer the bill total
                // qualifies for; lines already exchanged (selltype 36) are left out. Here
                // maxamou_buy is the quantity allowed at the exchange price: the offer's cap when
                // it is above zero and reached, else floor(total / threshold).
                rss = sqlca.GetSQLJSon(ls_sql);
                if (rss != null && rss.Count > 0)
                {

                    // Rows are grouped per offer. Item3 is the exchange price and Item5 the
                    // allowed quantity.
                    var groups = rss.GroupBy(row =>
                    new Tuple<string, string, decimal, decimal, decimal
                    >(
                       row.GetString("code"),
                       row.GetString("billid"),
                       row.GetDecimal("spec_price"),
                       row.GetDecimal("minamou_buy"),
                       row.GetDecimal("maxamou_buy")
                    )

                    );
                    foreach (var group in groups)
                    {
                        // ld_total counts the quantity exchanged so far for this offer.
                        // ld_discount accumulates over all offers.
                        ld_total = 0;
                        // Visits every candidate line with the offer's code, in query order.
                        var items = rss.FindAll(row => row.GetString("code") == group.Key.Item1);
                        foreach (var item in items)
                        {
                            // Stops once the allowed quantity is used up, so an allowance of 0
                            // exchanges nothing.
                            if (ld_total >= group.Key.Item5)
                            {
                                break;
                            }
                            if (ld_total + item.GetDecimal("amount") <= group.Key.Item5)
                            {
                                // The whole line fits, so it is repriced at amount × exchange
                                // price and the difference is added to discount. MySQL assigns
                                // single-table UPDATE columns left to right, so discount is
                                // computed from the old sum_sell before sum_sell is overwritten.
                                ls_sql = $"update salesitems set discount=ifnull(discount,0) + sum_sell - amount*{group.Key.Item3},sum_sell=amount*{group.Key.Item3},selltype=36 where id={Bill.id} and line_no={item.GetInt32("line_no")};";
                                ld_total = ld_total + item.GetDecimal("amount");
                                ld_discount = ld_discount + item.GetDecimal("sum_sell") - item.GetDecimal("amount") * group.Key.Item3;
                            }
                            else
                            {
                                // Only part fits: the line on the bill is cut to the remaining
                                // allowance at the exchange price. discount is again listed first,
                                // so it uses the original unit price. Example: allowance 2, a line
                                // of 3 at 30, price 1: discount += 30 / 3 × 2 − 2 = 18, amount 2,
                                // sum_sell 2.
                                ls_sql = $"update salesitems set discount=ifnull(discount,0) + sum_sell / amount * {group.Key.Item5 - ld_total} - {(group.Key.Item5 - ld_total) * group.Key.Item3},amount={group.Key.Item5 - ld_total},sum_sell={(group.Key.Item5 - ld_total) * group.Key.Item3},selltype=36 where id={Bill.id} and line_no={item.GetInt32("line_no")};";
                                ld_discount = ld_discount + item.GetDecimal("sum_sell") / item.GetDecimal("amount") * (group.Key.Item5 - ld_total) - (group.Key.Item5 - ld_total) * group.Key.Item3;
                                // The in-memory row becomes the leftover part, scaled
                                // proportionally: amount 1 and sum_sell 10 in the example.
                                item["discount"] = item.GetDecimal("discount") / item.GetDecimal("amount") * (item.GetDecimal("amount") - (group.Key.Item5 - ld_total));
                                item["sum_sell"] = item.GetDecimal("sum_sell") / item.GetDecimal("amount") * (item.GetDecimal("amount") - (group.Key.Item5 - ld_total));
                                item["amount"] = item.GetDecimal("amount") - (group.Key.Item5 - ld_total);
                                // The leftover is inserted as a new line after the bill's last
                                // row. Bill.lastrow is advanced so later additions do not reuse
                                // the number.
                                item["line_no"] = Bill.lastrow + 1;
                                Bill.lastrow++;
                                ld_total = group.Key.Item5;
                                // Appended to the same statement string, so the shortened line and
                                // the new line are sent together.
                                ls_sql = ls_sql + ForestJson.to_sql(item, "salesitems", "", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,specflag,qflag,barcode,uncode,seller,pay_info");
                            }
                            // Each candidate line is written as it is processed, not in one batch
                            // for the whole step.
                            sqlca.ExecuteTransaction(ls_sql);
                        }
                    }
                    // Recorded whenever candidate rows exist, even when ld_discount stays 0.
                    dic["商品换购"] = ld_discount;
                    dic["优惠项目"] = dic.GetString("优惠项目") + ",商品换购";
                    dic["总优惠金额"] = dic.GetDecimal("总优惠金额") + dic.GetDecimal("商品换购");
                    uf_reload_billinfo(Bill.id);

                }
            }

            // Also reused by the card-discount step near the end.
            decimal ld_sum_sell;
            if (Bill.id < 0)
            {
                sb = new StringBuilder();
                ld_discount = 0;
                ls_sql = $@"select 
						concat(pop_info.billid,(case when pop_info.bill_type='商品叠加特价促销(商品)' then pop_info.code else '' end)) as billid,
						pop_info.amount,
						pop_info.spec_price,
						pop_info.agio,
						salesitems.amount as sAmount,
						salesitems.sum_sell,
						salesitems.line_no,
						pop_info.bill_type
					from pop_info,salesitems
					where salesitems.id={Bill.id}
						and salesitems.selltype<2
						and salesitems.type not in ('删除','作废')
						and pop_info.bill_type in ('商品叠加特价促销','商品叠加特价促销(商品)')
						and pop_info.code=salesitems.code
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and ((pop_info.vip_type like '%{ls_vip_type}%' and '{ls_vip_type}'<>'') or pop_info.vip_type='') 
						and pop_info.corpid='{SYS.corpid}'
						and pop_info.organ='{SYS.Organ}'
					order by (case when pop_info.bill_type='商品叠加特价促销(商品)' then 1 else 0 end) desc,pop_info.amount desc
						";
                var list = sqlca.GetSQLJSon(ls_sql);
                var groups = list.GroupBy(row => new Tuple<string, decimal, int>(row.GetString("billid"), row.GetDecimal("amount"), row.GetInt32("agio")));
                List<g.xdic> result = new List<g.xdic>();
                List<string> sss = new List<string>();
                foreach (var group in groups)
                {
                    var sss1 = list.FindAll(row => row.GetString("billid") == group.Key.Item1 && row.GetDecimal("amount") == group.Key.Item2 && row.GetInt32("agio") == group.Key.Item3 && !sss.Contains(row.GetString("line_no")));
                    //累计每张条码销量,必须大于等于促销总量 ,且在没有被计算过的条码中查找
                    ld_total = list.Sum(row => (row.GetString("billid") == group.Key.Item1 && row.GetDecimal("amount") == group.Key.Item2 && row.GetInt32("agio") == group.Key.Item3 && !sss.Contains(row.GetString("line_no"))) ? row.GetDecimal("sAmount") : 0);
                    if (ld_total >= group.Key.Item2 && sss1 != null && sss1.Count > 0)
                    {
                        result.AddRange(sss1);
                        sss.AddRange(sss1.Select(row => row.GetString("line_no")));
                    }
                }
                foreach (var rs1 in result)
                {
                    decimal ld_sum_sell1 = rs1.GetDecimal("sum_sell");
                    //单品专属商品叠加
                    if (rs1.GetString("bill_type") == "商品叠加特价促销(商品)" && rs1.GetDecimal("spec_price") > 0 && rs1.GetDecimal("spec_price") < rs1.GetDecimal("sum_sell") / rs1.GetDecimal("sAmount"))
                    {
                        ld_sum_sell = Math.Round(rs1.GetDecimal("spec_price") * rs1.GetDecimal("sAmount"), 2);
                    }
                    else
                    {
                        ld_sum_sell = Math.Round(rs1.GetDecimal("sum_sell") * rs1.GetDecimal("agio") * 0.01m, 2);
                    }
                    ld_discount += ld_sum_sell1 - ld_sum_sell;
                    ls_sql = $"update salesitems set sum_sell={ld_sum_sell},selltype=52,discount=discount+{ld_sum_sell1 - ld_sum_sell},agio=(case when agio>=100 or agio<20 then {rs1["agio"]} else agio end) where id={Bill.id} and line_no={rs1.GetString("line_no")};";
                    sb.AppendLine(ls_sql);
                }
                if (sb.Length > 10)
                {
                    sqlca.ExecuteTransaction(sb.ToString());
                    dic["商品叠加特价"] = ld_discount;
                    dic["优惠项目"] = dic.GetString("优惠项目") + ",商品叠加特价";
                    dic["总优惠金额"] = dic.GetDecimal("总优惠金额") + dic.GetDecimal("商品叠加特价");
                    uf_reload_billinfo(Bill.id);
                }
            }
            sb = new StringBuilder();
            // sum_price takes a copy of each line's price after the earlier steps. It is the
            // ceiling used below, so the quantity-reach step can only lower a line.
            ls_sql = $"update salesitems set sum_price=sum_sell where id={Bill.id};";
            sb.AppendLine(ls_sql);
            // Pairs each live line with every active 商品达量促销单 row for its code. spec_price is the
            // offer's fixed price when set, else list PRICE × agio %, so PRICE 10 with agio 90
            // gives 9. sale_price is the line's current unit price. selltype1 marks the result as
            // 2 (fixed price) or 3 (discount rate).
            ls_sql = $@"select 
	pop_info.billid,
	(case when ifnull(pop_info.spec_price,0)>0 then 0 else pop_info.agio end) AS sAgio,
	pop_info.type as pType,
	pop_info.amount AS sAmou,
	(case when ifnull(pop_info.spec_price,0)> 0 then pop_info.spec_price else salesitems.PRICE * pop_info.agio * 0.01 end) as spec_price,
	(salesitems.sum_sell / salesitems.amount) AS sale_price,
	pop_info.spfw,
	salesitems.*,
	(case when ifnull(pop_info.spec_price,0)>0 then 2 else 3 end) as selltype1
FROM salesitems,pop_info
WHERE salesitems.id={Bill.id}
	and salesitems.type not in ('作废','删除')
	and pop_info.code=salesitems.code 
	and pop_info.bill_type='商品达量促销单' 
	and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
	and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
order by salesitems.line_no asc,pop_info.agio desc";
            var list3 = sqlca.GetSQLJSon(ls_sql);

            if (list3 != null)
            {
                // One group per offer bill, threshold type (pType) and threshold value sAmou.
                var groups = list3.GroupBy(row => new Tuple<string, string, decimal>(row.GetString("billid"), row.GetString("pType"), row.GetDecimal("sAmou")));
                foreach (var group in groups)
                {
                    string ls_type = group.Key.Item2;
                    // The threshold is checked over all rows of the offer bill: their sum_sell
                    // when the type is 金额, their quantity otherwise. A 金额 threshold of 100 with
                    // lines at 60 and 50 qualifies on 110.
                    ld_total = list3.Sum(row => row.GetString("billid") == group.Key.Item1 ? (ls_type == "金额" ? row.GetDecimal("sum_sell") : row.GetDecimal("amount")) : 0);
                    if (ld_total < group.Key.Item3)
                    {
                        continue;
                    }
                    // rss now holds this offer bill's rows.
                    rss = list3.FindAll(row => row.GetString("billid") == group.Key.Item1);
                    foreach (var rs in rss)
                    {
                        //单品专属仅涉及正价商品 且 和 (未优惠0(首次优惠),单品1活动价(覆盖优惠),重价类型31,32,33(机制的促销类型???)[包括VIP会员(31),VIPTOP会员(32),粉钻会员(33)])
                        if (rs.GetString("spfw") == "正价商品" && !(",0,1,8,9,31,32,33,".Contains("," + rs.GetString("selltype") + ",")))
                        {
                            continue;
                        }
                        else if (rs.GetDecimal("spec_price") < rs.GetDecimal("sale_price"))
                        {
                            // A line is repriced only when the offer is cheaper than its current
                            // unit price. agio takes the offer's rate when that is between 0 and
                            // 100, else the line keeps its own. A line matched by several offers
                            // gets several statements, and the last one run sets its price.
                            ls_sql = $"update salesitems set salesitems.sum_sell=round(salesitems.amount * {rs["spec_price"]},2),salesitems.selltype={rs["selltype1"]},salesitems.agio={((rs.GetDecimal("sAgio") > 0 && rs.GetDecimal("sAgio") < 100) ? rs["sAgio"] : rs["agio"])} where id={Bill.id} and line_no={rs["line_no"]};";
                            sb.AppendLine(ls_sql);
                        }
                    }
                }
                // Caps each line at the snapshot taken above, undoing any statement that raised
                // it.
                ls_sql = $"update salesitems set sum_sell=sum_price where id={Bill.id} and sum_sell>sum_price;";
                sb.AppendLine(ls_sql);
                // Unit price and discount are rebuilt from the final sum_sell. discount becomes
                // the full gap between list price × quantity and sum_sell, replacing what earlier
                // steps added to it.
                ls_sql = $"update salesitems set sell_price=round(sum_sell / amount,2) where id={Bill.id} and salesitems.type not in ('作废','删除');";
                sb.AppendLine(ls_sql);
                ls_sql = $"update salesitems set discount=amount*price - sum_sell where id={Bill.id} and salesitems.type not in ('作废','删除');";
                sb.AppendLine(ls_sql);
                if (sb.Length > 10)
                {
                    // Measured like the bundle step: pay total before the batch minus pay total
                    // after the reload. It joins the total only when positive.
                    dic["达量促销前"] = Bill.pay_total;
                    sqlca.ExecuteSQLTransaction(sb.ToString());
                    uf_reload_billinfo(Bill.id);
                    dic["达量促销"] = dic.GetDecimal("达量促销前") - Bill.pay_total;
                    if (dic.GetDecimal("达量促销") > 0)
                    {
                        dic["优惠项目"] = dic.GetString("优惠项目") + ",达量促销";
                        dic["总优惠金额"] = dic.GetDecimal("总优惠金额") + dic.GetDecimal("达量促销");
                    }
                }
            }
            // Rows from uf_hyth are written back whole. Their discount is the gap between
            // sum_price and sum_sell, summed over the rows.
            rss = uf_hyth();
            if (rss != null && rss.Count > 0)
            {
                dic["会员提货"] = rss.Sum(row => row.GetDecimal("sum_price") - row.GetDecimal("sum_sell"));
                dic["优惠项目"] = dic.GetString("优惠项目") + ",会员提货";
                dic["总优惠金额"] = dic.GetDecimal("总优惠金额") + dic.GetDecimal("会员提货");
                ls_sql = ForestJson.to_sql(rss, "salesitems", "replace", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,tare,specflag,qflag,barcode,uncode,seller,pay_info,disc_info");
                sqlca.ExecuteTransaction(ls_sql);
                uf_reload_billinfo(Bill.id);
            }
            // No positive total discount: the bill is marked done, uf_errornowait gets a notice
            // when ab_exec is set, and control goes on to the card discount below.
            if (dic.GetDecimal("总优惠金额") <= 0)
            {
                Bill.ab_yh = true;
                if (ab_exec) uf_errornowait("暂无商品优惠!");
            }
            else
            {
                // A preview run: the computed discounts are discarded and xj is cleared. The
                // bill's live lines are replaced by the snapshot loaded before the bundle step,
                // and only a ReturnCode of CANCEL goes back to the caller.
                if (!ab_exec)
                {
                    sb = new StringBuilder();
                    ls_sql = $"update sales set xj=0 where id={Bill.id};";
                    sb.AppendLine(ls_sql);
                    ls_sql = $"delete from salesitems where id={Bill.id} and type not in ('作废','删除');";
                    sb.AppendLine(ls_sql);
                    ls_sql = ForestJson.to_sql(salesitems_bak, "salesitems", "dbms=mariadb");
                    sb.AppendLine(ls_sql);
                    sqlca.ExecuteTransaction(sb.ToString());
                    uf_reload_billinfo(Bill.id);
                    dic = new g.xdic("ReturnCode", "CANCEL");
                }
                else
                {
                    // Keeping the discounts: xj=1 makes later calls return null at the entry
                    // check.
                    ls_sql = $"update sales set xj=1 where id={Bill.id};";
                    sqlca.ExecuteTransaction(ls_sql);
                    Bill.ab_yh = true;
                    uf_reload_billinfo();
                }
                return dic;
            }
            // Reached only when no promotion gave a positive total. Card tenders (提货卡, 储值卡)
            // already on the bill decide whether a card discount is tried.
            ls_sql = $"select sum(sum_sell) from salestender where id={Bill.id} and payment in ('提货卡','储值卡')";
            decimal ld_cur_pay = sqlca.GetDecimal(ls_sql);
            if (ld_cur_pay > 0)
            {
                sb = new StringBuilder();
                //cardpay pop 使用 sum_sell 最终结果
                list2 = uf_card_discount();

                ld_sum_sell = list2.Sum(row => row.GetDecimal("sum_sell"));
                // ld_sum_cxje is the sum_sell of lines that carry a card discount (skyh), and
                // ld_sum_skyh is the total of those discounts.
                decimal ld_sum_cxje = list2.Sum(row => row.GetDecimal("skyh") != 0 ? row.GetDecimal("sum_sell") : 0);
                decimal ld_sum_skyh = list2.Sum(row => row.GetDecimal("skyh"));
                // Math.Round rounds halves to even by default. Adding 0.001 first makes a half
                // round up: 2.25 becomes 2.251, then 2.3 rather than 2.2.
                ld_sum_skyh = Math.Round(ld_sum_skyh + 0.001m, 1);//四舍五入   
                Bill.skyh = ld_sum_skyh;
                // The discount applies only when the card tenders cover the discounted total of
                // those lines, less one cent: lines at 100 with skyh 5.0 need at least 94.99 paid
                // by card.
                if (ld_sum_skyh != 0 && ld_cur_pay >= Math.Round(ld_sum_cxje - ld_sum_skyh, 1) - 0.01m)
                {
                    foreach (var rs in list2)
                    {
                        // Each discounted line drops by its skyh, gets a new unit price and
                        // selltype 7, and is updated by id and line_no.
                        if (rs.GetDecimal("skyh") == 0) continue;
                        rs["sum_sell"] = rs.GetDecimal("sum_sell") - rs.GetDecimal("skyh");
                        rs["sell_price"] = Math.Round(rs.GetDecimal("sum_sell") / rs.GetDecimal("amount"), 2);
                        rs["selltype"] = 7;
                        ls_sql = ForestJson.to_updatesql(rs, "salesitems", "id,line_no", "sum_sell,sell_price,selltype");
                        sb.AppendLine(ls_sql);
                    }
                    if (sb.Length > 10) sqlca.ExecuteTransaction(sb.ToString());
                    uf_reload_billinfo();
                }
            }


            // dic still carries the entries computed above, though their total was not positive.
            Bill.ab_yh = true;
            return dic;
        }
    }
}
