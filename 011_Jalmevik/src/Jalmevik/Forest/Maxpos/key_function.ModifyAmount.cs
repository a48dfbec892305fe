/*
 * Reprices one sales line after its quantity or price changes. It loads the commodity, gathers the
 * promotions that qualify now as candidate rows carrying a sale_price and MINAMOU_BUY/MAXAMOU_BUY
 * limits, and applies them to this line and to earlier lines of the same product in the bill.
 * Candidates are tried card-swipe first and then cheapest first; quantity-limited and
 * second-discount promotions can split a row into a promoted part and a remainder on a new line
 * number, and a member card discount may lower each row further. New rows (status 0) are inserted
 * and changed rows (status 1) are updated in one transaction. The shared Bill totals and lastrow
 * are then recomputed from the database or adjusted in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;

namespace Jalmevik.Forest.Maxpos;

public partial class key_function
{
    /// <summary>
    /// 修改商品数量并重新计算促销价格
    /// </summary>
    /// <param name="ab_total">保持计算的SALES合计金额</param>
    public object uf_modify_amou(SQLDbConnection? sqlconn, xdic s1, bool ab_total = true, string as_vip_type = "", string as_operation_type = "")
    {
        // Bounds for the card-discount agio: the queries below accept agio greater than 20 and at
        // most 100, while the scale back-calculation accepts 20 up to but not including 100.
        int lb_amou_high = 20;
        int lb_amou_low = 100;
        string ls_sql = string.Empty;
        List<xdic> ds_bcDm = null;
        List<xdic> ds_newrow = null;
        // Holds the SQL expression for the commodity's price column, chosen below from the
        // PluPriceType and SH_VIPPRICE settings.
        string ls_sql1 = "''";
        string ls_sort = string.Empty;

        xdic my_hc = null;
        xdic sb_pop = null;
        List<xdic> ds_popinfo = null;
        List<xdic> ds_vip_info = null;
        List<xdic> ds_pop_minfo = null;
        string ls_bzr = string.Empty;
        string ls_lineno = string.Empty;
        // Backslashes are doubled and single quotes doubled so the code can sit inside the quoted
        // SQL literals built throughout the method.
        string ls_code = s1.GetString("code")?.Replace("\\", "\\\\").Replace("'", "''");
        string ls_barcode = s1.GetString("barcode");
        decimal ll_price = s1.GetDecimal("price");
        decimal ll_amount1 = s1.GetDecimal("amount");
        decimal ll_sum_sell = s1.GetDecimal("sum_sell");
        decimal ll_amou_yfzk = 0;
        decimal ll_amou_vip = 0;
        decimal ll_amou_bq = 0;
        int ll_line_no = s1.GetInt32("line_no");
        int ll_isplu = s1.GetInt32("isplu");
        StringBuilder ls_sql2 = new StringBuilder();

        xdic commodity = new xdic();
        List<xdic>? ds_where = null;

        string ls_sales_discount = "";
        // When no connection is passed, the default sqlca connection is used for every query and
        // for the final transaction.
        sqlconn = sqlconn ?? sqlca;
        if (SYS.posetup["PluPriceType"].ToLower() == "memprice" && SYS.posetup["SH_VIPPRICE"] == "YES")
        {
            // With member pricing configured, the price column becomes the lower of memprice and
            // price, e.g. price 10.00 and memprice 8.80 give 8.80.
            ls_sql1 = "(case when commodity.memprice<=commodity.price then commodity.memprice else commodity.price end) as price";
        }
        else
        {
            ls_sql1 = "commodity.price as price";
        }

        // The parameter is replaced with the bill's VIP type before any query uses it, so every
        // vip_type filter below follows Bill.vip_type.
        as_vip_type = Bill.vip_type;
        ls_sql = $@"select 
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
						{ls_sql1}
					from commodity where code='{ls_code}'";
        commodity = sqlconn.GetSQLJSon(ls_sql).FirstOrDefault();
        // Without a commodity row there is no retail price, department or nature to work with, so
        // the method stops here.
        if (commodity == null) throw new Exception("商品资料提取失败!");

        ls_sort = commodity.GetString("sort");
        commodity["barcode"] = ls_barcode;

        if (commodity.GetString("nature") == "组装商品")
        {
            // Adds up the component prices of an assembled product, counting a component whose
            // amount is 1 as zero.
            ls_sql = $"select sum((case when commodity_chi.amount=1 then 0 else commodity_chi.amount end) * commodity.price) from commodity_chi,commodity where commodity_chi.id='{ls_code}' and commodity_chi.code=commodity.code ";
            decimal zzsp_decimal = sqlconn.GetDecimal(ls_sql);

            // An assembled product priced below 30% of its component total is refused, e.g.
            // components totalling 100.00 reject any price under 30.00; a zero or negative total
            // skips the check.
            if (commodity.GetDecimal("price") < zzsp_decimal * 0.3m && zzsp_decimal > 0) throw new Exception("整件商品定价错误,不允许销售!");
        }
        else if (commodity.GetString("nature") == "联营号" && commodity.GetDecimal("price") <= 0 && ll_price > 0)
        {
            // A zero-priced joint-operation item takes the price supplied on the input line.
            commodity["price"] = ll_price;
        }
        if (SYS.PriceMode != "不执行特价模式" || ll_isplu == 9)
        {
            if (SYS.PriceMode == "不执行特价模式" && ll_isplu == 0)
            {
                ds_popinfo = null;
                commodity["memprice"] = commodity["price"];
            }
            else
            {
                if ((SYS.posetup["MempriceOnNature"] == "YES" && Bill.nature.IndexOf("D") < 0) || !Bill.ib_agio)
                {
                    // Setting memprice equal to price here stops the member-price candidate
                    // further down from being added, because that candidate requires memprice
                    // below price.
                    commodity["memprice"] = commodity["price"];
                }
                // A 16-digit numeric barcode with "04" at positions 8–9 restricts promotions to
                // the near-expiry type whose effective price equals the last six digits divided by
                // 100, e.g. 001250 gives 12.50.
                if (ls_barcode.Length == 16 && ls_barcode.IsNumber())
                {
                    switch (ls_barcode.Substring(8, 2))
                    {
                        case "04":
                            ls_bzr = $" and pop_info.bill_type in ('临期商品促销') and (case when pop_info.spec_price>0 then pop_info.spec_price else round(commodity.price*pop_info.agio*0.01,2) end)={Math.Round(decimal.Parse(ls_barcode.right(6)) * 0.01m, 2)} ";
                            break;
                    }
                }
                else if (ls_barcode.Length == 18 && "41,42".Contains(ls_barcode.Substring(13, 2)))
                {
                    // An 18-character barcode with 41 or 42 at positions 13–14 also allows
                    // self-set discount promotions whose agio does not exceed the barcode price,
                    // and positions 15–16 become the discount applied to those promotions.
                    ls_bzr = $" and (pop_info.bill_type in ('商品特价促销','商品二次打折','商品限时特价','生鲜限时促销','会员限量促销','商品限量促销','商品会员特价','商品超额促销单') or (pop_info.bill_type in ('商品自主打折促销') and {Math.Round(decimal.Parse(ls_barcode.right(6)) * 0.01m, 2)} >= pop_info.agio)) ";
                    ls_sales_discount = ls_barcode.Substring(15, 2);
                }
                else if (SYS.PriceMode == "不执行特价模式" && ll_isplu == 1)
                {
                    ls_bzr = " and pop_info.bill_type in ('商品特价促销','生鲜限时促销')";
                }
                else
                {
                    ls_bzr = " and pop_info.bill_type in ('商品特价促销','商品二次打折','商品限时特价','生鲜限时促销','会员限量促销','商品限量促销','商品会员特价','商品超额促销单') ";
                }

                // The main candidate query gives each active promotion a sale_price: a positive
                // spec_price below retail wins, otherwise retail times agio percent, e.g. 10.00 at
                // agio 85 gives 8.50. A missing or non-positive MINAMOU_BUY becomes -99999 and
                // MAXAMOU_BUY becomes 99999, marking them as unlimited. Rows without a positive
                // sale_price are dropped by HAVING. For member special prices, the remark must
                // name today's day of the month or weekday, or be empty.
                ls_sql = $@"select 
							pop_info.*,
							(case when pop_info.bill_type='商品自主打折促销' then {(ls_sales_discount.IsNumber() ? ls_sales_discount : "100")} else pop_info.agio end) as agio,
							(case when ifnull(pop_info.MINAMOU_BUY,0)<=0 then -99999 else ifnull(pop_info.MINAMOU_BUY,0) end) as MINAMOU_BUY,
							(case when ifnull(pop_info.MAXAMOU_BUY,0)<=0 then 99999 else pop_info.MAXAMOU_BUY end) as MAXAMOU_BUY,
							(case when pop_info.bill_type='商品刷卡价格' and pop_info.spec_price>0 then pop_info.spec_price
								  when pop_info.spec_price<commodity.price and pop_info.spec_price>0 then pop_info.spec_price
								  when pop_info.bill_type='商品二次打折' and (pop_info.agio<=0 or pop_info.agio>=100 or pop_info.agio is null) then pop_info.spec_price + 0.0001 
								  when pop_info.bill_type='商品自主打折促销' then round(commodity.price * {(ls_sales_discount.IsNumber() ? ls_sales_discount : "100")} * 0.01,2)
								  when pop_info.agio>=20 and pop_info.agio<100 and commodity.price>0 then round(commodity.price * pop_info.agio * 0.01,2)
								  when pop_info.agio>=20 and pop_info.agio<100 and commodity.price<=0 then round({ll_price} * pop_info.agio * 0.01,2)
							end) as sale_price
						from pop_info inner join commodity on commodity.code='{ls_code}' and commodity.code=pop_info.code
						where pop_info.code='{ls_code}' 
							and pop_info.organ='{SYS.Organ}' 
							and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
							and pop_info.startdate<=date_format(now(),'%Y-%m-%d %H:%i:00')
							and pop_info.starttime<=date_format(now(),date_format(now(),'%H:%i'))
							and pop_info.endtime>=date_format(now(),date_format(now(),'%H:%i'))
							-- and pop_info.bill_type in ('商品特价促销','商品二次打折','商品限时特价','生鲜限时促销','会员限量促销','商品限量促销','商品会员特价','商品超额促销单'{ls_bzr})
							{ls_bzr}
							and ((pop_info.vip_type like '%{as_vip_type}%' and '{as_vip_type}'<>'') or pop_info.vip_type='')
							and (ifnull(pop_info.remark,'')='' 
									or pop_info.bill_type<>'商品会员特价'
									or pop_info.remark like concat('%,',cast(day(now()) as char),',%')
									or pop_info.remark like concat('%:',cast(day(now()) as char))
									or pop_info.remark like concat('%,',cast(day(now()) as char))
									or pop_info.remark like concat('%:',cast(day(now()) as char),',%')
									or pop_info.remark like '星期%{base_function.GetChineseWeekday(DateTime.Today).Replace("星期", "")}%')
						having sale_price>0
						order by
							sale_price";

                // Candidates arrive sorted by ascending sale_price. Later steps append the swipe,
                // member and retail candidates to this same list.
                ds_popinfo = sqlconn.GetSQLJSon(ls_sql);

                if (Bill.PriceMode == "执行刷卡价格")
                {
                    // In card-swipe price mode, product-level swipe prices are looked up first,
                    // and only if there are none the category-level rule below is tried.
                    ls_sql = $@"select 
							pop_info.*,
							(case when ifnull(pop_info.MINAMOU_BUY,0)<=0 then -99999 else ifnull(pop_info.MINAMOU_BUY,0) end) as MINAMOU_BUY,
							(case when ifnull(pop_info.MAXAMOU_BUY,0)<=0 then 99999 else pop_info.MAXAMOU_BUY end) as MAXAMOU_BUY,
							(case when pop_info.bill_type='商品刷卡价格' and pop_info.spec_price>0 then pop_info.spec_price
									when pop_info.spec_price>0 and pop_info.spec_price<commodity.price then pop_info.spec_price 
									when pop_info.agio>0 and pop_info.agio<100 then round(commodity.price * pop_info.agio * 0.01,2)
							end) as sale_price
						from pop_info inner join commodity on commodity.code='{ls_code}' and commodity.code=pop_info.code
						where pop_info.code='{ls_code}' 
							and pop_info.organ='{SYS.Organ}' 
							and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
							and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
							and pop_info.starttime<=date_format(now(),date_format(now(),'%H:%i'))
							and pop_info.endtime>=date_format(now(),date_format(now(),'%H:%i'))
							and pop_info.bill_type in ('商品刷卡价格')
							and pop_info.type in ('商品','')
							and ((pop_info.vip_type like '%{as_vip_type}%' and '{as_vip_type}'<>'') or pop_info.vip_type='')
							and (ifnull(pop_info.remark,'')='' 
									or pop_info.bill_type<>'商品会员特价'
									or pop_info.remark like concat('%,',cast(day(now()) as char),',%')
									or pop_info.remark like concat('%:',cast(day(now()) as char))
									or pop_info.remark like concat('%,',cast(day(now()) as char))
									or pop_info.remark like concat('%:',cast(day(now()) as char),',%')
									or pop_info.remark like '星期%{base_function.GetChineseWeekday(DateTime.Today).Replace("星期", "")}%')
						having sale_price>0
						order by
							sale_price";
                    ds_where = sqlconn.GetSQLJSon(ls_sql);
                    if (ds_where == null || !(ds_where.Count > 0))
                    {
                        // The category fallback matches the commodity's sort by prefix and keeps
                        // the longest matching code. Its price is retail scaled by (100 + agio)
                        // percent to one decimal, e.g. 10.00 with agio -5 gives 9.5.
                        ls_sql = ls_sql = $@"select 
									pop_info.*,
									(case when ifnull(pop_info.MINAMOU_BUY,0)<=0 then -99999 else ifnull(pop_info.MINAMOU_BUY,0) end) as MINAMOU_BUY,
									(case when ifnull(pop_info.MAXAMOU_BUY,0)<=0 then 99999 else pop_info.MAXAMOU_BUY end) as MAXAMOU_BUY,
									round(commodity.price * (100 + pop_info.agio) * 0.01,1 ) as sale_price
								from pop_info inner join commodity on commodity.code='{ls_code}' and commodity.sort like concat(pop_info.code,'%')
								where pop_info.bill_type in ('商品刷卡价格')
									and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
									and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
									and pop_info.starttime<=date_format(now(),date_format(now(),'%H:%i'))
									and pop_info.endtime>=date_format(now(),date_format(now(),'%H:%i'))
									and pop_info.organ='{SYS.Organ}' 
									and pop_info.type='类别'
									and ((pop_info.vip_type like '%{(Bill.ib_agio ? as_vip_type : "")}%' and '{(Bill.ib_agio ? as_vip_type : "")}'<>'') or pop_info.vip_type='')
								order by length(pop_info.code) desc limit 1";
                        ds_where = sqlconn.GetSQLJSon(ls_sql);
                    }
                    // Swipe candidates join the general candidate list. The later sort puts them
                    // ahead of every other candidate regardless of price.
                    if (ds_where != null && ds_where.Count > 0) ds_popinfo.AddRange(ds_where);
                    ds_where = null;
                }

                // A member-price candidate is added only for a bill with a VIP, member pricing
                // switched on, a memprice strictly between 0 and retail, and no card-swipe mode.
                if (Bill.vip != string.Empty && SYS.MempriceON == "YES" && commodity.GetDecimal("memprice") > 0 && commodity.GetDecimal("memprice") < commodity.GetDecimal("price") && Bill.PriceMode != "执行刷卡价格")
                {
                    sb_pop = new xdic();
                    sb_pop["sale_price"] = commodity.GetDecimal("memprice");
                    sb_pop["MAXAMOU_BUY"] = 99999;
                    sb_pop["bill_type"] = "商品会员价";
                    ds_popinfo.Add(sb_pop);
                }

                sb_pop = new xdic();
                // The retail-price candidate is always added whenever this block runs, so the
                // candidate loop always has a full-price fallback. A zero-priced joint-operation
                // item uses the input price on a price edit.
                sb_pop["sale_price"] = (commodity.GetString("nature").StartsWith("联营") && commodity.GetDecimal("price") <= 0 && as_operation_type == "price" ? ll_price : commodity.GetDecimal("price"));
                sb_pop["MAXAMOU_BUY"] = 99999;
                sb_pop["bill_type"] = "商品零售价";
                ds_popinfo.Add(sb_pop);

                if (SYS.PriceMode == "不执行特价模式") { }
                else
                {

                    // The member card discount is looked up only when the system-wide card
                    // discount setting is on and the bill allows discounts. Its agio must lie in
                    // the (20, 100] range.
                    if (SYS.posetup["SYS_VIPZK"] == "YES" && Bill.ib_agio)
                    {
                        ls_sql = $@"select (case when pop_info.type='商品折扣' then pop_info.spec_price else 0 end) as spec_price,pop_info.type,pop_info.agio,pop_info.spfw,pop_info.type from pop_info,commodity
							where commodity.code='{ls_code}' and pop_info.bill_type='会员卡类折扣促销' and pop_info.depart='{SYS.Organ}'
								and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
								and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
								and pop_info.endtime>=date_format(now(),'%H:%i')
								and pop_info.starttime<=date_format(now(),'%H:%i')
								and pop_info.agio>{lb_amou_high} and pop_info.agio<={lb_amou_low}
								and ((pop_info.vip_type like '%{as_vip_type}%' and '{as_vip_type}'<>'') or ifnull(pop_info.vip_type,'')='')
								and (ifnull(pop_info.remark,'')='' 
										or pop_info.remark like concat('%,',cast(day(now()) as char),',%')
										or pop_info.remark like concat('%:',cast(day(now()) as char))
										or pop_info.remark like concat('%,',cast(day(now()) as char))
										or pop_info.remark like concat('%:',cast(day(now()) as char),',%')
										or pop_info.remark like '星期%{base_function.GetChineseWeekday(DateTime.Today).Replace("星期", "")}%'
										or pop_info.remark in ('正价商品','全场商品','特价商品'))
								and (case when pop_info.type='商品折扣' then commodity.code
									  when pop_info.type='供应商折扣' then commodity.provider
									  when pop_info.type='类别折扣' then commodity.sort
									  when pop_info.type='部门折扣' then commodity.depart
									  when pop_info.type='商场折扣' then '{SYS.Organ}' 
									  when pop_info.type='会员价折扣' then '{SYS.Organ}' end) like concat(pop_info.code,case when pop_info.type='类别折扣' then '%' else '' end)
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
								";
                        ls_sql = $@"select (case when pop_info.type='商品折扣' then pop_info.spec_price else 0 end) as spec_price,pop_info.type,pop_info.agio,pop_info.spfw,pop_info.type from pop_info
							where pop_info.code='{ls_code}'
								and pop_info.bill_type='会员卡类折扣促销' and pop_info.depart='{SYS.Organ}'
								and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
								and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
								and pop_info.endtime>=date_format(now(),'%H:%i')
								and pop_info.starttime<=date_format(now(),'%H:%i')
								and pop_info.agio>{lb_amou_high} and pop_info.agio<={lb_amou_low}
								and ((pop_info.vip_type like '%{as_vip_type}%' and '{as_vip_type}'<>'') or ifnull(pop_info.vip_type,'')='')
								and pop_info.type='商品折扣'
								and (ifnull(pop_info.remark,'')='' 
										or pop_info.remark like concat('%,',cast(day(now()) as char),',%')
										or pop_info.remark like concat('%:',cast(day(now()) as char))
										or pop_info.remark like concat('%,',cast(day(now()) as char))
										or pop_info.remark like concat('%:',cast(day(now()) as char),',%')
										or pop_info.remark like '星期%{base_function.GetChineseWeekday(DateTime.Today).Replace("星期", "")}%'
										or pop_info.remark in ('正价商品','全场商品','特价商品')) limit 1
								";
                        // The product-level card discount is tried first. When it is found, it
                        // stays as the only entry and the tiered lookups below are skipped.
                        ds_vip_info = sqlconn.GetSQLJSon(ls_sql);
                        if (ds_vip_info == null || !(ds_vip_info.Count > 0))
                        {
                            ls_sql = $@"select (case when pop_info.type='商品折扣' then pop_info.spec_price else 0 end) as spec_price,pop_info.type,pop_info.agio,pop_info.spfw,pop_info.type from pop_info
							where pop_info.code='{commodity["provider"]}'
								and pop_info.bill_type='会员卡类折扣促销' and pop_info.depart='{SYS.Organ}'
								and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
								and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
								and pop_info.endtime>=date_format(now(),'%H:%i')
								and pop_info.starttime<=date_format(now(),'%H:%i')
								and pop_info.agio>{lb_amou_high} and pop_info.agio<={lb_amou_low}
								and ((pop_info.vip_type like '%{as_vip_type}%' and '{as_vip_type}'<>'') or ifnull(pop_info.vip_type,'')='')
								and pop_info.type='供应商折扣'
								and (ifnull(pop_info.remark,'')='' 
										or pop_info.remark like concat('%,',cast(day(now()) as char),',%')
										or pop_info.remark like concat('%:',cast(day(now()) as char))
										or pop_info.remark like concat('%,',cast(day(now()) as char))
										or pop_info.remark like concat('%:',cast(day(now()) as char),',%')
										or pop_info.remark like '星期%{base_function.GetChineseWeekday(DateTime.Today).Replace("星期", "")}%'
										or pop_info.remark in ('正价商品','全场商品','特价商品')) limit 1
								";
                            // Next comes the provider tier. If it matches, it is appended and the
                            // department, mall and category tiers are not queried.
                            ds_where = sqlconn.GetSQLJSon(ls_sql);
                            if (ds_where != null && ds_where.Count > 0)
                            {
                                ds_vip_info.AddRange(ds_where);
                            }
                            else
                            {
                                ls_sql = $@"select (case when pop_info.type='商品折扣' then pop_info.spec_price else 0 end) as spec_price,pop_info.type,pop_info.agio,pop_info.spfw,pop_info.type from pop_info
							where pop_info.code='{commodity["depart"]}'
								and pop_info.bill_type='会员卡类折扣促销'
								and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
								and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
								and pop_info.endtime>=date_format(now(),'%H:%i')
								and pop_info.starttime<=date_format(now(),'%H:%i')
								and pop_info.agio>{lb_amou_high} and pop_info.agio<={lb_amou_low}
								and ((pop_info.vip_type like '%{as_vip_type}%' and '{as_vip_type}'<>'') or ifnull(pop_info.vip_type,'')='')
								and pop_info.organ='{SYS.Organ}'
								and pop_info.type='部门折扣'
								and (ifnull(pop_info.remark,'')='' 
										or pop_info.remark like concat('%,',cast(day(now()) as char),',%')
										or pop_info.remark like concat('%:',cast(day(now()) as char))
										or pop_info.remark like concat('%,',cast(day(now()) as char))
										or pop_info.remark like concat('%:',cast(day(now()) as char),',%')
										or pop_info.remark like '星期%{base_function.GetChineseWeekday(DateTime.Today).Replace("星期", "")}%'
										or pop_info.remark in ('正价商品','全场商品','特价商品')) limit 1
								";
                                // Without a provider match, the department, mall and
                                // longest-prefix category discounts are all fetched and appended,
                                // and one winner is chosen afterwards.
                                ds_where = sqlconn.GetSQLJSon(ls_sql);
                                ds_vip_info.AddRange(ds_where);
                                ls_sql = $@"select (case when pop_info.type='商品折扣' then pop_info.spec_price else 0 end) as spec_price,pop_info.type,pop_info.agio,pop_info.spfw,pop_info.type from pop_info
							where pop_info.code='{SYS.Organ}'
								and pop_info.bill_type='会员卡类折扣促销' and pop_info.depart='{SYS.Organ}'
								and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
								and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
								and pop_info.endtime>=date_format(now(),'%H:%i')
								and pop_info.starttime<=date_format(now(),'%H:%i')
								and pop_info.agio>{lb_amou_high} and pop_info.agio<={lb_amou_low}
								and ((pop_info.vip_type like '%{as_vip_type}%' and '{as_vip_type}'<>'') or ifnull(pop_info.vip_type,'')='')
								and pop_info.organ='{SYS.Organ}'
								and pop_info.type='商场折扣'
								and (ifnull(pop_info.remark,'')='' 
										or pop_info.remark like concat('%,',cast(day(now()) as char),',%')
										or pop_info.remark like concat('%:',cast(day(now()) as char))
										or pop_info.remark like concat('%,',cast(day(now()) as char))
										or pop_info.remark like concat('%:',cast(day(now()) as char),',%')
										or pop_info.remark like '星期%{base_function.GetChineseWeekday(DateTime.Today).Replace("星期", "")}%'
										or pop_info.remark in ('正价商品','全场商品','特价商品')) limit 1
								";
                                ds_where = sqlconn.GetSQLJSon(ls_sql);
                                ds_vip_info.AddRange(ds_where);
                                ls_sql = $@"select (case when pop_info.type='商品折扣' then pop_info.spec_price else 0 end) as spec_price,pop_info.type,pop_info.agio,pop_info.spfw,pop_info.type from pop_info
							where '{commodity["sort"]}' like concat(pop_info.code,'%')
								and pop_info.bill_type='会员卡类折扣促销' and pop_info.depart='{SYS.Organ}'
								and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
								and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
								and pop_info.endtime>=date_format(now(),'%H:%i')
								and pop_info.starttime<=date_format(now(),'%H:%i')
								and pop_info.agio>{lb_amou_high} and pop_info.agio<={lb_amou_low}
								and ((pop_info.vip_type like '%{as_vip_type}%' and '{as_vip_type}'<>'') or ifnull(pop_info.vip_type,'')='')
								and pop_info.organ='{SYS.Organ}'
								and pop_info.type='类别折扣'
								and (ifnull(pop_info.remark,'')='' 
										or pop_info.remark like concat('%,',cast(day(now()) as char),',%')
										or pop_info.remark like concat('%:',cast(day(now()) as char))
										or pop_info.remark like concat('%,',cast(day(now()) as char))
										or pop_info.remark like concat('%:',cast(day(now()) as char),',%')
										or pop_info.remark like '星期%{base_function.GetChineseWeekday(DateTime.Today).Replace("星期", "")}%'
										or pop_info.remark in ('正价商品','全场商品','特价商品'))
								order by length(pop_info.code) desc limit 1
								";
                                ds_where = sqlconn.GetSQLJSon(ls_sql);
                                ds_vip_info.AddRange(ds_where);
                            }
                            // Chooses one discount by tier in the order product, provider,
                            // category, department, mall, then the longest code. When no tier
                            // matched, the list ends up holding a single null entry, which the row
                            // loop below treats as no card discount.
                            xdic vip_row = (@ds_vip_info).OrderBy(row => row.GetString("type") == "商品折扣" ? 0 : 1)
                                           .ThenBy(row => row.GetString("type") == "供应商折扣" ? 0 : 1)
                                           .ThenBy(row => row.GetString("type") == "类别折扣" ? 0 : 1)
                                           .ThenBy(row => row.GetString("type") == "部门折扣" ? 0 : 1)
                                           .ThenBy(row => row.GetString("type") == "商场折扣" ? 0 : 1)
                                           .ThenByDescending(row => row.GetString("code").Length)
                                           .FirstOrDefault();
                            ds_vip_info = new() { vip_row };
                        }
                    }
                }
            }
        }
        ll_amou_yfzk = 0;
        // A positive input amount, or any amount edit, fixes the quantity directly. Otherwise the
        // quantity is worked out from sum_sell further down.
        if (as_operation_type == "amount" || ll_amount1 > 0)
        {
            ll_amou_yfzk = ll_amount1;
            if (as_operation_type != "amount" && SYS.sys_hjtm == "JEAMOU" && Bill.barcode.Length == 18 && SYS.posetup["SH_VIPPRICE"] != "YES")
            {
                sb_pop = new xdic();
                // A manual-price candidate is built from the line's own total over its quantity,
                // e.g. 25.00 for 2 units gives 12.50 per unit.
                sb_pop["sale_price"] = ll_sum_sell / ll_amou_yfzk;
                sb_pop["MAXAMOU_BUY"] = 99999;
                sb_pop["bill_type"] = "修改商品价格";
                ds_popinfo?.Add(sb_pop);
            }
        }

        // Picks the plain special or fresh-time promotion with no minimum quantity and no VIP
        // restriction, lowest spec_price first. It is used only to turn a scale item's total back
        // into a weight.
        my_hc = ds_popinfo?.FindAll(row => (row.GetString("bill_type") == "商品特价促销" || row.GetString("bill_type") == "生鲜限时促销") && row.GetDecimal("MINAMOU_BUY") <= 0 && (row.GetDecimal("spec_price") > 0 || (row.GetDecimal("agio") >= 20 && row.GetDecimal("agio") < 100)) && row.GetString("vip_type") == string.Empty)?
        .OrderBy(row => row.GetDecimal("spec_price"))?
        .ThenBy(row => row.GetString("bill_type") == string.Empty ? 0 : 1)?
        .FirstOrDefault();

        // For a scale item (isplu 1) with no quantity, the quantity is sum_sell divided by the
        // unit price it was weighed at, e.g. 15.00 at 10.00 per unit gives 1.5.
        if (ll_amou_yfzk == 0 && ll_isplu == 1)
        {
            if (my_hc?.GetString("bill_type") == "商品特价促销" && SYS.posetup["shtj_fs"] == "电子称原价")
            {
                ll_amou_yfzk = ll_sum_sell / commodity.GetDecimal("price");
            }
            else if (my_hc?.GetDecimal("spec_price") <= 0 && (lb_amou_high <= my_hc?.GetDecimal("agio") && my_hc?.GetDecimal("agio") < lb_amou_low) && SYS.posetup["sh_agio"] == "YES")
            {
                ll_amou_yfzk = ll_sum_sell / (commodity.GetDecimal("price") * my_hc.GetDecimal("agio") * 0.01m);
            }
            else
            {
                ll_amou_yfzk = ll_sum_sell / (my_hc?.GetDecimal("spec_price") > 0 && my_hc?.GetDecimal("spec_price") < commodity.GetDecimal("price") ? my_hc.GetDecimal("spec_price") : commodity.GetDecimal("price"));
            }
            // When jjfs is 1 the quantity must be whole, so 2.4 becomes 2 and 0.3 becomes 1. The
            // added 0.0001 makes 2.5 round up to 3 instead of the banker's rounding down to 2.
            // Such a line is marked isplu 2.
            if (commodity.GetInt32("jjfs") == 1 && ll_amou_yfzk != Math.Round(ll_amou_yfzk, 0))
            {
                ll_amou_yfzk = Math.Round(ll_amou_yfzk, 0) == 0 ? 1 : Math.Round(ll_amou_yfzk + 0.0001m, 0);
                s1["isplu"] = 2;
            }

            // amount1 records the derived quantity so the update filter and the sum_sell1 restore
            // below can compare against it.
            s1["amount1"] = Math.Round(ll_amou_yfzk, 4);
        }
        else if (ll_amou_yfzk == 0)
        {
            // Lines with no quantity information default to one unit.
            ll_amou_yfzk = 1;
        }

        // Quantities above 10000 or below zero are rejected before anything is written.
        if (ll_amou_yfzk > 10000 || ll_amou_yfzk < 0) throw new WarningException("数量超出允许范围!");
        // A line number of 0 or less means a new line. Its original total is kept in sum_sell3,
        // and it is numbered after the bill's last row.
        if (ll_line_no <= 0)
        {
            s1["sum_sell3"] = ll_sum_sell;
            ll_line_no = Bill.lastrow + 1;
        }
        else
        {
            if (ll_sum_sell <= 0 && as_operation_type != "price")
            {
                // An existing line edited without a positive total is reloaded from salesitems.
                // The input dictionary is replaced by the stored row, and the line's current total
                // comes from there.
                ls_sql = $"select salesitems.*,1 as status from salesitems where id={Bill.id} and line_no={ll_line_no} and type in ('单品销售','退货')";
                s1 = sqlconn.GetSQLJSon(ls_sql)?.FirstOrDefault();
                ll_sum_sell = s1.GetDecimal("sum_sell");
            }
            // sum_sell1 keeps the line's previous total, and status 1 routes the row to the UPDATE
            // statement. amount1 is set to 0, so any non-zero amount counts as changed.
            s1["sum_sell1"] = ll_sum_sell;
            s1["amount1"] = 0;
            s1["status"] = 1;
        }

        s1["id"] = Bill.id;
        s1["line_no"] = ll_line_no;
        // An existing selldate is kept. Otherwise, if the clock reads earlier than the bill's
        // recorded time, that time plus two seconds is used so the line does not sort before it.
        s1["selldate"] = s1["selldate"] ?? (DateTime.Now < bill_status.nowdate ? bill_status.nowdate.AddSeconds(2).ToString("yyyy-MM-dd HH:mm:ss.fff") : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        s1["code"] = s1["code"] ?? ls_code;
        s1["amount"] = Math.Round(ll_amou_yfzk, 4);
        // A positive total already on the line is kept. Otherwise the total is quantity times the
        // input price, or the retail price when the input price is not positive.
        s1["sum_sell"] = (s1.GetDecimal("sum_sell") > 0) ? s1["sum_sell"] : (ll_amou_yfzk * (ll_price > 0 ? ll_price : commodity.GetDecimal("price")));
        s1["sum_price"] = "0";
        s1["depart"] = commodity["depart"];
        s1["discount"] = 0;
        s1["price"] = (commodity.GetString("nature").StartsWith("联营") && commodity.GetDecimal("price") <= 0 && as_operation_type == "price" ? ll_price : commodity["price"]);
        s1["sell_price"] = 0;
        s1["agio"] = 100;
        s1["zg_agio"] = null;
        s1["disc_num"] = null;
        // Values already on the line are kept for type, selltype and isplu. New lines default to
        // an ordinary sale with selltype 0.
        s1["type"] = s1["type"] ?? "单品销售";
        s1["selltype"] = s1["selltype"] ?? 0;
        s1["isplu"] = s1["isplu"] ?? ll_isplu;
        s1["tare"] = 0;
        s1["specflag"] = "";
        s1["qflag"] = "";
        s1["barcode"] = ls_barcode;
        s1["uncode"] = ls_barcode;
        s1["seller"] = "";
        s1["pay_info"] = "";
        s1["disc_info"] = "";
        s1["status"] = s1["status"] ?? 0;
        s1["sum_sell1"] = (s1.GetDecimal("sum_sell1") > 0) ? s1["sum_sell1"] : ll_sum_sell;
        s1["posid"] = SYS.posid;
        // Collects every row this call may insert or update, starting with the edited line.
        // Promotion splits and earlier lines of the same product are added to it below.
        ds_bcDm = new List<xdic>();
        ds_bcDm.Add(s1);
        // Card-swipe candidates come first, then manual-price candidates when the
        // price-edit-priority setting is YES, then the rest by ascending sale_price. Each unpriced
        // row therefore takes the first candidate that fits.
        var sortedRows = ds_popinfo?
                    .OrderBy(row => row.GetString("bill_type") == "商品刷卡价格" ? 0 : 1)
                    .ThenBy(row => (row.GetString("bill_type") == "修改商品价格" && SYS.posetup["修改价格优先"] == "YES") ? 0 : 1)
                    .ThenBy(row => row.GetDecimal("sale_price"));
        // If the promotion block never ran, the candidate list is null and this loop does nothing,
        // leaving the line at the price set above.
        foreach (xdic sbItemHc in sortedRows ?? Enumerable.Empty<xdic>())
        {
            my_hc = sbItemHc;
            ll_amou_bq = 0;
            // Only candidates with a real quantity limit, or second-discount promotions, need the
            // other lines of this product in the bill. Candidates carrying the 99999 default
            // maximum skip this query.
            if (my_hc.GetDecimal("MINAMOU_BUY") > 0 || my_hc.GetDecimal("MAXAMOU_BUY") < 9999 ||
                my_hc.GetString("bill_type") == "商品二次打折")
            {
                ls_lineno = string.Join(",", (ds_bcDm).Select(row => row.GetString("line_no")));
                // Loads this product's other live lines that are not already in the working set.
                // Normal promotions look only at lines numbered before this one, while
                // second-discount promotions look at all lines.
                ls_sql = $@"select salesitems.*,1 as status from salesitems where id={Bill.id} and code='{ls_code}' and line_no<{(my_hc.GetString("bill_type") == "商品二次打折" ? 9999 : ll_line_no)} and line_no not in ({ls_lineno})
							and salesitems.type not in ('删除','作废')
							and salesitems.selltype not in (4,9,31,32,33)";
                ds_pop_minfo = sqlconn.GetSQLJSon(ls_sql);
                ll_amou_vip = ds_pop_minfo.Sum(row => row.GetDecimal("amount"));
                if (my_hc.GetString("bill_type") == "商品二次打折")
                {
                    // For a second discount, only units already sold at selltype 42 or 43 count as
                    // discounted. For other promotions, every earlier unit counts against the
                    // limit.
                    ll_amou_bq = ds_pop_minfo.Sum(row => row.GetInt32("selltype") == 42 || row.GetInt32("selltype") == 43 ? row.GetDecimal("amount") : 0);
                }
                else
                {
                    ll_amou_bq = ds_pop_minfo.Sum(row => row.GetDecimal("amount"));
                }

                // While the earlier quantity is still below the minimum, those lines join the
                // working set so they can be repriced together with this one, and nothing counts
                // as used yet. Otherwise their quantity is treated as already used against the
                // limit.
                if (ll_amou_vip < my_hc.GetDecimal("MINAMOU_BUY") && ll_amou_vip < my_hc.GetDecimal("MAXAMOU_BUY") && my_hc.GetString("bill_type") != "商品二次打折")
                {
                    ds_bcDm.AddRange(ds_pop_minfo);
                    ll_amou_bq = 0;
                }
                else if (my_hc.GetString("bill_type") != "商品二次打折")
                {
                    ll_amou_bq = ll_amou_vip;
                }
            }
            // Rows whose pop_info is still null have not been priced yet. Once none remain, the
            // remaining candidates are not needed and the loop ends.
            ds_pop_minfo = ds_bcDm.FindAll(row => row["pop_info"] == null);
            if (!(ds_pop_minfo != null && ds_pop_minfo.Count > 0))
            {
                break;
            }

            // A full-amount promotion is used only when the bill's payable total has reached the
            // promotion's sum_sell. Otherwise it is marked disabled and skipped.
            if (my_hc.GetString("bill_type") == "商品满额促销" || my_hc.GetString("bill_type") == "商品超额促销单")
            {
                ll_amount1 = Bill.pay_total;
                if (ll_amount1 < my_hc.GetDecimal("sum_sell"))
                {
                    my_hc["state"] = "禁用";
                    continue;
                }
            }
            else if (my_hc.GetString("bill_type") == "商品二次打折")
            {
                // Eligible units are the whole multiples of the promotion's step amount, minus
                // those already discounted. For example, step 2 with 1 earlier undiscounted unit
                // and 3 on this line gives floor(4/2) − 0 = 2.
                ll_amou_yfzk = ((Math.Truncate((ll_amou_vip + s1.GetDecimal("amount")) / (my_hc.GetDecimal("amount") <= 0 ? 1 : my_hc.GetDecimal("amount")))) - ll_amou_bq);

                if (ll_amou_yfzk > 0)
                {
                    if (ll_amou_yfzk < s1.GetDecimal("amount"))
                    {
                        // Only part of the line qualifies, so the discounted units move to a
                        // cloned row with a fresh line number above both this line and the bill's
                        // last row. Continuing the example, 2 units at sale_price go on the new
                        // row and 1 unit stays on this line.
                        ll_line_no = Math.Max(ll_line_no, Bill.lastrow) + 1;
                        sb_pop = ForestJson.Clone(s1);
                        sb_pop["amount"] = ll_amou_yfzk;
                        sb_pop["sum_sell"] = Math.Round(sb_pop.GetDecimal("amount") * my_hc.GetDecimal("sale_price"), 2);
                        sb_pop["line_no"] = ll_line_no;
                        sb_pop["pop_info"] = my_hc;
                        sb_pop["status"] = 0;
                        ds_bcDm.Add(sb_pop);

                        // The remaining units keep the line's existing unit price, e.g. a total of
                        // 30.00 for 3 units with 2 moved leaves 10.00 for 1 unit.
                        s1["sum_sell"] = (s1.GetDecimal("sum_sell") / s1.GetDecimal("amount")) * (s1.GetDecimal("amount") - ll_amou_yfzk);
                        s1["amount"] = (s1.GetDecimal("amount") - ll_amou_yfzk);
                        s1["pop_info"] = null;
                    }
                    else
                    {
                        s1["sum_sell"] = (s1.GetDecimal("amount")) * my_hc.GetDecimal("sale_price");
                        s1["pop_info"] = my_hc;
                    }
                }
            }
            else if ((my_hc.GetString("bill_type") == "会员限量促销" || my_hc.GetString("bill_type") == "商品限量促销"))
            {
                // Only limited-quantity promotions with a real maximum (below the 99999 default)
                // need the server-side sales history. Others reset the counted quantity to zero.
                if (my_hc.GetDecimal("MAXAMOU_BUY") < 99999)
                {
                    try
                    {
                        if (ll_amou_vip + s1.GetDecimal("amount") < my_hc.GetDecimal("MINAMOU_BUY"))
                        {
                            my_hc["state"] = "禁用";
                            continue;
                        }
                        else if (ll_amou_bq < my_hc.GetDecimal("MAXAMOU_BUY") && my_hc.GetDecimal("MAXAMOU_BUY") < 9999)
                        {
                            // Sets the period the limit counts over: today for a daily limit,
                            // Monday to Monday for a weekly one, the first to the last day of the
                            // month for a monthly one, and today and tomorrow for a two-day one.
                            // For example, on a Wednesday (DayOfWeek 3) the week starts two days
                            // earlier, and Sunday goes back six days.
                            if (my_hc.GetString("type") == "每日限量")
                            {
                                my_hc["startdate"] = DateTime.Today.ToString("yyyy-MM-dd");
                                my_hc["enddate"] = DateTime.Today.ToString("yyyy-MM-dd");
                            }
                            else if (my_hc.GetString("type") == "每周限量")
                            {
                                my_hc["startdate"] = DateTime.Today.AddDays(DateTime.Today.DayOfWeek == DayOfWeek.Sunday ? -6 : -(int)DateTime.Today.DayOfWeek + 1).ToString("yyyy-MM-dd");
                                my_hc["enddate"] = my_hc.GetDateTime("startdate").AddDays(7).ToString("yyyy-MM-dd");
                            }
                            else if (my_hc.GetString("type") == "每月限量")
                            {
                                my_hc["startdate"] = DateTime.Today.ToString("yyyy-MM-01");
                                my_hc["enddate"] = my_hc.GetDateTime("startdate").AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd");
                            }
                            else if (my_hc.GetString("type") == "两日限量")
                            {
                                my_hc["startdate"] = DateTime.Today.ToString("yyyy-MM-dd");
                                my_hc["enddate"] = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
                            }

                            // Counting the history requires the networked status. Offline, the
                            // exception is caught below and the promotion is dropped.
                            if (SYS.NetStatus != "联网") throw new Exception("未处理联网状态");

                            zg = uf_server_connect("ServerConfig");
                            // A member-limited promotion counts this card's purchases in the
                            // period, while a product-limited promotion counts all sales under
                            // that promotion type.
                            switch (my_hc.GetString("bill_type"))
                            {
                                case "会员限量促销":
                                    ls_sql = @$"select sum(amount) from vip_hmcx where code='{ls_code}' and busdate>='{my_hc.GetItem("startdate")}' and busdate<date_add('{my_hc.GetItem("enddate")}',interval 1 day) and card_id='{Bill.vip}'";
                                    break;
                                case "商品限量促销":
                                    ls_sql = $@"select sum(amount) from vip_hmcx where code='{ls_code}' and busdate>='{my_hc.GetItem("startdate")}' and busdate<date_add('{my_hc.GetItem("enddate")}',interval 1 day) and bill_type='商品限量促销'";
                                    break;
                            }
                            var result = zg.GetHmcxInfo(ls_sql);

                            // An empty reply leaves the count unchanged. Otherwise the reply is
                            // read as JSON, and its Result field, if numeric, is added to the
                            // quantity already used.
                            var resultContent = string.Empty;
                            if (result != string.Empty)
                            {
                                var tempRecord = xjson.to_object(result) as xdic;
                                resultContent = tempRecord.GetString("Result");
                            }
                            if (resultContent.IsNumber()) ll_amou_bq = ll_amou_bq + decimal.Parse(resultContent);
                        }
                    }
                    catch (Exception ex)
                    {
                        xerr.save_exception(ex);
                        uf_errorwait("会员限量促销在单机状态无法执行,将以正价销售!");
                        my_hc["state"] = "禁用";
                        // Raising the used quantity far above any real maximum makes the limit
                        // check below disable this promotion, so the line falls back to another
                        // candidate.
                        ll_amou_bq = 9999999;
                    }
                }
                else
                {
                    ll_amou_bq = 0;
                }
            }

            if (ds_bcDm != null && my_hc.GetString("bill_type") != "商品二次打折")
            {
                // The candidate is skipped when the combined quantity is still below its minimum
                // or its maximum is already used up.
                if (((ll_amou_vip + s1.GetDecimal("amount")) < my_hc.GetDecimal("MINAMOU_BUY") || ll_amou_bq >= my_hc.GetDecimal("MAXAMOU_BUY")))
                {
                    my_hc["state"] = "禁用";
                    continue;
                }
                var filteredRows = ds_pop_minfo.OrderBy(row => row.GetInt32("line_no"));

                foreach (xdic tempRow in filteredRows)
                {
                    // Rows are handled in line order. A row whose current unit price is already
                    // below the candidate's, e.g. 9.00 against 9.50, is marked to keep its price,
                    // except for card-swipe candidates.
                    if (Math.Round(tempRow.GetDecimal("sum_sell") / tempRow.GetDecimal("amount"), 2) + 0.001m < Math.Round(my_hc.GetDecimal("sale_price"), 2) && my_hc.GetString("bill_type") != "商品刷卡价格")
                    {
                        tempRow["pop_info"] = "保持原价";
                    }
                    else
                    {
                        // A row that fits in the remaining quota is priced in full at sale_price,
                        // and its quantity is added to the used amount for the next rows.
                        if (ll_amou_bq + tempRow.GetDecimal("amount") <= my_hc.GetDecimal("MAXAMOU_BUY"))
                        {
                            tempRow["sum_sell"] = tempRow.GetDecimal("amount") * my_hc.GetDecimal("sale_price");
                            // A zero result with a positive earlier total restores that total, and
                            // the edited line's unit price is recalculated from its own total.
                            if (tempRow.GetDecimal("sum_sell") <= 0 && tempRow.GetDecimal("sum_sell_old") > 0)
                            {
                                tempRow["sum_sell"] = tempRow["sum_sell_old"];
                                s1["price"] = ll_sum_sell / s1.GetDecimal("amount");
                            }
                            tempRow["pop_info"] = my_hc;
                            ll_amou_bq = ll_amou_bq + tempRow.GetDecimal("amount");
                        }
                        else
                        {
                            if (ll_amou_bq < my_hc.GetDecimal("MAXAMOU_BUY"))
                            {
                                // A row that only partly fits is split. For example, with a
                                // maximum of 5, 3 used and a row of 4, the row keeps 2 at the
                                // promotion price and a clone carries the other 2 at retail.
                                sb_pop = ForestJson.Clone(tempRow);
                                tempRow["amount"] = (my_hc.GetDecimal("MAXAMOU_BUY") - ll_amou_bq);
                                tempRow["sum_sell"] = tempRow.GetDecimal("amount") * my_hc.GetDecimal("sale_price");
                                tempRow["pop_info"] = my_hc;
                                ll_amou_bq = ll_amou_bq + tempRow.GetDecimal("amount");
                                if ((sb_pop.GetDecimal("amount") - (tempRow.GetDecimal("amount"))) > 0)
                                {
                                    ll_line_no = Math.Max(ll_line_no, Bill.lastrow) + 1;
                                    if (sb_pop.GetInt32("selltype") >= 2 ? true : true)
                                    {
                                        sb_pop["selltype"] = 0;
                                        // The remainder is priced at retail with selltype 0, and
                                        // sum_sell1 is removed so the final pass cannot restore an
                                        // old total onto it. It is inserted as a new line.
                                        sb_pop["sum_sell"] = (sb_pop.GetDecimal("amount") - tempRow.GetDecimal("amount")) * commodity.GetDecimal("price");
                                        sb_pop.Remove("sum_sell1");
                                    }
                                    sb_pop["amount"] = sb_pop.GetDecimal("amount") - tempRow.GetDecimal("amount");
                                    sb_pop["line_no"] = ll_line_no;
                                    sb_pop["status"] = 0;
                                    sb_pop["pop_info"] = null;
                                    ds_bcDm.Add(sb_pop);
                                }
                                // The quota is exhausted after a split, so no later row can
                                // receive this promotion.
                                break;
                            }
                            else if (ll_amou_bq >= my_hc.GetDecimal("MAXAMOU_BUY"))
                            {
                                break;
                            }
                        }
                    }
                }
            }
            sb_pop = null;
        }
        // Final pass over every working row: it copies the commodity details, settles the chosen
        // promotion into price fields and selltype, applies the card discount, and derives the
        // unit price and discount.
        foreach (xdic tempRow in ds_bcDm)
        {
            tempRow["name"] = commodity["name"];
            tempRow["spec"] = commodity["spec"];
            tempRow["unit"] = commodity["unit"];
            tempRow["jjfs"] = commodity["jjfs"];
            tempRow["nature"] = commodity["nature"];

            // Only new lines carry sum_sell3. A recomputed total within 0.02 of the original, e.g.
            // 9.99 against 10.00, is put back to the original.
            if (Math.Abs(tempRow.GetDecimal("sum_sell") - tempRow.GetDecimal("sum_sell3")) < 0.02m && tempRow.GetDecimal("sum_sell3") > 0)
            {
                tempRow["sum_sell"] = tempRow["sum_sell3"];
            }
            else if (tempRow.GetDecimal("sum_sell1") > 0 && tempRow.GetDecimal("sum_sell1") < tempRow.GetDecimal("sum_sell") && tempRow.GetDecimal("amount") == tempRow.GetDecimal("amount1") && as_operation_type != "price")
            {
                // An unchanged quantity with a lower earlier total keeps that total and its
                // earlier agio, except during a price edit.
                tempRow["sum_sell"] = tempRow["sum_sell1"];
                tempRow["agio"] = tempRow["agio1"] ?? tempRow["agio"];
            }
            // For a multi-unit amount edit, a pack product whose pack count divides the quantity
            // sets a per-unit price. For example, a pack of 6 at 30.00 gives 5.00, so 12 units at
            // 66.00 drop to 60.00.
            if (as_operation_type == "amount" && SYS.posetup["amou_pprice"] == "YES" && tempRow.GetDecimal("amount") > 1)
            {
                ls_sql = $@"select commodity.price / commodity_chi.amount from commodity inner join commodity_chi on commodity_chi.code='{tempRow.GetString("code")?.Replace("\\", "\\\\").Replace("'", "''")}' 
							and commodity_chi.id=commodity.code and commodity_chi.amount>1 and {tempRow["amount"]} % commodity_chi.amount = 0 
							where commodity.nature='组装商品'";
                decimal zjZJ = sqlconn.GetDecimal(ls_sql);
                if (zjZJ > 0 && tempRow.GetDecimal("amount") * zjZJ < tempRow.GetDecimal("sum_sell")) tempRow["sum_sell"] = Math.Round(tempRow.GetDecimal("amount") * zjZJ, 2);
            }

            if (tempRow["pop_info"] == null)
            {
            }
            else
            {
                // The pop_info value may be a candidate dictionary or a marker string. Only
                // dictionaries are applied here.
                my_hc = tempRow["pop_info"] as xdic;
                if (my_hc != null)
                {
                    tempRow["sell_price"] = my_hc["sale_price"];
                    tempRow["specflag"] = my_hc["billid"];
                    tempRow["price"] = tempRow.GetDecimal("price") <= 0 ? my_hc.GetDecimal("price") : tempRow["price"];
                    // An agio outside (0, 100] is stored as 100, meaning no percentage discount.
                    tempRow["agio"] = my_hc.GetDecimal("agio") > 0 && my_hc.GetDecimal("agio") <= 100 ? my_hc["agio"] : 100;
                    // Each promotion type maps to its selltype code, generally one code for a
                    // fixed spec_price and the next for a percentage. Unlisted types leave
                    // selltype unchanged.
                    switch (my_hc.GetString("bill_type"))
                    {
                        case "商品零售价":
                            tempRow["selltype"] = 0;
                            break;
                        case "商品会员价":
                            tempRow["selltype"] = 1;
                            break;
                        case "商品特价促销":
                            tempRow["selltype"] = my_hc.GetDecimal("spec_price") > 0 ? 2 : 3;
                            break;
                        case "临期商品促销":
                            tempRow["selltype"] = my_hc.GetDecimal("spec_price") > 0 ? 4 : 4;
                            break;
                        case "商品会员特价":
                            tempRow["selltype"] = my_hc.GetDecimal("spec_price") > 0 ? 5 : 6;
                            break;
                        case "会员限量促销":
                            tempRow["selltype"] = my_hc.GetDecimal("spec_price") > 0 ? 22 : 23;
                            break;
                        case "商品换购促销单":
                            tempRow["selltype"] = my_hc.GetDecimal("spec_price") > 0 ? 36 : 36;
                            break;
                        case "商品二次打折":
                            tempRow["selltype"] = my_hc.GetDecimal("spec_price") > 0 ? 42 : 43;
                            break;
                        case "商品限时特价":
                            tempRow["selltype"] = my_hc.GetDecimal("spec_price") > 0 ? 44 : 45;
                            break;
                        case "商品刷卡价格":
                            tempRow["selltype"] = "46";
                            // For card-swipe rows, the list price is raised to the row's unit sale
                            // price when that is higher.
                            tempRow["price"] = tempRow.GetDecimal("price") < tempRow.GetDecimal("sum_sell") / tempRow.GetDecimal("amount") ? (tempRow.GetDecimal("sum_sell") / tempRow.GetDecimal("amount")) : tempRow["price"];
                            break;
                        case "修改商品价格":
                            tempRow["selltype"] = "31";
                            break;
                        case "商品达量促销单":
                            break;
                    }
                }
            }

            // Only the first card-discount entry is used. A null entry means no card discount
            // applies.
            my_hc = ds_vip_info != null ? ds_vip_info.FirstOrDefault() : null;
            if (my_hc != null)
            {
                // A whole-store card discount applies to member-price rows on the retail total,
                // unless VIPZK_TYPE is member-price discount, and to any row with selltype below
                // 60 on its current total. Other discounts apply only to base-price rows.
                if (my_hc.GetString("spfw") == "全场商品")
                {
                    if (tempRow.GetInt32("selltype") == 1 && SYS.posetup["VIPZK_TYPE"] != "会员价折扣")
                    {
                        tempRow["sum_sell2"] = Math.Round(tempRow.GetDecimal("price") * tempRow.GetDecimal("amount") * my_hc.GetDecimal("agio") * 0.01m, 2);
                        tempRow["selltype2"] = 8;
                        tempRow["agio2"] = my_hc["agio"] ?? 100;
                    }
                    else if (tempRow.GetInt32("selltype") < 60)
                    {
                        tempRow["sum_sell2"] = Math.Round(tempRow.GetDecimal("sum_sell") * my_hc.GetDecimal("agio") * 0.01m, 2);
                        tempRow["selltype2"] = 8;
                        tempRow["agio2"] = my_hc["agio"] ?? 100;
                    }
                }
                else if (tempRow.GetInt32("selltype") < (SYS.corpid == "502264" ? 1 : 2))
                {
                    // A member-price row is discounted from its retail total unless VIPZK_TYPE is
                    // member-price or actual-price discount. Otherwise the row's current total is
                    // discounted, e.g. 20.00 at agio 90 gives 18.00.
                    if (tempRow.GetInt32("selltype") == 1 && SYS.posetup["VIPZK_TYPE"] != "会员价折扣" && SYS.posetup["VIPZK_TYPE"] != "实售价折扣")
                    {
                        tempRow["sum_sell2"] = Math.Round(tempRow.GetDecimal("price") * tempRow.GetDecimal("amount") * my_hc.GetDecimal("agio") * 0.01m, 2);
                        tempRow["selltype2"] = 8;
                        tempRow["agio2"] = my_hc["agio"] ?? 100;
                    }
                    else
                    {
                        tempRow["sum_sell2"] = Math.Round(tempRow.GetDecimal("sum_sell") * my_hc.GetDecimal("agio") * 0.01m, 2);
                        tempRow["selltype2"] = 8;
                        tempRow["agio2"] = my_hc["agio"] ?? 100;
                    }
                }
                // The card discount replaces the total only when it is positive and lower.
                // Base-price rows become selltype 8, promoted rows become 61, and a promoted row's
                // own agio under 100 is kept.
                if (tempRow.GetDecimal("sum_sell2") > 0 && tempRow.GetDecimal("sum_sell2") < tempRow.GetDecimal("sum_sell"))
                {
                    tempRow["sum_sell"] = tempRow["sum_sell2"];
                    tempRow["selltype"] = tempRow.GetInt32("selltype") < 2 ? tempRow["selltype2"] ?? tempRow["selltype"] : 61;
                    tempRow["agio"] = tempRow.GetDecimal("agio") > 0 && tempRow.GetDecimal("agio") < 100 ? tempRow["agio"] : tempRow["agio2"] ?? tempRow["agio"];
                }
            }


            // Unit price and memprice are the rounded total over quantity, and the discount is
            // list value minus total. For example, 3 units at 10.00 totalling 27.00 give 9.00 and
            // 3.00.
            tempRow["sale_price"] = Math.Round(tempRow.GetDecimal("sum_sell") / tempRow.GetDecimal("amount"), 2);
            tempRow["memprice"] = Math.Round(tempRow.GetDecimal("sum_sell") / tempRow.GetDecimal("amount"), 2);
            tempRow["sum_sell"] = Math.Round(tempRow.GetDecimal("sum_sell"), 2);
            tempRow["sum_price"] = tempRow["sum_sell"];
            tempRow["discount"] = Math.Round(tempRow.GetDecimal("amount") * tempRow.GetDecimal("price") - tempRow.GetDecimal("sum_sell"), 2);

            // A memprice within 0.011 of the list price is snapped to it to absorb rounding.
            if (Math.Abs(tempRow.GetDecimal("memprice") - tempRow.GetDecimal("price")) < 0.011m) tempRow["memprice"] = tempRow["price"];
        }

        // Status 0 rows are new lines, written with the listed columns as INSERT statements.
        ds_pop_minfo = ds_bcDm.FindAll(Row => Row.GetInt32("status") == 0);
        if (ds_pop_minfo != null && ds_pop_minfo.Count > 0)
        {
            ls_sql = ForestJson.to_sql(ds_pop_minfo, "salesitems", "insert", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,tare,specflag,qflag,barcode,uncode,seller,pay_info,disc_info,posid", "", ";", 0);
            ls_sql2.AppendLine(ls_sql);
        }
        // Existing rows are updated by id, line_no and code, and only when their total or quantity
        // differs from the values recorded before repricing.
        ds_pop_minfo = ds_bcDm.FindAll(Row => Row.GetInt32("status") == 1 && (Row.GetDecimal("sum_sell") != Row.GetDecimal("sum_sell1") || Row.GetDecimal("amount") != Row.GetDecimal("amount1")));
        if (ds_pop_minfo != null && ds_pop_minfo.Count > 0)
        {
            ls_sql = ForestJson.to_updatesql(ds_pop_minfo, "salesitems", "id,line_no,code", "amount,sum_sell,price,selltype,specflag,discount,sell_price,agio", "", ";");
            ls_sql2.AppendLine(ls_sql);
        }
        // All inserts and updates run in one transaction. On failure the exception is logged and
        // thrown again, and the Bill totals below are not touched.
        if (ls_sql2.Length > 10)
        {
            try
            {
                sqlconn.ExecuteTransaction(ls_sql2.ToString());
            }
            catch (Exception ex)
            {
                xerr.save_exception(ex);
                throw ex;
            }
        }
        // The returned rows are the new lines, plus changed rows except in the "eagle" module,
        // where only new lines are returned.
        if (NoName.ModuleFileName.ToLower() == "eagle")
        {
            ds_newrow = ds_bcDm.FindAll(Row => Row.GetInt32("status") == 0);
        }
        else
        {
            ds_newrow = ds_bcDm.FindAll(Row => Row.GetInt32("status") == 0 || Row.GetDecimal("sum_sell") != Row.GetDecimal("sum_sell1") || Row.GetDecimal("amount") != Row.GetDecimal("amount_old"));
        }

        if (ab_total)
        {
            // Totals are recomputed from the stored bill. Each line's total is scaled by the bill
            // discount, treated as 100 when non-positive or above 100, then rounded, and the bill
            // rebate is subtracted.
            ls_sql = $@"select 
						sum(salesitems.sum_sell) as total, 
						-- round(sum(salesitems.sum_sell) * (case when ifnull(sales.discount,0)=0 then 100 else sales.discount end) * 0.01 - ifnull(sales.rebate,0),2) as pay_total,
						sum(round(salesitems.sum_sell * (case when ifnull(sales.discount,0)<=0 or sales.discount>100 then 100 else sales.discount end) * 0.01,2)) - ifnull(sales.rebate,0) as pay_total,
						max(salesitems.line_no) as lastrow,
						sum(salesitems.amount) as amount,
						sum(case when salesitems.isplu=1 then 1 else salesitems.amount end) as itemnum
					from salesitems,sales
					where sales.id={Bill.id} and salesitems.id={Bill.id} and salesitems.id=sales.id and salesitems.type not in ('作废','删除')";
            var ds_temp = sqlconn.GetSQLJSon(ls_sql);
            var ds_record = ds_temp[0];
            Bill.total = ds_record.GetDecimal("total");
            Bill.pay_sum = ds_record.GetDecimal("pay_total");
            Bill.amount = ds_record.GetDecimal("amount");
            Bill.itemnum = ds_record.GetDecimal("itemnum");
            switch (SYS.posetup["price_bit_cutfs"])
            {
                case "向下取整":
                    // Round-down mode keeps one decimal, e.g. 12.37 becomes 12.3. The added 0.001
                    // lets a value such as 12.2999 reach 12.3.
                    Bill.pay_total = (Math.Truncate((ds_record.GetDecimal("pay_total") + 0.001m) * 10.00m) * 0.10m);
                    break;
                default:
                    // Default mode rounds to cents after adding 0.001, so 12.345 becomes 12.35
                    // rather than the banker's-rounded 12.34.
                    Bill.pay_total = Math.Round(ds_record.GetDecimal("pay_total") + 0.001m, 2);
                    break;

            }
            Bill.lastrow = ds_record.GetInt32("lastrow");
        }
        else
        {
            // Without a database recount, the totals are adjusted by swapping the rows' previous
            // totals and quantities for their new ones, and the payable sum is recomputed from the
            // bill discount and rebate.
            Bill.total = Bill.total - ds_bcDm.Sum(row => row.GetDecimal("sum_sell1")) + ds_bcDm.Sum(row => row.GetDecimal("sum_sell"));
            Bill.pay_sum = Math.Round(Bill.total * Bill.discount * 0.01m - Bill.rebate + 0.0001m, 2);
            Bill.amount = Bill.amount - ds_bcDm.Sum(row => row.GetDecimal("amount1")) + ds_bcDm.Sum(row => row.GetDecimal("amount"));
            // The item count grows by one for a weighed line and by the quantity otherwise.
            Bill.itemnum = Bill.itemnum + (s1.GetInt32("isplu") == 1 ? 1 : s1.GetDecimal("amount"));
            switch (SYS.posetup["price_bit_cutfs"])
            {
                case "向下取整":
                    Bill.pay_total = (Math.Truncate((Bill.pay_sum + 0.001m) * 10.00m) * 0.10m);
                    break;
                default:
                    Bill.pay_total = Math.Round(Bill.pay_sum + 0.001m, 2);
                    break;

            }
        }
        // Line numbers allocated by promotion splits keep Bill.lastrow at or above the highest
        // number used in this call.
        Bill.lastrow = Math.Max(ll_line_no, Bill.lastrow);
        return ds_newrow;
    }
}
