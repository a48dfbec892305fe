/*
 * Looks up a stored-value card from a swiped or typed id and queries its balance, and adds a
 * member's coupons to the current bill as tender lines within per-rule limits. GetCardMoney cleans
 * the input and searches the local vip_cards and vip_customers tables. When nothing is found, it
 * fetches the card from the server into those tables. It then sends the bill plus card data to the
 * given connection on a background thread and merges the reply. ue_key_cardyq gets the coupon list
 * from the server, asks uf_cardyq for the rules of each coupon type, and posts the chosen coupons
 * through uf_salestender_pay. The methods share Bill, the sqlca connection, the zgcard field and
 * SYS setup values, and Bill.paid is changed in memory before posting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using Jalmevik;
using Jalmevik.Ava;
using g;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        // GetCardMoney
        public g.xdic GetCardMoney(BaseConnection hc, string as_sourceid, string as_card_type, string as_nature,string ReturnType)
		{
            // t starts as the bill's exported JSON, and the card columns and the server reply are
            // merged into it. The returned dictionary therefore carries bill, card and reply
            // fields together, with later writes winning.
            g.xdic t = this.Bill.ExportJson();
            string ls_card_id = string.Empty;
            string ls_sourceid = string.Empty;
            string ls_LRC = string.Empty;
            string ls_sql = string.Empty;
            string ls_sql_format = string.Empty;
            int li_count = 0;
            List<g.xdic> ld_cardlist = null;
            string ls_str = string.Empty;
            g.xdic dcResult = null;
            string ls_result = "";
            string ls_cardid = "";

            // Strips ASCII and full-width ';' and '?' plus apostrophes, so only the remaining
            // characters count in the length test below. For example, ";1234567890123456789?"
            // becomes 19 characters.
            ls_sourceid = as_sourceid.ToString().Replace(";", "").Replace("?", "").Replace("'", "");
            ls_sourceid = ls_sourceid.Replace("；", "").Replace("？", "");

            // A 19-character input is split into a 16-character card id and a 3-character
            // remainder kept as LRC. Any other length is cut only when it is longer than 16 and
            // holds "00000000" somewhere after its first character; then the last 11 characters
            // are dropped, so a 27-character input leaves a 16-character id. Other inputs pass
            // through unchanged.
            switch(ls_sourceid.Length)
            {
                case 19:
                    ls_LRC = ls_sourceid.Substring(16);
                    ls_sourceid = ls_sourceid.Substring(0,16);
                    break;
                default:
                    li_count = ls_sourceid.IndexOf("00000000");
                    if(li_count > 0 && ls_sourceid.Length > 16)
                    {
                        ls_LRC = g.xapi.right(ls_sourceid,3);
                        ls_sourceid = ls_sourceid.Substring(0,ls_sourceid.Length - 11 );
                    }
                    break;
            }

            // ls_cardid starts as the cleaned input, but the server thread below can overwrite it
            // with the card_id the server returns. That changes what the second local query
            // searches for.
            ls_cardid = ls_sourceid;

            t["sourceid"] = ls_sourceid;
            // Two branches share one {0}. The first matches card face or card id; the second
            // matches a customer's mobile, home phone, work phone or id card and joins to that
            // customer's cards. Both keep only cards in state '正常'. The sort column puts an exact
            // card_id match first (-99999), then other cards (0), then cards with vip_type 'SV'
            // (1), and First() below takes the lowest.
            ls_sql_format = @"
select
	vip_cards.card_id as card_id,
	vip_cards.card_face,
	vip_cards.card_face as code,
	'' as name,
	'' as id_card,
	'' as homephone,
	'' as mobile,
	'' as smallmobile,
	vip_cards.integral_all as integral_all,
	(case when vip_cards.card_id='{0}' then -99999 when vip_cards.vip_type='SV' then 1 else 0 end) as sort,
	vip_cards.state,
	vip_cards.vip_type,
	(case when vip_cards.VALITIME is not null or vip_cards.agent_type='WX' then 'YES' else 'NO' end) as valistate,
	vip_cards.card_type,
	vip_cards.card_money
from vip_cards 
 where  
	(vip_cards.card_face='{0}' or vip_cards.card_id='{0}') 
	and vip_cards.state='正常' 
union all
select
	vip_cards.card_id as card_id,
	vip_cards.card_face,
	vip_cards.card_face as code,
	ifnull(vip_customers.name,'') as name,
	vip_customers.id_card as id_card,
	vip_customers.homephone as homephone,
	vip_customers.mobile as mobile,
	'' as smallmobile,
	vip_cards.integral_all as integral_all,
	 (case when vip_cards.vip_type='SV' then 1 else 0 end) as sort,
	vip_cards.state,
	vip_cards.vip_type,
	(case when vip_cards.VALITIME is not null or vip_cards.agent_type='WX' then 'YES' else 'NO' end) as valistate,
	vip_cards.card_type,
	vip_cards.card_money
from vip_cards,vip_customers 
 where  
	(vip_customers.mobile='{0}' or vip_customers.homephone='{0}' or vip_customers.workphone='{0}' or vip_customers.id_card = '{0}') 
	and vip_cards.customer_id = vip_customers.id
	and  vip_cards.state='正常' 
order by sort asc";
            ld_cardlist = null;
            // Runs at most two local lookups, reusing li_count as the loop counter. When a lookup
            // returns no rows, the server is asked for the card and its rows are written into the
            // local tables, so the next pass can find them. A hit on either pass leaves the loop
            // at once.
            for(li_count = 0;li_count <= 1;li_count ++ )
            {//查询卡信息
                ls_sql = string.Format(ls_sql_format, uf_sql_escape(ls_cardid));
                ld_cardlist = sqlca.GetSQLJSon(ls_sql);
                if (ld_cardlist != null && ld_cardlist.Count > 0)
                    break;

                // The calling thread waits at most 6000 ms for the server fetch; on timeout the
                // loop goes on while the background thread keeps running. Setting signal to null
                // after Close lets the thread's finally skip Set, and the try around Set covers a
                // Close that lands first.
                AutoResetEvent signal = new AutoResetEvent(false);
                new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    try
                    {
                        // The connection is opened and disposed inside the thread. Any failure
                        // here, including a failed connect, is swallowed and only ends the wait
                        // early through the finally block.
                        using (BaseConnection dc = uf_server_connect("ServerConfig"))
                        {
                            g.xdic dc_param = new g.xdic { { "PayType", "储值卡" }, { "item", "cardlist" }, { "card_id", ls_cardid }, { "sourceid", ls_sourceid } };
                            // Both setup values are passed through from SYS.posetup unchanged for
                            // the server call.
                            dc_param["cardface_pay"] = SYS.posetup["cardface_pay"];
                            dc_param["BarcodeCardPay"] = SYS.posetup["BarcodeCardPay"];
                            string ls_json = dc.GetCardMoney(xjson.to_string(dc_param));
                            dc_param = xjson.to_object(ls_json) as g.xdic;
                            if (dc_param != null)
                            {
                                // The first vip_cards row returned by the server supplies the
                                // card_id that the next local query searches for.
                                g.xdic dc_card = (dc_param["vip_cards"] as object[])?.FirstOrDefault() as g.xdic;
                                if (dc_card != null)
                                    ls_cardid = dc_card?.GetString("card_id");
                                // Builds statement text for the returned vip_cards and
                                // vip_customers rows, joined by ';', to run as one transaction.
                                string ls_sql1 = ForestJson.to_sql(dc_param["vip_cards"], "vip_cards", "replace", "", "authcode", ";");
                                ls_sql1 += ForestJson.to_sql(dc_param["vip_customers"], "vip_customers", "replace", "", "mobile1", ";");
                                if (ls_sql.Length > 10)
                                {
                                    // A cloned connection keeps this background transaction off
                                    // sqlca, which the waiting thread uses for its queries.
                                    using (SQLDbConnection dc1 = sqlca.Clone() as SQLDbConnection)
                                    {
                                        dc1.Open();
                                        dc1.ExecuteSQLTransaction(ls_sql1);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {

                    }
                    finally
                    {
                        if (signal != null)
                        {
                            try
                            {
                                signal.Set();
                            }
                            catch
                            {
                            }
                        }
                    }
                }).Start();
                signal.WaitOne(6000);
                signal.Close();
                signal = null;
            }

            // Only the first row, the one with the lowest sort value, is used; its columns
            // overwrite t's keys of the same name.
            if(ld_cardlist != null && ld_cardlist.Count > 0)
			{
                ls_card_id = ld_cardlist.First().GetString("card_id");
                t["nature"] = as_nature;
                t["LRC"] =ls_LRC;
                foreach (KeyValuePair<string, object> x in ld_cardlist.First())
                {
                    t[x.Key] = x.Value;
                }
                t["ReturnType"] = "json";
                t["PayType"] = "储值卡";
                // ReturnType, PayType and nature are set after the card columns are merged, so
                // these are the values sent to the card server.
                t["nature"] = "00";

                // The balance call runs on a background thread while the caller waits up to 20000
                // ms. ls_result is assigned by that thread and read only after the wait.
                ls_str = g.xjson.to_string(t);
                AutoResetEvent signal = new AutoResetEvent(false);
                new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    try
                    {
                        ls_result = hc.GetCardMoney(ls_str);
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            // Writes the exception text, stack trace and any result text to Temp
                            // under the bill's receipt number. A failed write is ignored, so the
                            // error message below is still shown.
                            File.WriteAllText(NoName.ApplicationPath + "\\Temp\\" + Bill.receipt + "_exception.txt", e.Message + "\r\n\r\n" + e.StackTrace + "\r\n\r\n" + ls_result, Encoding.Default);
                        }
                        catch { }
                        uf_errornowait(e.Message);
                    }
                    finally
                    {

                        if (signal != null)
                        {
                            try
                            {
                                signal.Set();
                            }
                            catch
                            {
                            }
                        }
                    }
                }).Start();
                // On timeout an error is shown and null is returned, while the background call may
                // still be in progress.
                bool bResult = signal.WaitOne(20000);
                if (!bResult)
                {
                    if (signal != null)
                    {
                        signal.Close();
                        signal = null;
                    }
                    uf_errornowait("读取卡信息失败!");
                    return null;
                }
                if (signal != null)
                {
                    signal.Close();
                    signal = null;
                }
                // A reply that does not parse to a dictionary ends with an error and null.
                dcResult = g.xjson.to_object(ls_result) as g.xdic;
                if (dcResult == null)
                {
                    uf_errornowait("读取卡信息失败!");
                    return null;
                }
                // Reply keys overwrite any key of the same name already in t.
                foreach (KeyValuePair<string, object> x in dcResult)
                {
                    t[x.Key] = x.Value;
                }
                // When the reply has no vip_hyfl, it is built from vip_bags as the entries whose
                // nature is "05". This is a deferred Where sequence, evaluated only when
                // enumerated, and it is null when vip_bags is not an object array.
                if (!t.ContainsKey("vip_hyfl"))
                    t["vip_hyfl"] = (dcResult["vip_bags"] as object[])?.Where(row => (row as xdic).GetString("nature") == "05");

                return t;
            }
            else
            {
                uf_errornowait("未能正确读卡!");
                return null;
            }
        }

		/// <summary>
		/// Adds member coupons as tender lines on the current bill. It resolves the member if
		/// needed and fetches the coupon list from the server. It then groups usable coupons into
		/// batches of the same nature, card type and face value, and limits each batch by the first
		/// rule uf_cardyq returns for that card type. All chosen coupons are posted in one
		/// uf_salestender_pay call before the bill is reloaded. Returns 0 when the bill has no id
		/// or is already paid, no member is found, the server fails, no coupon fits, or posting
		/// returns 0; otherwise it returns the posting result.
		/// </summary>
		public int ue_key_cardyq()
		{
            int li_return = 0;
            string ls_data = string.Empty;
            xdic dcData = new xdic();
            int li_no = 0;
            List<xdic> sti_List = new List<xdic>();
			int li_max_no = 0;
			decimal ldc_paid;
			ldc_paid = 0;
			string ls_sql = string.Empty;
			bool lb_full = false;
			
			
			// Nothing is done for an unsaved bill (id 0 or less) or one whose paid amount already
			// covers pay_total.
			if(Bill.id <= 0) return 0;
			if(Bill.paid >= Bill.pay_total) return 0;

			//读取会员卡
			if(Bill.vip == string.Empty)
			{
                // uf_customerid receives the bill export and may set Bill.vip; the check after it
                // stops when no member was found.
                dcData = Bill.ExportJson();
				uf_customerid(dcData, sqlca, true);
			}

			if(Bill.vip == string.Empty) return 0;

			//读取卡券列表
			dcData = Bill.ExportJson();
			// The member id goes under both card_id and cardid keys, along with the card face, on
			// top of the bill export sent to the coupon server.
			dcData["card_id"] = Bill.vip;
			dcData["cardid"] = Bill.vip;
			dcData["card_face"] = Bill.card_face;
			try
			{
				// zgcard is a field, so the connection opened here stays in it after this method
				// returns.
				zgcard = uf_server_connect("ServerConfig");
			}
			catch(Exception e)
			{
				uf_errorwait(e.Message);
				if (zgcard != null)
					zgcard.Close();
				return 0;
			}
			// The literal "Error" marks a failed call, and its text is read from
			// zgcard.ErrorMessage.
			ls_data = zgcard.GetCouponList(dcData);
			if(ls_data == "Error")
			{
				uf_errorwait(zgcard.ErrorMessage);
				return 0;
			}
            xdic row = g.xjson.to_object(ls_data) as xdic;
            // Only a ReturnCode string of "true" counts as success; any other value shows errmsg
            // and stops.
            if(  row.GetString("ReturnCode") != "true")
			{
				uf_errorwait(row.GetString("errmsg"));
				return 0;
			}
            
            object[] ojcardlist = row["Result"] as object[];
            if (ojcardlist == null || ojcardlist.Length == 0)
            {
                uf_errornowait("该会员没有可用折扣券!");
                return 0;
            }
            // Only coupons with state 1 are kept before grouping.
            List<xdic> ld_cardlist = ojcardlist.Cast<g.xdic>().ToList().FindAll(row1 => row1.GetInt32("state") == 1);
            //分批列表
            var js = ld_cardlist.GroupBy(row1 => Tuple.Create(row1.GetString("nature"), row1.GetString("card_type"), row1.GetDecimal("card_money")));
            ls_sql = string.Format("select max(line_no) from salestender where id={0}", Bill.id);
            // New tender lines are numbered from one above the highest existing line_no on this
            // bill, and never below 1.
            li_max_no = sqlca.GetInt32(ls_sql) + 1;
            if (li_max_no <= 0)
                li_max_no = 1;
            // ldc_paid keeps the paid amount from before any coupon is added, while Bill.paid
            // grows as coupons are taken.
            ldc_paid = Bill.paid;
            foreach (var zg in js)
            {
                string ls_wkq_type = zg.Key.Item1;
                string ls_region = zg.Key.Item2;
                decimal ldc_wkq_moey = zg.Key.Item3;
                // Rules are looked up by the batch's card_type. A '折扣券' batch with no rule is
                // skipped. A '代金券' batch with no rule gets amount 9999, max_amou 99999 and no
                // rec_money, so only the bill total limits it.
                List<xdic> ldc_result = uf_cardyq(sqlca, Bill, ls_region);
                if ((ldc_result == null || ldc_result.Count <= 0) && ls_wkq_type == "折扣券")
                {
                    continue;
                }
                List<xdic> ldc_cardlist = zg.ToList().FindAll(row1 => row1.GetString("card_type") == ls_region && row1.GetInt32("state") == 1);
                if (ldc_cardlist == null || ldc_cardlist.Count <= 0)
                {
                    continue;
                }
                // Only the first rule is used, and uf_cardyq returns rules in ascending sum_sell
                // order.
                var qaz = ldc_result?.FirstOrDefault();
                if (qaz == null && ls_wkq_type == "代金券")
                    qaz = new xdic { { "amount", 9999 }, { "max_amou", 99999 } };
                if(qaz == null)
                 {
                    continue;
                 }
                li_no = 0;
                
                foreach (xdic rs in ldc_cardlist)
                {
                    // li_no counts coupons taken from this batch. The batch stops once li_no
                    // reaches amount, passes max_amou, or li_no times the face value reaches
                    // rec_money. With face 20 and rec_money 30, li_no 0 (0 < 30) and 1 (20 < 30)
                    // are taken; at 2 the value 40 stops the batch, so two coupons worth 40 are
                    // added.
                    if (li_no >= qaz.GetDecimal("amount") || li_no > qaz.GetDecimal("max_amou") || (qaz.ContainsKey("rec_money") && (decimal)li_no * ldc_wkq_moey >= qaz.GetDecimal("rec_money")))
                    {
                        break;
                    }

                    // lb_full ends both the batch loop and the outer group loop.
                    if (ldc_paid > 0 && Bill.paid >= Bill.pay_total)
                    {
                        lb_full = true;
                        break;
                    }
                    decimal ldc_add = 0;
                    ldc_add = rs.GetDecimal("card_money");
                    // A coupon that would bring paid to pay_total or beyond is passed over. With
                    // pay_total 100 and paid 90, a 10 coupon gives 100 and is skipped. Later
                    // coupons in the same batch have the same face value, so they are skipped too.
                    if (Bill.paid + ldc_add >= Bill.pay_total)
                    {
                        continue;
                    }
                    // A coupon number already present as cardid in any salestender row, on any
                    // bill, is not added again.
                    ls_sql = string.Format("select 1 from salestender where cardid='{0}'", uf_sql_escape(rs.GetString("card_num")));
                    if (sqlca.Exists(ls_sql))
                    {
                        continue;
                    }
                    // Rows are only collected here. status and state are -1, and billid is the
                    // current time as yyMMddHHmmss followed by the receipt number.
                    xdic sti = new xdic();
                    sti["ReturnGoods"] = Bill.ReturnGoods;
                    sti["id"] = Bill.id;
                    sti["line_no"] = li_max_no;
                    sti["selldate"] = DateTime.Now;
                    sti["payment"] = "微卡券";
                    sti["sum_sell"] = rs["card_money"];
                    sti["sum_price"] = 0;
                    sti["cardtype"] = rs["card_type"];
                    sti["book_id"] = "";
                    sti["cardid"] = rs["card_num"];
                    sti["card_num"] = rs["card_num"];
                    sti["card_face"] = "";
                    sti["acceptid"] = "";
                    sti["card_money"] = rs["card_money"];
                    sti["organ"] = SYS.OrderNum;
                    sti["billid"] = DateTime.Now.ToString("yyMMddHHmmss") + Bill.receipt;
                    sti["status"] = -1;
                    sti["state"] = -1;
                    // Bill.paid is raised in memory right away so the checks above see coupons
                    // already taken. The stored bill is reloaded only after posting succeeds.
                    Bill.paid += ldc_add;
                    sti_List.Add(sti);
                    li_max_no++;
                    li_no++;
                }
                if (lb_full)
                    break;
            }
            if (sti_List != null && sti_List.Count > 0)
            {
                // All collected rows go to uf_salestender_pay in one call; a result of 0 returns
                // without reloading the bill.
                li_return = uf_salestender_pay(sqlca, sti_List, false, true, true, false);
                if (li_return == 0)
                {
                    return 0;
                }
                uf_reload_billinfo();
            }
            return li_return;
		}

        /// <summary>
        /// Builds the request for the other uf_cardyq overload from the bill. It sets today's date,
        /// this POS id, the receipt, the bill id, the bill's cardtype as vip_type, and the region
        /// that the rule queries compare against ttype.
        /// </summary>
        public List<xdic> uf_cardyq(IForestConnection hc, bill_status bs, string as_region = "")
        {
            xdic dc = new xdic();
            dc["tbname"] = "salesitems";
            dc["selldate"] = DateTime.Today.ToString("yyyy-MM-dd");
            dc["posid"] = iw_parent.SYS.posid;
            dc["receipt"] = bs.receipt;
            dc["region"] = as_region;
            dc["id"] = bs.id;
            dc["vip_type"] = bs.cardtype;
            return uf_cardyq(hc, dc);
        }

        /// <summary>
        /// Returns the coupon-acceptance rules that apply to bill js["id"] for coupon type
        /// js["region"], each with computed limits. It finds bill lines covered by item-level or
        /// category-level setup rows active today, then loads active acceptance rules and sums the
        /// coupon tenders already on the bill. It fills amount, rec_money and related fields for
        /// each rule, then keeps only rules tied to the matched lines.
        /// </summary>
        public List<xdic> uf_cardyq(IForestConnection hc, g.xdic js)
        {
            string ls_sql = string.Empty;
            string ls_tbname = ForestJson.GetItem(js, "tbname");
            string ls_date = js.GetDateTime("selldate").ToString("yyyy-MM-dd HH:mm:ss");
            string ls_region = ForestJson.GetItem(js, "region");
            string ls_cardtype = js.GetString("vip_type");
            int li_id = js.GetInt32("id");
            List<xdic> ld_row = null;



            // Item-level matches require the setup row's code to equal the line's code. Lines
            // count only when selltype is 1 or less, unless spfw is '全场商品', which raises the limit
            // to 9999.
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
					",li_id, uf_sql_escape(ls_region));
            ld_row = hc.GetSQLJSon(ls_sql);

            // Category-level matches require the line's commodity sort to start with the setup
            // code, longest setup code first, with the same selltype limit as above.
            ls_sql = string.Format(@"select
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
				order by length(salefq_info.code) desc", li_id, uf_sql_escape(ls_region));
            List<xdic> ld_rows = hc.GetSQLJSon(ls_sql);
            // A category match is added only when no item match has the same billid, code and
            // line_no, so an item-level setup takes precedence for that line.
            foreach (xdic row in ld_rows)
            {
                xdic dc = ld_row.FirstOrDefault(row1 => row1.GetString("billid") == row.GetString("billid") && row1.GetString("code") == row.GetString("code") && row1.GetInt32("line_no") == row.GetInt32("line_no"));
                if (dc != null)
                    continue;
                ld_row.Add(row);
            }
            // Lines whose setup state is '正常' feed the sum_price totals below, while the full list
            // decides which rules are returned.
            var ld_sums = ld_row.FindAll(row => row.GetString("state") == "正常");

            if (ld_row == null && (ld_sums == null || ld_sums.Count <= 0))
                return null;


            // Lines are grouped by setup billid; the keys are the rule ids that returned rules
            // must match.
            var ld_promotion_row = ld_row.GroupBy(row => Tuple.Create(row.GetString("billid")));
            ls_sql = "'" + string.Join("','", ld_promotion_row.Select(row => row.Key.Item1)) + "'";
            // Loads every acceptance rule active today with sum_sell above 0 and state '正常',
            // smallest sum_sell first. A max_amou that is null, 0 or less becomes 9999.
            ls_sql = string.Format(@"select salefq_info.*,(case when ifnull(salefq_info.max_amou,0)<=0 then 9999 else salefq_info.max_amou end) as max_amou from salefq_info 
					where salefq_info.enddate>=date_format(now(),'%Y-%m-%d') 
						and salefq_info.startdate<=date_format(now(),'%Y-%m-%d')
						and salefq_info.bill_type='促销送券规则设置'
						and salefq_info.type='收券规则'
						and salefq_info.sum_sell>0 
						and salefq_info.state='正常' 
					order by salefq_info.sum_sell asc", ls_sql);
            List<xdic> ld_promotion_List = hc.GetSQLJSon(ls_sql);
            if (ld_promotion_List == null || ld_promotion_List.Count <= 0)
                return null;
            // Totals the bill's existing tenders of the three coupon payments, per payment and
            // cardtype.
            ls_sql = string.Format(@"select payment,cardtype,sum(sum_sell) as sum_sell from salestender where id={0} and payment in ('折扣券','代金券','微卡券') group by payment,cardtype", li_id);
            List<xdic> ld_salestender_list = hc.GetSQLJSon(ls_sql);
            foreach (xdic rule in ld_promotion_List)
            {
                // sum_paid is the total of those tenders whose cardtype equals the rule's ttype.
                rule["sum_paid"] = ld_salestender_list.Sum(row => row.GetString("cardtype") == rule.GetString("ttype") ? row.GetDecimal("sum_sell") : 0);//已付巨额
                // Cash coupons count at face value. Other coupon payments are scaled by sum_sell /
                // money_pre; a zero money_pre counts as 0.
                rule["占用金额"] = ld_salestender_list.Sum(row => row.GetString("payment") == "代金券" ? row.GetDecimal("sum_sell") : (rule.GetDecimal("money_pre") == 0 ? 0 : row.GetDecimal("sum_sell") / rule.GetDecimal("money_pre") * rule.GetDecimal("sum_sell")));
                // sum_price totals sum_sell of the '正常' lines matched to this rule's id.
                rule["sum_price"] = (decimal)ld_sums?.Sum(row => row.GetString("billid") == rule.GetString("id") && row.GetString("state") == "正常" ? row.GetDecimal("sum_sell") : 0);
                // amount is how many whole sum_sell steps sum_price covers, capped at max_amou.
                // sum_sell is above 0 by the query, so the division is defined. With sum_price 250
                // and sum_sell 100, amount is 2.
                rule["amount"] = Math.Truncate(rule.GetDecimal("sum_price") / rule.GetDecimal("sum_sell"));
                rule["amount"] = rule.GetDecimal("amount") > rule.GetDecimal("max_amou") ? rule["max_amou"] : rule["amount"];
                rule["money"] = rule["sum_sell"];
                // rec_money is amount times money_pre less what was already paid. With amount 2,
                // money_pre 20 and sum_paid 10, it is 30.
                rule["rec_money"] = rule.GetDecimal("amount") * rule.GetDecimal("money_pre") - rule.GetDecimal("sum_paid");
            }
            // FindAll keeps the ascending sum_sell order, so the caller's first rule is the one
            // with the lowest threshold.
            return ld_promotion_List.FindAll(row => row.GetString("ttype") == ls_region && ld_promotion_row.Select(row1 => row1.Key.Item1).Contains(row.GetString("id")));
        }

        /// <summary>
        /// Computes rule limits another way. It totals sell amounts per code on bill js["id"],
        /// excluding lines typed '作废' or '删除'. For each code it picks one setup row, item-level
        /// before category-level and longest category code first, filtered by vip_type list, spfw
        /// and a ttype starting with the region. Codes whose chosen setup state is '正常' are stored
        /// in js["commodity"], and none means null. It then loads matching rules active on selldate
        /// with money_pre above 0, and js["payment"] receives the bill's tender totals.
        /// </summary>
        public List<g.xdic> uf_cardyq_backup20230313(IForestConnection hc, g.xdic js)
        {
            string ls_sql = string.Empty;
            int li_id = js.GetInt32("id");
            string ls_tbname = ForestJson.GetItem(js, "tbname");
            string ls_date1 = js.GetDateTime("selldate").ToString("yyyy-MM-dd HH:mm:ss");
            string ls_region1 = ForestJson.GetItem(js, "region");
            string ls_cardtype = js.GetString("vip_type");
            string ld_commodity_recid = string.Empty;
            List<xdic> ld_commodity_promotion = new List<xdic>();
            decimal ldc_no;
            ldc_no = 0;
            // vip_type is matched as ',type,' inside the rule's comma list, and an empty list
            // matches every card type. spfw '非特价商品' limits lines to selltype below 2. recid falls
            // back to '' when no setup row fits.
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
					group by salesitems.code,commodity.sort;", li_id, uf_sql_escape(ls_cardtype), uf_sql_escape(ls_region1));
            ld_commodity_promotion = hc.GetSQLJSon(ls_sql).FindAll(row => row.GetString("state") == "正常");
            js["commodity"] = ld_commodity_promotion;
            if (!(ld_commodity_promotion.Count > 0))
                return null;
            var ld_promotion_recid = ((js["commodity"] as List<xdic>)).GroupBy(row => Tuple.Create(row.GetString("recid")));
            ld_commodity_recid = "'" + string.Join("','", ld_promotion_recid.Select(row => uf_sql_escape(row.Key.Item1))) + "'";
            // The rule's sum_sell is read as amount. Rules are ordered by money_pre over sum_sell,
            // highest first.
            ls_sql = string.Format(@"select id,depart,vip_type,ttype,unit,sum_sell as amount,money_pre,startdate,enddate,starttime,endtime,parm from salefq_info
						where id in ({0}) and startdate<='{1}' and enddate>='{1}' and type='收券规则' and state='正常' and money_pre>0
							order by money_pre / sum_sell desc
						", ld_commodity_recid, ls_date1);
            List<xdic> ld_promotion = hc.GetSQLJSon(ls_sql);
            ls_sql = string.Format(@"select payment,ifnull(cardtype,'') as region,sum(sum_sell) as sum_sell from salestender
					where id={0} group by payment,ifnull(cardtype,'')
						order by (case when payment in ('折扣券','微卡券') then 0 else 1 end),
								 (case when region='{1}' then 9 else 0 end) asc,
								 region desc", li_id, uf_sql_escape(ls_region1));
            js["payment"] = hc.GetSQLJSon(ls_sql);
            // Each tender total adds its sum_sell to sum_paid of every rule whose ttype equals
            // that tender's cardtype; tenders with no matching rule change nothing.
            foreach (xdic row in (js["payment"] as List<xdic>))
            {
                List<xdic> tor = ld_promotion.FindAll(row1 => row1.GetString("ttype") == row.GetString("region"));
                if (tor != null && tor.Count() > 0)
                {
                    for (int i = 0; i < tor.Count; i++)
                    {
                        tor[i]["sum_paid"] = tor[i].GetDecimal("sum_paid") + row.GetDecimal("sum_sell");
                    }
                }
            }
            foreach (xdic row in ld_promotion)
            {
                row["money"] = row["amount"];
                ldc_no = ld_commodity_promotion.Sum(row1 => row1.GetString("recid") == row.GetString("id") ? row1.GetDecimal("sum_price") : 0);
                // rec_money is the whole amount steps of the matched sales times money_pre, less
                // sum_paid. With sales 250, amount 100, money_pre 20 and sum_paid 15, it is 2 × 20
                // − 15 = 25.
                row["rec_money"] = (decimal)Math.Floor(ldc_no / row.GetDecimal("amount")) * row.GetDecimal("money_pre") - row.GetDecimal("sum_paid");
            }
            return ld_promotion;
        }

    }
}
