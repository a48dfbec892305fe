/*
 * Reloads a sale bill from the sales, salesitems and salestender tables and works out its payment
 * figures. These are its state code, rounded amount due, amount paid and change due. The first
 * uf_reload_billinfo writes these into the shared Bill, recalculates rulecut and card discount,
 * and pushes everything to iw_parent. The second overload builds the same header figures into a
 * new bill_status without touching the screen. uf_salesitems_salecard sends a single
 * membership-card order, together with the current Bill and its largest tender, to a remote
 * service. It then writes the returned customer and card rows locally in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Header work runs only for a positive li_id. The item-line query at the end runs on every
        /// call, using whatever Bill.id already holds, so a non-positive li_id redisplays the
        /// previous bill's lines. The method always returns 1.
        /// </summary>
        public int uf_reload_billinfo(long li_id, Object obj1 = null, bool ab_refresh = true)
        {
            string ls_sql = string.Empty,
                ls_discount = String.Empty,
                ls_temp = String.Empty;
            var item = null as xdic;
            var lds = null as List<xdic>;
            decimal ld_pay_total = 0.0m;
            if (li_id > 0)
            {
                SYS.ibRuleMS = true;
                // obj1 picks the header source. An xdic is used as is, and an xdic[] gives its
                // first element, so an empty array throws. A List<xdic> goes only into lds and
                // leaves item null, so none of the header fields below are filled. Anything else,
                // including null, runs the query.
                if (obj1 != null && obj1 is xdic)
                { item = obj1 as xdic; }
                else if (obj1 != null && obj1 is List<xdic>)
                { lds = obj1 as List<xdic>; }
                else if (obj1 != null && obj1 is xdic[])
                { item = (obj1 as xdic[])[0]; }
                else
                {
                    //只读取主单据，要求单据ID必须为sales表的主健
                    ls_sql = $@"select
							sales.id,
							sales.selldate,
							(case when ifnull(sales.receipt,'')='' then right(concat('00000000',sales.id),8) else sales.receipt end) as receipt,
							sales.receid,
							sales.seller,
							sales.client,
							sales.cardid,
							sales.card_face,
							sales.cardtype,
							sales.returngoods,
							sales.rebate,
							sales.discount,
							sales.roomid,
							sales.rulecut,
							sales.line_no,
							sales.vip_handset,
							sum(case when salesitems.type in ('作废','删除') then 0 else salesitems.sum_sell end) as total, 
							round(sum((case when salesitems.type in ('作废','删除') then 0 else salesitems.sum_sell end) * (case when ifnull(sales.discount,0)=0 then 100 else sales.discount end) * 0.01),2) - ifnull(sales.rebate,0) as pay_total,
							max(salesitems.line_no) as lastrow,
							(select type from salesitems s1 where s1.id={li_id} order by line_no desc limit 1) as selltype,
							sum(case when salesitems.type in ('作废','删除') then 0 else salesitems.amount end) as amount,
							sum(case when salesitems.isplu=1 then 1 when salesitems.type in ('作废','删除') then 0 else salesitems.amount end) as itemnum,
							sales.rulecut,
							sales.xj
						from sales left join salesitems on sales.id=salesitems.id
						where sales.id={li_id}
						group by 
							sales.id,
							sales.selldate,
							sales.receipt,
							sales.receid,
							sales.seller,
							sales.client,
							sales.cardid,
							sales.card_face,
							sales.cardtype,
							sales.returngoods,
							sales.rebate,
							sales.discount,
							sales.roomid,
							sales.rulecut,
							sales.line_no,
							sales.vip_handset,
							sales.rulecut,
							sales.xj";
                    // The query leaves out lines typed '作废' or '删除' from total, amount and
                    // itemnum, and counts each isplu line as 1 in itemnum. pay_total is total
                    // scaled by discount percent (0 or null counts as 100), rounded to 2 places,
                    // less rebate. For example, total 200, discount 90 and rebate 5 give 175.
                    // Receipt falls back to the id padded to 8 digits: 123 becomes 00000123.
                    // selltype is the type of the highest line_no.
                    lds = sqlca.GetSQLJSon(ls_sql);
                    // Only a single returned row is used; no row leaves item null and the header
                    // fields keep their earlier values.
                    if (lds != null && lds.Count == 1)
                    {
                        item = lds[0];
                    }
                }
                // Bill.id is set even when no header row is found, so the tender and item queries
                // below still run for this id.
                Bill.id = li_id;
                if (item == null)
                {

                }
                else
                {
                    Bill.selldate = item.GetDateTime("selldate");
                    Bill.receipt = item.GetString("receipt");
                    // Terminal ids come from SYS, not from the stored sale.
                    Bill.receid = SYS.receid;
                    Bill.posid = SYS.posid;
                    Bill.seller = item.GetString("seller");
                    Bill.client = item.GetString("client");
                    Bill.roomid = item.GetString("roomid");
                    Bill.vip = item.GetString("cardid");
                    Bill.card_face = item.GetString("card_face");
                    Bill.vip_handset = item.GetString("vip_handset");
                    Bill.cardtype = item.GetString("cardtype");
                    Bill.vip_type = item.GetString("cardtype");
                    Bill.selltype = item.GetString("selltype");
                    Bill.amount = item.GetDecimal("amount");
                    Bill.itemnum = item.GetDecimal("itemnum");
                    // ab_yh is set only when xj is exactly 1, and it later forces state 4.
                    Bill.ab_yh = item.GetDecimal("xj") == 1;
                    if (Bill.client != string.Empty)
                    {
                        ls_sql = $"select ifnull(rate,0) from batch_client where code='{Bill.client?.Replace("'", "''")}'";
                        Bill.rate = sqlca.GetDecimal(ls_sql);
                    }
                    if (item.GetDecimal("discount") > 0.0m && item.GetDecimal("discount") < 100.0m) Bill.state = 2;
                    if (item.GetDecimal("rebate") > 0.0m) Bill.state = 3;
                    if (Bill.vip_type != null && Bill.vip_type != string.Empty)
                    {
                        ls_sql = $"select nature from vip_type where type='{Bill.vip_type.Replace("'", "''")}' ";
                        ls_temp = sqlca.GetString(ls_sql);
                        Bill.nature = ls_temp;
                    }
                    Bill.ReturnGoods = item.GetInt32("returngoods");
                    Bill.rebate = item.GetDecimal("rebate");
                    Bill.discount = item.GetDecimal("discount");
                    Bill.Line_no = item.GetInt32("line_no");
                    Bill.total = item.GetDecimal("total");
                    // pay_sum keeps the unrounded database figure so the exact comparison with
                    // paid below is not thrown off by rounding.
                    Bill.pay_sum = item.GetDecimal("pay_total");
                    // '向下取整' truncates to one decimal: 17.58 + 0.001 = 17.581, times 10 is 175.81,
                    // truncated to 175, giving 17.5. The default rounds to 2 places after adding
                    // 0.001, so 17.585 becomes 17.59 rather than the 17.58 that Math.Round's
                    // default to-even midpoint rule would give.
                    switch (SYS.posetup["price_bit_cutfs"])
                    {
                        case "向下取整":
                            Bill.pay_total = Math.Truncate((item.GetDecimal("pay_total") + 0.001m) * 10.00m) * 0.1m;
                            break;
                        default:
                            Bill.pay_total = Math.Round(item.GetDecimal("pay_total") + 0.001m, 2);
                            break;

                    }
                    // The rounded amount is written back into item, which is the caller's own xdic
                    // when one was passed in obj1.
                    item["items"] = Bill.pay_total;
                    Bill.lastrow = item.GetInt32("lastrow");
                    ls_discount = ForestJson.GetItem(item, "roomid");
                    // A roomid of '盘点' switches the global SYS.sys_status, which outlives this
                    // bill.
                    if (ls_discount == "盘点") SYS.sys_status = "盘点";
                    // When a card id is present without a card type, the type is read from
                    // vip_cards and saved back onto the sales row. With VIP_DATECTRL set to YES, a
                    // card whose stopdate is before today turns off ib_agio; a null stopdate
                    // counts as 2099-12-31, so it never expires.
                    if (Bill.vip != string.Empty && Bill.cardtype == string.Empty)
                    {
                        ls_sql = $"select vip_type from vip_cards where card_id='{Bill.vip?.Replace("'", "''")}'";
                        Bill.cardtype = sqlca.GetString(ls_sql);
                        ls_sql = $"update sales set cardtype='{Bill.cardtype?.Replace("'", "''")}' where id={li_id}";
                        sqlca.ExecuteSQLTransaction(ls_sql);
                        Bill.vip_type = Bill.cardtype;
                        if (SYS.posetup["VIP_DATECTRL"] == "YES")
                        {
                            ls_sql = $"select date_format(ifnull(stopdate,'2099-12-31'),'%Y-%m-%d') as stopdate from vip_cards where card_id='{Bill.vip?.Replace("'", "''")}' ";
                            ls_temp = sqlca.GetString(ls_sql);
                            if (base_function.IsDate(ls_temp) && DateTime.Parse(ls_temp) < DateTime.Today) Bill.ib_agio = false;

                        }
                    }
                    if (Bill.vip_handset == "YES" && SYS.posetup["vip_agio_option"] == "YES") Bill.ib_agio = false;
                }
                // paid is the sum of every tender row already stored for this bill.
                ls_sql = $"select sum(sum_sell) from salestender where id={Bill.id}";
                Bill.paid = sqlca.GetDecimal(ls_sql);
                // State precedence: a discount strictly between 0 and 100 gives 2, otherwise a
                // positive rebate gives 3, otherwise ab_yh or any payment gives 4, else 0. A
                // positive rulecut, a return bill (ReturnGoods -1) or any tender row later forces
                // 4.
                if (Bill.discount > 0m && Bill.discount < 100m)
                {
                    Bill.state = 2;
                }
                else if (Bill.rebate > 0.0m)
                {
                    Bill.state = 3;
                }
                else if (Bill.ab_yh || Bill.paid > 0m)
                {
                    Bill.state = 4;
                }
                else
                {
                    Bill.state = 0;
                }

                if (item != null && item.GetDecimal("rulecut") > 0) Bill.state = 4;
                Bill.state = Bill.ReturnGoods == -1 ? 4 : Bill.state;
                // When the tenders exactly match the header pay_total, the unrounded pay_sum
                // replaces the rounded pay_total and no change is due. Otherwise the change is the
                // tenders minus (pay_total - rulecut), with rulecut worked out for this bill first.
                if (Bill.id > 0) Bill.rulecut = uf_calculate_ms(sqlca);
                if (Bill.pay_sum == Bill.paid)
                {
                    Bill.pay_total = Bill.pay_sum;
                    Bill.realTender = 0.0m;
                }
                else
                {
                    // Example: paid 100, pay_total 87.5 and rulecut 2.5 give realTender 15.
                    Bill.realTender = Bill.paid - (Bill.pay_total - Bill.rulecut);
                }
                // Change is rounded to 2 places, then up to one decimal. For example, 15.03
                // becomes 150.3, ceiling 151, giving 15.1. For a shortfall, -3.47 becomes -34.7,
                // ceiling -34, giving -3.4.
                Bill.tender = Math.Ceiling(Math.Round(Bill.realTender + 0.0001m, 2) * 10.0m) * 0.1m;
                var ret = (Bill.id > 0) ? 1 : 0;
                if (ret == 1)
                {
                    // skyh is the sum over card-discount rows of sum_sell minus skje, rounded to
                    // one decimal after adding 0.001; a null result gives 0.
                    var rs = uf_card_discount(sqlca);
                    ld_pay_total = rs == null ? 0.0m : rs.Sum(row => row.GetDecimal("sum_sell") - row.GetDecimal("skje"));
                    ld_pay_total = Math.Round(ld_pay_total + 0.001m, 1);
                    Bill.skyh = ld_pay_total;
                }
                // The export is taken after every figure above is final, so the bill and total
                // panels receive the same snapshot.
                var dic = Bill.ExportJson();
                this.iw_parent?.DisplayBillInfo(dic);
                this.iw_parent?.DisplayVipInfo(Bill.id);
                this.iw_parent?.DisplayPaymentInfo(Bill.id);
                this.iw_parent?.DisplayTotalInfo(dic);
                // Each tender row carries a display name looked up in code_list class 'OP' by its
                // cardtype.
                ls_sql = $"select salestender.*,(select name from code_list where code_list.class='OP' and code_list.code=salestender.cardtype limit 1) as name from salestender where id={Bill.id} order by line_no";
                lds = sqlca.GetSQLJSon(ls_sql);
                this.iw_parent?.DisplayPaymentInfo(lds);
                if (lds != null && lds.Count > 0) Bill.state = 4;
                var disitem = this.uf_card_discount(sqlca);
                ld_pay_total = Bill.skyh;
                // Only the id and the already computed skyh go into this second bill-info update.
                this.iw_parent?.DisplayBillInfo(new xdic("id", li_id, "sum_skyh", ld_pay_total));
                //显示子项目
            }
            // Quantities and amounts are multiplied by ReturnGoods, so a return bill with -1 shows
            // negative lines. Only '删除' lines are dropped here, so '作废' lines stay visible. The
            // inner join to COMMODITY hides lines whose code has no commodity row. A null or
            // negative AGIO shows as 100, and a sh_tld code gives PACK_AMOU 1.
            ls_sql = $@"SELECT 
		SALESITEMS.CODE,   
		(SALESITEMS.AMOUNT* Sales.ReturnGoods) AS AMOUNT,   
		round(SALESITEMS.SUM_SELL * Sales.ReturnGoods,2) as SUM_SELL,   
		(case when salesitems.code='29999999' and sales.returngoods=-1 then '费用支出' else rtrim(COMMODITY.NAME) end)  AS NAME,
		COMMODITY.SPEC, 
		commodity.unit as UNIT,  
		(case when SALESITEMS.AGIO is null or salesitems.agio <0 then 100 else salesitems.agio end) AS AGIO ,
		SALESITEMS.BARCODE,
		SALESITEMS.UNCODE as UNCODE,
		SALESITEMS.PRICE,
		round(case when salesitems.amount=0 then salesitems.sum_sell
						   when abs(salesitems.sum_sell / salesitems.amount - salesitems.price)<0.02 then salesitems.price
						   when abs(salesitems.sum_sell / salesitems.amount - salesitems.sell_price)<0.03 and salesitems.sell_price>0 then salesitems.sell_price
						   else salesitems.sum_sell / salesitems.amount end,2) as memprice,
		round(case when salesitems.amount=0 then salesitems.sum_sell
						   when abs(salesitems.sum_sell / salesitems.amount - salesitems.price)<0.02 then salesitems.price
						   when salesitems.sum_sell / salesitems.amount > salesitems.sell_price and salesitems.sell_price>0 then salesitems.sell_price
						   else salesitems.sum_sell / salesitems.amount end,2) as sale_price,
		SALESITEMS.LINE_NO,		
		SALESITEMS.DISCOUNT,
		round(SALESITEMS.SUM_SELL * Sales.ReturnGoods,2) as SUM_SELL1 ,
		(case when exists(select 1 from sh_tld where sh_tld.code=salesitems.code) then 1 else SALESITEMS.AMOUNT END) AS PACK_AMOU ,
		0.00 as sum_agio,
		SALESITEMS.SELLTYPE
    FROM SALESITEMS,COMMODITY,Sales
   WHERE sales.id={Bill.id}
		and salesitems.id={Bill.id}
		and SALESITEMS.CODE = COMMODITY.CODE  
		AND Sales.id = SalesItems.id
		and salesitems.type<>'删除'
order by salesitems.line_no";
            // memprice uses price when the unit price sum_sell/amount is within 0.02 of it; for
            // example, 29.97/3 = 9.99 against price 10 gives 10. Otherwise it uses sell_price when
            // within 0.03 of it, and else the unit price itself. sale_price differs in capping at
            // a positive sell_price. A zero amount shows sum_sell.
            lds = sqlca.GetSQLJSon(ls_sql);
            // ab_refresh true passes -1 to the item display, false passes 0.
            iw_parent?.DisplayItemInfo(lds, "", ab_refresh ? -1 : 0);
            return 1;
        }

        /// <summary>
        /// This overload gives the same header, tender and state figures as the screen version, but
        /// builds them in a new bill_status and leaves the screen untouched. The header query and
        /// the lookups run on scc. It skips the member card-type backfill, the
        /// card-expiry check, the 盘点 switch, and the rulecut and card-discount recalculation, so
        /// rulecut and skyh stay at their defaults.
        /// </summary>
        public bill_status uf_reload_billinfo(SQLDbConnection scc, long li_id, Object obj1 = null, bool ab_refresh = true)
        {
            string ls_sql = string.Empty,
                ls_temp = String.Empty;
            var item = null as xdic;
            var lds = null as List<xdic>;
            // A fresh bill_status is returned even for a non-positive li_id, with every field at
            // its default.
            var bs = new bill_status();
            if (li_id > 0)
            {
                // Although the screen is left alone, the global SYS.ibRuleMS flag is still set.
                SYS.ibRuleMS = true;
                if (obj1 != null && obj1 is xdic)
                { item = obj1 as xdic; }
                else if (obj1 != null && obj1 is List<xdic>)
                { lds = obj1 as List<xdic>; }
                else if (obj1 != null && obj1 is xdic[])
                { item = (obj1 as xdic[])[0]; }
                else
                {
                    //只读取主单据，要求单据ID必须为sales表的主健
                    ls_sql = $@"select
			sales.id,
			sales.selldate,
			(case when ifnull(sales.receipt,'')='' then right(concat('00000000',sales.id),8) else sales.receipt end) as receipt,
			sales.receid,
			sales.seller,
			sales.client,
			sales.cardid,
			sales.card_face,
			sales.cardtype,
			sales.returngoods,
			sales.rebate,
			sales.discount,
			sales.roomid,
			sales.rulecut,
			sales.line_no,
			sales.vip_handset,
			sum(case when salesitems.type in ('作废','删除') then 0 else salesitems.sum_sell end) as total, 
			round(sum((case when salesitems.type in ('作废','删除') then 0 else salesitems.sum_sell end) * (case when ifnull(sales.discount,0)=0 then 100 else sales.discount end) * 0.01),2) - ifnull(sales.rebate,0) as pay_total,
			max(salesitems.line_no) as lastrow,
			(select type from salesitems s1 where s1.id={li_id} order by line_no desc limit 1) as selltype,
			sum(case when salesitems.type in ('作废','删除') then 0 else salesitems.amount end) as amount,
			sum(case when salesitems.isplu=1 then 1 when salesitems.type in ('作废','删除') then 0 else salesitems.amount end) as itemnum,
			sales.rulecut,
			sales.xj
		from sales left join salesitems on sales.id=salesitems.id
		where sales.id={li_id}
		group by 
			sales.id,
			sales.selldate,
			sales.receipt,
			sales.receid,
			sales.seller,
			sales.client,
			sales.cardid,
			sales.card_face,
			sales.cardtype,
			sales.returngoods,
			sales.rebate,
			sales.discount,
			sales.roomid,
			sales.rulecut,
			sales.line_no,
			sales.vip_handset,
			sales.rulecut,
			sales.xj";
                    // Same header query as the screen version, run on scc; its pay_total is
                    // discounted total minus rebate.
                    lds = scc.GetSQLJSon(ls_sql);
                    if (lds != null && lds.Count == 1)
                    {
                        item = lds[0];
                    }
                }
                bs.id = li_id;
                if (item == null)
                {

                }
                else
                {
                    bs.selldate = item.GetDateTime("selldate");
                    bs.receipt = item.GetString("receipt");
                    // As in the screen version, the terminal ids come from SYS.
                    bs.receid = SYS.receid;
                    bs.posid = SYS.posid;
                    bs.seller = item.GetString("seller");
                    bs.client = item.GetString("client");
                    bs.roomid = item.GetString("roomid");
                    bs.vip = item.GetString("cardid");
                    bs.card_face = item.GetString("card_face");
                    bs.vip_handset = item.GetString("vip_handset");
                    bs.cardtype = item.GetString("cardtype");
                    bs.vip_type = item.GetString("cardtype");
                    bs.selltype = item.GetString("selltype");
                    bs.amount = item.GetDecimal("amount");
                    bs.itemnum = item.GetDecimal("itemnum");
                    bs.ab_yh = item.GetDecimal("xj") == 1;
                    if (bs.client != string.Empty)
                    {
                        ls_sql = $"select ifnull(rate,0) from batch_client where code='{bs.client?.Replace("'", "''")}'";
                        bs.rate = scc.GetDecimal(ls_sql);
                    }
                    if (item.GetDecimal("discount") > 0.0m && item.GetDecimal("discount") < 100.0m) bs.state = 2;
                    if (item.GetDecimal("rebate") > 0.0m) bs.state = 3;
                    if (bs.vip_type != null && bs.vip_type != string.Empty)
                    {
                        ls_sql = $"select nature from vip_type where type='{bs.vip_type.Replace("'", "''")}' ";
                        ls_temp = scc.GetString(ls_sql);
                        bs.nature = ls_temp;
                    }
                    bs.ReturnGoods = item.GetInt32("returngoods");
                    bs.rebate = item.GetDecimal("rebate");
                    bs.discount = item.GetDecimal("discount");
                    bs.Line_no = item.GetInt32("line_no");
                    bs.total = item.GetDecimal("total");
                    bs.pay_sum = item.GetDecimal("pay_total");
                    switch (SYS.posetup["price_bit_cutfs"])
                    {
                        case "向下取整":
                            bs.pay_total = Math.Truncate((item.GetDecimal("pay_total") + 0.001m) * 10.00m) * 0.1m;
                            break;
                        default:
                            bs.pay_total = Math.Round(item.GetDecimal("pay_total") + 0.001m, 2);
                            break;

                    }
                    // The caller's xdic passed in obj1 still receives the rounded amount under
                    // "items".
                    item["items"] = bs.pay_total;
                    bs.lastrow = item.GetInt32("lastrow");
                    if (bs.vip_handset == "YES" && SYS.posetup["vip_agio_option"] == "YES") bs.ib_agio = false;
                }
                ls_sql = $"select sum(sum_sell) from salestender where id={bs.id}";
                bs.paid = scc.GetDecimal(ls_sql);
                // Unlike the screen version, paid alone does not give state 4 here; stored tender
                // rows set it at the end instead.
                if (bs.discount > 0m && bs.discount < 100m)
                {
                    bs.state = 2;
                }
                else if (bs.rebate > 0.0m)
                {
                    bs.state = 3;
                }
                else if (bs.ab_yh)
                {
                    bs.state = 4;
                }
                else
                {
                    bs.state = 0;
                }

                if (item != null && item.GetDecimal("rulecut") > 0) bs.state = 4;
                bs.state = bs.ReturnGoods == -1 ? 4 : bs.state;
                if (bs.pay_sum == bs.paid)
                {
                    bs.pay_total = bs.pay_sum;
                    bs.realTender = 0.0m;
                }
                else
                {
                    // rulecut is not calculated in this overload, so realTender is simply paid
                    // minus pay_total.
                    bs.realTender = bs.paid - (bs.pay_total - bs.rulecut);
                }
                // Same change rounding as the screen version: two places, then up to one decimal.
                bs.tender = Math.Ceiling(Math.Round(bs.realTender + 0.0001m, 2) * 10.0m) * 0.1m;
                ls_sql = $"select salestender.*,(select name from code_list where code_list.class='OP' and code_list.code=salestender.cardtype limit 1) as name from salestender where id={bs.id} order by line_no";
                lds = scc.GetSQLJSon(ls_sql);
                // Any stored tender row forces state 4; the rows themselves are not kept.
                if (lds != null && lds.Count > 0) bs.state = 4;
            }
            return bs;
        }

        /// <summary>
        /// Requires vip_orders to hold a "salesitems" list with exactly one row. Returns 1 on
        /// success or when vip_orders is null, and 0 after showing a message for a wrong item
        /// count, missing customer data, unknown member type or failed service reply. It throws
        /// when the local write fails.
        /// </summary>
        public int uf_salesitems_salecard(SQLDbConnection sqlcnn, BaseConnection hc, xdic vip_orders)
        {
            string ls_sql = string.Empty,
                ls_result = String.Empty;
            int li_return = 1;
            var item = null as xdic;
            var lds = null as List<xdic>;
            var sb = new System.Text.StringBuilder();
            if (vip_orders != null)
            { 
                // A null local connection falls back to sqlca.
                if (sqlcnn == null) sqlcnn = this.sqlca;
                // A given hc is cloned, so opening and disposing here leaves the caller's
                // connection untouched; otherwise a connection is built from "ServerConfig". using
                // disposes it when the method returns.
                using var cnn = (hc?.Clone() as BaseConnection) ?? uf_server_connect("ServerConfig");
                cnn.Open();


                // organ and name are written into the caller's vip_orders; an empty SYS.name is
                // sent as "SYSTEM".
                vip_orders["organ"] = SYS.Organ;
                vip_orders["name"] = SYS.name == string.Empty ? "SYSTEM" : SYS.name;
                var salesitems = vip_orders["salesitems"] as List<xdic>;
                if (salesitems.Count != 1)
                {
                    this.uf_errorwait("暂时仅支持单张办卡!");
                    return 0;
                }
                item = salesitems.FirstOrDefault();
                // A vip_customers row with a fixed id and this card_face serves as the base record
                // for the new card; no such row aborts the order.
                ls_sql = $"select * from vip_customers where id='QF26666666' and vip_card='{item["card_face"]?.ToString().Replace("'", "''")}'";
                lds = sqlcnn.GetSQLJSon(ls_sql);
                if (lds == null || lds.Count <= 0)
                {
                    this.uf_errorwait("会员信息读取失败,请联系技术支持!");
                    return 00;
                }
                xdic ldc = lds.FirstOrDefault();
                // Field mapping from the order line: disc_info supplies both enddate and stopdate,
                // pay_info supplies vip_type, and the start date is today.
                ldc["card_face"] = item["card_face"];
                ldc["startdate"] = DateTime.Today;
                ldc["enddate"] = item["disc_info"];
                ldc["stopdate"] = item["disc_info"];
                ldc["vip_type"] = item["pay_info"];
                ls_sql = $"select 1 from vip_type where type='{ldc["vip_type"]?.ToString().Replace("'", "''")}'";
                // The member type from pay_info must already exist in vip_type.
                if (!sqlcnn.Exists(ls_sql))
                {
                    this.uf_errorwait("会员类型不正确,请检查数据!");
                    return 0;
                }
                // Ordering by sum_sell descending makes the first row the largest tender, and its
                // payment field is sent. A bill without tenders sends a null payment.
                ls_sql = $"select * from salestender where id={Bill.id} order by sum_sell desc";
                var lds_tender = sqlcnn.GetSQLJSon(ls_sql);
                var item_tender = lds_tender?.FirstOrDefault();
                // The request is built from the shared Bill export plus corpid, organ, operator
                // and a one-entry list holding the prepared customer record.
                var data = Bill.ExportJson();
                data["corpid"] = SYS.corpid;
                data["organ"] = SYS.Organ;
                data["operator"] = SYS.name;
                data["list"] = new object[] { ldc };
                data["payment"] = item_tender?.GetString("payment");
                //这里是上送数据的部分
                ls_result = cnn.ServiceInvoke("UpdateCustomerInfo", data) as string;
                // The reply is parsed as JSON; a reply that does not parse, or any ReturnCode
                // other than OK, shows the raw reply text and returns 0.
                vip_orders = g.xjson.to_object(ls_result) as g.xdic;
                if (vip_orders != null && vip_orders.GetString("ReturnCode") == "OK")
                {
                    // Each returned entry yields two replace statements, one for vip_customers and
                    // one for vip_cards, each limited to the listed columns.
                    var js = vip_orders["list"] as object[];
                    foreach (object json in js)
                    {
                        ls_sql = ForestJson.to_sql(json, "vip_customers", "replace", "id,name,id_type,id_card,operator,sex,married,mobile,vip_card,address,recdate");
                        sb.AppendLine(ls_sql);
                        ls_sql = ForestJson.to_sql(json, "vip_cards", "replace", "book_id,card_id,card_face,customer_id,card_type,AGENT_TYPE,startdate,enddate,stopdate,vip_type,state,organ");
                        sb.AppendLine(ls_sql);
                    }
                    // The length check skips the write when no statements were built. All
                    // statements run in one transaction, and a failure throws the connection's
                    // stored exception or a new one carrying its error message.
                    if (sb.Length > 10 && !(sqlcnn.ExecuteSQLTransaction(sb.ToString()))) throw sqlcnn.ex ?? new Exception(sqlcnn.ErrorMessage);
                }
                else
                {
                    // The raw reply text is shown to the operator as the error message.
                    uf_errorwait(ls_result);
                    return 0;
                }
            }
            return li_return;
        }
    }
}
