/*
 * Applies item-level promotions to the current bill in three stages and books the combined saving
 * against it. Stacked special-price offers are priced and committed first; spend-and-save shares
 * and bundle prices are then turned into SQL collected in a StringBuilder and run in one
 * transaction together with the sales.rulecut update. A bill whose sales row already has a
 * positive rulecut is not processed again, and uf_commit_item_rule records the already committed
 * stage-one saving when a later stage fails. The in-memory Bill totals and lastrow are changed
 * only after the matching SQL has run.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using g;
using MySqlConnector;
using DataTable = System.Data.DataTable;


namespace Jalmevik.Forest.Maxpos;
public partial class key_function
{
    /// <summary>
    /// Returns 1 when the promotions were applied or had already been applied, and 0 when there is
    /// no bill, no lines, or a check fails. dic must hold a "rule" entry as a List of xdic for
    /// spend-and-save to run. A non-empty as_type skips the spend-and-save stage entirely.
    /// </summary>
    public int uf_execute_ms(g.xdic dic, string as_type = "")
    {
        var ls_sql = string.Empty;
        // Three savings are kept apart: ldc_total from stacked special prices, ldc_sum_ms from
        // spend-and-save shares and ldc_sum_ms1 from bundle pricing. Their sum becomes rulecut.
        decimal ldc_total = 0, ldc_sum_ms = 0, ldc_sum_ms1 = 0, ldc_sum, ldc_work, ldc_cut, ldc_total_max, ldc_cut_max, ldc_total_post, ldc_targe;
        var ls_pay_info = string.Empty;
        var sb = new StringBuilder();
        // Lines that receive a spend-and-save share are collected here so the bundle stage can
        // exclude them.
        var ms_line_nos = new List<string>();
        List<g.xdic>? pop_data = null, pop_data1 = null;
        List<g.xdic>? rules;
        List<xdic>? items;
        var li_result = 1;
        if (this.Bill.id <= 0)
            li_result = 0;
        else
        {
            if (this.Bill.lastrow < 1)
                li_result = 0;
            else
            {
                // A positive rulecut means this bill was already processed, either fully or
                // through uf_commit_item_rule. The method then returns 1 without touching
                // anything.
                ls_sql = $"select 1 from sales where id={this.Bill.id} and rulecut>0";
                if (this.sqlca.Exists(ls_sql))
                {
                    li_result = 1;
                }
                else
                { 
                    #region 商品叠加特价促销
                    ldc_total = 0;
                    //1.查询本次交易中符合叠加特价促销单据
                    ls_sql = $@"select 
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
					where salesitems.id={this.Bill.id}
						and salesitems.selltype<2
						and salesitems.type not in ('删除','作废')
						and pop_info.bill_type in ('商品叠加特价促销','商品叠加特价促销(商品)')
						and pop_info.code=salesitems.code
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and ((pop_info.vip_type like '%{sql_text(this.Bill.vip_type)}%' and '{sql_text(this.Bill.vip_type)}'<>'') or pop_info.vip_type='') 
						and pop_info.corpid='{sql_text(SYS.corpid)}'
						and pop_info.organ='{sql_text(SYS.Organ)}'
					order by (case when pop_info.bill_type='商品叠加特价促销(商品)' then 1 else 0 end) desc,pop_info.amount desc
						";
                    // Product-level offers, with product-specific ones sorted first and then by
                    // quantity threshold descending. The billid of a product-specific offer has
                    // the product code appended, so each such product forms its own group below.
                    pop_data = sqlca.GetSQLJSon(ls_sql);
                    ls_sql = $@"select 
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
					where salesitems.id={this.Bill.id}
						and salesitems.selltype<2
						and salesitems.type not in ('删除','作废')
						and commodity.code=salesitems.code
						and pop_info.bill_type in ('商品叠加特价促销')
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and commodity.sort like concat(pop_info.code,'%')
						and ((pop_info.vip_type like '%{sql_text(this.Bill.vip_type)}%' and '{sql_text(this.Bill.vip_type)}'<>'') or pop_info.vip_type='') 
						and pop_info.spfw='类别'
						and pop_info.corpid='{sql_text(SYS.corpid)}'
						and pop_info.organ='{sql_text(SYS.Organ)}'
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
						";
                    // Category offers match when the item's commodity.sort starts with the offer
                    // code. Longer, more specific codes come first.
                    pop_data1 = sqlca.GetSQLJSon(ls_sql);
                    foreach (var row in pop_data1)
                    {
                        // A category row is kept only when the same line has no product-level
                        // offer, so product offers take precedence over category offers. FindAll
                        // never returns null, so the count test decides.
                        List<xdic> aaa = pop_data.FindAll((row1) => row1.GetString("line_no") == row.GetString("line_no") && row1.GetString("type") == "商品");
                        if(aaa != null && aaa.Count > 0)
                        {
                        }
                        else pop_data.Add(row);
                    }
                    // The Tuple key gives value equality, so rows sharing billid, quantity
                    // threshold and agio form one group. Groups are enumerated in order of first
                    // appearance, which keeps the priority of the query ordering.
                    var groups =
                        from row in pop_data
                        group row by new Tuple<string, decimal, int>(row.GetString("billid"),
                            row.GetDecimal("amount"), row.GetInt32("agio"));
                    List<xdic> pop_fils = new List<xdic>();
                    {
                        List<string> line_nos = new List<string>();
                        foreach (var group in groups)
                        {
                            // Only lines not already claimed by an earlier group are counted, so
                            // each line gets at most one stacked offer.
                            List<xdic> aaa = pop_data.FindAll((row) => row.GetString("billid") == group.Key.Item1 && row.GetDecimal("amount") == group.Key.Item2 && row.GetInt32("agio") == group.Key.Item3 && !line_nos.Contains(row.GetString("line_no")));
                            var bbb = pop_data.Sum(row => (row.GetString("billid") == group.Key.Item1 && row.GetDecimal("amount") == group.Key.Item2 && row.GetInt32("agio") == group.Key.Item3 && !line_nos.Contains(row.GetString("line_no"))) ? row.GetDecimal("sAmount") : 0);
                            // The group applies when its unclaimed lines together reach the offer
                            // quantity. For example, with a threshold of 3, lines with quantities
                            // 1 and 2 give 3, and both are discounted and claimed.
                            if (bbb >= group.Key.Item2 && aaa != null && aaa.Count > 0)
                            {
                                pop_fils.AddRange(aaa);
                                line_nos.AddRange(aaa.Select(row => row.GetString("line_no")));
                            }
                        }
                    }
                    foreach (var row in pop_fils)
                    {
                        var sum_total = row.GetDecimal("sum_sell");
                        // The special price is used only when it is below the line's current unit
                        // price, sum_sell / sAmount. Otherwise the agio discount is tried.
                        if (row.GetString("bill_type") == "商品叠加特价促销(商品)" && row.GetDecimal("spec_price") > 0 && row.GetDecimal("spec_price") < row.GetDecimal("sum_sell") / row.GetDecimal("sAmount"))
                        {
                            ldc_sum = Math.Round((row.GetDecimal("spec_price") * row.GetDecimal("sAmount")), 2);
                        }
                        else if (row.GetDecimal("agio") >= 20 && row.GetDecimal("agio") < 100)
                        {
                            // agio is a percentage kept in the range 20 to 99. For example,
                            // sum_sell 50.00 at agio 80 gives 40.00, a saving of 10.00 added to
                            // ldc_total.
                            ldc_sum = (Math.Round((row.GetDecimal("sum_sell") * (Decimal)(row.GetDecimal("agio")) * 0.01m), 2));
                        }
                        else continue; ;
                        ldc_total += sum_total - ldc_sum;
                        // selltype 52 marks the line as stack-priced and discount grows by the
                        // saving. agio takes the offer's value, or 100 when that value is null,
                        // only when the line's current agio is outside 20 to 99.
                        ls_sql = $@"update salesitems set sum_sell={ldc_sum},sum_price={ldc_sum},selltype=52,discount=discount+{sum_total - ldc_sum},agio=(case when agio>=100 or agio<20 then {row["agio"] ?? 100} else agio end) where id={Bill.id} and line_no={row.GetString("line_no")};";
                        sb.AppendLine(ls_sql);
                    }
                    // The stacked-price updates are committed here, before the spend-and-save
                    // query runs, so that query reads the already reduced salesitems.sum_sell. If
                    // a later step fails, these updates stay committed and their saving is recorded
                    // in rulecut and the bill totals by uf_commit_item_rule.
                    if (sb.Length > 10)
                        sqlca.ExecuteTransaction(sb.ToString());
                    #endregion

                    #region 满省促销
                    sb = new StringBuilder();
                    // With a non-empty as_type no rule is evaluated, so ldc_sum_ms stays 0 and no
                    // lines are reserved from the bundle stage.
                    if (as_type != string.Empty)
                    {

                    }
                    else
                    {
                        ls_sql = string.Empty;
                        rules = dic["rule"] as List<xdic>;
                        if (rules != null)
                        foreach (xdic rule in rules)
                        {
                            ldc_targe = rule.GetDecimal("sum_pre");
                            ldc_sum = 0;
                            // A rule with no positive saving amount is ignored.
                            if (ldc_targe <= 0)
                            {
                            }
                            else
                            {
                                // Each line's share is its sum_sell scaled by the rule's sum_pre /
                                // sum_price, rounded to cents. With sum_pre 10 and sum_price 100,
                                // lines of 60.00 and 40.00 get 6.00 and 4.00. state comes from a
                                // product-level salefq_info match and sState from a category
                                // match. Only codes whose net quantity on the bill is positive are
                                // included.
                                ls_sql = $@"select 
							salesitems.line_no,
							salesitems.code,
							salesitems.amount,
							salesitems.sum_sell,
							round(salesitems.sum_sell * {rule.GetDecimal("sum_pre")} / {rule.GetDecimal("sum_price")},2) as sum_pre,
							round(salesitems.sum_sell - salesitems.sum_sell * {rule.GetDecimal("sum_pre")}/{rule.GetDecimal("sum_price")},2) as sum_target,
							ifnull(salesitems.pay_info,'') as pay_info,
							salesitems.type,
							(select state from salefq_info where salefq_info.billid='{sql_text(ForestJson.GetItem(rule, "id"))}' and salefq_info.bill_type='商品满省促销设置' 
									and salefq_info.enddate>=date_format(now(),'%Y-%m-%d') and salefq_info.startdate<=date_format(now(),'%Y-%m-%d')
									and salefq_info.code=salesitems.code and salefq_info.depart='商品' 
									and (ifnull(salefq_info.vip_type,'')='' or salefq_info.vip_type like '%,{sql_text(Bill.vip_type)},%')
									and salesitems.selltype < (case when salefq_info.spfw='非特价商品' then 2 else 999999 end)
										order by (case when salefq_info.depart='商品' then 0 else 1 end),length(salefq_info.code) desc limit 1) as state,
							(select state from salefq_info where salefq_info.billid='{sql_text(ForestJson.GetItem(rule, "id"))}' and salefq_info.bill_type='商品满省促销设置' 
									and salefq_info.enddate>=date_format(now(),'%Y-%m-%d') and salefq_info.startdate<=date_format(now(),'%Y-%m-%d')
									and (salefq_info.depart='类别' and commodity.sort like concat(salefq_info.code,'%')) 
									and (ifnull(salefq_info.vip_type,'')='' or salefq_info.vip_type like '%,{sql_text(Bill.vip_type)},%')
									and salesitems.selltype < (case when salefq_info.spfw='非特价商品' then 2 else 999999 end)
										order by (case when salefq_info.depart='商品' then 0 else 1 end),length(salefq_info.code) desc limit 1) as sState,
							salesitems.depart,
							salesitems.barcode,
							salesitems.selldate
						from salesitems,commodity
						where salesitems.id={Bill.id}
							and commodity.code=salesitems.code
							and salesitems.type not in ('作废','删除')
							and salesitems.code in (select s1.code from salesitems s1 where s1.id={Bill.id} group by s1.code having sum(s1.amount)>0)";
                                items = sqlca.GetSQLJSon(ls_sql);
                                // An empty product-level state falls back to the category-level
                                // state, so product settings override category settings.
                                var items1 = items.FindAll((row) => row.GetString("state") == "");
                                foreach (var row in items1)
                                {
                                    row["state"] = row["sState"];
                                }
                                // This query is lazy and is re-run on each use below. It yields
                                // the same row objects, so changes made to them persist, and the
                                // first row is always the line with the largest sum_sell.
                                var items2 = from row in items.FindAll((row) => row.GetString("state") == "正常")
                                             orderby row.GetDecimal("sum_sell") descending
                                             select row;
                                ldc_sum = items2.Sum(row => row.GetDecimal("sum_pre"));
                                // The eligible shares must add up to within 0.05 of the rule's
                                // saving, so sum_price has to match the eligible lines' total. On
                                // failure only the committed stacked saving is recorded; the SQL
                                // pending in sb is never executed.
                                if (Math.Abs(ldc_sum - rule.GetDecimal("sum_pre")) >= 0.05m)
                                {
                                    this.uf_errorwait("商品满省执行失败1!");
                                    uf_commit_item_rule(ldc_total);
                                    li_result = 0;
                                    return li_result;
                                }
                                // The rounding remainder goes to the largest line. For example,
                                // three lines of 33.33, 33.33 and 33.34 with sum_pre 10 and
                                // sum_price 100 give 3.33 each, 9.99 in total. The extra 0.01
                                // moves the 33.34 line to 3.34.
                                var ldc_dis = Math.Round(rule.GetDecimal("sum_pre") - ldc_sum, 2);
                                if (ldc_dis != 0)
                                {
                                    xdic items3 = items2.FirstOrDefault();
                                    items3["sum_pre"] = items3.GetDecimal("sum_pre") + ldc_dis;
                                }
                                ldc_sum_ms += items2.Sum(row => row.GetDecimal("sum_pre"));
                                foreach (var row in items2)
                                {
                                    // Appends a "#满省#:" entry with the share to the line's
                                    // pay_info text, separated by a comma when text is already
                                    // present.
                                    ls_pay_info = ForestJson.GetItem(row, "pay_info") + ((ForestJson.GetItem(row, "pay_info") == string.Empty) ? "" : ",") + "#满省#:" + row.GetDecimal("sum_pre").ToString();
                                    row["corpid"] = SYS.corpid;
                                    row["receipt"] = Bill.receipt;
                                    row["receid"] = SYS.receid;
                                    row["posid"] = SYS.posid;
                                    row["discount"] = row["sum_pre"];
                                    row["selltime"] = row["selldate"];
                                    // kd is built from posid, the bill's selldate as
                                    // yyyyMMddHHmmss, the bill id and "s" plus the line number.
                                    row["kd"] = SYS.posid + "-" + Bill.selldate.ToString("yyyyMMddHHmmss") + "-" + Bill.id.ToString() + "-s" + row.GetString("line_no");
                                    // The same row is written with the same column list to
                                    // sell_waste_disc and to sell_waste_disc_bak. The share is
                                    // stored as discount.
                                    ls_sql = ForestJson.to_sql(row, "sell_waste_disc", "replace", "corpid,selldate,posid,receipt,receid,class,code,line_no,amount,sum_sell,depart,discount,price,agio,type,region,seller,cardid,card_face,payment,barcode,uncode,zg_agio,selltype,client,billid,kd");
                                    sb.AppendLine(ls_sql);
                                    ls_sql = ForestJson.to_sql(row, "sell_waste_disc_bak", "replace", "corpid,selldate,posid,receipt,receid,class,code,line_no,amount,sum_sell,depart,discount,price,agio,type,region,seller,cardid,card_face,payment,barcode,uncode,zg_agio,selltype,client,billid,kd");
                                    sb.AppendLine(ls_sql);
                                    // The line total drops by its share, sell_price is recomputed
                                    // from the new total divided by the line amount, and disc_num
                                    // accumulates the share.
                                    ls_sql = $@"update salesitems set sum_sell={row.GetDecimal("sum_sell") - row.GetDecimal("sum_pre")},sell_price=round({row.GetDecimal("sum_sell") - row.GetDecimal("sum_pre")} / amount,2),pay_info='{sql_text(ls_pay_info)}',disc_num=ifnull(disc_num,0) + {row.GetDecimal("sum_pre")} where id={Bill.id} and line_no={row.GetInt32("line_no")};";
                                    sb.AppendLine(ls_sql);
                                    ms_line_nos.Add(row.GetString("line_no"));
                                }
                            }
                        }
                    }
                    #endregion

                    #region 商品搭配促销
                    if (Bill.id > 0)
                    {
                        // Starting from the spend-and-save lines keeps any line from getting both
                        // a spend-and-save share and a bundle price.
                        List<string> line_nos = new List<string>(ms_line_nos);
                        // pop_data1 is reused here to collect the split-off remainder rows that
                        // will be inserted as new lines.
                        pop_data1 = pop_data1 ?? new List<xdic>(); pop_data1.Clear();
                        // selltype 61 marks lines already bundle-priced, which are excluded.
                        // Higher unit prices are bundled first within an offer.
                        ls_sql = $@"select 
						pop_info.billid,
						pop_info.amount as sAmou,
						pop_info.spec_price,
						pop_info.agio as aAgio,
						salesitems.*,
						salesitems.sum_sell as sum_sell1
					from pop_info,salesitems
					where salesitems.id={this.Bill.id}
						and salesitems.type not in ('删除','作废')
						and salesitems.selltype not in (61)
						and pop_info.bill_type in ('商品搭配促销')
						and pop_info.code=salesitems.code
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and ((pop_info.vip_type like '%{sql_text(this.Bill.vip_type)}%' and '{sql_text(this.Bill.vip_type)}'<>'') or pop_info.vip_type='') 
						and pop_info.corpid='{sql_text(SYS.corpid)}'
						and pop_info.organ='{sql_text(SYS.Organ)}'
					order by pop_info.billid desc,salesitems.sum_sell / salesitems.amount desc,salesitems.line_no asc
						";
                        pop_data = sqlca.GetSQLJSon(ls_sql);
                        // A group is one bundle offer: billid, bundle size sAmou, and spec_price
                        // as the price of a whole bundle.
                        var groups3 = pop_data.GroupBy(row => new Tuple<string, decimal, decimal>(row.GetString("billid"), row.GetDecimal("sAmou"), row.GetDecimal("spec_price")));
                        foreach (var group in groups3)
                        {
                            List<xdic> items4 = pop_data.FindAll(row => row.GetString("billid") == group.Key.Item1 && row.GetDecimal("sAmou") == group.Key.Item2 && row.GetDecimal("spec_price") == group.Key.Item3 && !line_nos.Contains(row.GetString("line_no")));
                            // This rounds down to whole bundles. For example, a bundle size of 3
                            // with 7 units on matching lines gives 6 units to price.
                            ldc_total_max = Math.Truncate(items4.Sum(row => row.GetDecimal("amount")) / group.Key.Item2) * group.Key.Item2;
                            if (ldc_total_max < group.Key.Item2)
                                continue;
                            ldc_work = 0m;
                            foreach (var row in items4)
                            {
                                // ldc_work never passes ldc_total_max. Once it equals it, neither
                                // branch below applies and the remaining rows are left unchanged.
                                if (ldc_work > ldc_total_max)
                                    break;
                                // A whole line that fits is priced at amount × spec_price / sAmou.
                                // For example, 4 units of a 3-for-30.00 offer give 40.00, and
                                // discount is list value minus that.
                                if (ldc_work + row.GetDecimal("amount") <= ldc_total_max)
                                {
                                    row["sum_sell"] = Math.Round(row.GetDecimal("amount") * group.Key.Item3 / group.Key.Item2, 2);
                                    row["selltype"] = 61;
                                    row["discount"] = row.GetDecimal("price") * row.GetDecimal("amount") - row.GetDecimal("sum_sell");
                                    ldc_work += row.GetDecimal("amount");
                                    line_nos.Add(row.GetString("line_no"));
                                }
                                else if (ldc_work < ldc_total_max)
                                {
                                    // A line that only partly fits is split. The clone keeps the
                                    // units that do not fit at the line's original unit price, and
                                    // the original keeps the units that fit at the bundle price.
                                    // For example, with 4 units already used, a 3-unit line is cut
                                    // into 2 bundled units (20.00) and a 1-unit clone.
                                    var newRow = ForestJson.Clone(row);
                                    // Clones are numbered after Bill.lastrow in the order they are
                                    // made. Bill.lastrow is advanced by the same count only after
                                    // the transaction runs.
                                    newRow["line_no"] = Bill.lastrow + (pop_data1?.Count ?? 0) + 1;
                                    newRow["target_amou"] = newRow.GetDecimal("amount") - (ldc_total_max - ldc_work);
                                    newRow["sum_sell"] = Math.Round(newRow.GetDecimal("sum_sell") / newRow.GetDecimal("amount") * newRow.GetDecimal("target_amou"), 2);
                                    newRow["amount"] = newRow["target_amou"];
                                    newRow["discount"] = Math.Round(newRow.GetDecimal("price") * newRow.GetDecimal("amount") - newRow.GetDecimal("sum_sell"), 2);
                                    // sum_sell1 holds the pre-bundle value. It is split in
                                    // proportion so that the bundle saving below counts only the
                                    // units actually bundled.
                                    newRow["sum_sell1"] = row.GetDecimal("sum_sell1") / row.GetDecimal("amount") * newRow.GetDecimal("target_amou");
                                    pop_data1?.Add(newRow);
                                    row["selltype"] = 61;
                                    row["amount"] = row.GetDecimal("amount") - newRow.GetDecimal("target_amou");
                                    row["sum_sell"] = Math.Round(group.Key.Item3 / group.Key.Item2 * row.GetDecimal("amount"), 2); ;
                                    row["discount"] = row.GetDecimal("price") * row.GetDecimal("amount") - row.GetDecimal("sum_sell");
                                    row["sum_sell1"] = row.GetDecimal("sum_sell1") - newRow.GetDecimal("sum_sell1");
                                    ldc_work += row.GetDecimal("amount");
                                    line_nos.Add(row.GetString("line_no"));
                                }
                            }
                            ldc_total_post = items4.Sum(row => row.GetInt32("selltype") == 61 ? row.GetDecimal("sum_sell") : 0m) - (ldc_total_max / group.Key.Item2 * group.Key.Item3);
                            if (ldc_total_post != 0)
                            {
                                // The first row of items4 is always marked 61 once the group
                                // passes the bundle check, because it either fits whole or is
                                // split, so a match exists here.
                                xdic row = items4.FirstOrDefault(row => row.GetInt32("selltype") == 61)!;
                                row["sum_sell"] = row.GetDecimal("sum_sell") - ldc_total_post;
                                row["discount"] = row.GetDecimal("price") * row.GetDecimal("amount") - row.GetDecimal("sum_sell");
                            }
                        }
                        // Covers all bundle groups. Rows are keyed by id and line_no from
                        // salesitems.*, and split originals carry their reduced amount.
                        List<xdic> items5 = pop_data.FindAll(row => row.GetInt32("selltype") == 61);
                        if (items5 != null && items5.Count > 0)
                        {
                            ls_sql = ForestJson.to_updatesql(items5, "salesitems", "id,line_no", "amount,sum_sell,selltype,discount");
                            sb.AppendLine(ls_sql);
                        }
                        // The bundle saving is the pre-bundle value minus the bundle price, summed
                        // over the bundled rows.
                        ldc_sum_ms1 = pop_data.Sum(row => row.GetInt32("selltype") == 61 ? row.GetDecimal("sum_sell1") - row.GetDecimal("sum_sell") : 0m);
                        if (pop_data1 != null && pop_data1.Count > 0)
                        {
                            // The clones keep their original selltype, because they were copied
                            // before the row was marked 61, and they are added as new salesitems
                            // lines.
                            ls_sql = ForestJson.to_sql(pop_data1, "salesitems", "", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,specflag,qflag,barcode,uncode,seller,pay_info");
                            sb.AppendLine(ls_sql);
                        }
                    }
                    #endregion
                    #region 更新销售单
                    ldc_cut_max = ldc_sum_ms;
                    // The stacked saving is included here, although its line updates were
                    // committed earlier, so rulecut holds the full saving for the bill.
                    ldc_cut = ldc_sum_ms + ldc_total + ldc_sum_ms1;
                    ls_sql = $"update sales set rulecut={ldc_cut} where id={this.Bill.id};";
                    sb.AppendLine(ls_sql);
                    // If the combined saving exceeds the bill total, nothing from spend-and-save
                    // or bundling is written. Only the committed stacked saving is recorded.
                    if (this.Bill.total - ldc_cut < 0)
                    {
                        this.uf_errorwait($"满省执行出现错误2！");
                        uf_commit_item_rule(ldc_total);
                        li_result = 0;
                    }
                    else
                    {
                        ls_sql = sb.ToString();
                        // Spend-and-save records, line updates, new split lines and the rulecut
                        // update all run in this one transaction.
                        sqlca.ExecuteTransaction(ls_sql);
                        Bill.lastrow += pop_data1?.Count ?? 0;
                        Bill.rulecut = 0;
                        Bill.total = Bill.total - ldc_cut;
                        Bill.pay_total = Bill.pay_total - ldc_cut;
                        Bill.pay_sum = Bill.pay_sum - ldc_cut;
                        // State 4 is set only when spend-and-save produced a saving. Stacked or
                        // bundle savings alone leave the state unchanged.
                        Bill.state = (ldc_cut_max > 0) ? 4 : this.Bill.state;
                        li_result = 1;
                    }
                    #endregion
                }
            }
        }
        return li_result;
    }

    /// <summary>
    /// Used on the failure paths of uf_execute_ms to book the stacked saving that was already
    /// committed. Because rulecut then becomes positive, a later uf_execute_ms call on the bill
    /// returns early and does not retry the other stages.
    /// </summary>
    private void uf_commit_item_rule(decimal adc_rule)
    {
        // When nothing was saved, neither the database nor the in-memory totals are changed.
        if (adc_rule <= 0) return;
        sqlca.ExecuteTransaction($"update sales set rulecut={adc_rule} where id={this.Bill.id};");
        Bill.total = Bill.total - adc_rule;
        Bill.pay_total = Bill.pay_total - adc_rule;
        Bill.pay_sum = Bill.pay_sum - adc_rule;
    }

    /// <summary>
    /// Forwards to the overload that takes a connection, passing this instance's sqlca.
    /// </summary>
    public async Task<string> uf_getitem(string ls_info, bool ab_choose = true)
    {
        return await uf_getitem(this.sqlca, ls_info, ab_choose);
    }

    /// <summary>
    /// A null value becomes an empty string before it is escaped with MySqlConnector's
    /// MySqlHelper.EscapeString for use inside single-quoted SQL literals. Numeric values such as
    /// Bill.id are interpolated without it.
    /// </summary>
    private static string sql_text(object? value)
    {
        return MySqlHelper.EscapeString(Convert.ToString(value) ?? string.Empty);
    }
}
