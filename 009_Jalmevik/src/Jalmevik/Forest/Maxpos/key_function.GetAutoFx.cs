/*
 * Builds the SQL script that records member rebates for the current bill and returns it as
 * newline-separated statements. Its only database calls are reads. uf_get_autofx runs in two
 * phases. First, for a return-goods bill with a member card, it prices a gift rebate from item and
 * category rules. Then it picks a price query by the SYS.AUTOFX_FS mode, takes the first row per
 * commodity code, and totals each line's excess over a target unit price. Every account_card
 * statement is emitted twice, the copy retargeted to account_card_bak by text replacement, and
 * sql_text escapes each string placed inside SQL quotes.
 */
using Velvovio;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Null becomes empty, backslashes are doubled and single quotes are doubled, so a'b
        /// becomes a''b and a\b becomes a\\b, keeping the value inside its quoted SQL literal.
        /// </summary>
        private static string sql_text(string? value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Only collects statements in js and never executes them. The NO mode returns js early, so
        /// phase-one gift statements are still returned in that mode.
        /// </summary>
        public string uf_get_autofx()
        {
            String wsql = string.Empty;
            IDataReader? ds = null;
            string l_code = String.Empty;
            string wcodeold = string.Empty;
            decimal lw_minamou = 0;
            decimal lw_selspec = 0;
            decimal lw_fx_total = 0;
            decimal lw_minamou_buy = 0;
            decimal lw_account = 0;
            decimal lw_account_old = 0;
            decimal lw_sum_sale = 0;
            string whead = string.Empty;
            StringBuilder js = new StringBuilder();
            List<g.xdic> result;
            List<g.xdic> result2;
            String wremark = String.Empty;
            if (Bill.ReturnGoods == 1 && Bill.vip != string.Empty)//销售退货 且 是会员销售
            {
                //会员对应的客银基本信息
                wsql = string.Format("select book_id from vip_cards where card_id='{0}'", sql_text(Bill.vip));
                // whead holds the card's book_id here. It is overwritten later with the bill
                // reference text.
                whead=sqlca.GetString(wsql);
                //满足赠送的商品和类别清单（多余一条则随机加一条）
                //按商品赠送
                wsql = string.Format(@"select 
										salesitems.line_no,
										salesitems.sum_sell,
										pop_info.agio,
										pop_info.sum_sell as sum_price,
										pop_info.remark
									from salesitems inner join pop_info on pop_info.code=salesitems.code and pop_info.bill_type='会员返利赠送设置' and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.startdate<=date_format(now(),'%Y-%m-%d') and pop_info.type='商品'
									where salesitems.id={0}
										and salesitems.selltype<(case when pop_info.spfw='全场商品' then 99999 else 2 end)", Bill.id);

                result = sqlca.GetSQLJSon(wsql);
              //按类别赠送
									wsql= string.Format(@"select 
										salesitems.line_no,
										salesitems.sum_sell,
										pop_info.agio,
										pop_info.sum_sell as sum_price,
										pop_info.remark
									from salesitems,commodity,pop_info
									where salesitems.id={0}
										and commodity.code=salesitems.code
										and pop_info.bill_type='会员返利赠送设置'
										and pop_info.enddate>=date_format(now(),'%Y-%m-%d') 
										and pop_info.startdate<=date_format(now(),'%Y-%m-%d') 
										and commodity.sort like concat(pop_info.code,'%')
										and pop_info.type='类别'
										and salesitems.selltype<(case when pop_info.spfw='全场商品' then 99999 else 2 end)
									order by length(pop_info.code) desc", Bill.id);

                result2 = sqlca.GetSQLJSon(wsql);
                // 循环遍历 List<g.xdic>
                foreach (var item in result2)
                {
                    // Category rows arrive longest category code first. Rows added in earlier
                    // iterations are visible to Exists, so each line_no keeps either its item rule
                    // or only its most specific category rule.
                    bool hasLine = result.Exists(row => row.GetString("line_no") == item.GetString("line_no"));
                    if (!hasLine)
                    {
                        result.Add(item);
                    }
                }

                //返利金额计算
                lw_account += result.Sum(row=> row.GetDecimal("sum_sell") * row.GetDecimal("agio")* 0.01m);
                // Each line adds sum_sell times agio percent, e.g. sum_sell 200 at agio 5 adds 10.
                // lw_sum_sale is the total sales of the matched lines.
                lw_sum_sale = result.Sum(row => row.GetDecimal("sum_sell"));
                //赠送的倍数
                if (result.Count > 0)
                {
                    // The first row's sum_price and remark set the threshold and mode for the
                    // whole merged list.
                    var fristRow = result.FirstOrDefault();
                    decimal lw_spec_price=fristRow.GetDecimal("sum_price");
                    wremark = fristRow.GetString("remark");
                    if(wremark=="整倍赠送")
                    {
                        // The rebate is scaled to whole multiples of the threshold. With sales
                        // 250, threshold 100 and rebate 12.5, Truncate gives 2, so 200/250*12.5 =
                        // 10.00.
                        lw_account = Math.Round(Math.Truncate(lw_sum_sale / lw_spec_price) * lw_spec_price / lw_sum_sale * lw_account, 2);
                    }
                    else if (lw_sum_sale < lw_spec_price)
                    {
                        // In every other mode, sales below the threshold earn nothing.
                        lw_account = 0;
                    }
                }
                if (lw_account>0)
                {
                    //生成账户记录 和vip赠送表
                    global::g.xdic xdic = new();
                    xdic["busdate"] = Bill.selldate;
                    xdic["book_id"] = whead;
                    xdic["card_id"] = Bill.vip;
                    xdic["card_face"] = Bill.card_face;
                    xdic["billid"] = SYS.posid + " " + Bill.receipt;
                    xdic["resume"] = "消费赠送";
                    xdic["nature"] = "05";
                    xdic["acceptid"] = "";
                    xdic["sum_sell"] = Bill.pay_total;
                    xdic["money"] = lw_account;
                    xdic["state"] = "1";
                    xdic["organ"] = SYS.Organ;
                    xdic["depart"] = "";
                    xdic["posid"] = SYS.posid;
                    xdic["receid"] = Bill.receid;
                    xdic["receipt"] = Bill.receipt;
                    xdic["orderid"] = "";
                    // kd joins sell time, posid, receipt and nature 05. The book_id update below
                    // finds the new row by this value.
                    xdic["kd"] = Bill.selldate.ToString("yyyyMMddHHmmss") + "," + SYS.posid + "," + Bill.receipt+",05";
                    wsql=ForestJson.to_sql(xdic, "account_card", "", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
                    js.AppendLine(wsql);
                    // Replace renames every occurrence, column qualifiers included. vip_cards text
                    // is unaffected.
                    wsql = wsql.Replace("account_card", "account_card_bak");
                    js.AppendLine(wsql);
                    // With no book_id found, an update is appended after the inserts to fill
                    // book_id from vip_cards by kd. It must follow the insert lines it targets.
                    if (whead == string.Empty)
                    {//更新会员书账户ID
                        wsql = string.Format(@"update account_card inner join vip_cards on vip_cards.card_id='{1}'
											set account_card.book_id=vip_cards.book_id
											where account_card.kd='{0}';", sql_text(Convert.ToString(xdic["kd"])), sql_text(Convert.ToString(xdic["card_id"])));
                        js.AppendLine(wsql);
                        wsql = wsql.Replace("account_card", "account_card_bak");
                        js.AppendLine(wsql);
                    }
                }
            }

            // Each query must return code, base price, target price, minimum quantity and memprice
            // in that column order, sorted by code, because the reader below depends on both.
            switch (iw_parent.SYS.AUTOFX_FS)
            {
                case "NO":
                case "no":
                    return js.ToString();
                case "会员价返利":
                    // Only commodities on the bill whose member price is positive and below the
                    // normal price qualify. Base and target both equal memprice here, and the
                    // minimum quantity is 1.
                    wsql = string.Format(@"select 
	commodity.code,
	(case when ifnull(commodity.memprice,0) <= 0 or commodity.memprice>commodity.price then commodity.price else commodity.memprice end),
	(case when ifnull(commodity.memprice,0) <= 0 or commodity.memprice>commodity.price then commodity.price else commodity.memprice end) as spec_price,
	1.00 as minamou_buy,
	commodity.memprice
from commodity 
where  exists(select 1 from salesitems where salesitems.id={0} and salesitems.code=commodity.code)
	and commodity.memprice>0 and commodity.price>commodity.memprice
	order by commodity.code asc;
", Bill.id.ToString());
                    break;
                case "会员卡类返利":
                    // Finds card-class discount rules valid for this organ, date, time and member
                    // type. The remark must be empty, contain today's day of month in one of the
                    // comma or colon patterns, or contain the weekday name. Agio 90 on price 50
                    // gives 45. The ordering puts each code's winning rule first: item, supplier,
                    // category, department, then store type; an exact category match, then longer
                    // category codes; then the lower agio.
                    wsql = string.Format(@"select 
	commodity.code,
	(case when pop_info.agio>20 and pop_info.agio<100 then round(commodity.price * pop_info.agio * 0.01,2) else commodity.price end),
	(case when pop_info.agio>20 and pop_info.agio<100 then round(commodity.price * pop_info.agio * 0.01,2) else commodity.price end) as spec_price,
	0.0001 as minamou_buy,
	commodity.memprice
from salesitems,pop_info,commodity
where 
	salesitems.id={0}
	and salesitems.selltype in (0)
	and commodity.code=salesitems.code
	and pop_info.bill_type='会员卡类返利' 
	and pop_info.depart='{1}'
	and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
	and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
	and pop_info.endtime>=date_format(now(),'%H:%i')
	and pop_info.starttime<=date_format(now(),'%H:%i')
	and pop_info.agio>20 and pop_info.agio<=100
	and ((pop_info.vip_type like '%{2}%' and '{2}'<>'') or ifnull(pop_info.vip_type,'')='')
	and (ifnull(pop_info.remark,'')='' 
			or pop_info.remark like concat('%,',cast(day(now()) as char),',%')
			or pop_info.remark like concat('%:',cast(day(now()) as char))
			or pop_info.remark like concat('%,',cast(day(now()) as char))
			or pop_info.remark like concat('%:',cast(day(now()) as char),',%')
			or pop_info.remark like '%{3}%')
	and (case when pop_info.type='商品折扣' then commodity.code
			when pop_info.type='供应商折扣' then commodity.provider
			when pop_info.type='类别折扣' then commodity.sort
			when pop_info.type='部门折扣' then commodity.depart
			when pop_info.type='商场折扣' then '{1}' end) like concat(pop_info.code,case when pop_info.type='类别折扣' then '%' else '' end)
order by
	commodity.code,
	(case when pop_info.type='商品折扣' then 0
			when pop_info.type='供应商折扣' then 1
			when pop_info.type='类别折扣' then 2
			when pop_info.type='部门折扣' then 3
			when pop_info.type='商场折扣' then 9 end),
	(case when pop_info.type='类别折扣' and pop_info.code=commodity.sort then 0 else 1 end),
	(case when pop_info.type='类别折扣' then 0 - length(pop_info.code) else 0 end),
	pop_info.agio asc
	", Bill.id,sql_text(Convert.ToString(SYS.Organ)),sql_text(Bill.vip_type), sql_text(base_function.GetChineseWeekday(DateTime.Today).Replace("星期","")));
                    break;
                default://销售价 - 首选定价数据，当首选定价数据不存在的时候提取时价，遵照以前的逻辑1.0
                    // Left join keeps every billed commodity. Without a promotion, target falls
                    // back to member price or price and the minimum quantity becomes 0. Otherwise
                    // the highest spec_price row sorts first.
                    wsql = string.Format(@"select 
	commodity.code,
	(case when ifnull(commodity.memprice,0) <= 0 then commodity.price else commodity.memprice end),
	(case when ifnull(pop_info.spec_price,0) <= 0 then (case when ifnull(commodity.memprice,0)<= 0 then commodity.price else commodity.memprice end) else pop_info.spec_price end) as spec_price,
	(case when ifnull(pop_info.spec_price,0) <= 0 then 0 else pop_info.minamou_buy end) as minamou_buy,
	commodity.memprice
from commodity left join pop_info on commodity.code=pop_info.code
	and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
	and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
	and pop_info.spec_price > 0
	and pop_info.bill_type='商品返利促销' 
where  exists(select 1 from salesitems where salesitems.id={0} and salesitems.code=commodity.code)
	order by commodity.code asc,pop_info.spec_price desc;
", Bill.id.ToString());
                    break;
            }
            //销售价 - 首选定价数据，当首选定价数据不存在的时候提取时价，遵照以前的逻辑1.0
            using (ds = sqlca.GetTableReader(wsql))
            {
                while(ds.Read())
                {
                    l_code = ds.GetString(0);
                    lw_minamou = ds.GetDecimal(1);
                    lw_selspec = ds.GetDecimal(2);
                    lw_minamou_buy = ds.GetDecimal(3);
                    // Only the first row per code counts, which relies on the queries sorting by
                    // code. wcodeold is updated only after this check.
                    if (l_code == wcodeold)
                    {
                        continue;
                    }
                    wcodeold = l_code;
                    //计算满足数量
                    decimal lw_amountdz = sqlca.GetDecimal("select sum(salesitems.amount) from salesitems where id={0} and code='{1}'", new object[] { Bill.id.ToString(), sql_text(wcodeold) });
                    //小于预设金额取会员价
                    if (lw_selspec == 0m && lw_minamou == 0)
                    {
                        continue;
                    }
                    // Rebate per line is the amount above the target unit price, and lines at or
                    // below target add 0. For a line of 3 units selling for 36 with target 10, the
                    // unit price is 12, giving 36 - 30 = 6. HAVING applies the minimum total
                    // quantity.
                    if (lw_amountdz >= lw_minamou_buy && lw_selspec > 0)
                    {
                            wsql = string.Format(@"select sum(case when sum_sell / amount > {2} then sum_sell - amount * {2} else 0 end) from salesitems
							where salesitems.id={0} and salesitems.code='{1}' group by code having sum(salesitems.amount) >= {3}", Bill.id, sql_text(wcodeold), lw_selspec, lw_minamou_buy);
                    }
                    else if (lw_minamou != 0)
                    {
                           // If the quantity minimum is missed or there is no target price, the
                           // base price column is used, with no quantity minimum.
                           wsql = string.Format(@"select sum(case when sum_sell / amount > {2} then sum_sell - amount * {2} else 0 end) from salesitems
							where salesitems.id={0} and salesitems.code='{1}' group by code having sum(salesitems.amount) >= 0", Bill.id, sql_text(wcodeold), lw_minamou);
                    }
                    else
                    {
                        continue;
                    }
                    lw_account_old = sqlca.GetDecimal(wsql);
                    // Rebates from all codes are accumulated and written once below.
                    lw_fx_total += lw_account_old;
                }
               
            }
            if (lw_fx_total != 0)//生成账户记录 和vip赠送表
            {
                // whead becomes the posid-plus-receipt reference, used as billid, acceptid and
                // orderid.
                whead = iw_parent.SYS.posid + " " + Bill.receipt;
                 // Insert-select pulls book_id and card_face from vip_cards, so it inserts one row
                 // per matching card row. kd comes from uuid() rather than the bill key.
                 wsql = string.Format(@"insert into account_card(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd)
					select
						now() as busdate,
						book_id,
						card_id,
						card_face,
						'{1}' as billid,
						'消费返利' as resume,
						'01' as nature,
						'{1}' as acceptid,
						{2} as sum_sell,
						{3} as money,
						1 as state,
						'{4}' as organ,
						'' as depart,
						'{5}' as posid,
						'{6}' as receid,
						'{7}' as receipt,
						'{1}' as orderid,
						uuid() as kd
					from vip_cards
					where vip_cards.card_id='{0}';
				", sql_text(Bill.vip), sql_text(whead), Bill.pay_total, lw_fx_total, sql_text(Convert.ToString(iw_parent.SYS.Organ)),sql_text(Convert.ToString(iw_parent.SYS.posid)),sql_text(Convert.ToString(iw_parent.SYS.receid)),sql_text(Convert.ToString(Bill.receipt)));
                js.AppendLine(wsql);
                wsql = wsql.Replace("account_card", "account_card_bak");
                js.AppendLine(wsql);
                // The card balance is raised by the same total, with a null balance counted as 0.
                // No backup copy of this update is emitted.
                wsql = string.Format(@"update vip_cards set vip_cards.card_money = ifnull(vip_cards.card_money,0) + {1} where card_id='{0}';", sql_text(Bill.vip), lw_fx_total.ToString());
                js.AppendLine(wsql);
            }
            //返回MYSQL的格式
            return js.ToString();
           
        }
    }
}
