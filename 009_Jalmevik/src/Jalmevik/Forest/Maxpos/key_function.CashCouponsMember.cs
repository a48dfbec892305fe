/*
 * Member coupon, cash, clear-bill, member-card and stored-value-card keys are handled here as
 * parts of the key-binding class, all working on the shared current bill `Bill` and the `sqlca`
 * connection. The coupon key fetches the member's coupons from the card server and groups them by
 * nature, type and face value. It asks `uf_cardyq` how many coupons of each type the sale's goods
 * earn, and turns the allowed coupons into `微卡券` tender rows posted in one `uf_salestender_pay`
 * call. The cash key works out an amount and checks it against the tenders already stored. The
 * clear key refuses while any settled electronic or card payment exists, and otherwise voids or
 * deletes the bill in one transaction before resetting `Bill`.
 */
using g;
using Velvovio.Devices.Windows;
using Touch.Controls;
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using MySqlConnector;

namespace Jalmevik.Forest.Maxpos
{
	/// <summary>
	/// 按键与功能绑定类
	/// </summary>
	public partial class key_function
	{
		/// <summary>
		/// 会员券优惠
		/// </summary>
		/// <returns></returns>
		public int ue_key_cardyq()
		{
			int li_rtn = 0;
			string ls_sql = string.Empty;
			xdic dic = new xdic();
			List<xdic> item_list = null;
			int i = 0;
			List<xdic> payment_list = new List<xdic>();
			int li_lineno = 0;
			decimal moneyLeft = 0;
			string ls_maxno = string.Empty;
			// Nothing is done for a bill that is not yet saved (`id` not positive) or that is
			// already fully paid.
			if (Bill.id <= 0) return 0;
			if (Bill.paid >= Bill.pay_total) return 0;
			// With no member on the bill, `uf_customerid` is tried once on the exported bill; the
			// second check returns if that still left no member.
			if (Bill.vip == string.Empty)
			{
				dic = Bill.ExportJson(null);
				uf_customerid(dic, this.sqlca, true);
			}
			if (Bill.vip == string.Empty) return 0;
			dic = Bill.ExportJson(null);
			dic["card_id"] = Bill.vip;
			dic["cardid"] = Bill.vip;
			dic["card_face"] = Bill.card_face;
			// A failed connection is reported and any partly opened `zgcard` is closed before
			// returning 0.
			try
			{
				zgcard = uf_server_connect("ServerConfig");
			}
			catch (Exception ex)
			{
				this.uf_errorwait(ex.Message);
				if (zgcard != null) zgcard.Close();
				return 0;
			}
			ls_sql = zgcard.GetCouponList(dic);
			// `GetCouponList` reports failure with the literal string "Error", and the detail is
			// then read from `ErrorMessage`.
			if (ls_sql == "Error")
			{
				this.uf_errorwait(zgcard.ErrorMessage);
				return 0;
			}
			dic = xjson.to_object(ls_sql) as xdic;
			if (dic.GetString("ReturnCode") != "true")
			{
				this.uf_errorwait(dic.GetString("errmsg"));
				return 0;
			}
			else if (dic["Result"] is object[] && (dic["Result"] as object[]).Length > 0)
			{
				item_list = (dic["Result"] as object[]).Cast<xdic>().ToList<xdic>().FindAll(row => row.GetInt32("state") == 1);
			}
			else
			{
				this.uf_errornowait("该会员没有可用折扣券!");
				return 0;
			}
			// Coupons are grouped by (nature, card_type, card_money), so each group shares one
			// rule lookup and one per-group counter `i`.
			var recs = item_list.GroupBy(row => new Tuple<string, string, decimal>
			(
				row.GetString("nature")
				, row.GetString("card_type")
				, row.GetDecimal("card_money")
			));
			// New tender rows continue after the highest existing line number of this bill; the
			// next check forces 1 when the query gives zero or less.
			ls_maxno = string.Format(@"select max(line_no) from salestender where id={0}", Bill.id);
			li_lineno = sqlca.GetInt32(ls_maxno) + 1;
			if (li_lineno <= 0) li_lineno = 1;
			// `moneyLeft` keeps the amount paid before any coupon is added; it is only used to
			// decide the early exit inside the loop.
			moneyLeft = Bill.paid;
            foreach (var rec in recs)
			{
				string ls_xllx = rec.Key.Item1;
				string ls_wkq_type = rec.Key.Item2;
				decimal cmoney = rec.Key.Item3;
				// Rules are looked up with the coupon type as the region, so only promotion rules
				// whose ttype equals this coupon type apply.
				List<xdic> rules = uf_cardyq(this.sqlca, Bill, ls_wkq_type);
				if ((rules == null || rules.Count <= 0) && ls_xllx == "折扣券")
				{
					continue;
				}
				List<xdic> rows = item_list.FindAll(row => row.GetString("card_type") == ls_wkq_type && row.GetInt32("state") == 1 && row.GetString("nature") == ls_xllx && row.GetDecimal("card_money") == cmoney);
				if (rows == null || rows.Count <= 0)
				{
					continue;
				}
				// A `代金券` group with no rule gets limits of 9999 coupons, 99999 max and
				// `decimal.MaxValue` money, so in practice only the remaining balance limits it.
				xdic ls_rule = (rules != null) ? rules.FirstOrDefault() : null;
				if (ls_rule == null && ls_xllx == "代金券") ls_rule = new xdic(new object[] { "amount", 9999, "max_amou", 99999, "rec_money", decimal.MaxValue });
				if (ls_rule == null)
				{
					continue;
				}
				i = 0;
				foreach (var row in rows)
				{
					// Example: amount 2, max_amou 9999, rec_money 30, face value 20. With i=0 and
					// i=1 the products 0 and 20 stay below 30, so two coupons pass. At i=2 the
					// loop stops because i reached amount.
					if (i >= ls_rule.GetDecimal("amount") || i > ls_rule.GetDecimal("max_amou") || i * cmoney >= ls_rule.GetDecimal("rec_money")) break;
					if (moneyLeft > 0 && Bill.paid >= Bill.pay_total) goto abc;  //当金额减到0时退出 并且为参与促销优惠的券
					// A coupon whose face value would bring `paid` to or above `pay_total` is
					// skipped, so coupons never settle the whole bill. Example: total 100, paid
					// 85, a 20 coupon is skipped, but a later 10 coupon in the same group can
					// still be used.
					if (Bill.paid + row.GetDecimal("card_money") >= Bill.pay_total) continue;  // 当使用的券金额大于还剩的付款金额时
					// A coupon number already present in any `salestender` row, on this bill or
					// another, is not used again.
					ls_sql = string.Format("select 1 from salestender where cardid='{0}'", MySqlHelper.EscapeString(row.GetString("card_num") ?? ""));
					if (sqlca.Exists(ls_sql))
					{
						continue;
					}
					xdic rowitem = new xdic();
					rowitem["ReturnGoods"] = Bill.ReturnGoods;//新增退货单  
					rowitem["id"] = Bill.id;
					rowitem["line_no"] = li_lineno;
					rowitem["selldate"] = DateTime.Now;
					rowitem["payment"] = "微卡券";
					rowitem["sum_sell"] = row["card_money"];
					rowitem["sum_price"] = 0;
					rowitem["cardtype"] = row["card_type"];
					rowitem["book_id"] = "";
					rowitem["cardid"] = row["card_num"];   //微卡券的卡号 就是card_num的值 与其他的一致
					rowitem["card_num"] = row["card_num"];  //优惠券卡号，这里单独存储一好处是在打印会员信息时易分清；
					rowitem["card_face"] = "";
					rowitem["acceptid"] = "";
					rowitem["card_money"] = row["card_money"];
					rowitem["organ"] = SYS.OrderNum;
					// The bill id is the current time as yyMMddHHmmss followed by the receipt
					// number.
					rowitem["billid"] = DateTime.Now.ToString("yyMMddHHmmss") + Bill.receipt;
					rowitem["status"] =  -1;
					rowitem["state"] = -1;
					// `Bill.paid` is raised at once so that the checks for the next coupons see
					// the coupons already taken.
					Bill.paid = Bill.paid + row.GetDecimal("card_money");
					payment_list.Add(rowitem);
					li_lineno++;
					i++;
				}
			}
			abc:
			if (payment_list != null && payment_list.Count > 0)
			{
				li_rtn = uf_salestender_pay(this.sqlca, payment_list, false, true, true, false);
				if (li_rtn == 0)
				{
					return 0;
				}
				else
				{
					uf_reload_billinfo();
				}
			}
			return li_rtn;
		}
		/// <summary>
		/// 可用券的优惠规则
		/// </summary>
		/// <param name="hc"></param>
		/// <param name="bs"></param>
		/// <param name="as_region"></param>
		/// <returns></returns>
		public List<xdic> uf_cardyq(IForestConnection hc, bill_status bs, string as_region = "")
		{
			// Builds the lookup parameters from the bill: today's date, the POS id, receipt, bill
			// id, the region (coupon type) and the bill's card type as vip_type.
			xdic tmp = new xdic();
			tmp["tbname"] = "salesitems";
			tmp["selldate"] = DateTime.Today.ToString("yyyy-MM-dd");
			tmp["posid"] = iw_parent.SYS.posid;
			tmp["receipt"] = bs.receipt;
			tmp["region"] = as_region;
			tmp["id"] = bs.id;
			tmp["vip_type"] = bs.cardtype;
			return uf_cardyq(hc, tmp);
		}
		public List<xdic> uf_cardyq(IForestConnection hc, xdic js)
		{
			string ls_sql = string.Empty;
			string ls_ids = string.Empty;
			string ls_tbname = ForestJson.GetItem(js, "tbname");
			// Of these parameters, only the bill id and the escaped region reach the SQL below.
			string ls_selldate = js.GetDateTime("selldate").ToString("yyyy-MM-dd HH:mm:ss");
			string ls_region = ForestJson.GetItem(js, "region");
			string ls_viptype = js.GetString("vip_type");
			int li_id = js.GetInt32("id");
			List<xdic> recs = new List<xdic>();
			List<xdic> res = null;
			// Product-level matches: the bill's item lines whose code is named directly by an
			// active `商品促销送券设置`/`收券规则` entry for this region. When spfw is `全场商品`, lines with
			// selltype up to 9999 qualify; otherwise only lines with selltype 1 or lower do.
			ls_sql = string.Format(@"select 
					salefq_info.billid,
					salesitems.*,
					salefq_info.state	
				from salefq_info,salesitems 
				where salesitems.id={0} 
					and salefq_info.code=salesitems.code
					and salefq_info.enddate>=date_format(now(),'%Y-%m-%d') 
					and salefq_info.startdate<=date_format(now(),'%Y-%m-%d')
					and salefq_info.code=salesitems.code 
					and salefq_info.bill_type='商品促销送券设置' and salefq_info.type='收券规则' 
					and salefq_info.depart='商品'
					and salefq_info.ttype='{1}'
					and salesitems.selltype<=(case when salefq_info.spfw='全场商品' then 9999 else 1 end)
					", li_id, MySqlHelper.EscapeString(ls_region ?? ""));
			res = hc.GetSQLJSon(ls_sql);
			// Category-level matches: the category code must be a prefix of the commodity's sort
			// code, with the longest (most specific) category code first.
			ls_sql = String.Format(@"select
					salefq_info.billid,
					salesitems.*,
					salefq_info.state
				from salesitems,commodity,salefq_info
				where salesitems.id={0}
					and commodity.code=salesitems.code
					and salefq_info.enddate>=date_format(now(),'%Y-%m-%d') 
					and salefq_info.startdate<=date_format(now(),'%Y-%m-%d')
					and salefq_info.bill_type='商品促销送券设置' and salefq_info.type='收券规则' 
					and salefq_info.depart='类别'
					and commodity.sort like concat(salefq_info.code,'%')
					and salefq_info.ttype='{1}'
					and salesitems.selltype<=(case when salefq_info.spfw='全场商品' then 9999 else 1 end)
				order by length(salefq_info.code) desc", li_id, MySqlHelper.EscapeString(ls_region ?? ""));
			List<xdic> res1 = hc.GetSQLJSon(ls_sql);
			// Category matches are added only when no product-level row has the same billid, code
			// and line_no, so a line already matched by a product entry under the same promotion
			// is not counted twice.
			foreach (var rs1 in res1)
			{
				var rs2 = res.FirstOrDefault(row => row.GetString("billid") == rs1.GetString("billid") && row.GetString("code") == rs1.GetString("code") && row.GetInt32("line_no") == rs1.GetInt32("line_no"));
				if (rs2 != null) continue;
				res.Add(rs1);
			}
			var recs1 = res.FindAll(row => row.GetString("state") == "正常");
			if (res == null && (recs1 == null || recs1.Count <= 0)) return null;
			// The collected rows are grouped by promotion billid; those ids become the promotions
			// the final result may contain.
			var groups = res.GroupBy(row => new Tuple<string>(row.GetString("billid")));
			ls_ids = "'" + string.Join("','", groups.Select(row => row.Key.Item1)) + "'";
			// Active `促销送券规则设置` rules with a positive `sum_sell` are read from cheapest to dearest
			// threshold. A max_amou of 0 or null is read as 9999.
			ls_sql = string.Format(@"select salefq_info.*,(case when ifnull(salefq_info.max_amou,0)<=0 then 9999 else salefq_info.max_amou end) as max_amou from salefq_info 
					where salefq_info.enddate>=date_format(now(),'%Y-%m-%d') 
						and salefq_info.startdate<=date_format(now(),'%Y-%m-%d')
						and salefq_info.bill_type='促销送券规则设置'
						and salefq_info.type='收券规则'
						and salefq_info.sum_sell>0 
						and salefq_info.state='正常' 
					order by salefq_info.sum_sell asc", ls_ids);
			recs = hc.GetSQLJSon(ls_sql);
			if (recs == null || recs.Count <= 0) return null;
			// Totals of coupon-type tenders already on this bill, per payment and card type, feed
			// the already-paid and occupied amounts of each rule.
			ls_sql = string.Format("select payment,cardtype,sum(sum_sell) as sum_sell from salestender where id={0} and payment in ('折扣券','代金券','微卡券') group by payment,cardtype", li_id);
			var payments = hc.GetSQLJSon(ls_sql);
			foreach (var rule in recs)
			{
				rule["sum_paid"] = payments.Sum(row => row.GetString("cardtype") == rule.GetString("ttype") ? row.GetDecimal("sum_sell") : 0);
				// `代金券` tenders count in full. Other coupon tenders are scaled by
				// sum_sell/money_pre, so with money_pre 20 and sum_sell 100, 40 of such tenders
				// occupies 200. A zero money_pre counts them as 0.
				rule["占用金额"] = payments.Sum(row => row.GetString("payment") == "代金券" ? row.GetDecimal("sum_sell") : (rule.GetDecimal("money_pre") == 0 ? 0 : row.GetDecimal("sum_sell") / rule.GetDecimal("money_pre") * rule.GetDecimal("sum_sell")));
				// The qualifying sales of a rule are the `sum_sell` of item rows whose promotion
				// billid equals the rule id and whose state is `正常`.
				rule["sum_price"] = res.Sum(row => (row.GetString("billid") == rule.GetString("id") && row.GetString("state") == "正常") ? row.GetDecimal("sum_sell") : 0);
				// Example: sales 250 with threshold 100 give amount 2, which is then capped at
				// max_amou. With money_pre 20 and 10 already paid, rec_money is 2 × 20 − 10 = 30.
				rule["amount"] = Math.Truncate(rule.GetDecimal("sum_price") / rule.GetDecimal("sum_sell"));
				rule["amount"] = rule.GetDecimal("amount") > rule.GetDecimal("max_amou") ? rule["max_amou"] : rule["amount"];
				rule["money"] = rule["sum_sell"];
				rule["rec_money"] = rule.GetDecimal("amount") * rule.GetDecimal("money_pre") - rule.GetDecimal("sum_paid");
			}
			// Only rules for this region that belong to one of the matched promotions are
			// returned.
			return recs.FindAll(row => row.GetString("ttype") == ls_region && groups.Select(row1 => row1.Key.Item1).Contains(row.GetString("id")));
		}

		#region 未用
		public List<xdic> uf_cardyq_backup20230313(IForestConnection hc, xdic js)
		{
			string ls_sql = string.Empty;
			string ls_billid = string.Empty;
			string ls_tbname = ForestJson.GetItem(js, "tbname");
			string ls_selldate = js.GetDateTime("selldate").ToString("yyyy-MM-dd HH:mm:ss");
			string ls_region = ForestJson.GetItem(js, "region");
			string ls_viptype = js.GetString("vip_type");
			int li_id = js.GetInt32("id");
			string ls_ids = string.Empty;
			List<xdic> recs = null;
			decimal ld_price;
			ls_sql = string.Format(@"select 
					salesitems.code,
					commodity.sort,
					sum(salesitems.sum_sell) as sum_sell,
					sum(salesitems.sum_sell) as sum_price,
					sum(salesitems.sum_sell) as sum_cost, 
					(select state from salefq_info where salefq_info.enddate>=date_format(now(),'%Y-%m-%d') 
								and salefq_info.startdate<=date_format(now(),'%Y-%m-%d') 
								and salefq_info.bill_type='商品促销送券设置' and salefq_info.type='收券规则' 
								and ((salefq_info.code=salesitems.code and salefq_info.depart='商品') 
									or (salefq_info.depart='类别' and commodity.sort like concat(salefq_info.code,'%'))) 
								and (ifnull(salefq_info.vip_type,'')='' or salefq_info.vip_type like '%,{1},%')
								and salesitems.selltype < (case when salefq_info.spfw='非特价商品' then 2 else 999999 end)
								and salefq_info.ttype like '{2}%'
									order by (case when salefq_info.depart='商品' then 0 else 1 end),length(salefq_info.code) desc limit 1) as state,
					ifnull((select salefq_info.billid from salefq_info where salefq_info.enddate>=date_format(now(),'%Y-%m-%d') 
								and salefq_info.startdate<=date_format(now(),'%Y-%m-%d') 
								and salefq_info.bill_type='商品促销送券设置' and salefq_info.type='收券规则' 
								and ((salefq_info.code=salesitems.code and salefq_info.depart='商品') 
									or (salefq_info.depart='类别' and commodity.sort like concat(salefq_info.code,'%'))) 
								and (ifnull(salefq_info.vip_type,'')='' or salefq_info.vip_type like '%,{1},%')
								and salesitems.selltype < (case when salefq_info.spfw='非特价商品' then 2 else 999999 end)
								and salefq_info.ttype like '{2}%'
									order by (case when salefq_info.depart='商品' then 0 else 1 end),length(salefq_info.code) desc limit 1),'') as recid
					from salesitems,commodity
					where salesitems.id={0} and commodity.code=salesitems.code and salesitems.type not in ('作废','删除')
					group by salesitems.code,commodity.sort;", li_id, MySqlHelper.EscapeString(ls_viptype ?? ""), MySqlHelper.EscapeString(ls_region ?? ""));
			js["commodity"] = recs = hc.GetSQLJSon(ls_sql).FindAll(row => row.GetString("state") == "正常");
			if (recs.Count <= 0) return null;
			var groups = (js["commodity"] as List<xdic>).GroupBy(row => new Tuple<string>(row.GetString("recid")));
			ls_ids = "'" + string.Join("','", groups.Select(row => MySqlHelper.EscapeString(row.Key.Item1 ?? ""))) + "'";
			ls_sql = string.Format(@"select id,depart,vip_type,ttype,unit,sum_sell as amount,money_pre,startdate,enddate,starttime,endtime,parm from salefq_info
						where id in ({0}) and startdate<='{1}' and enddate>='{1}' and type='收券规则' and state='正常' and money_pre>0
							order by money_pre / sum_sell desc
						", ls_ids, ls_selldate);
			List<xdic> rules = hc.GetSQLJSon(ls_sql);
			ls_sql = string.Format(@"select payment,ifnull(cardtype,'') as region,sum(sum_sell) as sum_sell from salestender
					where id={0} group by payment,ifnull(cardtype,'')
						order by (case when payment in ('折扣券','微卡券') then 0 else 1 end),
								 (case when region='{1}' then 9 else 0 end) asc,
								 region desc", li_id, MySqlHelper.EscapeString(ls_region ?? ""));
			js["payment"] = hc.GetSQLJSon(ls_sql);
			foreach (var row in (js["payment"] as List<xdic>))
			{
				List<xdic> rule1 = rules.FindAll(row1 => row1.GetString("ttype") == row.GetString("region"));
				if (rule1 == null || rule1.Count <= 0) continue;
				foreach (var row1 in rule1)
				{
					row1["sum_paid"] = row1.GetDecimal("sum_paid") + row.GetDecimal("sum_sell");
				}
			}
			foreach (var row in rules)
			{
				row["money"] = row["amount"];
				ld_price = (js["commodity"] as List<xdic>).Sum(row1 => row1.GetString("recid") == row.GetString("id") ? row1.GetDecimal("sum_price") : 0);
				row["rec_money"] = Math.Floor(ld_price / row.GetDecimal("amount")) * row.GetDecimal("money_pre") - row.GetDecimal("sum_paid");
			}
			return rules;
		}
        #endregion
        /// <summary>
        /// 现金付款
        /// </summary>
        /// <returns></returns>
        public int ue_key_cash()
		{
			int li_rtn = 0;
			decimal amt = 0.00m;
			decimal pay = 0.00m;
			string ls_sql = string.Empty;
			// With no numeric input, the amount defaults to total minus paid minus `rulecut`,
			// rounded to one decimal. Example: 35.47 − 10 − 0 + 0.001 = 25.471 gives 25.5. The
			// added 0.001 makes an exact midpoint such as 25.45 round up rather than to the even
			// 25.4.
			if (iCommand == string.Empty || !base_function.IsNumber(iCommand))
			{
				amt = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 1);  //采用Bill计算的rulecut
			}
			else
			{
				// Typed amounts are rounded to two decimals. Example: 12.345 becomes 12.35, which
				// the one-decimal check below then rejects. 12.3 passes that check.
				amt = Math.Round(decimal.Parse(iCommand) + 0.001m, 2);
			}
			// When `CashPayWay` is not `叠加`, existing cash tenders are left out of `pay`. Then
			// only the other tenders count in the checks below.
			ls_sql = string.Format(@"select sum(sum_sell) from salestender where id={0} and payment not in ('{1}')"
				, Bill.id, SYS.posetup["CashPayWay"] != "叠加" ? "现金" : "aaaaaaaaa");
			pay = sqlca.GetDecimal(ls_sql);
			// The new cash plus the other tenders may exceed the total by at most 100.01. Example:
			// total 50 and nothing else paid allows up to 150.01, so 200 is refused.
			if (amt + pay - Bill.pay_total > 100.01m)
			{
				uf_errornowait("付款金额错误!");
				return 0;
			}
			if (pay >= Bill.pay_total)
			{
				uf_errornowait("付款金额大于可付款金额!");
				return 0;
			}
			if (amt <= 0) return 0;
			// Cash must be a whole multiple of 0.10.
			if (amt != Math.Round(amt, 1))
			{
				uf_errorwait("不允许小于0.10元的金额!");
				return 0;
			}
			li_rtn = this.uf_payment("现金", amt, "", "", "", "");
			return li_rtn;
		}
		/// <summary>
		/// 清除本单餐饮
		/// </summary>
		/// <returns></returns>
		public int ue_key_clear()
		{
			string ls_sql = string.Empty;
			string ls_cardid = string.Empty;
			decimal amt = 0;
			string ls_sp = string.Empty;
			//刷卡时不允许作废
			ls_sql = string.Format(@"select payment from salestender 
				where id={0} 
				and ((payment='提货卡' and ifnull(status,0)<>-1)
						or (payment='储值卡' and ifnull(status,0)<>-1)
						or (payment='信用卡' and (ifnull(cardtype,'')<>'' or ifnull(cardid,'')<>''))
						or (payment='平台支付' and ifnull(status,0)<>-1)
						or (payment='积分' and ifnull(status,0)<>-1)
						or (payment='支付宝' and ifnull(billid,'')<>'')
						or (payment='微支付' and ifnull(billid,'')<>'')
						or (payment='翼支付' and ifnull(billid,'')<>'')
						or (payment='微卡券' and ifnull(billid,'')<>'')
						or (payment='银联云闪付' and ifnull(billid,'')<>'')
						or (payment='京东支付' and ifnull(billid,'')<>'')
						or (payment='数币' and ifnull(billid,'')<>'')
						or (payment='QQ钱包' and ifnull(billid,'')<>'')
						or (payment='QQ' and ifnull(billid,'')<>'')
						or (payment='校园卡' and ifnull(card_face,'')<>'')
				) limit 1", Bill.id.ToString());
			ls_sp = sqlca.GetString(ls_sql);
			if (ls_sp != string.Empty)
			{
				uf_errorwait("存在" + ls_sp + "消费,不允许清除!");
				return 0;
			}
			// 查询是否下单成功
			if (Bill.id > 0 && Bill.receipt != string.Empty)
			{
				ls_sql = string.Format(@"select 1 from vip_orders where receipt='{0}' and status in (0,1) and paytype not in ('信用卡','电子钱包') and vip_orders.busdate>=date_add(now(),interval -1 month)", MySqlHelper.EscapeString(Bill.receipt ?? ""));
				if (sqlca.Exists(ls_sql))
				{
					uf_errorwait("当前状态不允许清除!");
					return 0;
				}
			}
			// For member top-up or card-issue bills, clearing is refused once the matching member
			// order is completed (status 1).
			ls_sql = string.Format("select cardid from sales where id={0} and roomid in ('会员充值','会员办卡')", Bill.id.ToString());
			ls_cardid = sqlca.GetString(ls_sql);
			if (ls_cardid != string.Empty)
			{
				ls_sql = string.Format("select 1 from vip_orders where billid='{0}' and status=1", MySqlHelper.EscapeString(ls_cardid ?? ""));
				if (sqlca.Exists(ls_sql))
				{
					uf_errorwait("会员充值已完成,不允许清除!");
					return 0;
				}
			}
			ls_sql = string.Format(@"select 1 from salesitems where id={0} and code='收银续款'", Bill.id);
			if (sqlca.Exists(ls_sql))
			{
				uf_errorwait("收银续款不允许清除!");
				return 0;
			}
			if (Bill.id > 0)
			{
				// A bill with lines is voided through the SQL from `uf_gettotal` with `作废`. Its
				// waste-log entries are marked `清除` and the bill is set to Suspend 8 in both
				// `sales` and `sales_bak`. A bill without lines simply has its items and tenders
				// deleted.
				if (Bill.lastrow > 0)
				{
					ls_sql = uf_gettotal(ref amt, "作废");
					ls_sql += string.Format(@"update sell_waste_day set type='清除' where receipt='{0}' and type not in ('授权操作','删除','作废');
						update sales set Suspend = 8 where id={1};update sales_bak set Suspend = 8 where id={1};", MySqlHelper.EscapeString(Bill.receipt ?? ""), Bill.id);
				}
				else
				{
					ls_sql = string.Format(@"delete from salesitems where id={0};delete from salestender where id={0};update sales set Suspend = 8 where id={0};update sales_bak set Suspend = 8 where id={0};", Bill.id.ToString());
				}
				// All statements run as one transaction; on failure the message is shown and
				// `Bill` is kept.
				try
				{
					sqlca.ExecuteTransaction(ls_sql);
				}
				catch (Exception ex)
				{
					uf_errorwait(ex.Message);
					return 0;
				}
				if (iw_parent.SYS.posetup["print_clearmsg"] == "YES")
				{
					iw_parent.n_printer.uf_printbill(Bill.id, "ALL", "作废", "收银打印机", true);
				}
			}
			// The in-memory bill and the screen are reset even when the bill was never saved.
			Bill = new bill_status();//clear
			iw_parent.ResetSurface(null, "");
			return 1;
		}

		public async Task<int> ue_key_customerid()
		{
			string ls_sql = string.Empty;
			xdic dic = new xdic();
			string ls_cardid = string.Empty;
			bool lb_flag;
			// This query checks whether the saved bill already carries a rule discount or an `xj`
			// amount. It is only run when prices might be refreshed.
			ls_sql = string.Format(@"select 1 from sales where id={0} and (rulecut>0 or xj>0)", Bill.id);
			dic = this.ParmInfo;
			int li_line_no = 1;
			// The swiped card face is copied into `card_id` before the member lookup.
			dic["card_id"] = dic["card_face"];
			var list = GetCustomeridList(dic);
			if (list == null || list.Count <= 0)
			{
				uf_errorwait("无效的会员卡!");
				return 0;
			}
			else if (list.Count > 1)
			{
				foreach (var item in list)
				{
					item["line_no"] = li_line_no++;
				}
				dic = await iw_parent.ShowDialog("Touch.Controls.w_customers_list", list) as xdic;
				if (dic == null) return 0;
			}
			else if (list != null)
			{
				iw_parent.ModifyVipInfo(list.FirstOrDefault());
			}
			ls_cardid = dic.GetString("card_id");
			// Prices are refreshed (`lb_flag` true) only for a bill with state at most 1 and
			// nothing paid, without `ab_yh`, and with no stored rule discount or `xj`. Failures
			// while logging the choice are saved and otherwise ignored.
			if (!(Bill.state <= 1 && Bill.paid == 0m) || Bill.ab_yh)
			{
				lb_flag = false;
				try
				{
					uf_operator_log("会员卡:不刷新商品价格1", "");
				}
				catch (Exception ex)
				{
					g.xerr.save_exception(ex);
				}
			}
			else
			{
				lb_flag = !sqlca.Exists(ls_sql);
				if (lb_flag == false)
				{
					try
					{
						uf_operator_log("会员卡:不刷新商品价格2", "");
					}
					catch (Exception ex)
					{
						g.xerr.save_exception(ex);
					}
				}
				else
				{
					try
					{
						uf_operator_log("会员卡:刷新商品价格3", "");
					}
					catch (Exception ex)
					{
						g.xerr.save_exception(ex);
					}
				}
			}
			return uf_customerid(lb_flag, ls_cardid);
		}
		public int ue_key_debitcard()
		{
			// Stored-value card payment is delegated to `uf_debitcard` with the `储值卡` type and the
			// `立即支付` mode.
			return this.uf_debitcard(this.sqlca, "储值卡", "", "", null, "立即支付");
		}
	}
}
