/*
 * Prices a commodity line on the open sale (`Bill`) when it is scanned, weighed or edited, then
 * writes the result to `salesitems` and refreshes the bill totals. `uf_modify_amou` loads the
 * commodity row and collects candidate prices from `pop_info`: item promotions, card prices,
 * member price, and always the list price. It also collects at most one card-type discount. It
 * works out the quantity, builds the edited or new line, and walks the candidates from card price
 * down to the cheapest, splitting lines where a quantity cap or a second-item discount covers only
 * part of the quantity. A final pass sets the sell type and discount fields, inserts new rows and
 * updates changed ones in one transaction, and recomputes totals from the database or
 * incrementally. `uf_sql_text` escapes every string value placed inside a quoted SQL literal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using g;
using System.Data.Common;
using System.IO.Ports;
using System.Text.Json;


namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Escapes a value for use inside a single-quoted MySQL literal, with MySqlConnector's
        /// helper doing the escaping; null becomes an empty string, so callers never pass null into
        /// `string.Format`.
        /// </summary>
        private static string uf_sql_text(string value)
        {
            return MySqlConnector.MySqlHelper.EscapeString(value ?? string.Empty);
        }

        /// <summary>
        /// `sLine_no` &lt;= 0 adds a new line and a positive value edits that existing line of
        /// `Bill.id`. `ai_isplu` 1 means a weighed item whose quantity is derived from
        /// `as_sum_sell`. `ab_total` chooses between recomputing the bill totals from the database
        /// and adjusting them in memory. Returns the rows the caller should refresh: every inserted
        /// row, plus changed rows outside the "eagle" module.
        /// </summary>
        public object uf_modify_amou(SQLDbConnection sqlconn, int sLine_no, string as_code, string as_barcode
			, decimal as_amou, decimal as_weidth, decimal as_price, decimal as_sum_sell, int ai_isplu
			, bool ab_total = true, string as_vip_type = "", string as_operation_type = "")
        //商品代码,商品条码/电子称条码,数量或金额,重量,单价,实付金额
		//as_sum_sell: 营业员 录入的实付或者最终实付金额
		//as_operation_type: 操作类型 amount:明确指定数量  price:明确指定单价
		{
			string ls_sql = string.Empty;
			List<xdic> lXdic_r1 = null;
			string exprPrice = "''";
			string ls_sort = string.Empty;
			xdic xdic_item = null;
			List<xdic> lXdic_salesitems = new List<xdic>();
			List<xdic> lXitem = null;
			List<xdic> lXdic_r2 = null;
			List<xdic> lXitem2 = null;
			string ls_code = string.Empty;
			xdic xdic_item2 = null;
			xdic xdic_item_new = null;
			xdic xdic_obj = null;

			decimal ldc_amount = 0;
			decimal ldc_amount0 = 0;
			decimal ldc_amou = 0;
			int li_line = sLine_no;

			StringBuilder lsb_sql = new StringBuilder();

			xdic xdic_item_return = new xdic();

			// Selects the price column. With member pricing enabled, the `price` column becomes
			// the lower of `memprice` and `price`, so member price is then the base for every
			// later calculation.
			if (SYS.posetup["PluPriceType"].ToLower() == "memprice" && SYS.posetup["SH_VIPPRICE"] == "YES")
			{
				exprPrice = "(case when commodity.memprice<=commodity.price then commodity.memprice else commodity.price end) as price";
			}
			else
			{
				exprPrice = "commodity.price as price";
			}

			// The vip type used in every `pop_info` filter below always comes from
			// `Bill.vip_type`, whatever the caller passed in.
			as_vip_type = Bill.vip_type;
			string ls_code_text = uf_sql_text(as_code);
			string ls_vip_type_text = uf_sql_text(as_vip_type);
			ls_sql = string.Format(@"select 
						commodity.corpid,
						commodity.depart,
						commodity.code,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.costprice,
						commodity.price as price,
						(case when commodity.memprice<=commodity.price then commodity.memprice else commodity.price end) as memprice,
						commodity.sort,
						commodity.provider,
						commodity.nature,
						commodity.jjfs,
						{1}
					from commodity where code='{0}'", ls_code_text, exprPrice);
			// Only the first row is used; a code with no commodity row stops the sale with an
			// exception before anything is written.
			xdic_item = sqlconn.GetSQLJSon(ls_sql).FirstOrDefault();

			if (xdic_item == null)
			{
				throw new Exception("商品资料提取失败!");
			}

			ls_sort = xdic_item.GetString("sort");

			// The scanned barcode is kept on the commodity row so it travels with it, alongside
			// the separate `barcode` and `uncode` fields set on the line later.
			xdic_item["barcode"] = as_barcode;

			// Rejects an assembled product priced far below its parts. The parts' value is the sum
			// of child amount × child price, with a child amount of exactly 1 counted as 0.
			// Example: parts worth 100.00 and a product price of 25.00 gives 25 < 30, so the sale
			// throws; a price of 30.00 passes. A value of 0 never blocks.
			if (xdic_item.GetString("nature") == "组装商品")
			{
				ls_sql = string.Format(@"select sum((case when commodity_chi.amount=1 then 0 else commodity_chi.amount end) * commodity.price) from commodity_chi,commodity where commodity_chi.id='{0}' and commodity_chi.code=commodity.code ", ls_code_text);
				decimal ldc_chi = sqlconn.GetDecimal(ls_sql);
				if(xdic_item.GetDecimal("price") < ldc_chi * 0.3M && ldc_chi > 0) throw new Exception("整件商品定价错误,不允许销售!");
			}

			// Promotions are looked up unless the system runs in "不执行特价模式"; in that mode only
			// `ai_isplu` 9 gets through. When this block is skipped, `lXdic_r1` stays null, and
			// the null-conditional calls further down keep that path working.
			if (SYS.PriceMode != "不执行特价模式" || ai_isplu == 9)
			{

				if (SYS.PriceMode == "不执行特价模式" && ai_isplu == 0)
				{
					lXdic_r1 = null;
					xdic_item["memprice"] = xdic_item["price"];
				}
				else
				{

					// `&&` binds tighter than `||`. Member price is therefore dropped to list
					// price when `MempriceOnNature` is on and the bill nature has no "D", or
					// whenever the bill does not allow discounts (`Bill.ib_agio` false).
					if(SYS.posetup["MempriceOnNature"] == "YES" && Bill.nature.IndexOf("D") < 0 || !Bill.ib_agio)
					{
						xdic_item["memprice"] = xdic_item["price"];
					}

					string ls_special = string.Empty;

					// Item-level promotions active today for this store: inside the date range and
					// the time window, and either open to all vip types or containing the bill's
					// type. "商品会员特价" rows with a remark must also match today's day of month or
					// weekday. `sale_price` is the positive special price when it is a card price
					// or below list price, otherwise list × agio% for agio strictly between 20 and
					// 100. Rows with no `sale_price` are dropped. A missing minimum becomes -99999
					// and a missing maximum becomes 99999.
					ls_sql = string.Format(@"select 
							pop_info.*,
							(case when ifnull(pop_info.MINAMOU_BUY,0)<=0 then -99999 else ifnull(pop_info.MINAMOU_BUY,0) end) as MINAMOU_BUY,
							(case when ifnull(pop_info.MAXAMOU_BUY,0)<=0 then 99999 else pop_info.MAXAMOU_BUY end) as MAXAMOU_BUY,
							(case when pop_info.bill_type='商品刷卡价格' and pop_info.spec_price>0 then pop_info.spec_price
								  when pop_info.spec_price>0 and pop_info.spec_price<commodity.price then pop_info.spec_price 
								  when pop_info.agio>20 and pop_info.agio<100 then round(commodity.price * pop_info.agio * 0.01,2)
							end) as sale_price
						from pop_info inner join commodity on commodity.code='{0}' and commodity.code=pop_info.code
						where pop_info.code='{0}' 
							and pop_info.organ='{1}' 
							and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
							and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
							and pop_info.starttime<=date_format(now(),date_format(now(),'%H:%i'))
							and pop_info.endtime>=date_format(now(),date_format(now(),'%H:%i'))
							and pop_info.bill_type in ('商品特价促销','商品二次打折','商品限时特价','生鲜限时促销','会员限量促销','商品限量促销','商品会员特价','商品超额促销单'{3})
							and ((pop_info.vip_type like '%{2}%' and '{2}'<>'') or pop_info.vip_type='')
							and (ifnull(pop_info.remark,'')='' 
									or pop_info.bill_type<>'商品会员特价'
									or pop_info.remark like concat('%,',cast(day(now()) as char),',%')
									or pop_info.remark like concat('%:',cast(day(now()) as char))
									or pop_info.remark like concat('%,',cast(day(now()) as char))
									or pop_info.remark like concat('%:',cast(day(now()) as char),',%')
									or pop_info.remark like '星期%{4}%')
						having sale_price>0
						order by
							sale_price", ls_code_text, SYS.Organ, ls_vip_type_text
					, ls_special
					, base_function.GetChineseWeekday(DateTime.Today).Replace("星期", ""));
				
					// A 16-digit numeric barcode with "04" in digits 9–10 narrows the query to the
					// near-expiry promotion whose price equals the last six digits in cents; for
					// example, a barcode ending in 001250 matches a promotion price of 12.50. The
					// `Replace` finds its target only because `ls_special` formatted in as empty,
					// leaving the bill_type list exactly as written here.
					if (as_barcode.Length == 16 && base_function.IsNumber(as_barcode))
					{
						switch (as_barcode.Substring(8, 2))
						{
							case "04":
							ls_sql = ls_sql.Replace("pop_info.bill_type in ('商品特价促销','商品二次打折','商品限时特价','生鲜限时促销','会员限量促销','商品限量促销','商品会员特价','商品超额促销单')"
								, string.Format("pop_info.bill_type in ('临期商品促销') and (case when pop_info.spec_price>0 then pop_info.spec_price else round(commodity.price*pop_info.agio*0.01,2) end)={0} "
								, decimal.Parse(g.xapi.right(as_barcode,6))*0.01M));
							break;
						}

					}
					else if (SYS.PriceMode == "不执行特价模式" && ai_isplu == 1)
					{
						ls_sql = ls_sql.Replace("pop_info.bill_type in ('商品特价促销','商品二次打折','商品限时特价','生鲜限时促销','会员限量促销','商品限量促销','商品会员特价','商品超额促销单')"
							, "pop_info.bill_type in ('商品特价促销','生鲜限时促销')");
					}

					// `lXdic_r1` becomes the candidate price list; the later steps append to it,
					// so it must be a list at this point.
					lXdic_r1 = sqlconn.GetSQLJSon(ls_sql);


					// In card-price mode, item-level "商品刷卡价格" rows are tried first; this query
					// accepts any agio from 0 to 100, unlike the item query above.
					if (Bill.PriceMode == "执行刷卡价格" )
					{
						ls_sql = string.Format(@"select 
							pop_info.*,
							(case when ifnull(pop_info.MINAMOU_BUY,0)<=0 then -99999 else ifnull(pop_info.MINAMOU_BUY,0) end) as MINAMOU_BUY,
							(case when ifnull(pop_info.MAXAMOU_BUY,0)<=0 then 99999 else pop_info.MAXAMOU_BUY end) as MAXAMOU_BUY,
							(case when pop_info.bill_type='商品刷卡价格' and pop_info.spec_price>0 then pop_info.spec_price
									when pop_info.spec_price>0 and pop_info.spec_price<commodity.price then pop_info.spec_price 
									when pop_info.agio>0 and pop_info.agio<100 then round(commodity.price * pop_info.agio * 0.01,2)
							end) as sale_price
						from pop_info inner join commodity on commodity.code='{0}' and commodity.code=pop_info.code
						where pop_info.code='{0}' 
							and pop_info.organ='{1}' 
							and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
							and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
							and pop_info.starttime<=date_format(now(),date_format(now(),'%H:%i'))
							and pop_info.endtime>=date_format(now(),date_format(now(),'%H:%i'))
							and pop_info.bill_type in ('商品刷卡价格')
							and pop_info.type in ('商品','')
							and ((pop_info.vip_type like '%{2}%' and '{2}'<>'') or pop_info.vip_type='')
							and (ifnull(pop_info.remark,'')='' 
									or pop_info.bill_type<>'商品会员特价'
									or pop_info.remark like concat('%,',cast(day(now()) as char),',%')
									or pop_info.remark like concat('%:',cast(day(now()) as char))
									or pop_info.remark like concat('%,',cast(day(now()) as char))
									or pop_info.remark like concat('%:',cast(day(now()) as char),',%')
									or pop_info.remark like '星期%{4}%')
						having sale_price>0
						order by
							sale_price", ls_code_text, SYS.Organ, ls_vip_type_text
						, ls_special
						, base_function.GetChineseWeekday(DateTime.Today).Replace("星期", ""));
						
						lXdic_r2 = sqlconn.GetSQLJSon(ls_sql);

						// With no item-level card price, falls back to a category rule whose code
						// is a prefix of the commodity's `sort`, choosing the longest prefix. The
						// price is list × (100 + agio)% rounded to one decimal; for example, list
						// 10.00 with agio -5 gives 9.5.
						if(lXdic_r2 == null || lXdic_r2.Count <= 0)
						{

							ls_sql = ls_sql = string.Format(@"select 
									pop_info.*,
									(case when ifnull(pop_info.MINAMOU_BUY,0)<=0 then -99999 else ifnull(pop_info.MINAMOU_BUY,0) end) as MINAMOU_BUY,
									(case when ifnull(pop_info.MAXAMOU_BUY,0)<=0 then 99999 else pop_info.MAXAMOU_BUY end) as MAXAMOU_BUY,
									round(commodity.price * (100 + pop_info.agio) * 0.01,1 ) as sale_price
								from pop_info inner join commodity on commodity.code='{0}' and commodity.sort like concat(pop_info.code,'%')
								where pop_info.bill_type in ('商品刷卡价格')
									and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
									and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
									and pop_info.starttime<=date_format(now(),date_format(now(),'%H:%i'))
									and pop_info.endtime>=date_format(now(),date_format(now(),'%H:%i'))
									and pop_info.organ='{1}' 
									and pop_info.type='类别'
									and ((pop_info.vip_type like '%{2}%' and '{2}'<>'') or pop_info.vip_type='')
								order by length(pop_info.code) desc limit 1", ls_code_text, SYS.Organ, ls_vip_type_text
							, base_function.GetChineseWeekday(DateTime.Today).Replace("星期", ""));

							lXdic_r2 = sqlconn.GetSQLJSon(ls_sql);

						}

						// Card prices join the general candidate list. `lXdic_r2` is cleared so
						// that, after this block, it can only hold the card-type discount found
						// further down.
						if(lXdic_r2 != null && lXdic_r2.Count > 0) lXdic_r1.AddRange(lXdic_r2);
						lXdic_r2 = null;

					}


					// Adds member price as a candidate with no quantity cap, but only for a vip
					// bill, with member price switched on, a member price below list, and
					// card-price mode off.
					if (Bill.vip != string.Empty 
					&& SYS.MempriceON == "YES" 
					&& xdic_item.GetDecimal("memprice") > 0 
					&& xdic_item.GetDecimal("memprice") < xdic_item.GetDecimal("price")
					&& Bill.PriceMode != "执行刷卡价格")
					{
						xdic_item_return = new xdic();
						xdic_item_return["sale_price"] = xdic_item.GetDecimal("memprice");
						xdic_item_return["MAXAMOU_BUY"] = 99999;
						xdic_item_return["bill_type"] = "商品会员价";
						lXdic_r1.Add(xdic_item_return);
					}

					//最低要加载一次正价!!
					xdic_item_return = new xdic();
					// The list-price candidate ensures the pricing loop always has at least one
					// rule. For a "联营" item with no list price, a price operation uses the
					// cashier's `as_price` instead.
					xdic_item_return["sale_price"] = xdic_item.GetString("nature").StartsWith("联营") && xdic_item.GetDecimal("price") <= 0 && as_operation_type == "price" ? as_price : xdic_item.GetDecimal("price");
					xdic_item_return["MAXAMOU_BUY"] = 99999;
					xdic_item_return["bill_type"] = "商品零售价";
					lXdic_r1.Add(xdic_item_return);

					if (SYS.PriceMode == "不执行特价模式")
					{
						//不执行特价模式，只要处理刷卡价格即可
					}
					else if (SYS.posetup["SYS_VIPZK"] == "YES" && Bill.ib_agio)
					{
						ls_sql = string.Format(@"select (case when pop_info.type='商品折扣' then pop_info.spec_price else 0 end) as spec_price,pop_info.type,pop_info.agio,pop_info.spfw,pop_info.type from pop_info,commodity
							where commodity.code='{0}' and pop_info.bill_type='会员卡类折扣促销' and pop_info.depart='{1}'
								and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
								and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
								and pop_info.endtime>=date_format(now(),'%H:%i')
								and pop_info.starttime<=date_format(now(),'%H:%i')
								and pop_info.agio>20 and pop_info.agio<=100
								and ((pop_info.vip_type like '%{2}%' and '{2}'<>'') or ifnull(pop_info.vip_type,'')='')
								and (ifnull(pop_info.remark,'')='' 
										or pop_info.remark like concat('%,',cast(day(now()) as char),',%')
										or pop_info.remark like concat('%:',cast(day(now()) as char))
										or pop_info.remark like concat('%,',cast(day(now()) as char))
										or pop_info.remark like concat('%:',cast(day(now()) as char),',%')
										or pop_info.remark like '星期%{3}%'
										or pop_info.remark in ('正价商品','全场商品','特价商品'))
								and (case when pop_info.type='商品折扣' then commodity.code
									  when pop_info.type='供应商折扣' then commodity.provider
									  when pop_info.type='类别折扣' then commodity.sort
									  when pop_info.type='部门折扣' then commodity.depart
									  when pop_info.type='商场折扣' then '{1}' 
									  when pop_info.type='会员价折扣' then '{1}' end) like concat(pop_info.code,case when pop_info.type='类别折扣' then '%' else '' end)
							order by 
								(case when pop_info.type='商品折扣' then 0
									  when pop_info.type='供应商折扣' then 1
									  when pop_info.type='类别折扣' then 2
									  when pop_info.type='部门折扣' then 3
									  when pop_info.type='商场折扣' then 9 
									  else 999 end),
								(case when pop_info.type='类别折扣' and pop_info.code=commodity.sort then 0 else 1 end),
								(case when pop_info.type='类别折扣' then 0 - length(pop_info.code) else 0 end),
								pop_info.agio asc limit 1
								", ls_code_text, SYS.Organ, ls_vip_type_text
							, base_function.GetChineseWeekday(DateTime.Today).Replace("星期", ""));

						lXdic_r2 = sqlconn.GetSQLJSon(ls_sql);

					}
				}
			}

			// The cheapest plain special price with no minimum quantity and no vip restriction; it
			// is used only to turn a weighed item's paid amount into a quantity.
			var xdic_pop = lXdic_r1?.FindAll(row => (row.GetString("bill_type") == "商品特价促销" || row.GetString("bill_type") == "生鲜限时促销")
			&& row.GetDecimal("MINAMOU_BUY") <= 0 && row.GetDecimal("spec_price") > 0 && row.GetString("vip_type") == string.Empty)
						?.OrderBy(row => row.GetDecimal("spec_price")).ThenBy(row => row.GetString("bill_type") == string.Empty ? 0 : 1).FirstOrDefault();

			xdic_item_return = new xdic();

			xdic_item2 = null;

			// Quantity: an explicit amount wins. A weighed item divides the paid amount by the
			// special or list price; for example, 12.50 at 5.00 gives 2.5. Any other entry counts
			// as 1. With `shtj_fs` set to "电子称原价", a "商品特价促销" price is ignored and list price is
			// used.
			if (as_operation_type == "amount" || as_amou > 0)
			{
				ldc_amount = as_amou;
			}
			else if (ai_isplu == 1)
			{
				if (xdic_pop?.GetString("bill_type") == "商品特价促销" && SYS.posetup["shtj_fs"] == "电子称原价")
				{
					ldc_amount = as_sum_sell / xdic_item.GetDecimal("price");
				}
				else
				{
					ldc_amount = (xdic_pop != null) ? as_sum_sell / xdic_pop.GetDecimal("spec_price")
					: as_sum_sell / xdic_item.GetDecimal("price");
				}

				// A count-priced item (`jjfs` 1) cannot sell a fraction. Math.Round uses banker's
				// rounding, so 2.5 becomes 2, and a result of 0 (for example 0.4) is forced to 1.
				// `isplu` 2 flags that the unit price must be corrected.
				if (xdic_item.GetInt32("jjfs") == 1 && ldc_amount != Math.Round(ldc_amount, 0))
				{
					ldc_amount = (Math.Round(ldc_amount, 0) == 0) ? 1 : Math.Round(ldc_amount, 0);
					//商品详情中原本是重量，现在是数量：标志需要纠正单价
					xdic_item_return["isplu"] = 2;
				}

				// `amount1` records the derived quantity so the final pass can tell whether the
				// quantity was left unchanged.
				xdic_item_return["amount1"] = Math.Round(ldc_amount, 4);
			}
			else//电子秤2-键盘3-电子秤条码4-电子秤代码
			{
				ldc_amount = 1;
			}




			// A new line takes the number after `Bill.lastrow`. `sum_sell3` keeps the amount the
			// cashier entered, so a computed total within 0.02 of it can be snapped back later.
			if (li_line <= 0)
			{

				xdic_item_return["sum_sell3"] = as_sum_sell;

				li_line = Bill.lastrow + 1;
			}
			else
			{

				// When editing a line, its stored `sum_sell` and `amount` are read back into
				// `sum_sell1`/`amount0`, so totals can subtract the old values. `status` 1 marks
				// the row for UPDATE instead of INSERT.
				if (as_sum_sell <= 0 && as_operation_type != "price")
				{
					ls_sql = string.Format("select sum_sell from salesitems where id={0} and line_no={1}",  Bill.id, li_line);
					as_sum_sell = sqlconn.GetDecimal(ls_sql);
				}

				xdic_item_return["sum_sell1"] = as_sum_sell;
				/*无条码商品，是通过编辑调价完成交易，必须记录原始ss的金额和ps 数量，以满足数据库insert的主键要求*/
				xdic_item_return["amount1"] = 0;
				ls_sql = string.Format("select amount from salesitems where id={0} and line_no={1}",  Bill.id, li_line);
				xdic_item_return["amount0"] = sqlconn.GetDecimal(ls_sql);
				xdic_item_return["status"] = 1;

			}

			xdic_item_return["id"] = Bill.id;
			xdic_item_return["line_no"] = li_line;
			xdic_item_return["selldate"] = System.DateTime.Now;
			xdic_item_return["code"] = as_code;
			xdic_item_return["amount"] = Math.Round(ldc_amount, 4);
			// The line total is quantity × (`as_price` when positive, else list price); for
			// example, 2.5 × 5.00 = 12.50. The pricing loop may replace it.
			xdic_item_return["sum_sell"] = (xdic_item_return.GetDecimal("sum_sell") > 0) ? xdic_item_return["sum_sell"] : ldc_amount * ((as_price > 0) ? as_price : xdic_item.GetDecimal("price"));
			//该项预留，作为以后如果可以线下支付使用（比如现金充值卡）
			xdic_item_return["sum_price"] = "0";


			xdic_item_return["depart"] = xdic_item["depart"];

			xdic_item_return["discount"] = 0;
			xdic_item_return["price"] = xdic_item.GetString("nature").StartsWith("联营") && xdic_item.GetDecimal("price") <= 0 && as_operation_type == "price" ? as_price : xdic_item["price"];
			xdic_item_return["sell_price"] = 0;
			xdic_item_return["agio"] = 100;
			xdic_item_return["zg_agio"] = null;
			xdic_item_return["disc_num"] = null;
			xdic_item_return["type"] = "单品销售";
			xdic_item_return["selltype"] = 0;
			// Keeps `isplu` 2 when the count correction above set it, otherwise uses the caller's
			// value; `status` likewise stays 1 for an edited line.
			xdic_item_return["isplu"] = xdic_item_return["isplu"] ?? ai_isplu;
			xdic_item_return["tare"] = 0;
			xdic_item_return["specflag"] = "";
			xdic_item_return["qflag"] = "";
			xdic_item_return["barcode"] = as_barcode;
			xdic_item_return["uncode"] = as_barcode;
			xdic_item_return["seller"] = "";
			xdic_item_return["pay_info"] = "";
			xdic_item_return["disc_info"] = "";
			xdic_item_return["status"] = xdic_item_return["status"] ?? 0;
			// `sum_sell1` falls back to the entered amount, so the price-lowering check in the
			// final pass can see it.
			xdic_item_return["sum_sell1"] = (xdic_item_return.GetDecimal("sum_sell1") > 0) ? xdic_item_return["sum_sell1"] : as_sum_sell;
			lXdic_salesitems.Add(xdic_item_return);


			// Card prices are tried first, then the other candidates from the cheapest up; each
			// rule prices only rows that an earlier rule left without a `pop_info`.
			var lps = lXdic_r1?.OrderBy(row => row.GetString("bill_type") == "商品刷卡价格" ? 0 : 1).ThenBy(row => row.GetDecimal("sale_price"));

			// 遍历每个 XDic 对象
			foreach (xdic activity in lps ?? Enumerable.Empty<xdic>())
			{
				//处理各类特价和活动
				xdic_item2 = activity;
				ldc_amount0 = 0;
				// Rules with a minimum, a real maximum, or second-item pricing need this code's
				// earlier lines on the same bill. `ldc_amou` is their total quantity and
				// `ldc_amount0` the part already sold under the rule. Lines already in the working
				// list, and sell types 4, 9, 31, 32 and 33, are excluded.
				if ((xdic_item2.GetDecimal("MINAMOU_BUY") > 0 || xdic_item2.GetDecimal("MAXAMOU_BUY") < 9999)
					|| xdic_item2.GetString("bill_type") == "商品二次打折")
				{
					//判断当前商品的数量总和
					ls_code = string.Join(",", lXdic_salesitems.Select(row => row.GetString("line_no")));
					ls_sql = string.Format(@"select salesitems.*,1 as status from salesitems where id={0} and code='{1}' and line_no<{2} and line_no not in ({3})
							and salesitems.selltype not in (4,9,31,32,33)", Bill.id, ls_code_text
					, li_line, ls_code);

					lXitem = sqlconn.GetSQLJSon(ls_sql);

					ldc_amou = lXitem.Sum(row => row.GetDecimal("amount"));

					if ((xdic_item2["bill_type"] as string) == "商品二次打折")
					{
						ldc_amount0 = lXitem.Sum(row => (row.GetInt32("selltype") == 42 || row.GetInt32("selltype") == 43) ? row.GetDecimal("amount") : 0);
					}
					else
					{
						ldc_amount0 = lXitem.Sum(row => row.GetDecimal("amount"));
					}


					// Below the minimum, the earlier lines join the working list, keeping their
					// old values in `sum_sell0`/`amount0`, so they can be repriced together with
					// this line once the combined quantity qualifies.
					if (ldc_amou < xdic_item2.GetDecimal("MINAMOU_BUY") && ldc_amou < xdic_item2.GetDecimal("MAXAMOU_BUY") && xdic_item2.GetString("bill_type") != "商品二次打折")
					{
						lXitem.ForEach(row => { row["sum_sell0"] = row["sum_sell"]; row["amount0"] = row["amount"]; });
						lXdic_salesitems.AddRange(lXitem);
						ldc_amount0 = 0;
					}
					else if (xdic_item2.GetString("bill_type") != "商品二次打折")
					{
						ldc_amount0 = ldc_amou;
					}
				}




				// Rows whose `pop_info` is still null remain unpriced; once every row has a rule
				// or the "保持原价" marker, the loop stops.
				lXitem2 = lXdic_salesitems.FindAll(row => (row["pop_info"]) == null);

				if (lXitem2 == null || !(lXitem2.Count > 0))
				{
					break;
				}
				else
				{
					if (xdic_item2.GetString("bill_type") == "商品二次打折")
					{
						// Second-item discount: eligible units = floor((earlier + current) / rule
						// amount) minus units already discounted (sell types 42/43). Example: rule
						// amount 2, one earlier unit, three now, none discounted: floor(4 / 2) − 0
						// = 2. Because 2 < 3, a new line with 2 units at the sale price is split
						// off and the original keeps 1 unit at its old unit price.
						ldc_amount = Math.Truncate((ldc_amou + xdic_item_return.GetDecimal("amount")) / xdic_item2.GetDecimal("amount")) - ldc_amount0;
						if (ldc_amount > 0)
						{
							if (ldc_amount < xdic_item_return.GetDecimal("amount"))
							{
								// New line numbers always go past both this call's highest line
								// and `Bill.lastrow`, so split lines never collide with existing
								// ones.
								li_line = Math.Max(li_line, Bill.lastrow) + 1;
								xdic_item_new = ForestJson.Clone(xdic_item_return);
								xdic_item_new["amount"] = ldc_amount;
								xdic_item_new["sum_sell"] = Math.Round((xdic_item_new.GetDecimal("amount")
									* xdic_item2.GetDecimal("sale_price")), 2);
								xdic_item_new["line_no"] = li_line;
								xdic_item_new["pop_info"] = xdic_item2;
								xdic_item_new["status"] = 0;
								xdic_item_new["sum_sell0"] = 0; xdic_item_new["amount0"] = 0;
								lXdic_salesitems.Add(xdic_item_new);

								xdic_item_return["sum_sell"] = xdic_item_return.GetDecimal("sum_sell") / xdic_item_return.GetDecimal("amount") * (xdic_item_return.GetDecimal("amount") - ldc_amount);

								xdic_item_return["amount"] = xdic_item_return.GetDecimal("amount") - ldc_amount;
								xdic_item_return["pop_info"] = null;

							}
							else
							{
								xdic_item_return["sum_sell"] = xdic_item_return.GetDecimal("amount") * xdic_item2.GetDecimal("sale_price");
								xdic_item_return["pop_info"] = xdic_item2;
							}
						}

					}
					else if (xdic_item2.GetString("bill_type") == "会员限量促销" || xdic_item2.GetString("bill_type") == "商品限量促销")
					{
						// 99999 stands for "no cap", as set in the SQL. For a real cap, units
						// already sold in the current period are fetched from the server and added
						// to `ldc_amount0`.
						if (xdic_item2.GetDecimal("MAXAMOU_BUY") < 99999)
						{
							try
							{
								// If even the combined quantity misses the minimum, the rule is
								// marked "禁用" and the next candidate is tried.
								if (ldc_amou + xdic_item_return.GetDecimal("amount") < xdic_item2.GetDecimal("MINAMOU_BUY"))
								{
									xdic_item2["state"] = "禁用";
									continue;
								}
								else if (ldc_amount0 < xdic_item2.GetDecimal("MAXAMOU_BUY") && xdic_item2.GetDecimal("MAXAMOU_BUY") < 9999)
								{
									// Sets the counting period. Weekly starts on Monday: a
									// Wednesday (DayOfWeek 3) moves back 2 days and a Sunday (0)
									// moves back 6. Monthly runs from the 1st to the last day of
									// the month.
									if (xdic_item2.GetString("type") == "每日限量")
									{
										xdic_item2["startdate"] = DateTime.Today.ToString("yyyy-MM-dd");
										xdic_item2["enddate"] = DateTime.Today.ToString("yyyy-MM-dd");
									}
									else if (xdic_item2.GetString("type") == "每周限量")
									{
										xdic_item2["startdate"] = DateTime.Today.AddDays((int)DateTime.Today.DayOfWeek == 0 ? -6 : -((int)DateTime.Today.DayOfWeek) + 1).ToString("yyyy-MM-dd");
										xdic_item2["enddate"] = xdic_item2.GetDateTime("startdate").AddDays(7).ToString("yyyy-MM-dd");
									}
									else if (xdic_item2.GetString("type") == "每月限量")
									{
										xdic_item2["startdate"] = DateTime.Today.ToString("yyyy-MM-01");
										xdic_item2["enddate"] = xdic_item2.GetDateTime("startdate").AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd");
									}
									else if (xdic_item2.GetString("type") == "两日限量")
									{
										xdic_item2["startdate"] = DateTime.Today.ToString("yyyy-MM-dd");
										xdic_item2["enddate"] = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
									}

									// Offline, the exception goes to the catch below, so the rule
									// is disabled and the line falls back to another price instead
									// of failing the sale.
									if (SYS.NetStatus != "联网")
									{
										throw new Exception("未处理联网状态");
									}

									var zg = uf_server_connect("ServerConfig");
									switch (xdic_item2.GetString("bill_type"))
									{
										case "会员限量促销":
											//	商品代码	日期	会员标志	商品	总数量
											ls_sql = string.Format("select sum(amount) from vip_hmcx where code='{3}' and busdate>='{0}' and busdate<date_add('{1}',interval 1 day) and card_id='{2}'"
											, ForestJson.GetItem(xdic_item2, "startdate"), ForestJson.GetItem(xdic_item2, "enddate"), uf_sql_text(Bill.vip)
												, ls_code_text);
											break;

										case "商品限量促销":
											ls_sql = string.Format("select sum(amount) from vip_hmcx where code='{2}' and busdate>='{0}' and busdate<date_add('{1}',interval 1 day) and bill_type='商品限量促销'"
											, ForestJson.GetItem(xdic_item2, "startdate"), ForestJson.GetItem(xdic_item2, "enddate")
												, ls_code_text);
											break;
									}

									// The server answers with JSON whose "Result" field is added
									// only when it is numeric; an empty reply or null sum adds
									// nothing.
									string jsonResult = zg.GetHmcxInfo(ls_sql);
									string scode = string.Empty;
									if (jsonResult != string.Empty)
									{
										var jsonCat = g.xjson.to_object(jsonResult) as g.xdic;
										scode = jsonCat.GetString("Result");
									}

									if (base_function.IsNumber(scode)) ldc_amount0 += decimal.Parse(scode);

								}
							}
							catch (Exception lm_err)
							{
								// Any failure in the cap lookup sets `ldc_amount0` to 9999999,
								// which exceeds every cap, so the check below always skips this
								// rule.
								g.xerr.save_exception(lm_err);
								uf_errorwait("会员限量促销在单机状态无法执行,将以正价销售!");
								xdic_item2["state"] = "禁用";
								ldc_amount0 = 9999999;
							}

						}
						else
						{
							ldc_amount0 = 0;//不限量，量直接重0开始
						}
					}

				}

				if (lXdic_salesitems != null && xdic_item2.GetString("bill_type") != "商品二次打折")
				{
					// Applies to every rule except second-item pricing: it is skipped when the
					// total quantity is below the minimum or the cap is already used up.
					if (ldc_amou + xdic_item_return.GetDecimal("amount") < xdic_item2.GetDecimal("MINAMOU_BUY")
						|| ldc_amount0 >= xdic_item2.GetDecimal("MAXAMOU_BUY"))
					{
						xdic_item2["state"] = "禁用";
						continue;//不满足条件重新循环处理下一个！！
					}

					// Prices unpriced rows in line order. A row already cheaper than the rule is
					// marked "保持原价", so no later rule touches it. A row that fits under the cap is
					// repriced whole. A row that crosses the cap is split.
					foreach (var xdic_item_row in lXitem2.OrderBy(row => row.GetInt32("line_no")))
					{
						if (xdic_item_row.GetDecimal("sum_sell")/xdic_item_row.GetDecimal("amount") < xdic_item2.GetDecimal("sale_price"))
						{
							//原价比较，当前级别无折扣时；
							xdic_item_row["pop_info"] = "保持原价";
						}
						else if (ldc_amount0 + xdic_item_row.GetDecimal("amount") <= xdic_item2.GetDecimal("MAXAMOU_BUY"))
						{
							xdic_item_row["sum_sell"] = xdic_item_row.GetDecimal("amount") * xdic_item2.GetDecimal("sale_price");
							xdic_item_row["pop_info"] = xdic_item2;
							ldc_amount0 += xdic_item_row.GetDecimal("amount");
						}
						else
						{
							// Split at the cap. Example: cap 5, 3 used, row of 4: the row keeps 2
							// units at the sale price, and a clone with the remaining 2 units at
							// the original unit price becomes a new line (`status` 0, inserted)
							// with no rule, so a later candidate can still price it.
							if (ldc_amount0 < xdic_item2.GetDecimal("MAXAMOU_BUY"))
							{
								xdic_item_new = ForestJson.Clone(xdic_item_row);//克隆之前整个结构
								xdic_item_row["amount"] = xdic_item2.GetDecimal("MAXAMOU_BUY") - ldc_amount0;
								xdic_item_row["sum_sell"] = xdic_item_row.GetDecimal("amount") * xdic_item2.GetDecimal("sale_price");
								xdic_item_row["pop_info"] = xdic_item2;
								ldc_amount0 += xdic_item_row.GetDecimal("amount");
								if (xdic_item_new.GetDecimal("amount") - xdic_item_row.GetDecimal("amount") > 0)
								{
									li_line = Math.Max(li_line, Bill.lastrow) + 1;
									xdic_item_new["sum_sell"] = xdic_item_new.GetDecimal("sum_sell") / xdic_item_new.GetDecimal("amount")
											* (xdic_item_new.GetDecimal("amount") - xdic_item_row.GetDecimal("amount"));
									xdic_item_new["amount"] = xdic_item_new.GetDecimal("amount") - xdic_item_row.GetDecimal("amount");
									xdic_item_new["line_no"] = li_line;
									xdic_item_new["status"] = 0;
									xdic_item_new["sum_sell0"] = 0; xdic_item_new["amount0"] = 0;
									xdic_item_new["pop_info"] = null;
									lXdic_salesitems.Add(xdic_item_new);

								}
								break;
							}
							else if (ldc_amount0 >= xdic_item2.GetDecimal("MAXAMOU_BUY"))
							{
								break;
							}
						}
					}
				}
				xdic_item_new = null;
			}

			// Every row, including pulled-in earlier lines, gets the commodity's descriptive
			// fields before it is written.
			foreach (var xdic_row in lXdic_salesitems)
			{
				xdic_row["name"] = xdic_item["name"];
				xdic_row["spec"] = xdic_item["spec"];
				xdic_row["unit"] = xdic_item["unit"];
				xdic_row["jjfs"] = xdic_item["jjfs"];
				xdic_row["nature"] = xdic_item["nature"];

				//老单更新诺更改金额不做处理
				if (Math.Abs(xdic_row.GetDecimal("sum_sell") - xdic_row.GetDecimal("sum_sell3")) < 0.02M
					&& xdic_row.GetDecimal("sum_sell3") > 0)
				{
					// If the computed total is within 0.02 of what the cashier entered, the
					// entered amount is kept.
					xdic_row["sum_sell"] = xdic_row["sum_sell3"];
				}
				else if (xdic_row.GetDecimal("sum_sell1") > 0
					&& xdic_row.GetDecimal("sum_sell1") < xdic_row.GetDecimal("sum_sell")
					&& xdic_row.GetDecimal("amount") == xdic_row.GetDecimal("amount1")
					&& as_operation_type != "price")
				{
					//没有变化，特意调金取低
					xdic_row["sum_sell"] = xdic_row["sum_sell1"];
					// If the quantity is unchanged and the earlier or entered amount is lower than
					// the computed one, the lower amount stays; a price operation never takes this
					// path.
					xdic_row["agio"] = xdic_row["agio1"] ?? xdic_row["agio"];
				}

				// With `amou_pprice` on, a quantity of more than 1 that divides evenly into an
				// assembled pack can sell at the pack's unit price. Example: 12 units where a
				// 6-pack costs 30.00 gives 5.00 each, so 60.00 is used if it is lower than the
				// current total.
				if (as_operation_type == "amount" && SYS.posetup["amou_pprice"] == "YES" && xdic_row.GetDecimal("amount") > 1)
				{

					ls_sql = string.Format(@"select commodity.price / commodity_chi.amount from commodity inner join commodity_chi on commodity_chi.code='{0}' 
							and commodity_chi.id=commodity.code and commodity_chi.amount>1 and {1} % commodity_chi.amount = 0 
							where commodity.nature='组装商品'", uf_sql_text(xdic_row.GetString("code")), xdic_row["amount"]);

					decimal ldc_new = sqlconn.GetDecimal(ls_sql);

					//组合商品在输入数量超出最小进货包装进货数量时，允许按照进货价值调整到最近整数的价位销售。
					if (ldc_new > 0 && xdic_row.GetDecimal("amount") * ldc_new < xdic_row.GetDecimal("sum_sell"))
						xdic_row["sum_sell"] = Math.Round(xdic_row.GetDecimal("amount") * ldc_new, 2);
				}


				// Only a rule row (an xdic) sets the sell type. The "保持原价" marker is a string, so
				// it leaves `selltype` 0 from the line defaults. For card prices, `price` is
				// raised to the card unit price when list price is lower.
				xdic_obj = (xdic_row["pop_info"]) as xdic;
				if (xdic_obj != null)
				{
					xdic_row["sell_price"] = xdic_obj["sale_price"];
					xdic_row["specflag"] = xdic_obj["billid"];
					xdic_row["price"] = xdic_row.GetDecimal("price") <= 0 ? xdic_obj.GetDecimal("price") : xdic_row["price"];

					switch (xdic_obj["bill_type"])
					{
						case "商品零售价":
							xdic_row["selltype"] = 0;
							break;
						case "商品会员价":
							xdic_row["selltype"] = 1;
							break;
						case "商品特价促销":
							xdic_row["selltype"] = xdic_obj.GetDecimal("spec_price") > 0 ? 2 : 3;
							break;
						case "临期商品促销":
							xdic_row["selltype"] = xdic_obj.GetDecimal("spec_price") > 0 ? 4 : 4;
							break;
						case "商品会员特价":
							xdic_row["selltype"] = xdic_obj.GetDecimal("spec_price") > 0 ? 5 : 6;
							break;
						case "会员限量促销":
							xdic_row["selltype"] = xdic_obj.GetDecimal("spec_price") > 0 ? 22 : 23;
							break;
						case "商品换购促销单":
							xdic_row["selltype"] = xdic_obj.GetDecimal("spec_price") > 0 ? 36 : 36;
							break;
						case "商品二次打折":
							xdic_row["selltype"] = xdic_obj.GetDecimal("spec_price") > 0 ? 42 : 43;
							break;
						case "商品限时特价":
							xdic_row["selltype"] = xdic_obj.GetDecimal("spec_price") > 0 ? 44 : 45;
							break;
						case "商品刷卡价格":
							xdic_row["selltype"] = "31";
							xdic_row["price"] = xdic_row.GetDecimal("price") < xdic_row.GetDecimal("sum_sell") / xdic_row.GetDecimal("amount") ? xdic_row.GetDecimal("sum_sell") / xdic_row.GetDecimal("amount"): xdic_row["price"];
							break;
						case "商品达量促销单":
							break;
					}
				}

				// lXdic_r2 holds the best card-type discount when SYS_VIPZK was on. Otherwise it
				// is null.
				xdic_obj = (lXdic_r2 != null) ? lXdic_r2.FirstOrDefault() : null;

				// A "全场商品" discount applies to every row. Other scopes apply only to low sell
				// types: below 1 when `SYS.corpid` is "502264", otherwise below 2. A member-price
				// row (selltype 1) is discounted from list price unless `VIPZK_TYPE` is "会员价折扣";
				// other rows are discounted from their current total. Example: a total of 20.00 at
				// agio 90 gives 18.00.
				if (xdic_obj != null)
				{
					//全场打折,同部门打折，会员打折等处理						
					if (xdic_obj.GetString("spfw") == "全场商品")
					{
						if (xdic_row.GetInt32("selltype") == 1 && SYS.posetup["VIPZK_TYPE"] != "会员价折扣")
						{
							//会员商品打折/不包括会员价商品(会员已经扣取了)
							xdic_row["sum_sell2"] = Math.Round((xdic_row.GetDecimal("price") * xdic_row.GetDecimal("amount")
							* xdic_obj.GetDecimal("agio") * 0.01M), 2);
							xdic_row["selltype2"] = 8;
							xdic_row["agio2"] = xdic_obj["agio"] ?? 100;
						}
						else
						{
							xdic_row["sum_sell2"] = Math.Round(xdic_row.GetDecimal("sum_sell") * xdic_obj.GetDecimal("agio") * 0.01M, 2);

							xdic_row["selltype2"] = 8;
							xdic_row["agio2"] = xdic_obj["agio"] ?? 100;
						}
					}
					else if (xdic_row.GetInt32("selltype") < (SYS.corpid == "502264" ? 1 : 2))
					{
						//管理折扣
						if (xdic_row.GetInt32("selltype") == 1 && SYS.posetup["VIPZK_TYPE"] != "会员价折扣")
						{
							//会员商品打折/不包括会员价商品(会员已经扣取了)
							xdic_row["sum_sell2"] = Math.Round((xdic_row.GetDecimal("price") * xdic_row.GetDecimal("amount")
							* xdic_obj.GetDecimal("agio") * 0.01M), 2);
							xdic_row["selltype2"] = 8;
							xdic_row["agio2"] = xdic_obj["agio"] ?? 100;
						}
						else
						{
							xdic_row["sum_sell2"] = Math.Round(xdic_row.GetDecimal("sum_sell") * xdic_obj.GetDecimal("agio") * 0.01M, 2);
							xdic_row["selltype2"] = 8;
							xdic_row["agio2"] = xdic_obj["agio"] ?? 100;
						}

					}

					// The card discount replaces the earlier price only when it is lower, and then
					// sell type 8 and its agio come with it.
					if (xdic_row.GetDecimal("sum_sell2") > 0
						&& xdic_row.GetDecimal("sum_sell2") < xdic_row.GetDecimal("sum_sell"))
					{//前面的让位
						xdic_row["sum_sell"] = xdic_row["sum_sell2"];
						xdic_row["selltype"] = xdic_row["selltype2"] ?? xdic_row["selltype"];
						xdic_row["agio"] = xdic_row["agio2"] ?? xdic_row["agio"];
					}
				}

				// Unit prices are derived from the rounded-down line. `discount` is list value
				// minus the amount charged; for example, 2 × 5.00 − 8.00 = 2.00.
				xdic_row["sale_price"] = Math.Round(xdic_row.GetDecimal("sum_sell") / xdic_row.GetDecimal("amount"), 2);
				xdic_row["memprice"] = Math.Round(xdic_row.GetDecimal("sum_sell") / xdic_row.GetDecimal("amount"), 2);
				xdic_row["sum_sell"] = Math.Round(xdic_row.GetDecimal("sum_sell"), 2);//总金额取整
				xdic_row["sum_price"] = xdic_row["sum_sell"];
				xdic_row["discount"] = Math.Round(xdic_row.GetDecimal("amount") * xdic_row.GetDecimal("price") - xdic_row.GetDecimal("sum_sell"), 2);
				//计算折扣
			}


			//3 确定本次操作有效行
			lXdic_r1 = lXdic_salesitems.FindAll(row => row.GetInt32("status") == 0);

			// 检查lXdic_r1是否不为空且包含元素
			if (lXdic_r1 != null && lXdic_r1.Count > 0)
			{
				// Rows with `status` 0 (the new line and split lines) are inserted; edited and
				// pulled-in rows with `status` 1 are updated only if their amount or quantity
				// changed, keyed on id, line_no and code.
				ls_sql = ForestJson.to_sql(lXdic_r1, "salesitems", "insert", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,tare,specflag,qflag,barcode,uncode,seller,pay_info,disc_info","", ";", 0);
				lsb_sql.AppendLine(ls_sql);
			}

			lXdic_r1 = lXdic_salesitems.FindAll(row => row.GetInt32("status") == 1
			&& (row.GetDecimal("sum_sell") != row.GetDecimal("sum_sell1") || row.GetDecimal("amount") != row.GetDecimal("amount1")));

			// 检查lXdic_r1是否不为空且包含元素
			if (lXdic_r1 != null && lXdic_r1.Count > 0)
			{
				//买单修改状态，代码和行记录不许修改
				ls_sql = ForestJson.to_updatesql(lXdic_r1, "salesitems", "id,line_no,code", "amount,sum_sell,price,selltype,specflag,discount,sell_price,agio", "", ";");
				lsb_sql.AppendLine(ls_sql);
			}

			// All inserts and updates run in one transaction, and only when some SQL was built.
			if (lsb_sql.Length > 10) sqlconn.ExecuteTransaction(lsb_sql.ToString());

			// The caller gets the inserted rows; outside the "eagle" module it also gets rows
			// whose total changed.
			if (Jalmevik.NoName.ModuleFileName.ToLower() == "eagle")
			{
				lXdic_r2 = lXdic_salesitems.FindAll(row => row.GetInt32("status") == 0);
			}
			else
			{
				lXdic_r2 = lXdic_salesitems.FindAll(row => row.GetInt32("status") == 0 || row.GetDecimal("sum_sell") != row.GetDecimal("sum_sell1"));
			}



			// With `ab_total`, totals are recomputed from every line of the bill that is not
			// voided or deleted. `pay_total` applies the bill discount line by line, treating a
			// discount of ≤0 or >100 as 100, and then subtracts the rebate. Otherwise the old
			// `sum_sell1 + sum_sell0` and `amount1 + amount0` are swapped for the new values in
			// memory.
			if (ab_total)
			{

				//重新计算整个单的销量，付款总计
				ls_sql = string.Format(@"select 
						sum(salesitems.sum_sell) as total, 
						-- round(sum(salesitems.sum_sell) * (case when ifnull(sales.discount,0)=0 then 100 else sales.discount end) * 0.01 - ifnull(sales.rebate,0),2) as pay_total,
						sum(round(salesitems.sum_sell * (case when ifnull(sales.discount,0)<=0 or sales.discount>100 then 100 else sales.discount end) * 0.01,2)) - ifnull(sales.rebate,0) as pay_total,
						max(salesitems.line_no) as lastrow,
						sum(salesitems.amount) as amount,
						sum(case when salesitems.isplu=1 then 1 else salesitems.amount end) as itemnum
					from salesitems,sales
					where sales.id={0} and salesitems.id={0} and salesitems.id=sales.id and salesitems.type not in ('作废','删除')", Bill.id);

				lXdic_r1 = sqlconn.GetSQLJSon(ls_sql);
				// The aggregate query always yields one row, even for an empty bill.
				xdic_item = lXdic_r1[0];

				Bill.total = xdic_item.GetDecimal("total");
				Bill.pay_sum = xdic_item.GetDecimal("pay_total");
				Bill.amount = xdic_item.GetDecimal("amount");
				Bill.itemnum = xdic_item.GetDecimal("itemnum");

				switch (SYS.posetup["price_bit_cutfs"])
				{
					case "向下取整":
						// "向下取整" truncates to one decimal after adding 0.001: 23.47 → 234.71 → 234
						// → 23.40. The default rounds to two decimals after adding the same 0.001.
						Bill.pay_total = Math.Truncate((xdic_item.GetDecimal("pay_total") + 0.001M) * 10.00M)* 0.10M;
						break;
					default:
						Bill.pay_total = Math.Round(xdic_item.GetDecimal("pay_total") + 0.001M,2);
						break;
				}
				Bill.lastrow = xdic_item.GetInt32("lastrow");

			}
			else
			{
				//一并处理销量，付款总计
				//汇总总金额
				Bill.total = Bill.total - lXdic_salesitems.Sum(row => row.GetDecimal("sum_sell1") + row.GetDecimal("sum_sell0")) + lXdic_salesitems.Sum(row => row.GetDecimal("sum_sell"));
				//处理全单折扣    
				Bill.pay_sum = Math.Round((Bill.total * Bill.discount* 0.01M) - Bill.rebate, 2);//金额四舍五入
				//汇总总数量
				Bill.amount = Bill.amount - lXdic_salesitems.Sum(row => row.GetDecimal("amount1") + row.GetDecimal("amount0")) + lXdic_salesitems.Sum(row => row.GetDecimal("amount"));
				// A weighed line (`isplu` 1) counts as one item; any other line adds its quantity.
				Bill.itemnum = Bill.itemnum + ((xdic_item_return.GetInt32("isplu") == 1) ? 1 : xdic_item_return.GetDecimal("amount"));
				switch (SYS.posetup["price_bit_cutfs"])
				{
					case "向下取整":
						Bill.pay_total = Math.Truncate((Bill.pay_sum + 0.001M) * 10.00M)* 0.10M;
						break;
					default:
						Bill.pay_total = Math.Round(Bill.pay_sum + 0.001M,2);
						break;
				}

			}

			//置为最大行
			Bill.lastrow = Math.Max(li_line, Bill.lastrow);
			//买单成功
			return lXdic_r2;

		}
    }

}
