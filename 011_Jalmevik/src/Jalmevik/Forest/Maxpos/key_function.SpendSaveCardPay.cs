/*
 * Computes the automatic promotion savings for the current bill and records a card payment against
 * it. uf_calculate_ms adds up three kinds of savings from the bill's salesitems: amount-threshold
 * reduction rules, stacked special-price rules and bundle rules. It returns their total and the
 * matched reduction rules in one dictionary, or null when there is no saving. uf_cardpay reads the
 * card's wallet balances, takes off tenders already on this bill, lets uf_pay split the amount
 * across wallets, writes the tender rows in one transaction and then raises Bill.paid. Both
 * methods work on the shared Bill and SYS state, and values put into SQL text go through
 * uf_sqltext.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32;

using g;
using Avalonia.Threading;
using Avalonia.Controls;
using Velvovio;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		/// <summary>
		/// Backslashes and single quotes are doubled so a value stays inside its quoted SQL
		/// literal; for example a'b becomes a''b and a\b becomes a\\b. Convert.ToString turns null
		/// into an empty string.
		/// </summary>
		private static string uf_sqltext(object value)
		{
			return Convert.ToString(value).Replace("\\", "\\\\").Replace("'", "''");
		}

		/// <summary>
		/// 自动满减促销
		/// </summary>
		public object uf_calculate_ms(SQLDbConnection sqlcnn, string as_type)
		{
			string ls_select = string.Empty, ls_ruleid = string.Empty;
			decimal ldc_rule = 0, ldc_sum = 0, ldc_pre = 0, ldc_max = 0, ldc_amou = 0, ldc_sum_sell = 0, ldc_popx = 0, ldc_popm = 0, ldc_popall = 0, ldc_popall1 = 0;
			g.xdic temp = null;
			// popall collects the stacked special-price rows whose group reached its quantity
			// threshold.
			List<g.xdic> tempx = null, tempy = null, tempz = null, popall = new List<g.xdic>();
			g.xdic data = new g.xdic();

			// Holds the line_no values of bill lines already claimed by a promotion group, so one
			// line is never counted twice; the bundle section clears and reuses it.
			List<string> ls_billid = new List<string>();

			// With no connection given, a clone of sqlca is opened and the method calls itself
			// with it; the finally block closes the clone even when the calculation throws.
			if (sqlcnn == null)
			{
				sqlcnn = sqlca.Clone() as SQLDbConnection;
				sqlcnn.Open();
				try
				{
					return uf_calculate_ms(sqlcnn, as_type);
				}
				finally
				{
					sqlcnn.Close();
				}
			}

			// No savings are computed once anything is paid, when the sales row already has a
			// positive rulecut, or for a return bill that has a room id.
			if (Bill.paid > 0) return null;

			ls_select = string.Format(@"select 1 from sales where id={0} and rulecut>0", Bill.id);
			if (sqlcnn.Exists(ls_select)) return null;
			if (Bill.ReturnGoods == -1 && Bill.roomid != string.Empty) return null;

			// Picks reduction rules active today for this organ whose threshold sum_sell is at
			// most the bill total; a missing or non-positive max_amou becomes 99999 so the cap
			// rarely binds. Rows come per id with the highest threshold first.
			ls_select = string.Format(@"select id,sum_sell,money_pre,(case when ifnull(max_amou,0)<=0 then 99999 else max_amou end) as max_amou from salefq_info 
	where enddate>=date_format(now(),'%Y-%m-%d')
		and startdate<=date_format(now(),'%Y-%m-%d')
		and salefq_info.organ='{1}'
		and money_pre>0
		and type='满省' and ifnull(billid,'')='' and bill_type='促销送券规则设置'
		and sum_sell<={2}
		-- and exists(select 1 from salesitems,salefq_info s1 where salesitems.id={0} and s1.code=salesitems.code and s1.billid=salefq_info.id)
		order by id asc,sum_sell desc
	", Bill.id, uf_sqltext(SYS.Organ), Bill.total);

			List<g.xdic> ideax = sqlcnn.GetSQLJSon(ls_select);
			foreach (g.xdic idea in ideax)
			{
				ls_ruleid = idea.GetString("id");
				ldc_rule = idea.GetDecimal("sum_sell");
				ldc_pre = idea.GetDecimal("money_pre");
				ldc_max = idea.GetDecimal("max_amou");
				ldc_sum = 0;

				// Because tiers of one rule come highest threshold first, once a tier of this id
				// is marked 正常 the lower tiers are skipped.
				tempx = ideax.FindAll(row => row.GetString("id") == ls_ruleid && row.GetString("state") == "正常");
				if (tempx != null && tempx.Count > 0) continue;

				// For each live bill line, this reads the rule's state from an item-level entry
				// matched by code and from a category-level entry matched by sort prefix; both
				// honour vip_type, and 非特价商品 scope allows only selltype below 2.
				ls_select = string.Format(@"select 
						salesitems.line_no,
						salesitems.code,
						salesitems.amount,
						salesitems.sum_sell,
						(select state from salefq_info where salefq_info.billid='{1}' and salefq_info.bill_type='商品满省促销设置' 
								and salefq_info.enddate>=date_format(now(),'%Y-%m-%d') and salefq_info.startdate<=date_format(now(),'%Y-%m-%d')
								and salefq_info.code=salesitems.code and salefq_info.depart='商品' 
								and (ifnull(salefq_info.vip_type,'')='' or salefq_info.vip_type like '%,{2},%')
								and salesitems.selltype < (case when salefq_info.spfw='非特价商品' then 2 else 999999 end)
									order by (case when salefq_info.depart='商品' then 0 else 1 end),length(salefq_info.code) desc limit 1) as state,
						(select state from salefq_info where salefq_info.billid='{1}' and salefq_info.bill_type='商品满省促销设置' 
								and salefq_info.enddate>=date_format(now(),'%Y-%m-%d') and salefq_info.startdate<=date_format(now(),'%Y-%m-%d')
								and (salefq_info.depart='类别' and commodity.sort like concat(salefq_info.code,'%')) 
								and (ifnull(salefq_info.vip_type,'')='' or salefq_info.vip_type like '%,{2},%')
								and salesitems.selltype < (case when salefq_info.spfw='非特价商品' then 2 else 999999 end)
									order by (case when salefq_info.depart='商品' then 0 else 1 end),length(salefq_info.code) desc limit 1) as sState
				from salesitems,commodity
					where salesitems.id={0}
						and salesitems.code=commodity.code
						and salesitems.type not in ('作废','删除')", Bill.id, uf_sqltext(ls_ruleid), uf_sqltext(Bill.vip_type));

				tempx = sqlcnn.GetSQLJSon(ls_select);
				// Lines whose item-level state reads as empty take the category-level state, so an
				// item entry wins over its category.
				var empty = tempx.FindAll(row => row.GetString("state") == "");
				foreach (var idempty in empty)
				{
					idempty["state"] = idempty["sState"];
				}
				// Only lines in state 正常 count toward the rule threshold.
				ldc_sum += tempx.Sum(row => row.GetString("state") == "正常" ? row.GetDecimal("sum_sell") : 0);

				if (ldc_sum < idea.GetDecimal("sum_sell"))
				{
					continue;
				}
				else
				{
					idea["state"] = "正常";
				}

				// The saving is money_pre once per full threshold: a sum of 250 with threshold 100
				// and money_pre 20 gives Truncate(2.5) × 20 = 40, then capped at max_amou.
				ldc_amou = Math.Truncate(ldc_sum / ldc_rule) * ldc_pre;
				if (ldc_amou > ldc_max) ldc_amou = ldc_max;

				idea["sum_price"] = ldc_sum;
				idea["sum_pre"] = ldc_amou;
				ldc_sum_sell += ldc_amou;
			}




			// 计算叠加特价
			ldc_popall = 0;
			#region post
			// Product-level stacked special prices. For the (商品) bill type the code is appended to
			// billid, so each product forms its own group, and those rows are sorted first.
			ls_select = string.Format(@"select 
						concat(pop_info.billid,(case when pop_info.bill_type='商品叠加特价促销(商品)' then pop_info.code else '' end)) as billid,
						pop_info.amount,
						pop_info.spec_price,
						pop_info.agio,
						salesitems.amount as sAmount,
						salesitems.sum_sell,
						salesitems.line_no,
						pop_info.bill_type,
						'商品' as type
					from pop_info,salesitems
					where salesitems.id={0}
						and salesitems.selltype<2
						and salesitems.type not in ('删除','作废')
						and pop_info.bill_type in ('商品叠加特价促销','商品叠加特价促销(商品)')
						and pop_info.code=salesitems.code
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and ((pop_info.vip_type like '%{1}%' and '{1}'<>'') or pop_info.vip_type='') 
						and pop_info.corpid='{2}'
						and pop_info.organ='{3}'
					order by (case when pop_info.bill_type='商品叠加特价促销(商品)' then 1 else 0 end) desc,pop_info.amount desc
						", Bill.id, uf_sqltext(Bill.vip_type), uf_sqltext(SYS.corpid), uf_sqltext(SYS.Organ));
			tempx = sqlcnn.GetSQLJSon(ls_select);
			ls_select = string.Format(@"select 
						pop_info.billid,
						pop_info.amount,
						pop_info.spec_price,
						pop_info.agio,
						salesitems.amount as sAmount,
						salesitems.sum_sell,
						salesitems.line_no,
						pop_info.bill_type,
						'类别' as type
					from pop_info,salesitems,commodity
					where salesitems.id={0}
						and salesitems.selltype<2
						and salesitems.type not in ('删除','作废')
						and commodity.code=salesitems.code
						and pop_info.bill_type in ('商品叠加特价促销')
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and commodity.sort like concat(pop_info.code,'%')
						and ((pop_info.vip_type like '%{1}%' and '{1}'<>'') or pop_info.vip_type='') 
						and pop_info.spfw='类别'
						and pop_info.corpid='{2}'
						and pop_info.organ='{3}'
					group by
						pop_info.billid,
						pop_info.amount,
						pop_info.spec_price,
						pop_info.agio,
						salesitems.amount,
						salesitems.sum_sell,
						salesitems.line_no,
						pop_info.bill_type
					order by length(pop_info.code) desc,pop_info.amount desc
						", Bill.id, uf_sqltext(Bill.vip_type), uf_sqltext(SYS.corpid), uf_sqltext(SYS.Organ));
			// Category-level matches are added only for lines without a product-level match. Rows
			// from the first query are all typed 商品 whatever their bill_type.
			tempy = sqlcnn.GetSQLJSon(ls_select);
			foreach (var row in tempy)
			{
				List<g.xdic> found = tempx.FindAll(row1 => row1.GetString("line_no") == row.GetString("line_no") && row1.GetString("type") == "商品");
				if (found != null && found.Count > 0) continue;
				tempx.Add(row);
			}
			ls_select = string.Format(@"select 
						pop_info.billid,
						pop_info.amount,
						pop_info.spec_price,
						pop_info.agio,
						salesitems.amount as sAmount,
						salesitems.sum_sell,
						salesitems.line_no,
						pop_info.bill_type,
						'供应商' as type
					from pop_info,salesitems,commodity
					where salesitems.id={0}
						and salesitems.selltype<2
						and salesitems.type not in ('删除','作废')
						and commodity.code=salesitems.code
						and pop_info.bill_type in ('商品叠加特价促销')
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and commodity.provider=pop_info.code
						and ((pop_info.vip_type like '%{1}%' and '{1}'<>'') or pop_info.vip_type='') 
						and pop_info.spfw='供应商'
						and pop_info.corpid='{2}'
						and pop_info.organ='{3}'
					group by
						pop_info.billid,
						pop_info.amount,
						pop_info.spec_price,
						pop_info.agio,
						salesitems.amount,
						salesitems.sum_sell,
						salesitems.line_no,
						pop_info.bill_type
					order by length(pop_info.code) desc,pop_info.amount desc
						", Bill.id, uf_sqltext(Bill.vip_type), uf_sqltext(SYS.corpid), uf_sqltext(SYS.Organ));
			tempz = sqlcnn.GetSQLJSon(ls_select);
			// Supplier-level matches are added under the same rule as the category rows.
			foreach (var row in tempz)
			{
				List<g.xdic> found = tempx.FindAll(row1 => row1.GetString("line_no") == row.GetString("line_no") && row1.GetString("type") == "商品");
				if (found != null && found.Count > 0) continue;
				tempx.Add(row);
			}

			// 按金额正常计算
			var popx = tempx.GroupBy(row => new Tuple<string, decimal, int>(row.GetString("billid"), row.GetDecimal("amount"), row.GetInt32("agio")));
			foreach (var row in popx)
			{
				// Only the group's lines not yet claimed by an earlier group are taken. If their
				// quantity reaches the threshold, all of them are claimed; for example threshold 3
				// with lines of 2 and 1 units gives 3 ≥ 3.
				tempy = tempx.FindAll(row1 => row1.GetString("billid") == row.Key.Item1 && row1.GetDecimal("amount") == row.Key.Item2 && row1.GetInt32("agio") == row.Key.Item3 && !ls_billid.Contains(row1.GetString("line_no")));
				ldc_popx = tempx.Sum(row1 => row1.GetString("billid") == row.Key.Item1 && row1.GetDecimal("amount") == row.Key.Item2 && row1.GetInt32("agio") == row.Key.Item3 && !ls_billid.Contains(row1.GetString("line_no")) ? row1.GetDecimal("sAmount") : 0);
				if (ldc_popx >= row.Key.Item2 && tempy != null && tempy.Count > 0)
				{
					popall.AddRange(tempy);
					ls_billid.AddRange(tempy.Select(row1 => row1.GetString("line_no")));
				}
			}

			// 计算价格
			foreach (var row in popall)
			{
				// A (商品) row uses spec_price when it is positive and below the unit price;
				// otherwise agio is taken as a percentage. Example: sum_sell 30, 3 units,
				// spec_price 8 gives 24, a saving of 6; agio 90 on 30 gives 27, a saving of 3.
				if (row.GetString("bill_type") == "商品叠加特价促销(商品)" && row.GetDecimal("spec_price") > 0 && row.GetDecimal("spec_price") < row.GetDecimal("sum_sell") / row.GetDecimal("sAmount"))
				{
					ldc_popm = Math.Round(row.GetDecimal("spec_price") * row.GetDecimal("sAmount"), 2);
				}
				else
				{
					ldc_popm = Math.Round(row.GetDecimal("sum_sell") * row.GetDecimal("agio") * 0.01m, 2);
				}
				ldc_popall += row.GetDecimal("sum_sell") - ldc_popm;
			}
			#endregion

			// 计算搭配促销
			ldc_popall1 = 0;

			#region pop2
			// Bundle promotions run only for a bill with a positive id. tempz is emptied here to
			// hold the rows split off below.
			if (Bill.id > 0)
			{
				ls_billid.Clear();
				if (tempz == null) tempz = new List<g.xdic>();
				tempz.Clear();
				// Within a bundle, lines are ordered by unit price with the highest first, so the
				// dearest units fill the bundle.
				ls_select = string.Format(@"select 
						pop_info.billid,
						ifnull(pop_info.amount,0) as sAmou,
						pop_info.spec_price,
						pop_info.agio as aAgio,
						salesitems.*,
						salesitems.sum_sell as sum_sell1
					from pop_info,salesitems
					where salesitems.id={0}
						and salesitems.type not in ('删除','作废')
						and salesitems.selltype not in (61)
						and pop_info.bill_type in ('商品搭配促销')
						and pop_info.code=salesitems.code
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and ((pop_info.vip_type like '%{1}%' and '{1}'<>'') or pop_info.vip_type='') 
						and ifnull(pop_info.amount,0)>0
						and pop_info.corpid='{2}'
						and pop_info.organ='{3}'
					order by pop_info.billid desc,salesitems.sum_sell / salesitems.amount desc,salesitems.line_no asc
						", Bill.id, uf_sqltext(Bill.vip_type), uf_sqltext(SYS.corpid), uf_sqltext(SYS.Organ));
				tempx = sqlcnn.GetSQLJSon(ls_select);
				// The key is bundle id, bundle size sAmou and bundle price spec_price.
				var pop2 = tempx.GroupBy(row => new Tuple<string, decimal, decimal>(row.GetString("billid"), row.GetDecimal("sAmou"), row.GetDecimal("spec_price")));
				foreach (var row in pop2)
				{
					tempy = tempx.FindAll(row1 => row1.GetString("billid") == row.Key.Item1 && row1.GetDecimal("sAmou") == row.Key.Item2 && row1.GetDecimal("spec_price") == row.Key.Item3 && !ls_billid.Contains(row1.GetString("line_no")));
					// This gives the largest whole number of bundles in the unclaimed quantity:
					// size 3 with lines of 2 and 2 units gives Truncate(4/3) × 3 = 3.
					ldc_popx = Math.Truncate(tempy.Sum(row1 => row1.GetDecimal("amount")) / row.Key.Item2) * row.Key.Item2;
					if (ldc_popx < row.Key.Item2)
					{
						continue;
					}
					else
					{
						ldc_sum = 0;
						foreach (var row1 in tempy)
						{
							if (ldc_sum > ldc_popx)
							{
								break;
							}
							// A whole line that fits is priced at spec_price/sAmou per unit and
							// marked selltype 61.
							if (ldc_sum + row1.GetDecimal("amount") <= ldc_popx)
							{
								row1["sum_sell"] = Math.Round(row1.GetDecimal("amount") * row.Key.Item3 / row.Key.Item2, 2);
								row1["selltype"] = 61;
								row1["discount"] = row1.GetDecimal("price") * row1.GetDecimal("amount") - row1.GetDecimal("sum_sell");
								ldc_sum += row1.GetDecimal("amount");
								ls_billid.Add(row1.GetString("line_no"));
							}
							else if (ldc_sum < ldc_popx)
							{
								temp = ForestJson.Clone(row1);
								temp["line_no"] = Bill.lastrow + 1;
								temp["target_amou"] = temp.GetDecimal("amount") - (ldc_popx - ldc_sum);
								temp["sum_sell"] = Math.Round(temp.GetDecimal("sum_sell") / temp.GetDecimal("amount") * temp.GetDecimal("target_amou"), 2);
								temp["amount"] = temp["target_amou"];
								temp["discount"] = Math.Round(temp.GetDecimal("price") * temp.GetDecimal("amount") - temp.GetDecimal("sum_sell"), 2);
								temp["sum_sell1"] = row1.GetDecimal("sum_sell1") / row1.GetDecimal("amount") * temp.GetDecimal("target_amou");
								tempz.Add(temp);

								row1["selltype"] = 61;
								row1["amount"] = row1.GetDecimal("amount") - temp.GetDecimal("target_amou");
								row1["sum_sell"] = Math.Round(row.Key.Item3 / row.Key.Item2 * row1.GetDecimal("amount"), 2);
								row1["discount"] = row1.GetDecimal("price") * row1.GetDecimal("amount") - row1.GetDecimal("sum_sell");
								row1["sum_sell1"] = row1.GetDecimal("sum_sell1") - temp.GetDecimal("sum_sell1");
								ldc_sum += row1.GetDecimal("amount");
								ls_billid.Add(row1.GetString("line_no"));
							}
						}
						// This corrects rounding so bundled lines total exactly bundles ×
						// spec_price. With price 10 for 3, three units at 3.33 give 9.99, and the
						// −0.01 difference is moved onto the first bundled row.
						decimal ldc_sumx = tempy.Sum(row1 => row1.GetInt32("selltype") == 61 ? row1.GetDecimal("sum_sell") : 0) - ldc_popx / row.Key.Item2 * row.Key.Item3;
						if (ldc_sumx != 0)
						{
							var row1 = tempy.FirstOrDefault(row2 => row2.GetInt32("selltype") == 61);
							row1["sum_sell"] = row1.GetDecimal("sum_sell") - ldc_sumx;
							row1["discount"] = row1.GetDecimal("price") * row1.GetDecimal("amount") - row1.GetDecimal("sum_sell");
						}
					}
				}
				if (tempz != null && tempz.Count > 0) tempx.AddRange(tempz);
				// Split-off clones keep the selltype they were read with, so only bundled
				// quantities add sum_sell1 − sum_sell to the saving.
				ldc_popall1 = tempx.Sum(row => row.GetInt32("selltype") == 61 ? row.GetDecimal("sum_sell1") - row.GetDecimal("sum_sell") : 0);
			}
			#endregion

			// The result carries the combined saving and the reduction rules marked 正常; null is
			// returned when the combined saving is not positive.
			data["sum_pre"] = ldc_sum_sell + ldc_popall + ldc_popall1;
			data["rule"] = ideax == null ? null : ideax.FindAll(row => row.GetString("state") == "正常").ToList();
			if (ldc_sum_sell + ldc_popall + ldc_popall1 <= 0) data = null;

			return data;
		}

		/// <summary>
		/// 卡片支付
		/// </summary>
		public int uf_cardpay(BaseConnection hc, g.xdic js)
		{
			StringBuilder sql = new StringBuilder();
			string ls_cmd = string.Empty, ls_cardnum = string.Empty, ls_page = string.Empty, ls_sysno = string.Empty;
			// js must supply card_id and a positive sum_pay, or an exception is thrown before any
			// database work.
			decimal ldc_pay = js.GetDecimal("sum_pay"), ldc_money = 0;
			List<g.xdic> tempx = null;
			g.xdic temp = null;

			ls_cardnum = js.GetString("card_id");
			if (ls_cardnum == string.Empty) throw new Exception("卡号未正确设置");
			if (ldc_pay <= 0) throw new Exception("付款金额错误!");

			temp = GetCardMoney(hc, ls_cardnum, "", "", "");
			if (temp == null) throw new Exception("卡信息读取失败!");
			// When either setup option is NO, paying with the printed face number is refused,
			// detected as the entered number equalling card_face.
			if ((SYS.posetup["cardface_pay"].ToUpper() == "NO" || SYS.posetup["BarcodeCardPay"].ToUpper() == "NO") && temp.GetString("card_face") == ls_cardnum) throw new Exception("此卡状态异常,不允许进行消费(卡面号消费)!");

			// vip_bags holds the card's wallets, each matched to tenders through its nature.
			var payc = temp["vip_bags"] as object[];
			// Tenders already on this bill for this card with status -1 or -2 are taken off the
			// matching wallet, so the same balance is not spent twice.
			ls_cmd = string.Format("select * from salestender where id={0} and cardid='{1}' and status in (-1,-2)", Bill.id, uf_sqltext(temp.GetString("card_id")));
			tempx = sqlca.GetSQLJSon(ls_cmd);
			foreach (var row in tempx)
			{
				var rowc = payc.FirstOrDefault(row1 => (row1 as g.xdic).GetString("nature") == row.GetString("cardtype")) as g.xdic;
				if (rowc == null) continue;
				rowc["card_money"] = rowc.GetDecimal("card_money") - row.GetDecimal("sum_sell");
			}

			// This is a substring test: a nature such as 01 counts because it occurs in
			// "00,01,02". The result is the balance before this payment.
			ldc_money = payc.Sum(row => "00,01,02".IndexOf((row as g.xdic).GetString("nature")) >= 0 ? (row as g.xdic).GetDecimal("card_money") : 0);

			// uf_pay splits the amount across wallets; a null or empty result is treated as
			// insufficient balance.
			tempx = uf_pay(payc, ldc_pay);

			if (tempx == null || tempx.Count <= 0) throw new Exception("卡余额不足以完成本次支付!");

			foreach (var row in tempx)
			{
				row["cardid"] = temp.GetString("card_id");
				row["card_face"] = temp.GetString("card_face");
				row["card_money"] = ldc_money;
			}

			// The same rows and columns go into salestender and salestender_bak, and both inserts
			// run in one transaction.
			ls_cmd = ForestJson.to_sql(tempx, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,cardtype,cardid,card_face,acceptid,card_money,organ,billid,status");
			sql.AppendLine(ls_cmd);
			ls_cmd = ForestJson.to_sql(tempx, "salestender_bak", "", "id,line_no,selldate,payment,sum_sell,sum_price,cardtype,cardid,card_face,acceptid,card_money,organ,billid,status");
			sql.AppendLine(ls_cmd);

			try
			{
				sqlca.ExecuteTransaction(sql.ToString());
			}
			catch (Exception ex)
			{
				xerr.save_exception(ex);
				// The error is logged and rethrown, so Bill.paid and ParmInfo stay unchanged when
				// the write fails.
				throw ex;
			}

			// Once Bill.paid is positive, uf_calculate_ms returns null for this bill.
			Bill.paid += tempx.Sum(row => row.GetDecimal("sum_sell"));

			ParmInfo = new g.xdic(new object[] { "trade_status", "TRADE_SUCCESS" });

			return 1;
		}
	}
}
