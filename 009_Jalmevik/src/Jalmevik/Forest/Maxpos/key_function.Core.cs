/*
 * Finalises a sale bill by building one multi-statement MySQL script and returning it as a string
 * for the caller to run. Reads made while building it, through sqlcnn and sqlca, see the database
 * before any of the script's updates. The script first spreads any whole-bill discount over the
 * item lines. It then copies the items, the payments and any change due into sell_waste_day and
 * moves the selldate for night or early-morning shifts. Finally it writes account and promotion
 * records, backs up the bill and deletes its item and tender rows. The statements depend on
 * running in the order they are appended. One step, the wholesale upload, is sent to a server at
 * once rather than added to the script.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using Jalmevik.Forest.Maxpos;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// ad_tender receives the value from uf_get_tender, and it is set before the check that can
        /// throw. as_type overrides the row type for values such as 作废, 会员充值, 会员办卡 and 网上商城. dic
        /// may supply posid.
        /// </summary>
        public string uf_gettotal(SQLDbConnection sqlcnn, ref decimal ad_tender, string as_type = "", g.xdic dic = null)//结算汇总
        {           
            var b = string.Empty;
            IDataReader rt = null;
            decimal dif = 0.00M, sum_sell = 0.00M, rsum_sell = 0.00M, dif_prop = 0.00M;
            decimal dif_money = 0.00M, dif_m = 0.00M;
            int line = 0, isplu = 0, maxline = 0;
            decimal dif_discount = 0.00M;
            string yz = string.Empty;
            decimal tender, joinmember_money = 0;
            string totaltendersql = string.Empty;//总实收金额
            string exp = string.Empty, datestr= string.Empty, datesql = string.Empty, dates = string.Empty;
            string hc = string.Empty;
            StringBuilder sb = new StringBuilder();
            var posid = string.Empty;
            // posid comes from dic when dic has a non-empty value, otherwise from SYS.posid. It is
            // only used in the kd key of the vip_hmcx rows.
            posid = dic != null && dic.GetString("posid") != string.Empty ? dic.GetString("posid") : SYS.posid;
            //处理退货时全单退货还是小票折扣             
            if (Bill.ReturnGoods == -1) 
            {
                // Bill.ReturnGoods also acts as a sign multiplier further down, so -1 negates
                // amounts and sums in the copied rows.
                datestr = $"update salesitems set type='退货' where id={Bill.id} and type='单品销售';";
                sb.AppendLine(datestr);
            }
            // The loop below writes each touched line's original sum_sell into sum_price, so
            // sum_price keeps the undiscounted price.
            datestr = $"update salesitems set sum_price=sum_sell where id={Bill.id};";//未折扣之前将实售还原到售价
            sb.AppendLine(datestr);           
            if (Bill.total != 0) //有商品        
            {                                
                // Spreading runs only when the bill has a rebate, a discount between 0 and 100, a
                // paid amount that does not match total × discount% − rebate while total differs
                // from pay_total, or paid within 0.1 of pay_total without being equal.
                if ((Bill.total != Bill.pay_total && Bill.total != 0 && Bill.paid != Math.Round(Bill.total * Bill.discount * 0.01M - Bill.rebate,2)) || Bill.rebate > 0 || (Bill.discount > 0 && Bill.discount < 100) || Math.Abs(Bill.pay_total - Bill.paid) > 0 && Math.Abs(Bill.pay_total - Bill.paid) < 0.1M) //开启小票折扣.修订(total>0时才折扣)
                {
                    // Example: total 100 and pay_total 90 give 10 to spread.
                    dif_discount = Bill.total - Bill.pay_total; //要扣的钱
                    // Both inner branches add pay_total − paid, because the larger or smaller of
                    // the pair is pay_total in each branch. Example: pay_total 90, pay_sum 85 and
                    // paid 88 add 2, giving 12.
                    if (Bill.pay_total != Bill.paid && Bill.paid >= Math.Min(Bill.pay_sum, Bill.pay_total) && Bill.paid <= Math.Max(Bill.pay_sum, Bill.pay_total))//流水单手工折扣
                    {
                        if (Bill.pay_total > Bill.pay_sum)
                        {
                            dif_discount += Math.Max(Bill.pay_sum, Bill.pay_total) - Bill.paid;
                        }
                        else
                        {
                            dif_discount += Math.Min(Bill.pay_sum, Bill.pay_total) - Bill.paid;
                        }
                    }
                    else if (Bill.paid > Bill.pay_sum && Bill.paid < Bill.pay_total + 0.1M) //电商商城订单
                    {
                        dif_discount += Bill.pay_total - Bill.paid;
                    }
                    if (Bill.discount > 0 && Bill.discount < 100 || Bill.rebate != 0) //打完折或优惠券优惠后剩余的钱
                    {
                        // dif_prop is the share of each line that is kept. With total 100 and 12
                        // to spread it is 0.88. Every valid line takes part, smallest sum_sell
                        // first.
                        dif_prop = (Bill.total - dif_discount) / Bill.total;
                        datesql = $"select line_no,sum_sell,1 as isplu from salesitems where id={Bill.id} and selltype <> -1 and type not in ('更正','作废','删除') and ifnull(specflag,'')<>'更正' order by sum_sell asc";
                    }
                    else //只调价格，没有打折 有卡专柜 明可时才会产生
                    {
                        // The ratio is taken only over lines whose sum_sell has a non-zero second
                        // decimal. If that yields zero or less, the whole-bill ratio is used
                        // instead.
                        dif_prop = sqlcnn.GetDecimal($"select (sum(sum_sell) - {dif_discount}) / sum(sum_sell) from salesitems where id={Bill.id} and sum_sell > 0 and type not in ('更正','作废','删除') and sum_sell<>round(sum_sell,1) having sum(sum_sell)<>0");
                        if (dif_prop <= 0)
                            dif_prop = (Bill.total - dif_discount) / Bill.total;
                        // Lines with a second decimal get isplu 1 and are read first. Round lines
                        // come after them, both groups in ascending order.
                        datesql = $"select line_no,sum_sell,(case when sum_sell<>round(sum_sell,1) then 1 else 0 end) as isplu from salesitems where id={Bill.id} and selltype <> -1 and type not in ('更正','作废','删除') and sum_sell > 0 and ifnull(specflag,'')<>'更正' order by (case when sum_sell<>round(sum_sell,1) then 0 else 1 end),sum_sell asc";
                    }
                    using (rt = sqlcnn.GetTableReader(datesql))
                    {
                        while (rt.Read())
                        {
                            if (dif_discount == 0) break;
                            // The computed column can come back as a 64-bit or a 32-bit integer,
                            // so both are accepted.
                            isplu = rt[2] is long ? (int)rt.GetInt64(2) : rt.GetInt32(2);
                            // For a round line reached once the previous line's new value already
                            // covers what remains, the remainder is taken off that previous line,
                            // which is still held in line, and the loop ends.
                            if (isplu == 0 && dif_m >= dif_discount && line > 0) //最后一个商品不够扣
                            {
                                datestr = $"update salesitems set sum_sell = sum_sell - ({dif_discount.ToString("0.00")}) where id={Bill.id} and line_no={line};";
                                sb.AppendLine(datestr);
                                dif_discount = 0;
                            }
                            else //扣点掉
                            {
                                line = rt.GetInt32(0);
                                sum_sell = rt.GetDecimal(1);
                                // Example: sum_sell 50 at ratio 0.88 becomes 44.00, which removes
                                // 6 from what remains.
                                dif_m = Math.Round(sum_sell * dif_prop,2);
                                // A result of exactly 0.01 is set to zero, so that line is fully
                                // discounted.
                                if (dif_m == 0.01M) dif_m = 0;
                                datestr = $"update salesitems set sum_sell = {dif_m.ToString("0.00")},sum_price={sum_sell.ToString("0.00")} where id={Bill.id} and line_no={line};";
                                sb.AppendLine(datestr);
                                // Trace: 12 remaining, lines of 50 and 50 become 44 and 44,
                                // leaving 6 and then 0.
                                dif_discount = Math.Round(dif_discount - (sum_sell - dif_m),2);
                            }
                            if (dif_discount == 0) break;
                        }
                    }
                    // If no row was written, line falls back to Bill.lastrow while dif_m is still
                    // 0, so any leftover here throws.
                    if (line <= 0)
                        line = Bill.lastrow;
                    if (dif_discount != 0)
                    {
                        // The leftover is settled on the last line written. Example: 44 with 0.02
                        // left becomes 43.98, and a negative leftover raises the value. This
                        // update is appended after that line's earlier one, so it wins when the
                        // script runs.
                        dif_m -= dif_discount;
                        if (dif_m < 0 || line <= 0)
                            throw new Exception("整单折扣折让分摊出错2!");
                        else
                        {
                            datestr = $"update salesitems set sum_sell = {dif_m.ToString("0.00")} where id={Bill.id} and line_no={line};";
                            sb.AppendLine(datestr);
                        }
                    }
                }
            }

            // This catches lines the spreading did not touch whose sum_price is null or not above
            // zero.
            b = $"update salesitems set sum_price = sum_sell where id={Bill.id.ToString()} and ifnull(sum_price,0)<=0;";//以防有0值影响报表
            sb.Append(b);

            #region date_day新增插入数据语句
            // Each item line becomes one row. Amount, sum_sell and discount are multiplied by
            // sales.returngoods, and deleted or voided lines keep their own type whatever as_type
            // is. region is filled only when specflag is at most 10 characters long. kd is built
            // from posid, the sale time, the bill id and "s" plus line_no.
            b = $@"INSERT INTO sell_waste_day( Corpid,Selldate, Posid, Receipt, Receid,Class, Depart, Code, Amount, Sum_Sell,
	 Discount, Price, Agio,zg_agio,Type, region,Seller,selltype,Client, Cardid,card_face,barcode,uncode,payment,billid,kd,selltime)
select
	'{SYS.corpid}' as Corpid,
	salesitems.selldate,
	sales.posid,
	sales.receipt,
	sales.receid,
	'{SYS.Class}' as class,
	salesitems.depart,
	salesitems.code,
	salesitems.amount * sales.returngoods,
	salesitems.sum_sell * sales.returngoods,
	salesitems.discount  * sales.returngoods,
	salesitems.price,
	salesitems.agio,
	salesitems.zg_agio,
	(case when salesitems.type in ('删除','作废') then salesitems.type when '{EscapeSqlText(as_type)}'='作废' or '{EscapeSqlText(as_type)}'='会员充值' or '{EscapeSqlText(as_type)}'='会员办卡' then '{EscapeSqlText(as_type)}' else salesitems.type end) as type,
	(case when length(salesitems.specflag)<=10 then salesitems.specflag else '' end) as region,
	(case when ifnull(salesitems.seller,'')='' then sales.seller else salesitems.seller end) as seller,
	salesitems.selltype,
	sales.client,
	sales.cardid,
	sales.card_face,
	salesitems.barcode,
	salesitems.uncode,
	null as payment,
	salesitems.pay_info as billid,
	concat(sales.posid,'-',date_format(sales.selldate,'%Y%m%d%H%i%s'),'-',sales.id,'-s',salesitems.line_no) as kd,
	salesitems.selldate
from salesitems,sales
where sales.id={Bill.id.ToString()}
	and salesitems.id={Bill.id.ToString()}
	and salesitems.id=sales.id;
";
            sb.AppendLine(b);
            #endregion
            #region tender
            // Any extra SQL that uv_get_tender returns through totaltendersql goes into the script
            // ahead of the tender rows.
            tender = uf_get_tender(Bill.id, ref totaltendersql);
            ad_tender = tender;
            if (totaltendersql != string.Empty)
                sb.AppendLine(totaltendersql);            
            b = $@"replace INTO sell_waste_day( Corpid,Selldate, Posid, Receipt, Receid,Class, Depart, Code, Amount, Sum_Sell,
	 Discount, Price, Agio,zg_agio,Type, region,Seller,selltype,client, Cardid,card_face,barcode,uncode,payment,billid,kd,selltime)
select
	'{SYS.corpid}' as Corpid,
	salestender.selldate,
	sales.posid,
	sales.receipt,
	sales.receid,
	'{SYS.Class}' as class,
	(select max(salesitems.depart) from salesitems where salesitems.id=sales.id) as depart,
	null as code,
	null as amount,
	salestender.sum_sell  * sales.returngoods,
	(case when salestender.line_no=1 then sales.rebate else null end) as discount,
	(case when salestender.line_no=1 and ((sales.discount>0 and sales.discount<100) or sales.rebate>0) then {Bill.total} else null end) as price,
	(case when salestender.line_no=1 then sales.discount else null end) as agio,
	-- (case when salestender.line_no=1 and ((sales.discount>0 and sales.discount<100) or sales.rebate>0) then round({Bill.total} * (100 - sales.discount) * 0.01,2) else null end) as zg_agio,
	null as zg_agio,
	(case when '{EscapeSqlText(as_type)}'='作废' or '{EscapeSqlText(as_type)}'='网上商城' then '{EscapeSqlText(as_type)}' when salestender.sum_sell < 0 then '找钱' else '付款' end),
	salestender.cardtype as region,
	sales.seller,
	0 as selltype,
	sales.client,
	salestender.cardid,
	salestender.card_face,
	null as barcode,
	null as uncode,
	salestender.payment,
	salestender.billid,
	concat(sales.posid,'-',date_format(sales.selldate,'%Y%m%d%H%i%s'),'-',sales.id,'-p',salestender.line_no) as kd,
	salestender.selldate
from salestender,sales
where sales.id={Bill.id}
	and salestender.id={Bill.id}
	and salestender.id=sales.id;
";
            sb.AppendLine(b);
            #endregion
            // A tender above 500 stops the bill unless it is being voided.
            if (tender > 500 && as_type != "作废")
                throw new Jalmevik.WarningException("付款金额错误！");
            // A positive tender adds a cash row of −tender × ReturnGoods, typed 找钱 or 作废. Its kd
            // is a fresh GUID, so it never replaces an existing row.
            if (tender > 0)//找钱
            {
                yz = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // A bill from an earlier day is dated 23:59:59 of that day instead of the current
                // time.
                if (DateTime.Today > Bill.selldate) //零点之前
                    yz = Bill.selldate.ToString("yyyy-MM-dd 23:59:59");
                b = $"select max(depart) from salesitems where id={Bill.id}";
                var han = sqlca.GetString(b);
                var gb = Bill.ExportJson(null);
                gb["corpid"] = SYS.corpid;
                gb["selldate"] = yz;
                gb["class"] = SYS.Class;
                gb["depart"] = han;
                gb["amount"] = null;
                gb["sum_sell"] = (0 - tender) * Bill.ReturnGoods;
                gb["discount"] = null;
                gb["type"] = as_type == "作废" ? "作废" : "找钱";
                gb["region"] = "";
                gb["agio"] = null;
                gb["selltype"] = 0;
                gb["cardid"] = null;
                gb["card_face"] = null;
                gb["payment"] = "现金";
                gb["barcode"] = null;
                gb["kd"] = base_function.GenerateGUID();
                gb["selltime"] = DateTime.Now;
                gb["code"] = "";
                b = ForestJson.to_sql(gb
                    , "sell_waste_day", "", "corpid,selldate,posid,receipt,receid,class,depart,code,amount,sum_sell,discount,price,agio,zg_agio,type,region,seller,selltype,client,cardid,barcode,uncode,payment,kd,selltime");
                sb.AppendLine(b);
            }
            // On a night shift in a 24-hour shop, rows move to the next day once the current time
            // is within 20 minutes before shop_s24hour or later. Example: with 22:00 set, 21:45
            // qualifies. Otherwise SYS.IsNightMode is turned off, which also affects later bills.
            // If the setting does not parse as a time, nothing changes.
            if ((SYS.IsNightMode) && SYS.posetup["shop_24hour"] == "YES")//夜班且设置的是24小时，流水时间取系统设置的24小时时间
            {
                exp = DateTime.Today.ToString("yyyy-MM-dd ") + SYS.posetup["shop_s24hour"];
                if (base_function.IsDateTime(exp))
                {
                    if (DateTime.Now >= DateTime.Parse(exp).AddMinutes(-20))
                    {
                        // The date moves use receipt alone as the key, so every sell_waste_day row
                        // with this receipt shifts.
                        b = $"update sell_waste_day set selldate=date_add(selldate,interval 1 day) where receipt='{EscapeSqlText(Bill.receipt)}';";
                        sb.AppendLine(b);
                    }
                    else
                    {
                        SYS.IsNightMode = false;
                    }
                }
            }
            else if (SYS.IsNightMode)//夜班加一天，只要夜班为true,不管设置了24小时没有，都加一天
            {
                b = $"update sell_waste_day set selldate=date_add(selldate,interval 1 day) where receipt='{EscapeSqlText(Bill.receipt)}';";
                sb.AppendLine(b);
            }
            else if (DateTime.Now.Hour < 4 && SYS.posetup["shop_24hour"] != "YES" && SYS.posetup["lcxsrq"] == "前一日")
            {
                b = $"update sell_waste_day set selldate=date_add(selldate,interval -1 day) where receipt='{EscapeSqlText(Bill.receipt)}';";
                sb.AppendLine(b);
            }
            #region 批次销售
            // Wholesale bills for a client are retyped and also pushed straight to the server
            // named in the module's .ini file under ServerConfig. This happens now, before the
            // returned script runs.
            if (as_type != "作废" && Bill.client != string.Empty && SYS.posetup["BatchMode"] == "客户批发销售单")
            {
                b = $"update sell_waste_day set type='批发销售' where receipt='{EscapeSqlText(Bill.receipt)}';";
                sb.AppendLine(b);
                try
                {
                    using (TeroConnection cn = new TeroConnection())
                    {
                        var file = Jalmevik.NoName.ModuleFileName + ".ini";
                        cn.Open(file, "ServerConfig");
                        b = $"select * from sales where id={Bill.id}";
                        // First() throws when the sales row is missing, and the whole method fails
                        // with no script returned.
                        var bill = sqlca.GetSQLJSon(b).First();
                        // Lines are grouped by code with signed sums. Codes whose net amount is
                        // zero are dropped, and the rest are ordered by their first line.
                        b = $@"select 
										salesitems.code,
										max(salesitems.barcode) as barcode,
										sum(salesitems.amount * sales.returngoods) as amount,
										sum(salesitems.sum_sell * sales.returngoods) as sum_sell,
										max(salesitems.price) as price,
										min(salesitems.line_no * 100) as tick,
										min(salesitems.line_no) as line_no 
									from salesitems,sales
									where salesitems.id={Bill.id}
										and sales.id={Bill.id}
										and salesitems.type not in ('作废','删除') 
									group by salesitems.code 
									having sum(salesitems.amount)<>0
										order by min(salesitems.line_no)";
                        bill["organ"] = SYS.Organ;
                        bill["salesitems"] = sqlca.GetSQLJSon(b);
                        // Tenders are summed per payment and cardtype, with the sign taken from
                        // Bill.ReturnGoods.
                        b = $"select payment,cardtype as region,sum(round(sum_sell*{Bill.ReturnGoods},2)) as sum_sell from salestender where id={Bill.id} group by payment,cardtype";
                        bill["salestender"] = sqlca.GetSQLJSon(b);

                        // Item totals are brought back to the amount due: each row, biggest first,
                        // gives its share of the difference. Any remainder goes to the biggest row.
                        var tendertotal = (bill["salesitems"] as List<g.xdic>).Sum(row => row.GetDecimal("sum_sell"));
                        if (tendertotal != Bill.pay_total)
                        {
                            dif_money = Math.Round(tendertotal - Bill.pay_total, 2);
                            var rows = (bill["salesitems"] as List<g.xdic>).OrderByDescending(row => row.GetDecimal("sum_sell"));
                            foreach (var row in rows)
                            {
                                if (dif_money == 0)
                                    break;
                                // Example: totals of 60 and 40 against a pay_total of 90 lose 6
                                // and 4, becoming 54 and 36 with nothing left over.
                                dif_m = Math.Round(row.GetDecimal("sum_sell") / tendertotal * (tendertotal - Bill.pay_total), 2);
                                if (dif_m != 0)
                                {
                                    row["sum_sell"] = Math.Round(row.GetDecimal("sum_sell") - dif_m, 2);
                                    dif_money = Math.Round(dif_money - dif_m, 2);
                                }
                            }
                            if (dif_money != 0)
                            {
                                var firstrow = rows.First();
                                firstrow["sum_sell"] = Math.Round(firstrow.GetDecimal("sum_sell") - dif_money, 2);
                            }
                        }
                        // A failed upload throws cn.ex, which ends the method before the script is
                        // returned.
                        if (!cn.UpdataToServer(new g.xdic(new object[] { "item", "client_sell", "data", bill })))
                            throw cn.ex;
                    }
                }
                finally
                {

                }
            }
            else if (as_type != "作废" && (Bill.roomid == "费用收入" || Bill.roomid == "费用支出" || Bill.roomid == "卡券核销")) //房间类型回单
            {
                // Room-type bills (费用收入, 费用支出, 卡券核销) give their item rows the roomid as type and
                // Bill.region, and their payment and change rows the roomid.
                b = $"update sell_waste_day set type='{EscapeSqlText(Bill.roomid)}',region='{EscapeSqlText(Bill.region)}' where receipt='{EscapeSqlText(Bill.receipt)}' and type='单品销售';";
                sb.AppendLine(b);
                b = $"update sell_waste_day set type='{EscapeSqlText(Bill.roomid)}' where receipt='{EscapeSqlText(Bill.receipt)}' and type in ('付款','找钱');";
                sb.AppendLine(b);
            }
            #endregion

            #region 追加收银存零账，以避免重启
            // Change rows paid as 收银存零 become negative money entries in account_card_bak, unless
            // that receipt and posid already has an entry from the last 3 days. book_id and
            // card_face are then filled from vip_cards, and the recent rows are copied into
            // account_card. This needs the sell_waste_day rows inserted earlier in the script.
            b = $@"insert into account_card_bak(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,posid,receid,receipt,orderid,kd)
	select
		sell_waste_all.selldate as busdate,
		'' as book_id,
		sell_waste_all.cardid as card_id,
		'' as card_face,
		concat(sell_waste_all.posid,' ',sell_waste_all.receipt) as billid,
		'收银存零' as resume,
		'00' as nature,
		concat(sell_waste_all.posid,' ',sell_waste_all.receipt) as acceptid,
		0 as sum_sell,
		0 - sell_waste_all.SUM_SELL as  money,
		1 as state,
		0 as statu,
		'{SYS.Organ}' as organ,
		sell_waste_all.posid,
		sell_waste_all.receid,
		sell_waste_all.receipt,
		concat(sell_waste_all.posid,' ',sell_waste_all.receipt) as orderid,
		concat(date_format(sell_waste_all.selldate,'%Y%m%d'),',',sell_waste_all.posid,',',sell_waste_all.receid,',',sell_waste_all.receipt) as kd
	from sell_waste_day sell_waste_all
	where sell_waste_all.receipt='{EscapeSqlText(Bill.receipt)}'
		and sell_waste_all.type='找钱'
		and sell_waste_all.payment='收银存零'
		and not exists(select 1 from account_card_bak account_card where account_card.receipt='{EscapeSqlText(Bill.receipt)}'
				and account_card.busdate>=date_add(now(),interval -3 day) 
				and account_card.posid=sell_waste_all.posid);
	
	update account_card_bak inner join vip_cards on account_card_bak.card_id=vip_cards.card_id
		set account_card_bak.book_id=vip_cards.book_id,account_card_bak.card_face=vip_cards.card_face
		where account_card_bak.receipt='{EscapeSqlText(Bill.receipt)}' and account_card_bak.busdate>=date_add(now(),interval -3 day);

	replace into account_card(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,posid,receid,receipt,orderid,kd)
		select busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,posid,receid,receipt,orderid,kd from account_card_bak where receipt='{EscapeSqlText(Bill.receipt)}' and busdate>=date_add(now(),interval -3 day);			
				";
            sb.Append(b);
            #endregion

            // It comes after all the type and date updates, so sell_waste_bak receives the final
            // values, apart from the 退货 fix below, which updates both tables.
            b = $@"replace INTO sell_waste_bak( Corpid,Selldate, Posid, Receipt, Receid, Class, Depart, Code, Amount, Sum_Sell,
	 Discount, Price, Agio,zg_agio,Type, region,Seller,selltype,Client, Cardid,card_face,barcode,uncode,payment,billid,kd,selltime)
				select Corpid,Selldate, Posid, Receipt, Receid, Class, Depart, Code, Amount, Sum_Sell,
	 Discount, Price, Agio,zg_agio,Type, region,Seller,selltype,Client, Cardid,card_face,barcode,uncode,payment,billid,kd,selltime from sell_waste_day where receipt='{EscapeSqlText(Bill.receipt)}';";
            sb.AppendLine(b);
            #region 商品限量促销记录
            // Lines with selltype 22 or 23 are recorded as 会员限量促销, 34 as 会员提货设置, and 24 or 25 as
            // 商品限量促销. kd joins posid, today's date, the receipt and line_no, so a repeat on the
            // same day replaces the row.
            if (as_type != "作废")
            {
                hc = $@"replace into vip_hmcx(corpid,billid,vip_type,depart,code,spec_price,agio,startdate,starttime,enddate,endtime,minamou_buy,maxamou_buy,card_id,card_face,amount,sum_sell,type,bill_type,kd,remark)
						select
							'{SYS.corpid}' as corpid,
							'' as billid,
							'' as vip_type,
							salesitems.depart as depart,
							salesitems.code as code,
							0 as spec_price,
							0 as agio,
							null as startdate,
							null as startime,
							null as enddate,
							null as endtime,
							0 as miniamou_buy,
							0 as maxamou_buy,
							'{EscapeSqlText(Bill.vip)}' as card_id,
							'{EscapeSqlText(Bill.card_face)}' as card_face,
							salesitems.amount as amount,
							salesitems.sum_sell as sum_sell,
							'' as type,
							(case when salesitems.selltype in (22,23) then '会员限量促销' 
								  when salesitems.selltype=34 then '会员提货设置' 
								  else '商品限量促销' end) as bill_type,
							concat('{EscapeSqlText(posid)},',date_format(now(),'%Y%m%d'),',{EscapeSqlText(Bill.receipt)},',salesitems.line_no) as kd,
							'' as remark
						from salesitems
						where salesitems.id={Bill.id}
							and salesitems.type not in ('删除','作废')
							and salesitems.selltype in (22,23,24,25,34);";
                sb.AppendLine(hc);
            }
            #endregion
            if (Bill.roomid != string.Empty && Bill.ReturnGoods == 1)
            {
                // This check reads salesitems now, while those rows still exist, because their
                // deletion only comes at the end of the script.
                b = $"select 1 from salesitems where id={Bill.id} and type='单品销售' and amount<0";
                if (sqlca.Exists(b))
                {
                    b = $"update sell_waste_bak set type='退货' where receipt='{EscapeSqlText(Bill.receipt)}' and type='单品销售' and amount<0;";
                    sb.AppendLine(b);
                    b = b.Replace("sell_waste_bak", "sell_waste_day");
                    sb.AppendLine(b);
                }
            }
            // The backups come before the deletes and after the discount updates, so the _bak
            // tables keep the discounted lines. The sales row itself stays, marked with Suspend 9.
            sb.AppendLine($"update sales set Suspend = 9 where id={Bill.id};");
            sb.AppendLine($"replace into sales_bak select * from sales where id={Bill.id};");
            sb.AppendLine($"replace into salesitems_bak select * from salesitems where id={Bill.id};");
            sb.AppendLine($"replace into salestender_bak select * from salestender where id={Bill.id};");
            sb.AppendLine($"delete from salestender where id={Bill.id};");
            sb.AppendLine($"delete from salesitems where id={Bill.id};");
            return sb.ToString();
        }

        /// <summary>
        /// Every quoted text value in the SQL goes through here, with null becoming an empty string
        /// before MySqlHelper escapes it. Numeric ids such as Bill.id are inserted directly.
        /// </summary>
        private static string EscapeSqlText(object value)
        {
            return MySqlHelper.EscapeString(Convert.ToString(value) ?? string.Empty);
        }
    }
}
