/*
 * Records tender lines for the current bill, renders a finished sale as receipt text, runs a
 * random-draw spending prize, and reloads the bill being rung up from the database. uf_payment
 * writes salestender rows and updates Bill.paid and Bill.state. uf_reload_billinfo rebuilds Bill
 * from sales, salesitems and salestender, then pushes the results to iw_parent's display methods.
 * uf_PrintToFile and uf_receipt_zj read the request dictionary they are given and write their
 * results back into it. All SQL is built by string formatting, with text values passed through
 * uf_sqltext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Data;
using System.Data.Common;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;


using Jalmevik;
using Jalmevik.Forest.Maxpos;
using Jalmevik.Forest.Maxpos.DeviceInterface;
using Velvovio;

namespace Jalmevik.Forest.Maxpos
{
   public partial class key_function
   {
      /// <summary>
      /// Returns 1 when the tender is recorded or re-activated, and 0 after any rejection or SQL
      /// failure, shown through uf_errorwait. A new row is inserted unless an earlier row was found
      /// to overwrite. Bill.paid then grows by the difference between ad_pay and the amount
      /// previously held by the matched rows.
      /// </summary>
      public int uf_payment(SQLDbConnection sqlcnn, string as_payment, decimal ad_pay,
            string as_cardid, string as_cardtype, string as_cardface,
            string as_organ_code, string as_billid,
            int ai_status = 0, decimal ad_sum_price = 0, decimal ad_card_money = 0, string as_acceptid = "")
      {
         // 返回支付成功或失败
         string bb_process = string.Empty;
         string ls_receipt = string.Empty;
         int ll_line = 0;
         int li_status = 0;
         decimal ld_total = 0;
         decimal ld_oldpay = 0;
         IDataReader sqljs = null;
         string ls_card_level = string.Empty;
         decimal ld_mm_price = 0.00M;
         string ls_receipt_con = string.Empty;
         decimal ldec_agio_price = 0;
         string ls_obj_price = string.Empty;
         decimal ldec_card_spend = 0;
         g.xdic xj = new g.xdic();

         // There must be a loaded bill with at least one item line. A zero or negative amount is
         // accepted only for the bill ids 收银存零 and 不找补.
         if (Bill.id <= 0) return 0;
         if (Bill.lastrow < 1) return 0;
         if (ad_pay <= 0 && as_billid != "收银存零" && as_billid != "不找补") return 0;//支付不能小于0

         // Card and platform payments are refused when the sale is a member recharge or card issue
         // (roomid), or when it contains any of the listed item codes.
         if (as_payment == "提货卡" || as_payment == "储值卡" || as_payment == "平台支付")
         {
            bb_process = string.Format("select 1 from sales where id={0} and roomid in('会员充值','会员办卡')\r\n"+
               "union all\r\n"+
               "select 1 from salesitems where id={0} and code in ('26666666','28888888','27777777')",
               Bill.id);
            if (sqlcnn.Exists(bb_process))
            {
               uf_errorwait("会员充值不允许用当前付款方式支付！");
               return 0;
            }
         }
         // Amounts above 9,999,999 are rejected.
         if (ad_pay > 9999999)
         {
            uf_errorwait("付款金额错误！");
            return 0;
         }
         // Unless CashPayWay is 叠加, a new cash amount replaces the existing cash line instead of
         // adding another one. ll_line and ld_total capture that line.
         if (as_payment == "现金" && SYS.posetup["CashPayWay"] != "叠加")
         {
            bb_process = string.Format("select max(line_no),sum(sum_sell) from salestender where id={0} and payment='{1}'", Bill.id.ToString(), uf_sqltext(as_payment));
            sqljs = sqlcnn.GetTableReader(bb_process);
            if (sqljs.Read())
            {
               // With no matching rows, max and sum come back NULL and both read as 0. ll_line
               // staying 0 is what later selects the insert path.
               ll_line = sqljs.IsDBNull(0) ? 0 : sqljs.GetInt32(0);
               ld_total = sqljs.IsDBNull(1) ? 0.00M : sqljs.GetDecimal(1);
            }
            sqljs.Close();
         }
         else if ((as_payment == "储值卡" || as_payment == "积分") && as_billid == "待结帐")
         {
            // Pending card or points payments (status -1) for the same card are looked up the same
            // way, so re-entering one overwrites it.
            bb_process = string.Format("select max(line_no),sum(sum_sell) from salestender where id={0} and payment='{1}' and cardid='{2}' and status=-1", Bill.id.ToString(), uf_sqltext(as_payment), uf_sqltext(as_cardid));
            sqljs = sqlcnn.GetTableReader(bb_process);
            if (sqljs.Read())
            {
               ll_line = sqljs.IsDBNull(0) ? 0 : sqljs.GetInt32(0);
               ld_total = sqljs.IsDBNull(1) ? 0.00M : sqljs.GetDecimal(1);
            }
            sqljs.Close();
         }

         // For electronic, card and points payments that carry a bill id, a row already stored
         // with the same billid and acceptid is switched to status 0. For 提货卡 and 储值卡 the card
         // type must also match. The method returns at once, leaving Bill.paid untouched.
         if ((as_payment == "微支付" || as_payment == "支付宝" || as_payment == "翼支付" || as_payment == "银联云闪付" || as_payment == "邮政支付"
              || as_payment == "QQ钱包" || as_payment == "京东支付" || as_payment == "储值卡" || as_payment == "提货卡" || as_payment == "积分" || as_payment == "数币"
              ) && as_billid != string.Empty)
         {
            bb_process = string.Format("select 1 from salestender where id={0} and billid='{1}' and ((payment in ('提货卡','储值卡') and cardtype='{2}') or payment not in ('提货卡','储值卡')) and ifnull(acceptid,'')='{3}' ",
                  Bill.id, uf_sqltext(as_billid), uf_sqltext(as_cardtype), uf_sqltext(as_acceptid));
            if (sqlcnn.Exists(bb_process))
            {
               bb_process = string.Format("update salestender set status=0 where id={0} and billid='{1}' and ((payment in ('提货卡','储值卡') and cardtype='{2}') or payment not in ('提货卡','储值卡')) and ifnull(acceptid,'')='{3}' ",
                     Bill.id, uf_sqltext(as_billid), uf_sqltext(as_cardtype), uf_sqltext(as_acceptid));
               sqlca.ExecuteTransaction(bb_process);
               return 1;
            }
         }
         if (ll_line == 0)
         {
            bb_process = "select max(line_no) from salestender where id=" + Bill.id.ToString();
            using (var sqljs1 = sqlcnn.GetReader(bb_process))
            {
               if (sqljs1.Read())
               {
                  ll_line = sqljs1.IsDBNull(0) ? 0 : sqljs1.GetInt32(0); ll_line++;
               }
            }
            xj["id"] = Bill.id;
            xj["line_no"] = ll_line;
            // A bill from an earlier day is stamped at 23:59:59 of its own sale date. Otherwise
            // the current time is used.
            xj["selldate"] = (Bill.selldate < DateTime.Today) ? Bill.selldate.ToString("yyyy-MM-dd 23:59:59") : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            xj["payment"] = as_payment;
            xj["sum_sell"] = ad_pay;
            xj["sum_price"] = ad_sum_price;
            xj["cardtype"] = as_cardtype;
            // Card ids longer than 24 characters are stored as empty.
            xj["cardid"] = as_cardid.Length > 24 ? "" : as_cardid;
            xj["card_face"] = as_cardface;
            xj["acceptid"] = as_acceptid;
            xj["card_money"] = ad_card_money;
            xj["organ"] = as_organ_code;
            // 待结帐 payments get a generated bill id, made of a millisecond timestamp followed by
            // the receipt number, and status -1 to mark them pending. All others keep as_billid
            // and status 0.
            xj["billid"] = (as_billid == "待结帐") ? DateTime.Now.ToString("yyyyMMddHHmmssfff") + Bill.receipt : as_billid;
            xj["status"] = (as_billid == "待结帐") ? -1 : 0;
            // This check runs after xj is filled but before any SQL is executed, so no row is
            // written.
            if ((as_payment == "提货卡" || as_payment == "积分") && as_cardid == string.Empty)
            {
               uf_errorwait(as_payment + "支付卡号不能为空!");
               return 0;
            }
            // Builds the salestender statement from xj, limited to the listed columns.
            bb_process = ForestJson.to_sql(xj, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,acceptid,card_money,organ,billid,status");
         }
         else
         {
            // Overwrite path: only sum_sell of line ll_line is changed, formatted to two decimals.
            bb_process = string.Format("update salestender set sum_sell = {1} where id={0} and line_no={2};",
                  Bill.id.ToString(), ad_pay.ToString("0.00"), ll_line.ToString());
         }
         // On failure the message is shown and 0 is returned before Bill is modified.
         try
         {
            sqlcnn.ExecuteTransaction(bb_process);
         }
         catch (Exception aaa)
         {

            uf_errorwait(aaa.Message);
            return 0;
         }
         if (as_payment == "折扣券" && as_cardtype != string.Empty)
         {
            // For 折扣券 with a card type, the code_list class TT name, when one exists, replaces
            // as_payment for the rest of the method.
            bb_process = string.Format("select name from code_list where class='TT' and code='{0}'", uf_sqltext(as_cardtype));
            ls_receipt_con = sqlcnn.GetString(bb_process);//用来区分是送券还是折扣券的判断
            if (ls_receipt_con != string.Empty) as_payment = ls_receipt_con;
         }
         // Example: a cash line already holds 50 and the cash payment becomes 80. ld_total is 50,
         // so paid rises by 30, not 80.
         Bill.paid += ad_pay - ld_total;
         Bill.state = 4;
         return 1;
      }
      /// <summary>
      /// Reads the sales_bak row whose id equals the receipt number and fills the print template's
      /// placeholders with sections from n_device_printer. It writes the text to a file, then
      /// stores payment, nums and PrintFileInfo in dic. It always returns null, so callers read the
      /// results from dic.
      /// </summary>
      public object uf_PrintToFile(SQLDbConnection sqlcnn, g.xdic dic)
      {
         var bp_print_file = string.Empty;
         var ls_xml = string.Empty;
         var id = 0;
         var PrintStyle = SYS.BillPrintStyle;
         var FilePath = string.Empty;
         string ls_receipt = string.Empty;
         string ls_print_file_name = string.Empty;
         g.xdic xj = null;
         string bs_printype = dic.GetString("PrnType");
         var prt = new n_device_printer();
         prt.SYS = SYS;
         prt.sqlca = sqlca;
         FilePath = g.Utils.EnsurePath(Velvovio.Platform.ExDiskPath,
         "Jalmevik/Touch/PrintFiles/");
         ls_receipt = dic.GetString("receipt");
         // An empty receipt stops printing with a WarningException.
         if (ls_receipt == string.Empty)
            throw new Jalmevik.WarningException("未能获取小票号,不能打印!");
         // A non-numeric receipt parses to 0 and is used as the id in the lookup.
         long.TryParse(ls_receipt, out long ll_receipt);
         ls_xml = string.Format("select id from sales_bak where id={0}", ll_receipt);
         id = sqlcnn.GetInt32(ls_xml);
         // ls_print_file_name holds the template text, not a file name, from here on.
         ls_print_file_name = base_function.ReadAllFormatText(PrintStyle);
         ls_xml = prt.uf_print_header(id);
         ls_print_file_name = ls_print_file_name.Replace("[Header]", ls_xml);
         ls_xml = prt.uf_print_detail(id, 0, "总体打印");
         ls_print_file_name = ls_print_file_name.Replace("[Detail]", ls_xml);
         ls_xml = prt.uf_print_total(id);
         ls_print_file_name = ls_print_file_name.Replace("[Total]", ls_xml);
         ls_xml = prt.uf_print_balance(id);
         ls_print_file_name = ls_print_file_name.Replace("[Balance]", ls_xml);
         ls_xml = prt.uf_print_integral(id);
         // When a section is empty, its placeholder is removed together with the following line
         // break, so no blank line is left behind.
         if (ls_xml == string.Empty)
            ls_print_file_name = ls_print_file_name.Replace("[积分信息]\r\n", ls_xml);
         else
            ls_print_file_name = ls_print_file_name.Replace("[积分信息]", ls_xml);
         ls_xml = prt.uf_print_autofx(id);
         if (ls_xml == string.Empty)
            ls_print_file_name = ls_print_file_name.Replace("[返利信息]\r\n", ls_xml);
         else
            ls_print_file_name = ls_print_file_name.Replace("[返利信息]", ls_xml);
         ls_xml = prt.uf_print_footer(id);
         // The footer gets a notice line for reprints, voided receipts and stock-count sheets,
         // chosen by PrnType.
         if (bs_printype == "重打")
         {
            ls_xml += "****此小票为重复打印****\r\n";
         }
         else if (bs_printype == "作废")
         {
            ls_xml += "****此小票为作废小票****\r\n";
         }
         else if (bs_printype == "盘点" || bs_printype == "盘点表")
         {
            ls_xml += "****此小票为盘点表****\r\n";
         }
         ls_print_file_name = ls_print_file_name.Replace("[Footer]", ls_xml);
         // The coupon placeholder is always cleared.
         ls_xml = string.Empty;
         ls_print_file_name = ls_print_file_name.Replace("[送券信息]", ls_xml);

         if (!Directory.Exists(FilePath)) Directory.CreateDirectory(FilePath);
         // PrintStyle is reused as the output path. For example, id 1234 gives 00001234.txt.
         PrintStyle = FilePath + id.ToString().PadLeft(8, '0') + ".txt";
         // Write errors are ignored, and dic is still filled afterwards.
         try
         {
            File.WriteAllText(PrintStyle, ls_print_file_name, Encoding.Default);
         }
         catch
         {
         }

         // These defaults are overwritten by the two queries below.
         dic["payment"] = "";
         dic["nums"] = "共五件商品";
         // The payment of the last tender line (highest line_no) is reported.
         ls_xml = string.Format("select payment from salestender_bak salestender where id={0} order by line_no desc limit 1", id);
         dic["payment"] = sqlcnn.GetString(ls_xml);
         // PLU lines (isplu=1) count as one piece each, and other lines count their amount. For
         // example, a weighed PLU of 0.5 plus a line with amount 3 gives 4.
         ls_xml = string.Format("select sum(case when salesitems.isplu=1 then 1 else salesitems.amount end) from salesitems_bak salesitems where id={0}", id);
         dic["nums"] = sqlcnn.GetInt32(ls_xml);
         dic["PrintFileInfo"] = ls_print_file_name;
         return null;
      }

      //late 返回数据只有是返回新的字段时候，其余时候，不需要返回
      public virtual g.xdic uf_receipt_zj(SQLDbConnection sqlcnn, g.xdic dic)
      {
         //根据中奖类型 处理固定和百分比类型
         decimal li_grade = 0, ld_grade = RandomNumberGenerator.GetInt32(1, 100);
         // ld_grade is a draw from 1 to 99 (the upper bound 100 is excluded) and decides whether
         // the customer wins at all. li_grade is a second draw that picks the prize tier. On a
         // win, dic itself is returned with sum_zj added. Otherwise the result is null.
         decimal ld_paytotal = 0.00M, ldec_sum = 0, ld_startnum = 0;
         string ls_sql = string.Empty;
         g.xdic fxrow = new g.xdic();
         string ls_type = string.Empty;
         // Finds the header row (empty code) of an active 消费中奖赠送促销 promotion for this organ.
         // Full-width colons in the stored times are replaced before comparing with the current
         // HH:mm.
         ls_sql = $"""
                  select billid,amount,sum_sell,type from pop_info 
                  where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') 
                     and replace(pop_info.endtime,'：',':')>=date_format(now(),'%H:%i')
                     and replace(pop_info.starttime,'：',':')<=date_format(now(),'%H:%i')
                     and organ='{uf_sqltext(SYS.Organ)}' and bill_type='消费中奖赠送促销' and code='' limit 1
               """;
         var js1 = sqlcnn.GetSQLJSon(ls_sql);
         if (js1 != null && js1.Count > 0)
         {
            fxrow = js1[0];
            // A positive header sum_sell is a minimum spend, checked against dic's pay_total.
            if (fxrow.GetDecimal("sum_sell") > 0 && dic.GetDecimal("pay_total") < fxrow.GetDecimal("sum_sell")) return null;
            li_grade = RandomNumberGenerator.GetInt32(1, 100);
            ls_type = fxrow.GetString("type");  //固定或百分比
            // The header amount acts as the win threshold. With amount 20, draws 1 to 20 win,
            // which is 20 of the 99 possible values.
            if (ld_grade > fxrow.GetDecimal("amount")) return null;//中奖区间，不中奖!

            ls_sql = $"""
               select billid,code,amount,agio,sum_sell from pop_info 
               where pop_info.billid='{uf_sqltext(fxrow["billid"])}'
                  and organ='{uf_sqltext(SYS.Organ)}'
                  and code<>''
                  and bill_type='消费中奖赠送促销'
                  and enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') 
                  and replace(pop_info.endtime,'：',':')>=date_format(now(),'%H:%i')
                  and replace(pop_info.starttime,'：',':')<=date_format(now(),'%H:%i')
            """;
            var js2 = sqlcnn.GetSQLJSon(ls_sql);
            // ld_grade is reused as a running total to give each tier a consecutive range. For
            // amounts 30 and 50 the ranges are 1–30 and 31–80. A draw of 45 hits the second tier,
            // and a draw of 90 hits none and returns null.
            ld_grade = 0;
            foreach (var row in js2)
            {
               row["startnum"] = ld_grade + 1;
               row["endnum"] = ld_grade + row.GetDecimal("amount");
               ld_grade += row.GetDecimal("amount");
            }
            var rows = js2.FindAll(row => row.GetDecimal("startnum") <= li_grade && row.GetDecimal("endnum") >= li_grade);
            if (rows != null && rows.Count > 0)
            {
               fxrow = rows[0];
               ld_paytotal = dic.GetDecimal("sum_sell");
               // 固定中奖金额 pays agio as a fixed sum. Any other type pays agio percent of dic's
               // sum_sell, rounded to one decimal and capped by the tier's sum_sell when that is
               // positive. For example, 236.5 at 5 gives 11.825, which rounds to 11.8. A cap of 10
               // reduces it to 10.
               switch (ls_type)
               {
                  case "固定中奖金额":
                     ldec_sum = fxrow.GetDecimal("agio");
                     break;
                  default:
                     ldec_sum = System.Math.Round(ld_paytotal * fxrow.GetDecimal("agio") * 0.01M, 1);
                     if (ldec_sum > fxrow.GetDecimal("sum_sell") && fxrow.GetDecimal("sum_sell") > 0)
                        ldec_sum = fxrow.GetDecimal("sum_sell");
                     break;
               }

               // Keys already in dic, such as sum_sell, keep their values, and only new tier
               // fields are copied in.
               foreach (var key in fxrow.Keys)
               {
                  if (dic.ContainsKey(key)) continue;
                  dic[key] = fxrow[key];
               }
               dic["sum_zj"] = ldec_sum;
               return dic;
            }
         }
         return null;
      }
      /// <summary>
      /// Selects the newest non-suspended bill of this POS from the last seven days that has items
      /// or tenders. Other empty non-suspended bills of the POS are then deleted, and the chosen
      /// bill is loaded. Returns 0 without loading if the delete fails.
      /// </summary>
      public int uf_reload_billinfo()
      {
         var sql = @"select max(id) from sales where selldate>=date_add('{0}',interval -7 day)
	and sales.suspend=0 and sales.posid='{1}' and (exists(select 1 from salesitems where salesitems.id=sales.id) 
		or exists(select 1 from salestender where salestender.id=sales.id))";
         string ls_sql;
         ls_sql = string.Format(sql, DateTime.Today.ToString("yyyy-MM-dd"), uf_sqltext(SYS.posid));
         Bill.id = sqlca.GetInt32(ls_sql);

         ls_sql = string.Format("delete from sales where id<>{0} and suspend=0 and posid='{1}' and id not in (select id from salesitems) and id not in (select id from salestender);", Bill.id, uf_sqltext(SYS.posid));
         try { sqlca.ExecuteTransaction(ls_sql); } catch { return 0; }
         uf_reload_billinfo(Bill.id);
         return 1;
      }
      /// <summary>
      /// obj1 may supply the bill row as a g.xdic or as the first element of a g.xdic[]. A List is
      /// only kept in sqlJson, which leaves row null. Any other value makes the method query the
      /// row itself. When li_id is 0 or less, only the item list is reloaded.
      /// </summary>
      public int uf_reload_billinfo(long li_id,
            object obj1 = null, bool ab_refresh = true)
      {
         string lst_sql = string.Empty,
            lst_rulecut = string.Empty;
         string ls_roomid = string.Empty;
         string ls_cardtype = string.Empty;
         string ls_natrue = string.Empty;
         string ls_expire = string.Empty;

         g.xdic row = null;
         List<g.xdic> sqlJson = null;

         if (li_id > 0)
         {
            SYS.ibRuleMS = true;
            if (obj1 != null && obj1 is g.xdic)
            {
               row = obj1 as g.xdic;
            }
            else if (obj1 != null && obj1 is List<g.xdic>)
            {
               sqlJson = obj1 as List<g.xdic>;
            }
            else if (obj1 != null && obj1 is g.xdic[])
            {
               row = (obj1 as g.xdic[])[0];
            }
            else
            {
               // total ignores 作废 and 删除 lines. pay_total applies the bill discount percent (0
               // counts as 100), rounds to two decimals and subtracts the rebate. For example, 200
               // at 90 with rebate 5 gives 175. itemnum counts PLU lines as one.
               lst_sql = string.Format(@"select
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
						sum(case when salesitems.type in ('作废','删除') then 0 else salesitems.sum_sell end) as total, 
						round(sum((case when salesitems.type in ('作废','删除') then 0 else salesitems.sum_sell end) * (case when ifnull(sales.discount,0)=0 then 100 else sales.discount end) * 0.01),2) - ifnull(sales.rebate,0) as pay_total,
						max(salesitems.line_no) as lastrow,
						(select type from salesitems s1 where s1.id={0} order by line_no desc limit 1) as selltype,
						sum(case when salesitems.type in ('作废','删除') then 0 else salesitems.amount end) as amount,
						sum(case when salesitems.isplu=1 then 1 when salesitems.type in ('作废','删除') then 0 else salesitems.amount end) as itemnum,
						sales.rulecut,
						sales.xj
					from sales left join salesitems on sales.id=salesitems.id
					where sales.id={0}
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
						sales.xj", li_id);
               sqlJson = sqlca.GetSQLJSon(lst_sql);
               // The row is used only when exactly one row comes back. Otherwise Bill keeps its
               // old header fields.
               if (sqlJson != null && sqlJson.Count == 1)
               {
                  row = sqlJson[0];
               }
            }

            Bill.id = li_id;
            //关联属性赋值
            if (row != null)
            {
               Bill.selldate = row.GetDateTime("selldate");
               Bill.receipt = row.GetString("receipt");
               // Register fields come from SYS rather than from the stored sale.
               Bill.receid = SYS.receid;
               Bill.posid = SYS.posid;
               Bill.seller = row.GetString("seller");
               Bill.client = row.GetString("client");
               Bill.roomid = row.GetString("roomid");
               Bill.vip = row.GetString("cardid");
               Bill.card_face = row.GetString("card_face");
               Bill.vip_handset = row.GetString("vip_handset");
               //只是为了刷新维持老班的
               Bill.cardtype = row.GetString("cardtype");
               Bill.vip_type = row.GetString("cardtype");
               Bill.selltype = row.GetString("selltype");
               Bill.amount = row.GetDecimal("amount");
               Bill.itemnum = row.GetDecimal("itemnum");
               // The sale's xj flag of 1 sets ab_yh, which later yields state 4.
               Bill.ab_yh = row.GetDecimal("xj") == 1;
               if (Bill.client != string.Empty)
               {
                  string batch_client = string.Format("select ifnull(rate,0) from batch_client where code='{0}'", uf_sqltext(Bill.client));
                  Bill.rate = sqlca.GetDecimal(batch_client);
               }
               if (row.GetDecimal("discount") > 0 && row.GetDecimal("discount") < 100) Bill.state = 2;
               if (row.GetDecimal("rebate") > 0) Bill.state = 3;
               // 确保会员属性正确！
               if (Bill.vip_type != null && Bill.vip_type != string.Empty)
               {
                  lst_sql = string.Format("select nature from vip_type where type='{0}' ", uf_sqltext(Bill.vip_type));
                  ls_natrue = sqlca.GetString(lst_sql);
                  Bill.nature = ls_natrue;
               }
               Bill.ReturnGoods = row.GetInt32("returngoods");
               Bill.rebate = row.GetDecimal("rebate");
               Bill.discount = row.GetDecimal("discount");
               Bill.Line_no = row.GetInt32("line_no");
               Bill.total = row.GetDecimal("total");

               // 收银时已经四舍五入了，再四舍五入已经不会改动
               Bill.pay_sum = row.GetDecimal("pay_total");
               // 向下取整 truncates to one decimal after adding 0.001, so 175.37 becomes 175.3. The
               // default rounds to two decimals after adding 0.001, so 12.345 becomes 12.35
               // instead of the 12.34 that banker's rounding would give.
               switch (SYS.posetup["price_bit_cutfs"])
               {
                  case "向下取整":

                     Bill.pay_total = System.Math.Truncate((row.GetDecimal("pay_total") + 0.001M) * 10M) * 0.1M;
                     break;
                  default:
                     Bill.pay_total = System.Math.Round((row.GetDecimal("pay_total") + 0.001M), 2);
                     break;
               }
               row["items"] = Bill.pay_total;
               Bill.lastrow = row.GetInt32("lastrow");

               // 为了确保是盘点时，切换为盘点界面
               lst_sql = ForestJson.GetItem(row, "roomid");
               // A bill whose roomid is 盘点 switches the register into stock-count mode.
               if (lst_sql == "盘点") SYS.sys_status = "盘点";

               if (Bill.vip != string.Empty)
               {
                  // A member sale without a card type is filled from vip_cards and written back to
                  // sales. The expiry check below runs only inside this branch.
                  if (Bill.cardtype == string.Empty)//会员类型为空重新更新
                  {
                     lst_sql = string.Format("select vip_type from vip_cards where card_id='{0}'", uf_sqltext(Bill.vip));
                     Bill.cardtype = sqlca.GetString(lst_sql);
                     lst_sql = string.Format(@"update sales set cardtype='{1}' where id={0}", li_id, uf_sqltext(Bill.cardtype));
                     sqlca.ExecuteSQLTransaction(lst_sql);
                     Bill.vip_type = Bill.cardtype;

                     //会员期限控制
                     if (SYS.posetup["VIP_DATECTRL"] == "YES")
                     {
                        // A missing stopdate reads as 2099-12-31, so the card never counts as
                        // expired. An expired card loses discount rights through ib_agio.
                        lst_sql = string.Format("select date_format(ifnull(stopdate,'2099-12-31'),'%Y-%m-%d') as stopdate from vip_cards where card_id='{0}' ", uf_sqltext(Bill.vip));
                        ls_expire = sqlca.GetString(lst_sql);
                        if (base_function.IsDate(ls_expire) && DateTime.Parse(ls_expire) < DateTime.Today)
                           Bill.ib_agio = false;
                     }
                  }
               }
               //线上会员没有折扣特权
               if (Bill.vip_handset == "YES" && SYS.posetup["vip_agio_option"] == "YES")
                  Bill.ib_agio = false;

            }
            // Paid sums every tender row of the bill, whatever its status.
            lst_sql = "select sum(sum_sell) from salestender where id=" + Bill.id.ToString();
            Bill.paid = sqlca.GetDecimal(lst_sql);//支付方式
            //收银状态
            if (Bill.discount > 0 && Bill.discount < 100) //折扣单
            {
               Bill.state = 2;
            }
            else if (Bill.rebate > 0)
            {
               Bill.state = 3;
            }
            else if (Bill.ab_yh)
            {
               Bill.state = 4;
            }
            else
            {
               Bill.state = 0;
            }
            if (row != null && row.GetDecimal("rulecut") > 0)
               Bill.state = 4;
            Bill.state = (Bill.ReturnGoods == -1) ? 4 : Bill.state;
            Bill.rulecut = uf_calculate_ms(sqlca);
            // tender is the change due. For example, with paid 200, pay_total 175.3 and rulecut
            // 10, it is 200 − 165.3 = 34.7.
            if (Bill.pay_sum == Bill.paid)
            {
               Bill.pay_total = Bill.pay_sum;
               Bill.tender = 0.00M;
            }
            else
               Bill.tender = Bill.paid - (Bill.pay_total - Bill.rulecut);
            List<g.xdic> sqlc = null;
            decimal ld_svl = 0.00M;
            if (Bill.id > 0)
            {
               decimal ldec_rulecut = Bill.rulecut;
               Bill.rulecut = ldec_rulecut;
               // skyh is the total over the rows of sum_sell minus skje, rounded to one decimal
               // after adding 0.001.
               var sqlcd = uf_card_discount(sqlca); //会员优惠 [sum_sell], [sum_sell]-会员折扣掉的钱[skje]
               ld_svl = sqlcd.Sum(row => row.GetDecimal("sum_sell") - row.GetDecimal("skje"));
               ld_svl = Math.Round(ld_svl + 0.001M, 1);
               Bill.skyh = ld_svl;
            }

            // Every display call is skipped when there is no parent window, but Bill is still
            // updated.
            iw_parent?.DisplayBillInfo(Bill.ExportJson(), "");
            iw_parent?.DisplayVipInfo(Bill.id, "");
            iw_parent?.DisplayPaymentInfo(Bill.id, "");
            iw_parent?.DisplayTotalInfo(Bill.ExportJson(), "");
            // Tender rows are shown with the code_list class OP name matching their cardtype.
            lst_sql = string.Format("select salestender.*,(select name from code_list where code_list.class='OP' and code_list.code=salestender.cardtype limit 1) as name from salestender where id={0} order by line_no", Bill.id);
            sqlc = sqlca.GetSQLJSon(lst_sql);
            iw_parent?.DisplayPaymentInfo(sqlc, "");
            if (sqlc != null && sqlc.Count > 0) Bill.state = 4;
            // 计算促销信息
            sqlc = uf_card_discount();
            ld_svl = Bill.skyh;
            iw_parent?.DisplayBillInfo(new g.xdic("id", li_id, "sum_skyh", ld_svl), "");
         }
         // Quantities and amounts are multiplied by ReturnGoods, so return lines display negative.
         // memprice and sale_price snap the average unit price to price when it is within 0.02.
         // For example, 29.97 over 3 gives 9.99, which shows as a price of 10.00. Deleted lines
         // are excluded, and the listed code on a return is labelled 费用支出.
         lst_sql = @"SELECT 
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
   WHERE sales.id={0}
		and salesitems.id={0}
		and SALESITEMS.CODE = COMMODITY.CODE  
		AND Sales.id = SalesItems.id
		and salesitems.type<>'删除'
order by salesitems.line_no";
         // Bill.id is used here, so a call with li_id of 0 or less lists the previously loaded
         // bill.
         lst_sql = string.Format(lst_sql, Bill.id);
         sqlJson = sqlca.GetSQLJSon(lst_sql);
         iw_parent?.DisplayItemInfo(sqlJson);
         return 1;
      }

      /// <summary>
      /// Converts the value to text, treats null as empty, doubles each backslash and each single
      /// quote before the text is placed inside quoted SQL literals. For example, a'b\c becomes
      /// a''b\\c.
      /// </summary>
      private static string uf_sqltext(object value)
      {
         return (Convert.ToString(value) ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
      }
   }
}
