/*
 * Takes a card payment for the current bill. It either starts a new online card order or, when an
 * order id is passed, fetches the result of an existing one from the card server. The main path
 * works out the amount and an optional rebate part, reads the card through GetCardMoney and copies
 * the card and its balance buckets into local vip_cards and vip_bags. After checking store rules
 * it records tenders. The labels join the paths: L1 fetches an existing order's result, L2 handles
 * the server reply, L3 attaches the card to the sale, and L4 closes the connection and returns 0.
 */
using Velvovio;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Jalmevik.Forest.Maxpos 
{
    public partial class key_function
    {
		/// <summary>
		/// Returns li_rc when it reaches L3 and 0 on every failure. A non-empty as_billid switches
		/// to result lookup for that vip_orders row. Procfs 总计支付 records rebate and stored value as
		/// local pending tenders, 立即支付 pays pending tenders through uf_salestender_pay, and any
		/// other value runs the online order flow.
		/// </summary>
		public async Task<int> uf_debitcard(SQLDbConnection sqlcnn, string as_cardtype = "储值卡", string as_billid = "", string as_money_type = "", g.xdic js = null, string Procfs = "")
		{
			var ls_cardid = string.Empty;
			var ls_sql = string.Empty;
			var ls_result = string.Empty;
			
			// Local order id: a millisecond timestamp followed by the receipt number. It is
			// replaced by as_billid when an existing order is resumed.
			var ls_billid= DateTime.Now.ToString("yyyyMMddHHmmssfff") + Bill.receipt;
			decimal ld_pay;
			ld_pay = default(decimal);
			string ls_pay = string.Empty;
			var li_rc = 0;
			var ld_card_money = 0.00m;
			var ld_cur_pay = 0.00m;
			var ls_card_face = string.Empty;

			string ls_vip_type = string.Empty;
			string ls_region = string.Empty;
			var ls_payment = string.Empty;
			var ls_lrc = string.Empty;
			var ls_organ = string.Empty;
			var ls_depart = string.Empty;
			var lb_exists = false;
			var ls_return = string.Empty;
			// Sent with the order as debittype; only the 提货卡xxx card type changes it.
			var ls_debittype = "jalmevik";
			var ls_sourceid = string.Empty;
			g.xdic jr = new g.xdic();
			var ls_card_type = "01";
			var ls_name = string.Empty;
			var ls_temp = string.Empty;
			var ls_parm = string.Empty;
			decimal ld_sum_sell;
			ld_sum_sell = default(decimal);
			decimal ld_sum_cxje;
			ld_sum_cxje = default(decimal);
			decimal ld_sum_skyh;
			ld_sum_skyh = default(decimal);
			decimal ld_paid;
			ld_paid = default(decimal);
			decimal ld_integral_all;
			ld_integral_all = default(decimal);
			string ls_value = string.Empty;
			var ls_money_info = string.Empty;
			List<g.xdic> pay_info = null;
			List<g.xdic> dil = new List<g.xdic>();
			decimal ld_sum_pre;
			ld_sum_pre = default(decimal);
			// -1 marks that no debit_payrate query produced a rebate total; any value of 0 or more
			// after those queries is used in place of the percentage.
			decimal ld_cur_pre = -1.00m;
			// Default rebate percentage, also restored when debit_payrate yields zero or less.
			decimal ld_rate = 5.00m;

			System.Text.StringBuilder sb = new StringBuilder();

			// Callers may pass null explicitly, so the parameter defaults are restored here.
			if(as_cardtype == null)
				as_cardtype = "储值卡";
			if(as_billid == null)
				as_billid = string.Empty;

			// A card payment needs an open bill; Bill.id keys every salesitems and salestender
			// query below.
			if(! (Bill.id > 0))
			{

				uf_errorwait("提货卡消费必须录入商品!");
				return 0;
			}
		
			// Member top-up and card-issue bills, and bills holding any of the listed item codes,
			// cannot be paid by card.
			ls_sql = string.Format("select 1 from salesitems where id={0} and code in ('26666666','28888888','29999999','27777777')", Bill.id);
			if((Bill.roomid == "会员充值" || Bill.roomid == "会员办卡") || sqlcnn.Exists(ls_sql))
			{
				uf_errorwait("当前状态不允许使用提货卡付款!");
				return 0;
			}

			// The amount is worked out only for a fresh payment. With an order id or a prepared
			// js, ld_pay, ld_sum_sell, ld_sum_cxje and ld_sum_skyh stay 0.
			if (as_billid == string.Empty && js == null)
			{
                if (js == null)
                    js = new g.xdic();
                // An empty or non-numeric iCommand means no amount was typed, so the rest of the
                // bill is proposed.
                if (iCommand == string.Empty || !base_function.IsNumber(iCommand))
				{
					if (SYS.posetup["vipcard_dotpay"] == "YES")
					{
						if (Bill.paid == 0.00m)
						{
							// Math.Round on decimal rounds half to even, so the +0.001 pushes
							// exact midpoints up: 12.345 becomes 12.346 and rounds to 12.35.
							ld_pay = Math.Round(Math.Round(Bill.total * Bill.discount * 0.01m - Bill.rebate, 2) - Bill.paid - Bill.rulecut + 0.001m, 2);
							// If the first-payment recomputation lands exactly on pay_total while
							// pay_total exceeds total, the payment is capped at total.
							if (ld_pay == Bill.pay_total && Bill.pay_total > Bill.total)
								ld_pay = Bill.total;
						}
						else
						{
							ld_pay = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 2);
						}
					}
					else
					{
						if (Bill.paid == 0.00m)
						{
							// Without vipcard_dotpay a first payment is rounded to one decimal: a
							// remainder of 12.34 gives 12.3, which leaves the cents for another
							// tender.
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
					// A typed amount is taken as entered, rounded to two decimals.
					ld_pay = Math.Round(decimal.Parse(iCommand) + 0.001m, 2);
				}

				// The amount is refused only when it exceeds all three ceilings (the one-decimal
				// remainder, the exact remainder, and the remainder against total), so matching
				// any one of them passes.
				if (ld_pay > Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 1) && ld_pay > (Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m) && ld_pay > Bill.total - Bill.paid - Bill.rulecut +0.001m)
				{
					uf_errorwait("付款金额大于可支付金额");
					return 0;
				}


				// Sum of tenders already stored for the bill. Reaching pay_total means nothing is
				// left to pay, whatever Bill.paid says.
				ls_sql = string.Format("select sum(sum_sell) from salestender where id={0}", Bill.id);
				ld_paid = sqlcnn.GetDecimal(ls_sql);
				if (ld_paid >= Bill.pay_total)
				{
					uf_errorwait("付款金额大于可支付金额");
					return 0;
				}
				else if (ld_pay <= 0.00m)
				{
					uf_errorwait("支付金额必须大于零!");
					return 0;
				}


				// Sale figures sent to the card server: amount due after rulecut, promotion amount
				// and card discount. uf_card_discount runs before skyh is read, and Bill.skyh is
				// written back with that value.
				ld_sum_sell = Bill.pay_total - Bill.rulecut;
				ld_sum_cxje = Bill.cxje;
                var list2 = uf_card_discount(sqlcnn);
                ld_sum_skyh = Bill.skyh;
				Bill.skyh = ld_sum_skyh;
			}

			try
            {

                // Both branches open the same server connection; only the 提货卡xxx type changes
                // debittype and the payment label.
                if (as_cardtype == "提货卡xxx")
				{
					zgcard = uf_server_connect("ServerConfig");
					ls_debittype = "fenlavel";
					ls_payment = "提货卡";
				}
				else
				{
					zgcard = uf_server_connect("ServerConfig");
					ls_payment = "储值卡";

				}


				// Resume path. The stored vip_orders row, with literal tradeType and AppName
				// columns, becomes the request, and control jumps to L1. Anything other than
				// exactly one row fails.
				if (as_billid != string.Empty)
				{
					ls_billid = as_billid;
					ls_sql = string.Format("select busdate,PayType,'0' as  tradeType,'Maxpos' as AppName,billid,organ,posid,receid,receipt,payment,card_id,card_face,sum_pay from vip_orders where billid='{0}'", uf_sql_text(as_billid));
					List<g.xdic> dics = sqlcnn.GetSQLJSon(ls_sql);
					if (!(dics.Count==1))
					{
						uf_errorwait("提取订单信息失败!");
						return 0;
					}
					js = dics[0];
					goto L1;
				}
			}
			catch (Exception ex)
			{
				uf_errorwait(ex.Message);
				goto L4;
			}

			// Request fields for GetCardMoney; ad_pay and cur_pay both start at the computed
			// amount.
			ForestJson.SetItem(js, "PayType", as_cardtype);
			js["ad_pay"] = ld_pay;
			js["cur_pay"] = ld_pay;
			js["Action"] = "CONFIRM";
			js["money_type"] = as_money_type;
			js["ReturnGoods"] = Bill.ReturnGoods;
			js["sum_sell"] = ld_sum_sell;
			js["sum_cxje"] = ld_sum_cxje;
			js["sum_skyh"] = ld_sum_skyh;
			js["receid"] = SYS.receid;

			js["total"] = Bill.total;
			js["pay_total"] = Bill.pay_total;
			js["paid"] = Bill.paid;
			js["id"] = Bill.id;
			if (Procfs == "总计支付")
			{
				js["Procfs"] = "总计支付";
			}

            // For a small-change wallet payment, ad_pay becomes the card_pay value and the rebate
            // calculation is skipped.
            if (ForestJson.GetItem(js, "支付方式")=="零钱包支付")
            {
                js["ad_pay"] = js["card_pay"];
            }
			else
            {

                //检查是否已经预售了
                ls_sql = string.Format(@"select sum(sum_sell) from salestender where id={0} and payment='提货卡' and cardtype='05'", Bill.id);
                // Rebate already taken on this bill (提货卡 tenders with cardtype 05); it is
                // subtracted from the rebate total further down.
                ld_paid = sqlcnn.GetDecimal(ls_sql);

                //获取折扣
                ls_value = iw_parent.SYS.posetup["debit_payrate"];
                // debit_payrate may be a percentage, the keyword 单据设置, a SELECT template, or an
                // expression. A non-number shorter than four characters keeps the default of 5.
                if (base_function.IsNumber(ls_value))
                {
                    ld_rate = decimal.Parse(ls_value);
                }
                else if (ls_value.Length >= 4)
                {
                    try
                    {


                        if (ls_value == "单据设置")
                        {
                            // Rebate total for the bill. Each active item adds sum_sell × (1 −
                            // agio/100), where agio comes from the best current 会员返利支付设置 rule: a
                            // product rule before a category rule, an exact category before a
                            // prefix, a longer prefix before a shorter one, then the lowest agio.
                            // Without a rule, agio is 100 and the item adds nothing; an 80.00 item
                            // with agio 90 adds 8.00.
                            ls_sql = $@"select 
							sum(salesitems.sum_sell - salesitems.sum_sell *
							ifnull((select pop_info.agio from pop_info,commodity 
								where pop_info.bill_type='会员返利支付设置' 
									and pop_info.startdate<=date_format(now(),'%Y-%m-%d') and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
									and pop_info.agio>20 and pop_info.agio<=100
									and commodity.code=salesitems.code
									and salesitems.selltype>=(case when pop_info.spfw='特价商品' then 2 else -999999 end)
									and salesitems.selltype<(case when pop_info.spfw='原价商品' then 1 when pop_info.spfw='非特价商品' then 2 else 999999 end)
									and (case when pop_info.type='商品' then commodity.code
											  when pop_info.type='类别' then commodity.sort end) like concat(pop_info.code,case when pop_info.type='类别' then '%' else '' end)
								order by (case when pop_info.type='商品' then 0 else 9 end),
										(case when pop_info.type='类别' and pop_info.code=commodity.sort then 0 else 1 end),
										(case when pop_info.type='类别' then 0 - length(pop_info.code) else 0 end),
										pop_info.agio limit 1),100) * 0.01)
						from salesitems
						where salesitems.id={Bill.id} and salesitems.type not in ('作废','删除')";


                            // Rounded to one decimal; the *100/100 leaves the value unchanged.
                            ld_cur_pre = Math.Round(sqlcnn.GetDecimal(ls_sql), 1) * 100 / 100;
                        }
                        else if (ls_value.ToLower().StartsWith("select "))
                        {
                            // Template form. # stands for a single quote, and {key} placeholders
                            // are filled case-insensitively with escaped js values. The loop stops
                            // once no brace remains, and a null value leaves its placeholder in
                            // place.
                            ls_value = ls_value.Replace("#", "'");

                            foreach (var v in js)
                            {
                                if (ls_value.IndexOf("{") < 0)
                                {
                                    break;
                                }

                                if (v.Value == null)
                                    continue;

                                var ls_item = uf_sql_text(v.Value);
                                ls_value = System.Text.RegularExpressions.Regex.Replace(ls_value, "{" + v.Key + "}", m => ls_item, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            }

                            ls_sql = ls_value;

                            ld_cur_pre = sqlcnn.GetDecimal(ls_sql);
                        }
                        else
                        {
                            // Expression form. Every whole-word occurrence of a js key is replaced
                            // by its escaped value, and the text is evaluated as select
                            // <expression>.
                            foreach (var v in js)
                            {
                                var ls_item = uf_sql_text(v.Value.ToString());
                                ls_value = System.Text.RegularExpressions.Regex.Replace(ls_value, @"\b" + System.Text.RegularExpressions.Regex.Escape(v.Key) + @"\b", m => ls_item, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            }

                            ls_sql = "select " + ls_value;

                            ld_cur_pre = sqlcnn.GetDecimal(ls_sql);

                        }
                    }
                    catch (Exception ex)
                    {
                        // Any error while computing the rebate is logged, a non-blocking message
                        // is shown and the payment ends with 0.
                        g.xerr.save_exception(ex);
                        uf_errornowait("返利金额计算失败!");
                        return 0;
                    }
                }

                if (ld_rate <= 0)
                    ld_rate = 5;

                // Returns get no rebate. Otherwise the rebate is the query result, or the
                // percentage of the amount due, minus the rebate already taken. For example,
                // pay_total 100, rulecut 0 and rate 5 give 5.0; with 2.0 already taken, cur_pre is
                // 3.0.
                if (Bill.ReturnGoods == -1)
                    ld_cur_pre = 0;
                else
                {
                    ld_sum_pre = ld_cur_pre >= 0 ? ld_cur_pre : Math.Round((Bill.pay_total - Bill.rulecut) * ld_rate * 0.01m, 1);
                    ld_cur_pre = ld_sum_pre - ld_paid;
                }

                // Only 总计支付 sends a rebate request; other modes send 0.
                js["cur_pre"] = Procfs == "总计支付" ? ld_cur_pre : 0.0m;

                // Card tenders already on the bill, both the total and per card (status -1 or -2,
                // card types 00 to 02), are sent with the request.
                ls_sql = string.Format("select sum(sum_sell) from salestender where id={0} and payment='提货卡'", Bill.id);
                var ld_card_paid = sqlcnn.GetDecimal(ls_sql);
                ls_sql = string.Format("select cardid,card_face,sum(sum_sell) as sum_sell from salestender where id={0} and payment='提货卡' and status in (-1,-2) and cardtype in ('00','01','02') group by cardid,card_face", Bill.id);
                var salestender = sqlcnn.GetSQLJSon(ls_sql);

                js["salestender"] = salestender;
                js["cardface_pay"] = SYS.posetup["cardface_pay"];
                js["card_paid"] = ld_card_paid;
                // GetCardMoney returns the request filled with card data; the fields read below
                // (card_type, cur_pay, card_pre, vip_bags, vip_hyfl and others) come from it. Null
                // ends at L4.
                js = await GetCardMoney(zgcard, js, as_cardtype, as_money_type, "pay");
                if (js == null)
                {
                    goto L4;
                }
                else
                {
                    // When card-face payment or barcode card payment is disabled, a card whose
                    // sourceid equals its face number is refused.
                    if ((SYS.posetup["cardface_pay"].ToUpper() == "NO" || SYS.posetup["BarcodeCardPay"].ToUpper() == "NO") && js.GetString("sourceid") == js.GetString("card_face"))
                    {
                        uf_errorwait("此卡状态异常,不允许进行消费!");
                        goto L4;
                    }
                    
                    ls_card_type=ForestJson.GetItem(js, "card_type");
                    ls_vip_type = ForestJson.GetItem(js, "vip_type");
                    ls_name = ForestJson.GetItem(js, "name");
                    ld_cur_pay = js.GetDecimal("cur_pay");
                    ld_integral_all = js.GetDecimal("integral_all");
                    ls_card_face = ForestJson.GetItem(js, "card_face");

                    // Manual card entry without a password passes if VIP_HANDINPUT is YES, or if
                    // the amount is at most 5 (1 for one corp id) and debitcash_handinput is YES;
                    // && binds tighter than ||. One POS id skips this check.
                    if (ForestJson.GetItem(js, "isHandInput") == "YES" && SYS.posid != "testpos01" && ld_cur_pay > 0 && js.GetString("password") == string.Empty)
                    {
                        if (SYS.posetup["VIP_HANDINPUT"] == "YES" || ld_cur_pay <= (SYS.corpid == "501468" ? 1 : 5) && SYS.posetup["debitcash_handinput"] == "YES")
                        {

                        }
                        else
                        {
                            uf_errorwait("储值卡不允许手工输入!");
                            goto L4;
                        }
                    }
                }
				
				// Local copy of the card: the full record is inserted when the card is unknown,
				// otherwise its balance and points are refreshed. The buckets from vip_bags and
				// vip_hyfl are then replaced into vip_bags, and card_money is reset to the sum of
				// nature 00, 01 and 02 buckets. That last update depends on the earlier
				// statements, so the order matters.
				ls_sql = string.Format("select 1 from vip_cards where card_id='{0}'", uf_sql_text(js["card_id"]));
				if (!sqlcnn.Exists(ls_sql))
				{
					ls_sql = ForestJson.to_sql(js, "vip_cards", paymode: "replace", default_fields: "book_id,card_id,card_face,customer_id,card_type,agent_type,vip_type,password,startdate,enddate,stopdate,operator,state,recdate,integral,integral_all,card_money,organ,remark,valitime,lrc");
					sb.AppendLine(ls_sql);
				}
				else
				{
					ls_sql = string.Format("update vip_cards set card_money={1},integral_all={2} where card_id='{0}';", uf_sql_text(js.GetString("card_id")), js.GetDecimal("card_money"), js.GetDecimal("integral_all"));
					sb.AppendLine(ls_sql);
				}
				ls_sql = ForestJson.to_sql(js["vip_bags"], "vip_bags", paymode: "replace", default_fields: "book_id,nature,nature_name,unit,state,card_money,acceptid,startdate,losedate");
				sb.AppendLine(ls_sql);

				ls_sql = ForestJson.to_sql(js["vip_hyfl"], "vip_bags", paymode: "replace", default_fields: "book_id,nature,nature_name,unit,state,card_money,acceptid,startdate,losedate");
				sb.AppendLine(ls_sql);

				ls_sql = string.Format(@"update vip_cards set card_money=ifnull((select sum(card_money) from vip_bags where vip_bags.book_id=vip_cards.book_id and vip_bags.nature in ('00','01','02')),0) 
					where card_id='{0}';", uf_sql_text(js.GetString("card_id")));

				sb.AppendLine(ls_sql);

				// card_all is the same 00/01/02 sum computed in memory, or null when vip_bags is
				// not an array; nature is tested by its position in the string 00,01,02.
				js["card_all"] = (js["vip_bags"] as object[]) != null ? ((js["vip_bags"] as object[])).Sum(row => "00,01,02".IndexOf((row as g.xdic).GetString("nature")) >= 0 ? (row as g.xdic).GetDecimal("card_money") : 0) : (decimal?)null;

				// The batch runs as one transaction; a failure throws the connection's stored
				// exception out of this method.
				if (sb.Length > 10)
				{
					if (!sqlcnn.ExecuteSQLTransaction(sb.ToString()))
						throw sqlcnn.ex;
					sb = new StringBuilder();
				}

				// With debitcard_organctrl YES, only cards of this store pass. Cards from another
				// store listed in debitcard_notallow are refused.
				if (SYS.posetup["debitcard_organctrl"] == "YES" && js.GetString("organ") != SYS.Organ)
				{
					uf_errorwait("本卡不能在本店使用！");
					goto L4;
				}
				
				if(js.GetString("organ") != SYS.Organ && SYS.posetup["debitcard_notallow"] != string.Empty && SYS.posetup["debitcard_notallow"].Contains(js.GetString("organ")))
				{
					uf_errorwait("该卡不允许在本门店使用");
					goto L4;
				}

				// 总计支付 records tenders locally without an online order. Both the in-memory paid
				// amount and the stored tender sum must leave room for rebate plus payment within
				// max(pay_total, pay_sum).
				if (Procfs == "总计支付")
				{
					ls_cardid = ForestJson.GetItem(js, "card_id");
					var ld_card_pre = js.GetDecimal("card_pre");
					ld_cur_pre = js.GetDecimal("cur_pre");
					li_rc = 1;

					if (ld_cur_pre + ld_cur_pay + Bill.paid > Math.Max(Bill.pay_total, Bill.pay_sum))
					{
						uf_errorwait("付款金额不正确!");
						goto L4;
					}

					ls_sql = string.Format("select sum(sum_sell) from salestender where id={0}", Bill.id);
					ld_paid = sqlcnn.GetDecimal(ls_sql);

					if (ld_cur_pre + ld_cur_pay + ld_paid > Math.Max(Bill.pay_total, Bill.pay_sum))
					{
						uf_errorwait("付款金额不正确!");
						goto L4;
					}

					//先支付储值提成
                    if (ld_cur_pre > 0)
					{
						// The rebate is capped by the card's card_pre and by what the bill still
						// owes: card_pre 4, cur_pre 6 and 3 owed give 3. It is recorded first,
						// from vip_hyfl, as a pending tender.
						if (ld_card_pre < ld_cur_pre)
							ld_cur_pre = ld_card_pre;
						if (ld_cur_pre > Bill.pay_total - Bill.paid)
							ld_cur_pre = Bill.pay_total - Bill.paid;

						if (ld_cur_pre > 0)
							li_rc = uf_payment(sqlcnn, "提货卡", js["vip_hyfl"], ld_cur_pre, iw_parent.SYS.Organ, "待结帐");
						if (!(li_rc == 1))
							return 0;

						ld_sum_pre = ld_paid + ld_cur_pre;
					}


					if (ld_cur_pay > 0)
					{
						// Stored value is paid only from buckets of nature 00, 01 or 02.
						js["vip_bags"] = (js["vip_bags"] as object[]).Where(row => "00,01,02".IndexOf((row as g.xdic).GetString("nature")) >= 0);
						li_rc = uf_payment("提货卡", js, ld_cur_pay, iw_parent.SYS.Organ, "待结帐");
						if (!(li_rc == 1))
							return 0;


					}
					goto L3;
				}
				else
                {
                    // Other modes need a positive card amount; zero or less returns 0 without a
                    // message.
                    if(ld_cur_pay <= 0)
                         return 0;

					if (ld_cur_pay + Bill.paid > Math.Max(Bill.pay_total, Bill.pay_sum))
					{
						uf_errorwait("付款金额不正确!");
						goto L4;
					}

					ls_sql = string.Format("select sum(sum_sell) from salestender where id={0}", Bill.id);
					ld_paid = sqlcnn.GetDecimal(ls_sql);
					if (ld_cur_pay + ld_paid > Math.Max(Bill.pay_total, Bill.pay_sum))
					{
						uf_errorwait("付款金额不正确!");
						goto L4;
					}

					// uf_pay splits cur_pay into the parts sent as Parm; a null or empty result
					// aborts with Errmsg.
					pay_info = uf_pay(js, ld_cur_pay);
					if (pay_info == null || pay_info.Count == 0)
					{
						uf_errorwait(Errmsg);
						goto L4;
					}
				}

			}

			// Shared by the online and 立即支付 paths. A sale cannot be paid from a zero balance, a
			// negative balance is refused, and cur_pay × ReturnGoods may not exceed card_money.
			// For a return, ReturnGoods is -1, so the product is negative and the last check
			// passes.
			ls_cardid = ForestJson.GetItem(js, "card_id");
			ls_card_face = ForestJson.GetItem(js, "card_face");
			ls_lrc = ForestJson.GetItem(js, "LRC");
			ld_card_money = js.GetDecimal("card_money");
			ld_cur_pay = js.GetDecimal("cur_pay");

			if(ld_card_money == 0 && ld_cur_pay>0 && Bill.ReturnGoods==1)
            {
				uf_errorwait("提货卡可用余额为0，不允许进行支付！");
				goto L4;
			}
			if (ld_card_money < 0)
            {
				uf_errorwait("提货卡状态错误，请联系系统管理员1！");
				goto L4;
			}
			if(ld_cur_pay * Bill.ReturnGoods > ld_card_money)
            {
				uf_errorwait("提货卡状态错误，请联系系统管理员2！");
				goto L4;
			}

			// Order record sent to the server and stored in vip_orders under ls_billid with state
			// -1; money_info falls back to sourceid.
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
			js["Parm"] = pay_info;
			js["paytype"] = as_cardtype;
			js["organ"] = SYS.Organ;
			js["depart"] = ls_depart;
			js["debittype"] = ls_debittype;
			js["payment"] = ls_payment;
			js["card_id"] = ls_cardid;
			js["card_face"] = ls_card_face;
			js["money_info"] = js.GetString("money_info") == string.Empty ? js["sourceid"] : js["money_info"];


			// 立即支付 turns the 00 to 02 buckets into pending tenders and pays them through
			// uf_salestender_pay, with no online order. vip_bags may be an array or any sequence.
			// The quick-process flag is true only when CardQuickProcess is NO.
			if (Procfs == "立即支付")
			{
				if (js["vip_bags"] is object[])
					js["vip_bags"] = (js["vip_bags"] as object[]).Where(row => "00,01,02".IndexOf((row as g.xdic).GetString("nature")) >= 0);
				else if (js["vip_bags"] is System.Collections.IEnumerable)
					js["vip_bags"] = (js["vip_bags"] as System.Collections.IEnumerable).Cast<object>().Where(row => "00,01,02".IndexOf((row as g.xdic).GetString("nature")) >= 0);
				List<g.xdic> salestender = uf_pay(sqlcnn, "提货卡", js, ld_cur_pay, SYS.Organ, "待结帐") as List<g.xdic>;

				li_rc = uf_salestender_pay(sqlcnn, salestender, false, (SYS.posetup["CardQuickProcess"] != "NO" ? 0 : 1) != 0, true, false);
				if (li_rc != 1)
				{
					uf_errorwait("系统暂时只支持一种后结帐支付方式!");
					return 0;
				}
				else
				{
					// After uf_salestender_pay succeeds, uf_payment runs in json mode with no
					// bucket data; any failure returns 0.
					li_rc = uf_payment(sqlcnn, "提货卡", null, ld_cur_pay, SYS.Organ, "json");
					if (li_rc != 1)
						return 0;
					if (salestender != null)
					{
						ls_result = string.Join(",", salestender.Select(row => row.GetString("line_no")));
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
	(case when salestender.cardtype in ('00','01') then '00' else salestender.cardtype end)", Bill.id, ls_result);
					}
                }

				goto L3;
			}
			else
			{

				// Other modes insert the order locally before calling the server, so the reply can
				// be matched by billid. Insert errors are logged and rethrown.
				ls_sql = ForestJson.to_sql(js, "vip_orders", paymode: "", default_fields: "paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume,money_info");

				try
				{
					sqlcnn.ExecuteTransaction(ls_sql);
				}
				catch (Exception ex)
				{
					g.xerr.save_exception(ex);
					throw ex;
				}
			}

			// The order is read back to confirm the insert before money is requested online.
			ls_sql = string.Format("select 1 from vip_orders where billid='{0}'", uf_sql_text(ls_billid));
            lb_exists = sqlcnn.Exists(ls_sql);
            if (!lb_exists)
            {
                uf_errorwait("POS数据写入vip_orders失败!");
                goto L4;
            }


            // OnlinePay sends the order; its reply is parsed at L2.
            ls_result = zgcard.OnlinePay(g.xjson.to_string(js));
			goto L2;

		L1:
            ls_result = zgcard.GetOnlinePayResult(g.xjson.to_string(js));


		L2:
			jr = g.xjson.to_object(ls_result) as g.xdic;
			ls_return = jr.GetString("status");
			ls_money_info = jr.GetString("money_info");
			//储值卡无法获取交易结果，直接锁定订单
			if (ls_return == "100")
			{
				ls_sql = string.Format(@"update vip_orders set status=100,PRORESULT='超时取消订单！' where billid='{0}' and status=0", uf_sql_text(ls_billid));
				try
				{
					sqlcnn.ExecuteTransaction(ls_sql);
				}
				catch (Exception ex)
				{
					g.xerr.save_exception(ex);
					throw ex;
				}
				goto L4;
			}

			if (ls_return == "404")
			{
				ls_sql = string.Format(@"update vip_orders set status=100,PRORESULT='服务器端订单生成失败！' where billid='{0}' and status=0", uf_sql_text(ls_billid));
				sqlcnn.ExecuteTransaction(ls_sql);
				uf_errorwait("服务器端订单生成失败！");
				goto L4;
			}

			ls_result = jr["proresult"] as string;

			if (ls_return == "-1" || ls_result == null ||  ls_result.Length < 10)
			{
				ls_sql = string.Format(@"update vip_orders set status=-1,PRORESULT='{1}' where billid='{0}' and status=0", uf_sql_text(ls_billid), uf_sql_text(ls_result));
				try
				{
					sqlcnn.ExecuteTransaction(ls_sql);
				}
				catch (Exception ex)
				{
					g.xerr.save_exception(ex);
					throw ex;
				}
				uf_errorwait(ForestJson.GetItem(jr, "PRORESULT"));
				goto L4;
			}

			if (ls_return != "1")
			{
				uf_errorwait("交易失败:" + ls_result);
				goto L4;
			}


			if (zgcard != null)
				zgcard.Close();

			// On success, proresult holds a JSON array of paid parts. Each part with a positive
			// cur_pay (or sum_pay when cur_pay is absent) becomes one tender via uf_payment, and
			// the first failure returns 0.
			var jresult = g.xjson.to_object(ls_result) as object[];

			foreach (g.xdic j1 in jresult)
			{
				ls_region = ForestJson.GetItem(j1, "nature");
				ld_pay = ((System.Collections.Generic.Dictionary<string,object>)j1).ContainsKey("cur_pay") ? j1.GetDecimal("cur_pay") : j1.GetDecimal("sum_pay");
                if (ld_pay <= 0)
                {
                    continue;
                }

				// Payment name: for stored-value or unnamed card types, vip types 55, 66 and 88
				// map to 储值卡, and others take their PT code_list name, defaulting to 提货卡. Any
				// other card type uses as_cardtype itself.
				if (as_cardtype == "储值卡" || as_cardtype == string.Empty)
					switch (ls_vip_type)
					{
						case "55":
						case "66":
						case "88":
							ls_payment = "储值卡";
							break;
						default:
							ls_payment = sqlcnn.GetString("select name from code_list where class='PT' and code='{0}'", ls_vip_type);
							if (ls_payment == string.Empty)
								ls_payment = "提货卡";
							break;
					}
				else
				{
					ls_payment = as_cardtype;
				}

				li_rc = uf_payment(sqlcnn,ls_payment, ld_pay, j1.GetString("card_id"), ls_region,j1.GetString("card_face"), SYS.Organ, ls_billid, 0, decimal.Zero, decimal.Zero,j1.GetString("acceptid"));
				if (!(li_rc == 1))
					return 0;

				ld_paid += ld_pay;
			}

			// Finalises the order with the server status and result, and sets its tenders to
			// status 0 in the same transaction.
			ls_sql = string.Format(@"update vip_orders set status={1},PRORESULT='{2}',money_info='{3}' where billid='{0}';update salestender set status=0 where billid='{0}';", uf_sql_text(ls_billid), ls_return, uf_sql_text(ls_result), uf_sql_text(ls_money_info));
			try
			{
				sqlcnn.ExecuteTransaction(ls_sql);
			}
			catch (Exception ex)
			{
				g.xerr.save_exception(ex);
				throw ex;
			}

			// When money_info is a JSON array, it is stored in vip_bags_his tagged with the bill
			// id. Any error in this step is swallowed, so the payment still succeeds.
			try
			{
				var js_sql = g.xjson.to_object(ls_money_info) as object[];
				if (js_sql != null && js_sql.Length > 0)
				{
					foreach (var obj in js_sql)
					{
						var vb = obj as g.xdic;
						vb["id"] = Bill.id;
					}
					ls_sql = ForestJson.to_sql(js_sql, "vip_bags_his", paymode: "dbms=mariadb&insertfs=replace", default_fields: "", replace_fields: "nd,moditime");
					if (ls_sql != string.Empty)
					{
						try
						{
							sqlcnn.ExecuteTransaction(ls_sql);
						}
						catch (Exception ex)
						{
							g.xerr.save_exception(ex);
							throw ex;
						}
					}
				}
					
			}
            catch
            {

            }

		// The card is attached to the sale only when the bill has no member yet and the card type
		// is not 02 or 04. integral_all plus points booked for the card in the last hour are
		// stored on sales, and Bill takes over the card id, face and vip type.
		L3:
			if ((Bill.vip == null || Bill.vip == string.Empty) && (ls_card_type != "02" && ls_card_type != "04"))
			{
				ls_sql = string.Format("select sum(integral*state) from account_integral where card_id='{0}' and busdate>=date_add(now(),interval -1 hour);", uf_sql_text(ls_cardid));
				var ld_integral = sqlcnn.GetDecimal(ls_sql);

				ls_sql = string.Format(@"update sales set cardid='{1}',card_face='{2}',cardtype='{3}',integral_all={4} where id={0};", Bill.id, uf_sql_text(ls_cardid), uf_sql_text(ls_card_face), uf_sql_text(ls_vip_type), ld_integral_all + ld_integral);


				try
				{
					sqlcnn.ExecuteTransaction(ls_sql);
				}
				catch (Exception ex)
				{
					g.xerr.save_exception(ex);
					throw ex;
				}

				Bill.vip = ls_cardid;
				Bill.card_face = ls_card_face;
				Bill.vip_type = ls_vip_type;
			}

            // li_rc is the last uf_payment result, or 1 from 总计支付. If no reply part had a positive
            // amount, it stays 0.
            return li_rc;

        // Common failure exit; the card server connection is closed when one was opened.
        L4:
            if (zgcard != null)
                zgcard.Close();
            return 0;
        }


        /// <summary>
        /// uf_debitcard_supply returns 0 unconditionally, so this handler returns 0.
        /// </summary>
        public int ue_key_debitcard_supply()
		{
			return uf_debitcard_supply("储值卡", "", "", 1);

		}
        
    }
}
