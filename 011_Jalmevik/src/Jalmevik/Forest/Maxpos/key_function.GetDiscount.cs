/*
 * Applies the store's promotions to the current bill in stages and collects each stage's saving in
 * a dictionary returned to the caller. Bundle promotions are computed in memory over the bill's
 * lines and written back by deleting and re-inserting them; threshold promotions are applied
 * through batched UPDATE statements; member pickup lines come from uf_hyth. After the bundle and
 * threshold writes, uf_reload_billinfo is called and the drop in Bill.pay_total across that call
 * is taken as the saving. Depending on ab_exec and an optional confirmation dialog, the result is
 * kept by setting sales.xj to 1 or reverted from a snapshot taken before any change. When no
 * saving is found, a card-payment discount stage runs instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Jalmevik.Ava;
using xdic = g.xdic;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		/// <summary>
		/// Returns null when the bill has no id or already has xj&gt;0. Otherwise it returns the
		/// savings dictionary if the discounts are kept, or a dictionary holding only ReturnCode
		/// CANCEL when they were reverted. With ab_exec false, any saving found is reverted.
		/// </summary>
		public async Task<object> uf_get_discount(bool ab_exec = false)
		{
			string ls_sql = string.Empty, ls_billid = string.Empty, ls_code = string.Empty;
			// li_loop starts at 99999, a sentinel above any real set count, so the first
			// Math.Truncate result replaces it; values of 9999 or more are later treated as no
			// complete set.
			decimal li_loop = 99999, ld_sum_sell, ld_discount = 0, ld_total = 0, ld_cur_pay;
			StringBuilder sb = new StringBuilder();
			// dic gathers keys such as 优惠前金额, 优惠项目 and 总优惠金额; __rs carries a loop count that marks
			// whether any bundle bill applied.
			xdic dic = new xdic(), __rs = new xdic();
			List<xdic> salesitems = null, salesitems_bak = null, list = new List<xdic>(), list2 = new List<xdic>(), __salesitems = new List<xdic>(), __salesitems1 = new List<xdic>(), __salesitems2 = new List<xdic>(), __salesitems3 = new List<xdic>(), rss = new List<xdic>();
			int li_line_no = 0;

			Bill.ab_yh = false;
			// xj>0 is what the keep path near the end sets, so a second call on an already
			// discounted bill returns null without touching it.
			ls_sql = string.Format("select 1 from sales where id={0} and xj>0", Bill.id);
			if (Bill.id <= 0 || sqlca.Exists(ls_sql))
			{
				return null;
			}

			// The pay_total before any promotion; the bundle saving is measured against it.
			dic["优惠前金额"] = Bill.pay_total;

			if (Bill.lastrow >= 1)
			{
				//捆绑促销
				ls_sql = string.Format(@"select 
					salesitems.*,
					commodity.name,
					commodity.spec,
					commodity.unit,
					commodity.sort,
					commodity.provider,
					commodity.nature,
					'正常' as state
				from salesitems inner join commodity on commodity.code=salesitems.code
				where salesitems.id={0} 
					and salesitems.type not in ('作废','删除')", Bill.id);

				// The same query runs twice: salesitems is changed in memory, while salesitems_bak
				// stays as the untouched snapshot that the revert path re-inserts.
				salesitems = sqlca.GetSQLJSon(ls_sql);
				salesitems_bak = sqlca.GetSQLJSon(ls_sql);

				// Lines split off in memory get numbers after Bill.lastrow so they do not clash
				// with existing line_no values.
				li_line_no = Bill.lastrow;
				if (salesitems != null && salesitems.Count > 0)
				{
					// Collects each distinct bundle bill that is active today and covers at least
					// one code on this bill.
					ls_sql = string.Format(@"select pop_info.billid from pop_info,salesitems where salesitems.id={0} and salesitems.type not in ('删除','作废') and pop_info.code=salesitems.code
					and pop_info.bill_type='商品捆绑促销单' and pop_info.enddate>=date_format(now(),'%Y-%m-%d') 
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d') group by pop_info.billid", Bill.id);
					var bill = sqlca.GetSQLJSon(ls_sql);
					if (bill != null && bill.Count > 0)
					{
						foreach (xdic b1 in bill)
						{
							// Reset for each bundle bill so its set count is computed on its own.
							li_loop = 99999;
							// If any row of this bundle bill ended before today, the whole bundle
							// is skipped.
							ls_sql = string.Format("select 1 from pop_info where billid='{0}' and enddate<date_format(now(),'%Y-%m-%d')", uf_sql_text(b1["billid"]));
							//活动时间已经结束，不允许使用促销
							if (sqlca.Exists(ls_sql))
							{
								continue;
							}

							// The left join gives one row per bundle component with the quantity
							// of that code on the bill, leaving out lines already at selltype 35,
							// and only for components whose depart belongs to the current organ.
							ls_sql = string.Format(@"select pop_info.code,pop_info.amount,pop_info.spec_price,sum(salesitems.amount) as total_amou from pop_info left join salesitems
						on salesitems.id={0} and salesitems.code=pop_info.code and salesitems.selltype<>35 and salesitems.type not in ('作废','删除')
						where pop_info.billid='{1}' and ifnull(pop_info.code,'')<>''
							and exists(select 1 from sys_depart where sys_depart.organ='{2}' and sys_depart.code=pop_info.depart)
						group by pop_info.code,pop_info.amount,pop_info.spec_price", Bill.id, uf_sql_text(b1.GetString("billid")), uf_sql_text(SYS.Organ));
							var pop_info = sqlca.GetSQLJSon(ls_sql);
							b1["pop_info"] = pop_info;
							foreach (xdic p1 in pop_info)
							{
								// The number of complete sets is the minimum over components of
								// truncate(quantity on bill / quantity per set). Example:
								// components needing 2 and 3 with 5 and 7 on the bill give 2 and
								// 2, so li_loop is 2; a component absent from the bill gives 0 and
								// the bundle is skipped.
								decimal li_index = Math.Truncate(p1.GetDecimal("total_amou") / p1.GetDecimal("amount"));
								if (li_index < li_loop)
								{
									li_loop = li_index;
								}
							}

							if (li_loop <= 0 || li_loop >= 9999)
							{
								continue;
							}

							b1["loop"] = li_loop;
							// This value is tested after the loop to decide whether any bundle was
							// applied.
							__rs["loop"] = b1.GetDecimal("loop") + li_loop;
							foreach (xdic p1 in pop_info)
							{
								ls_code = p1.GetString("code");
								// cur_amou is how much of this component still needs the bundle
								// price; it is consumed line by line below.
								p1["cur_amou"] = p1.GetDecimal("amount") * li_loop;
								// Excluding selltype 35 keeps lines already priced by an earlier
								// bundle bill from being priced a second time.
								List<xdic> rows = salesitems.FindAll(row => row.GetString("code") == ls_code && row.GetString("type") != "作废" && row.GetString("type") != "删除" && row.GetInt32("selltype") != 35);
								foreach (xdic s1 in rows)
								{
									if (p1.GetDecimal("cur_amou") == 0)
									{
										break;
									}

									// A whole line fits: it takes the bundle price only when that
									// is cheaper than its current sum_sell, and its quantity comes
									// off cur_amou either way.
									if (p1.GetDecimal("cur_amou") >= s1.GetDecimal("amount"))
									{
										if (s1.GetDecimal("sum_sell") > s1.GetDecimal("amount") * p1.GetDecimal("spec_price"))
										{
											s1["selltype"] = 35;
											s1["sum_sell"] = s1.GetDecimal("amount") * p1.GetDecimal("spec_price");
											s1["sell_price"] = p1["spec_price"];
										}

										p1["cur_amou"] = p1.GetDecimal("cur_amou") - s1.GetDecimal("amount");
									}
									else
									{
										// The line holds more than what remains, so it is split: a
										// copy keeps the excess at the original unit price and the
										// original keeps cur_amou. Example: amount 6, sum_sell 60,
										// cur_amou 4, spec_price 8 gives a copy with amount 2,
										// sum_sell 20, sell_price 10, and an original with amount
										// 4, sum_sell 32, selltype 35.
										var s2 = new xdic();
										foreach (KeyValuePair<string, object> v in s1)
										{
											s2[v.Key] = v.Value;
										}

										li_line_no++;
										s2["sum_sell"] = s2.GetDecimal("sum_sell") / s2.GetDecimal("amount") *
											(s1.GetDecimal("amount") - p1.GetDecimal("cur_amou"));
										s2["amount"] = s1.GetDecimal("amount") - p1.GetDecimal("cur_amou");
										s2["sell_price"] = Math.Round(s2.GetDecimal("sum_sell") / s2.GetDecimal("amount"), 2);
										s2["line_no"] = li_line_no;
										// The copy goes into salesitems, not into rows, so the
										// loop over rows is not disturbed.
										salesitems.Add(s2);

										if (s1.GetDecimal("sum_sell") > s1.GetDecimal("amount") * p1.GetDecimal("spec_price"))
										{
											s1["sum_sell"] = p1.GetDecimal("cur_amou") * p1.GetDecimal("spec_price");
											s1["sell_price"] = p1.GetDecimal("spec_price");
											s1["selltype"] = 35;
										}
										else
										{
											// When the bundle price is not cheaper, the original
											// keeps its own unit price for the quantity that stays
											// on it.
											s1["sum_sell"] = s1.GetDecimal("sum_sell") - s2.GetDecimal("sum_sell");
										}

										s1["amount"] = p1.GetDecimal("cur_amou");
										p1["cur_amou"] = 0;
									}
								}

								// After all matching lines, cur_amou must be exactly zero; any
								// remainder means the lines did not add up to the computed sets,
								// and the whole call stops with a warning.
								if (p1.GetDecimal("cur_amou") > 0 || p1.GetDecimal("cur_amou") < 0)
								{
									throw new WarningException("组合商品处理出错!");
								}
							}
						}

						//商品捆绑发生作用，优惠前价格不需复原
						if (li_loop > 0 && li_loop < 9999 || __rs.GetDecimal("loop") > 0)
						{
							// The delete and the re-insert of every in-memory line, split copies
							// included, run in one transaction so the old rows are replaced
							// together.
							ls_sql = string.Format("delete from salesitems where id={0} and type not in ('作废','删除');", Bill.id);
							sb.AppendLine(ls_sql);
							ls_sql = ForestJson.to_sql(salesitems, "salesitems", replace: "replace",
								exc: "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,tare,specflag,qflag,barcode,uncode,seller,pay_info,disc_info");
							sb.AppendLine(ls_sql);
							try
							{
								sqlca.ExecuteTransaction(sb.ToString());
							}
							catch (Exception ex)
							{
								g.xerr.save_exception(ex);
								throw ex;
							}

							uf_reload_billinfo(Bill.id);

							dic["优惠项目"] = dic.GetString("优惠项目") + ",捆绑促销";
							dic["捆绑促销优惠后金额"] = Bill.pay_total;
							// The bundle saving is 优惠前金额 minus the pay_total read after the
							// reload; 总优惠金额 adds up every stage.
							dic["捆绑促销"] = dic.GetDecimal("优惠前金额") - dic.GetDecimal("捆绑促销优惠后金额");
							dic["总优惠金额"] = dic.GetDecimal("总优惠金额") + dic.GetDecimal("捆绑促销");
						}
					}
				}
			}

			//商品换购
			ls_sql = string.Format(@"select 
					0 as ifchoosed,
					pop_info.*,
					pop_info.depart as spfw1,
					(case when floor({3} / pop_info.sum_sell) > pop_info.maxamou_buy and pop_info.maxamou_buy>0 then pop_info.maxamou_buy else floor({3} / pop_info.sum_sell) end) as amount,
					commodity.depart,
					commodity.name,
					commodity.spec,
					commodity.unit,
					commodity.sort,
					commodity.nature,
					commodity.costprice,
					commodity.price,
					commodity.provider,
					(case when pop_info.maxamou_buy<=0 then 99999 else pop_info.maxamou_buy end) as maxamou_buy
				from pop_info,commodity
				where 
					pop_info.bill_type='商品换购促销单' 
					and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
					and pop_info.corpid='{0}'
					and pop_info.organ='{1}'
					and pop_info.sum_sell<={3}
					and (pop_info.vip_type='' or (pop_info.vip_type like '%{4}%' and '{4}'<>'') )
					and commodity.code=pop_info.code
					and exists(select 1 from salesitems where salesitems.id={2} and salesitems.code={5})
				order by
					pop_info.sum_sell desc,
					pop_info.code,
					length(pop_info.depart) desc
				; ", uf_sql_text(SYS.corpid), uf_sql_text(SYS.Organ), Bill.id, Bill.pay_total, uf_sql_text(Bill.vip_type), SYS.posetup["SYS_HGFS"] == "收银台换购" ? "salesitems.code" : "pop_info.code");
			// Offers come back only when their threshold sum_sell is at most pay_total; amount is
			// floor(pay_total / sum_sell), capped by maxamou_buy when positive. Example: pay_total
			// 250 and threshold 100 give 2. With SYS_HGFS set to 收银台换购 the existence test compares
			// salesitems.code to itself, so any bill with lines passes; otherwise the offer's own
			// code must be on the bill.
			rss = sqlca.GetSQLJSon(ls_sql);
			if (rss != null && rss.Count > 0)
			{
				ls_sql = string.Format(@"select 
						salesitems.*,
						commodity.sort,
						pop_info.spec_price,
						pop_info.sum_sell as sum_sell1,
						pop_info.maxamou_buy,
						pop_info.state,
						pop_info.kd
					from commodity,salesitems inner join pop_info on pop_info.bill_type='商品换购促销单' and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and pop_info.corpid='{1}'
						and pop_info.organ='{2}'
						and pop_info.type='商品'
						and (pop_info.vip_type='' or (pop_info.vip_type like '%{4}%' and '{4}'<>''))
					where 
						salesitems.id={0}
						and commodity.code=salesitems.code
						and commodity.code=pop_info.depart
						and pop_info.state='正常'
					order by
						length(pop_info.depart) desc,
						salesitems.code asc,
						pop_info.sum_sell desc
					", Bill.id, uf_sql_text(SYS.corpid), uf_sql_text(SYS.Organ), "", uf_sql_text(Bill.vip_type));
				// The three queries match exchange offers to bill lines by commodity code, by
				// category prefix and by provider.
				__salesitems1 = sqlca.GetSQLJSon(ls_sql);
				ls_sql = string.Format(@"select 
						salesitems.*,
						commodity.sort,
						pop_info.spec_price,
						pop_info.sum_sell as sum_sell1,
						pop_info.maxamou_buy,
						pop_info.state,
						pop_info.kd
					from commodity,salesitems inner join pop_info on pop_info.bill_type='商品换购促销单' and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and pop_info.corpid='{1}'
						and pop_info.organ='{2}'
						and pop_info.type='类别'
						and (pop_info.vip_type='' or (pop_info.vip_type like '%{4}%' and '{4}'<>''))
					where 
						salesitems.id={0}
						and commodity.code=salesitems.code
						and commodity.sort like concat(pop_info.depart,'%')
					order by
						length(pop_info.depart) desc,
						salesitems.code asc,
						pop_info.sum_sell desc
					", Bill.id, uf_sql_text(SYS.corpid), uf_sql_text(SYS.Organ), "", uf_sql_text(Bill.vip_type));
				__salesitems2 = sqlca.GetSQLJSon(ls_sql);
				ls_sql = string.Format(@"select 
						salesitems.*,
						commodity.provider,
						pop_info.spec_price,
						pop_info.sum_sell as sum_sell1,
						pop_info.maxamou_buy,
						pop_info.state,
						pop_info.kd
					from commodity,salesitems inner join pop_info on pop_info.bill_type='商品换购促销单' and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and pop_info.corpid='{1}'
						and pop_info.organ='{2}'
						and pop_info.type='供应商'
						and pop_info.state='正常'
						and (pop_info.vip_type='' or (pop_info.vip_type like '%{4}%' and '{4}'<>'') )
					where 
						salesitems.id={0}
						and commodity.code=salesitems.code
						and commodity.provider=pop_info.depart
					order by
						length(pop_info.depart) desc,
						salesitems.code asc,
						pop_info.sum_sell desc
					", Bill.id, uf_sql_text(SYS.corpid), uf_sql_text(SYS.Organ), "", uf_sql_text(Bill.vip_type));
				__salesitems3 = sqlca.GetSQLJSon(ls_sql);

				// Merging by line_no keeps the first match, so a line matched by code is not added
				// again from its category or provider match.
				foreach (xdic item in __salesitems1)
				{
					if (!__salesitems.Exists(row => row.GetInt32("line_no") == item.GetInt32("line_no")))
					{
						__salesitems.Add(item);
					}
				}

				foreach (xdic item in __salesitems2)
				{
					if (!__salesitems.Exists(row => row.GetInt32("line_no") == item.GetInt32("line_no")))
					{
						__salesitems.Add(item);
					}
				}

				foreach (xdic item in __salesitems3)
				{
					if (!__salesitems.Exists(row => row.GetInt32("line_no") == item.GetInt32("line_no")))
					{
						__salesitems.Add(item);
					}
				}
			}

			//商品叠加特价促销
			if (Bill.id < 0)
			{
				sb = new StringBuilder();
				ld_discount = 0;
				ls_sql = string.Format(@"select 
						concat(pop_info.billid,(case when pop_info.bill_type='商品叠加特价促销(商品)' then pop_info.code else '' end)) as billid,
						pop_info.amount,
						pop_info.spec_price,
						pop_info.agio,
						salesitems.amount as sAmount,
						salesitems.sum_sell,
						salesitems.line_no,
						pop_info.bill_type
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
						", Bill.id, uf_sql_text(Bill.vip_type), uf_sql_text(SYS.corpid), uf_sql_text(SYS.Organ));
				list = sqlca.GetSQLJSon(ls_sql);

				var groups = list.GroupBy(row => Tuple.Create<string, decimal, int>(row.GetString("billid"), row.GetDecimal("amount"), row.GetInt32("agio")));
				List<xdic> result = new List<xdic>();
				List<string> sss = new List<string>();
				foreach (var group in groups)
				{
					var sss1 = list.FindAll(row =>
					{
						if (row.GetString("billid") == group.Key.Item1
							&& row.GetDecimal("amount") == group.Key.Item2
							&& row.GetInt32("agio") == group.Key.Item3
							&& !sss.Contains(row.GetString("line_no")))
						{
							return true;
						}

						return false;
					});

					ld_total = list.Sum(row =>
					{
						if (row.GetString("billid") == group.Key.Item1
							&& row.GetDecimal("amount") == group.Key.Item2
							&& row.GetInt32("agio") == group.Key.Item3
							&& !sss.Contains(row.GetString("line_no")))
						{
							return row.GetDecimal("sAmount");
						}

						return 0;
					});
					if (ld_total >= group.Key.Item2)
					{
						if (sss1 != null && sss1.Count > 0)
						{
							result.AddRange(sss1);
							sss.AddRange(sss1.Select(row => row.GetString("line_no")));
						}
					}
				}

				foreach (xdic rs1 in result)
				{
					decimal ld_sum_sell1 = rs1.GetDecimal("sum_sell");
					if (rs1.GetString("bill_type") == "商品叠加特价促销(商品)" && rs1.GetDecimal("spec_price") > 0 && rs1.GetDecimal("spec_price") < rs1.GetDecimal("sum_sell") / rs1.GetDecimal("sAmount"))
					{
						ld_sum_sell = Math.Round(rs1.GetDecimal("spec_price") * rs1.GetDecimal("sAmount"), 2);
					}
					else
					{
						ld_sum_sell = Math.Round(rs1.GetDecimal("sum_sell") * rs1.GetDecimal("agio") * 0.01M, 2);
					}

					ld_discount += ld_sum_sell1 - ld_sum_sell;

					 ls_sql = string.Format(@"update salesitems set sum_sell={2},selltype=52,discount=discount+{3},agio=(case when agio>=100 or agio<20 then {4} else agio end) where id={0} and line_no={1};", Bill.id, rs1.GetString("line_no"), ld_sum_sell, ld_sum_sell1 - ld_sum_sell, rs1["agio"]);
					sb.AppendLine(ls_sql);
				}

				if (sb.Length > 10)
				{
					try
					{
						sqlca.ExecuteTransaction(sb.ToString());
					}
					catch (Exception ex)
					{
						g.xerr.save_exception(SYS.corpid + "-" + SYS.Organ + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ls_sql + "\r\n\r\n" + ex.StackTrace);
						g.xerr.save_exception(ex);
						throw ex;
					}


					dic["商品叠加特价"] = ld_discount;
					dic["优惠项目"] = dic.GetString("优惠项目") + ",商品叠加特价";
					dic["总优惠金额"] = dic.GetDecimal("总优惠金额") + dic.GetDecimal("商品叠加特价");
					uf_reload_billinfo(Bill.id);
				}
			}


			//达量促销
			sb = new StringBuilder();
			//商品数量金额达量促销
			ls_sql = string.Format(@"update salesitems set sum_price=sum_sell where id={0};", Bill.id);
			// sum_price is first set to the current sum_sell so it holds the price before this
			// stage; the later cap brings sum_sell back to it, so this stage can only lower a
			// line's total.
			sb.AppendLine(ls_sql);
			ls_sql = string.Format(@"select 
	pop_info.billid,
	(case when ifnull(pop_info.spec_price,0)>0 then 0 else pop_info.agio end) AS sAgio,
	pop_info.type as pType,
	pop_info.amount AS sAmou,
	(case when ifnull(pop_info.spec_price,0)> 0 then pop_info.spec_price else salesitems.PRICE * pop_info.agio * 0.01 end) as spec_price,
	(salesitems.sum_sell / salesitems.amount) AS sale_price,
	pop_info.spfw,
	salesitems.*,
	(case when ifnull(pop_info.spec_price,0)>0 then 2 else 3 end) as selltype1
FROM salesitems,pop_info
WHERE salesitems.id={0}
	and salesitems.type not in ('作废','删除')
	and pop_info.code=salesitems.code 
	and pop_info.bill_type='商品达量促销单' 
	and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
	and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
order by salesitems.line_no asc,pop_info.agio desc", Bill.id);
			// One row per bill line and matching threshold rule. spec_price is the fixed price
			// when set, else PRICE × agio%, e.g. price 20 with agio 85 gives 17; selltype1 is 2
			// for a fixed price and 3 for a percentage.
			var list1 = sqlca.GetSQLJSon(ls_sql);
			if (list1 != null)
			{
				var groups = list1.GroupBy(row => Tuple.Create<string, string, decimal>(row.GetString("billid"), row.GetString("pType"), row.GetDecimal("sAmou")));
				foreach (var group in groups)
				{
					var ls_type = group.Key.Item2;
					// The total spans all rows with the same billid: sum_sell when the rule type
					// is 金额, quantity otherwise. Example: a 金额 threshold of 100 with lines at 60
					// and 50 gives 110, which qualifies.
					ld_total = list1.Sum(row => row.GetString("billid") == group.Key.Item1 ? ls_type == "金额" ? row.GetDecimal("sum_sell") : row.GetDecimal("amount") : 0);
					if (ld_total < group.Key.Item3)
					{
						continue;
					}

					rss = list1.FindAll(row => row.GetString("billid") == group.Key.Item1);
					foreach (xdic rs in rss)
					{
						// For rules scoped to 正价商品, only lines whose selltype is in the listed set
						// are repriced; wrapping both sides in commas keeps 3 from matching 33.
						if (rs.GetString("spfw") == "正价商品" && !(",0,1,8,9,31,32,33,".Contains("," + rs.GetString("selltype") + ",")))
							continue;

						// A line is repriced only when the rule price is below its current unit
						// price. The agio written is sAgio when between 0 and 100 exclusive,
						// otherwise the line's own agio; sAgio is 0 for fixed-price rules.
						if (rs.GetDecimal("spec_price") < rs.GetDecimal("sale_price"))
						{
							ls_sql = string.Format(@"update salesitems set salesitems.sum_sell=round(salesitems.amount * {2},2),salesitems.selltype={3},salesitems.agio={4} where id={0} and line_no={1};", Bill.id, rs["line_no"], rs["spec_price"], rs["selltype1"], rs.GetDecimal("sAgio") > 0 && rs.GetDecimal("sAgio") < 100 ? rs["sAgio"] : rs["agio"]);
							sb.AppendLine(ls_sql);
						}
					}
				}

				// The cap, the new sell_price and the discount (amount × price − sum_sell) run in
				// this order, so sell_price and discount reflect the capped totals.
				ls_sql = string.Format(@"update salesitems set sum_sell=sum_price where id={0} and sum_sell>sum_price;", Bill.id);
				sb.AppendLine(ls_sql);
				ls_sql = string.Format(@"update salesitems set sell_price=round(sum_sell / amount,2) where id={0} and salesitems.type not in ('作废','删除');", Bill.id);
				sb.AppendLine(ls_sql);
				//计算商品折扣额
				ls_sql = string.Format(@"update salesitems set discount=amount*price - sum_sell where id={0} and salesitems.type not in ('作废','删除');", Bill.id);
				sb.AppendLine(ls_sql);

				// sb always holds at least the sum_price update, so this block runs whenever list1
				// is not null.
				if (sb.Length > 10)
				{
					dic["达量促销前"] = Bill.pay_total;
					sqlca.ExecuteSQLTransaction(sb.ToString());
					uf_reload_billinfo(Bill.id);
					// Only a positive drop in pay_total is recorded as a threshold saving.
					dic["达量促销"] = dic.GetDecimal("达量促销前") - Bill.pay_total;
					if (dic.GetDecimal("达量促销") > 0)
					{
						dic["优惠项目"] = dic.GetString("优惠项目") + ",达量促销";
						dic["总优惠金额"] = dic.GetDecimal("总优惠金额") + dic.GetDecimal("达量促销");
					}
				}
			}


			//会员提货
			rss = uf_hyth();
			if (rss != null && rss.Count > 0)
			{
				// The member pickup saving is the sum of sum_price − sum_sell over the lines
				// uf_hyth returns, which are then written back with replace.
				dic["会员提货"] = rss.Sum(row => row.GetDecimal("sum_price") - row.GetDecimal("sum_sell"));
				dic["优惠项目"] = dic.GetString("优惠项目") + ",会员提货";
				dic["总优惠金额"] = dic.GetDecimal("总优惠金额") + dic.GetDecimal("会员提货");
				ls_sql = ForestJson.to_sql(rss, "salesitems", replace: "replace",
					exc: "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,tare,specflag,qflag,barcode,uncode,seller,pay_info,disc_info");
				try
				{
					sqlca.ExecuteTransaction(ls_sql);
				}
				catch (Exception ex)
				{
					g.xerr.save_exception(ex);
					throw ex;
				}

				uf_reload_billinfo(Bill.id);
			}


			// With no saving, ab_yh is set, the cashier gets a message only when ab_exec is true,
			// and control falls through to the card stage.
			if (dic.GetDecimal("总优惠金额") <= 0)
			{
				Bill.ab_yh = true;
				if (ab_exec)
				{
					uf_errornowait("暂无商品优惠!");
				}
			}
			else
			{
				if (ab_exec)
				{
					// Only touch and mobile POS types show the dialog; a null result counts as
					// declining and switches to the revert path. Other pType values keep the
					// discounts.
					if (SYS.posetup["pType"] == "触屏收银机" || SYS.posetup["pType"] == "移动收银机")
					{
						var __w = new SSPOS.w_discount_info(dic);
						dynamic dr = await iw_parent.ShowDialog(__w);
						if (dr == null)
						{
							ab_exec = false;
						}
					}
				}

				if (!ab_exec)
				{
					// Revert path: xj is reset and the non-void lines are replaced by the snapshot
					// in one transaction. The returned dictionary becomes ReturnCode CANCEL, so
					// the caller does not get the amounts.
					sb = new StringBuilder();
					ls_sql = string.Format("update sales set xj=0 where id={0};", Bill.id);
					sb.AppendLine(ls_sql);
					ls_sql = string.Format("delete from salesitems where id={0} and type not in ('作废','删除');", Bill.id);
					sb.AppendLine(ls_sql);

					ls_sql = ForestJson.to_sql(salesitems_bak, "salesitems",
                        replace: "replace", exc: "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,tare,specflag,qflag,barcode,uncode,seller,pay_info,disc_info");
					sb.AppendLine(ls_sql);
					try
					{
						sqlca.ExecuteTransaction(sb.ToString());
					}
					catch (Exception ex)
					{
						g.xerr.save_exception(ex);
						throw ex;
					}

					uf_reload_billinfo(Bill.id);

					dic = new xdic("ReturnCode", "CANCEL");
				}
				else
				{
					// Setting xj to 1 makes later calls return null at the top, so kept discounts
					// are not applied twice.
					ls_sql = string.Format("update sales set xj=1 where id={0};", Bill.id);
					try
					{
						sqlca.ExecuteTransaction(ls_sql);
					}
					catch (Exception ex)
					{
						g.xerr.save_exception(SYS.corpid + "-" + SYS.Organ + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ls_sql + "\r\n\r\n" + ex.StackTrace);
						g.xerr.save_exception(ex);
						throw ex;
					}

					Bill.ab_yh = true;
					uf_reload_billinfo();
				}

				return dic;
			}

			// The card stage is reached only when no other saving was found; it starts from the
			// amount tendered with 提货卡 or 储值卡.
			ls_sql = string.Format("select sum(sum_sell) from salestender where id={0} and payment in ('提货卡','储值卡')", Bill.id);
			ld_cur_pay = sqlca.GetDecimal(ls_sql);
			if (ld_cur_pay > 0)
			{
				sb = new StringBuilder();
				//卡类、外卡类优惠互斥，优先满足卡类优惠！
				list2 = uf_card_discount(sqlca);
				decimal ld_sum_skyh, ld_sum_cxje;
				//带刷卡优惠
				ld_sum_sell = list2.Sum(row => row.GetDecimal("sum_sell"));
				// ld_sum_cxje is the sum_sell of lines that carry a card discount. Adding 0.001
				// before rounding to one decimal pushes halves upward, e.g. 2.25 becomes 2.3
				// rather than 2.2 under the default round-half-to-even.
				ld_sum_cxje = list2.Sum(row => row.GetDecimal("skyh") != 0 ? row.GetDecimal("sum_sell") : 0);
				ld_sum_skyh = list2.Sum(row => row.GetDecimal("skyh"));
				ld_sum_skyh = Math.Round(ld_sum_skyh + 0.001M, 1);
				Bill.skyh = ld_sum_skyh;
				// The card discount applies only when the card payment covers the discounted total
				// of those lines, with 0.01 of slack. Example: ld_sum_cxje 100 and skyh 5 need at
				// least 94.99 paid by card.
				if (ld_sum_skyh != 0 && ld_cur_pay >= (Math.Round(ld_sum_cxje - ld_sum_skyh, 1) - 0.01M))
				{
					foreach (xdic rs1 in list2)
					{
						if (rs1.GetDecimal("skyh") == 0)
						{
							continue;
						}

						// Each qualifying line is lowered by its own skyh and marked selltype 7; a
						// total at or below zero aborts the call.
						rs1["sum_sell"] = rs1.GetDecimal("sum_sell") - rs1.GetDecimal("skyh");
						rs1["sell_price"] = Math.Round(rs1.GetDecimal("sum_sell") / rs1.GetDecimal("amount"), 2);
						rs1["selltype"] = 7;
						if (rs1.GetDecimal("sum_sell") <= 0)
						{
							throw new Exception("处理刷卡优惠异常");
						}

						// Only sum_sell, sell_price and selltype are updated, keyed by id and
						// line_no.
						ls_sql = ForestJson.to_updatesql(rs1, "salesitems", keys: "id,line_no", cols: "sum_sell,sell_price,selltype");
						sb.AppendLine(ls_sql);
					}

					if (sb.Length > 10)
					{
						try
						{
							sqlca.ExecuteTransaction(sb.ToString());
						}
						catch (Exception ex)
						{
							g.xerr.save_exception(ex);
							throw ex;
						}
					}

					uf_reload_billinfo();
				}
			}

			// Reached only when no saving was found; dic is returned with whatever it collected.
			Bill.ab_yh = true;
			return dic;
		}

	}
}
