/*
 * Computes promotion savings and card payments for the sale bill held in Bill. uf_calculate_ms
 * reads the active rules in salefq_info and pop_info against the bill's salesitems rows and adds
 * up three kinds of saving: full-amount returns, stacked special prices and bundle prices. It
 * returns the total and the matched full-amount rules, or null when nothing applies.
 * uf_card_discount prices each line under card-discount rules and stores the totals on Bill.
 * uf_cardpay spreads a payment over the card's balances, inserts salestender rows and raises
 * Bill.paid. SQL text is built by concatenation: text values pass through uf_sqlstr, and numbers
 * such as Bill.id are appended as they are.
 */
using g;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Unicode;
using Avalonia.Threading;
using MySqlConnector;
using Forest;
using Microsoft.Win32.SafeHandles;


namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        public decimal amount;
        /// <summary>
        /// The current bill. Its id selects the salesitems and salestender rows, its vip_type
        /// filters the rules, and its totals are updated by the card methods.
        /// </summary>
        public bill_status Bill { get; set; }
        /// <summary>
        /// Default connection. uf_calculate_ms works on a clone of it when no connection is passed,
        /// and uf_cardpay reads and writes through it directly.
        /// </summary>
        public SQLDbConnection sqlca;
        /// <summary>
        /// Supplies Organ, corpid and receid, which limit rules to this store and company and name
        /// the current user.
        /// </summary>
        public sys_profile SYS;

        #region 60优惠券格式化
        /// <summary>
        /// 统一60优惠券格式化
        /// </summary>
        public object? uf_calculate_ms(SQLDbConnection sqlcnn, string as_type)
        {
            string ls_sql = string.Empty;
            string ls_ruleid = string.Empty;
            decimal ld_sum = 0;//满金额
            decimal ld_amount = 0;//满数量
            decimal ld_pre = 0;//返金额
            decimal sum_price;//消费金额
            decimal sum_pre = 0;//总返金额
            decimal ld_maxamou;//规则最大返现金额
            decimal skyhsum = 0;//搭配促销优惠
            List<xdic> dsXyhq = null;
            xdic js = new xdic();
            List<xdic> ljDs = null;
            List<xdic> saleitms = null;
            var slitms = new List<xdic>();
            var lslno = new List<string>();

            // The clone is made and disposed only when the caller passed no connection; a caller's
            // connection is used as given and left open.
            using var clonecnn = sqlcnn == null ? this.sqlca.Clone() as SQLDbConnection : null;
            if (sqlcnn == null)
            {
                sqlcnn = clonecnn;
                sqlcnn.Open();
            }
            // A bill whose sales row already has rulecut above zero is not priced again, so the
            // method returns no result.
            ls_sql = "select 1 from sales where id=" + Bill.id + " and rulecut>0";
            if (sqlcnn.Exists(ls_sql))
            {
                return null;
            }
            // Bills with ReturnGoods -1 that also carry a roomid get no promotion result.
            if (Bill.ReturnGoods == -1 && Bill.roomid != string.Empty)
            {
                return null;
            }

            //满省计算
            ls_sql = "select id,sum_sell,money_pre,(case when ifnull(max_amou,0)<=0 then 99999 else max_amou end) as max_amou from salefq_info " + "\r\n\t" +
                     "where enddate>=date_format(now(),'%Y-%m-%d')" + "\r\n\t\t" +
                         "and startdate<=date_format(now(),'%Y-%m-%d')" + "\r\n\t\t" +
                         "and salefq_info.organ='" + uf_sqlstr(SYS.Organ) + "'" + "\r\n\t\t" +
                         "and money_pre>0" + "\r\n\t\t" +
                         "and type='满省' and ifnull(billid,'')='' and bill_type='促销送券规则设置'" + "\r\n\t\t" +
                         "and sum_sell<=" + Bill.total + "\r\n\t\t" +
                         "-- and exists(select 1 from salesitems,salefq_info s1 where salesitems.id=" + Bill.id + " and s1.code=salesitems.code and s1.billid=salefq_info.id)" + "\r\n\t\t" +
                         "order by id asc,sum_sell desc" + "\r\n\t";
            // Each row is a full-amount rule that is active today, belongs to this organ and has a
            // threshold no higher than Bill.total. A max_amou of zero or less is read as 99999,
            // which in practice means no cap.
            dsXyhq = sqlcnn.GetSQLJSon(ls_sql);
            foreach (var row in dsXyhq)
            {
                ls_ruleid = row.GetString("id"); //满规则ID
                ld_sum = row.GetDecimal("sum_sell");
                ld_pre = row.GetDecimal("money_pre"); //返金额
                ld_maxamou = row.GetDecimal("max_amou");

                sum_price = 0;
                // Rows are marked 正常 further down once they qualify. An earlier row with the same
                // id that is already marked makes this row a duplicate, so it is skipped and the
                // same rule is never paid twice.
                var sgo = dsXyhq.FindAll(row => row.GetString("id") == ls_ruleid && row.GetString("state") == "正常");
                if (sgo != null && sgo.Count > 0)
                {
                    continue;
                }

                // For each line, state comes from the item-level setting of this rule. sState
                // comes from the best category-level setting, where the category code is a prefix
                // of commodity.sort and the longest code wins. Both honour the VIP type and the
                // 非特价商品 scope.
                ls_sql = "select " + "\r\n\t\t\t\t\tsalesitems.line_no," + "\r\n\t\t\t\t\tsalesitems.code," + "\r\n\t\t\t\t\tsalesitems.amount," + "\r\n\t\t\t\t\tsalesitems.sum_sell," + "\r\n\t\t\t\t\t(select state from salefq_info where salefq_info.billid='" + uf_sqlstr(ls_ruleid) + "' and salefq_info.bill_type='商品满省促销设置' " + "\r\n\t\t\t\t\t\t\tand salefq_info.enddate>=date_format(now(),'%Y-%m-%d') and salefq_info.startdate<=date_format(now(),'%Y-%m-%d')" + "\r\n\t\t\t\t\t\t\tand salefq_info.code=salesitems.code and salefq_info.depart='商品' " + "\r\n\t\t\t\t\t\t\tand (ifnull(salefq_info.vip_type,'')='' or salefq_info.vip_type like '%," + uf_sqlstr(Bill.vip_type) + ",%')" + "\r\n\t\t\t\t\t\t\tand salesitems.selltype < (case when salefq_info.spfw='非特价商品' then 2 else 999999 end)" + "\r\n\t\t\t\t\t\t\t\torder by (case when salefq_info.depart='商品' then 0 else 1 end),length(salefq_info.code) desc limit 1) as state," + "\r\n\t\t\t\t\t(select state from salefq_info where salefq_info.billid='" + uf_sqlstr(ls_ruleid) + "' and salefq_info.bill_type='商品满省促销设置' " + "\r\n\t\t\t\t\t\t\tand salefq_info.enddate>=date_format(now(),'%Y-%m-%d') and salefq_info.startdate<=date_format(now(),'%Y-%m-%d')" + "\r\n\t\t\t\t\t\t\tand (salefq_info.depart='类别' and commodity.sort like concat(salefq_info.code,'%')) " + "\r\n\t\t\t\t\t\t\tand (ifnull(salefq_info.vip_type,'')='' or salefq_info.vip_type like '%," + uf_sqlstr(Bill.vip_type) + ",%')" + "\r\n\t\t\t\t\t\t\tand salesitems.selltype < (case when salefq_info.spfw='非特价商品' then 2 else 999999 end)" + "\r\n\t\t\t\t\t\t\t\torder by (case when salefq_info.depart='商品' then 0 else 1 end),length(salefq_info.code) desc limit 1) as sState" + "\r\n\t\t\t\tfrom salesitems,commodity" + "\r\n\t\t\t\t\twhere salesitems.id=" + Bill.id + "" + "\r\n\t\t\t\t\t\tand salesitems.code=commodity.code" + "\r\n\t\t\t\t\t\tand salesitems.type not in ('作废','删除')";
                saleitms = sqlcnn.GetSQLJSon(ls_sql);

                // A line with no item-level state falls back to its category-level state, so item
                // settings override category settings.
                var dstmp = saleitms.FindAll(row => row.GetString("state") == "");
                foreach (var stmp in dstmp)
                {
                    stmp["state"] = stmp["sState"];
                }

                sum_price += saleitms.Sum(row => (row.GetString("state") == "正常" ? row.GetDecimal("sum_sell") : 0));
                // Only lines in state 正常 count toward the threshold, even though Bill.total
                // already passed it in SQL.
                if (sum_price < row.GetDecimal("sum_sell"))
                {
                    continue;
                }

                row["state"] = "正常";
                // The reward is paid once per full multiple of the threshold, then capped.
                // Example: sum_price 250, sum_sell 100, money_pre 10 gives Truncate(2.5) × 10 =
                // 20.
                ld_amount = Math.Truncate(sum_price / ld_sum) * ld_pre;
                if (ld_amount > ld_maxamou) ld_amount = ld_maxamou;
                row["sum_price"] = sum_price;
                row["sum_pre"] = ld_amount;//金额
                sum_pre += ld_amount;
            }

            //商品叠加
            decimal ld_curd;
            ld_curd = 0;
            // Item-level stacked special prices. For the (商品) variant the item code is appended to
            // billid, so each item forms its own group. Sorting puts those rows first, then the
            // larger quantity thresholds.
            ls_sql = "select " + "\r\n\t\t\t\t\t\tconcat(pop_info.billid,(case when pop_info.bill_type='商品叠加特价促销(商品)' then pop_info.code else '' end)) as billid," + "\r\n\t\t\t\t\t\tpop_info.amount," + "\r\n\t\t\t\t\t\tpop_info.spec_price," + "\r\n\t\t\t\t\t\tpop_info.agio," + "\r\n\t\t\t\t\t\tsalesitems.amount as sAmount," + "\r\n\t\t\t\t\t\tsalesitems.sum_sell," + "\r\n\t\t\t\t\t\tsalesitems.line_no," + "\r\n\t\t\t\t\t\tpop_info.bill_type," + "\r\n\t\t\t\t\t\t'商品' as type" + "\r\n\t\t\t\t\tfrom pop_info,salesitems" + "\r\n\t\t\t\t\twhere salesitems.id=" + Bill.id + "" + "\r\n\t\t\t\t\t\tand salesitems.selltype<2" + "\r\n\t\t\t\t\t\tand salesitems.type not in ('删除','作废')" + "\r\n\t\t\t\t\t\tand pop_info.bill_type in ('商品叠加特价促销','商品叠加特价促销(商品)')" + "\r\n\t\t\t\t\t\tand pop_info.code=salesitems.code" + "\r\n\t\t\t\t\t\tand pop_info.enddate>=date_format(now(),'%Y-%m-%d')" + "\r\n\t\t\t\t\t\tand pop_info.startdate<=date_format(now(),'%Y-%m-%d')" + "\r\n\t\t\t\t\t\tand ((pop_info.vip_type like '%" + uf_sqlstr(Bill.vip_type) + "%' and '" + uf_sqlstr(Bill.vip_type) + "'<>'') or pop_info.vip_type='') " + "\r\n\t\t\t\t\t\tand pop_info.corpid='" + uf_sqlstr(SYS.corpid) + "'" + "\r\n\t\t\t\t\t\tand pop_info.organ='" + uf_sqlstr(SYS.Organ) + "'" + "\r\n\t\t\t\t\torder by (case when pop_info.bill_type='商品叠加特价促销(商品)' then 1 else 0 end) desc,pop_info.amount desc" + "\r\n\t\t\t\t\t\t";
            ljDs = sqlcnn.GetSQLJSon(ls_sql);

            ls_sql = "select " + "\r\n\t\t\t\t\t\tpop_info.billid," + "\r\n\t\t\t\t\t\tpop_info.amount," + "\r\n\t\t\t\t\t\tpop_info.spec_price," + "\r\n\t\t\t\t\t\tpop_info.agio," + "\r\n\t\t\t\t\t\tsalesitems.amount as sAmount," + "\r\n\t\t\t\t\t\tsalesitems.sum_sell," + "\r\n\t\t\t\t\t\tsalesitems.line_no," + "\r\n\t\t\t\t\t\tpop_info.bill_type," + "\r\n\t\t\t\t\t\t'类别' as type" + "\r\n\t\t\t\t\tfrom pop_info,salesitems,commodity" + "\r\n\t\t\t\t\twhere salesitems.id=" + Bill.id + "" + "\r\n\t\t\t\t\t\tand salesitems.selltype<2" + "\r\n\t\t\t\t\t\tand salesitems.type not in ('删除','作废')" + "\r\n\t\t\t\t\t\tand commodity.code=salesitems.code" + "\r\n\t\t\t\t\t\tand pop_info.bill_type in ('商品叠加特价促销')" + "\r\n\t\t\t\t\t\tand pop_info.enddate>=date_format(now(),'%Y-%m-%d')" + "\r\n\t\t\t\t\t\tand pop_info.startdate<=date_format(now(),'%Y-%m-%d')" + "\r\n\t\t\t\t\t\tand commodity.sort like concat(pop_info.code,'%')" + "\r\n\t\t\t\t\t\tand ((pop_info.vip_type like '%" + uf_sqlstr(Bill.vip_type) + "%' and '" + uf_sqlstr(Bill.vip_type) + "'<>'') or pop_info.vip_type='') " + "\r\n\t\t\t\t\t\tand pop_info.spfw='类别'" + "\r\n\t\t\t\t\t\tand pop_info.corpid='" + uf_sqlstr(SYS.corpid) + "'" + "\r\n\t\t\t\t\t\tand pop_info.organ='" + uf_sqlstr(SYS.Organ) + "'" + "\r\n\t\t\t\t\tgroup by" + "\r\n\t\t\t\t\t\tpop_info.billid," + "\r\n\t\t\t\t\t\tpop_info.amount," + "\r\n\t\t\t\t\t\tpop_info.spec_price," + "\r\n\t\t\t\t\t\tpop_info.agio," + "\r\n\t\t\t\t\t\tsalesitems.amount," + "\r\n\t\t\t\t\t\tsalesitems.sum_sell," + "\r\n\t\t\t\t\t\tsalesitems.line_no," + "\r\n\t\t\t\t\t\tpop_info.bill_type" + "\r\n\t\t\t\t\torder by length(pop_info.code) desc,pop_info.amount desc" + "\r\n\t\t\t\t\t\t";
            saleitms = sqlcnn.GetSQLJSon(ls_sql);
            // Category-level rows are added only for lines that have no item-level row, so an item
            // rule always beats a category rule on the same line.
            foreach (var rs in saleitms)
            {
                var bbb = ljDs.FindAll(row => row.GetString("line_no") == rs.GetString("line_no") && row.GetString("type") == "商品");
                if (bbb != null && bbb.Count > 0) continue;
                ljDs.Add(rs);
            }
            // Lines are grouped by rule, quantity threshold and agio. The query runs once, when
            // the foreach first enumerates it.
            var abc = from row in ljDs group row by new Tuple<string, decimal, int>(row.GetString("billid"), row.GetDecimal("amount"), row.GetInt32("agio"));
            foreach (var group in abc)
            {
                var bwp = ljDs.FindAll(row => row.GetString("billid") == group.Key.Item1 && row.GetDecimal("amount") == group.Key.Item2 && row.GetInt32("agio") == group.Key.Item3 && !lslno.Contains(row.GetString("line_no")));
                // A group qualifies when the quantity of its unclaimed lines reaches the rule's
                // amount. Claimed line numbers go into lslno, so a line counts toward at most one
                // group.
                ld_amount = ljDs.Sum(row => (row.GetString("billid") == group.Key.Item1 && row.GetDecimal("amount") == group.Key.Item2 && row.GetInt32("agio") == group.Key.Item3 && !lslno.Contains(row.GetString("line_no")) ? row.GetDecimal("sAmount") : 0));
                if (ld_amount < group.Key.Item2) continue;
                if (bwp != null && bwp.Count > 0)
                {
                    slitms.AddRange(bwp);
                    lslno.AddRange(bwp.Select(row => row.GetString("line_no")));
                }
            }
            foreach (var rs in slitms)
            {
                ld_maxamou = rs.GetDecimal("sum_sell");
                // A (商品) rule uses spec_price × quantity only when spec_price is positive and
                // below the line's unit price. Otherwise the line is priced at agio percent.
                // Example: sum_sell 50, agio 80 gives 40, a saving of 10.
                if (rs.GetString("bill_type") == "商品叠加特价促销(商品)" && rs.GetDecimal("spec_price") > 0 && rs.GetDecimal("spec_price") < rs.GetDecimal("sum_sell") / rs.GetDecimal("sAmount"))
                {
                    ld_sum = Math.Round(rs.GetDecimal("spec_price") * rs.GetDecimal("sAmount"), 2);
                }
                else
                {
                    ld_sum = Math.Round(rs.GetDecimal("sum_sell") * rs.GetDecimal("agio") * 0.01M, 2);
                }
                ld_curd += ld_maxamou - ld_sum;
            }
            if (Bill.id > 0)
            {
                // lslno and ljDs are emptied for reuse. lslno now tracks lines taken by bundles,
                // and ljDs collects the extra rows split off partly used lines.
                lslno.Clear();
                ljDs = ljDs ?? new List<xdic>();
                ljDs.Clear();
                // Bundle rules: sAmou is the bundle size and spec_price is the bundle price. Lines
                // already marked selltype 61 are excluded. Within a rule, rows are sorted by unit
                // price in descending order, so the dearest units fill the bundles first.
                ls_sql = "select " + "\r\n\t\t\t\t\t\tpop_info.billid," + "\r\n\t\t\t\t\t\tifnull(pop_info.amount,0) as sAmou," + "\r\n\t\t\t\t\t\tpop_info.spec_price," + "\r\n\t\t\t\t\t\tpop_info.agio as aAgio," + "\r\n\t\t\t\t\t\tsalesitems.*," + "\r\n\t\t\t\t\t\tsalesitems.sum_sell as sum_sell1" + "\r\n\t\t\t\t\tfrom pop_info,salesitems" + "\r\n\t\t\t\t\twhere salesitems.id=" + Bill.id + "" + "\r\n\t\t\t\t\t\tand salesitems.type not in ('删除','作废')" + "\r\n\t\t\t\t\t\tand salesitems.selltype not in (61)" + "\r\n\t\t\t\t\t\tand pop_info.bill_type in ('商品搭配促销')" + "\r\n\t\t\t\t\t\tand pop_info.code=salesitems.code" + "\r\n\t\t\t\t\t\tand pop_info.enddate>=date_format(now(),'%Y-%m-%d')" + "\r\n\t\t\t\t\t\tand pop_info.startdate<=date_format(now(),'%Y-%m-%d')" + "\r\n\t\t\t\t\t\tand ((pop_info.vip_type like '%" + uf_sqlstr(Bill.vip_type) + "%' and '" + uf_sqlstr(Bill.vip_type) + "'<>'') or pop_info.vip_type='') " + "\r\n\t\t\t\t\t\tand ifnull(pop_info.amount,0)>0" + "\r\n\t\t\t\t\t\tand pop_info.corpid='" + uf_sqlstr(SYS.corpid) + "'" + "\r\n\t\t\t\t\t\tand pop_info.organ='" + uf_sqlstr(SYS.Organ) + "'" + "\r\n\t\t\t\t\torder by pop_info.billid desc,salesitems.sum_sell / salesitems.amount desc,salesitems.line_no asc" + "\r\n\t\t\t\t\t\t";
                saleitms = sqlcnn.GetSQLJSon(ls_sql);
                var cde = from row in saleitms group row by new Tuple<string, decimal, decimal>(row.GetString("billid"), row.GetDecimal("sAmou"), row.GetDecimal("spec_price"));
                foreach (var group in cde)
                {
                    var dsgrp = saleitms.FindAll(row => row.GetString("billid") == group.Key.Item1 && row.GetDecimal("sAmou") == group.Key.Item2 && row.GetDecimal("spec_price") == group.Key.Item3 && !lslno.Contains(row.GetString("line_no")));
                    // The bundled quantity is rounded down to whole bundles. Example: size 3 and 7
                    // units gives Truncate(7 / 3) × 3 = 6.
                    ld_amount = Math.Truncate(dsgrp.Sum(row => row.GetDecimal("amount")) / group.Key.Item2) * group.Key.Item2;
                    if (ld_amount < group.Key.Item2) continue;
                    decimal ld_cnt = 0;
                    foreach (var rs in dsgrp)
                    {
                        if (ld_cnt > ld_amount) break;
                        // A whole line that fits is repriced at quantity × bundle price / bundle
                        // size and marked selltype 61. Its discount is list price × quantity minus
                        // the new sum_sell.
                        if (ld_cnt + rs.GetDecimal("amount") <= ld_amount)
                        {
                            rs["sum_sell"] = Math.Round(rs.GetDecimal("amount") * group.Key.Item3 / group.Key.Item2, 2);
                            rs["selltype"] = 61;
                            rs["discount"] = rs.GetDecimal("price") * rs.GetDecimal("amount") - rs.GetDecimal("sum_sell");
                            ld_cnt += rs.GetDecimal("amount");
                            lslno.Add(rs.GetString("line_no"));
                        }
                        else if (ld_cnt < ld_amount)
                        {
                            // A line that only partly fits is split. The clone gets line_no
                            // Bill.lastrow + 1 and keeps the units left over at its old unit
                            // price, and the original keeps the bundled units. Example: 4 units
                            // with 3 bundle slots left gives target_amou 4 − 3 = 1, so the
                            // original keeps 3. sum_sell1 is split in the same ratio.
                            var rd = ForestJson.Clone(rs);
                            rd["line_no"] = Bill.lastrow + 1;
                            rd["target_amou"] = rd.GetDecimal("amount") - (ld_amount - ld_cnt);
                            rd["sum_sell"] = Math.Round(rd.GetDecimal("sum_sell") / rd.GetDecimal("amount") * rd.GetDecimal("target_amou"), 2);
                            rd["amount"] = rd["target_amou"];
                            rd["discount"] = Math.Round(rd.GetDecimal("price") * rd.GetDecimal("amount") - rd.GetDecimal("sum_sell"), 2);
                            rd["sum_sell1"] = rs.GetDecimal("sum_sell1") / rs.GetDecimal("amount") * rd.GetDecimal("target_amou");
                            ljDs.Add(rd);
                            rs["selltype"] = 61;
                            rs["amount"] = rs.GetDecimal("amount") - rd.GetDecimal("target_amou");
                            rs["sum_sell"] = Math.Round(group.Key.Item3 / group.Key.Item2 * rs.GetDecimal("amount"), 2);
                            rs["discount"] = rs.GetDecimal("price") * rs.GetDecimal("amount") - rs.GetDecimal("sum_sell");
                            rs["sum_sell1"] = rs.GetDecimal("sum_sell1") - rd.GetDecimal("sum_sell1");
                            ld_cnt += rs.GetDecimal("amount");
                            lslno.Add(rs.GetString("line_no"));
                        }
                    }
                    // Rounding each line can leave the bundled total off from the exact bundles ×
                    // price. Example: 6 units of size 3 at price 10 must total 20, so a 20.01
                    // total takes 0.01 off the first selltype 61 row.
                    ld_pre = dsgrp.Sum(row => (row.GetInt32("selltype") == 61 ? row.GetDecimal("sum_sell") : 0)) - ld_amount / group.Key.Item2 * group.Key.Item3;
                    if (ld_pre != 0)
                    {
                        var sx = dsgrp.FirstOrDefault(row => row.GetInt32("selltype") == 61);
                        sx["sum_sell"] = sx.GetDecimal("sum_sell") - ld_pre;
                        sx["discount"] = sx.GetDecimal("price") * sx.GetDecimal("amount") - sx.GetDecimal("sum_sell");
                    }
                }
                // Split rows keep their original selltype, so they add nothing to the sum below.
                // The sum counts each bundled line's original sum_sell1 minus its new sum_sell.
                if (ljDs != null && ljDs.Count > 0) saleitms.AddRange(ljDs);
                
                skyhsum = saleitms.Sum(row => (row.GetInt32("selltype") == 61 ? (row.GetDecimal("sum_sell1") - row.GetDecimal("sum_sell")) : 0));
            }
            // The result sums the three savings. rule lists only the full-amount rules marked 正常.
            // All repricing here happens on in-memory rows and is not written back by this method.
            js["sum_pre"] = ld_curd + sum_pre + skyhsum;
            js["rule"] = dsXyhq != null ? dsXyhq.FindAll(row => row.GetString("state") == "正常").ToList() : null;
            if (ld_curd + sum_pre + skyhsum <= 0) js = null;
            return js;
        }
        #endregion

        #region 读卡计算
        /// <summary>
        /// 利用卡内金额格式化60记录
        /// </summary>
        public int uf_cardpay(BaseConnection hc, xdic js)
        {
            string ls_sql = string.Empty;
            string ls_line = string.Empty;
            string ls_cardid = string.Empty;
            string ls_pwd = string.Empty;
            // sum_pay and card_id come from js. A missing card id or a non-positive amount throws
            // before the card is read.
            decimal ld_pay = js.GetDecimal("sum_pay");
            decimal ld_money;
            ld_money = 0;
            List<xdic> yeogi = null;
            xdic uhq = null;
            ls_cardid = js.GetString("card_id");
            if (ls_cardid == string.Empty) throw new Exception("卡号未正确设置");
            if (ld_pay <= 0) throw new Exception("付款金额错误!");
            uhq = GetCardMoney(hc, ls_cardid, "", "", "");
            if (uhq == null) throw new Exception("卡信息读取失败!");
            // vip_bags holds the card's balances, one entry per nature, each with its own
            // card_money.
            var byu = uhq["vip_bags"] as object[] ?? null;

            // Tender rows for this bill and card with status -1 or -2 are already assigned to this
            // sale. Each one is subtracted from the bag whose nature matches its cardtype, so the
            // balance is not spent twice.
            ls_sql = "select * from salestender where id=" + Bill.id + " and cardid='" + uf_sqlstr(uhq.GetString("card_id")) + "' and status in (-1,-2)";
            var zzz = sqlca.GetSQLJSon(ls_sql);
            foreach (var item in zzz)
            {
                var oyp = byu.FirstOrDefault(row => (row as xdic).GetString("nature") == item.GetString("cardtype")) as xdic;
                if (oyp == null) continue;
                oyp["card_money"] = oyp.GetDecimal("card_money") - item.GetDecimal("sum_sell"); //减去已付金额
            }
            // Adds the card_money of the bags whose nature is found in the text "00,01,02". This
            // total is stamped on every new tender row as card_money.
            ld_money = byu.Sum(row => "00,01,02".IndexOf((row as xdic).GetString("nature")) >= 0 ? (row as xdic).GetDecimal("card_money") : 0);

            // uf_pay returns the tender rows that cover ld_pay out of the adjusted bags. A null or
            // empty result is treated as an insufficient balance.
            yeogi = uf_pay(byu, ld_pay); //计算应付金额
            if (yeogi == null || yeogi.Count <= 0) throw new Exception("卡余额不足以完成本次支付!");
            foreach (var pyuj in yeogi)
            {
                pyuj["cardid"] = uhq.GetString("card_id");
                pyuj["card_face"] = uhq.GetString("card_face");
                pyuj["card_money"] = ld_money;
            }
            // All new tender rows are written in one transaction. Bill.paid is raised only after
            // that call returns, and the method returns 1 only on success, since every failure
            // throws.
            ls_sql = ForestJson.to_sql(yeogi, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,cardtype,cardid,card_face,acceptid,card_money,organ,billid,status", "", ";");
            sqlca.ExecuteTransaction(ls_sql);
            Bill.paid += yeogi.Sum(row => row.GetDecimal("sum_sell"));
            return 1;
        }
        #endregion

        #region  刷卡优惠
        /// <summary>
        /// 刷卡优惠
        /// </summary>
        public List<xdic>? uf_card_discount(SQLDbConnection? sqlcnn = null)
        {
            var ls_sql = string.Empty;
            decimal ldec_skyh;
            ldec_skyh = 0;
            List<xdic> dssale = null;
            // An explicit connection wins; otherwise the shared sqlca is used.
            var sc = sqlcnn ?? sqlca;

            if (Bill.id <= 0) return null;


            // For each live line except selltype 7, the subquery takes one card-discount rule: an
            // item rule first, otherwise the category rule with the longest code. skje is the
            // discounted line amount: spec_price × quantity for an item rule with a positive
            // spec_price, or sum_sell × agio / 100 when agio is from 50 up to but not including
            // 100. It is null for selltype 2 and above, when no case matches, or when the 正价商品
            // scope excludes the line.
            ls_sql = "\r\n\t" +
                     "SELECT " + "\r\n\t\t" +
                         "(select " + "\r\n\t\t\t\t" +
                             "(case when salesitems.selltype>=2 then null\r\n\t\t\t\t\t  when pop_info.type='商品折扣' and pop_info.spec_price>0 then round(salesitems.amount * pop_info.spec_price,2)\r\n\t\t\t\t\t  when pop_info.type='商品折扣' and pop_info.agio>=50 and pop_info.agio<100 then round(salesitems.sum_sell * pop_info.agio * 0.01,2)\r\n\t\t\t\t\t  when pop_info.type='类别折扣' and pop_info.agio>=50 and pop_info.agio<100 then round(salesitems.sum_sell * pop_info.agio * 0.01,2)\r\n\t\t\t\tend)" + "\r\n\t\t\t" +
                             "from pop_info " + "\r\n\t\t\t" +
                             "where pop_info.bill_type='刷卡优惠促销' and pop_info.enddate>=date_format(now(),'%Y-%m-%d')" + "\r\n\t\t\t\tand pop_info.startdate<=date_format(now(),'%Y-%m-%d')" + "\r\n\t\t\t\tand (pop_info.vip_type='' or (pop_info.vip_type like '%," + uf_sqlstr(Bill.vip_type) + ",%' and '" + uf_sqlstr(Bill.vip_type) + "'<>'') or pop_info.vip_type='" + uf_sqlstr(Bill.vip_type) + "')" + "\r\n\t\t\t\tand ((pop_info.type='商品折扣' and pop_info.code=salesitems.code) or (pop_info.type='类别折扣' and commodity.sort like concat(pop_info.code,'%')))" + "\r\n\t\t\t\tand salesitems.selltype<=(case when pop_info.spfw='正价商品' then 1 else 9999 end)" + "\r\n\t\t\torder by (case when pop_info.type='商品折扣' then 0 else 1 end),length(pop_info.code) desc limit 1) AS skje," + "\r\n\tsalesitems.*" + "\r\n" +
                     "FROM salesitems,commodity" + "\r\n" +
                     "WHERE salesitems.id=" + Bill.id + "\r\n\t" +
                     "AND commodity.CODE=salesitems.code" + "\r\n\t" +
                     "and salesitems.selltype<>7" + "\r\n\t" +
                     "and salesitems.type not in ('作废','删除')";
            dssale = sc.GetSQLJSon(ls_sql);
            // Lines with no discounted amount are dropped. The returned list and every Bill total
            // below cover only discounted lines.
            dssale = dssale.FindAll(row => row["skje"] != null && row.GetDecimal("skje") >= 0);
            foreach (var row in dssale)
            {
                //行折扣金额
                row["skyh"] = row.GetDecimal("sum_sell") - (row.GetDecimal("skje") >= 0 ? row.GetDecimal("skje") : 0);
            }

            //折扣金额:保留1位小数
            ldec_skyh = dssale.Sum(row => (row.GetDecimal("skje") >= 0 ? row.GetDecimal("sum_sell") - row.GetDecimal("skje") : 0));
            // Adding 0.001 before rounding to one decimal lifts exact halves past the default
            // round-half-to-even. Example: 3.25 + 0.001 rounds to 3.3 rather than 3.2.
            ldec_skyh = Math.Round(ldec_skyh + 0.001M, 1);

            // skyh holds the rounded discount, cxje the discounted lines' original total, and skje
            // that total minus the discount, which is what remains to pay on those lines.
            Bill.skyh = ldec_skyh;
            Bill.cxje = dssale.Sum(row => (row.GetDecimal("skje") >= 0 ? row.GetDecimal("sum_sell") : 0));
            Bill.skje = dssale.Sum(row => row.GetDecimal("sum_sell")) - ldec_skyh;
            return dssale;
        }
        #endregion

        #region 审批权限
        /// <summary>
        /// 检查特定功能的审批用户
        /// </summary>
        public bool uf_checkpur(string as_func)
        {
            // Checks the permission for the current user taken from SYS.receid.
            return uf_checkpur(SYS.receid, as_func);
        }
        #endregion

        private static string uf_sqlstr(object? value)
        {
            // A null value becomes an empty string. Anything else is converted with ToString and
            // then escaped for MySQL string literals before it is placed between quotes.
            return value == null ? string.Empty : MySqlHelper.EscapeString(value.ToString() ?? string.Empty);
        }
    }
}
