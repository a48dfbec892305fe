/*
 * Handles the member top-up and voucher redemption keys of the current POS bill, along with the
 * wallet-payment keys. uf_xk picks a top-up rule, reads the card through the zgcard server link,
 * and commits a vip_cards replace together with one salesitems line. uf_dyzf fetches vouchers for
 * a scan code and marks matching bill lines as redeemed, splitting lines where needed. It then
 * adds tender rows and a pending vip_orders row, commits, calls OnlinePay, and either confirms the
 * order or restores the saved lines. ue_key_onlinepay_query retries an unconfirmed last order, and
 * the wallet keys map a key index to a channel before calling ue_key_wallpay.
 */
using g;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Net.Http;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Returns 1 once the top-up line is committed and 0 on any refusal. When rules is
        /// non-empty, the method reads Bill.sRules[0] without filling it, so the caller must
        /// already have stored the chosen rule there.
        /// </summary>
        public int uf_xk(string ls_card_id, decimal ad_money, List<g.xdic> rules)
        {
            decimal ldc_money = ad_money;

            string inputdz = string.Empty;
            string ls_sql = string.Empty;
            string ls_code = "28888888";
            string ls_depart = string.Empty;
            List<g.xdic> dic_rule = null;
            g.xdic drule0 = null;
            g.xdic dic = new g.xdic();
            StringBuilder sbsql = new StringBuilder();

            // The card lookup below needs a live server link, so a missing or disconnected zgcard
            // is replaced first.
            if (zgcard == null || !zgcard.IsConnected) { zgcard = uf_server_connect("ServerConfig"); }//需要检查是否连接正常
            // A non-positive amount falls back to the text in inputdz, and the method stops with a
            // message when that text is not numeric.
            if (ldc_money <= 0)
            {
                if (!base_function.IsNumber(inputdz))
                {
                    uf_errornowait("未正确输入续款金额!");
                    return 0;
                }
                ldc_money = decimal.Parse(inputdz);
            }
            if (rules == null || rules.Count <= 0)
            {
                // Picks one active top-up rule whose threshold amount is at most the entered
                // money. Rules with an empty remark or one tagged for today's weekday or day of
                // month qualify, tagged ones sort first, and then the largest threshold wins.
                // Example: with 600 entered and untagged rules at 100 and 500, the 500 rule wins,
                // but a weekday-tagged 100 rule would come first.
                ls_sql = string.Format($@"select * from integral_info where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') 
					and bill_type='会员充值规则设定' and amount<={ldc_money}
					and (ifnull(remark,'')='' or remark like '星期%{base_function.GetChineseWeekday(DateTime.Today).Replace("星期", "")}%' or concat(',',remark,',') like '日期%,{DateTime.Today.Day},%' or concat(',',remark,',') like '日期:{DateTime.Today.Day},%')
					order by (case when remark like '星期%{base_function.GetChineseWeekday(DateTime.Today).Replace("星期", "")}%' or concat(',',remark,',') like '日期%{DateTime.Today.Day},%' or concat(',',remark,',') like '日期:{DateTime.Today.Day},%' then 0 else 1 end) asc,
						amount desc limit 1"
                );
                dic_rule = sqlca.GetSQLJSon(ls_sql);
                // With no matching rule, a rule is built from the entered money alone, so the
                // top-up still goes ahead.
                if (dic_rule == null || dic_rule.Count <= 0)
                {
                    dic_rule = new List<g.xdic> { new g.xdic { { "amount", ldc_money }, { "sum_sell", 0 } } };
                }
                // Only the first row is kept; Bill.sRules is where drule0 is read from on both
                // paths.
                Bill.sRules = new List<g.xdic> { dic_rule[0] };
            }
            drule0 = Bill.sRules[0];
            // A rule that gives no charge (c) and gift (s) tops up the amount entered, with no gift.
            if (drule0.GetString("c") == string.Empty)
            {
                drule0["c"] = ldc_money;
                drule0["s"] = 0;
            }

            dic = Bill.ExportJson();
            dic["PayType"] = "储值卡";
            dic["card_id"] = ls_card_id;
            dic["ReturnType"] = "json";
            dic["nature"] = "'00','01','02'";
            // Looks the card up as a stored-value card limited to the three listed nature codes
            // and asks for a JSON row. Null means the card is unknown or the call failed, and the
            // server's own message is shown when it has one.
            var dt = GetCardMoney(zgcard, ls_card_id, "储值卡", "'00','01','02'", "json");
            if (dt == null)
            {
                uf_errorwait(string.IsNullOrEmpty(zgcard.ErrorMessage) ? "未注册或无效的会员卡!" : zgcard.ErrorMessage);
                return 0;
            }

            // Tags the bill header as a member top-up both in the sales table and in the in-memory
            // Bill, so the header and the reload below agree.
            ls_sql = string.Format($"update sales set roomid='会员充值' where id={Bill.id}");
            sqlca.Execute(ls_sql);
            Bill.roomid = "会员充值";

            if (true)
            {
                dt["resume"] = "续款";
            }

            //检查是否有相同的内容
            ls_sql = string.Format($"select 1 from salesitems where id={Bill.id} and barcode='{drule0.GetString("card_face")}'");
            // Refuses a second top-up line for the same card face on this bill.
            if (sqlca.Exists(ls_sql))
            {
                uf_errorwait("该卡已录入!");
                return 0;
            }

            // Uses the most recently modified active department of this organ, compared to the
            // minute with code as tie-break. When the organ has none, the department of commodity
            // ls_code is used instead.
            ls_sql = string.Format($"select code from sys_depart where organ='{SYS.Organ}' and state='正常' order by date_format(sys_depart.moditime,'%Y-%m-%d %H:%i') desc,sys_depart.code asc limit 1 ");
            ls_depart = sqlca.GetString(ls_sql);
            if (ls_depart == String.Empty)
            {
                ls_sql = String.Format($"select depart from commodity where code='{ls_code}'");
                ls_depart = sqlca.GetString(ls_sql);
            }

            // 开始生成注册信息

            //1. vip_card---插入会员卡信息,需要考虑更新问题?
            ls_sql = ForestJson.to_sql(dt, "vip_cards", "replace", "book_id,card_id,card_face,customer_id,card_type,agent_type,vip_type,password,startdate,enddate,stopdate,operator,state,recdate,integral,integral_all,card_money,organ,remark,valitime,lrc");
            sbsql.AppendLine(ls_sql);

            //2.sales---在收银小票主表中增加一条收银记录,在进入前调用插入方法

            //3.salesitems---在收银小票商品项表中增加一条收银记录
            ls_sql = string.Format($"select name from vip_customers where id='{dt.GetString("customer_id")}'");
            string ls_customer = sqlca.GetString(ls_sql);
            //  1---组装数据记录
            drule0["id"] = Bill.id; //必须有收银小票编号
            // line_no is one past Bill.lastrow, and lastrow is advanced only after the commit, so
            // the two stay in step.
            drule0["line_no"] = Bill.lastrow + 1; //必须
            drule0["selldate"] = DateTime.Now;  //必须
            drule0["barcode"] = dt["card_face"]; //必须
            drule0["code"] = ls_code; //必须
            drule0["amount"] = 1; //必须
            // c is the money charged: it fills every sale price field of a single-quantity line at
            // agio 100.
            drule0["sum_sell"] = drule0["c"]; //必须
            drule0["sum_sell1"] = drule0["c"]; //必须
            drule0["sum_price"] = drule0["c"]; //必须
            drule0["memprice"] = drule0["c"]; //必须
            drule0["agio"] = 100; //必须
            // The face value adds s only when t marks a gift. Example: c 500, s 50 and t gift give
            // price 550, while sum_sell stays 500.
            drule0["price"] = drule0.GetDecimal("c") + (drule0.GetString("t") == "赠送" ? drule0.GetDecimal("s") : 0); //必须
            drule0["depart"] = ls_depart; //必须
            drule0["discount"] = null;
            drule0["type"] = "单品销售";//必须
            drule0["selltype"] = 0;//必须
            drule0["isplu"] = 0;
            drule0["uncode"] = dt["card_id"]; //必须
            // The name shows the card balance as read before this top-up, formatted with two
            // decimals, followed by the customer name in brackets.
            drule0["name"] = "会员充值(" + dt.GetDecimal("card_money").ToString("0.00") + ")[" + ls_customer + "]";//必须
            // Keeps c, s, t and n in a brace-wrapped text, with # written where JSON would have
            // quote marks.
            drule0["disc_info"] = "{" + string.Format("#c#:{0},#s#:{1},#t#:#{2}#,#n#:#{3}#",
                drule0["c"], drule0["s"], drule0["t"], drule0["n"])
                + "}";//必须
            //存档检查卡号是否存在?
            ls_sql = string.Format($"select 1 from salesitems where id={Bill.id} and barcode='{drule0["barcode"]}'");
            if (sqlca.Exists(ls_sql))
            {
                uf_errorwait("卡号已存在");
                return 0;
            }
            //  2---组装sql语句
            ls_sql = ForestJson.to_sql(drule0, "salesitems", "insert", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,specflag,qflag,barcode,uncode,seller,pay_info,disc_info");
            sbsql.AppendLine(ls_sql);
            //4.salestender---由于是现金支付，不需要更新支付主表

            // 事物提交
            sqlca.ExecuteTransaction(sbsql.ToString());
            Bill.lastrow++;
            uf_reload_billinfo(Bill.id);
            // The parent window, when set, shows the new line.
            iw_parent?.DisplayItemInfo(drule0, "", 0);
            return 1;
        }

        /// <summary>
        /// Key handler that sends an empty scan code to the redemption routine.
        /// </summary>
        public async Task<int> ue_key_dy()
        {
            return await uf_dyzf("");
        }
        /// <summary>
        /// Returns 0 on any refusal before the commit. After the commit, it returns the result of
        /// the bill reload or, on auto total, of the total key handler.
        /// </summary>
        public async Task<int> uf_dyzf(string as_barcode)
        {
            string ls_sql = string.Empty;
            string ls_billid = string.Empty;
            string ls_barcode = string.Empty;
            string ls_result = string.Empty;
            string ls_parm = string.Empty;
            string retCode = string.Empty;
            decimal ld_amount = 0;
            int li_rc = 0, li_line_no = 0;
            g.xdic dic = new g.xdic();
            List<g.xdic> skus = new List<g.xdic>();
            List<g.xdic> salestender = new List<g.xdic>();
            List<g.xdic> salesitems_bak = new List<g.xdic>();

            StringBuilder sb = new StringBuilder();

            Random random = new Random();
            ls_billid = random.Next(999999).ToString().PadLeft(6, '0');

            // The order bill id is the day as yyMMdd, then the receipt number, then six random
            // digits; for example, a draw of 4521 pads to 004521.
            ls_billid = DateTime.Now.ToString("yyMMdd") + Bill.receipt + ls_billid;
            if (string.IsNullOrEmpty(as_barcode))
            {
            }
            else
            {
                ls_barcode = as_barcode;
            }

            dic["ScanPayNo"] = ls_barcode;
            dic["payment"] = "抖音";
            dic["PayType"] = "抖音";
            dic["posid"] = SYS.posid;
            dic["receipt"] = Bill.receipt;
            dic["billid"] = ls_billid;
            try
            {
                // A fresh connection is opened on every call. On failure, the message is shown and
                // any partly made connection is closed.
                zgcard = uf_server_connect("ServerConfig");
            }
            catch (Exception ex)
            {
                uf_errorwait(ex.Message);
                if (zgcard != null) zgcard.Close();
                return 0;
            }
            // GetCardMoney with the voucher pay type serves as the voucher lookup; the literal
            // Error signals failure.
            ls_result = zgcard.GetCardMoney(g.xjson.to_string(dic));
            if (ls_result == "Error")
            {
                uf_errorwait(zgcard.ErrorMessage);
                return 0;
            }
            dic = g.xjson.to_object(ls_result) as g.xdic;
            // data.error_code 0 means success; otherwise data.description is shown.
            retCode = dic.query("data.error_code").ToString();
            if (retCode != "0")
            {
                uf_errorwait(dic.query("data.description") as string);
                return 0;
            }
            object[] certificates = dic.query("data.certificates") as object[];
            // Each certificate's sku becomes one redemption request, carrying its encrypted code
            // for the later OnlinePay call.
            foreach (g.xdic certificate in certificates)
            {
                g.xdic sku = certificate.query("sku") as g.xdic;
                sku["encrypted_code"] = certificate["encrypted_code"];
                sku["id"] = Bill.id;
                sku["amount"] = certificate.query("book_info.book_product_number");
                // Quantity comes from the booked product number and is forced to at least 1.
                sku["amount"] = sku.GetDecimal("amount") <= 0 ? 1 : sku["amount"]; //必须
                sku["sum_sell"] = certificate.query("amount.coupon_pay_amount");
                // The coupon amount arrives in cents. Example: 3990 gives 39.90, and with quantity
                // 3, sale_price becomes 13.30.
                sku["sum_sell"] = sku.GetDecimal("sum_sell") * 0.01m; //必须
                sku["sale_price"] = sku.GetDecimal("sum_sell") / sku.GetDecimal("amount"); //必须
                // An empty product code or one with the 1-1- prefix falls back to third_sku_id,
                // and a remaining 1-1- prefix is then stripped, so 1-1-6901 becomes 6901.
                if (sku.GetString("product_out_id") == string.Empty || sku.GetString("product_out_id").StartsWith("1-1-")) sku["product_out_id"] = sku["third_sku_id"];
                if (sku.GetString("product_out_id").StartsWith("1-1-")) sku["product_out_id"] = sku.GetString("product_out_id").Substring(4);
                skus.Add(sku);
            }
            ls_sql = string.Format("select * from salesitems where id={0}", Bill.id);
            // The lines are read twice: this list is changed in memory, while salesitems_bak keeps
            // the untouched rows for the failure path.
            List<g.xdic> salesitems = sqlca.GetSQLJSon(ls_sql);

            // 覆盖原收银明细数据...
            salesitems_bak = sqlca.GetSQLJSon(ls_sql);
            ls_sql = string.Format("select * from salestender where id={0}", Bill.id);
            salestender = sqlca.GetSQLJSon(ls_sql);
            foreach (g.xdic sku in skus)
            {
                if (sku.GetString("product_out_id") == string.Empty)
                {
                    uf_errorwait("抖音券规则似乎有问题?\r\n" + sku.GetString("title") + "未正确设置条码!");
                    return 0;
                }
                // sku id was set from Bill.id, so this branch runs only when no bill existed at
                // lookup time. It creates the bill and adds a line for the voucher's item.
                if (sku.GetInt32("id") <= 0)
                {
                    //1、 检查是否存在收银主表,如果没有,调用uf_initial_bill进行创建,存在,直接进行下面的操作;
                    li_rc = (Bill.id > 0) ? 1 : uf_initial_bill();
                    if ((Bill.id <= 0))
                    {
                        uf_errorwait("收银小票号生成失败!");
                        return 0;
                    }
                    //2、 检查收银明细表是否存在该项数据,如果存在,提示错误信息,不存在,调用udsSalesItems表创建一条新的记录;
                    ls_sql = string.Format("select commodity.*,'{0}' as barcode from commodity where code=(select code from comm_barcode where barcode='{0}') or code='{0}'", MySqlConnector.MySqlHelper.EscapeString(sku.GetString("product_out_id")));
                    List<g.xdic> sc = sqlca.GetSQLJSon(ls_sql);
                    g.xdic s1 = sc?.FirstOrDefault();

                    if (s1 == null)
                    {
                        uf_errorwait("抖音券规则似乎有问题?\r\n" + sku.GetString("title") + "条码不存在!");
                        return 0;
                    }
                    // The new line number is one past the highest line_no in the loaded list, or 1
                    // on an empty bill.
                    li_line_no = (salesitems.Count > 0) ? salesitems.Max(row => row.GetInt32("line_no")) : 0;
                    li_line_no = li_line_no + 1;
                    s1["id"] = Bill.id;
                    s1["line_no"] = li_line_no;
                    s1["selldate"] = DateTime.Now;
                    s1["amount"] = sku["amount"];
                    s1["sum_price"] = s1.GetDecimal("amount") * s1.GetDecimal("price");  //必须
                    // discount is the list total (quantity times price) minus the sum_sell carried
                    // on the commodity row.
                    s1["discount"] = s1.GetDecimal("sum_price") - s1.GetDecimal("sum_sell");
                    s1["sell_price"] = sku.GetDecimal("amount") * s1.GetDecimal("price");  //必须
                    s1["agio"] = 100; //必须
                    s1["zg_agio"] = null;
                    s1["disc_num"] = null;
                    s1["type"] = "单品销售";//必须
                    s1["selltype"] = 31;//必须
                    s1["isplu"] = 0;
                    s1["tare"] = 0;
                    s1["specflag"] = null;
                    s1["qflag"] = null;
                    s1["barcode"] = sku["product_out_id"];
                    s1["seller"] = "";
                    s1["pay_info"] = "";
                    s1["disc_info"] = "";
                    s1["posid"] = SYS.posid;
                    salesitems.Add(s1);
                    Bill.lastrow = li_line_no;
                }
                //更新商品明细信息
                var rss = salesitems.FindAll(row => row.GetString("barcode") == sku.GetString("product_out_id") && row.GetInt32("selltype") != 51);
                if (rss == null || rss.Count <= 0)
                {
                    uf_errorwait("顾客所购商口,不允许核销此券!");
                    return 0;
                }
                ld_amount = sku.GetDecimal("amount");
                decimal ld_total = rss.Sum(row => row.GetDecimal("amount"));
                // The matched lines together must hold at least the voucher quantity.
                if (ld_total < ld_amount)
                {
                    uf_errorwait(sku.GetString("title") + "\r\n数量小于团购数量,不允许核销此券!");
                    return 0;
                }
                // Walks the matched lines in order, consuming whole lines while the remaining
                // voucher quantity covers them; the first larger line is split.
                foreach (var sItem in rss)
                {
                    if (ld_amount <= 0)
                    {
                        break;
                    }
                    if (ld_amount >= sItem.GetDecimal("amount"))
                    {
                        //最后一笔等于 amount
                        sItem["sum_sell"] = sItem.GetDecimal("amount") * sku.GetDecimal("sale_price");
                        sItem["selltype"] = 51; //核销
                        ld_amount = ld_amount - sItem.GetDecimal("amount");
                    }
                    else
                    {
                        // 分割行
                        li_line_no = salesitems.Max(row => row.GetInt32("line_no"));

                        g.xdic s2 = ForestJson.Clone(sItem);
                        s2["sum_sell"] = s2.GetDecimal("sum_sell") / s2.GetDecimal("amount") * (s2.GetDecimal("amount") - ld_amount);
                        s2["amount"] = s2.GetDecimal("amount") - ld_amount;
                        s2["line_no"] = li_line_no + 1;
                        salesitems.Add(s2);
                        //生成核销
                        sItem["amount"] = ld_amount;
                        sItem["sum_sell"] = ld_amount * sku.GetDecimal("sale_price");
                        sItem["selltype"] = 51;
                        ld_amount = ld_amount - sItem.GetDecimal("amount");
                    }
                }
                //更新收银支付信息

                li_line_no = (salestender.Count > 0) ? salestender.Max(row => row.GetInt32("line_no")) : 0;
                li_line_no = li_line_no + 1;
                g.xdic sTender = new g.xdic();
                sTender["id"] = Bill.id;
                sTender["line_no"] = li_line_no;
                sTender["selldate"] = DateTime.Now;
                sTender["payment"] = "抖音";
                sTender["sum_sell"] = sku.GetDecimal("sum_sell"); //抖音券票面金额
                sTender["sum_price"] = 0;
                sTender["discount"] = null;
                sTender["cardtype"] = "";
                sTender["cardid"] = ls_barcode.Replace("https://", "");
                sTender["card_face"] = "";
                sTender["acceptid"] = sku["product_out_id"]; ;
                sTender["card_money"] = sku.GetDecimal("sum_sell");
                sTender["billid"] = ls_billid;
                // New tender rows start at status -1. isNewRow marks rows added here so only they
                // are written; it is not among the written columns.
                sTender["status"] = -1;
                sTender["state"] = 1;
                sTender["isNewRow"] = 1;
                sTender["encrypted_code"] = sku["encrypted_code"];
                // Bill.paid grows by each voucher amount, and the auto-total check below compares
                // it with pay_total.
                Bill.paid += sTender.GetDecimal("sum_sell");
                salestender.Add(sTender);
            }
            // Only rows added in this call are inserted; rows already on the bill are left alone.
            var rrs = salestender.FindAll(row => row.GetInt32("isNewRow") == 1);
            ls_sql = ForestJson.to_sql(rrs, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,discount,cardtype,cardid,card_face,acceptid,card_money,billid,status,state");
            sb.AppendLine(ls_sql);
            // The whole item list is written with replace, including split and redeemed lines.
            ls_sql = ForestJson.to_sql(salesitems, "salesitems", "replace", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,tare,specflag,qflag,barcode,uncode,seller,pay_info,disc_info,posid");
            sb.AppendLine(ls_sql);
            // The comma-joined encrypted codes go both to the server call and to the order row.
            ls_parm = string.Join(",", rrs.Select(row => row.GetString("encrypted_code")));

            // The order row starts at status 0 and state -1, recording a redemption not yet
            // confirmed by the server.
            g.xdic vip_order = new g.xdic();
            vip_order["paytype"] = "抖音"; //paytype
            vip_order["busdate"] = DateTime.Now; //busdate
            vip_order["billid"] = ls_billid; //billid
            vip_order["organ"] = SYS.Organ; //organ
            vip_order["depart"] = ""; //depart
            vip_order["posid"] = SYS.posid; //posid
            vip_order["receid"] = SYS.receid; //receid
            vip_order["receipt"] = Bill.receipt; //receipt
            vip_order["debittype"] = ""; //debittype
            vip_order["payment"] = "抖音"; //payment
            vip_order["card_id"] = ls_barcode.Replace("https://", ""); //card_id
            vip_order["card_face"] = ""; //card_face
            vip_order["parm"] = ls_parm; //parm
            vip_order["sum_pay"] = rrs.Sum(row => row.GetDecimal("sum_sell")); //sum_pay
            vip_order["state"] = -1; //state
            vip_order["resume"] = "核销"; //resume
            vip_order["status"] = 0; //status
            vip_order["isupload"] = 0; //isupload
            ls_sql = ForestJson.to_sql(vip_order, "vip_orders", "", "paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume,status,isupload");
            sb.AppendLine(ls_sql);

            // 事务提交
            sqlca.ExecuteTransaction(sb.ToString());
            li_rc = uf_reload_billinfo(Bill.id);
            //调用支付请求后台
            dic["paytype"] = "抖音";
            dic["payment"] = "抖音";
            dic["billid"] = ls_billid;
            dic["parm"] = ls_parm;
            ls_result = zgcard.OnlinePay(g.xjson.to_string(dic));
            // A literal Error or an empty reply leaves dic null, which sends control to the
            // failure branch.
            dic = (ls_result == "Error" || string.IsNullOrEmpty(ls_result)) ? null : g.xjson.to_object(ls_result) as g.xdic;
            sb = new StringBuilder();
            g.xdic data = dic?.query("data") as g.xdic;
            // On success, the order is marked status 1 and the bill state set to 4. With AutoTotal
            // set to YES and paid within 0.1 of pay_total, the total key runs; for example,
            // pay_total 100 and paid 99.95 trigger it.
            if (data != null && data.GetString("error_code") == "0")
            {
                ls_sql = string.Format(@"update vip_orders set status=1 where billid='{0}';", ls_billid);
                sb.AppendLine(ls_sql);
                sqlca.ExecuteTransaction(sb.ToString());
                Bill.state = 4;
                if (iw_parent.SYS.posetup["AutoTotal"] == "YES" && Bill.paid >= (Bill.pay_total - 0.1m))
                {
                    // The total action is looked up once and cached in SYS. It takes the keymap
                    // program for code 12 on this POS, falling back to code 34.
                    if (SYS.TotalAction == null)
                    {
                        ls_sql = string.Format("select program from keymap where code in ('12','34') and posid='{0}' and keycode>0 order by (case when code='12' then 0 else 1 end) limit 1 ", SYS.posid);
                        SYS.TotalAction = sqlca.GetString(ls_sql).ToLower();
                    }
                    if (SYS.TotalAction == "ue_key_total_noprint")
                    {
                        li_rc = await ue_key_total_noprint();
                    }
                    else
                    {
                        li_rc = await ue_key_total();
                    }
                }
            }
            else
            {
                // On failure, the order is marked -1, this bill id's tender rows are removed, and
                // all item lines are deleted and rewritten from the copy taken before any change.
                // The server's description is shown, or the connection's error.
                ls_sql = string.Format(@"update vip_orders set status=-1 where billid='{0}';", ls_billid);
                sb.AppendLine(ls_sql);
                ls_sql = string.Format(@"delete from salestender where id={0} and billid='{1}';", Bill.id, ls_billid);
                sb.AppendLine(ls_sql);
                ls_sql = string.Format(@"delete from salesitems where id={0};", Bill.id);
                sb.AppendLine(ls_sql);
                ls_sql = ForestJson.to_sql(salesitems_bak, "salesitems", "replace", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,tare,specflag,qflag,barcode,uncode,seller,pay_info,disc_info,posid");
                sb.AppendLine(ls_sql);
                sqlca.ExecuteTransaction(sb.ToString());
                li_rc = uf_reload_billinfo(Bill.id);
                uf_errorwait(data?.GetString("description") ?? zgcard.ErrorMessage);
            }
            return li_rc;
        }
        /// <summary>
        /// Takes the newest vip_orders row of this receipt by nd. It returns 0 when there is no
        /// bill, no row, a confirmed status, an empty bill id, or tender rows already recorded for
        /// that id; otherwise it calls uf_onlinepay with that bill id.
        /// </summary>
        public int ue_key_onlinepay_query()
        {
            string ls_sql = string.Empty;
            string ls_billid = string.Empty;
            int li_rc = 0;
            if (Bill.id <= 0) return 0;
            ls_sql = string.Format($"select * from vip_orders where receipt='{Bill.receipt}' order by nd desc limit 1");
            var row = sqlca.GetSQLJSon(ls_sql)?.FirstOrDefault();
            if (row == null) return 0;
            if (row.GetInt32("status") == 1) return 0;

            ls_billid = row.GetString("billid");
            if (ls_billid == string.Empty) return 0;
            ls_sql = string.Format($"select 1 from salestender where id={Bill.id} and billid='{ls_billid}'");
            if (sqlca.Exists(ls_sql)) return 0;
            li_rc = uf_onlinepay(null, ls_billid); //调用支付请求后台
            return li_rc;
        }
        /// <summary>
        /// Opens wallet payment with no channel or name preset.
        /// </summary>
        public int ue_key_wallet()
        {
            return ue_key_wallpay(null,"","");
        }
        public int ue_key_wallet1()
        {
            return uf_wallet(1);
        }
        public int ue_key_wallet2()
        {
            return uf_wallet(2);
        }
        public int ue_key_wallet3()
        {
            return uf_wallet(3);
        }
        public int ue_key_wallet4()
        {
            return uf_wallet(4);
        }
        public int ue_key_wallet5()
        {
            return uf_wallet(5);
        }
        public int ue_key_wallet6()
        {
            return uf_wallet(6);
        }
        public int ue_key_wallet7()
        {
            return uf_wallet(7);
        }
        public int ue_key_wallet8()
        {
            return uf_wallet(8);
        }
        public int ue_key_wallet9()
        {
            return uf_wallet(9);
        }
        // 选择支付通道: the wallet keys pressed with a loop index go through the bank channel choice.
        public int ue_key_wallet_choose()
        {
            return uf_wallet(99);
        }
        /// <summary>
        /// Index 99 opens the bank channel choice, 88 draws a random channel, and any other index
        /// picks the channel at that 1-based position.
        /// </summary>
        public int uf_wallet(int li_index)
        {
            string ls_sql = string.Empty;
            string ls_bank = string.Empty;
            string ls_name = string.Empty;
            g.xdic drow = null;
            List<g.xdic> sc = null;
            int li_count = 0;
            if (li_index == 99) //选择银行
            {
                return ue_key_wallpay(null, "银行通道", "");
            }
            else if (li_index == 88) //随机银行
            {
                // Lists WT channels enabled for this organ through BR running info. The
                // running-info state overrides the code list state when present.
                ls_sql = string.Format($@"select code_list.* from code_list inner join runninginfo c1 on c1.class='BR' and c1.organ='{SYS.Organ}' and c1.code=code_list.code 
							where code_list.class='WT' 
									and ifnull(c1.state,code_list.state)='正常' 
							order by code_list.code");
                sc = sqlca.GetSQLJSon(ls_sql);
                if (sc != null && sc.Count > 0)
                {
                    li_count = sc.Count;
                    // Next(0, count) draws a position from 0 to count-1. option1_c of that row is
                    // the bank code; when no row is found, ls_bank stays empty.
                    li_index = new Random().Next(0, li_count);
                    try
                    {
                        drow = sc[li_index];
                    }
                    catch
                    {
                        drow = sc.FirstOrDefault();
                    }
                    ls_bank = drow?.GetString("option1_c");
                    ls_name = "随机通道";
                }
                return ue_key_wallpay(null, ls_bank, ls_name);
            }
            else //按所配的编号
            {
                // When the setup enables the backup channel, option2_c is returned under the
                // option1_c name, so the caller reads one column either way.
                ls_sql = string.Format($@"select code,name,(case when '{SYS.posetup["启用备用通道"]}'='YES' then option2_c else option1_c end) as option1_c from code_list 
					where class='WT' and state='正常' order by code asc");
                sc = sqlca.GetSQLJSon(ls_sql);
                // Fewer configured channels than the index stops with a message. Example: key 3
                // uses the third row in code order.
                if (sc == null || sc.Count < li_index)
                {
                    uf_errornowait("未正确配置支付方式!");
                    return 0;
                }
                else return ue_key_wallpay(null, sc[li_index - 1].GetString("option1_c"),"");
            }
        }
    }
}
