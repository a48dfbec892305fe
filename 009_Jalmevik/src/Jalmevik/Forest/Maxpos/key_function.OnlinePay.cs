/*
 * Runs third-party online payments, queues operator log writes in the background, and splits a
 * payment amount across a customer's stored-value cards into salestender rows. uf_onlinepay either
 * reloads an existing vip_orders row by bill id, or validates the caller's data, may check a
 * coupon, inserts a vip_orders row with state -1 and attaches the bill's sale lines. It then sends
 * the JSON to hc.OnlinePay and maps the returned trade status to 1, 0 or -1. The uf_pay overloads
 * allocate ld_sum_pay over card rows in order, and uf_payment stores those rows in salestender and
 * then recomputes Bill.paid and Bill.tender from the table. All of them share the instance state
 * Bill, SYS, sqlca and Errmsg.
 */
using g;
using g.ado;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Jalmevik.Forest.Maxpos
{
    /// <summary>
    /// 处理ew_pos程序中调用到的全局函数和事件
    /// 整合到一起 方便以后统一修改 撤销的动作须注意undo_complete状态
    /// </summary>
    public partial class key_function
    {
        /// <summary>
        /// 线上支付
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public int uf_onlinepay(xdic js, string as_billid = "")
        {
            // Passes a null connection so the other overload opens one itself.
            return uf_onlinepay(null, js, as_billid);
        }
        /// <summary>
        /// Returns 1 when paid and -1 when the trade failed or closed. It returns 0 both while a
        /// payment is still waiting and on every validation or storage failure, so the return value
        /// alone does not tell these cases apart; the message shown by uf_errorwait does.
        /// </summary>
        public int uf_onlinepay(IForestConnection hc, xdic js, string as_billid = "")
        {
            string ls_cardid = string.Empty;
            string ls_cardtype = string.Empty;
            string ls_sql = string.Empty;
            string json = string.Empty;
            string ls_temp = string.Empty;
            string ls_amt = "0.00";
            decimal ldec_sum_pay = 0.00M;
            string ls_payment = string.Empty;
            int li_temp = 0;
            int li_ret = 0;
            xdic rsdic = new xdic();
            string ls_trade_status = "", payrs = "", ThirdTradeNo = "", OutTradeNo = "";
            List<xdic> ls;
            bool M = false;
            string payno = "";
            // Null inputs become an empty id and an empty dictionary, so the string comparison
            // below and the GetString calls on js can run.
            as_billid = as_billid ?? string.Empty;
            js = js ?? new xdic();
            try
            {

                // A connection is opened only when the caller passed none, and the server is
                // chosen by the payment name in js. If the connect call throws, its message is
                // shown and 0 is returned.
                hc = hc ?? uf_server_connect("ServerConfig", js.GetString("payment"));
            }
            catch (Exception ex)
            {
                uf_errorwait(ex.Message);
                hc?.Close();
                return 0;
            }
            // A non-empty bill id resumes an order already stored in vip_orders: the stored row
            // replaces js entirely, and the insert path below is skipped.
            if (as_billid != string.Empty)
            {
                ls_sql = string.Format("select * from vip_orders where billid='{0}'", uf_sql_escape(as_billid));
                ls = sqlca.GetSQLJSon(ls_sql);
                if (!(ls.Count > 0))
                {
                    uf_errorwait("未能正确查找订单信息");
                    return 0;
                }
                js = ls[0];
                // The stored card_face is copied under ScanPayNo, dynamic_id and barcode, so the
                // scanned code is present under each of these keys in the request.
                js["ScanPayNo"] = js["card_face"];
                js["ScanPayNo"] = js["card_face"];
                js["dynamic_id"] = js["card_face"];
                js["barcode"] = js["card_face"];
                ls_payment = ForestJson.GetItem(js, "payment");
                ls_amt = ForestJson.GetItem(js, "sum_pay");
                // orderDate is rebuilt from the stored busdate as 14 digits (year down to
                // seconds), so the request carries the time the order was first written.
                js["orderDate"] = js.GetDateTime("busdate").ToString("yyyyMMddHHmmss");
                // Guards decimal.Parse: a non-numeric sum_pay returns 0 with a message instead of
                // throwing.
                if (!base_function.IsNumber(ls_amt))
                {
                    uf_errorwait("无效的付金额金额!");
                    return 0;
                }
                ldec_sum_pay = decimal.Parse(ls_amt);
                // The resume path serializes here and goes straight to the OnlinePay call.
                json = xjson.to_string(js);

            }
            else
            {
                // The new-payment path reads its fields from the caller's js, and card_id also
                // serves as card_face (ls_cardtype).
                ls_payment = ForestJson.GetItem(js, "payment");
                ls_amt = ForestJson.GetItem(js, "sum_pay");
                ls_cardid = ForestJson.GetItem(js, "card_id");
                as_billid = ForestJson.GetItem(js, "billid");
                ls_cardtype = ls_cardid;
                if (!base_function.IsNumber(ls_amt))
                {
                    uf_errorwait("无效的付金额金额!");
                    return 0;
                }
                ldec_sum_pay = decimal.Parse(ls_amt);
                //微卡券核销
                if (js.GetString("payment") == "微卡券" && js.GetString("debittype") == "正禾软件")
                {
                    js["card_num"] = js["ScanPayNo"];
                    js["coupon"] = js["ScanPayNo"];
                    // The coupon checks run only if an active receive-coupon promotion rule with a
                    // non-empty ttype has an enddate of today or later. Otherwise the coupon goes
                    // on as an ordinary online order.
                    ls_sql = "select 1 from salefq_info where bill_type='促销送券规则设置' and enddate>=date_format(now(),'%Y-%m-%d') and type='收券规则' and state='正常' and ttype<>''";
                    if (sqlca.Exists(ls_sql))
                    {
                        // Each of these stops the payment with 0 after closing hc: an unparsable
                        // reply, a ReturnCode other than "true" (case-insensitive), a missing data
                        // object, or a face value of zero or less.
                        payrs = hc.GetCardMoney(xjson.to_string(js));
                        xdic payrsdata = xjson.to_object(payrs) as xdic;
                        if (payrsdata == null)
                        {
                            uf_errorwait(hc.ErrorMessage == null ? "获取卡券信息失败!" : hc.ErrorMessage);
                            hc?.Close();
                            return 0;
                        }
                        if (payrsdata.GetString("ReturnCode").ToLower() != "true")
                        {
                            uf_errorwait(payrsdata.GetString("errmsg") != string.Empty ? payrsdata.GetString("errmsg") : zgcard.ErrorMessage);
                            hc?.Close();
                            return 0;
                        }
                        xdic dt = payrsdata["data"] as xdic;
                        if (dt == null)
                        {
                            uf_errorwait(string.IsNullOrEmpty(hc.ErrorMessage) ? "获取卡券信息失败!" : hc.ErrorMessage);
                            hc?.Close();
                            return 0;
                        }
                        if (dt.GetDecimal("card_money") <= 0)
                        {
                            uf_errorwait("券面额异常,请联系技术支持!");
                            hc?.Close();
                            return 0;
                        }
                        // Minimum spend check. For example, a sum_sell of 100 against a
                        // Bill.pay_total of 80 shows "购买100.00元商品,才使用本券!" and aborts.
                        if (dt.GetDecimal("sum_sell") > Bill.pay_total)
                        {
                            string savehc = string.Format("购买{0}元商品,才使用本券!", dt.GetDecimal("sum_sell").ToString("0.00"));
                            uf_errorwait(savehc);
                            hc?.Close();
                            return 0;
                        }
                        // The coupon's card_type is kept in ThirdTradeNo and passed to uf_cardyq
                        // to find the matching rules for the current bill.
                        ThirdTradeNo = dt.GetString("card_type");
                        if ((dt.GetString("nature") == "折扣券" || dt.GetString("nature") == "抵用券") || dt.GetString("nature") == "代金券")
                        {
                            List<xdic> newcardkey = uf_cardyq(sqlca, Bill, ThirdTradeNo);
                            // With no matching rule, only 折扣券 is rejected; 抵用券 and 代金券 go on to
                            // the normal order path.
                            if (newcardkey == null || newcardkey.Count <= 0)
                            {
                                if (dt.GetString("nature") == "折扣券")
                                {
                                    uf_errorwait("当前卡券不满足核销条件!");
                                    hc?.Close();
                                    return 0;
                                }
                            }
                            else
                            {
                                // At least one rule's rec_money must cover the face value.
                                // Example: card_money 10 and all rules at rec_money 5 leave ls2
                                // empty.
                                List<xdic> ls2 = newcardkey.FindAll(delegate (xdic row)
                                {
                                    return row.GetDecimal("rec_money") >= dt.GetDecimal("card_money");
                                });
                                if (ls2 == null || ls2.Count <= 0)
                                {
                                    // To build the message, it takes the rule with the lowest
                                    // sum_sell among those whose money_pre covers the face value,
                                    // or else the first rule. Example: money 50 and money_pre 10
                                    // give "购买50.00元指定商品,才使用10.00元折扣券!".
                                    xdic tempcard = newcardkey.FindAll(delegate (xdic row)
                                    {
                                        return row.GetDecimal("money_pre") >= dt.GetDecimal("card_money");
                                    }).OrderBy(row => row.GetDecimal("sum_sell")).FirstOrDefault();
                                    if (tempcard == null) tempcard = newcardkey.FirstOrDefault();
                                    OutTradeNo = string.Format("购买{0}元指定商品,才使用{1}元折扣券!", tempcard.GetDecimal("money").ToString("0.00"), tempcard.GetDecimal("money_pre").ToString("0.00"));
                                    uf_errorwait(OutTradeNo);
                                    hc?.Close();
                                    return 0;
                                }

                            }
                        }

                        else if (dt.GetString("nature") == "打折券")
                        {
                            // 打折券 is checked for status, start date and end date against today,
                            // then handed to uf_wkqzk, whose result is returned directly. This
                            // path writes no vip_orders row and makes no online pay call.
                            if (dt.GetString("wkq_state") != "正常")
                            {
                                uf_errorwait("卡券状态(" + dt.GetString("wkq_state") + "),不允许进行本项操作!");
                                return 0;
                            }
                            if (dt.GetDateTime("startdate") > DateTime.Today)
                            {
                                uf_errorwait("卡券未到使用日期");
                                return 0;
                            }
                            // An end date before today, or before the start date, counts as
                            // expired.
                            if (dt.GetDateTime("enddate") < DateTime.Today || dt.GetDateTime("enddate") < dt.GetDateTime("startdate"))
                            {
                                uf_errorwait("卡券已过期!");
                                return 0;
                            }
                            return uf_wkqzk(dt);
                        }

                    }
                }
                // An existing row with this billid is treated as a duplicate order number and
                // aborts the payment (the else branch below). Only a new id gets inserted.
                ls_sql = string.Format("select 1 from vip_orders where billid='{0}'", uf_sql_escape(as_billid));
                M = sqlca.Exists(ls_sql);

                if (!M)
                {
                    // The new row is stamped with the local time and state -1, meaning started. A
                    // resume given by the caller is kept; otherwise it is 消费, or 退货 when
                    // Bill.ReturnGoods is -1.
                    DateTime busdate = DateTime.Now;
                    js["busdate"] = busdate.ToString("yyyy-MM-dd HH:mm:ss");
                    js["paytype"] = ls_payment;
                    js["billid"] = as_billid;
                    js["organ"] = iw_parent.SYS.Organ;
                    js["ShopName"] = iw_parent.SYS.posetup["ShopName"];

                    js["depart"] = ls_temp;
                    js["posid"] = iw_parent.SYS.posid;
                    js["receid"] = Bill.receid;
                    js["receipt"] = Bill.receipt;
                    js["payment"] = ls_payment;
                    js["card_id"] = ls_cardid;
                    js["card_face"] = ls_cardtype;
                    js["sum_pay"] = ldec_sum_pay;
                    js["state"] = -1; //已开始
                    js["resume"] = js["resume"] ?? (Bill.ReturnGoods != -1 ? "消费" : "退货");
                    js["orderDate"] = busdate.ToString("yyyyMMddHHmmss");///给一个默认值
                    // The insert takes the listed columns from js, and debittype comes from the
                    // caller's data.
                    ls_sql = ForestJson.to_sql(js, "vip_orders", "", "busdate,paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume", "", ";");
                    sqlca.ExecuteTransaction(ls_sql);
                    // The row is queried again to confirm the insert landed, because the result of
                    // ExecuteTransaction is not checked.
                    ls_sql = string.Format("select 1 from vip_orders where billid='{0}'", uf_sql_escape(as_billid));
                    M = sqlca.Exists(ls_sql);
                    if (!M)
                    {
                        uf_errorwait("POS数据写入vip_orders失败!");
                        hc?.Close();
                        return 0;
                    }
                }
                else
                {
                    uf_errorwait("订单号生成重复,请重试!");
                    hc?.Close();
                    return 0;
                }
                // orderDate is replaced by the busdate as stored, formatted by date_format to 14
                // digits, so the service sees the database's value. An empty result is treated as
                // a failed write.
                ls_sql = string.Format("select date_format(busdate,'%Y%m%d%H%i%s') from vip_orders where billid='{0}'", uf_sql_escape(as_billid));
                js["orderDate"] = sqlca.GetString(ls_sql);
                if (ForestJson.GetItem(js, "orderDate") == string.Empty)
                {
                    uf_errorwait("POS数据写入vip_orders失败!");
                    hc?.Close();
                    return 0;
                }
                // Collects the current bill's sale lines, grouped by barcode and name. A missing
                // name falls back to the barcode, and %, = and & in names become full-width
                // characters. Lines whose amounts net to zero are left out. Because of the join,
                // only items with a commodity row appear.
                ls_sql = string.Format(@"select salesitems.barcode,
						(case when ifnull(commodity.name,'')='' then salesitems.barcode else replace(replace(replace(commodity.name,'%','％'),'=','＝'),'&','＆') end) as name,
						sum(salesitems.amount) as amount,
						sum(salesitems.sum_sell) as sum_sell 
					from salesitems,commodity 
					where salesitems.id={0} and commodity.code=salesitems.code
					group by salesitems.barcode,commodity.name
					having sum(salesitems.amount)<>0", Bill.id);
                ls = sqlca.GetSQLJSon(ls_sql);
                js["salesitems"] = ls;
                json = xjson.to_string(js);
            }
                // The finally clears the info box even when OnlinePay or reply parsing throws.
                // There is no catch, so such an exception reaches the caller.
                try
                {
                    u_infobox.setinfo("正在支付,请等待......");
                    payno = hc.OnlinePay(json);
                    rsdic = xjson.to_object(payno) as xdic;
                    // ToUpper makes the status match case-insensitive, and Errmsg keeps the
                    // service's message for the caller.
                    ls_trade_status = rsdic.GetString("trade_status").ToUpper();
                    Errmsg = rsdic.GetString("message");
                    // 1 means paid, 0 means still waiting or unknown status, -1 means failed,
                    // closed or pending; an empty or unparsable reply leaves rsdic null and throws
                    // here.
                    switch (ls_trade_status)
                    {

                        case "WAIT_BUYER_PAY":
                            li_temp = 0;
                            break;  //开始支付 交易创建处于待付款
                        case "TRADE_PENDING": li_temp = -1; break; //待确认（交易状态冲突自动以客户端为主）
                        case "TRADE_SUCCESS":
                        case "TRADE_FINISHED": li_temp = 1; break; //支付完成
                        case "TRADE_CLOSED": li_temp = -1; break; //交易关闭
                        case "ORDER_FAIL":
                        case "FAIL": li_temp = -1; break; //交易失败
                        default: li_temp = 0; break;
                    }
                }
                finally
                {
                    u_infobox.setinfo("");
                }
            // Both paths call the payment service and li_temp holds the mapped status.
            li_ret = li_temp;
            return li_ret;
        }

        /// <summary>
        /// Builds an operator_log insert from the listed fields of rs and passes it on as type
        /// "sql", so it runs as given.
        /// </summary>
        public int uf_operator_log(xdic rs)
        {
            string ls_sql = string.Empty;
            ls_sql = ForestJson.to_sql(rs, "operator_log", "", "corpid,id,line_no,oprtime,posid,oprcode,oprname,txtinfo,cmd,cmdname,oprinfo", "", ";");
            return uf_operator_log(ls_sql, "sql");
        }
        /// <summary>
        /// as_type selects the statement: "sell_waste_day" inserts the same row into sell_waste_day
        /// and sell_waste_bak, "sql" runs as_info unchanged, and any other value builds an
        /// operator_log row. It returns 1 whatever happens, because the write runs on a background
        /// thread, and nothing is written when iw_parent is null.
        /// </summary>
        public int uf_operator_log(string as_info, string as_type = "")
        {
            string ls_logstr = string.Empty;
            string ls_sql = string.Empty;
            StringBuilder sb = new StringBuilder();
            xdic row = new xdic();
            // The unaltered text is kept here because the "sql" case must run it without the
            // replacements below.
            string ls_unknown = as_info;
            int li_index = 0;
            // Single quotes become # and backslashes become |, so the text can sit inside a quoted
            // SQL literal.
            as_info = as_info.Replace("'", "#").Replace("\\", "|");
            if (iw_parent != null)
            {
                switch (as_type)
                {
                    case "sell_waste_day":
                        ls_logstr = "insert into sell_waste_day(corpid,selldate,posid,receipt,receid,type,payment,kd,selltime)\r\n" +
                            "    values('{0}', now(), '{1}', '{2}', '{3}', '{4}', '', uuid(),now()); ";
                        // The receipt is left empty when there is no current bill (Bill.id of 0 or
                        // less).
                        object[] args = new object[] { SYS.corpid, SYS.posid, Bill.id > 0 ? Bill.receipt : string.Empty, SYS.receid, as_info };
                        ls_sql = string.Format(ls_logstr, args);
                        sb.Append(ls_sql);
                        // The second statement is the same insert with its table name swapped, and
                        // both go in one batch.
                        ls_sql = ls_sql.Replace("sell_waste_day", "sell_waste_bak");
                        sb.Append(ls_sql);
                        ls_logstr = sb.ToString();
                        break;
                    case "sql":
                        ls_logstr = ls_unknown;
                        break;
                    default:
                        row["corpid"] = iw_parent.SYS.corpid;
                        row["id"] = Bill.id;
                        row["line_no"] = Bill.lastrow;
                        row["posid"] = iw_parent.SYS.posid;
                        row["oprcode"] = iw_parent.SYS.receid;
                        row["oprname"] = iw_parent.SYS.name;
                        row["txtinfo"] = iCommand.Replace("'", "#").Replace(@"\", "#");
                        row["cmd"] = CurrentProcessName;
                        row["cmdname"] = "";
                        row["oprinfo"] = as_info;
                        ls_logstr = ForestJson.to_sql(row, "operator_log", "", "corpid,id,line_no,posid,oprcode,oprname,txtinfo,cmd,cmdname,oprinfo", "", ";");
                        break;
                }
                // _scc is a cloned connection shared by all log threads. It is opened on first use
                // and kept for later calls; if cloning or opening fails, the exception is saved
                // and this log entry is dropped.
                Thread tt = new Thread(() =>
                {
                    if (_scc == null)
                    {
                        try
                        {
                            _scc = sqlca.Clone() as SQLDbConnection;
                            _scc.Open();
                        }
                        catch (Exception ex)
                        {
                            xerr.save_exception(ex); return;
                        }
                    }
                    // Locking on the shared connection makes concurrent log threads write one at a
                    // time.
                    lock (_scc)
                    {
                        // Traced: li_index goes 1 to 9, so there are at most nine attempts. After
                        // failures 1 to 7 it waits 2 seconds. Failures 8 and 9 each dump the SQL
                        // to a file and save the exception, and a success stops the loop.
                        while (li_index <= 8)
                        {
                            li_index++;
                            try
                            {
                                _scc?.ExecuteTransaction(ls_logstr);
                                break;
                            }
                            catch (Exception ex)
                            {
                                if (li_index >= 8)
                                {
                                    try
                                    {
                                        // The tick count in the name keeps dump files from
                                        // overwriting each other, and a failed dump is ignored.
                                        System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + @"\logs\errsql_" + DateTime.Now.Ticks.ToString() + ".sql", ls_logstr);
                                    }
                                    catch { }
                                    xerr.save_exception(ex);
                                }
                                else { Thread.Sleep(2000); }
                            }
                        }
                    }
                });
                // As a background thread it does not keep the process alive, so a write still
                // pending at exit is lost.
                tt.IsBackground = true;
                tt.Start();
            }
            return 1;
        }
        /// <summary>
        /// Splits ld_sum_pay over the customer's cards and returns one dictionary of selected
        /// fields per card used. It returns null when there is no current bill or no sale lines,
        /// and also when the cards cannot cover the amount, in which case Errmsg is set. Without
        /// vip_bags, dic itself is the single card with nature 00; an array or a List is accepted,
        /// and anything else throws.
        /// </summary>
        public List<xdic> uf_pay(xdic dic, decimal ld_sum_pay)
        {

            decimal ldec_card_money, ldec_sum_pay, ldec_temp, ldec_tender;
            int li_return_goods;
            string as_card_id, as_card_face, ls_card_type;
            List<xdic> vip_bags = null;
            List<xdic> backowner = new List<xdic>();
            ldec_sum_pay = 0m;

            if (!(Bill.id > 0)) return null;
            if (Bill.lastrow < 1) return null;
            if (dic["vip_bags"] == null)
            {
                vip_bags = new List<xdic>();
                dic["nature"] = "00";
                vip_bags.Add(dic);
            }
            else if (dic["vip_bags"] is object[])
            {
                vip_bags = new List<xdic>();
                foreach (var item in dic["vip_bags"] as object[])
                {
                    vip_bags.Add(item as xdic);
                }
            }
            else if (dic["vip_bags"] is List<xdic>)
            {
                vip_bags = dic["vip_bags"] as List<xdic>;
            }
            else
            {
                throw new Exception("数据转换出现错误!");
            }
            as_card_id = ForestJson.GetItem(dic, "card_id");
            as_card_face = ForestJson.GetItem(dic, "card_face");
            li_return_goods = dic.GetInt32("ReturnGoods");
            // ReturnGoods must be 1 for a sale or -1 for a return.
            if (li_return_goods != 1 && li_return_goods != -1) throw new Exception("ReturnGoods无效!");
            ldec_tender = Bill.paid;
            // Cards of nature 09 are kept only if today lies between startdate and losedate, both
            // inclusive.
            var ldapList = vip_bags.FindAll(row =>
            {
                return row.GetString("nature") != "09" || (row.GetString("nature") == "09" && row.GetDateTime("startdate") <= DateTime.Today && row.GetDateTime("losedate") >= DateTime.Today);
            });
            foreach (var item in ldapList)
            {

                ldec_card_money = item.GetDecimal("card_money");
                ls_card_type = ForestJson.GetItem(item, "nature");
                // On a return, the first card takes the whole amount as nature 00, and the break
                // below ends the loop.
                if (li_return_goods == -1)
                {
                    ls_card_type = "00";
                    ldec_temp = ld_sum_pay;
                    ld_sum_pay = 0;
                }
                else
                {
                    // On a sale, cards with no balance are skipped and each card takes the smaller
                    // of its balance and the amount left. Example: 150 due with cards of 100 and
                    // 80 gives 100 then 50, leaving 0.
                    if (ldec_card_money <= 0) continue;
                    if (ldec_card_money >= ld_sum_pay)
                    {
                        ldec_temp = ld_sum_pay;
                        ld_sum_pay = 0;
                    }
                    else
                    {
                        ldec_temp = ldec_card_money;
                        ld_sum_pay = ld_sum_pay - ldec_card_money;
                    }
                }
                item["region"] = ls_card_type;
                item["nature"] = ls_card_type;
                item["card_all"] = dic["card_all"];
                item["cur_pay"] = ldec_temp;
                item["sum_pay"] = ldec_temp;
                item["returngoods"] = Bill.ReturnGoods;
                ldec_tender += ldec_temp;
                // GetColumn copies just the listed fields into a new dictionary, which becomes the
                // returned row.
                xdic dic1 = ForestJson.GetColumn(item, "payment,card_id,card_face,cardtype,receid,nature,region,acceptid,sum_pay,cur_pay,integral_pay,returngoods");
                backowner.Add(dic1);
                if (ld_sum_pay == 0) break;
            }

            // Any amount left over means the cards could not cover the payment.
            if (ld_sum_pay != 0)
            {
                Errmsg = "卡余额不足以完成本次支付!";
                return null;
            }
            else
                return backowner;
        }

        /// <summary>
        /// Builds salestender-shaped rows for 提货卡 without writing them, and all rows share one
        /// billid with status -1. Cards with nature 05 or no balance are skipped. There is no
        /// coverage check, so a short balance gives rows whose sum_sell totals less than
        /// ld_sum_pay.
        /// </summary>
        public List<xdic> uf_pay(IEnumerable vip_bags, decimal ld_sum_pay)
        {

            List<xdic> backowner = new List<xdic>();
            decimal ldec_temp, ldec_sum_pay;
            string ls_sql, _id;
            ldec_sum_pay = 0;
            if (!(Bill.id > 0)) return null;

            ls_sql = string.Format("select max(line_no) from salestender where id={0}", Bill.id);
            // ldec_sum_pay serves here as the line counter, continuing from the bill's highest
            // stored line_no. A value of zero or less starts it at 0.
            ldec_sum_pay = sqlca.GetDecimal(ls_sql);
            // The billid is a timestamp down to milliseconds (yyyyMMddHHmmssfff) followed by the
            // receipt.
            _id = DateTime.Now.ToString("yyyyMMddHHmmssfff") + Bill.receipt;
            if (ldec_sum_pay <= 0) ldec_sum_pay = 0;
            foreach (xdic item in vip_bags)
            {
                if (ld_sum_pay <= 0) break;
                if (item.GetDecimal("card_money") <= 0) continue;
                if (item.GetString("nature") == "05") continue;
                ldec_sum_pay++;
                if (item.GetDecimal("card_money") >= ld_sum_pay)
                {
                    ldec_temp = ld_sum_pay;
                    ld_sum_pay = 0;
                }
                else
                {
                    ldec_temp = item.GetDecimal("card_money");
                    ld_sum_pay = ld_sum_pay - ldec_temp;
                }
                xdic ls_sql1 = new xdic();
                ls_sql1["id"] = Bill.id;
                ls_sql1["line_no"] = ldec_sum_pay;
                ls_sql1["selldate"] = DateTime.Now;
                ls_sql1["payment"] = "提货卡";
                ls_sql1["sum_sell"] = ldec_temp;
                ls_sql1["sum_price"] = 0;
                ls_sql1["cardtype"] = item["nature"];
                ls_sql1["cardid"] = "";
                ls_sql1["card_face"] = "";
                ls_sql1["acceptid"] = "";
                ls_sql1["card_money"] = 0;
                ls_sql1["organ"] = SYS.Organ;
                ls_sql1["billid"] = _id;
                ls_sql1["status"] = -1;
                backowner.Add(ls_sql1);
            }
            return backowner;
        }


        /// <summary>
        /// Returns a List of salestender rows on success, or the boxed int 0 on failure, so callers
        /// test the result with as. For an xdic, the cards come from vip_bags or from dic itself,
        /// and ReturnGoods from dic; for any other IEnumerable, ReturnGoods comes from Bill.
        /// </summary>
        public object uf_pay(SQLDbConnection sqlcnn, string as_payment, object obj1, decimal ld_sum_pay, string as_organ_code, string as_billid)
        {
            decimal ldec_card_money, ldec_temp, ldec_sum_pay;
            int li_select = 0, li_return_goods = 1;
            string ls_card_type, ls_card_id, ls_card_face, ls_sql;
            IEnumerable vip_bags = null;
            xdic dic = null;
            StringBuilder sb = new StringBuilder();
            xdic rows = new xdic();
            List<xdic> backdata = new List<xdic>();
            if (!(Bill.id > 0)) return 0;
            if (Bill.lastrow < 1) return 0;
            if (obj1 is xdic)
            {
                dic = obj1 as xdic;
                if (dic["vip_bags"] == null)
                {
                    dic["nature"] = "00";
                    vip_bags = new object[] { dic };
                }
                else if (dic["vip_bags"] is IEnumerable)
                {
                    vip_bags = dic["vip_bags"] as IEnumerable;
                }
                else
                {
                    throw new Exception("数据转换出现错误!");
                }
                li_return_goods = dic.GetInt32("ReturnGoods");
            }
            else if (obj1 is IEnumerable)
            {
                vip_bags = obj1 as IEnumerable;
                if (vip_bags == null) throw new Exception("数据转换出现错误!");
                li_return_goods = Bill.ReturnGoods;
            }

            ldec_sum_pay = Bill.paid;
            if (li_return_goods != 1 && li_return_goods != -1) throw new Exception("ReturnGoods无效!");
            // Line numbers continue after the bill's highest stored line_no, or start after 0 when
            // it has none.
            ls_sql = string.Format("select ifnull(max(line_no),0) from salestender where id={0}", Bill.id);
            li_select = sqlcnn.GetInt32(ls_sql);
            ls_sql = string.Empty;
            if (dic == null) dic = new xdic();
            foreach (xdic item in vip_bags)
            {
                if (ld_sum_pay <= 0) break;
                // Cards of nature 09 whose losedate is before today are skipped.
                if ((item.GetString("nature") == "09" && item.GetDateTime("losedate") < DateTime.Today))
                {
                    continue;
                }
                ldec_card_money = item.GetDecimal("card_money");
                // Cards without a balance are skipped only on a sale; on a return they still take
                // part.
                if (ldec_card_money <= 0 && li_return_goods == 1) continue;
                ls_card_id = ForestJson.GetItem(item, "card_id");
                ls_card_face = ForestJson.GetItem(item, "card_face");

                li_select++;
                // On a return with an empty nature, this card takes the whole remaining amount as
                // type 00.
                if (li_return_goods == -1 && item.GetString("nature") == string.Empty) //oupos 全退核销的时候 
                {
                    ls_card_type = "00";
                    ldec_temp = ld_sum_pay;
                    ld_sum_pay = 0;

                }
                else
                {
                    ls_card_type = ForestJson.GetItem(item, "nature");
                    // The comparison is scaled by the direction. On a return, ld_sum_pay is
                    // positive here, so any non-negative balance passes. Example: returning 30 to
                    // a card holding 5 checks 5 >= -30 and assigns all 30.
                    if (ldec_card_money >= ld_sum_pay * li_return_goods)
                    {
                        ldec_temp = ld_sum_pay;
                        ld_sum_pay = 0;
                    }
                    else
                    {
                        ldec_temp = ldec_card_money;
                        ld_sum_pay = ld_sum_pay - ldec_card_money;
                    }
                }
                // When dic carries card_all, that total is the recorded card_money. Type 0xx2 with
                // cashstore uses cashstore instead, types other than 00, 01 and 02 fall back to
                // the card's own balance, and 00, 01 and 02 keep card_all.
                if (dic.ContainsKey("card_all"))
                {
                    ldec_card_money = dic.GetDecimal("card_all");
                    if (ls_card_type == "0xx2" && dic.ContainsKey("cashstore"))
                    {
                        ldec_card_money = dic.GetDecimal("cashstore");
                    }
                    else if (ls_card_type == "00" || ls_card_type == "01" || ls_card_type == "02")
                    {
                        ls_sql = string.Format("update vip_cards set card_money={1} where card_id='{0}';", uf_sql_escape(ls_card_id), ldec_card_money);
                        sb.AppendLine(ls_sql);
                    }
                    else
                    {

                        ldec_card_money = item.GetDecimal("card_money");
                    }


                }
                rows = new xdic();
                rows["id"] = Bill.id;
                rows["line_no"] = li_select;
                rows["selldate"] = DateTime.Now;
                rows["payment"] = as_payment;
                rows["sum_sell"] = ldec_temp;
                rows["sum_price"] = 0;
                rows["cardtype"] = ls_card_type;
                rows["cardid"] = ls_card_id;
                rows["card_face"] = ls_card_face;
                rows["acceptid"] = item.GetString("acceptid");
                rows["card_money"] = ldec_card_money;
                rows["organ"] = as_organ_code;
                // The billid "待结帐" marks a pending payment: each row gets its own id
                // (yyMMddHHmmssfff, the receipt and a two-digit line number) and status -1.
                // Otherwise every row takes the caller's billid and status 0.
                rows["billid"] = as_billid == "待结帐" ? DateTime.Now.ToString("yyMMddHHmmssfff") + Bill.receipt + li_select.ToString().PadLeft(2, '0') : as_billid;
                rows["status"] = as_billid == "待结帐" ? -1 : 0;
                rows["ReturnGoods"] = Bill.ReturnGoods;
                rows["book_id"] = item["book_id"];
                rows["paid"] = ldec_temp;
                rows["nature"] = ls_card_type;
                rows["posid"] = SYS.posid;
                rows["receipt"] = Bill.receipt;
                rows["book_id"] = item["book_id"];
                // 提货卡 and 积分 need a card id, so the whole allocation fails with 0 midway.
                if ((as_payment == "提货卡" || as_payment == "积分") && ls_card_id == string.Empty)
                {
                    uf_errorwait(as_payment + "支付卡号不能为空!");
                    return 0;
                }
                ls_sql = ForestJson.to_sql(rows, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,acceptid,card_money,organ,billid,status");
                sb.AppendLine(ls_sql);
                // cur_money is the balance after this tender. Example: a sale of 30 from 100 gives
                // 70, and a return of 30 gives 100 - 30 × -1 = 130.
                rows["cur_money"] = ldec_card_money - ldec_temp * li_return_goods;
                ldec_sum_pay = ldec_sum_pay + ldec_temp;
                backdata.Add(rows);
            }

            // Any amount left over aborts with a message, and no rows are returned.
            if (ld_sum_pay != 0)
            {
                uf_errorwait("卡余额不足以完成本次支付!");
                return 0;
            }
            else return backdata;
        }

        /// <summary>
        /// 支付
        /// </summary>
        /// <param name="as_payment">付款方式</param>
        /// <param name="dic">传入的数据</param>
        /// <param name="ld_sum_pay">支付金额</param>
        /// <param name="as_organ_code">机构</param>
        /// <param name="as_billid">支付号</param>
        /// <returns></returns>
        public int uf_payment(string as_payment, xdic dic, decimal ld_sum_pay, string as_organ_code, string as_billid)
        {
            // Uses the instance's default connection sqlca.
            return uf_payment(sqlca, as_payment, dic, ld_sum_pay, as_organ_code, as_billid);
        }
        /// <summary>
        /// The billid "json" means obj1 is already a List of rows to insert, and "json" with a null
        /// obj1 only refreshes the bill totals. For any other billid, uf_pay builds the rows. It
        /// returns 0 on a database error and 1 after the totals are refreshed.
        /// </summary>
        public int uf_payment(SQLDbConnection sqlcnn, string as_payment, object obj1, decimal ld_sum_pay, string as_organ_code, string as_billid)
        {
            string ls_sql = string.Empty;
            StringBuilder sb = new StringBuilder();
            decimal ldec_temp;
            List<xdic> list = null;

            if (!(as_billid == "json" && obj1 == null))
            {
                if (as_billid == "json")
                {
                    list = obj1 as List<xdic>;
                }
                else
                {
                    list = uf_pay(sqlcnn, as_payment, obj1, ld_sum_pay, as_organ_code, as_billid) as List<xdic>;
                }
                // A failed or empty allocation throws here. A 0 from uf_pay becomes null through
                // as, so the caller sees an exception after uf_pay's own message.
                if (list == null) throw new Exception("数据转换出现错误!");
                if (list.Count <= 0) throw new Exception("数据转换出现错误!");
                ls_sql = ForestJson.to_sql(list, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,acceptid,card_money,organ,billid,status");
                sb.AppendLine(ls_sql);
                try
                {
                    sqlcnn.ExecuteTransaction(sb.ToString());
                }
                catch (Exception ex)
                {
                    uf_errorwait(ex.Message);
                    return 0;
                }
            }
            ls_sql = string.Format("select * from salestender where id={0}", Bill.id);
            list = sqlcnn.GetSQLJSon(ls_sql);
            // Bill.paid is recomputed as the sum of sum_sell over all of the bill's tender rows,
            // not added to, so repeated calls stay consistent.
            Bill.paid = list.Sum(row => row.GetDecimal("sum_sell"));
            string storelist = "";
            ldec_temp = uf_get_tender(Bill.id, ref storelist);
            Bill.tender = ldec_temp;
            // State 4 is set only after the tender rows are stored and both totals have been
            // refreshed.
            Bill.state = 4;
            return 1;
        }

        /// <summary>
        /// 支付
        /// </summary>
        /// <param name="as_payment">付款方式</param>
        /// <param name="ad_pay">支付金额</param>
        /// <param name="as_cardid">账号</param>
        /// <param name="as_cardtype">账号种类</param>
        /// <param name="as_cardface">明码</param>
        /// <param name="as_organ_code">机构</param>
        /// <returns></returns>
        public int uf_payment(string as_payment, decimal ad_pay, string as_cardid, string as_cardtype, string as_cardface, string as_organ_code)
        {
            // Forwards with an empty billid, status 0 and a sum_price of zero.
            return uf_payment(as_payment, ad_pay, as_cardid, as_cardtype, as_cardface, as_organ_code, "", 0, 0.00M);
        }

        /// <summary>
        /// 支付
        /// </summary>
        /// <param name="as_payment">付款方式</param>
        /// <param name="ad_pay">支付金额</param>
        /// <param name="as_cardid">账号</param>
        /// <param name="as_cardtype">账号种类</param>
        /// <param name="as_cardface">明码</param>
        /// <param name="as_organ_code">机构</param>
        /// <param name="as_billid">支付编号</param>
        /// <param name="ai_status">扣卡时状态</param>
        /// <param name="ad_sum_price">积分时状态</param>
        /// <returns></returns>
        public int uf_payment(string as_payment, decimal ad_pay, string as_cardid, string as_cardtype, string as_cardface, string as_organ_code, string as_billid, int ai_status = 0, decimal ad_sum_price = 0.00M, decimal ad_card_money = 0.00M)
        {
            // Forwards to the overload that takes a connection, using sqlca and adding an empty
            // final argument.
            return uf_payment(sqlca, as_payment, ad_pay, as_cardid, as_cardtype, as_cardface, as_organ_code, as_billid, ai_status, ad_sum_price, ad_card_money, "");
        }

        /// <summary>
        /// Doubles backslashes and single quotes so a value can sit inside a '...' literal, and
        /// null becomes empty. Example: a'b becomes a''b.
        /// </summary>
        private static string uf_sql_escape(string as_value)
        {
            return (as_value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
