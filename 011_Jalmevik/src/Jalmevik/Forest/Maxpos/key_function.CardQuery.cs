/*
 * Works out coupon awards for a sales receipt, looks up stored-value cards and records a
 * hand-entered prepaid-card payment. uf_cardfq returns null if the receipt already has a given
 * tender row, and hands off to uf_wkqfq when a dated order-level rule exists for the organ.
 * Otherwise it merges item-level and category-level rule matches, groups them by rule terms and
 * emits one award row per group that reaches its threshold. GetCardMoney reads a card from a
 * dialog, fetches its balances from the server on a background thread while caching them in local
 * tables, runs checks and then shows a money dialog. Exits after the connection opens share one
 * quit label.
 */
using Jalmevik.Ava;
using SSPOS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Path = System.IO.Path;
using File = System.IO.File;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using g;
using System.Text;

#nullable disable
namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Returns null when the receipt already has the tender row, uf_wkqfq's result when an
        /// order rule applies, and otherwise a list that may be empty. Each row carries billid,
        /// ttype, stype, the threshold in sum_sell, money_pre, max_amou, total, send_amou and
        /// send_money.
        /// </summary>
        public List<g.xdic> uf_cardfq(IForestConnection hc, g.xdic js)
        {
            List<string> usedLines;
            string ls_sql = string.Empty;
            // The receipt is escaped and quoted once here; the format strings below insert {0}
            // without quotes of their own.
            string ls_receipt = "'" + uf_sql_escape(js.GetString("receipt")) + "'";
            List<g.xdic> itemRules = null;
            decimal ld_total = 0.0M;
            decimal ld_send_amou = 0.0M;
            string ls_result = string.Empty;
            string ls_vip_type = uf_sql_escape(js.GetString("vip_type"));
            List<g.xdic> resultList = new List<g.xdic>();
            ls_sql = "select 1 from wkq_type where enddate>=date_format(now(),'%Y-%m-%d')";
            ls_result = hc.GetString(ls_sql);
            // A hit returns null, not an empty list, so callers must treat both as "no award".
            ls_sql = string.Format("select 1 from salestender where id={0} and payment='微卡券';", ls_receipt);
            if (hc.GetString(ls_sql) != string.Empty)
                return null;
            // Only the first matching rule (limit 1) is used, and when one exists no item or
            // category rules are evaluated.
            ls_sql = string.Format("select * from wkq_rule where startdate<=date_format(now(),'%Y-%m-%d') and enddate>=date_format(now(),'%Y-%m-%d') and bill_type='消费送券规则' and organ='{0}' limit 1", SYS.Organ);
            List<g.xdic> wkqRules = hc.GetSQLJSon(ls_sql);
            if (wkqRules != null && wkqRules.Count > 0)
                return this.uf_wkqfq(hc, wkqRules[0], js);
            // Matches receipt lines to rules keyed by commodity code; alias s1 is the rule header
            // (id = billid) that supplies the threshold, money_pre and max_amou. A max_amou of
            // zero or less becomes 9999, which acts as no cap. sum_price scales the line total by
            // agio, or by 1 when agio is zero or less; adding 0.0001 before rounding nudges an
            // exact half-cent upward. A rule with an empty vip_type applies to everyone, otherwise
            // it must contain the given vip_type. For one spfw value only lines with selltype
            // below 2 join.
            ls_sql = string.Format("select\r\n\tsalefq_info.billid as billid,\r\n\tsalefq_info.organ,\r\n\tsalefq_info.depart,\r\n\tsalefq_info.code as rCode,\r\n\ts1.STYPE,\r\n\ts1.TTYPE,\r\n\ts1.sum_sell,\r\n\ts1.money_pre,\r\n\t(case when s1.max_amou<=0 then 9999 else s1.max_amou end) as max_amou,\r\n\tsalefq_info.startdate,\r\n\tsalefq_info.starttime,\r\n\tsalefq_info.enddate,\r\n\tsalefq_info.endtime,\r\n\tsalefq_info.parm,\r\n\tsalefq_info.spfw,\r\n\tcommodity.code,\r\n\tcommodity.name,\r\n\tcommodity.spec,\r\n\tcommodity.unit,\r\n\tsalesitems.amount,\r\n\tround(salesitems.sum_sell * {2} + 0.0001,2) as sum_price,\r\n\tsalesitems.line_no,\r\n\tsalesitems.selltype,\r\n\t(case when salefq_info.spfw='正价商品' and salesitems.selltype>=2 then '禁用' else salefq_info.state end) as state\r\nfrom salesitems,commodity,salefq_info inner join salefq_info s1 on s1.id=salefq_info.billid\r\nwhere salefq_info.type='送券规则'\r\n\tand salefq_info.enddate>=date_format(now(),'%Y-%m-%d')\r\n\tand salefq_info.startdate<=date_format(now(),'%Y-%m-%d')\r\n\tand salefq_info.depart='商品'\r\n\tand salefq_info.billid<>''\r\n\tand salesitems.id={0}\r\n\tand salesitems.type not in ('作废','删除')\r\n\tand commodity.code=salesitems.code\r\n\tand salesitems.code=salefq_info.code\r\n\tand (salefq_info.vip_type='' or (salefq_info.vip_type like '%{1}%' and  '{1}'<>'') )\r\n\tand salesitems.selltype<(case when salefq_info.spfw='非特价商品' then 2 else 9999 end)\r\norder by \r\n\tsalesitems.line_no asc,s1.sum_sell desc;", ls_receipt, ls_vip_type, (js.GetDecimal("agio") > 0.0M ? js.GetDecimal("agio") : 1.00M));
            itemRules = hc.GetSQLJSon(ls_sql);
            // Same columns, but the rule code is matched as a prefix of commodity.sort. Longest
            // codes come first, so a line's most specific category rule appears first.
            ls_sql = string.Format("select\r\n\tsalefq_info.billid as billid,\r\n\tsalefq_info.organ,\r\n\tsalefq_info.depart,\r\n\tsalefq_info.code as rCode,\r\n\ts1.STYPE,\r\n\ts1.TTYPE,\r\n\ts1.sum_sell,\r\n\ts1.money_pre,\r\n\t(case when s1.max_amou<=0 then 9999 else s1.max_amou end) as max_amou,\r\n\tsalefq_info.startdate,\r\n\tsalefq_info.starttime,\r\n\tsalefq_info.enddate,\r\n\tsalefq_info.endtime,\r\n\tsalefq_info.parm,\r\n\tsalefq_info.spfw,\r\n\tcommodity.code,\r\n\tcommodity.name,\r\n\tcommodity.spec,\r\n\tcommodity.unit,\r\n\tsalesitems.amount,\r\n\tround(salesitems.sum_sell * {2} + 0.0001,2) as sum_price,\r\n\tsalesitems.line_no,\r\n\tsalesitems.selltype,\r\n\t(case when salefq_info.spfw='正价商品' and salesitems.selltype>=2 then '禁用' else salefq_info.state end) as state\r\nfrom salesitems,commodity,salefq_info inner join salefq_info s1 on s1.id=salefq_info.billid\r\nwhere salefq_info.type='送券规则'\r\n\tand salefq_info.enddate>=date_format(now(),'%Y-%m-%d')\r\n\tand salefq_info.startdate<=date_format(now(),'%Y-%m-%d')\r\n\tand salefq_info.depart='类别'\r\n\tand salefq_info.billid<>''\r\n\tand salesitems.id={0}\r\n\tand salesitems.type not in ('作废','删除')\r\n\tand commodity.code=salesitems.code\r\n\tand commodity.sort like concat(salefq_info.code,'%')\r\n\tand (salefq_info.vip_type='' or (salefq_info.vip_type like '%{1}%' and '{1}'<>'') )\r\n\tand salesitems.selltype<(case when salefq_info.spfw='非特价商品' then 2 else 9999 end)\r\norder by\r\n\tlength(salefq_info.code) desc,salesitems.line_no asc,s1.sum_sell desc;", ls_receipt, ls_vip_type, (js.GetDecimal("agio") > 0.0M ? js.GetDecimal("agio") : 1.00M));
            List<g.xdic> sortRules = hc.GetSQLJSon(ls_sql);
            foreach (var rs in sortRules)
            {
                // A category row is dropped when an item row already covers the same line with the
                // same threshold and money_pre, so item rules take precedence over equal category
                // rules.
                List<g.xdic> matched = itemRules.FindAll(row => row.GetString("line_no") == rs.GetString("line_no")
                && row.GetDecimal("sum_sell") == rs.GetDecimal("sum_sell") && row.GetDecimal("money_pre") == rs.GetDecimal("money_pre"));
                if (matched != null && matched.Count > 0) continue;
                itemRules.Add(rs);
            }
            // LINQ group-by keeps the order in which keys first appear: item rows by line_no, then
            // the appended category rows. That order decides which group claims a line first.
            var groups = from row in itemRules group row by new Tuple<string, string, decimal, decimal, decimal, string>(
                row.GetString("billid"), row.GetString("ttype"), row.GetDecimal("sum_sell"), row.GetDecimal("money_pre"), row.GetDecimal("max_amou"),
                row.GetString("stype"));
            List<g.xdic> usedRows = new List<g.xdic>();
            // Each receipt line can feed only one group; once a group qualifies, its lines are
            // excluded from every later group.
            usedLines = new List<string>();
            foreach (var group in groups)
            {
                // This filter ignores max_amou and stype, so groups that differ only in those
                // fields compete for the same rows, and the first one to qualify claims them.
                List<g.xdic> groupRows = itemRules.FindAll(row => row.GetString("billid") == group.Key.Item1 && row.GetString("ttype") == group.Key.Item2
                && row.GetDecimal("sum_sell") == group.Key.Item3 && row.GetDecimal("money_pre") == group.Key.Item4 && !usedLines.Contains(row.GetString("line_no")));
                // Only rows whose state equals the literal here add to the total. Rows given the
                // other state by the SQL CASE still sit in groupRows and are claimed below, but
                // they add nothing.
                ld_total = itemRules.Sum(row => (row.GetString("billid") == group.Key.Item1 && row.GetString("ttype") == group.Key.Item2
                    && row.GetDecimal("sum_sell") == group.Key.Item3 && row.GetDecimal("money_pre") == group.Key.Item4 && row.GetString("state") == "正常" && !usedLines.Contains(row.GetString("line_no"))) ? row.GetDecimal("sum_price") : 0.0M);
                // A group below its threshold leaves its lines free for later groups.
                if (ld_total < group.Key.Item3 || groupRows == null || groupRows.Count <= 0) continue;
                usedRows.AddRange(groupRows);
                usedLines.AddRange(groupRows.Select(row => row.GetString("line_no")));
                // Example: total 250 and threshold 100 give Truncate(2.5) = 2; a cap of 9999 keeps
                // 2, and money_pre 20 gives send_money 40.
                ld_send_amou = Math.Truncate(ld_total / group.Key.Item3);
                if (ld_send_amou > group.Key.Item5)
                    ld_send_amou = group.Key.Item5;
                g.xdic sendRow = new g.xdic();
                sendRow["billid"] = group.Key.Item1;
                sendRow["ttype"] = group.Key.Item2;
                sendRow["sum_sell"] = group.Key.Item3;
                sendRow["money_pre"] = group.Key.Item4;
                sendRow["max_amou"] = group.Key.Item5;
                sendRow["stype"] = group.Key.Item6;
                // sum_price and total hold the same qualifying amount.
                sendRow["sum_price"] = ld_total;
                sendRow["total"] = ld_total;
                sendRow["send_amou"] = ld_send_amou;
                sendRow["send_money"] = ld_send_amou * sendRow.GetDecimal("money_pre");
                // sum_sell1 echoes the caller's receipt amount, while sum_sell in this row is the
                // rule threshold.
                sendRow["sum_sell1"] = js.GetDecimal("sum_sell");
                resultList.Add(sendRow);
            }
            return resultList;
        }

        /// <summary>
        /// Awards by the receipt's summed sales against a wkq_rule row. Returns null when the sum
        /// is not numeric or the award comes to zero or less, otherwise a single-row list.
        /// </summary>
        public List<g.xdic> uf_wkqfq(IForestConnection hc, g.xdic rule, g.xdic js)
        {
            string ls_table = string.Empty;
            string ls_sql = string.Empty;
            string ls_where = string.Empty;
            string ls_value = string.Empty;
            decimal ld_total = 0.0M;
            decimal ld_send_amou = 0.0M;
            ls_table = js.GetString("tbname");
            // The table name comes from the caller and is quoted segment by segment through
            // uf_sql_table. The window runs from the given selldate and time to one day later.
            // Rows with a null or empty code are excluded.
            ls_sql = string.Format("select sum(sum_sell) from {0} where selldate>='{1}' and selldate<date_add('{1}',interval 1 day) and code is not null and code<>'' ", uf_sql_table(ls_table), js.GetDateTime("selldate").ToString("yyyy-MM-dd HH:mm:ss"));
            // Only the listed table names add a receipt filter; for any other table the sum covers
            // every row in the window.
            if ((ls_table == "salesitems") || (ls_table == "salesitems_bak"))
                ls_where = string.Format(" and id='{0}' ", uf_sql_escape(js.GetString("receipt")));
            if (ls_table == "sell_waste_day")
                ls_where = string.Format(" and posid='{0}' and receipt='{1}' ", uf_sql_escape(js.GetString("posid")), uf_sql_escape(js.GetString("receipt")));
            ls_sql += ls_where;
            ls_value = hc.GetString(ls_sql);
            // Anything GetString returns that base_function.IsNumber rejects, including no result
            // at all, ends with null.
            if (!base_function.IsNumber(ls_value))
                return null;
            ld_total = decimal.Parse(ls_value);
            // A send_amou of zero or less counts as 1 coupon per step. Example: total 350, rule
            // sum_sell 100, send_amou 2 gives Truncate(3.5) = 3, times 2 = 6.
            ld_send_amou = Math.Truncate(ld_total / rule.GetDecimal("sum_sell")) * (rule.GetDecimal("send_amou") <= 0.0M ? 1.0M : rule.GetDecimal("send_amou"));
            if (ld_send_amou <= 0.0M)
                return null;
            if (ld_send_amou > rule.GetDecimal("MAXAMOU_BUY"))
                ld_send_amou = rule.GetDecimal("MAXAMOU_BUY");
            // Unlike the uf_cardfq rows, sum_sell here holds the receipt total, ttype comes from
            // the rule's code, and there is no billid or stype.
            g.xdic sendRow = new g.xdic("ttype", rule.GetString("code"), "sum_sell", ld_total, "send_amou", ld_send_amou, "send_money", ld_send_amou * rule.GetDecimal("price"), "sum_sell1", js.GetDecimal("sum_sell"));
            return new List<g.xdic>() { sendRow };
        }


        /// <summary>
        /// Wraps each dot-separated part in backticks and doubles any backtick inside it, e.g.
        /// "db.sales" becomes `db`.`sales`. Null is treated as empty.
        /// </summary>
        private static string uf_sql_table(string name)
        {
            return string.Join(".", (name ?? string.Empty).Split('.').Select(part => "`" + part.Replace("`", "``") + "`"));
        }

        /// <summary>
        /// When Bill.ReturnGoods is -1, asks for an amount and records it directly as a payment
        /// against the member card; otherwise defers to uf_cardpre_pay. Returns 1 on success and 0
        /// on any stop.
        /// </summary>
        public async Task<int> ue_key_cardpre_pay()
        {
            string ls_temp = string.Empty;
            int li_rc = 0;
            g.xdic rs = new g.xdic();
            if (Bill.ReturnGoods == -1)
            {
                // This path needs a member card on the bill, because Bill.vip is passed to
                // uf_payment as the card.
                if (Bill.vip == string.Empty)
                {
                    uf_errorwait("未录入会员卡,不允许进行本项操作!");
                    return 0;
                }
                rs["tips"] = "输入商品编号/条码";
                var page1 = new w_invoice(rs);
                // Cancelling the dialog (null) and submitting empty text both end the operation
                // with 0.
                var rs1 = await iw_parent.ShowDialog(page1);
                if (rs1 != null)
                {
                    ls_temp = rs1.GetString("txtInfo");
                    if (ls_temp == string.Empty)
                        return 0;
                }
                else
                    return 0;
                // Typed text that is not a number ends the operation.
                if (!decimal.TryParse(ls_temp, out decimal ld_card_pay))
                    return 0;
                // Only a return value of 1 counts as success; the payment is written with the
                // member card, card face and organ.
                li_rc = uf_payment("提货卡", ld_card_pay, Bill.vip, "05", Bill.card_face, SYS.Organ, "待结帐", -1, 0.0M, 0.0M);
                if (li_rc != 1)
                    return 0;
                return 1;
            }
            return await uf_cardpre_pay();
        }

        public int ue_key_cardquery()
        {
            if (GetCardMoney() != null)
            {
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Returns the money dialog's result with sourceid added, or null on cancel or any failed
        /// check. When js already carries a card_id, the card dialog and the local lookup are
        /// skipped.
        /// </summary>
        public async Task<g.xdic> GetCardMoney(BaseConnection hc = null, g.xdic js = null, string as_card_type = "储值卡", string as_nature = "", string as_func = "")
        {
            string ls_payment = string.Empty;
            bool lb_disconnect = false;
            string ls_cardid = string.Empty;
            string ls_sourceid = string.Empty;
            string ls_card_face = string.Empty;
            string ls_lrc = string.Empty;
            bool isHandInput = true;
            string ls_str = string.Empty;
            string ls_result = string.Empty;
            string ls_sql = string.Empty;
            string ls_value = string.Empty;
            string ls_organ = string.Empty;
            string ls_func = string.Empty;
            string ls_where = string.Empty;
            string ls_sourceid1 = string.Empty;
            g.xdic dic = null;
            g.xdic jr = new g.xdic();
            StringBuilder sb = new StringBuilder();
            if (js != null)
            {
                ls_cardid = ForestJson.GetItem(js, "card_id");
                if (ls_cardid != string.Empty)
                    goto checkout;
            }
            else
            {
                js = new g.xdic();
                ls_func = ForestJson.GetItem(js, "func");
                js["PayType"] = as_card_type;
            }
            // Default nature list. The next two lines wrap the list in quotes and collapse the
            // doubled quotes: "'00','01'" becomes "''00','01''" and then "'00','01'"; a bare "05"
            // becomes "'05'".
            if (as_nature == string.Empty)
                as_nature = "'00','01','02','08','09'";
            as_nature = "'" + as_nature + "'";
            as_nature = as_nature.Replace("''", "'");
            js["nature"] = as_nature;
            if (ForestJson.GetItem(js, "PayType") == string.Empty && as_card_type != string.Empty) js["PayType"] = as_card_type;
            var w_input = new w_cardinput(new g.xdic());
            g.xdic rs1 = await iw_parent?.ShowDialog(w_input, 700, 480);
            if (rs1 == null)
                return null;
            w_input.Tag = rs1.GetString("txtInfo");
            // For payments, typed-in card numbers are refused unless either setup flag is YES.
            if (as_func == "pay" && w_input.isHandInput && SYS.posetup["VIP_HANDINPUT"].ToUpper() != "YES" && SYS.posetup["debitcash_handinput"].ToUpper() != "YES")
            {
                uf_errorwait("储值卡不允许手工输入!");
                return null;
            }
            // Separators, question marks, quotes and backslashes, including the full-width forms,
            // are removed. The text is placed into SQL by string.Format below, so leftover quotes
            // would break the statement.
            ls_sourceid = ((string)w_input.Tag).Replace(";", "").Replace("?", "").Replace("'", "").Replace("\\", "");
            ls_sourceid = ls_sourceid.Replace("；", "").Replace("？", "");
            ls_cardid = ls_sourceid;
            ls_sourceid1 = ls_sourceid;
            uf_operator_log("提货卡刷卡:" + ls_sourceid, "");
            js["sourceid"] = ls_sourceid;
            js["money_info"] = ls_sourceid;
            // The first branch finds cards by face or id that have no registered customer. The
            // second finds cards through a customer's phone numbers or ID card. sort puts an exact
            // card_id match first (-99999), then ordinary cards, then SV cards.
            ls_where = "\r\nselect\r\n\tvip_cards.card_id as card_id,\r\n\tvip_cards.card_face,\r\n\tvip_cards.card_face as code,\r\n\t'' as name,\r\n\t'' as id_card,\r\n\t'' as homephone,\r\n\t'' as mobile,\r\n\t'' as smallmobile,\r\n\tvip_cards.integral_all as integral_all,\r\n\t(case when vip_cards.card_id='{0}' then -99999 when vip_cards.vip_type='SV' then 1 else 0 end) as sort,\r\n\tvip_cards.state,\r\n\tvip_cards.vip_type,\r\n\t(case when vip_cards.VALITIME is not null or vip_cards.agent_type='WX' then 'YES' else 'NO' end) as valistate,\r\n\tvip_cards.card_type,\r\n\tvip_cards.card_money,\r\n\tnull as birthday\r\nfrom vip_cards \r\n where  \r\n\t(vip_cards.card_face='{0}' or vip_cards.card_id='{0}') \r\n\tand (vip_cards.customer_id is null or vip_cards.customer_id = '' or vip_cards.customer_id='不记名' or vip_cards.customer_id='未记名'\r\n\t\tor vip_cards.customer_id not in (select id from vip_customers))\r\n\tand vip_cards.card_id<>vip_cards.customer_id   \r\n\tand vip_cards.state='正常' \r\n\tand (vip_cards.vip_type<>'SV' or vip_cards.card_id=vip_cards.book_id)\r\nunion all\r\nselect\r\n\tvip_cards.card_id as card_id,\r\n\tvip_cards.card_face,\r\n\tvip_cards.card_face as code,\r\n\tifnull(vip_customers.name,'') as name,\r\n\tvip_customers.id_card as id_card,\r\n\tvip_customers.homephone as homephone,\r\n\tvip_customers.mobile as mobile,\r\n\t'' as smallmobile,\r\n\tvip_cards.integral_all as integral_all,\r\n\t (case when vip_cards.vip_type='SV' then 1 else 0 end) as sort,\r\n\tvip_cards.state,\r\n\tvip_cards.vip_type,\r\n\t(case when vip_cards.VALITIME is not null or vip_cards.agent_type='WX' then 'YES' else 'NO' end) as valistate,\r\n\tvip_cards.card_type,\r\n\tvip_cards.card_money,\r\n\tvip_customers.birthday\r\nfrom vip_cards,vip_customers \r\n where  \r\n\t(vip_customers.mobile='{0}' or vip_customers.homephone='{0}' or vip_customers.workphone='{0}' or vip_customers.id_card = '{0}') \r\n\tand vip_cards.customer_id = vip_customers.id\r\n\tand vip_cards.card_id<>vip_cards.customer_id   \r\n\tand  vip_cards.state='正常' \r\n\tand (vip_cards.vip_type<>'SV' or vip_cards.card_id=vip_cards.book_id)\r\norder by sort asc";
            isHandInput = w_input.isHandInput;
            ls_lrc = w_input.LRC;
            // Only typed input goes through the local lookup. With no matches, the typed text
            // itself stays the card id; with matches, the user must pick one or the method returns
            // null.
            if (isHandInput)
            {
                decimal ld_cur_pay = js.GetDecimal("cur_pay");
                ls_sql = string.Format(ls_where, ls_cardid);
                List<g.xdic> list = sqlca.GetSQLJSon(ls_sql);
                if (list != null && list.Count > 0)
                {
                    var w_choose = new w_customer_choose(list);
                    rs1 = await iw_parent?.ShowDialog(w_choose);
                    if (rs1 == null)
                        return null;
                    ls_cardid = rs1.GetString("card_id");
                }
            }
            if (ls_cardid == string.Empty && ls_sourceid == string.Empty)
            {
                uf_errornowait("未能正确读卡!");
                return null;
            }
            js["card_id"] = ls_cardid;
            js["LRC"] = ls_lrc;
            js["isHandInput"] = isHandInput ? "YES" : "NO";
        // When this label is reached straight from a caller-supplied card_id, ls_sourceid and
        // ls_lrc are still empty and isHandInput is still true; the checks below use those values.
        checkout:
            try
            {
                // Opens a server connection only when none was passed; lb_disconnect makes sure
                // quit closes just that one.
                if (hc == null)
                {
                    hc = uf_server_connect("ServerConfig");
                    lb_disconnect = true;
                }
                ls_payment = "储值卡";
            }
            catch (Exception e)
            {
                uf_errorwait(e.Message);
                goto quit;
            }
            if (ls_func != "卡校验")
            {
                js["ReturnType"] = "json";
                ls_str = xjson.to_string(js);
                // The server call runs on a background thread, and this method waits on signal.
                // The finally block sets signal even after an exception, so a failed call wakes
                // the wait at once and is then caught by the hc.IsCompleted check.
                AutoResetEvent signal = new AutoResetEvent(false);
                new Thread(() => {
                    Thread.CurrentThread.IsBackground = true;
                    try
                    {
                        ls_result = hc.GetCardMoney(ls_str);
                        jr = xjson.to_object(ls_result) as g.xdic;
                        // The server reply becomes a replace statement for vip_cards. Both
                        // vip_bags and vip_hyfl are written into vip_bags, each inside its own
                        // try, so a bad bag list is logged without losing the card row.
                        ls_str = ForestJson.to_sql(jr, "vip_cards", "replace", "book_id,card_id,card_face,customer_id,card_type,agent_type,vip_type,password"
                            + ",startdate,enddate,stopdate,operator,state,recdate,integral,integral_all,card_money,organ,remark,valitime,lrc,manager");
                        sb.AppendLine(ls_str);
                        if (jr.ContainsKey("vip_bags"))
                        {
                            try
                            {
                                ls_str = ForestJson.to_sql(jr["vip_bags"], "vip_bags", "replace", "book_id,nature,nature_name,unit,state,card_money,acceptid,startdate,losedate,organ,crypt,remark,moditime", "nd", ";", 0);
                                sb.AppendLine(ls_str);
                            }
                            catch (Exception e)
                            {
                                xerr.save_exception(e);
                            }
                        }
                        if (jr.ContainsKey("vip_hyfl"))
                        {
                            try
                            {
                                ls_str = ForestJson.to_sql(jr["vip_hyfl"], "vip_bags", "replace", "book_id,nature,nature_name,unit,state,card_money,acceptid,startdate,losedate,organ,crypt,remark,moditime", "nd", ";", 0);
                                sb.AppendLine(ls_str);
                            }
                            catch (Exception e)
                            {
                                xerr.save_exception(e);
                            }
                        }
                        // The batch runs in one transaction on a cloned local connection, only
                        // when there is real content beyond a trivially short string.
                        if (sb.Length > 10)
                        {
                            using (var conn = sqlca.Clone() as SQLDbConnection)
                            {
                                conn.Open(); conn.ExecuteTransaction(sb.ToString());
                            }
                        }
                    }
                    catch (Exception)
                    { }
                    finally { if (signal != null) { try { signal.Set(); } catch { } } }
                }).Start();
                // The wait is 10000 ms for one corpid value and 6000 ms otherwise. On timeout the
                // signal is closed and set to null, so a late Set from the thread is either
                // skipped or swallowed.
                if (!signal.WaitOne(SYS.corpid == "501689" ? 10000 : 6000))
                {
                    signal?.Close(); signal = null;
                    try
                    {
                        uf_errornowait("读取卡信息失败!");
                        goto quit;
                    }
                    catch (Exception e)
                    {
                        xerr.save_exception(e);
                        throw;
                    }
                }
                else
                {
                    signal?.Close(); signal = null;
                    // The thread finished, but the server reply still counts only when
                    // hc.IsCompleted is 1.
                    if (hc.IsCompleted != 1)
                    {
                        uf_errorwait(hc.ErrorMessage);
                        goto quit;
                    }
                }
                // Server fields overwrite what js held before, including LRC and card_face, which
                // the checks below compare against the dialog values.
                foreach (KeyValuePair<string, object> v in jr)
                {
                    js[v.Key] = v.Value;
                }
                // When absent, vip_hyfl is built from the vip_bags entries whose nature is "05",
                // as a lazily evaluated sequence.
                if (!js.ContainsKey("vip_hyfl"))
                    js["vip_hyfl"] = (jr["vip_bags"] as object[])?.Where(row => (row as g.xdic).GetString("nature") == "05");
                if (js.GetString("cardface_pay") == "NO" && js.GetString("card_face") == ls_sourceid)
                {
                    uf_errorwait("此卡状态异常,不允许进行消费!");
                    goto quit;
                }
                // cur_pre is rounded to one decimal, capped by card_pre, and truncated to tenths;
                // cur_pay drops by the same amount. Example: card_pre 3.47 and cur_pre 5 give
                // cur_pre 3.4. Example: card_pre 10 and cur_pre 4.56 give 4.6.
                decimal ld_card_pre = js.GetDecimal("card_pre");
                decimal ld_cur_pre = Math.Round(js.GetDecimal("cur_pre"), 1);
                if (ld_card_pre <= 0.0M)
                {
                    js["card_pre"] = 0;
                    js["cur_pre"] = 0;
                }
                else if (ld_card_pre > 0.0M && ld_card_pre < ld_cur_pre)
                {
                    js["cur_pre"] = Math.Truncate(ld_card_pre * 10.00M) * 0.1M;
                    js["cur_pay"] = js.GetDecimal("cur_pay") - js.GetDecimal("cur_pre");
                }
                else
                {
                    js["cur_pre"] = Math.Truncate(ld_cur_pre * 10.00M) * 0.1M;
                    js["cur_pay"] = js.GetDecimal("cur_pay") - js.GetDecimal("cur_pre");
                }

                // The server's LRC must equal the one read by the dialog. For typed input a
                // mismatch is allowed only when a hand-input flag is YES; for a swiped card it is
                // allowed only when the raw source id equals card_face.
                if (ForestJson.GetItem(js, "LRC").Trim() != ls_lrc)
                {
                    if (isHandInput)
                    {
                        if (SYS.posetup["VIP_HANDINPUT"] == "YES" || SYS.posetup["debitcash_handinput"] == "YES"){}
                        else
                        {
                            uf_errorwait("卡校验位LRC校验失败!");
                            goto quit;
                        }
                    }
                    else if (ls_sourceid != js.GetString("card_face"))
                    {
                        uf_errorwait("卡校验位LRC校验失败!");
                        goto quit;
                    }
                }
                // A second card-number entry is needed when valistate is NO and agent_type is not
                // BAR, or when debitcard_xy is YES. The entry is left-padded to 30 zeros and must
                // contain card_face: "12345" becomes 25 zeros followed by "12345", which matches.
                // The server must then confirm the card through CardinfoSure.
                if ((js.GetString("valistate").ToUpper() == "NO" && ForestJson.GetItem(js, "agent_type") != "BAR") || SYS.posetup["debitcard_xy"] == "YES")
                {
                    ls_card_face = js["card_face"] as string;
                    w_invoice w_inv = new w_invoice();
                    rs1 = await iw_parent?.ShowDialog(w_inv);
                    if (rs1 == null)
                        goto quit;
                    string ls_temp = rs1.GetString("txtInput").PadLeft(30, '0');
                    if (ls_temp.IndexOf(ls_card_face) < 0)
                    {
                        uf_errorwait("卡号验证失败!");
                        goto quit;
                    }
                    ForestJson.SetItem(js, "card_face", ls_card_face);
                    if (!hc.CardinfoSure(js))
                    {
                        uf_errorwait("卡信息确认失败:" + hc.ErrorMessage);
                        goto quit;
                    }
                }
            }
            // The money dialog receives the merged js; a null result skips the next line, and dic
            // stays null.
            var w_money = new w_cardmoney(js);
            dic = await iw_parent?.ShowDialog(w_money);
            if (dic == null)
                goto quit;
            dic["sourceid"] = ls_sourceid;
        // Every exit after the connection opens comes here, so a connection opened by this method
        // is closed; only the early returns before it opens skip it.
        quit:
            if (lb_disconnect && hc != null)
                hc.Close();
            // dic is null on every path that reaches quit before the money dialog returns a value.
            return dic;
        }
    }
}
