/*
 * Implements key handlers on the partial key_function class for paying, couponing, repricing and
 * member lookup on the open Bill. ue_key_wallpay works out the amount to charge and classifies the
 * scanned code. On a return it recovers the original trade from a cached receipt or a server
 * lookup. It then fills a request dictionary and passes it to uf_onlinepay. Eleven-digit codes
 * starting with 1 go to uf_wkq_choose instead, which finds the member card (syncing it from the
 * server if needed), checks for usable coupons and pays through the same uf_onlinepay path. The
 * other handlers clear non-online tenders, rewrite a line's price or attach a member, all sharing
 * Bill, iCommand, sqlca and the zgcard server client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using g;
using Jalmevik.Forest.Maxpos;
using System.Threading;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {

        //联网支付
        public int ue_key_wallpay(string ScanPayNo,string sProvider="",string sInterface="")
        {
            // Amount charged by this one payment, not the bill total; every branch below leaves it
            // rounded to 1 or 2 decimals.
            decimal       ldec_total;
            string        ls_sql = string.Empty;
            string        ls_barcode = string.Empty, ls_paytype = string.Empty, ls_desc = string.Empty;
            string        ls_billno, ls_result = string.Empty;

            // Request sent to uf_onlinepay; on a return it is pre-filled with payment fields from
            // the original receipt before the common fields are set.
            g.xdic         dic = new g.xdic();

            //付款金额是填的优先并检查
            ls_billno = DateTime.Now.ToString("yyMMdd") + Bill.receipt + new Random().Next(999999).ToString().PadLeft(6, '0');

            // Sale lines are validated before any amount is derived; on failure the message left
            // in Errmsg is shown and the key returns 0.
            if (uf_salesitems_verify() != 1)
            {
                uf_errorwait(Errmsg);
                return 0;
            }

            // Full-remainder mode is used when no numeric amount was typed, or when WX_ALLPAY
            // forces it; otherwise the typed iCommand is the amount.
            if ((iCommand == string.Empty || !iCommand.IsNumber()) || SYS.posetup.GetString("WX_ALLPAY") == "YES")
            {
                //全额支付
                if (SYS.posetup.GetString("wpay_dotpay") == "YES")
                {
                    if (Bill.paid == (decimal)0)
                    {
                        // Adding 0.001 before rounding pushes a half-cent up instead of to the
                        // even digit, e.g. 12.345 + 0.001 = 12.346 gives 12.35 rather than 12.34.
                        // Worked: total 100, discount 95, rebate 2, paid 0, rulecut 0 gives
                        // round(95 - 2) = 93.00.
                        ldec_total = Math.Round(Math.Round(Bill.total * Bill.discount * 0.01m - Bill.rebate, 2) - Bill.paid - Bill.rulecut + 0.001m, 2);
                        //支付差额
                        //小票低结的情况下，必须支付到小于低头金额才行
                        if (ldec_total == Bill.pay_total && Bill.pay_total > Bill.total)
                            ldec_total = Bill.total;
                    }
                    else
                    {
                        ldec_total = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 2);
                        //支付差额
                        ldec_total = Math.Round(Bill.total * Bill.discount * 0.01m - Bill.paid - Bill.rulecut - Bill.rebate + 0.001m, 2);
                        //支付差额
                        if (Bill.pay_total > Bill.total)
                            ldec_total = Math.Round(Bill.total * Bill.discount * 0.01m - Bill.paid - Bill.rulecut - Bill.rebate + 0.001m, 2);
                    }
                }
                else
                {
                    if (Bill.paid == (decimal)0)
                    {
                        // Without wpay_dotpay the first payment is rounded to one decimal, e.g.
                        // pay_total 23.46 becomes 23.461 and then 23.5.
                        ldec_total = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 1);
                    }
                    else
                    {
                        // Later payments keep two decimals so the exact remaining balance can be
                        // settled.
                        ldec_total = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 2);
                    }
                }
            }
            else
            {
                // Typed amounts must be whole tenths. Worked: 12.35 rounds to 12.35 at two places
                // but 12.4 at one place, so it is rejected, while 12.30 passes.
                ldec_total = Math.Round(Decimal.Parse(iCommand) + 0.001m, 2);
                if (ldec_total != Math.Round(ldec_total, 1))
                {
                    uf_errorwait("不允许小于0.10元的金额!");
                    return 0;
                }
            }

            // Rejected only when the amount exceeds all three ceilings at once: the remainder
            // rounded to tenths, the exact remainder, and the remainder of the undiscounted total.
            // Exceeding just one of them is allowed.
            if (ldec_total > Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut+ 0.001m, 1) && ldec_total > Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m && ldec_total > Bill.total - Bill.paid - Bill.rulecut + 0.001m)
            {
                uf_errorwait("付款金额大于可支付金额");
                return 0;
            }
            if (ldec_total <= 0)
            {
                uf_errorwait("支付金额必须大于零!");
                return 0;
            }
            // Together with the check above, this sets the lowest chargeable amount at 0.10.
            if (ldec_total < 0.1m)
            {
                uf_errorwait("支付金额似乎不正确!");
                return 0;
            }

            // An 18-digit code with one of these prefixes is taken as-is and skips both the return
            // lookup and the member redirect; the prefixes reappear in the classification switch
            // below.
            if (ScanPayNo != null && ScanPayNo.Length == 18 && 
            (ScanPayNo.StartsWith("13")
             || ScanPayNo.StartsWith("14")
             || ScanPayNo.StartsWith("28")
             || ScanPayNo.StartsWith("51")
             || ScanPayNo.StartsWith("20")
             || ScanPayNo.StartsWith("91")
             || ScanPayNo.StartsWith("62")))
            {
                //ScanPayNo保持不变
                ls_barcode = ScanPayNo;
            }
            else
            {
                // Null input becomes empty, so later length checks and Substring calls work on a
                // string.
                ls_barcode = ScanPayNo ?? string.Empty;

                // ReturnGoods of -1 marks a return, which is also written as resume "退货" below.
                if (Bill.ReturnGoods == -1)
                {
                    // For this corpid, a cached original receipt carrying a trade_no supplies the
                    // trade number, payment and debittype directly.
                    if (Bill.oldReceipt != null && SYS.corpid == "502179" && Bill.oldReceipt.GetString("trade_no") != string.Empty)
                    {
                        ls_barcode = Bill.oldReceipt.GetString("trade_no");
                        ls_paytype = Bill.oldReceipt.GetString("payment");
                        dic["payment"] = Bill.oldReceipt["payment"];
                        dic["paytype"] = Bill.oldReceipt["debittype"];
                        dic["debittype"] = Bill.oldReceipt["debittype"];

                        // The cached receipt is consumed here so it cannot be reused by a later
                        // return.
                        Bill.oldReceipt= default;
                    }
                    else
                    {
                        // Cleared before the lookup so that a failed or timed-out lookup leaves it
                        // null.
                        Bill.oldReceipt = default;

                        g.xdic lookupReceipt = null;
                        // The worker sets this event in its finally block, so the wait ends on
                        // success, early return or exception alike.
                        System.Threading.AutoResetEvent signal1 = new AutoResetEvent(false);
                        new System.Threading.Thread(delegate()
                        {
                            System.Threading.Thread.CurrentThread.IsBackground = true;
                            try
                            {
                                // The worker opens its own server connection, separate from the
                                // zgcard field used by uf_wkq_choose.
                                using (var zgcard = uf_server_connect("ServerConfig"))
                                {
                                    // The entered code is sent as the refund serial of the order
                                    // to find.
                                    g.xdic jsONdic = new g.xdic(new object[] { "refund_sn", ls_barcode });
                                    //yunpos 云支付获取信息
                                    ls_result = zgcard.GetVipOrderInfo(jsONdic);
                                    g.xdic ydic = g.xjson.to_object(ls_result) as g.xdic;
                                    // Any ReturnCode other than OK leaves lookupReceipt null, so
                                    // no original receipt is adopted.
                                    if (ydic.GetString("ReturnCode") != "OK") return;

                                    List<g.xdic> pdic = (ydic["Result"] as object[]).Cast<g.xdic>().ToList();
                                    if (pdic == null || pdic.Count <= 0)
                                    {
                                        // Fallback to local vip_orders from the last month. It
                                        // uses a cloned connection, so this thread does not share
                                        // sqlca with the waiting caller.
                                        ls_sql = string.Format("select * from vip_orders where busdate>=date_add(now(),interval -1 month) and REFUND_SN='{0}'", uf_sql_escape(ls_barcode));
                                        using (SQLDbConnection cdb = sqlca.Clone() as SQLDbConnection) { cdb.Open(); pdic = cdb.GetSQLJSon(ls_sql); } 
                                    }
                                    
                                    if (pdic == null || pdic.Count <= 0)
                                        return;

                                    // Only the first matching order is used.
                                    lookupReceipt = pdic.FirstOrDefault();
                                }
                            }
                            catch
                            {

                            }
                            finally
                            {
                                if (signal1!=null)
                                {
                                    try
                                    {
                                        signal1.Set();
                                    } catch 
                                    {
                                    }
                                }
                            }
                        }).Start();
                        // The lookup result is adopted only if the worker signals within 6
                        // seconds; a result written after the timeout is ignored.
                        if (signal1.WaitOne(6000)) Bill.oldReceipt = lookupReceipt;
                        // After Close the captured variable is set to null, so a late worker skips
                        // Set; the try/catch around Set covers the gap between the two.
                        signal1.Close();
                        signal1 = null;

                        if (Bill.oldReceipt != null)
                        {
                            // The provider and payment type come from the original sale, so the
                            // refund goes back through the same route.
                            sProvider = Bill.oldReceipt.GetString("debittype");
                            ls_paytype = Bill.oldReceipt.GetString("payment");
                        }

                        // If no receipt was found these stay empty, and the payment type is then
                        // derived from the code below.
                        dic[ "payment"] = ls_paytype;
                        dic["paytype"] = ls_paytype;
                    }
                }
                else
                {
                    // On a sale, an 11-digit code starting with 1 is treated as a member or
                    // stored-value card and sent to the coupon flow as hand input.
                    if (ls_barcode.Length==11 && ls_barcode.StartsWith("1"))
                    {
                        //输入的是会员或储值卡
                        return uf_wkq_choose(ls_barcode,true);
                    }
                }
            }

            // Any code shorter than 16 characters stops here, including the empty string left by a
            // null ScanPayNo.
            if (ls_barcode.Length < 16)
            {
                uf_errorwait("支付付款码不正确!");
                return 0;
            }

            //支付宝传入条码方式：条码支付
            //product_code ：必须传 “BARCODE_PAY_OFFLINE”
            //dynamic_id_type ：必须传 “bar_code”
            //dynamic_id ：必须传
            //out_trade_no: 必须传

            dic.SetItem("Func", "createandpay");
            dic.SetItem("product_code", "BARCODE_PAY_OFFLINE");
            dic.SetItem("dynamic_id_type", "bar_code");
            dic.SetItem("dynamic_id", ls_barcode);
            dic.SetItem("ScanPayNo", ls_barcode);
            dic.SetItem("subject", ls_desc);
            dic.SetItem("out_trade_no", ls_billno);
            // Total carries the whole bill's pay_total, while total_fee, sum_pay and cur_pay carry
            // only this payment's amount.
            dic.SetItem("Total", Bill.pay_total.ToString());
            dic.SetItem("total_fee", ldec_total.ToString("0.00"));
            dic.SetItem("sum_pay", ldec_total.ToString("0.00"));
            dic.SetItem("cur_pay", ldec_total.ToString("0.00"));

            // A 20-character code starting with 19, with 2, or with today's two-digit year is
            // treated as a coupon with a fixed provider. Codes longer than 20 are coupons with no
            // provider, and all others are classified by prefix.
            if (ls_paytype==string.Empty && ls_barcode.Length == 20 && (ls_barcode.StartsWith("19") || ls_barcode.StartsWith("2") || ls_barcode.Substring(0, 2) == DateTime.Today.ToString("yy")))
            {
                ls_paytype = "微卡券";
                sProvider = "正禾软件";
            }
            else if (ls_paytype == string.Empty && ls_barcode.Length > 20)
            {
                ls_paytype = "微卡券";
                sProvider = "";
            }
            else
            {
                if (ls_paytype == string.Empty)
                {
                    // The first two digits pick the wallet type; any unlisted prefix shows an
                    // error and returns 0 without calling the server.
                    switch (ls_barcode.Substring(0, 2))
                    {        //01开头数币，10微信，28支付宝
                        case "01":
                            ls_paytype = "数币";
                            break;
                        case "10":
                        case "11":
                        case "12":
                        case "13":
                        case "14":
                        case "15":
                            ls_paytype = "微支付";
                            break;
                        case "28":
                            ls_paytype = "支付宝";
                            break;
                        case "51":
                            ls_paytype = "翼支付";
                            break;
                        case "20":
                            ls_paytype = "邮政支付";
                            break;
                        case "91":
                            ls_paytype = "QQ钱包";
                            break;
                        case "62":
                            ls_paytype = "银联云闪付";
                            break;
                        default:
                            uf_errorwait("无效的付款码,请重新输入!");
                            return 0;
                    }
                }
            }

            // For these two wallet types, the three named providers are cleared so that no
            // specific route is forced.
            if (ls_paytype == "银联云闪付" || ls_paytype == "数币")
            {
                //云闪付，数币等不允许指定支付途径
                if (sProvider == "正禾支付" || sProvider == "正禾支付宝" || sProvider == "正禾微信")
                    sProvider = "";
            }


            dic.SetItem("PayType", ls_paytype);
            dic.SetItem("payment", ls_paytype);
            dic.SetItem("name", iw_parent.SYS.name);
            dic.SetItem("AppName", "Maxpos");
            dic.SetItem("organ", iw_parent.SYS.Organ);
            dic.SetItem("billid", ls_billno);
            dic.SetItem("posid", iw_parent.SYS.posid);
            dic.SetItem("receid", Bill.receid);
            dic.SetItem("receipt", Bill.receipt);
            dic.SetItem("debittype", sProvider);
            dic.SetItem("card_id", ls_barcode);
            dic.SetItem("card_face", ls_barcode);
            // Passed as text, so the server receives "1" for a sale or "-1" for a return.
            dic.SetItem("returngoods", Bill.ReturnGoods.ToString());
            dic.SetItem("sum_pay", ldec_total.ToString("0.00"));
            dic.SetItem("resume", Bill.ReturnGoods == -1 ? "退货" : "消费");
            dic.SetItem("state", "-1");

            // The caller's sInterface travels in the depart field.
            dic["depart"] = sInterface;

            // A configured WPayChannel other than the default label overrides debittype, including
            // one taken from an original receipt on a return.
            if(SYS.posetup.GetString("WPayChannel") != string.Empty && SYS.posetup.GetString("WPayChannel") != "默认通道")
            {
                dic["debittype"] = SYS.posetup.GetString("WPayChannel");
            }

            // The result of uf_onlinepay becomes the key's return value.
            return uf_onlinepay(dic);

        }

        //同上支付方式二
        public int ue_key_bankyd()
        {
            // With a null code a sale always fails the 16-character check. Only a return that
            // reuses a cached trade_no can produce a usable code.
            return ue_key_wallpay(null);
        }

        public int ue_key_function()
        {
            // Returns 1 with no action.
            return 1;
        }

        /// <summary>
        /// 功能选择 (交班 pressed with loop above 2, 功能切换): the keymap functions in w_keymap_choose; the
        /// chosen one runs as its key does.
        /// </summary>
        public async Task<int> ue_key_keymap()
        {
            // Lists keymap rows with keycode above 0, sorted by notes, in a 650 by 480 dialog; a
            // null result means the dialog was cancelled.
            var rs = await iw_parent.ShowDialog(new SSPOS.w_keymap_choose(sqlca.GetSQLJSon("select * from keymap where keycode>0 order by notes asc")), 650, 480);
            if (rs == null) return 0;
            // The parent must be a w_pos_main, since the chosen row is run through its sInvoke.
            await ((Jalmevik.Forest.base_component.w_pos_main)iw_parent).sInvoke(rs);
            return 1;
        }

        //微卡券选择功能
        public int ue_key_wkq_choose()
        {
            string ls_card_id = string.Empty;
            bool isHandInput = false;
            return uf_wkq_choose(ls_card_id, isHandInput);
        }

        public int ue_key_wkq_choose1()
        {
            //查看会员的和储值卡的微卡券
            string ls_card_id = Bill.vip;
            bool isHandInput = false;
            return uf_wkq_choose(ls_card_id, isHandInput);
        }

        //会员选择微卡券
        public int uf_wkq_choose(string as_card_id,bool isHandInput,bool enPassword = false)
        {
            string       as_condition = string.Empty
                        , ls_cardid = string.Empty, ls_result = string.Empty, ls_xml = string.Empty, ls_select = string.Empty;
            string       ls_sql = string.Empty, ls_subject = string.Empty, ls_billno = string.Empty, ls_card_num = string.Empty,
                         ls_paytype = string.Empty;
            decimal       ld_total;
            List<g.xdic> pdic = null;

            // An empty card id returns 0 without any message.
            if (as_card_id==string.Empty) return 0;

            if (Bill.id <= 0)
            {
                uf_errorwait("平台支付消费必须录入商品!");
                return 0;
            }
            // Only ReturnGoods of 1 is allowed here; a return (-1) is refused.
            if (Bill.ReturnGoods != 1)
            {
                uf_errorwait("退货状态不允许使用微卡券功能!");
                return 0;
            }

            //商品判定
            if (uf_salesitems_verify() != 1)
            {
                uf_errorwait(Errmsg);
                return 0;
            }

            // Stores the connection in the shared zgcard field, which the coupon query below
            // relies on.
            zgcard = uf_server_connect("ServerConfig");

            ls_cardid = as_card_id ?? string.Empty;

            // The sort column orders rows: an exact card_id match comes first (-9999), then a
            // card_face match (-8888), then the customer's main card (-7777), with stored-value
            // cards last (9999). Only cards in a blank or normal state are listed, and an SV card
            // appears only as its own book card.
            ls_select = @"select
	vip_cards.card_id as card_id,
	vip_cards.card_face,
	vip_cards.card_face as code,
	ifnull(vip_customers.name,'') as name,
	vip_customers.id_card as id_card,
	vip_customers.homephone as homephone,
	vip_customers.mobile as mobile,
	'' as smallmobile,
	vip_cards.integral_all as integral_all,
	 (case when vip_cards.card_id='{0}' then -9999 
			when vip_cards.card_face='{0}' then -8888 
			when vip_customers.VIP_CARD=vip_cards.card_face then -7777 
			when vip_cards.vip_type='SV' then 9999 else 0 end) as sort,
	vip_cards.state,
	vip_cards.vip_type,
	(case when vip_cards.VALITIME is not null or  vip_cards.agent_type='WX' then 'YES' else 'NO' end) as valistate,
	vip_cards.card_type,
	vip_cards.card_money,
	ifnull(vip_cards.stopdate,'2199-12-31') as stopdate,
	vip_cards.organ,
	vip_cards.password
from vip_cards left join vip_customers on vip_customers.id = vip_cards.customer_id and ifnull(vip_customers.state,'')<>'禁用' and vip_customers.id<>'不记名' and vip_customers.id<>'自动新建'
 where  
	vip_cards.card_id<>vip_cards.customer_id   
	and  vip_cards.state in ('','正常','  ',' ') 
	and (vip_cards.vip_type<>'SV' or vip_cards.card_id=vip_cards.book_id)";

            as_condition = "vip_cards.card_id='{0}' or vip_cards.card_face='{0}' or '00000000000000000000000{0}' like concat('%000000',vip_cards.card_face) or vip_customers.mobile='{0}' or vip_customers.homephone='{0}' or vip_customers.id_card = '{0}' or vip_customers.workphone='{0}'";

            // Matches the input against card id, card face, mobile, home phone, id card or work
            // phone.
            as_condition = "vip_cards.card_id='{0}' or vip_cards.card_face='{0}' or vip_customers.mobile='{0}' or vip_customers.homephone='{0}' or vip_customers.id_card = '{0}' or vip_customers.workphone='{0}'";
            // With FACE_PadLeft, a card face also matches when the input is that face with leading
            // zeros, e.g. face 123 matches input 000000123.
            if (SYS.posetup.GetString("FACE_PadLeft") == "YES")
                as_condition += " or '00000000000000000000000{0}' like concat('%000000',vip_cards.card_face)";

            // The condition is filled and merged into the select first; the second Format then
            // fills the {0} left in the sort CASE.
            as_condition = string.Format(as_condition, uf_sql_escape(ls_cardid));

            ls_select = base_function.gf_format_where(ls_select, as_condition);

            ls_select = string.Format(ls_select, uf_sql_escape(ls_cardid));
            ls_select += " order by sort asc";

            Console.WriteLine("v1:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
            int ltimes = 0;
            // Runs at most twice. The cards are read locally; if none are found, the card is
            // synced from the server into the local tables and read again. A second empty read
            // ends with the invalid-card error.
            while (true)
            {
                pdic = this.sqlca.GetSQLJSon(ls_select);
                if (pdic.Count <= 0 && ltimes > 0)
                {
                    uf_errorwait("无效的会员卡!");
                    return 0;
                }
                Console.WriteLine("v2:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
                if (pdic.Count != 0)
                    break;

                if (ltimes >= 1)
                {
                    uf_errorwait("无效的会员卡!");
                    return 0;
                }

                System.Threading.AutoResetEvent signal1 = new AutoResetEvent(false);
                new System.Threading.Thread(delegate ()
                {
                    System.Threading.Thread.CurrentThread.IsBackground = true;
                    try
                    {
                        using (var zgcard = uf_server_connect("ServerConfig"))
                        {
                            //同步会员卡
                            g.xdic icdic = new g.xdic(new object[] { "PayType", "储值卡", "item", "cardlist", "card_id", ls_cardid });
                            // Asks the server for the card list of this id as a stored-value card
                            // query.
                            ls_result = zgcard.GetCardMoney(g.xjson.to_string(icdic));
                            icdic = g.xjson.to_object(ls_result) as g.xdic;
                            if (icdic != null)
                            {
                                // Server rows become replace statements for vip_cards and
                                // vip_customers. They run as one transaction on a cloned
                                // connection, and only when the text exceeds 10 characters.
                                ls_sql = icdic["vip_cards"].to_sql("vip_cards", "replace", "", "authcode", ";", 0);
                                ls_sql += icdic["vip_customers"].to_sql("vip_customers", "replace", "", "mobile1", ";", 0);
                                if (ls_sql.Length > 10)
                                    using (SQLDbConnection cdb = sqlca.Clone() as SQLDbConnection) { cdb.Open(); cdb.ExecuteSQLTransaction(ls_sql); }
                            }
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        if (signal1 != null)
                        {
                            try
                            {
                                signal1.Set();
                            }
                            catch
                            {
                            }
                        }
                    }
                }).Start();
                // The outcome of the wait is not checked; the loop re-reads the local tables
                // either way.
                signal1.WaitOne(6000);
                signal1.Close();
                signal1 = null;

                ltimes += 1;
            }


            // For hand input, only a row whose card_id equals the input exactly is kept; rows
            // matched by phone or card face are rejected.
            if (isHandInput)
            {
                //先按输入的赠送
                var mm_pdic = pdic.FindAll(delegate(g.xdic row)
                {
                    return row.GetString("card_id") == ls_cardid;
                });
                if (mm_pdic == null || mm_pdic.Count == 0)
                {
                    uf_errorwait("无效的会员卡!");
                    return 0;
                }
                pdic = new List<g.xdic>();
                pdic.Add(mm_pdic[0]);
            }

            // Otherwise the first row wins, which by the sort order is the exact card_id match if
            // there is one.
            g.xdic pppdic = pdic[0];
            ls_cardid = pppdic.GetString("card_id");
            if (ls_cardid == string.Empty) return 0;

            // The chosen card row itself becomes the coupon-list request, limited to the natures
            // given below.
            pppdic.SetItem("PayType", "微卡券列表");

            pppdic.SetItem("ReturnType", "json");

            pppdic.SetItem("nature", "'00','01','02'");     //只能查询非企业自营的微卡券列表

            ls_xml = g.xjson.to_string(pppdic);
            // Uses the zgcard field opened above, not the worker's connection.
            ls_result = zgcard.GetCardMoney(ls_xml);
            pppdic = g.xjson.to_object(ls_result) as g.xdic;

            // Counts as usable a coupon whose state is "1" and whose startdate to enddate range
            // includes today. The list only decides whether to continue; card_num and card_money
            // are read from the top level of the response.
            IEnumerable<object> gg = (pppdic["Result"] as object[])?.Where(row => (row as g.xdic).GetString("state") == "1" && (row as g.xdic).GetDateTime("startdate") <= DateTime.Today && (row as g.xdic).GetDateTime("enddate") >= DateTime.Today);
            if(gg == null || gg.Count()<=0)
            {
                uf_errornowait("暂无可用折扣券!");
                return 0;
            }

            // Bill number is yyMMdd, then the receipt, then minutes, seconds and hundredths of a
            // second.
            ls_billno = DateTime.Now.ToString("mmssff");
            ls_billno = DateTime.Now.ToString("yyMMdd") + Bill.receipt + ls_billno;

            ls_card_num = pppdic.GetString("card_num");
            ld_total = pppdic.GetDecimal("card_money");

            // The coupon number must be 10 to 22 characters long, inclusive.
            if (ls_card_num.Length < 10 || ls_card_num.Length > 22)
            {
                uf_errorwait("支付付款码不正确!");
                return 0;
            }

            //支付宝传入条码方式：条码支付
            //product_code ：必须传 “BARCODE_PAY_OFFLINE”
            //dynamic_id_type ：必须传 “bar_code”
            //dynamic_id ：必须传
            //out_trade_no: 必须传

            pppdic.SetItem("Func", "createandpay");
            pppdic.SetItem("product_code", "BARCODE_PAY_OFFLINE");
            pppdic.SetItem("dynamic_id_type", "bar_code");
            pppdic.SetItem("dynamic_id", ls_card_num);
            pppdic.SetItem("ScanPayNo", ls_card_num);

            pppdic.SetItem("card_num", ls_card_num);
            pppdic.SetItem("coupon", ls_card_num);
            pppdic.SetItem("subject", ls_subject);
            pppdic.SetItem("out_trade_no", ls_billno);
            pppdic.SetItem("Total", Bill.pay_total.ToString());
            pppdic.SetItem("total_fee", ld_total.ToString("0.00"));
            pppdic.SetItem("sum_pay", ld_total.ToString("0.00"));
            pppdic.SetItem("cur_pay", ld_total.ToString("0.00"));

            ls_paytype = "微卡券";

            pppdic.SetItem("PayType", ls_paytype);
            pppdic.SetItem("payment", ls_paytype);
            pppdic.SetItem("name", iw_parent.SYS.name);
            pppdic.SetItem("AppName", "Maxpos");
            pppdic.SetItem("organ", iw_parent.SYS.Organ);
            pppdic.SetItem("billid", ls_billno);
            pppdic.SetItem("posid", iw_parent.SYS.posid);
            pppdic.SetItem("receid", Bill.receid);
            pppdic.SetItem("receipt", Bill.receipt);
            pppdic.SetItem("card_id", ls_card_num);
            pppdic.SetItem("card_face", ls_card_num);
            pppdic.SetItem("returngoods", Bill.ReturnGoods.ToString());
            pppdic.SetItem("sum_pay", ld_total.ToString("0.00"));
            pppdic.SetItem("resume", "消费");
            pppdic.SetItem("state", "-1");
            // Sends the bill's pay_sum alongside the coupon amount in total_fee.
            pppdic["sum_sell"] = Bill.pay_sum;

            pppdic["debittype"] = "正禾软件";


            // Coupon tenders already on this bill are attached as salestender rows for the server.
            ls_sql = string.Format("select cardtype as card_type,cardtype as nature,sum_sell from salestender where id={0} and payment='微卡券'",Bill.id);
            pppdic["salestender"] = sqlca.GetSQLJSon(ls_sql);

            return uf_onlinepay(pppdic);


        }

        //清除线上支付
        public int ue_key_clearbalance()
        {            
            string pql = string.Empty;
            string xql = string.Empty;
            // With no open bill there is nothing to clear, and the key reports success.
            if (Bill.id == 0) return 1;

            if (Bill.id > 0 && Bill.receipt != string.Empty)
            {
                // An order for this receipt still at status 0 blocks clearing, unless it is a
                // credit card or e-wallet order.
                pql = string.Format("select 1 from vip_orders where receipt='{0}' and status=0 and paytype not in ('信用卡','电子钱包');", uf_sql_escape(Bill.receipt));
                if (sqlca.Exists(pql))
                {
                    uf_errorwait("前一笔提货卡消费未完成，不允许清除！");
                    return 0;
                }
            }

            // Describes the tenders to keep: card and platform payments not marked status -1,
            // wallet payments carrying a billid, credit cards with a card type or id, and campus
            // cards with a face.
            xql = @"  ((payment='提货卡' and ifnull(status,0)<>-1)
						or (payment='储值卡' and ifnull(status,0)<>-1)
						or (payment='信用卡' and (ifnull(cardtype,'')<>'' or ifnull(cardid,'')<>''))
                        or (payment='平台支付' and ifnull(status,0)<>-1)
						or (payment='积分' and ifnull(status,0)<>-1)
						or (payment='支付宝' and ifnull(billid,'')<>'')
						or (payment='微支付' and ifnull(billid,'')<>'')
						or (payment='翼支付' and ifnull(billid,'')<>'')
						or (payment='微卡券' and ifnull(billid,'')<>'')
						or (payment='正禾刷卡' and ifnull(billid,'')<>'')
						or (payment='银联云闪付' and ifnull(billid,'')<>'')
						or (payment='京东支付' and ifnull(billid,'')<>'')
						or (payment='数币' and ifnull(billid,'')<>'')
						or (payment='QQ钱包' and ifnull(billid,'')<>'')
						or (payment='QQ' and ifnull(billid,'')<>'')
						or (payment='抖音' and ifnull(billid,'')<>'')
						or (payment='校园卡' and ifnull(card_face,'')<>'')
						) ";

            // Deletes every other tender of the bill. For example, a cash row is removed while a
            // 微支付 row with a billid stays; the bill is then reloaded.
            pql = string.Format(@"delete from salestender where id={0} and not {1}; ",Bill.id,xql);
            sqlca.Execute(pql);
            uf_reload_billinfo(Bill.id);
            return 1;
        }

        public int ue_key_changeprice()
        {
            string str_t = string.Empty;
            string ls_code = string.Empty;
            string ls_Command = string.Empty;
            decimal agio;
            decimal price;
            decimal ld_pop_agio;
            int idx = Bill.lastrow;

            g.xdic cdic = null;

            // Needs an open bill with at least one entered line; Bill.lastrow is the line that
            // gets repriced.
            if (Bill.id <= 0 || Bill.lastrow <= 0)
            {
                uf_errornowait("未录入商品");
                return 0;
            }

            // Any bill state above 1 blocks repricing, and its name is shown to the cashier.
            if (Bill.state > 1)
            {
                string n_ = uf_get_staname(Bill.state);
                uf_errorwait("当前处于" + n_ + "状态,不允许进行此项操作");
                return 0;
            }

            if (!iCommand.IsNumber())
            {
                uf_errornowait("价格输入错误");
                return 0;
            }

            // The new price must be greater than 0 and no more than 9999999.
            decimal ld_amount = decimal.Parse(iCommand);
            if (ld_amount <= 0)
            {
                uf_errornowait("价格输入错误");
                return 0;
            }

            List<g.xdic> pdies;
            if (ld_amount > 9999999)
            {
                uf_errornowait("价格输入错误");
                return 0;
            }

            // For this corpid the line must be selected on screen; with no selection the key
            // returns 0.
            if (SYS.corpid == "502330")
            {
                //改价必须在前台选择商品行
                cdic = iw_parent?.GetCurrentItem();
                if (cdic == null)
                    return 0;
                if(cdic.GetInt32("line_no") != idx)
                {
                    if (!ls_Command.IsNumber())
                        return 0;

                    ld_amount = decimal.Parse(ls_Command);
                    idx = cdic.GetInt32("line_no");
                }
            }

            // Reads the current unit price, falling back to sum_sell / amount when price is null;
            // cancelled or deleted lines are not found.
            str_t = string.Format("select code,ifnull(price,sum_sell / amount) as price from salesitems where id={0} and line_no={1} and type not in ('作废','删除')", Bill.id, idx);
            pdies = sqlca.GetSQLJSon(str_t);
            if (pdies == null || pdies.Count <= 0)
            {
                uf_errornowait("数据读取失败!");
                return 0;
            }

            cdic = pdies[0];
            price = cdic.GetDecimal("price");
            ls_code = cdic.GetString("code");

            //把修改后的金额 除以原来的金额，得出差价比
            agio = price > 0 ? (ld_amount / price) * 100 : 100;

            //折的比例大于 促销比例的时候 拦截
            str_t = string.Format(@"select agio * 1.00 as agio from pop_info where pop_info.code='{0}' 
					and pop_info.bill_type='商品自主打折促销'
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
					and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.starttime<=date_format(now(),'%H:%i')
					and pop_info.endtime>=date_format(now(),'%H:%i')", uf_sql_escape(ls_code));

            // Reads the agio of an active self-discount promotion for this code at the current
            // date and time, or 0 when there is none.
            ld_pop_agio = sqlca.GetDecimal(str_t);
            if (ld_pop_agio > 0)
            {
                // A permission check is needed only when the cut goes below the promotion level,
                // e.g. promo 80 with ratio 75 needs it but ratio 85 does not; without a promotion
                // the check is always required.
                if (ld_pop_agio > agio)
                {
					if (!uf_checkpur("ue_key_changeprice"))
						return 0;
                }
            }
            else
            {
				if (!uf_checkpur("ue_key_changeprice"))
					return 0;
			}

            // 设置一口价: 修改后的总金额为约定的支付金额 除以数量;做了划线价的，说明修改后为实际售价，同时修改优惠类型为 单品销售
             str_t = string.Format(@"update salesitems set sum_sell = amount * {2}
						,price=(case when exists(select 1 from commodity where commodity.code=salesitems.code and commodity.nature='联营号' and commodity.price=0) then {2} else price end)
						,sell_price={2}
						,type=(case when {2}>0 then '单品销售' else type end)
						,selltype=31 where id={0} and line_no={1}"  , Bill.id, idx, iCommand );

            // The update sets sum_sell to amount times the new price and sell_price to the new
            // price, marks the line as a single-item sale with selltype 31, and changes price only
            // for joint-venture items whose catalogue price is 0.
            try
            {
                sqlca.ExecuteTransaction(str_t);
            }
            catch (Exception ex)
            {
                uf_errorwait(ex.Message);
                return 0;
            }

            uf_reload_billinfo();
            return 1;

        }


        public async Task<int> ue_key_customerid()
        {
            string ls_sql = string.Empty;
            g.xdic dic = new g.xdic();
            string ls_cardid = string.Empty;
            // This query is prepared here and used further down to detect a sale that already has
            // rule cuts or xj.
            ls_sql =string.Format("select 1 from sales where id={0} and (rulecut>0 or xj>0)", Bill.id );
            // dic refers to ParmInfo itself, so writing card_id below also changes ParmInfo.
            dic = ParmInfo;

            int li_line_no = 1;
            dic["card_id"] = dic["card_face"];

            var pdic = GetCustomeridList(dic);

            if (pdic == null || pdic.Count <= 0)
            {
                uf_errorwait("无效的会员卡!");
                return 0;
            }

            // With several matches, rows are numbered from 1 for the list dialog, and the chosen
            // row replaces dic; cancelling returns 0.
            if (pdic.Count > 1)
            {
                foreach (var item in pdic)
                {
                    item["line_no"] = li_line_no;
                    li_line_no++;
                }

                dic = await iw_parent.ShowDialog("Touch.Controls.w_customers_list", pdic) as g.xdic;
                if (dic == null )
                    return 0;
            }
            ls_cardid = dic.GetString("card_id");
            // Once at least half the bill is paid, the member is attached without refreshing
            // prices, e.g. pay_total 100 with paid 50. Failures in the log call are saved and do
            // not stop the flow.
            if (Bill.paid >= Bill.pay_total* 0.5m)
            {
                try
                {
                    uf_operator_log("会员卡:不刷新商品价格1");
                }
                catch(Exception ex)
                {
                    g.xerr.save_exception(ex);
                }
                return uf_customerid(false, ls_cardid);
            }

            // A sale with rule cuts or xj also keeps its current prices.
            if (sqlca.Exists(ls_sql))
            {
                try
                {
                    uf_operator_log("会员卡:不刷新商品价格2");
                }
                catch (Exception ex)
                {
                    g.xerr.save_exception(ex);
                }
                return uf_customerid(false, ls_cardid);
            }
            try
            {
                uf_operator_log("会员卡:刷新商品价格3");
            }
            catch (Exception ex)
            {
                g.xerr.save_exception(ex);
            }
            // Only a sale with neither condition has its item prices refreshed for the member.
            return uf_customerid(true, ls_cardid); 


        }

        public async Task<int> ue_key_debitcard()
        {
            // Pays from the stored-value card balance through uf_debitcard on the main connection,
            // in the 立即支付 mode.
            return await uf_debitcard(sqlca, "储值卡", "", "", null, "立即支付");
        }

        // 积分支付: the member card's points pay, as 储值卡 pays from its balance.
        public async Task<int> ue_key_integral_comm()
        {
            return await uf_debitcard(sqlca, "积分", "", "", null, "立即支付");
        }

        private static string uf_sql_escape(string value)
        {
            // Makes a value safe to place inside single quotes in MySQL text: null becomes empty,
            // backslashes are doubled and quotes are doubled, e.g. a\b'c becomes a\\b''c.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
