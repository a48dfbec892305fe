/*
 * Builds one SQL script that closes out a receipt and returns it as text without running it;
 * ad_tender receives the tender amount from uf_get_tender. The script spreads any bill-level
 * discount, rebate or rounding gap over the item lines, then copies lines and payments from
 * salesitems and salestender into sell_waste_day, fixes department, date and type there, and
 * writes card, promotion and backup records. Last, it parks the bill and deletes its working rows.
 * The statements depend on their order: the spreading updates come before the inserts that read
 * salesitems, and the backups come before the deletes. Some work happens at once rather than in
 * the script: reads through sqlcnn, the wholesale upload to a server, and changes to
 * this.SYS.IsNightMode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Jalmevik.Forest.Maxpos;

// ============================================ 其他业务方法 ============================================

public partial class key_function
{
    ///<summary>
    ///生成整单小票收银SQL文件
    ///sBill:小票单头信息，其中通过: sBill.ExportJson()
    ///as_type:作废、会员充值、会员办卡
    ///sys_depart:取当前系统所有部门dt
    ///    dic.json {"posid":"07"}
    ///</summary>
    public string uf_gettotal(SQLDbConnection sqlcnn, bill_status sBill, ref decimal ad_tender, string as_type = "", g.xdic dic = null)
    {
        string sql = string.Empty;
        IDataReader rs = null;

        decimal over = 0.00M;
        int lastrow = 0;
        decimal OldSum_Sell = 0.00M;
        decimal NewSum_Sell = 0.00M;
        decimal radio = 0.00M;
        string strsql = string.Empty;
        decimal tender;
        string depart = string.Empty;
        string pDate = string.Empty, sql_rebate = string.Empty;
        var strall = new System.Text.StringBuilder();
        string dt = string.Empty;
        string posid = string.Empty;
        string depart_min = string.Empty;

        // With no connection passed, the instance connection sqlca is used for every read in this
        // method.
        sqlcnn = sqlcnn ?? this.sqlca;

        // A non-empty "posid" in dic overrides the system terminal id; this value is used only in
        // the promotion record key further down.
        posid = dic != null && dic.GetString("posid") != string.Empty ? dic.GetString("posid") : this.SYS.posid;

        // A ReturnGoods value of -1 marks a return bill: its sold lines are retyped 退货, and the
        // later inserts multiply amounts by sales.returngoods to flip their sign.
        if (sBill.ReturnGoods == -1)
        {
            sql = string.Format("update salesitems set type='退货' where id={0} and type='单品销售';", sBill.id);
            strall.AppendLine(sql);
        }
        // Resets sum_price to the current sum_sell on every line, so the spreading below starts
        // from the undiscounted line amounts.
        sql = string.Format("update salesitems set sum_price=sum_sell where id={0};", sBill.id);
        strall.AppendLine(sql);

        // Spreading runs only when total and pay_total are both non-zero and something separates
        // the item sum from what is owed. That can be a paid amount that differs from total ×
        // discount% − rebate, a rebate, a discount between 0 and 100, a paid/pay_total gap of
        // under 0.1, or a realTender that differs from tender.
        if (sBill.total != 0 && sBill.pay_total != 0
            && (sBill.total != sBill.pay_total && sBill.total != 0 && sBill.paid != Math.Round(sBill.total * sBill.discount * 0.01M
                    - sBill.rebate + 0.0001M, 2)
                || sBill.rebate > 0 || (sBill.discount > 0 && sBill.discount < 100)
                || (Math.Abs(sBill.pay_total - sBill.paid) > 0 && Math.Abs(sBill.pay_total - sBill.paid) < 0.1M)
                || sBill.realTender != sBill.tender))
        {
            // over is the amount to take off the lines. When paid lies in [pay_total, pay_total +
            // 0.1), over is total − paid. For example, total 100.00 and paid 95.03 give over 4.97.
            if (sBill.paid >= sBill.pay_total && sBill.paid < sBill.pay_total + 0.1M)
            {
                over = sBill.total - sBill.paid;
            }
            else
            {
                // Otherwise over is total − pay_total, less any realTender − tender difference. It
                // is then moved toward paid when paid lies between pay_sum and pay_total, or just
                // above pay_sum.
                over = sBill.total - sBill.pay_total - (sBill.realTender - sBill.tender);
                if (sBill.pay_total != sBill.paid && sBill.paid >= Math.Min(sBill.pay_sum, sBill.pay_total)
                    && sBill.paid <= Math.Max(sBill.pay_sum, sBill.pay_total))
                {
                    if (sBill.pay_total > sBill.pay_sum)
                    {
                        over += Math.Max(sBill.pay_sum, sBill.pay_total) - sBill.paid;
                    }
                    else
                    {
                        over += Math.Min(sBill.pay_sum, sBill.pay_total) - sBill.paid;
                    }
                }
                else if (sBill.paid > sBill.pay_sum && sBill.paid < sBill.pay_total + 0.1M)
                {
                    over += sBill.pay_total - sBill.paid;
                }
            }
            // With a discount or rebate, every line is scaled by the same ratio. For example,
            // total 100.00 and over 10.00 give a ratio of 0.9.
            if (sBill.discount > 0 && sBill.discount < 100 || sBill.rebate != 0)
            {
                radio = ((sBill.total - over) / sBill.total);
                sql = string.Format(@"select line_no,sum_sell,1 as isplu from salesitems where id={0} and selltype <> -1 and type not in ('更正','作废','删除') and ifnull(specflag,'')<>'更正' order by sum_sell asc", sBill.id);
            }
            else
            {
                // Without one, the ratio is taken only over positive lines whose amount is not a
                // whole multiple of 0.1. A ratio of zero or less, or no such lines, falls back to
                // the bill-wide ratio.
                radio = sqlcnn.GetDecimal(@"select (sum(sum_sell) - {1}) / sum(sum_sell) from salesitems where id={0} and sum_sell > 0 and type not in ('更正','作废','删除') and sum_sell<>round(sum_sell,1) having sum(sum_sell)<>0", sBill.id, over);
                if (radio <= 0) radio = ((sBill.total - over) / sBill.total);
                // Lines not on a 0.1 step are listed first (isplu 1) and the round ones after
                // (isplu 0), smallest amount first within each group. The round ones are scaled
                // only if over is still not used up.
                sql = string.Format(@"select line_no,sum_sell,(case when sum_sell<>round(sum_sell,1) then 1 else 0 end) as isplu from salesitems where id={0} and selltype <> -1 and type not in ('更正','作废','删除') and sum_sell > 0 and ifnull(specflag,'')<>'更正' order by (case when sum_sell<>round(sum_sell,1) then 0 else 1 end),sum_sell asc", sBill.id);
            }
            using (rs = sqlcnn.GetTableReader(sql))
            {
                while (rs.Read())
                {
                    if (over == 0)
                    {
                        break;
                    }
                    // The computed isplu column can arrive as a 64-bit or a 32-bit integer, so
                    // both are read.
                    var isplu = rs[2] is System.Int64 ? (int)rs.GetInt64(2) : rs.GetInt32(2);
                    // On reaching the round-valued lines, if the last scaled line's new amount can
                    // absorb what is left of over, the whole remainder is taken from that line and
                    // the loop ends.
                    if (isplu == 0 && NewSum_Sell >= over && lastrow > 0)
                    {
                        strsql = string.Format(@"update salesitems set sum_sell = sum_sell - ({2}) where id={0} and line_no={1};",
                                        sBill.id, lastrow, over.ToString("0.00"));
                        strall.AppendLine(strsql);
                        over = 0.00M;
                    }
                    else
                    {
                        lastrow = rs.GetInt32(0);
                        OldSum_Sell = rs.GetDecimal(1);
                        // Each line is scaled and rounded to cents. For example, 30.00 × 0.9 gives
                        // 27.00, and over drops from 10.00 to 7.00; a 70.00 line then becomes
                        // 63.00 and over reaches 0.
                        NewSum_Sell = Math.Round(OldSum_Sell * radio, 2);
                        // A scaled result of exactly 0.01 is set to zero.
                        if (NewSum_Sell == 0.01M) NewSum_Sell = 0.00M;
                        // sum_price keeps the pre-discount amount for each adjusted line; the first update above
                        // already copied sum_sell into it for all lines.
                        strsql = string.Format(@"update salesitems set sum_sell = {2},sum_price={3} where id={0} and line_no={1};",
                                        sBill.id, lastrow, NewSum_Sell.ToString("0.00"), OldSum_Sell.ToString("0.00"));
                        strall.AppendLine(strsql);
                        over = Math.Round(over - (OldSum_Sell - NewSum_Sell), 2);
                    }
                    if (over == 0)
                    {
                        break;
                    }
                }
            }
            // If no line was read, the bill's own lastrow receives any leftover.
            if (!(lastrow > 0)) lastrow = sBill.lastrow;
            if (over != 0)
            {
                // Any rounding leftover is taken from the last line touched. If no line was
                // scaled, NewSum_Sell is still zero, so a positive leftover gives a negative
                // amount and throws.
                NewSum_Sell -= over;
                if (NewSum_Sell < 0 || !(lastrow > 0)) throw new Exception("整单折扣折让分摊出错2!");
                strsql = string.Format(@"update salesitems set sum_sell = {2} where id={0} and line_no={1};",
                                        sBill.id, lastrow, NewSum_Sell.ToString("0.00"));
                strall.AppendLine(strsql);
            }
        }

        ///更新 折扣后的进价和售价，  必须要 折扣分摊后，再计算 已经折扣的进价和售价

        sql = string.Format("update salesitems set sum_price = sum_sell where id={0} and ifnull(sum_price,0)<=0;", sBill.id.ToString());
        strall.Append(sql);

        // Copies each item line into sell_waste_day with amount, sum_sell and discount multiplied
        // by the bill sign. A void, top-up or card-issue call overrides the line type, except for
        // lines already deleted or voided. The kd value ends in -s plus the line number.
        sql = string.Format(@"replace INTO sell_waste_day( Corpid,Selldate, Posid, Receipt, Receid,Class, Depart, Code, Amount, Sum_Sell,
	 Discount, Price, Agio,zg_agio,Type, region,Seller,selltype,Client, Cardid,card_face,barcode,uncode,payment,billid,kd,selltime)
select
	'{1}' as Corpid,
	salesitems.selldate,
	sales.posid,
	sales.receipt,
	sales.receid,
	'{2}' as class,
	salesitems.depart,
	salesitems.code,
	salesitems.amount * sales.returngoods,
	salesitems.sum_sell * sales.returngoods,
	salesitems.discount  * sales.returngoods,
	salesitems.price,
	salesitems.agio,
	salesitems.zg_agio,
	(case when salesitems.type in ('删除','作废') then salesitems.type when '{3}'='作废' or '{3}'='会员充值' or '{3}'='会员办卡' then '{3}' else salesitems.type end) as type,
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
where sales.id={0}
	and salesitems.id={0}
	and salesitems.id=sales.id;
",
            sBill.id.ToString(), this.SYS.corpid, this.SYS.Class, uf_sqltext(as_type));
        strall.AppendLine(sql);

        ///收款录入
        tender = uf_get_tender(sqlcnn, sBill.id, ref sql_rebate);
        ad_tender = tender;
        if (sql_rebate != string.Empty) strall.AppendLine(sql_rebate);

        sql = string.Format(@"replace INTO sell_waste_day( Corpid,Selldate, Posid, Receipt, Receid,Class, Depart, Code, Amount, Sum_Sell,
	 Discount, Price, Agio,zg_agio,Type, region,Seller,selltype,client, Cardid,card_face,barcode,uncode,payment,billid,kd,selltime)
select
	'{1}' as Corpid,
	salestender.selldate,
	sales.posid,
	sales.receipt,
	sales.receid,
	'{2}' as class,
	(select max(salesitems.depart) from salesitems where salesitems.id=sales.id) as depart,
	null as code,
	null as amount,
	salestender.sum_sell  * sales.returngoods as sum_sell,
	(case when salestender.line_no=1 then sales.rebate else null end) as discount,
	(case when salestender.line_no=1 and ((sales.discount>0 and sales.discount<100) or sales.rebate>0) then {4} else null end) as price,
	(case when salestender.line_no=1 then sales.discount else null end) as agio,
	-- (case when salestender.line_no=1 and ((sales.discount>0 and sales.discount<100) or sales.rebate>0) then round({4} * (100 - sales.discount) * 0.01,2) else null end) as zg_agio,
	null as zg_agio,
	(case when '{3}'='作废' or '{3}'='网上商城' then '{3}' when salestender.sum_sell < 0 then '找钱' else '付款' end) as type,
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
	salestender.selldate as selltime
from salestender,sales
where sales.id={0}
	and salestender.id={0}
	and salestender.id=sales.id;
",
                sBill.id, this.SYS.corpid, this.SYS.Class, uf_sqltext(as_type), sBill.total);
        strall.AppendLine(sql);

        // Rows still lacking a department get the lowest department code, taken from the cached
        // sys_depart list when it is loaded and from the database otherwise. Both variants match
        // on this.SYS.posid, not the posid read from dic.
        if (this.sys_depart != null && this.sys_depart.Count > 0)
        {

            try
            {
                depart_min = this.sys_depart.Min(row => row.GetString("code"));
                if (!string.IsNullOrEmpty(depart_min))
                {
                    sql = string.Format(@"update sell_waste_day set depart='{2}' where receipt='{0}' and posid='{1}' and ifnull(depart,'')=''; ",
                            uf_sqltext(sBill.receipt), uf_sqltext(this.SYS.posid), uf_sqltext(depart_min));
                    strall.AppendLine(sql);
                }
            }
            catch (Exception err)
            {
                // A failure while reading the cached list is logged and saved; the script is still
                // returned, just without the department fill.
                this.uf_operator_log(err.Message, "temp");
                g.xerr.save_exception(err);
            }

        }
        else
        {
            sql = string.Format(@"update sell_waste_day set sell_waste_day.depart=(select min(code) from sys_depart where sys_depart.organ='{2}' and sys_depart.grade='是')
					where sell_waste_day.receipt='{0}' and sell_waste_day.posid='{1}' and ifnull(sell_waste_day.depart,'')='';", uf_sqltext(sBill.receipt), uf_sqltext(this.SYS.posid), uf_sqltext(this.SYS.Organ));
            strall.Append(sql);
        }

        // Apart from voids, a tender above 500 throws here, so no script is returned at all.
        if (tender > 500 && as_type != "作废")
            throw new WarningException("付款金额错误！");
        if (tender > 0)
        {
            // A positive tender adds a cash 找钱 row for minus the tender, times the bill sign. A
            // bill from an earlier day is dated at 23:59:59 of that day; otherwise the current
            // time, with milliseconds, is used.
            pDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            if (DateTime.Today > sBill.selldate) pDate = sBill.selldate.ToString("yyyy-MM-dd 23:59:59");

            sql = string.Format(@"select max(depart) from salesitems where id={0}", sBill.id);
            depart = sqlcnn.GetString(sql);

            var row = sBill.ExportJson();
            row["corpid"] = this.SYS.corpid;
            row["selldate"] = pDate;
            row["class"] = this.SYS.Class;
            row["depart"] = depart;
            row["amount"] = null;
            row["sum_sell"] = (0.00M - tender) * sBill.ReturnGoods;
            row["discount"] = null;
            row["type"] = as_type == "作废" ? "作废" : "找钱";
            row["region"] = "";
            row["agio"] = null;
            row["selltype"] = 0;
            row["cardid"] = null;
            row["card_face"] = null;
            row["payment"] = "现金";
            row["barcode"] = null;
            // The row's kd ends in -p99, apart from the -p suffixes of the payment rows, which use
            // their line numbers; an empty bill posid falls back to the system one.
            row["kd"] = (sBill.posid == string.Empty ? this.SYS.posid : sBill.posid) + "-" + sBill.selldate.ToString("yyyyMMddHHmmss") + "-" + sBill.id.ToString() + "-p99";
            row["selltime"] = DateTime.Now;
            row["code"] = "";
            sql = ForestJson.to_sql(row, "sell_waste_day", "replace",
                "corpid,selldate,posid,receipt,receid,class,depart,code,amount,sum_sell,discount,price,agio,zg_agio,type,region,seller,selltype,client,cardid,barcode,uncode,payment,kd,selltime");
            strall.AppendLine(sql);
        }
        // In 24-hour night mode the shop's cutover time (shop_s24hour) is joined to today's date.
        // From 20 minutes before that time, receipts are dated the next day; for example, a
        // cutover of 22:00 starts at 21:40. Earlier than that, night mode is switched off on the
        // shared SYS object.
        if (this.SYS.IsNightMode && this.SYS.posetup["shop_24hour"] == "YES")
        {
            dt = DateTime.Today.ToString("yyyy-MM-dd ") + this.SYS.posetup["shop_s24hour"];
            if (base_function.IsDateTime(dt))
            {
                if (DateTime.Now >= DateTime.Parse(dt).AddMinutes(-20))
                {
                    sql = string.Format("update sell_waste_day set selldate=date_add(selldate,interval 1 day) where receipt='{0}';", uf_sqltext(sBill.receipt));
                    strall.AppendLine(sql);
                }
                else
                {
                    this.SYS.IsNightMode = false;
                }
            }
        }
        else if (this.SYS.IsNightMode)
        {
            // Night mode without the 24-hour setting always dates the receipt one day later.
            sql = string.Format("update sell_waste_day set selldate=date_add(selldate,interval 1 day) where receipt='{0}';", uf_sqltext(sBill.receipt));
            strall.AppendLine(sql);
        }

        else if (DateTime.Now.Hour < 4 && this.SYS.posetup["shop_24hour"] != "YES" && this.SYS.posetup["lcxsrq"] == "前一日")
        {
            sql = string.Format("update sell_waste_day set selldate=date_add(selldate,interval -1 day) where receipt='{0}';", uf_sqltext(sBill.receipt));
            strall.AppendLine(sql);
        }

        // In customer wholesale mode a non-void bill with a client is retyped 批发销售. The bill is
        // then also uploaded to a server configured in the ini file beside the program module.
        if (as_type != "作废" && sBill.client != string.Empty && this.SYS.posetup["BatchMode"] == "客户批发销售单")
        {

            sql = string.Format("update sell_waste_day set type='批发销售' where receipt='{0}';", uf_sqltext(sBill.receipt));
            strall.AppendLine(sql);

            using var dbs = new TeroConnection();
            var iniPath = Jalmevik.NoName.ModuleFileName + ".ini";

            dbs.Open(iniPath, "ServerConfig");

            // These reads run now, before the returned script, so the item rows still hold their
            // amounts from before the spreading above.
            sql = string.Format("select * from sales where id={0}", sBill.id);
            var sales = sqlcnn.GetSQLJSon(sql).First();

            // Lines are grouped by product code and signed by the bill's returngoods; codes whose
            // quantities cancel out are dropped.
            sql = string.Format(@"select 
								salesitems.code,
								max(salesitems.barcode) as barcode,
								sum(salesitems.amount * sales.returngoods) as amount,
								sum(salesitems.sum_sell * sales.returngoods) as sum_sell,
								max(salesitems.price) as price,
								min(salesitems.line_no * 100) as tick,
								min(salesitems.line_no) as line_no 
							from salesitems,sales
							where salesitems.id={0}
								and sales.id={0}
								and salesitems.type not in ('作废','删除') 
							group by salesitems.code 
							having sum(salesitems.amount)<>0
								order by min(salesitems.line_no)", sBill.id, sBill.ReturnGoods);
            sales["organ"] = this.SYS.Organ;
            sales["salesitems"] = sqlcnn.GetSQLJSon(sql);
            // Payments are grouped by payment method and card type, each amount signed and rounded
            // to cents.
            sql = string.Format(@"select payment,cardtype as region,sum(round(sum_sell*{1},2)) as sum_sell from salestender where id={0} group by payment,cardtype", sBill.id, sBill.ReturnGoods);
            sales["salestender"] = sqlcnn.GetSQLJSon(sql);

            var sum_sell = (sales["salesitems"] as List<g.xdic>).Sum(row => row.GetDecimal("sum_sell"));
            // When the grouped lines differ from pay_total, each row, largest first, is lowered by
            // its share of the difference rounded to cents. For example, a 60.00 row in a 100.00
            // bill with a 0.05 difference is lowered by 0.03. Whatever is still left is taken off
            // the largest row.
            if (sum_sell != sBill.pay_total)
            {
                over = Math.Round(sum_sell - sBill.pay_total, 2);
                var diff = over;
                var list = (sales["salesitems"] as List<g.xdic>).OrderByDescending(row => row.GetDecimal("sum_sell"));

                foreach (var row in list)
                {
                    if (over == 0)
                        break;
                    var sum = Math.Round(row.GetDecimal("sum_sell") / sum_sell * diff, 2);
                    if (sum != 0)
                    {
                        row["sum_sell"] = Math.Round(row.GetDecimal("sum_sell") - sum, 2);
                        over = Math.Round(over - sum, 2);
                    }
                }
                if (over != 0)
                {
                    var row = list.First();
                    row["sum_sell"] = Math.Round(row.GetDecimal("sum_sell") - over, 2);
                }
            }

            // The upload happens here, before the caller runs the script. A failed upload throws
            // the connection's stored exception.
            if (!dbs.UpdataToServer(new g.xdic(new object[] {
                        "item", "client_sell",
                        "data", sales
                        })))
                throw dbs.ex;
        }
        else if (as_type != "作废" && (sBill.roomid == "费用收入" || sBill.roomid == "费用支出" || sBill.roomid == "卡券核销"))
        {
            // Fee income, fee expense and card-redemption bills are not in wholesale mode. Their
            // item rows take the bill's roomid as type and its region, and their payment and
            // change rows take the roomid as type.
            sql = string.Format("update sell_waste_day set type='{1}',region='{2}' where receipt='{0}' and type='单品销售';", uf_sqltext(sBill.receipt), uf_sqltext(sBill.roomid), uf_sqltext(sBill.region));
            strall.AppendLine(sql);
            sql = string.Format("update sell_waste_day set type='{1}' where receipt='{0}' and type in ('付款','找钱');", uf_sqltext(sBill.receipt), uf_sqltext(sBill.roomid), uf_sqltext(sBill.region));
            strall.AppendLine(sql);
        }

        ///充值记录表备份
        sql = string.Format(@"insert into account_card_bak(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,posid,receid,receipt,orderid,kd)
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
		'{1}' as organ,
		sell_waste_all.posid,
		sell_waste_all.receid,
		sell_waste_all.receipt,
		concat(sell_waste_all.posid,' ',sell_waste_all.receipt) as orderid,
		concat(date_format(sell_waste_all.selldate,'%Y%m%d'),',',sell_waste_all.posid,',',sell_waste_all.receid,',',sell_waste_all.receipt) as kd
	from sell_waste_day sell_waste_all
	where sell_waste_all.receipt='{0}'
		and sell_waste_all.type='找钱'
		and sell_waste_all.payment='收银存零'
		and not exists(select 1 from account_card_bak account_card where account_card.receipt='{0}'
				and account_card.busdate>=date_add(now(),interval -3 day) 
				and account_card.posid=sell_waste_all.posid);
	
	update account_card_bak inner join vip_cards on account_card_bak.card_id=vip_cards.card_id
		set account_card_bak.book_id=vip_cards.book_id,account_card_bak.card_face=vip_cards.card_face
		where account_card_bak.receipt='{0}' and account_card_bak.busdate>=date_add(now(),interval -3 day);

	replace into account_card(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,posid,receid,receipt,orderid,kd)
		select busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,posid,receid,receipt,orderid,kd from account_card_bak where receipt='{0}' and busdate>=date_add(now(),interval -3 day);	
				",
                            uf_sqltext(sBill.receipt), uf_sqltext(this.SYS.Organ));
        strall.Append(sql);

        // Mirrors every sell_waste_day row of the receipt, after all the type and date changes
        // above, into sell_waste_bak.
        sql = string.Format(@"replace INTO sell_waste_bak( Corpid,Selldate, Posid, Receipt, Receid, Class, Depart, Code, Amount, Sum_Sell,
	 Discount, Price, Agio,zg_agio,Type, region,Seller,selltype,Client, Cardid,card_face,barcode,uncode,payment,billid,kd,selltime)
				select Corpid,Selldate, Posid, Receipt, Receid, Class, Depart, Code, Amount, Sum_Sell,
	 Discount, Price, Agio,zg_agio,Type, region,Seller,selltype,Client, Cardid,card_face,barcode,uncode,payment,billid,kd,selltime from sell_waste_day where receipt='{0}';",
            uf_sqltext(sBill.receipt), DateTime.Now.ToString("yyyy-MM-dd"));
        strall.AppendLine(sql);

        // Promotion sales (selltype 22, 23, 24, 25, 34) on non-void bills are recorded against the
        // member card. 22 and 23 become 会员限量促销, 34 becomes 会员提货设置, and the rest become 商品限量促销. The
        // kd is built from posid, today's date, receipt and line number.
        if (as_type != "作废")
        {
            /// 限定量促销、会员限量促销
            strsql = string.Format(
                    @"replace into vip_hmcx(corpid,billid,vip_type,depart,code,spec_price,agio,startdate,starttime,enddate,endtime,minamou_buy,maxamou_buy,card_id,card_face,amount,sum_sell,type,bill_type,kd,remark)
						select
							'{1}' as corpid,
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
							'{2}' as card_id,
							'{3}' as card_face,
							salesitems.amount as amount,
							salesitems.sum_sell as sum_sell,
							'' as type,
							(case when salesitems.selltype in (22,23) then '会员限量促销' 
								  when salesitems.selltype=34 then '会员提货设置' 
								  else '商品限量促销' end) as bill_type,
							concat('{4},',date_format(now(),'%Y%m%d'),',{5},',salesitems.line_no) as kd,
							'' as remark
						from salesitems
						where salesitems.id={0}
							and salesitems.type not in ('删除','作废')
							and salesitems.selltype in (22,23,24,25,34);",
                            sBill.id, this.SYS.corpid, uf_sqltext(sBill.vip), uf_sqltext(sBill.card_face), uf_sqltext(posid), uf_sqltext(sBill.receipt));
            strall.AppendLine(strsql);
        }

        // On a normal-sign bill with a roomid, any sold line with negative quantity is retyped 退货.
        // The same statement is applied to both sell_waste_bak and sell_waste_day by swapping the
        // table name.
        if (sBill.roomid != string.Empty && sBill.ReturnGoods == 1)
        {
            sql = string.Format("select 1 from salesitems where id={0} and type='单品销售' and amount<0", sBill.id);
            if (sqlcnn.Exists(sql))
            {
                sql = string.Format("update sell_waste_bak set type='退货' where receipt='{0}' and type='单品销售' and amount<0;", uf_sqltext(sBill.receipt));
                strall.AppendLine(sql);
                sql = sql.Replace("sell_waste_bak", "sell_waste_day");
                strall.AppendLine(sql);
            }
        }

        // The bill is marked Suspend 9 and its header, items and payments are copied to the backup
        // tables before items and payments are deleted. These deletes must stay after every
        // statement above that reads those tables. The sales row itself is kept.
        strall.AppendLine(string.Format("update sales set Suspend = 9 where id={0};", sBill.id));
        strall.AppendLine(string.Format("replace into sales_bak select * from sales where id={0};", sBill.id));
        strall.AppendLine(string.Format("replace into salesitems_bak select * from salesitems where id={0};", sBill.id));
        strall.AppendLine(string.Format("replace into salestender_bak select * from salestender where id={0};", sBill.id));
        strall.AppendLine(string.Format("delete from salestender where id={0};", sBill.id));
        strall.AppendLine(string.Format("delete from salesitems where id={0};", sBill.id));

        return strall.ToString();
    }

    /// <summary>
    /// Doubles backslashes first, then doubles single quotes, so the text can sit inside a quoted
    /// SQL literal. A null value returns null.
    /// </summary>
    private static string uf_sqltext(string value)
    {
        return value?.Replace("\\", "\\\\").Replace("'", "''");
    }
}
