/*
 * Builds a SQL script that credits a member card with rebates for the current bill, and returns it
 * as text without running it. When Bill.ReturnGoods is 1 and a card number is set, it first works
 * out a percentage rebate from promotion rows matched to the bill's items by product or by
 * category, and appends an account_card insert for it. It then picks one pricing query by
 * SYS.AUTOFX_FS, takes the first row for each commodity code, and adds up how far each line's unit
 * price exceeds a target price. A non-zero sum adds a second account_card insert and a card_money
 * increase. Each account_card statement is repeated against account_card_bak.
 */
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
        /// Reads from the database through sqlca, but any insert or update is only appended to
        /// builder, so the caller must run the returned string for the credit to take effect.
        /// </summary>
        public string uf_get_autofx()
        {
            string sql = string.Empty;
            IDataReader dt = null;
            string stock = string.Empty;
            string stock_temp = string.Empty;
            decimal minamou_buy;
            minamou_buy = 0M;
            decimal min_uprice;
            min_uprice = 0M;
            decimal spec_price;
            spec_price = 0M;
            decimal fanli_sum = 0.00M;
            decimal ln_money;
            ln_money = 0M;
            decimal sum_price;
            sum_price = 0M;
            decimal sum_fx;
            sum_fx = 0M;
            decimal total;
            total = 0M;
            decimal amount;
            amount = 0M;
            string card_id = string.Empty;
            // The card number is escaped once here and reused wherever a statement quotes it.
            string vip_literal = MySqlConnector.MySqlHelper.EscapeString(this.Bill.vip ?? string.Empty);
            System.Text.StringBuilder builder = new StringBuilder();
            List<g.xdic> vxdic = null;
            List<g.xdic> vxdic1 = null;
            string s = string.Empty;
            // Only bills with ReturnGoods equal to 1 and a non-empty card number get this
            // percentage rebate; the price-based part after it runs for every bill.
            if (this.Bill.ReturnGoods == 1 && this.Bill.vip != string.Empty)
            {
                sql = string.Format("select book_id from vip_cards where card_id='{0}'", vip_literal);
                // card_id receives the card's book_id; if it is empty here, a later update fills
                // it in when the script runs.
                card_id = sqlca.GetString(sql);
                // Product-level matches are promotion rows for the item's own code that are inside
                // their date window today; the selltype bound admits every selltype when spfw is
                // the whole-store value, otherwise only selltypes below 2.
                sql = string.Format(@"select 
						salesitems.line_no,
						salesitems.sum_sell,
						pop_info.agio,
						pop_info.sum_sell as sum_price,
						pop_info.remark
					from salesitems inner join pop_info on pop_info.code=salesitems.code and pop_info.bill_type='会员返利赠送设置' and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.startdate<=date_format(now(),'%Y-%m-%d') and pop_info.type='商品'
					where salesitems.id={0}
						and salesitems.selltype<(case when pop_info.spfw='全场商品' then 99999 else 2 end)",
this.Bill.id);
                vxdic = sqlca.GetSQLJSon(sql);
                // Category-level matches require the commodity's sort to start with the promotion
                // code; ordering by longer code first puts the most specific category first for
                // each line.
                sql = string.Format(@"select 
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
					order by length(pop_info.code) desc",
this.Bill.id);
                vxdic1 = sqlca.GetSQLJSon(sql);

                // Category rows are added only for line numbers not yet present, and vxdic grows
                // inside this loop, so a line already matched by a product rule or by a longer
                // category code keeps that first match.
                foreach (g.xdic row1 in vxdic1)
                {
                    //去重
					if (vxdic.Exists(row => row.GetString("line_no") == row1.GetString("line_no")))
					{
						continue;
					}
                    vxdic.Add(row1);
                }

                // Each line's rebate is sum_sell times its agio percent; for example 200 at agio 5
                // gives 10.
                sum_fx = vxdic.Sum(row => row.GetDecimal("sum_sell") * row.GetDecimal("agio") * 0.01M);
                sum_price = vxdic.Sum(row => row.GetDecimal("sum_sell"));
                if (vxdic.Count > 0)
                {
                    // The threshold and remark come from the first row only, which is a
                    // product-level row if any exist, and are applied to the total of all matched
                    // lines.
                    g.xdic row = vxdic.FirstOrDefault();
                    ln_money = row.GetDecimal("sum_price");
                    s = row.GetString("remark");
                    if (s == "整倍赠送")
                    {
                        // This mode scales the rebate to the part of the total that fills whole
                        // multiples of the threshold: total 250, threshold 100 and rebate 25 give
                        // truncate(2.5) = 2, so 200 / 250 * 25 = 20.
                        sum_fx = Math.Round(Math.Truncate(sum_price / ln_money) * ln_money / sum_price * sum_fx, 2);
                    }
                    else if (sum_price < ln_money)
                    {
                        // In any other mode the rebate is all or nothing, and it is dropped when
                        // the total is below the threshold.
                        sum_fx = 0;
                    }
                }

                if (sum_fx > 0)
                {
                    // kd is built from the sale time, POS id, receipt and nature so the follow-up
                    // update can find this exact row.
                    g.xdic xdic = new g.xdic();
                    xdic["busdate"] = this.Bill.selldate;
                    xdic["book_id"] = card_id;
                    xdic["card_id"] = this.Bill.vip;
                    xdic["card_face"] = this.Bill.card_face;
                    xdic["billid"] = this.SYS.posid + " " + this.Bill.receipt;
                    xdic["resume"] = "消费赠送";
                    xdic["nature"] = "05";
                    xdic["acceptid"] = "";
                    xdic["sum_sell"] = this.Bill.pay_total;
                    xdic["money"] = sum_fx;
                    xdic["state"] = "1";
                    xdic["organ"] = this.SYS.Organ;
                    xdic["depart"] = "";
                    xdic["posid"] = this.SYS.posid;
                    xdic["receid"] = this.Bill.receid;
                    xdic["receipt"] = this.Bill.receipt;
                    xdic["orderid"] = "";
                    xdic["kd"] = this.Bill.selldate.ToString("yyyyMMddHHmmss") + "," + this.SYS.posid + "," + this.Bill.receipt + ",05";
                    sql = ForestJson.to_sql(xdic, "account_card", "", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd", "", ";", 0);
                    builder.AppendLine(sql);
                    // Replace swaps every occurrence of the table name, giving the same statement
                    // for the backup table.
                    sql = sql.Replace("account_card", "account_card_bak");
                    builder.AppendLine(sql);

                    // With no book_id known now, the script copies it from vip_cards at run time,
                    // locating the new row by kd.
                    if (card_id == string.Empty)
                    {
                        sql = string.Format(@"update account_card inner join vip_cards on vip_cards.card_id='{1}'
							set account_card.book_id=vip_cards.book_id
							where account_card.kd='{0}';", xdic["kd"], vip_literal);
                        builder.AppendLine(sql);
                        sql = sql.Replace("account_card", "account_card_bak");
                        builder.AppendLine(sql);
                    }
                }

            }

            // "NO" or "no" skips the price-based rebate and returns only the statements built so
            // far.
            switch (iw_parent.SYS.AUTOFX_FS)
            {
                case "NO":
                case "no":
                    s = builder.ToString();
                    return s;
                case "会员价返利":
                    // Member-price rule: the where clause keeps only commodities whose member
                    // price is positive and below the list price, so both price columns equal the
                    // member price, and at least 1 unit must be bought.
                    sql = string.Format(@"select 
	commodity.code,
	(case when ifnull(commodity.memprice,0) <= 0 or commodity.memprice>commodity.price then commodity.price else commodity.memprice end),
	(case when ifnull(commodity.memprice,0) <= 0 or commodity.memprice>commodity.price then commodity.price else commodity.memprice end) as spec_price,
	1.00 as minamou_buy,
	commodity.memprice
from commodity 
where  exists(select 1 from salesitems where salesitems.id={0} and salesitems.code=commodity.code)
	and commodity.memprice>0 and commodity.price>commodity.memprice
	order by commodity.code asc;
", this.Bill.id.ToString());
                    break;
                case "会员卡类返利":
                    // Card-type rule: discount rows for this store and card type that are active
                    // now, whose remark is empty, lists today's day of the month, or contains the
                    // weekday text from GetChineseWeekday with its prefix removed. Each gives
                    // price times agio percent, and a minimum of 0.0001 means any positive
                    // quantity qualifies. Within each code, product rules sort first, then
                    // provider, category (exact sort, then longer code), department and store
                    // rules, then the lowest agio.
                    sql = string.Format(@"select 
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
	",
this.Bill.id, this.SYS.Organ, this.Bill.vip_type, 
base_function.GetChineseWeekday(System.DateTime.Today).Replace("星期", ""));
                    break;
                default:
                    // Default rule: commodities joined to active product rebate promotions;
                    // without one, spec_price falls back to member or list price and minamou_buy
                    // is 0, and sorting spec_price descending puts the highest promotional price
                    // first for each code.
                    sql = string.Format(@"select 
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
", this.Bill.id.ToString());
                    break;
            }

            using (dt = sqlca.GetTableReader(sql))
            {
                while (dt.Read())
                {
                    stock = dt.GetString(0);
                    min_uprice = dt.GetDecimal(1);
                    spec_price = dt.GetDecimal(2);
                    minamou_buy = dt.GetDecimal(3);


                    // Rows arrive sorted by code, so only the first row of each code is used and
                    // later rows for that code, which rank lower, are skipped.
                    if (stock == stock_temp)
                    {
                        continue;
                    }
                    stock_temp = stock;

                    // total is this code's quantity over every line of the bill, compared with
                    // minamou_buy below.
                    total = sqlca.GetDecimal("select sum(salesitems.amount) from salesitems where id={0} and code='{1}'",
                    this.Bill.id.ToString(), stock_temp);

                    if (spec_price == 0 && min_uprice == 0)
                    {
                        continue;
                    }
                    else if (total >= minamou_buy && spec_price > 0)
                    {
                        // Each line adds what was paid above the target unit price: sum_sell 30
                        // for 3 units at spec_price 8 gives 30 - 24 = 6, while lines at or below
                        // the target add 0. The having clause repeats the quantity check in SQL.
                        sql = string.Format(@"select sum(case when sum_sell / amount > {2} then sum_sell - amount * {2} else 0 end) from salesitems
							where salesitems.id={0} and salesitems.code='{1}' group by code having sum(salesitems.amount) >= {3}",
this.Bill.id, stock_temp, spec_price, minamou_buy);
                    }
                    else
					{
						// Reached when the quantity is too low or there is no spec_price;
						// min_uprice becomes the target and having >= 0 accepts any quantity.
						if (min_uprice == 0)
						{
							continue;
						}
						sql = string.Format(@"select sum(case when sum_sell / amount > {2} then sum_sell - amount * {2} else 0 end) from salesitems
							where salesitems.id={0} and salesitems.code='{1}' group by code having sum(salesitems.amount) >= 0",
this.Bill.id, stock_temp, min_uprice);
                    }
                    amount = sqlca.GetDecimal(sql);
					fanli_sum += amount;
                }

            }
            // The insert selects from vip_cards, so it adds a row for each matching card row and
            // none if the card number is not found; billid, acceptid and orderid all take posid
            // plus receipt, and kd is a new uuid.
            if (fanli_sum != 0)
            {
                s = this.iw_parent.SYS.posid + " " + this.Bill.receipt;
                sql = string.Format(@"insert into account_card(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd)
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
				", vip_literal, s, this.Bill.pay_total, fanli_sum, this.iw_parent.SYS.Organ,
this.iw_parent.SYS.posid, this.iw_parent.SYS.receid,
this.Bill.receipt);
					builder.AppendLine(sql);
					sql = sql.Replace("account_card", "account_card_bak");
					builder.AppendLine(sql);

                    // The card balance rises by the same fanli_sum, with a null balance counted as
                    // 0.
                    sql = string.Format(@"update vip_cards set vip_cards.card_money = ifnull(vip_cards.card_money,0) + {1} where card_id='{0}';",
vip_literal, fanli_sum.ToString());
                    builder.AppendLine(sql);

            }
                    // The result holds every appended statement, or is empty when neither rebate
                    // produced one.
                    s = builder.ToString();
            return s;
                }


    }
}
