/*
 * Applies three kinds of promotional price cuts to the open bill held in Bill and records the
 * total saving in sales.rulecut. uf_execute_ms first reprices lines that match item-level
 * promotions and commits those updates at once. When as_type is empty, it then spreads each
 * spend-and-save rule in dic["rule"] over the qualifying lines. Finally it prices bundle
 * promotions, splitting a line when only part of its quantity fits a bundle. The SQL for the last
 * two passes is queued in one StringBuilder and run as a single transaction, and only if the
 * combined saving does not exceed Bill.total.
 */
using System;
using System.Text;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using g;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;


namespace Jalmevik.Forest.Maxpos {
    public partial class key_function {
        
        /// <summary>
        /// Returns 1 when the bill already carries a saving or the final batch was written, and 0
        /// when there is no bill, there are no lines, or a pass is refused. The saving is kept in
        /// three parts: ldc_bill_rule from item promotions, ldc_rule from spend-and-save rules and
        /// ldc_row_rule from bundles.
        /// </summary>
        public int uf_execute_ms(xdic dic, string as_type="") {
            string ls_sql = string.Empty;
            decimal ldc_sum, ldc_rule = 0, ldc_totalrule, ldc_row, ldc_row_sum, ldc_row_rule = 0, ldc_target;
            decimal ldc_bill_rule, ldc_rule_item, ldc_last_bill_rule;
            string ls_pay_info=string.Empty;
            StringBuilder sb = new StringBuilder();
            List<xdic> list_pop = null, list_pop2 = null, list_pop3 = null, list_wait = null;
            int li_ret;
            // A bill with no id or no lines has nothing to price.
            if (Bill.id <= 0) return 0;
            else if (Bill.lastrow <1) return 0;
            
            // A positive rulecut marks a bill whose promotions were already applied, so a repeat
            // call changes nothing. This includes the partial saving written by
            // uf_commit_item_rule.
            ls_sql=$"select 1 from sales where id={Bill.id} and rulecut>0";
            if (sqlca.Exists(ls_sql)) return 1;
            
            ldc_bill_rule=0;
            
            // Item promotions matched by item code. Only promotions whose date range covers today
            // and that belong to this corpid and organ qualify. An empty vip_type applies to every
            // bill; otherwise the bill's vip type must be non-empty and occur inside it. For the
            // second bill type the code is appended to billid, so each item forms its own group
            // later; those rows sort first, then larger threshold amounts.
            ls_sql=$@"select 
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
					where salesitems.id={Bill.id}
						and salesitems.selltype<2
						and salesitems.type not in ('删除','作废')
						and pop_info.bill_type in ('商品叠加特价促销','商品叠加特价促销(商品)')
						and pop_info.code=salesitems.code
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and ((pop_info.vip_type like '%{uf_sqlstr(Bill.vip_type)}%' and '{uf_sqlstr(Bill.vip_type)}'<>'') or pop_info.vip_type='') 
						and pop_info.corpid='{SYS.corpid}'
						and pop_info.organ='{SYS.Organ}'
					order by (case when pop_info.bill_type='商品叠加特价促销(商品)' then 1 else 0 end) desc,pop_info.amount desc
						";
            
            list_pop = sqlca.GetSQLJSon(ls_sql);
            
            //类别入执行列表
            ls_sql=$@"select 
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
					where salesitems.id={Bill.id}
						and salesitems.selltype<2
						and salesitems.type not in ('删除','作废')
						and commodity.code=salesitems.code
						and pop_info.bill_type in ('商品叠加特价促销')
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and commodity.sort like concat(pop_info.code,'%')
						and ((pop_info.vip_type like '%{uf_sqlstr(Bill.vip_type)}%' and '{uf_sqlstr(Bill.vip_type)}'<>'') or pop_info.vip_type='') 
						and pop_info.spfw='类别'
						and pop_info.corpid='{SYS.corpid}'
						and pop_info.organ='{SYS.Organ}'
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
            
            // Category promotions match when the item's sort starts with the promotion code, with
            // the longest code first. A category row is added only for a line that has no
            // item-code row; the check looks only at item-code rows, so a line can still gain both
            // a category row and a supplier row.
            list_pop2 = sqlca.GetSQLJSon(ls_sql);
            foreach (var row in list_pop2) {
                var lists = list_pop.FindAll(row0 => row0.GetString("line_no") == row.GetString("line_no") && row0.GetString("type") == "商品");
                if (lists != null && lists.Count > 0) continue;
                list_pop.Add(row);
            }
            
            //供应商入执行列表
            ls_sql=$@"select 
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
					where salesitems.id={Bill.id}
						and salesitems.selltype<2
						and salesitems.type not in ('删除','作废')
						and commodity.code=salesitems.code
						and pop_info.bill_type in ('商品叠加特价促销')
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and commodity.provider=pop_info.code
						and ((pop_info.vip_type like '%{uf_sqlstr(Bill.vip_type)}%' and '{uf_sqlstr(Bill.vip_type)}'<>'') or pop_info.vip_type='') 
						and pop_info.spfw='供应商'
						and pop_info.corpid='{SYS.corpid}'
						and pop_info.organ='{SYS.Organ}'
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
            
            // Supplier promotions match on commodity.provider and are merged under the same rule
            // as the category rows.
            list_pop3 = sqlca.GetSQLJSon(ls_sql);
            foreach (var row in list_pop3) {
                var lists = list_pop.FindAll(row0 => row0.GetString("line_no") == row.GetString("line_no") && row0.GetString("type") == "商品");
                if (lists != null && lists.Count > 0) continue;
                list_pop.Add(row);
            }
            
            // Rows are grouped by billid, threshold amount and agio. LINQ GroupBy yields groups in
            // the order their keys first appear, so the SQL ordering decides which promotion
            // claims a line first.
            var query = list_pop.GroupBy(row =>new Tuple<string, decimal, int>(row.GetString("billid"), row.GetDecimal("amount"), row.GetInt32("agio")));
            
            List<xdic> listss = new List<xdic>();
            {
                // ls_lines holds the line numbers already claimed, so a line gets at most one item
                // promotion in this pass.
                List<string> ls_lines = new List<string>();
                foreach (var group in query) {
                    var lists = list_pop.FindAll(row => row.GetString("billid") == group.Key.Item1 && row.GetDecimal("amount") == group.Key.Item2 && row.GetInt32("agio") == group.Key.Item3 && !ls_lines.Contains(row.GetString("line_no")));
                    // A group's unclaimed rows are taken together only if their quantities reach
                    // the threshold. Example: with a threshold of 3, unclaimed lines of quantity 1
                    // and 2 sum to 3 and both are claimed; with only the line of 2 the group is
                    // skipped and that line stays free for later groups.
                    ldc_row_sum = list_pop.Sum(row => row.GetString("billid") == group.Key.Item1 && row.GetDecimal("amount") == group.Key.Item2 && row.GetInt32("agio") == group.Key.Item3 && !ls_lines.Contains(row.GetString("line_no")) ? row.GetDecimal("sAmount") : 0);
                    if (ldc_row_sum >= group.Key.Item2 && lists != null && lists.Count > 0) {
                        listss.AddRange(lists);
                        ls_lines.AddRange(lists.Select(row => row.GetString("line_no")));
                    }
                }
            }
            foreach (var row in listss) {
                decimal ldc_sell = row.GetDecimal("sum_sell");
                // The special price applies only when it is positive and below the line's current
                // unit price. Example: sum_sell 30 for 3 units gives a unit price of 10, so
                // spec_price 8 yields 24.00.
                if (row.GetString("bill_type") == "商品叠加特价促销(商品)" && row.GetDecimal("spec_price") > 0 && row.GetDecimal("spec_price") < row.GetDecimal("sum_sell") / row.GetDecimal("sAmount")) {
                    ldc_row = Math.Round(row.GetDecimal("spec_price") * row.GetDecimal("sAmount"), 2);
                } else if (row.GetDecimal("agio") >= 20 && row.GetDecimal("agio") < 100) {
                    // Otherwise an agio from 20 to 99 works as a percentage: sum_sell 50 at agio
                    // 80 gives 40.00. Any other row is left unchanged.
                    ldc_row = Math.Round(row.GetDecimal("sum_sell") * row.GetDecimal("agio") * 0.01m, 2);
                } else continue;
                // The saving is the old line total minus the new one, 10 in the 50-to-40 example.
                ldc_bill_rule = ldc_bill_rule + (ldc_sell - ldc_row);
                // selltype becomes 52, which takes the line out of the selltype<2 filters above.
                // The promotion's agio replaces the line's own only when the current agio lies
                // outside 20–99, and a missing promotion agio falls back to 100.
                ls_sql =$"update salesitems set sum_sell={ldc_row},sum_price={ldc_row},selltype=52,discount=discount+{ldc_sell - ldc_row},agio=(case when agio>=100 or agio<20 then {row["agio"] ?? 100} else agio end) where id={Bill.id} and line_no={row.GetString("line_no")};";
                sb.AppendLine(ls_sql);
            }
            // Every queued update is far longer than 10 characters, so this runs only when at
            // least one line was repriced. The commit is its own transaction, separate from the
            // final batch.
            if (sb.Length > 10) {
                try {
                    sqlca.ExecuteTransaction(sb.ToString());
                } catch (Exception ex) {
                    xerr.save_exception(ex);
                    throw ex;
                }
            }
            // A fresh builder collects the statements of the remaining passes.
            sb = new StringBuilder();
            
            ls_sql=string.Empty;
            // ms_line_nos collects the lines cut by spend-and-save so the bundle pass can skip
            // them.
            var ms_line_nos = new List<string>();
            // This pass runs only when dic["rule"] holds a List<xdic> and as_type is empty. Each
            // rule carries sum_pre, the saving, and sum_price, the total the saving is spread
            // over.
            if (as_type==string.Empty && dic["rule"] is List<xdic> list_rule)
                foreach (var row in list_rule) {
                    ldc_rule_item=row.GetDecimal("sum_pre");
                    if (ldc_rule_item <= 0 ) continue;
                    ldc_sum=0;
                    
                    // Each line's share is sum_sell * sum_pre / sum_price rounded to 2 places, and
                    // sum_target is what remains. state comes from an item-level setting of this
                    // rule, and sState from the category setting with the longest matching code.
                    // Settings with the spfw value shown match only lines with selltype below 2.
                    // Codes whose quantities on the bill net to zero or less are left out.
                    ls_sql =$@"select 
								salesitems.line_no,
								salesitems.code,
								salesitems.amount,
								salesitems.sum_sell,
								round(salesitems.sum_sell * {row.GetDecimal("sum_pre")} / {row.GetDecimal("sum_price")},2) as sum_pre,
								round(salesitems.sum_sell - salesitems.sum_sell * {row.GetDecimal("sum_pre")}/{row.GetDecimal("sum_price")},2) as sum_target,
								ifnull(salesitems.pay_info,'') as pay_info,
								salesitems.type,
								(select state from salefq_info where salefq_info.billid='{uf_sqlstr(ForestJson.GetItem(row, "id"))}' and salefq_info.bill_type='商品满省促销设置' 
										and salefq_info.enddate>=date_format(now(),'%Y-%m-%d') and salefq_info.startdate<=date_format(now(),'%Y-%m-%d')
										and salefq_info.code=salesitems.code and salefq_info.depart='商品' 
										and (ifnull(salefq_info.vip_type,'')='' or salefq_info.vip_type like '%,{uf_sqlstr(Bill.vip_type)},%')
										and salesitems.selltype < (case when salefq_info.spfw='非特价商品' then 2 else 999999 end)
											order by (case when salefq_info.depart='商品' then 0 else 1 end),length(salefq_info.code) desc limit 1) as state,
								(select state from salefq_info where salefq_info.billid='{uf_sqlstr(ForestJson.GetItem(row, "id"))}' and salefq_info.bill_type='商品满省促销设置' 
										and salefq_info.enddate>=date_format(now(),'%Y-%m-%d') and salefq_info.startdate<=date_format(now(),'%Y-%m-%d')
										and (salefq_info.depart='类别' and commodity.sort like concat(salefq_info.code,'%')) 
										and (ifnull(salefq_info.vip_type,'')='' or salefq_info.vip_type like '%,{uf_sqlstr(Bill.vip_type)},%')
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
                    var list_items=sqlca.GetSQLJSon(ls_sql);
                    
                    // Lines with no item-level state take the category state instead.
                    List<xdic> lists_state_rows = list_items.FindAll(row0 => row0.GetString("state") == "");
                    foreach (var row0 in lists_state_rows) {
                        row0["state"] =row0["sState"];
                    }
                    // Only lines in the listed state take part, largest sum_sell first.
                    var lists = list_items.FindAll(row0 => row0.GetString("state") == "正常").OrderByDescending(row2=>row2.GetDecimal("sum_sell"));
                    ldc_sum = lists.Sum(row1 => row1.GetDecimal("sum_pre"));
                    // If the shares miss the rule's saving by 0.5 or more, the qualifying lines do
                    // not match the rule, so the method stops. The item discounts committed above
                    // stay in place, and their saving is recorded on the receipt.
                    if (Math.Abs(ldc_sum - row.GetDecimal("sum_pre")) >= 0.5m) {
                        uf_errorwait("商品满省执行失败1!");
                        uf_commit_item_rule(ldc_bill_rule);
                        return 0;
                    }
                    // Any rounding leftover goes to the largest line. Example: a saving of 10 over
                    // three lines of equal value gives shares of 3.33 each, 9.99 in all, so
                    // ldc_target is 0.01 and the first line takes 3.34.
                    ldc_target = Math.Round(row.GetDecimal("sum_pre") - ldc_sum, 2);
                    if (ldc_target != 0) {
                        var first= lists.FirstOrDefault();
                        first["sum_pre"] =first.GetDecimal("sum_pre") + ldc_target;
                    }
                    ldc_rule = ldc_rule + lists.Sum(row0 => row0.GetDecimal("sum_pre"));
                    foreach (var row0 in lists) {
                        // The share is appended to the line's pay_info, after a comma when entries
                        // already exist.
                        ls_pay_info = ForestJson.GetItem(row0, "pay_info") + (ForestJson.GetItem(row0, "pay_info") == string.Empty ? "" : ",") + "#满省#:" + row0.GetDecimal("sum_pre");
                        row0["corpid"] = SYS.corpid;
                        row0["receipt"] = Bill.receipt;
                        row0["receid"] = SYS.receid;
                        row0["posid"] = SYS.posid;
                        row0["discount"] = row0["sum_pre"];
                        row0["selltime"] = row0["selldate"];
                        // kd joins posid, the bill time, the bill id and "s" plus the line number,
                        // giving one key per bill line for the replace statements.
                        row0["kd"] = SYS.posid+"-"+Bill.selldate.ToString("yyyyMMddHHmmss") + "-" + Bill.id + "-s" + row0.GetString("line_no");
                        // The share is written as the discount into sell_waste_disc, and the same
                        // row into sell_waste_disc_bak, each as a replace over the listed columns.
                        ls_sql = ForestJson.to_sql(row0,"sell_waste_disc","replace","corpid,selldate,posid,receipt,receid,class,code,line_no,amount,sum_sell,depart,discount,price,agio,type,region,seller,cardid,card_face,payment,barcode,uncode,zg_agio,selltype,client,billid,kd");
                        sb.AppendLine(ls_sql);
                        ls_sql = ForestJson.to_sql(row0, "sell_waste_disc_bak", "replace", "corpid,selldate,posid,receipt,receid,class,code,line_no,amount,sum_sell,depart,discount,price,agio,type,region,seller,cardid,card_face,payment,barcode,uncode,zg_agio,selltype,client,billid,kd");
                        sb.AppendLine(ls_sql);
                        // The line's total drops by its share, its unit price is recomputed from
                        // the new total, and disc_num accumulates the share.
                        ls_sql = $"update salesitems set sum_sell={row0.GetDecimal("sum_sell") - row0.GetDecimal("sum_pre")},sell_price=round({row0.GetDecimal("sum_sell") - row0.GetDecimal("sum_pre")} / amount,2),pay_info='{uf_sqlstr(ls_pay_info)}',disc_num=ifnull(disc_num,0) + {row0.GetDecimal("sum_pre")} where id={Bill.id} and line_no={row0.GetInt32("line_no")};";
                        sb.AppendLine(ls_sql);
                        ms_line_nos.Add(row0.GetString("line_no"));
                    }
                }
            if (Bill.id> 0) {
                // Lines cut by spend-and-save above are left out of the bundle pass, so their
                // queued update is not overwritten.
                var ls_lines = new List<string>(ms_line_nos);
                // list_wait collects the new lines created when a bundle needs only part of a
                // line's quantity.
                list_wait = list_wait ?? new List<xdic>();
                list_wait.Clear();
                
                // Bundle promotions: sAmou is the bundle quantity and spec_price the bundle price.
                // Lines already at selltype 61 are left out. Within a billid, dearer unit prices
                // sort first, so the most expensive units fill bundles first. sum_sell1 keeps the
                // pre-bundle total for working out the saving.
                ls_sql =$@"select 
			pop_info.billid,
			pop_info.amount as sAmou,
			pop_info.spec_price,
			pop_info.agio as aAgio,
			salesitems.*,
			salesitems.sum_sell as sum_sell1
		from pop_info,salesitems
		where salesitems.id={Bill.id}
			and salesitems.type not in ('删除','作废')
			and salesitems.selltype not in (61)
			and pop_info.bill_type in ('商品搭配促销')
			and pop_info.code=salesitems.code
			and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
			and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
			and ((pop_info.vip_type like '%{uf_sqlstr(Bill.vip_type)}%' and '{uf_sqlstr(Bill.vip_type)}'<>'') or pop_info.vip_type='') 
			and pop_info.corpid='{SYS.corpid}'
			and pop_info.organ='{SYS.Organ}'
		order by pop_info.billid desc,salesitems.sum_sell / salesitems.amount desc,salesitems.line_no asc
			";
                
                list_pop = sqlca.GetSQLJSon(ls_sql);
                
                var queryre = list_pop.GroupBy(row =>new Tuple<string, decimal, decimal>(row.GetString("billid"), row.GetDecimal("sAmou"), row.GetDecimal("spec_price")));
                
                foreach (var group in queryre) {
                    decimal ldc_discount;
                    // Lines claimed by an earlier group or by spend-and-save are skipped.
                    var lists = list_pop.FindAll(row => row.GetString("billid") == group.Key.Item1 && row.GetDecimal("sAmou") == group.Key.Item2 && row.GetDecimal("spec_price") == group.Key.Item3 && !ls_lines.Contains(row.GetString("line_no")));
                    ldc_row = lists.Sum(row => row.GetDecimal("amount")); //一次把能用完的全部计入参与商品促销的商品中
                    // Only whole bundles count. Example: 7 units against a bundle of 3 give
                    // ldc_row_sum 6, and fewer than 3 units skip the group.
                    ldc_row_sum = Math.Truncate(ldc_row / group.Key.Item2) * group.Key.Item2;
                    
                    if (ldc_row_sum < group.Key.Item2) continue;
                    ldc_sum = 0;
                    foreach (var row in lists) {
                        if (ldc_sum > ldc_row_sum)                    break;
                        
                        // A line that fits whole is priced pro rata at the bundle price: 2 units
                        // in a bundle of 3 for 10 give 6.67. discount is measured against price
                        // times amount.
                        if (ldc_sum + row.GetDecimal("amount") <= ldc_row_sum) {
                            
                            row["sum_sell"] = Math.Round(row.GetDecimal("amount") * group.Key.Item3 / group.Key.Item2, 2);
                            row["selltype"] = 61;
                            row["discount"] = row.GetDecimal("price") * row.GetDecimal("amount") - row.GetDecimal("sum_sell");
                            ldc_sum = ldc_sum + row.GetDecimal("amount");
                            ls_lines.Add(row.GetString("line_no"));
                        } else if (ldc_sum < ldc_row_sum) {
                            // A line that only partly fits is split. Example: with 6 units needed,
                            // 4 already placed and a line of 5, the clone carries the 3 left over
                            // at the line's old unit price and takes the next free line number
                            // after Bill.lastrow and earlier clones. The original keeps 2 units at
                            // the bundle price.
                            xdic row0 = ForestJson.Clone(row);
                            row0["line_no"] = Bill.lastrow + list_wait.Count + 1;
                            row0["target_amou"] = row0.GetDecimal("amount") - (ldc_row_sum - ldc_sum);
                            row0["sum_sell"] = Math.Round(row0.GetDecimal("sum_sell") / row0.GetDecimal("amount") * row0.GetDecimal("target_amou"), 2);
                            row0["amount"] = row0["target_amou"];
                            row0["discount"] = Math.Round(row0.GetDecimal("price") * row0.GetDecimal("amount") - row0.GetDecimal("sum_sell"), 2);
                            // sum_sell1 is split in the same proportion, so the original keeps
                            // only the pre-bundle value of its bundled units.
                            row0["sum_sell1"] = row.GetDecimal("sum_sell1") / row.GetDecimal("amount") * row0.GetDecimal("target_amou");
                            list_wait.Add(row0);
                            
                            row["selltype"] = 61;
                            row["amount"] = row.GetDecimal("amount") - row0.GetDecimal("target_amou");
                            row["sum_sell"] = Math.Round(group.Key.Item3 / group.Key.Item2 * row.GetDecimal("amount"), 2);
                            row["discount"] = row.GetDecimal("price") * row.GetDecimal("amount") - row.GetDecimal("sum_sell");
                            row["sum_sell1"] = row.GetDecimal("sum_sell1") - row0.GetDecimal("sum_sell1");
                            ldc_sum = ldc_sum + row.GetDecimal("amount");
                            ls_lines.Add(row.GetString("line_no"));
                        }
                    }
                    // Pro-rata rounding can miss the bundle price, so the gap between the summed
                    // line prices and bundles times spec_price is taken off the first bundled
                    // line. Example: three single units in a bundle of 3 for 10 give 3.33 each,
                    // 9.99 in all, so ldc_discount is -0.01 and the first line becomes 3.34.
                    ldc_discount = lists.Sum(row => row.GetInt32("selltype") == 61 ? row.GetDecimal("sum_sell") : 0) - ldc_row_sum/group.Key.Item2 * group.Key.Item3;
                    if (ldc_discount != 0) {
                        var row0= lists.FirstOrDefault((row) =>row.GetInt32("selltype") == 61);
                        row0["sum_sell"] = row0.GetDecimal("sum_sell") - ldc_discount;
                        row0["discount"] = row0.GetDecimal("price") * row0.GetDecimal("amount") - row0.GetDecimal("sum_sell");
                    }
                }
                // Bundled lines have amount, sum_sell, selltype and discount updated by id and
                // line_no.
                var list61 = list_pop.FindAll(row => row.GetInt32("selltype") == 61);
                if (list61 != null &&list61.Count >0) {
                    ls_sql = ForestJson.to_updatesql(list61, "salesitems", "id,line_no", "amount,sum_sell,selltype,discount", "");
                    sb.AppendLine(ls_sql);
                }
                // The bundle saving is each bundled line's pre-bundle total minus its new total.
                ldc_row_rule = list_pop.Sum(row =>row.GetInt32("selltype") == 61 ? row.GetDecimal("sum_sell1") - row.GetDecimal("sum_sell"):0);
                if (list_wait != null && list_wait.Count > 0) {
                    // The split-off remainders are inserted as new salesitems rows.
                    ls_sql = ForestJson.to_sql(list_wait, "salesitems", "", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,specflag,qflag,barcode,uncode,seller,pay_info");
                    sb.AppendLine(ls_sql);
                }
            }
            ldc_last_bill_rule = ldc_rule;
            // The total saving combines spend-and-save, item promotions and bundles.
            ldc_totalrule = ldc_rule + ldc_bill_rule + ldc_row_rule;
            ls_sql=$"update sales set rulecut={ldc_totalrule} where id={Bill.id};";
            sb.AppendLine(ls_sql);
            // A saving larger than the receipt total is refused. In that case the final batch,
            // including the rulecut update, is not written, and only the item-discount saving
            // already committed is recorded.
            if (Bill.total -ldc_totalrule < 0) {
                uf_errorwait("满省执行出现错误2！");
                uf_commit_item_rule(ldc_bill_rule);
                li_ret=0;
            } else {
                ls_sql=sb.ToString();
                try {
                    sqlca.ExecuteTransaction(ls_sql);
                } catch (Exception ex) {
                    xerr.save_exception(ex);
                    throw ex;
                }
                // Bill totals are reduced only after the batch commits. lastrow grows by the
                // number of inserted split lines, and state becomes 4 only when a spend-and-save
                // saving was applied.
                Bill.rulecut = 0;
                Bill.total -= ldc_totalrule;
                Bill.pay_total -= ldc_totalrule;
                Bill.pay_sum -= ldc_totalrule;
                Bill.lastrow += list_wait?.Count ?? 0;
                Bill.state = ldc_last_bill_rule > 0 ? 4 : Bill.state;
                li_ret = 1;
            }
            
            return li_ret;
        }
        /// <summary>
        /// Records only the item-promotion saving when a later step is refused. A zero or negative
        /// amount changes nothing. Otherwise rulecut is set and the bill's totals are reduced by
        /// the same amount, which also makes the next uf_execute_ms call return 1 at once.
        /// </summary>
        private void uf_commit_item_rule(decimal adc_rule) {
            if (adc_rule <= 0) return;
            try {
                sqlca.ExecuteTransaction($"update sales set rulecut={adc_rule} where id={Bill.id};");
            } catch (Exception ex) {
                xerr.save_exception(ex);
                throw ex;
            }
            Bill.total -= adc_rule;
            Bill.pay_total -= adc_rule;
            Bill.pay_sum -= adc_rule;
        }
        /// <summary>
        /// Escapes a value for use inside single-quoted SQL literals with MySqlConnector's
        /// MySqlHelper.EscapeString; a null value becomes an empty string.
        /// </summary>
        private static string uf_sqlstr(object value) {
            return global::MySqlConnector.MySqlHelper.EscapeString(Convert.ToString(value) ?? string.Empty);
        }
        /// <summary>
        /// Forwards to the overload that takes a connection, passing this class's sqlca.
        /// </summary>
        public async Task<string> uf_getitem(string ls_info, bool ab_choose=true) {
            return await uf_getitem(sqlca, ls_info, ab_choose);
        }
    }
}
