/*
 * Takes payment from stored-value or pickup cards against the current sale, builds recharge SQL,
 * polls recharge results and starts coupon payment, all on the partial key_function class.
 * uf_debitcard either works out the amount from Bill totals, writes a vip_orders row and sends it
 * through the zgcard connection, or, given an existing bill id, reloads that order and only asks
 * for its result. On success, each returned deduction row becomes a tender line through
 * uf_payment. The code shares the Bill object, SYS settings, sqlca and the zgcard connection
 * field. GetSupplyResult reads recharge replies using the same status codes.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velvovio;
using Velvovio.Devices;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TTS;
using forest_parent = Forest.Core.base_parent;
using g = Forest.Core;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        #region debitcard 提货卡
        //储值卡或提货卡 扣款
        public int uf_debitcard(SQLDbConnection sqlcnn, string as_cardtype = "储值卡", string as_billid = "", string as_money_type = "", g.xdic js = null, string Procfs = "")
        {
            string ls_card_id = string.Empty;
            string ls_sql = string.Empty;
            string ls_res = string.Empty;
            // The default order id is the current time to the millisecond followed by the receipt
            // number. It keys every vip_orders update below and is replaced by as_billid when an
            // existing order is resumed.
            string ls_billid = DateTime.Now.ToString("yyyyMMddHHmmssfff") + Bill.receipt;
            decimal ld_money; ld_money = 0;
            decimal ld_pay = 0;
            string ls_cardid_bak = string.Empty;
            int li_rc = 0;
            decimal ld_balance = 0.00m;
            decimal ld_cur_pay = 0.00m;
            string ls_card_no = string.Empty;
            string ls_card_face = string.Empty;
            string ls_card_nature = string.Empty;
            string ls_vip_type = string.Empty;
            string ls_lrc = string.Empty;
            string ls_pay = string.Empty;
            string ls_payment = "";
            bool isexit = false;
            string ls_stat = string.Empty;
            string ls_debitcard = "jalmevik";
            string ls_result = string.Empty;
            var xff = new g.xdic();
            string ls_nature = "01";
            string ls_nextdate = string.Empty;
            string ls_stop_date = string.Empty;
            string ls_depart = string.Empty;
            decimal sum_sell; sum_sell = 0;
            decimal sum_cxje; sum_cxje = 0;
            decimal sum_skyh; sum_skyh = 0;
            decimal ld_sum_jhyh = 0;
            string ls_money = string.Empty;
            string als_parm = string.Empty;
            List<g.xdic> Parmlist = null;
            decimal ld_maxtake = -1;
            decimal td_fz = 5;
            decimal integral_point; integral_point = 0;
            object[] objs = null, obs = null;
            List<g.xdic> gifts = new List<g.xdic>();
            StringBuilder psb = new StringBuilder();
            List<g.xdic> gs = null;

            // Null arguments are turned into their defaults so the later comparisons with
            // string.Empty behave.
            if (as_cardtype == null) as_cardtype = "储值卡";
            if (as_billid == null) as_billid = string.Empty;

            // A bill id of zero or less means no items have been entered yet.
            if (Bill.id <= 0) { uf_errorwait("提货卡消费必须录入商品!"); return 0; }

            // Payment is refused when the sale contains any of these item codes or when roomid
            // marks a member recharge or card-issue sale.
            ls_sql = string.Format("select 1 from salesitems where id={0} and code in ('26666666','28888888','29999999','27777777')", Bill.id);
            if (Bill.roomid == "会员充值" || Bill.roomid == "会员办卡" || sqlca.Exists(ls_sql))
            { uf_errorwait("当前状态不允许使用提货卡付款!"); return 0; }

            // The amount is worked out only for a new payment; a resumed order takes its amount
            // from the stored row.
            if (as_billid == string.Empty)
            {
                //优惠模式
                if (js == null) js = new g.xdic();

                // With no numeric command typed, the amount defaults to what is still owed.
                if (iCommand == string.Empty || !base_function.IsNumber(iCommand))
                {
                    if (SYS.posetup["vipcard_dotpay"] == "YES")
                    {
                        if (Bill.paid == 0)
                        {
                            // Applies the discount percentage and rebate on the first payment. For
                            // example, total 100, discount 95, rebate 2 and nothing paid gives
                            // 100*95*0.01-2 = 93, then 93.001, which rounds to 93.00.
                            ld_pay = Math.Round(Math.Round(Bill.total * Bill.discount * 0.01m - Bill.rebate, 2) - Bill.paid - Bill.rulecut + 0.001m, 2);
                            // When the discounted figure equals pay_total and pay_total is above
                            // total, the amount is capped at total.
                            if (ld_pay == Bill.pay_total && Bill.pay_total > Bill.total) { ld_pay = Bill.total; }
                        }
                        else
                        {
                            ld_pay = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 2);
                        }
                    }
                    else
                    {
                        if (Bill.paid == 0)
                        {
                            // The first payment rounds to one decimal, and the 0.001 nudge pushes
                            // midpoints up past Math.Round's default round-to-even. For example,
                            // 57.25 becomes 57.251, which rounds to 57.3 instead of 57.2.
                            ld_pay = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 1);
                        }
                        else
                        {
                            ld_pay = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 2);
                        }
                    }

                }
                else
                {
                    // A typed amount is taken as given, rounded to cents with the same nudge.
                    ld_pay = Math.Round(decimal.Parse(iCommand) + 0.001m, 2);

                }

                // The amount is rejected only when it exceeds all three bounds at once: the
                // one-decimal remainder, the unrounded remainder and the remainder based on total.
                if (ld_pay > Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 1) && ld_pay > (Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m) && ld_pay > Bill.total - Bill.paid - Bill.rulecut + 0.001m)
                {
                    uf_errorwait("付款金额大于可支付金额"); return 0;
                }

                // sum_skyh briefly holds the sum of tenders already recorded; if that already
                // covers pay_total, no further card payment is allowed.
                ls_sql = string.Format("select sum(sum_sell) from salestender where id={0}", Bill.id);
                sum_skyh = sqlcnn.GetDecimal(ls_sql);
                if (sum_skyh >= Bill.pay_total)
                {
                    uf_errorwait("付款金额大于可支付金额"); return 0;
                }
                // Zero and negative amounts are refused only after the upper-bound checks.
                if (ld_pay <= 0) { uf_errorwait("支付金额必须大于零!"); return 0; }

                sum_sell = Bill.pay_total - Bill.rulecut;
                sum_cxje = Bill.cxje;
                // Bill.skyh is read after uf_card_discount(null) has run, so sum_skyh reflects
                // whatever that call leaves on the bill.
                var ddd = uf_card_discount(null);
                sum_skyh = Bill.skyh;
                Bill.skyh = sum_skyh;
            }


            //传送支付
            try
            {
                ls_debitcard = "jalmevik";
                // Both branches connect with "ServerConfig". Only the card type "提货卡xxx" switches
                // the debit type and names the payment 提货卡; every other type is recorded as 储值卡.
                if (as_cardtype == "提货卡xxx")
                {
                    zgcard = uf_server_connect("ServerConfig");
                    ls_debitcard = "wusoft";

                    ls_payment = "提货卡";
                }
                else
                {
                    zgcard = uf_server_connect("ServerConfig");

                    ls_payment = "储值卡";
                }

                // Resume path: exactly one stored vip_orders row must match. It replaces js, and
                // control jumps to redo, skipping order creation and OnlinePay.
                if (as_billid != string.Empty)
                {
                    ls_billid = as_billid;

                    ls_sql = string.Format("select busdate,PayType,'0' as  tradeType,'Maxpos' as AppName,billid,organ,posid,receid,receipt,payment,card_id,card_face,sum_pay from vip_orders where billid='{0}'", uf_sql_escape(as_billid));
                    var bs = sqlcnn.GetSQLJSon(ls_sql);
                    if (bs.Count != 1)
                    {
                        uf_errorwait("提取订单信息失败!");
                        return 0;
                    }
                    js = bs[0];
                    goto redo;
                }
            }
            catch (Exception ex)
            {
                // A connection or lookup failure goes to do_error, which closes zgcard.
                uf_errorwait(ex.Message);
                goto do_error;
            }

            // Builds the confirmation request from the computed amount and the bill totals on top
            // of whatever card fields the caller put into js.
            ForestJson.SetItem(js, "PayType", as_cardtype);
            js["ad_pay"] = ld_pay; js["cur_pay"] = ld_pay; js["Action"] = "CONFIRM";
            js["money_type"] = as_money_type; js["ReturnGoods"] = Bill.ReturnGoods;
            js["sum_sell"] = sum_sell; js["sum_cxje"] = sum_cxje; js["sum_skyh"] = sum_skyh;
            js["receid"] = SYS.receid; js["total"] = Bill.total; js["pay_total"] = Bill.pay_total; js["paid"] = Bill.paid; js["id"] = Bill.id;
            if (Procfs == "总计支付") { js["Procfs"] = "总计支付"; }
            // For 零钱包支付 the amount sent is the caller's card_pay rather than the computed amount.
            if (ForestJson.GetItem(js, "支付方式") == "零钱包支付")
            {
                js["ad_pay"] = js["card_pay"];
            }

            ls_card_id = ForestJson.GetItem(js, "card_id");
            ls_card_face = ForestJson.GetItem(js, "card_face");
            ls_vip_type = ForestJson.GetItem(js, "vip_type");
            ls_lrc = ForestJson.GetItem(js, "LRC");

            // card_money is the balance. With ReturnGoods -1 the product on the third check is
            // negative, so a return never fails it. For example, paying 30 from a balance of 20
            // fails for a sale (30 > 20) but passes for a return (-30 > 20 is false).
            ld_cur_pay = js.GetDecimal("cur_pay");
            ld_balance = js.GetDecimal("card_money");
            if (ld_balance == 0 && ld_cur_pay > 0 && Bill.ReturnGoods == 1) { uf_errorwait("提货卡可用余额为0，不允许进行支付！"); goto do_error; }
            if (ld_balance < 0) { uf_errorwait("提货卡状态错误，请联系系统管理员1！"); goto do_error; }
            if (ld_cur_pay * Bill.ReturnGoods > ld_balance) { uf_errorwait("提货卡状态错误，请联系系统管理员2！"); goto do_error; }

            // The order is written with state -1 and resume 消费. Only the columns listed in the
            // to_sql call below reach vip_orders.
            ForestJson.SetItem(js, "Function", "debitcard_order");
            js["busdate"] = DateTime.Now;
            js["AppName"] = "Maxpos";
            js["billid"] = ls_billid;
            js["posid"] = SYS.posid;
            js["receid"] = Bill.receid;
            js["receipt"] = Bill.receipt;
            js["returngoods"] = Bill.ReturnGoods;
            js["sum_pay"] = ld_cur_pay;
            js["resume"] = "消费";
            js["state"] = -1;
            js["Parm"] = Parmlist;
            js["paytype"] = as_cardtype;
            js["organ"] = SYS.Organ;
            js["depart"] = ls_depart;
            js["debittype"] = ls_debitcard;
            js["payment"] = ls_payment;
            js["card_id"] = ls_card_id;
            js["card_face"] = ls_card_face;
            if (Procfs == "立即支付")
            {
                // IndexOf is a substring test on "00,01,02", so natures 00, 01 and 02 are kept,
                // and so is an empty nature.
                js["vip_bags"] = (js["vip_bags"] as object[]).Where(row => "00,01,02".IndexOf((row as g.xdic).GetString("nature")) >= 0);
                // uf_pay produces pending tender lines, and uf_salestender_pay must return 1
                // before the account payment is recorded.
                gs = uf_pay(sqlca, "提货卡", js, ld_cur_pay, SYS.Organ, "待结帐") as List<g.xdic>;
                li_rc = uf_salestender_pay(sqlca, gs, false, SYS.posetup["CardQuickProcess"] == "NO", true, false);
                if (li_rc != 1) { uf_errorwait("系统暂时只支持一种后结帐支付方式!"); return 0; }

                //预存卡，因为需要读取账户中的数据
                li_rc = uf_payment(sqlca, "提货卡", null, ld_cur_pay, SYS.Organ, "json");
                if (li_rc != 1) return 0;

                if (gs != null)
                {
                    als_parm = string.Join(",", gs.Select(row => row.GetString("line_no")));

                    // Per card, the remaining balance is the largest card_money minus the paid
                    // amounts times ReturnGoods, with 积分 rows counted by sum_price. For example,
                    // balance 100 with lines of 30 and 20 on a sale gives 50. Natures 00 and 01
                    // are grouped as 00.
                    ls_sql = string.Format(@"select
	sales.posid,
	sales.receid,
	sales.receipt,
	sales.returngoods,
	salestender.cardid,
	salestender.card_face,
	(case when salestender.cardtype in ('00','01') then '00' else salestender.cardtype end) as nature,
	sum(salestender.sum_sell) as paid,
	max(salestender.card_money) - sum((case when salestender.payment='积分' then salestender.sum_price else salestender.sum_sell end) * sales.ReturnGoods) as cur_money,
	max(salestender.card_money) - sum((case when salestender.payment='积分' then salestender.sum_price else salestender.sum_sell end) * sales.ReturnGoods) as card_money
from sales,salestender
WHERE 
sales.id={0}
and salestender.id={0}
and sales.id=salestender.id
-- and salestender.status=-1
and salestender.line_no in ({1})
group by 
	sales.posid,
	sales.receid,
	sales.receipt,
	sales.returngoods,
	salestender.cardid,
	salestender.card_face,
	salestender.payment,
	(case when salestender.cardtype in ('00','01') then '00' else salestender.cardtype end)",
		Bill.id, als_parm);
                }
                // The immediate-pay path skips the remote order and reply handling and goes
                // straight to member binding.
                goto do_vip;
            }
            else
            {
                // The order row is written and then read back by billid before OnlinePay is
                // called, so the request is only sent once the local record exists.
                ls_sql = ForestJson.to_sql(js, "vip_orders", "", "paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume", "", ";", 0);
                sqlcnn.ExecuteTransaction(ls_sql);

                ls_sql = string.Format("select 1 from vip_orders where billid='{0}'", uf_sql_escape(ls_billid));
                isexit = sqlcnn.Exists(ls_sql);
                if (!isexit) { uf_errorwait("POS数据写入vip_orders失败!"); goto do_error; }

                //发起交易
                ls_res = zgcard.OnlinePay(g.xjson.to_string(js));
            }
// Both the fresh and the resumed paths arrive here; a resumed order fetches its reply with
// GetOnlinePayResult.
redo:

            if (as_billid != string.Empty)
            {
                ls_res = zgcard.GetOnlinePayResult(g.xjson.to_string(js));
            }

            xff = g.xjson.to_object(ls_res) as g.xdic;
            ls_stat = xff.GetString("status");
            ls_money = xff.GetString("money_info");

            // Status 100 means the order timed out. Both this and 404 store status 100, and they
            // update only rows still at status 0, so a settled order is not overwritten.
            if (ls_stat == "100")
            {
                ls_sql = string.Format("update vip_orders set status=100,PRORESULT='超时取消订单！' where billid='{0}' and status=0", uf_sql_escape(ls_billid));
                sqlcnn.ExecuteTransaction(ls_sql);
                goto do_error;
            }
            if (ls_stat == "404")
            {
                ls_sql = string.Format("update vip_orders set status=100,PRORESULT='服务器端订单生成失败！' where billid='{0}' and status=0", uf_sql_escape(ls_billid));
                sqlcnn.ExecuteTransaction(ls_sql);
                uf_errorwait("服务器端订单生成失败！");
                goto do_error;
            }
            ls_result = xff["proresult"] as string;
            // A status of -1, or a proresult that is missing or shorter than 10 characters, is
            // stored as failure -1 along with the text.
            if (ls_stat == "-1" || ls_result == null || ls_result.Length < 10)
            {
                ls_sql = string.Format("update vip_orders set status=-1,PRORESULT='{1}' where billid='{0}' and status=0", uf_sql_escape(ls_billid), uf_sql_escape(ls_result));
                sqlcnn.ExecuteTransaction(ls_sql);
                uf_errorwait(ForestJson.GetItem(xff, "PRORESULT"));
                goto do_error;
            }

            // Any status other than "1" fails here without changing vip_orders.
            if (ls_stat != "1")
            {
                uf_errorwait("交易失败:" + ls_result);
                goto do_error;
            }

            zgcard?.Close();

            objs = null;
            // On success, proresult is a JSON array of deduction rows. Rows whose cur_pay (or
            // sum_pay when cur_pay is absent) is zero or less are skipped.
            objs = g.xjson.to_object(ls_result) as object[];
            foreach (g.xdic xf in objs)
            {
                ls_card_nature = ForestJson.GetItem(xf, "nature");
                ld_money = xf.ContainsKey("cur_pay") ? xf.GetDecimal("cur_pay") : xf.GetDecimal("sum_pay");
                if (ld_money <= 0) continue;
                // For 储值卡 or an empty card type, vip_type 55, 66 or 88 gives 储值卡. Other types look
                // up their name in code_list class PT and fall back to 提货卡.
                if (as_cardtype == "储值卡" || as_cardtype == string.Empty)
                {
                    switch (ls_vip_type)
                    {
                        case "55":
                        case "66":
                        case "88":
                            ls_payment = "储值卡";
                            break;
                        default:
                            ls_payment = sqlcnn.GetString("select name from code_list where class='PT' and code='{0}'", ls_vip_type);
                            if (ls_payment == string.Empty) ls_payment = "提货卡";
                            break;
                    }
                }
                else { ls_payment = as_cardtype; }
                // The method returns 0 at the first row uf_payment rejects, and the vip_orders
                // status update below does not run.
                li_rc = uf_payment(sqlcnn, ls_payment, ld_money, xf.GetString("card_id"), ls_card_nature, xf.GetString("card_face"), SYS.Organ, ls_billid, 0, 0, 0, xf.GetString("acceptid"));
                if (li_rc != 1) { return 0; }
                sum_skyh += ld_money;
            }
            // Final status, result text and money_info are stored together with resetting
            // salestender rows for this billid to status 0 in one batch.
            ls_sql = string.Format("update vip_orders set status={1},PRORESULT='{2}',money_info='{3}' where billid='{0}';update salestender set status=0 where billid='{0}';",
                uf_sql_escape(ls_billid), ls_stat, uf_sql_escape(ls_result), uf_sql_escape(ls_money));
            sqlcnn.ExecuteTransaction(ls_sql);
            try
            {
                // money_info rows are stamped with the bill id and written to vip_bags_his with
                // replace semantics. Any parse or SQL error is swallowed so the payment still
                // stands.
                obs = g.xjson.to_object(ls_money) as object[];
                if (obs != null && obs.Length > 0)
                {
                    foreach (g.xdic x in obs) { x["id"] = Bill.id; }
                    ls_sql = ForestJson.to_sql(obs, "vip_bags_his", "dbms=mariadb&insertfs=replace", "", "nd,moditime", ";", 0);
                    if (ls_sql != string.Empty)
                    {
                        sqlcnn.ExecuteTransaction(ls_sql);
                    }
                }
            }
            catch
            {

            }

do_vip:
            if ((Bill.vip == null || Bill.vip == string.Empty) && ls_nature != "02" && ls_nature != "04")
            {
                ls_sql = string.Format("select sum(integral*state) from account_integral where card_id='{0}' and busdate>=date_add(now(),interval -1 hour);", uf_sql_escape(ls_card_id));
                integral_point = sqlcnn.GetDecimal(ls_sql);
                ls_sql = string.Format("update sales set cardid='{1}',card_face='{2}',cardtype='{3}',integral_all={4} where id={0};", Bill.id, uf_sql_escape(ls_card_id), uf_sql_escape(ls_card_face), uf_sql_escape(ls_vip_type), integral_point);
                sqlcnn.ExecuteTransaction(ls_sql);
                Bill.vip = ls_card_id;
                Bill.card_face = ls_card_face;
                Bill.vip_type = ls_vip_type;
            }

            // Returns the result of the last uf_payment. If every returned row had a zero or
            // negative amount, li_rc is still 0 even though vip_orders was updated.
            return li_rc;

// Error exit: closes the connection if one was opened and reports 0.
do_error:
            zgcard?.Close();
            return 0;
        }

        private static string uf_sql_escape(string value)
        {
            // Doubles backslashes, then single quotes; null becomes empty. For example, O'Ne\l
            // becomes O''Ne\\l.
            return value == null ? string.Empty : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        //储值卡充值
        public int ue_key_debitcard_supply()
        {
            return uf_debitcard_supply("储值卡");
        }

        //储值卡存储
        public string uf_vipcard_storecash(string as_cardid, string as_nature, decimal ad_money, string as_resume = "续款",
            string as_posid = "", string as_receid = "", string as_receipt = "")
        {
            string ls_billid = string.Empty;
            string ls_sql = string.Empty;
            string ls_orderid = string.Empty;
            // The order id is built before the empty-argument defaults below are applied, so empty
            // arguments leave empty segments. Beyond 36 characters the receid segment is dropped.
            ls_orderid = DateTime.Today.ToString("yyyyMMdd") + "," + as_posid + "," + as_receid + "," + as_receipt;
            if (ls_orderid.Length > 36) ls_orderid = DateTime.Today.ToString("yyyyMMdd") + "," + as_posid + "," + as_receipt;

            if (as_posid == string.Empty) as_posid = iw_parent.SYS.posid;
            if (as_receipt == string.Empty) as_receipt = Bill.receipt;
            if (as_receid == string.Empty) as_receid = iw_parent.SYS.receid;
            // The card must exist in vip_cards, and only nature "02" is accepted.
            ls_sql = string.Format("select 1 from vip_cards where card_id='{0}'", uf_sql_escape(as_cardid));
            if (!sqlca.Exists(ls_sql)) { uf_errorwait("会员资料不存在!"); return "Error"; }

            if (as_nature != "02") { uf_errorwait("不正确的存零类型"); return "Error"; }

            // The bill id is posid and receipt separated by a space; it is used as both billid and
            // orderid.
            ls_billid = as_posid + " " + as_receipt;
            // Selecting from vip_cards copies book_id and card_face into the ledger row, so no row
            // is inserted if the card is missing.
            ls_sql = string.Format(@"insert into account_card(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd)
					select
						now() as busdate,
						book_id,
						card_id,
						card_face,
						'{1}' as billid,
						'{2}' as resume,
						'{3}' as nature,
						'' as acceptid,
						0 as sum_sell,
						{4} as money,
						1 as state,
						'{5}' as organ,
						'' as depart,
						'{6}' as posid,
						'{7}' as receid,
						'{8}' as receipt,
						'{1}' as orderid,
						'{9}' as kd
					from vip_cards
					where vip_cards.card_id='{0}';
				", uf_sql_escape(as_cardid), uf_sql_escape(ls_billid), uf_sql_escape(as_resume), as_nature, ad_money, uf_sql_escape(iw_parent.SYS.Organ), uf_sql_escape(as_posid), uf_sql_escape(as_receid), uf_sql_escape(as_receipt), uf_sql_escape(ls_orderid));
            // The same insert is repeated for account_card_bak and followed by a balance increase;
            // ifnull treats a null balance as 0. The SQL is returned for the caller to run, not
            // executed here.
            ls_sql += ls_sql.Replace("account_card", "account_card_bak");
            //储值卡余额增加
            ls_sql += string.Format("update vip_cards set vip_cards.card_money = ifnull(vip_cards.card_money,0) + {1} where card_id='{0}';", uf_sql_escape(as_cardid), ad_money);

            return ls_sql;
        }

        public int uf_debitcard_supply(string as_cardtype, string as_type = "", string as_money_type = "", int li_amount = 1)
        {
            return 0;
        }
        /// <summary>
        /// 批量提取充值结果时，只取状态为0的充值单
        /// </summary>
        public int GetSupplyResult(string as_billid, object obj1 = null)
        {
            string ls_sql = string.Empty;
            string ls_value = string.Empty;
            string ls_sts = string.Empty;
            string ls_query = string.Empty;
            g.xdic dic = null;
            // A non-empty string is parsed as the server reply and an xdic is used as it is.
            // Either skips the lookup and the connection; an empty string falls through to the
            // lookup.
            if (obj1 is string)
            {
                ls_query = obj1 as string;
                if (ls_query != string.Empty)
                {
                    ls_value = ls_query;
                    goto do_start;
                }
            }
            else if (obj1 != null && obj1 is g.xdic)
            {
                dic = obj1 as g.xdic;
                goto do_start;
            }
            // Only the first matching order is sent to the server for its recharge result.
            ls_sql = string.Format("select * from vip_orders where billid='{0}'", uf_sql_escape(as_billid));
            List<g.xdic> bs = sqlca.GetSQLJSon(ls_sql);
            if (bs.Count <= 0) { uf_errorwait("获取订单信息失败!"); return 0; }

            try
            {
                zgcard = uf_server_connect("CardServerInfo");
            }
            catch (Exception ex)
            {
                uf_errorwait(ex.Message);
                goto do_error;
            }

            var blls = bs[0];
            ls_value = zgcard.GetOnlineSupplyResult(g.xjson.to_string(blls));

do_start:
            try
            {
                if (dic == null)
                {
                    dic = g.xjson.to_object(ls_value) as g.xdic;
                }
                ls_sts = ForestJson.GetItem(dic, "status");
                // Status 100 is stored as 100 and 404 as 404, again only for orders still at
                // status 0.
                if (ls_sts == "100")
                {
                    ls_sql = string.Format("update vip_orders set status=100,PRORESULT='超时取消订单！' where billid='{0}' and status=0", uf_sql_escape(as_billid));
                    sqlca.ExecuteTransaction(ls_sql);
                    goto do_error;
                }
                if (ls_sts == "404")
                {
                    ls_sql = string.Format("update vip_orders set status=404,PRORESULT='服务器端订单生成失败！' where billid='{0}' and status=0", uf_sql_escape(as_billid));
                    sqlca.ExecuteTransaction(ls_sql);
                    uf_errorwait("服务器端订单生成失败！");
                    goto do_error;
                }

                // Other failures store their status, except "0", which is saved as -1, together
                // with the proresult text.
                if (ls_sts != "1")
                {
                    ls_query = dic.GetString("proresult");
                    ls_sql = string.Format("update vip_orders set status='{1}',PRORESULT='{2}' where billid='{0}' and status=0", uf_sql_escape(as_billid), uf_sql_escape(ls_sts == "0" ? "-1" : ls_sts), uf_sql_escape(ls_query));
                    sqlca.ExecuteTransaction(ls_sql);
                    uf_errorwait("交易失败:" + ls_query);

                    goto do_error;
                }
                zgcard?.Close();

                ls_query = dic.GetString("proresult");
                // On success the status and result are written without the status=0 filter, so
                // polling again rewrites a settled order.
                ls_sql = string.Format("update vip_orders set proresult='{2}',status={1} where billid='{0}'",
                    uf_sql_escape(as_billid), ls_sts, uf_sql_escape(ls_query));
                // A failed write throws sqlca.ex, which is logged by save_exception and shown
                // before returning 0.
                if (!sqlca.ExecuteSQLTransaction(ls_sql)) throw sqlca.ex;

                obj1 = dic;
                return 1;
            }
            catch (Exception ex)
            {
                g.xerr.save_exception(ex);
                uf_errorwait(ex.Message);
            }

do_error:
            return 0;
        }
        #endregion

        public int ue_key_zkq()
        {
            // The coupon task is started without being awaited, so the key handler returns 0 at
            // once and never sees its result.
            Task<int> cs = uf_discounts();
            return 0;
        }
        //抵用券
        public int ue_key_discounts()
        {
            Task<int> cs = uf_discounts();
            return 0;
        }
        //折扣券
        public async Task<int> uf_discounts(string payfs = "会员卡")
        {
            int li_rc = 0;
            decimal ld_pay = 0.00m;
            string ls_region = string.Empty;
            string ls_code = string.Empty;
            g.xdic js = new g.xdic();
            string ls_barcode = string.Empty;
            string ls_result = string.Empty;
            string ls_wkq_type = string.Empty;
            string ls_payment = "折扣券";
            string ls_cardid = string.Empty;
            var list = new List<g.xdic>();
            string ls_sql = string.Empty;
            StringBuilder sb = new StringBuilder();
            g.xdic cf = null;
            string ls_errmsg = string.Empty;

            // A typed numeric command sets the coupon amount, rounded to cents with the 0.001
            // nudge.
            if (iCommand != string.Empty && base_function.IsNumber(iCommand)) ld_pay = Math.Round(decimal.Parse(iCommand) + 0.001m, 2);

            // When the amount paid already reaches the amount due, the method stops with a message
            // that does not wait.
            if (Bill.paid >= Bill.pay_total - Bill.rulecut + 0.001m)
            {
                uf_errornowait("付款已完成!"); return 0;
            }
            if (Bill.id <= 0) { uf_errorwait("平台支付消费必须录入商品!"); return 0; }

            // Items are verified before any coupon check, and the reason comes from Errmsg.
            li_rc = uf_salesitems_verify(null);
            if (li_rc != 1) { uf_errorwait(Errmsg); return 0; }

            if (cf.GetString("nature") == "折扣券" || cf.GetString("nature") == "抵用券" || cf.GetString("nature") == "代金券")
            {
                // uf_cardyq returns candidate rules for the bill. Only 折扣券 fails when there are
                // none; 抵用券 and 代金券 go on to payment.
                var cds = uf_cardyq(sqlca, Bill, ls_wkq_type);
                if (cds == null || cds.Count <= 0)
                {
                    if (cf.GetString("nature") == "折扣券") { uf_errorwait("当前卡券不满足使用条件!"); goto do_error; }
                }
                else
                {
                    // A rule fits when its rec_money is at least the coupon's card_money. If none
                    // fits, the message uses the cheapest rule by sum_sell among those whose
                    // money_pre covers card_money, or else the first rule. For example, money 200
                    // and money_pre 20 produce "购买200.00元指定商品,才使用20.00元折扣券!".
                    var lst = cds.FindAll(row => row.GetDecimal("rec_money") >= cf.GetDecimal("card_money"));
                    if (lst == null || lst.Count <= 0)
                    {
                        //计算最大错开折扣
                        var lst1 = cds.FindAll(row => row.GetDecimal("money_pre") >= cf.GetDecimal("card_money"));
                        var cur = lst1.OrderBy(row => row.GetDecimal("sum_sell")).FirstOrDefault();
                        if (cur == null) cur = cds.FirstOrDefault();
                        ls_errmsg = string.Format("购买{0}元指定商品,才使用{1}元折扣券!", cur.GetDecimal("money").ToString("0.00"), cur.GetDecimal("money_pre").ToString("0.00"));
                        uf_errorwait(ls_errmsg);
                        goto do_error;
                    }
                }

                // The coupon tender is recorded and 1 is returned only when uf_payment accepts it.
                li_rc = uf_payment(ls_payment, ld_pay, ls_cardid, ls_region, "", iw_parent.SYS.Organ, "");
                if (li_rc != 1) goto do_error;


            }

            return 1;
do_error:
            return 0;

        }

    }

}
