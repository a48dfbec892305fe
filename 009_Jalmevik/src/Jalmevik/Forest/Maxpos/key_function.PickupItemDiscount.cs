/*
 * Implements POS key actions that reprice lines of the current bill (Bill.id, Bill.lastrow) kept
 * in the local salesitems table: a member special-price purchase, a member pickup, a per-line
 * percentage discount and a per-line amount rebate. The actions first check the bill. They then
 * read its lines and the active pop_info promotion rows through sqlca. The two member actions also
 * read the member's earlier usage in vip_hmcx over a back-end connection opened with
 * uf_server_connect. When a line's quantity exceeds an allowance, the line is split and the cloned
 * remainder gets a line number after Bill.lastrow; changes are written with ExecuteTransaction and
 * the bill is then refreshed with uf_reload_billinfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace Jalmevik.Forest.Maxpos
{
    using xdic = g.xdic;

    public partial class key_function
    {
        // 以特殊关键字开头的是 POS 机按键功能

        private static string uf_sqlstr(string as_value)
        {
            // Prepares a value for a single-quoted SQL literal: null becomes empty, each backslash
            // is doubled first and then each quote is doubled, so it's becomes it''s.
            return (as_value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
        }

        // 会员特价购
        public int ue_key_hmcx()
        {
            // Applies the member special-price promotion to the current bill. Returns 1 when the
            // lines were rewritten or when the back-end server can't be reached, and 0 otherwise.
            string ls_sql = string.Empty;
            string ls_code = string.Empty;
            string ls_billid = string.Empty;
            List<xdic> ldw_0;
            List<xdic> ldw_1;
            List<xdic> ldw_2 = new List<xdic>();
            List<xdic> ldw_3;
            // 限额
            decimal ll_maxamou;
            // 1单指促销的总量
            decimal ll_1;
            System.DateTime ldt_cur = new System.DateTime(2000, 01, 01);
            int ll_line_no;
            StringBuilder sb = new StringBuilder();
            IForestConnection bah = null;
            // The bill must exist, be in a state below 4 and carry a member card; otherwise the
            // key does nothing.
            if (Bill.id <= 0)
            {
                return 0;
            }
            if (Bill.state >= 4)
            {
                return 0;
            }
            if (Bill.vip == string.Empty)
            {
                return 0;
            }
            // selltype 22 marks a line already priced by this promotion, so a second run on the
            // same bill is refused.
            ls_sql= string.Format(@"select 1 from salesitems where id={0} and selltype=22 and type not in ('作废','删除')", Bill.id);
            if (sqlca.Exists(ls_sql))
            {
                uf_errornowait("特价购商品不允许重复优惠!");
                return 0;
            }
            try
            {
                // Member usage in vip_hmcx is read from this connection, so without it the limits
                // can't be checked and the key stops.
                bah = uf_server_connect("ServerConfig");
            }
            catch
            {
                uf_errornowait("无法连接后台服务器,无法享受优惠!");
                return 1;
            }

            ls_sql = string.Format(@"select * from salesitems where id={0} and type not in ('作废','删除')", Bill.id);

            ldw_0 = sqlca.GetSQLJSon(ls_sql);
            // Builds a quoted IN list from the bill's codes, e.g. codes A and B give 'A','B'; a
            // bill with no lines gives '' and no promotion matches.
            ls_code = "'" + string.Join("','", ldw_0.Select(row => uf_sqlstr(row.GetString("code")))) + "'";
            // Item rows of special-price promotions valid today for these codes; an empty vip_type
            // applies to every member type, otherwise the member's type must appear within it.
            ls_sql = string.Format(@"select 
					concat('[',commodity.code,']',commodity.name,']') as name,
					commodity.spec,
					commodity.sort,
					commodity.unit,
					commodity.costprice,
					commodity.price,
					pop_info.* 
				from pop_info,commodity 
				where pop_info.enddate>=date_format(now(),'%Y-%m-%d') 
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d') 
					and pop_info.bill_type='会员特价购' 
					and ((pop_info.vip_type like '%{1}%' and '{1}'<>'') or pop_info.vip_type='')
					and pop_info.code in ({0})
					and commodity.code=pop_info.code", ls_code, uf_sqlstr(Bill.vip_type));

            ldw_1 =  sqlca.GetSQLJSon(ls_sql);
            // Each promotion billid also has a header row with an empty code that holds its type
            // and overall limit; those headers are collected into ldw_2.
            var billids = ldw_1.GroupBy(row => new Tuple<string>(row.GetString("billid")));
            foreach (var billid in billids)
            {
                ls_billid = billid.Key.Item1;
                ls_sql = string.Format("select * from pop_info where billid='{0}' and bill_type='会员特价购' and code=''", uf_sqlstr(ls_billid));
                ldw_3 = sqlca.GetSQLJSon(ls_sql);
                ldw_2.AddRange(ldw_3);
            }
            foreach (xdic pop_info in ldw_2)
            {
                // A daily-limit promotion counts the member's usage from today; other promotions
                // count from their start date.
                if (pop_info.GetString("type") == "每日限量")
                {
                    ldt_cur = System.DateTime.Today;
                }
                else
                {
                    ldt_cur = pop_info.GetDateTime("startdate");
                }
                // The range spans the single day starting at ldt_cur, grouped by code; nums is the
                // number of usage records and amount the quantity bought.
                ls_sql = string.Format(@"select code,count(*) as nums,sum(amount) as amount from vip_hmcx where card_id='{1}'
							and busdate>='{2}' and busdate<date_add('{2}',interval 1 day)
							and bill_type='会员限量促销' group by code", uf_sqlstr(pop_info.GetString("billid")), uf_sqlstr(Bill.vip), ldt_cur.ToString("yyyy-MM-dd"));
                ldw_3 = bah.GetSQLJSon(ls_sql);
                pop_info["nums"] = ldw_3.Sum(row => row.GetDecimal("nums"));
                pop_info["amount"] = ldw_3.Sum(row => row.GetDecimal("amount"));
                // Once the member has used the promotion maxamou_buy times, the whole promotion is
                // disabled.
                if (pop_info.GetDecimal("nums") >= pop_info.GetDecimal("maxamou_buy"))
                {
                    pop_info["state"] = "禁用";
                    continue;
                }
                List<xdic> rows = ldw_1.FindAll(row => row.GetString("billid") == pop_info.GetString("billid"));
                foreach (var row in rows)
                {
                    // acc_amou is the quantity already bought, amount_buy the quantity on this
                    // bill, and stock_amou the smaller of the remaining allowance and amount_buy;
                    // e.g. a limit of 5 with 3 bought and 4 on the bill gives 2.
                    row["acc_amou"] = ldw_3.FindAll(row2 => row2.GetString("code") == row.GetString("code")).Sum(row2 => row2.GetDecimal("amount"));
                    row["amount_buy"] = ldw_0.FindAll(row2 => row2.GetString("code") == row.GetString("code")).Sum(row2 => row2.GetDecimal("amount"));
                    row["stock_amou"] = (row.GetDecimal("maxamou_buy") - row.GetDecimal("acc_amou")) >= row.GetDecimal("amount_buy") ? row.GetDecimal("amount_buy") : row.GetDecimal("maxamou_buy") - row.GetDecimal("acc_amou");
                    row["sum_sell"] = ldw_0.FindAll(row2 => row2.GetString("code") == row.GetString("code")).Sum(row2 => row2.GetDecimal("sum_sell"));
                    row["sale_price"] = row.GetDecimal("sum_sell") / row.GetDecimal("amount_buy");
                    if (row.GetDecimal("stock_amou") <= 0)
                        row["state"] = "禁用";
                
                }
                // Rows are ranked by saving, (sale_price - spec_price) * stock_amou, largest
                // first; e.g. price 10, special price 7 and stock 2 save 6.
                var arows = rows.FindAll(row => row.GetString("state") != "禁用" && row.GetDecimal("stock_amou") > 0).OrderByDescending(row => row.GetDecimal("sale_price") * row.GetDecimal("stock_amou") - row.GetDecimal("stock_amou") * row.GetDecimal("spec_price"));
                if (arows == null || arows.Count() <= 0)
                {
                    pop_info["state"] = "禁用";
                    continue;
                }
                ll_maxamou = pop_info.GetDecimal("maxamou_buy");
                ll_1 = ll_maxamou;
                // The header's maxamou_buy also caps how many ranked items are flagged ifchoosed,
                // one per item.
                foreach (var row in arows)
                {
                    if (ll_1 <= 0)
                        break;
                    row["ifchoosed"] = 1;
                    ll_1 -= 1;
                }
                pop_info["items"] = arows;
            }
            // Only headers that are still enabled count; if none remain, the member gets no
            // discount.
            ldw_3 = ldw_2.FindAll(row => row.GetString("state") != "禁用");
            if (ldw_3 == null || ldw_3.Count <= 0)
            {
                uf_errornowait("暂无商品优惠");
                return 0;
            }
            foreach (var row in ldw_3)
            {
                ll_maxamou = row.GetDecimal("maxamou_buy");
                // A promotion with more item rows than its maxamou_buy is rejected outright rather
                // than trimmed.
                ll_1 = ldw_1.FindAll(row2 => row2.GetString("billid") == row.GetString("billid")).Count();
                if (ll_1 > ll_maxamou)
                {
                    uf_errornowait("选择的商品超过允许品项!");
                    return 0;
                }
            }
            ll_line_no = Bill.lastrow;
            // Reprices each item row against the bill's single-item sale lines of its code, in
            // bill order, until its stock_amou is used up.
            foreach (var row in ldw_1)
            {
                ll_1 = row.GetDecimal("stock_amou");
                ldw_3 = ldw_0.FindAll(row2 => row2.GetString("code") == row.GetString("code") && row2.GetString("type") == "单品销售");
                xdic ldw = null;
                foreach (xdic item in ldw_3)
                {
                    if (ll_1 <= 0)
                    {
                        break;
                    }
                    // A line that fits wholly within the remaining quantity is priced entirely at
                    // spec_price and marked selltype 22.
                    if (ll_1 >= item.GetDecimal("amount"))
                    {
                        item["sum_sell"] = item.GetDecimal("amount") * row.GetDecimal("spec_price");
                        item["sell_price"] = row["spec_price"];
                        item["selltype"] = 22;
                        ll_1 -= item.GetDecimal("amount");
                        continue;
                    }
                    // Otherwise the line is split. The clone keeps the excess at the original unit
                    // price on a new line number, and the original keeps ll_1 units at spec_price;
                    // e.g. 5 units for 50 with ll_1 3 and spec_price 8 give a clone of 2 units for
                    // 20 and an original of 3 units for 24.
                    ll_line_no++;
                    ldw = ForestJson.Clone(item);
                    ldw["sum_sell"] = ldw.GetDecimal("sum_sell") / ldw.GetDecimal("amount") * (ldw.GetDecimal("amount") - ll_1);
                    ldw["amount"] = ldw.GetDecimal("amount") - ll_1;
                    ldw["sell_price"] = Math.Round(ldw.GetDecimal("sum_sell") / ldw.GetDecimal("amount"),2);
                    ldw["line_no"] = ll_line_no;
                    item["amount"] = ll_1;
                    item["sum_sell"] = ll_1 * row.GetDecimal("spec_price");
                    item["sell_price"] = row.GetDecimal("spec_price");
                    item["selltype"] = 22;
                    // A clone worth less than 0.01 is folded back into the original line's
                    // quantity instead of becoming a new line.
                    if (ldw.GetDecimal("sum_sell") < 0.01M)
                    {
                        item["amount"] = item.GetDecimal("amount") + ldw.GetDecimal("amount");
                        ldw = null;
                    }
                    // Zeroing ll_1 ends the loop, so each item row splits at most one line.
                    ll_1 = 0;
                }
                if (ldw != null)
                {
                    ldw_0.Add(ldw);
                    ldw = null;
                }
            }
            // Every line of the bill is deleted and rewritten from ldw_0, including the repriced
            // and split lines, in one transaction.
            ls_sql = string.Format("delete from salesitems where id={0};",Bill.id);
            sb.AppendLine(ls_sql);
            ls_sql = ForestJson.to_sql(ldw_0, "salesitems", "", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,specflag,qflag,barcode,uncode,seller,pay_info,disc_info");
            sb.AppendLine(ls_sql);
            sqlca.ExecuteTransaction(sb.ToString());
            uf_errornowait("已执行特价购优惠!");
            uf_reload_billinfo(Bill.id, null, true);
            return 1;
        }

        // 会员提货
        public int ue_key_hyth()
        {
            // Writes the lines returned by uf_hyth to salesitems with to_sql in replace mode and
            // then refreshes the bill; returns 0 when uf_hyth gives null or no lines.
            string ls_sql = string.Empty;
            // 查询提货数据
            List<xdic> ldw_0 = uf_hyth();
            if (ldw_0 == null || ldw_0.Count <= 0)
                return 0;
            ls_sql = ForestJson.to_sql(ldw_0, "salesitems", "replace", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,specflag,qflag,barcode,uncode,seller,pay_info,disc_info");
            sqlca.ExecuteTransaction(ls_sql);
            uf_errornowait("已进行提货出库!");
            uf_reload_billinfo(Bill.id, null, true);
            return 1;
        }
        public List<xdic> uf_hyth()
        {
            // Marks bill lines as member pickup (selltype 34) within each allowance and returns
            // those lines and any excess lines split off them. It returns null when there is no bill or member, or when the
            // server cannot be reached.
            using var signal1 = new AutoResetEvent(false);
            string ls_sql = string.Empty;
            List<xdic> ldw_0 = null;
            List<xdic> ldw_1 = null;
            List<xdic> ldw_3 = new List<xdic>();
            BaseConnection zg = null;
            string ls_code = string.Empty;
            string ls_type = string.Empty;
            System.DateTime ldt_b;
            System.DateTime ldt_e;
            // 可提数
            decimal ll_1;
            // 已提数
            decimal ll_2;
            // 未提数
            decimal ll_3;
            // 当前行号
            int ll_line_no = 0;
            xdic ldw_0a = null;
            List<xdic> ldw_2;
            if (Bill.id <= 0)
                return null;
            if (Bill.vip == string.Empty)
                return null;
            // Lines are read in line_no order, so each allowance is applied to the earlier lines
            // first.
            ls_sql = string.Format(@"select 
					salesitems.*,
					commodity.name,
					commodity.spec,
					commodity.unit,
					salesitems.sum_sell as sum_price1
				from salesitems inner join commodity on commodity.code=salesitems.code
				where salesitems.id={0} 
					and salesitems.type not in ('作废','删除') 
					order by salesitems.line_no", Bill.id);
            ldw_0 = sqlca.GetSQLJSon(ls_sql);
            // Pickup settings valid today for codes on the bill; remark must equal the member's
            // card face or the literal '%' string, which is compared as a plain value because the
            // test is in, not like.
            ls_sql = string.Format(@"select * from pop_info where enddate>=date_format(now(),'%Y-%m-%d') 
				and startdate<=date_format(now(),'%Y-%m-%d') and bill_type='会员提货设置' 
				and ((vip_type like '%{1}%' and '{1}'<>'') or vip_type='') 
				and remark in ('{2}','%')
				and code in (select code from salesitems where id={0});", Bill.id, uf_sqlstr(Bill.vip_type), uf_sqlstr(Bill.card_face));
            ldw_1 = sqlca.GetSQLJSon(ls_sql);

            // Connecting on a background thread bounds the POS wait through signal1; if the
            // connection throws, zg stays null.
            new Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                try
                {
                    zg = uf_server_connect("ServerConfig");
                }
                catch
                {

                } finally
                {
                    try
                    {
                        // Set is guarded because the caller may already have closed the event
                        // after timing out.
                        signal1?.Set();
                    } catch { }
                }
            }).Start();
            
            // After 2000 ms without the signal the pickup is abandoned and null is returned, with
            // no message set.
            if (!signal1.WaitOne(2000))
            {
                signal1?.Close();
                return null;
            }
            
            signal1?.Close();
            if (zg == null)
                return null;
            if (!zg.IsConnected)
            {
                this.Errmsg = "服务器连接失败!";
                return null;
            }

            // Usage history is fetched once per setting type, because each type has its own
            // counting window.
            var arows = ldw_1.GroupBy(row => new Tuple<string>(row.GetString("type")));
            foreach (var row in arows)
            {
                ls_type = row.Key.Item1;
                // The window defaults to the current calendar month. Two-month pickup runs from
                // the first of this month to the end of next month, daily pickup covers today, and
                // two-day pickup covers yesterday and today.
                ldt_b = new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1);
                switch (ls_type)
                {
                    case "两月提货":
                        ldt_e = ldt_b.AddMonths(2).AddDays(-1);
                        break;
                    case "每日提货":
                        ldt_b = System.DateTime.Today;
                        ldt_e = System.DateTime.Today;
                        break;
                    case "两日提货":
                        ldt_b = System.DateTime.Today.AddDays(-1);
                        ldt_e = System.DateTime.Today;
                        break;
                    default:
                        ldt_e = ldt_b.AddMonths(1).AddDays(-1);
                        break;
                }

                ls_code = "'" + string.Join("','", ldw_1.FindAll(row2 => row2.GetString("type") == ls_type).Select(row2 => uf_sqlstr(row2.GetString("code")))) + "'";
                // The end bound adds one day so that the whole of ldt_e's day is included.
                ls_sql = string.Format(@"select code,sum(amount) as amount from vip_hmcx 
					where card_face='{0}' and busdate>='{1}' and busdate<date_add('{2}',interval 1 day)
						and bill_type='会员提货设置'
						and code in ({3}) group by code;", uf_sqlstr(Bill.card_face), ldt_b.ToString("yyyy-MM-dd"), ldt_e.ToString("yyyy-MM-dd"), ls_code);
                ldw_2 = zg.GetSQLJSon(ls_sql);
                if (ldw_2 != null && ldw_2.Count > 0)
                    ldw_3.AddRange(ldw_2);
            }

            ll_line_no = Bill.lastrow;
            foreach (xdic hmcx in ldw_1)
            {
                // ll_1 is the allowance; a setting with no positive allowance is skipped, and so
                // is one already used up (ll_2 >= ll_1).
                ll_1 = hmcx.GetDecimal("maxamou_buy");
                if (ll_1 <= 0)
                    continue;
                // 已提
                ll_2 = ldw_3.FindAll(row => row.GetString("code") == hmcx.GetString("code")).Sum(row => row.GetDecimal("amount"));
                if (ll_2 >= ll_1)
                {
                    continue;
                }
                List<xdic> rows = ldw_0.FindAll(row => row.GetString("code") == hmcx.GetString("code"));
                ll_3 = ll_1 - ll_2;
                foreach (var row in rows)
                {
                    if (ll_3 <= 0)
                        break;
                    // 已提
                    if (row.GetInt32("selltype") == 34)
                    {
                        // Lines already marked 34 by an earlier pickup still consume the remaining
                        // allowance.
                        ll_3 -= row.GetDecimal("amount");
                        continue;
                    }
                    if (ll_3 >= row.GetDecimal("amount"))
                    {
                        // The pre-pickup total is kept in sum_price and the line is priced at
                        // spec_price.
                        row["sum_price"] = row["sum_sell"];
                        row["sum_sell"] = row.GetDecimal("amount") * hmcx.GetDecimal("spec_price");
                        row["sell_price"] = hmcx["spec_price"];
                        row["selltype"] = 34;
                        ll_3 -= row.GetDecimal("amount");
                        continue;
                    }
                    // Partial line: with 2 remaining, a 5-unit line costing 50 and spec_price 6
                    // give a clone of 3 units for 30 on a new line, while the original keeps 2
                    // units with sum_price 20, sum_sell 12 and sell_price 6.
                    ll_line_no += 1;
                    ldw_0a = ForestJson.Clone(row);
                    ldw_0a["sum_sell"] = ldw_0a.GetDecimal("sum_sell") / ldw_0a.GetDecimal("amount") * (ldw_0a.GetDecimal("amount") - ll_3);
                    ldw_0a["amount"] = ldw_0a.GetDecimal("amount") - ll_3;
                    ldw_0a["sell_price"] = Math.Round(ldw_0a.GetDecimal("sum_sell") / ldw_0a.GetDecimal("amount"), 2);
                    ldw_0a["sum_price"] = ldw_0a["sum_sell"];
                    ldw_0a["line_no"] = ll_line_no;

                    row["sum_price"] = row.GetDecimal("sum_sell") / row.GetDecimal("amount") * ll_3;
                    row["amount"] = ll_3;
                    row["sum_sell"] = ll_3 * hmcx.GetDecimal("spec_price");
                    row["sell_price"] = hmcx["spec_price"];
                    row["selltype"] = 34;
                    row["stock_amou"] = ll_3;
                    ll_3 = 0;
                }
                // The clone is appended after each setting; zeroing ll_3 means at most one split
                // per setting.
                if (ldw_0a != null)
                {
                    ldw_0.Add(ldw_0a);
                    ldw_0a = null;
                }
            }
            // Only pickup lines and newly split lines are returned, so untouched lines are not
            // rewritten.
            var aitems = ldw_0.FindAll(row => row.GetInt32("selltype") == 34 || row.GetInt32("line_no") > Bill.lastrow);
            return aitems;
        }


#region 用户自定义函数编写区域 

        // 按键单品折扣
        public int ue_key_itemdiscount()
        {
            // Applies the rate typed in iCommand to the bill's last line.
            return uf_itemdiscount(Bill.id, Bill.lastrow);
        }
        /// <summary>
        /// Reprices line __lastrow of bill __id at the percentage in iCommand, from 10 to 100,
        /// where 100 leaves the price unchanged; returns 1 on success and otherwise 0 after showing
        /// Errmsg.
        /// </summary>
        public int uf_itemdiscount(long __id,int __lastrow)
        {
            string ls_sql = string.Empty;
            System.Data.IDataReader ldw_0 = null;
            decimal ld_orgmny = 0.00M;
            // The 10000 default makes a missing line fail the agio range check below.
            decimal ld_agio = 10000.00M;
            decimal ld_0 = 0.00M;
            decimal ld_disc = 0.00M;
            decimal ld_discmny = 10000.00M;
            string ls_discinfo = string.Empty;
            string ls_code = string.Empty;

            if (__id <= 0)
                return 0;
            if (__lastrow < 1)
                return 0;
            if (iCommand == string.Empty)
                return 0;
            if (!base_function.IsNumber(iCommand))
                return 0;

            ld_discmny = decimal.Parse(iCommand);
            if (ld_discmny > 100.00M || ld_discmny < 10.00M)
            {
                this.Errmsg = "商品折扣率错误!";
                goto ret_b;
            }
            ls_sql = string.Format("select sum_sell,agio,discount,ifnull(disc_info,''),code from salesitems where id={0} and line_no={1}", __id, __lastrow);
            ldw_0 = sqlca.GetTableReader(ls_sql);
            if (ldw_0.Read())
            {
                ld_orgmny = (decimal)(ldw_0.IsDBNull(0) ? 0.00M : ldw_0.GetDecimal(0));
                ld_agio = (decimal)(ldw_0.IsDBNull(1) ? 10000.00M : ldw_0.GetDecimal(1));
                ld_disc = (decimal)(ldw_0.IsDBNull(2) ? 0.00M : ldw_0.GetDecimal(2));
                ls_discinfo = (string)(ldw_0.IsDBNull(3) ? string.Empty : ldw_0.GetString(3));
                ls_code = (string)(ldw_0.IsDBNull(4) ? string.Empty : ldw_0.GetString(4));
                ld_0 = ld_orgmny;
            }
            ldw_0.Close();
            // A line that already carries a rebate, meaning both a discount and disc_info, cannot
            // also be discounted.
            if (ld_disc >= 0.1M && ls_discinfo != string.Empty)
            {
                this.Errmsg = "商品已做过折让,不允许做折扣!";
                goto ret_b;
            }

            // An agio of 0 is read as no discount, i.e. 100 percent.
            if (ld_agio == 0)
                ld_agio = 100;
            if (ld_agio > 100 || ld_agio <= 0)
            {
                this.Errmsg = "商品当前折扣率异常!";
                goto ret_b;
            }
            // Works back to the undiscounted amount and then applies the new rate, so rates
            // replace each other rather than stack: 45 at agio 90 is 50, which becomes 40.0 at
            // rate 80. The final rounding to one decimal uses Math.Round's default
            // round-half-to-even rule.
            ld_disc = Math.Round(ld_orgmny / (ld_agio * 0.01M), 2);
            ld_orgmny = Math.Round(ld_disc * ld_discmny * 0.01M, 1);
            // Looks for a self-discount promotion active now, by date and by HH:mm time; its agio
            // is the lowest rate allowed.
            ls_sql = string.Format(@"select agio * 1.000 as agio from pop_info where pop_info.code='{0}' 
					and pop_info.bill_type='商品自主打折促销'
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
					and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.starttime<=date_format(now(),'%H:%i')
					and pop_info.endtime>=date_format(now(),'%H:%i')", uf_sqlstr(ls_code));
            using (ldw_0 = sqlca.GetTableReader(ls_sql))
            {
                if (ldw_0.Read())
                {
                    ld_agio = (decimal)(ldw_0.IsDBNull(0) ? -1 : ldw_0.GetDecimal(0));
                    // A rate below the promotion's agio is refused in the fresh-produce
                    // self-discount process and needs the ue_key_itemdiscount permission
                    // elsewhere; with no promotion, that process refuses any rate.
                    if (ld_agio > ld_discmny)
                    {
                        if (CurrentProcessName == "生鲜自主打折")
                        {
                            this.Errmsg = "折扣率超出允许范围,不允许进行本项操作";
                            goto ret_b;
                        }
                        else
                        {
                            // A failed permission check returns 0 directly, without showing Errmsg
                            // through ret_b.
                            if (!uf_checkpur("ue_key_itemdiscount")) return 0;
                        }
                    }
                }
                else
                {
                    if (CurrentProcessName == "生鲜自主打折")
                    {
                        this.Errmsg = "当前商品不允许进行本项操作";
                        goto ret_b;
                    }
                    else
                    {
                        if (!uf_checkpur("ue_key_itemdiscount")) return 0;
                    }
                }
            }

            // selltype 32 marks a percentage-discounted line, and agio stores the new rate.
            ls_sql = string.Format(@"update salesitems set sum_sell={2},sell_price=round({2}/amount,2),agio={3},selltype=32 where id={0} and line_no={1}",
                __id, __lastrow, ld_orgmny.ToString("0.00"), ld_discmny.ToString("0.00"));
            try
            {
                sqlca.ExecuteTransaction(ls_sql);
                // Bill totals drop by the old amount minus the new one, e.g. 45 - 40 = 5.
                Bill.total = Bill.total - (ld_0 - ld_orgmny);
                Bill.pay_total = Bill.pay_total - (ld_0 - ld_orgmny);
            }
            catch (Exception sqlex)
            {
                Errmsg = sqlex.Message;
                goto ret_b;
            }
            uf_reload_billinfo(__id, null, true);
            return 1;
        // Shared failure exit: closes the reader if it is still open and shows Errmsg through
        // uf_errorwait.
        ret_b :
            if (ldw_0 != null)
            {
                if (!ldw_0.IsClosed)
                {
                    ldw_0.Close();
                }
            }
            uf_errorwait(Errmsg);
            return 0;
            }

        // 按键单品折让
        public int ue_key_itemrebate()
        {
            // Takes the amount typed in iCommand off the bill's last line and records the running
            // rebate total in disc_info; returns 1 on success.
            string ls_sql = string.Empty;
            System.Data.IDataReader ldw_0 = null;
            decimal ld_orgmny = 0.00M;
            decimal ld_newmny = 0.00M;
            decimal ld_rebate = 0.00M;
            decimal ld_rebate2 = 10000.00M;
            decimal ld_disc = 0.00M;
            string ls_discinfo = string.Empty;
            xdic ldw_1 = null;
            decimal ld_discnew;

            if (Bill.id <= 0)
                return 0;
            if (Bill.lastrow < 1)
                return 0;
            if (iCommand == string.Empty)
                return 0;
            if (!base_function.IsNumber(iCommand))
                return 0;

            // Voided or deleted lines are not found, which leaves sum_sell at 0, so any
            // non-negative rebate fails the check below.
            ls_sql = string.Format("select sum_sell,agio,discount,ifnull(disc_info,'') as disc_info from salesitems where id={0} and line_no={1} and type not in ('作废','删除')", Bill.id.ToString(), Bill.lastrow);
            ldw_0 = sqlca.GetTableReader(ls_sql);
            if (ldw_0.Read())
            {
                ld_orgmny = ldw_0.IsDBNull(0) ? 0.00M : ldw_0.GetDecimal(0);
                ld_rebate2 = (decimal)(ldw_0.IsDBNull(1) ? 10000.00M : ldw_0.GetDecimal(1));
                ld_disc = ldw_0.IsDBNull(2) ? 0.00M : ldw_0.GetDecimal(2);
                ls_discinfo = (string)(ldw_0.IsDBNull(3) ? string.Empty : ldw_0.GetString(3));
                ld_newmny = ld_orgmny;
            }
            ldw_0.Close();

            ld_rebate = decimal.Parse(iCommand);
            ld_discnew = ld_rebate;
            // The rebate must be below the line amount, so a line can't be reduced to zero or
            // less.
            if (ld_rebate >= ld_orgmny)
            {
                this.Errmsg = "商品折让金额错误!";
                goto ret_b;
            }
            // 之前做过折让
            if (ls_discinfo != string.Empty)
            {
                // disc_info is stored without braces and with # in place of double quotes; e.g.
                // #itemrebate#:2 becomes {"itemrebate":2}, and the new rebate is added to that
                // stored total.
                ls_discinfo = ("{" + ls_discinfo + "}").Replace("#", "\"");
                ldw_1 = g.xjson.to_object(ls_discinfo) as xdic;
                ld_discnew = ld_rebate + ldw_1.GetDecimal("itemrebate");
            }
            // E.g. sum_sell 20, rebate 3, an earlier discount of 2 and itemrebate 2 give sum_sell
            // 17.0, discount 5 and disc_info #itemrebate#:5.
            ld_orgmny = Math.Round(ld_orgmny - ld_rebate, 1);
            ld_rebate = ld_disc + ld_rebate;
            ls_discinfo = string.Format("#itemrebate#:{0}", ld_discnew);

            // selltype 33 marks a rebated line, and sell_price is recomputed from the new total.
            ls_sql = string.Format("update salesitems set sum_sell={2},discount={3},disc_info='{4}',selltype=33,sell_price = round({2} / amount,2) where id={0} and line_no={1}",
                Bill.id.ToString(), Bill.lastrow, ld_orgmny.ToString("0.00"), ld_rebate.ToString("0.00"), ls_discinfo);
            sqlca.ExecuteTransaction(ls_sql);
            uf_reload_billinfo(Bill.id, null, true);
            return 1;
        ret_b:
            if (ldw_0 != null)
            {
                if (!ldw_0.IsClosed)
                {
                    ldw_0.Close();
                }
            }
            uf_errorwait(Errmsg);
            return 0;
        }

        // 按键退出
        public async Task<int> ue_key_logout()
        {
            // The logout key returns 1 and does nothing else.
            return 1;
        }

#endregion
    }
}
