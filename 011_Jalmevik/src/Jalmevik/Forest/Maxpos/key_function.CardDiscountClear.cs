/*
 * Handles card and platform payment, member-card discount pricing, cashier authorisation and
 * voiding of the current sale, all working on the shared Bill record and the iCommand input.
 * uf_cardpay derives a payment amount from the Bill totals or from a typed amount and checks it
 * against what is still due. It then builds a request for the card server and checks the reply,
 * and every path ends by returning 0. uf_card_discount prices each bill line against active card
 * promotions and writes the totals back onto Bill. The uf_checkpur overloads resolve a cashier
 * from several credential formats and look up a function code in receiver_pur. uf_clear refuses to
 * void a bill that carries finished payments, and otherwise marks it voided before zeroing Bill's
 * totals.
 */
using Avalonia.Controls;
using Velvovio;
using Velvovio.Uni.Devices;
using Microsoft.Win32;
using SSPOS;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.Intrinsics.Arm;
using System.Text;
using Jalmevik.Ava;


namespace Jalmevik.Forest.Maxpos
{
    /// <summary>
    /// 售货功能函数。
    /// </summary>
    /// <remarks>
    /// 定义所有与售货相关的功能函数。
    /// </remarks>
    public partial class key_function
    {
        /// <summary>
        /// 平台支付。
        /// </summary>
        public int uf_cardpay(string sProvider, string as_payment)
        {
            decimal ll_payment = 0.00M;
            string
            ls_cardtype,
            cand_code = "",
            ls_Data = "",
            ls_backid = "",
            ls_free = "",
            las_cardid = "",
            ls_response = "";
            g.xdic
            dic = new g.xdic();
            string ls_out_trade_no = "";
            string ls_cur_ass = "";
            int ll_return;
            decimal ls_yfje, ls_card_money;
            // The six-digit random suffix is zero padded, so 4321 becomes 004321; with the yyMMdd
            // date and Bill.receipt in front it forms the number sent as both out_trade_no and
            // billid.
            ls_cur_ass = new Random().Next(999999).ToString().PadLeft(6, '0');
            ls_out_trade_no = DateTime.Now.ToString("yyMMdd") + Bill.receipt + ls_cur_ass;
            BaseConnection
            sqlcnn = null;
            IIIDialog id = null;

            // Bill.id is the key of the sale; zero or less means no line has been entered yet.
            if (Bill.id <= 0)
            {
                uf_errorwait("平台支付消费必须录入商品!");
                return 0;
            }

            if (uf_salesitems_verify() != 1)
            {
                uf_errorwait(Errmsg); return 0;
            }
            // A typed numeric amount in iCommand is used only when WX_ALLPAY is not YES; otherwise
            // the amount is derived from the bill totals below.
            if (iCommand != string.Empty && base_function.IsNumber(iCommand) && SYS.posetup["WX_ALLPAY"] != "YES")
            {

                // Adding .001 before rounding pushes exact halves upward instead of to the even
                // digit: 2.345 becomes 2.346 and rounds to 2.35, where plain Math.Round would give
                // 2.34.
                ll_payment = Math.Round(decimal.Parse(iCommand) + .001M, 2);
                // Any amount with a nonzero hundredths digit is refused: 12.30 equals its
                // one-decimal rounding and passes, while 12.35 rounds to 12.4 and is rejected.
                if (ll_payment != Math.Round(ll_payment, 1))
                {
                    uf_errorwait("不允许小于0.10元的金额!");
                    return 0;
                }
            }
            else
            {
                if (SYS.posetup["wpay_dotpay"] == "YES")
                {
                    if (Bill.paid == 0)
                    {
                        // The bill discount percent and the rebate are applied to the total before
                        // paid and rulecut are subtracted, so total 100, discount 90 and rebate 2
                        // with nothing paid or cut give 88.00. If that result equals pay_total
                        // while pay_total exceeds total, total is charged instead.
                        ll_payment = Math.Round(Math.Round(Bill.total * Bill.discount * .01M - Bill.rebate, 2) - Bill.paid - Bill.rulecut + .001M, 2);
                        if (ll_payment == Bill.pay_total && Bill.pay_total > Bill.total) ll_payment = Bill.total;
                    }
                    else
                    {
                        ll_payment = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + .001M, 2);

                        // With part of the bill already paid, the amount is total less paid and
                        // rulecut, rounded to cents.
                        ll_payment = Math.Round(Bill.total - Bill.paid - Bill.rulecut + .001M, 2);
                        if (Bill.pay_total > Bill.total) ll_payment = Math.Round(Bill.total - Bill.paid - Bill.rulecut + .001M, 2);
                    }
                }
                else
                {
                    if (Bill.paid == 0)
                    {
                        // On the first payment the amount due is rounded to 0.10; on later
                        // payments it is rounded to cents.
                        ll_payment = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + .001M, 1);
                    }
                    else
                    {
                        ll_payment = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + .001M, 2);
                    }
                }
            }
            // A payment is refused only when it exceeds all three ceilings, so the largest of the
            // one-decimal due amount, the exact due amount and the total-based due amount acts as
            // the limit.
            if (ll_payment > Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + .001M, 1)
                && ll_payment > Bill.pay_total - Bill.paid - Bill.rulecut + .001M
                && ll_payment > Bill.total - Bill.paid - Bill.rulecut + .001M)
            {
                uf_errorwait("付款金额大于可支付金额"); return 0;
            }
            if (ll_payment <= 0.00M)
            {
                uf_errorwait("支付金额必须大于零!"); return 0;
            }
            ls_cardtype = as_payment;
            // sProvider picks the route. The two remote swipe providers refuse refunds and
            // otherwise break to the final message, the two one-card providers are refused
            // outright, and any other provider goes to the card server.
            switch (sProvider)
            {
                case "异地刷卡":
                case "正禾刷卡":
                    if (Bill.ReturnGoods == -1)
                    {
                        uf_errorwait("暂不支持退款!");
                        return 0;
                    }
                    break;
                case "华西一卡通":
                case "千帆科技":
                    ls_cardtype = "一卡通";
                    uf_errorwait("暂不支持");
                    return 0;
                default:
                    dic["sourceid"] = ls_Data;
                    dic["card_id"] = las_cardid;
                    dic["card_face"] = ls_backid;
                    dic["PayType"] = ls_cardtype;

                    dic.SetItem("Func", "createandpay");
                    dic.SetItem("product_code", "BARCODE_PAY_OFFLINE");
                    dic.SetItem("dynamic_id_type", "bar_code");
                    dic.SetItem("dynamic_id", ls_backid);
                    dic.SetItem("ScanPayNo", ls_backid);
                    dic.SetItem("subject", ls_free);
                    dic.SetItem("out_trade_no", ls_out_trade_no);
                    // Total carries the whole bill's pay_total, while total_fee, sum_pay and
                    // cur_pay carry this payment formatted to two decimals; resume labels the
                    // request as a return or a sale from Bill.ReturnGoods.
                    dic.SetItem("Total", Bill.pay_total.ToString());//订单金额(为以后退款使用)
                    dic.SetItem("total_fee", ll_payment.ToString("0.00"));//订单金额(为以后退款使用)
                    dic.SetItem("sum_pay", ll_payment.ToString("0.00"));//参加优惠金额(为以后退款使用)
                    dic.SetItem("cur_pay", ll_payment.ToString("0.00"));//实收款金额(为以后退款使用)
                    dic.SetItem("PayType", ls_cardtype);
                    dic.SetItem("debittype", sProvider);
                    dic.SetItem("payment", ls_cardtype);
                    dic.SetItem("name", iw_parent.SYS.name);
                    dic.SetItem("AppName", "Maxpos");
                    dic.SetItem("organ", iw_parent.SYS.Organ);
                    dic.SetItem("billid", ls_out_trade_no);
                    dic.SetItem("posid", iw_parent.SYS.posid);
                    dic.SetItem("receid", Bill.receid);
                    dic.SetItem("receipt", Bill.receipt);
                    dic.SetItem("card_id", ls_backid);
                    dic.SetItem("card_face", ls_backid);
                    dic.SetItem("returngoods", Bill.ReturnGoods.ToString());
                    dic.SetItem("sum_pay", ll_payment.ToString("0.00"));
                    dic.SetItem("resume", Bill.ReturnGoods == -1 ? "退货" : "消费");
                    dic.SetItem("state", "-1");

                    try
                    {
                        // A connection is created only when none is held; a failure to connect is
                        // shown to the cashier and ends the payment.
                        sqlcnn = sqlcnn == null ? (BaseConnection)uf_server_connect("ServerConfig") : sqlcnn;
                    }
                    catch (Exception e)
                    {
                        uf_errorwait(e.Message); return 0;
                    }
                    // The request goes to GetCardMoney as one JSON string, and the reply comes
                    // back as JSON text.
                    ls_response = sqlcnn.GetCardMoney(g.xjson.to_string(dic));
                    g.xdic dic_return = null;
                    try
                    {
                        // A reply that is not valid JSON ends the payment with 0 and no message.
                        dic_return = g.xjson.to_object(ls_response) as g.xdic;
                    }
                    catch { return 0; }

                    // The server signals rejection through retcode FAIL or ORDER_FAIL, and its
                    // message is shown as it is.
                    if (dic_return.GetString("retcode") == "FAIL" || dic_return.GetString("retcode") == "ORDER_FAIL")
                    {
                        uf_errorwait(dic_return.GetString("message"));
                        return 0;
                    }
                    // The check digit is compared only when the server returns one.
                    if (dic_return.GetString("LRC") != string.Empty && dic_return.GetString("LRC") != dic.GetString("LRC"))
                    {
                        uf_errorwait("卡校验位不正确!");
                        return 0;
                    }
                    // Card face mismatch is checked only when a face was sent, and never for the
                    // two one-card providers named here.
                    if (dic.GetString("card_face") != string.Empty
                        && dic_return.GetString("card_face") != dic.GetString("card_face") && !",华西一卡通,千帆科技,".Contains("," + sProvider + ","))
                    {
                        uf_errorwait("卡面号与录入卡不匹配!");
                        return 0;
                    }
                    // The reply is reshaped for the payment record: no prepaid or rebate part,
                    // this payment as cur_pay and the return flag. card_face stands in for card_id
                    // when the server gave no card_id.
                    dic_return["card_pre"] = 0;
                    dic_return["cur_pre"] = 0;
                    dic_return["cur_pay"] = ll_payment;
                    dic_return["returngoods"] = Bill.ReturnGoods;
                    dic_return["card_id"] = dic_return.GetString("card_id") == string.Empty ? dic_return["card_face"] : dic_return["card_id"];
                    dic.SetItem("debittype", dic_return.GetString("debittype"));
                    dic.SetItem("card_money", dic_return.GetDecimal("card_money"));

                    // The card read is written to the operator log before the method stops.
                    uf_operator_log("读卡" + ls_backid + ",返回card_id:" + dic_return.GetString("card_id") + ",card_face:" + dic_return.GetString("card_face"), "");
                    uf_errorwait("暂不支持");
                    return 0;
            }
            uf_errorwait("暂不支持");
            return 0;
        }

        /// <summary>
        /// 会员卡优惠审核
        /// </summary>
		public List<g.xdic> uf_card_discount(SQLDbConnection sqlcnn = null)
        {
            string ls_sql = string.Empty;
            decimal ldec_cxje = 0;
            List<g.xdic> ldic = null;
            SQLDbConnection sqlca1 = sqlcnn;
            // When the caller passes no connection, a clone of sqlca is opened and used for the
            // query.
            if (sqlca1 == null)
            {
                sqlca1 = this.sqlca.Clone() as SQLDbConnection;
                sqlca1.Open();
            }
            // With no bill there are no discount lines, and null is returned.
            if (Bill.id <= 0) return null;
            // For each live bill line (not selltype 7, not voided or deleted), the subquery picks
            // one card promotion that is active today and matches the bill's vip_type; an empty
            // vip_type on the promotion matches every member. Product promotions rank before
            // category ones, and longer category codes before shorter. skje is the line's card
            // price: amount times spec_price when a special price is set, otherwise sum_sell times
            // an agio of at least 50 and under 100, and null for selltype 2 and up.
            ls_sql = string.Format(
                @"
	SELECT 
		(select 
				(case when salesitems.selltype>=2 then null
					  when pop_info.type='商品折扣' and pop_info.spec_price>0 then round(salesitems.amount * pop_info.spec_price,2)
					  when pop_info.type='商品折扣' and pop_info.agio>=50 and pop_info.agio<100 then round(salesitems.sum_sell * pop_info.agio * 0.01,2)
					  when pop_info.type='类别折扣' and pop_info.agio>=50 and pop_info.agio<100 then round(salesitems.sum_sell * pop_info.agio * 0.01,2)
				end)
			from pop_info 
			where pop_info.bill_type='刷卡优惠促销' and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
				and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
				and (pop_info.vip_type='' or (pop_info.vip_type like '%,{1},%' and '{1}'<>'') or pop_info.vip_type='{1}')
				and ((pop_info.type='商品折扣' and pop_info.code=salesitems.code) or (pop_info.type='类别折扣' and commodity.sort like concat(pop_info.code,'%')))
				and salesitems.selltype<=(case when pop_info.spfw='正价商品' then 1 else 9999 end)
			order by (case when pop_info.type='商品折扣' then 0 else 1 end),length(pop_info.code) desc limit 1) AS skje,
	salesitems.*
FROM salesitems,commodity
WHERE salesitems.id={0}
	AND commodity.CODE=salesitems.code
	and salesitems.selltype<>7
	and salesitems.type not in ('{2}','删除')", Bill.id, Bill.vip_type, "作废");
            // Lines with no matching promotion come back with a null skje and are dropped here.
            ldic = sqlca1.GetSQLJSon(ls_sql)
                .FindAll((row) => row["skje"] != null && row.GetDecimal("skje") >= 0);
            // skyh on each row is its saving, sum_sell minus the card price.
            foreach (g.xdic row in ldic)
                row["skyh"] = row.GetDecimal("sum_sell") - (row.GetDecimal("skje") >= 0 ? row.GetDecimal("skje") : 0);
            // Savings are summed and rounded to 0.10 with the .001 nudge.
            ldec_cxje = ldic.Sum(row => row.GetDecimal("skje") >= 0 ? row.GetDecimal("sum_sell") - row.GetDecimal("skje") : 0);
            ldec_cxje = Math.Round(ldec_cxje + .001M, 1);
            // Bill.skyh gets the total saving, Bill.cxje the full price of the discounted lines
            // and Bill.skje their card price; lines of 50 and 30 at agio 80 give card prices 40
            // and 24, so skyh is 16, cxje 80 and skje 64.
            Bill.skyh = ldec_cxje;
            Bill.cxje = ldic.Sum(row => row.GetDecimal("skje") >= 0 ? row.GetDecimal("sum_sell") : 0);
            Bill.skje = ldic.Sum(row => row.GetDecimal("sum_sell")) - ldec_cxje;
            return ldic;
        }

        //权限验证	
		public bool uf_checkpur(string as_func)
        {
            // Checks the logged-in cashier through the receid overload.
            return uf_checkpur(SYS.receid, as_func);
        }
        /// <summary>
        /// 施授权人
        /// </summary>
        public bool uf_checkpur(SQLDbConnection sc, g.xdic dic, string as_func = "")
        {
            // Resolves the authorising cashier from dic and checks that they hold as_func, or B2
            // when as_func is empty; any failure throws ServerWarningException, and success
            // returns true.
            string
            ls_symd5,
            ls_sql;
            int li_pos;
            g.xdic lx = null;
            List<g.xdic> ldic = null;
            // The credential string comes from operatorinfo, else from txtInfo, else from code
            // when txtInfo is absent or null.
            ls_symd5 = dic.GetString("operatorinfo");
            if (!dic.ContainsKey("operatorinfo") && dic.ContainsKey("txtInfo"))
            {
                ls_symd5 = dic.GetString("txtInfo");
            }
            if (!dic.ContainsKey("operatorinfo") && (!dic.ContainsKey("txtInfo") || dic["txtInfo"] == null))
            {
                ls_symd5 = dic.GetString("code");
            }
            // A value prefixed with base64 is decoded and then read as JSON below.
            if (ls_symd5.ToLower().StartsWith("base64"))
            {
                ls_symd5 = ls_symd5.Substring(6);
                ls_symd5 = g.xapi.base64_decode(ls_symd5);
            }
            else
            {
                if (ls_symd5.StartsWith("{"))
                {
                    //do nothing
                }
                else if (ls_symd5.IndexOf(":") > 0)
                {
                    // In the receid:password form the first colon splits the two parts; a colon at
                    // position 0 is not taken as a separator.
                    li_pos = ls_symd5.IndexOf(":");
                    lx = new g.xdic("receid", ls_symd5.Substring(0, li_pos), "password", ls_symd5.Substring(li_pos + 1));
                }
                else if (ls_symd5.IndexOf("A") > 0)
                {
                    // Otherwise the first A after the first character splits receid from password,
                    // so 1001Aabc gives receid 1001 and password abc.
                    li_pos = ls_symd5.IndexOf("A");
                    lx = new g.xdic("receid", ls_symd5.Substring(0, li_pos), "password", ls_symd5.Substring(li_pos + 1));
                }
                else if (dic != null)
                {
                    // When none of those formats apply, the incoming dictionary itself is used,
                    // with its code as receid.
                    lx = dic;
                    lx["receid"] = dic["code"];
                }
            }
            try
            {
                // JSON is tried only when no format above produced a dictionary; text that fails
                // to parse leaves an empty one.
                lx = lx ?? g.xjson.to_object(ls_symd5) as g.xdic;
            }
            catch { }
            if (lx == null) lx = new g.xdic();
            // The short keys r and p are accepted for receid and password.
            if (!lx.ContainsKey("receid") && lx.ContainsKey("r")) lx["receid"] = lx["r"];
            if (!lx.ContainsKey("password") && lx.ContainsKey("p")) lx["password"] = lx["p"];

            // When SsposOperator is set, the receid must appear in it as a substring.
            if (SYS.SsposOperator != string.Empty && SYS.SsposOperator.IndexOf(lx.GetString("receid")) < 0) throw new Jalmevik.ServerWarningException("该收银员不能进行本项操作1!");
            // Credentials containing a single quote are refused before they are placed in SQL.
            if (lx.GetString("receid").IndexOf("'") >= 0 || lx.GetString("password").IndexOf("'") >= 0)
                throw new Jalmevik.ServerWarningException("该收银员不能进行本项操作2!");
            // Backslashes are doubled so that they reach the database literally.
            ls_sql = string.Format("select * from receiver where code='{0}' and password='{1}'", lx.GetString("receid").Replace("\\", "\\\\"), lx.GetString("password").Replace("\\", "\\\\"));
            ldic = sc.GetSQLJSon(ls_sql);
            if (ldic == null || ldic.Count <= 0)
            {
                // The second lookup treats the raw credential string as code and password written
                // together.
                ls_sql = string.Format("select * from receiver where concat(code,password)='{0}'", ls_symd5.Replace("\\", "\\\\").Replace("'", "''"));
                ldic = sc.GetSQLJSon(ls_sql);
            }
            if (ldic == null || ldic.Count <= 0)
                throw new Jalmevik.ServerWarningException("无效的授权用户!");
            // The code from the matched receiver row replaces the entered receid.
            lx["receid"] = ldic.FirstOrDefault().GetString("code");
            // pur_grade is a comma-wrapped list, so the function is matched with commas on both
            // sides; an empty as_func checks B2.
            ls_sql = string.Format("select 1 from receiver_pur where code='{0}' and pur_grade like '%,{1},%'", lx.GetString("receid").Replace("\\", "\\\\").Replace("'", "''"), (as_func == string.Empty ? "B2" : as_func).Replace("\\", "\\\\").Replace("'", "''"));
            if (!sc.Exists(ls_sql)) throw new Jalmevik.ServerWarningException("该收银员不能进行本项操作4!");
            return true;
        }

        /// <summary>
        /// Returns true whether or not as_func appears in SYS.Pur_grade.
        /// </summary>
        public bool uf_checkpur(string as_receid, string as_func)
        {
            if (as_receid == SYS.receid)
            {
                if (SYS.Pur_grade.IndexOf("," + as_func + ",") >= 0) return true;
            }
            return true;
        }
        /// <summary>
        /// 作废并清除当前单据
        /// </summary>
        public virtual object uf_clear(SQLDbConnection sqlcnn, g.xdic dic)
        {
            // Refuses to void a bill that has finished card, platform, points or wallet payments,
            // completed member orders or a till top-up, and otherwise marks it voided; Bill's id
            // and totals are reset in both cases.
            string ls_sql = string.Empty, ls_receipt = string.Empty;
            decimal ldec_skje = 0;
            string ls_receipt_temp = string.Empty;
            ls_receipt_temp = ForestJson.GetItem(dic, "receipt");
            // A sales row whose id matches the receipt in dic and whose suspend is 8 (the value
            // this method writes) or 9 skips the checks, and only the in-memory reset below runs.
            ls_sql = string.Format("select 1 from sales where id='{0}' and suspend in (8,9)", (ls_receipt_temp ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''"));
            if (!sqlcnn.Exists(ls_sql))
            {
                //判断如果存在未完成的支付,则不允许清除
                ls_sql = string.Format(
                @"select payment from salestender 
				where id={0} 
				and ((payment='提货卡' and ifnull(billid,'')<>'待结帐' and status<>-1)
						or (payment='储值卡' and ifnull(billid,'')<>'待结帐' and status<>-1)
						or (payment='信用卡' and (ifnull(cardtype,'')<>'' or ifnull(cardid,'')<>''))
						or (payment='平台支付' and ifnull(billid,'')<>'待结帐')
						or (payment='积分' and ifnull(billid,'')<>'待结帐')
						or (payment='支付宝' and ifnull(billid,'')<>'')
						or (payment='微支付' and ifnull(billid,'')<>'')
						or (payment='翼支付' and ifnull(billid,'')<>'')
				) limit 1", Bill.id);
                // The query returns the first blocking payment type, and its name goes into the
                // error. Card and platform tenders count when not still pending, credit card
                // tenders when they hold card data, and wallet tenders when they have a billid.
                ls_receipt = sqlcnn.GetString(ls_sql);
                if (ls_receipt != string.Empty) throw new Exception("存在" + ls_receipt + "消费,不允许清除!");
                //判断如果存在储值卡支付并没有结帐，则不允许清除
                if (Bill.id > 0 && Bill.receipt != string.Empty)
                {
                    // A member order for this receipt still at status 1 blocks the void.
                    ls_sql = string.Format("select 1 from vip_orders where receipt='{0}' and status in (1)", Bill.receipt);
                    if (sqlcnn.Exists(ls_sql)) throw new Exception("当前状态不允许清除!");
                }
                //判断如果会员卡激活，则不允许清除
                ls_sql = string.Format("select cardid from sales where id={0} and roomid in('会员充值','会员办卡')", Bill.id.ToString());
                // For member top-up or card-issue sales, the card id is checked against
                // vip_orders, and a completed order blocks the void.
                ls_receipt = sqlcnn.GetString(ls_sql);
                if (ls_receipt != string.Empty)
                {
                    ls_sql = string.Format("select 1 from vip_orders where billid='{0}' and status=1", ls_receipt);
                    if (sqlcnn.Exists(ls_sql)) throw new Exception("会员充值已完成,不允许清除!");
                }
                //判断如果收银续款则不允许清除
                ls_sql = string.Format("select 1 from salesitems where id={0} and code='{1}'", Bill.id.ToString(), "收银续款");
                if (sqlcnn.Exists(ls_sql)) throw new Exception("收银续款不允许清除!");
                // uf_gettotal supplies the totals SQL for a voided bill. The statements appended
                // here mark the waste log, except authorisation entries, and set Suspend 8 on both
                // sales and sales_bak.
                ls_sql = uf_gettotal(sqlcnn, ref ldec_skje, "作废");
                ls_sql = ls_sql + string.Format(
                @"update sell_waste_day set type='{1}' where receipt='{0}' and type<>'授权操作';
						update sales set Suspend = 8 where id={2};update sales_bak set Suspend = 8 where id={2};"
                , (Bill.receipt), "作废", Bill.id);
                try
                {
                    // All statements run as one transaction; a failure is saved through xerr and
                    // rethrown before Bill is touched.
                    sqlcnn.ExecuteTransaction(ls_sql);
                }
                catch (Exception e)
                {
                    g.xerr.save_exception(e);
                    throw e;
                }
            }
            // Only id, paid and the three totals are zeroed; other Bill fields keep their values.
            Bill.id = 0;
            Bill.paid = 0;
            Bill.pay_total = 0;
            Bill.pay_sum = 0;
            Bill.total = 0;
            return null;
        }
		/// <summary>
		/// Exports the current bill, optionally overriding card_id with the given card number, and
		/// returns 1 whichever way the lookup ends.
		/// </summary>
		public int uf_customerid(bool ab_refresh = false,string sssss="")
        {
            
            g.xdic dic = Bill.ExportJson();
            if (sssss != string.Empty) dic["card_id"] = sssss;
            return uf_customerid(dic, null,ab_refresh) == null ? 1 : 1;
        }
    }
}
