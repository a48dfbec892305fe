/*
 * Finds a member card from typed or scanned input, binds it to the current bill and can re-price
 * the bill's lines, and issues coupons or rebates for a finished sale. Card lookups try the
 * customer's mobile number first, then card_id or card_face in the local vip_cards table. If
 * nothing is found, a background thread asks the server for the card and writes the returned
 * vip_cards and vip_customers rows locally with replace statements, while the caller waits a
 * bounded time and queries again. uf_customerid writes the chosen card to the sales row and the
 * shared Bill object, so Bill.id must be set first. uf_execute_fq builds every coupon and account
 * row into one SQL batch and runs it in a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using g;
using Jalmevik;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using static SSPOS.Hot.basicTableParameter;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// 绑定会员卡到消费单
        /// </summary>
        public virtual object uf_customerid(xdic dic, SQLDbConnection sqlcnn = null, bool ab_refresh = false)
        {
            string ls_cardid = string.Empty, ls_lrc = string.Empty;
            string ls_sql = string.Empty, ls_result = string.Empty;
            string ls_fs = string.Empty, ls_state = string.Empty;
            int li_ret = 0, li_kx = 0;
            xdic new_js = null;
            string ls_mj = string.Empty;
            decimal type_fud = 0;
            bool is_last = false;
            int li_line = 0;
            List<xdic> row_list = null, ls_list = null;
            // Falls back to the class connection sqlca when the caller passes none; all later
            // queries and the cloned background connection derive from this one.
            if (sqlcnn == null) sqlcnn = sqlca;

            // A bill must already exist, because the card is written onto the sales row with this
            // id and the refresh queries filter salesitems by it.
            if (Bill.id <= 0) throw new Exception("获取收银小票信息失败!");

            // The vip_card item wins; card_id from the dictionary is only used when vip_card is
            // empty, and an empty result from both stops the call.
            ls_cardid = ForestJson.GetItem(dic, "vip_card");
            if (ls_cardid == string.Empty) ls_cardid = dic.GetString("card_id");

            if (ls_cardid == string.Empty) throw new Exception("未能提取到会员卡信息");
                     
            // The mobile path runs when input_fs explicitly names the phone input mode, or when
            // the input is exactly 11 characters and base_function.IsMobilePhone accepts it. It
            // can return several rows, one per card of the customer, and the choice between them
            // is made later by state and points.
            if (ForestJson.GetItem(dic, "input_fs") == "手机号" || ((ls_cardid.Length == 11) && base_function.IsMobilePhone(ls_cardid)))
            {
                ls_sql = $@"
				select 
					vip_cards.state,
					vip_cards.card_face,
					vip_cards.vip_type,
					(case when vip_cards.VALITIME is not null or  vip_cards.agent_type='WX' then 'YES' else 'NO' end) as valistate,
					vip_cards.card_type,
					vip_cards.integral_all,
					vip_customers.name as name,
					vip_cards.card_id
				from vip_cards,vip_customers 
				where 
					vip_customers.mobile='{uf_sql_text(ls_cardid)}'
					and vip_cards.customer_id=vip_customers.id
				";
                ls_list = sqlcnn.GetSQLJSon(ls_sql);
            }
            // Reached when the mobile path did not run or found nothing, so a phone-shaped string
            // that is really a card number still gets a card lookup.
            if (ls_list == null || ls_list.Count <= 0)
            {
                //清除无关字符
                ls_cardid = ls_cardid.Replace(";", "").Replace("?", "").Replace("+", "");
                ls_cardid = ls_cardid.Replace("；", "").Replace("？", "");

                //提取生日校验码
                int li_pos = ls_cardid.IndexOf("00000000");
                if (li_pos > 0 && ls_cardid.Length >= 16)
                {
                    ls_lrc = ls_cardid.Substring(ls_cardid.Length - 3);

                    ls_cardid = ls_cardid.Substring(0, ls_cardid.Length - 11);
                }

                if (ls_cardid != string.Empty)
                {
                    // Matches either card_id or card_face but returns one row, with a card_id
                    // match ordered ahead of a card_face match. If ls_cardid is empty here, ls_sql
                    // keeps its earlier value, which is the mobile query when that path ran.
                    ls_sql = $@"select 
					vip_cards.state,
					vip_cards.card_face,
					vip_cards.vip_type,
					(case when vip_cards.VALITIME is not null or  vip_cards.agent_type='WX' then 'YES' else 'NO' end) as valistate,
					vip_cards.card_type,
					vip_cards.integral_all,
					(select name from vip_customers where vip_customers.id=vip_cards.customer_id limit 1) as name,
					vip_cards.card_id,
					vip_cards.lrc
				from vip_cards where card_id='{uf_sql_text(ls_cardid)}' or card_face='{uf_sql_text(ls_cardid)}' order by (case when card_id='{uf_sql_text(ls_cardid)}' then 0 else 1 end) limit 1";
                }

                // Runs the local query at most twice. After each empty or failed result, it starts
                // a server fetch for ls_cardid and waits for it. The loop leaves ls_list as the
                // last local result, which may be null or empty.
                li_ret = 0;
                while (li_ret <= 1)
                {
                    ls_list = sqlcnn.GetSQLJSon(ls_sql);
                    if (ls_list != null && ls_list.Count > 0) break;
                    AutoResetEvent signal = new AutoResetEvent(false);
                    new Thread(() =>
                    {
                        // A background thread does not keep the process alive if the wait below
                        // times out and the fetch is still running.
                        Thread.CurrentThread.IsBackground = true;
                        try
                        {
                            using (BaseConnection scq = uf_server_connect("ServerConfig"))
                            {
                                // The server request names the stored-value pay type, the cardlist
                                // item and the cleaned card number. The reply is parsed as a
                                // dictionary holding vip_cards and vip_customers row sets.
                                xdic js_arg = new xdic { { "PayType", "储值卡" }, { "item", "cardlist" }, { "card_id", ls_cardid }
                                };
                                string ls_json = scq.GetCardMoney(xjson.to_string(js_arg));
                                js_arg = g.xjson.to_object(ls_json) as xdic;
                                if (js_arg != null)
                                {
                                    // The rows become replace statements for vip_cards and then
                                    // vip_customers. The final arguments passed to
                                    // ForestJson.to_sql differ per table, authcode for cards and
                                    // mobile1 for customers.
                                    string ls_tmp_sql = ForestJson.to_sql(js_arg["vip_cards"], "vip_cards", "replace", "", "authcode");
                                    ls_tmp_sql += ForestJson.to_sql(js_arg["vip_customers"], "vip_customers", "replace", "", "mobile1");
                                    if (ls_sql.Length > 10)
                                    {
                                        // The statements run on a cloned connection opened here,
                                        // not on the caller's connection, which the waiting thread
                                        // may use again after a timeout.
                                        using (SQLDbConnection sq = sqlcnn.Clone() as SQLDbConnection)
                                        {
                                            sq.Open();
                                            sq.ExecuteSQLTransaction(ls_tmp_sql);
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                        finally
                        {
                            // The waiting thread may already have closed the event and set the
                            // captured variable to null after its timeout. So the thread checks
                            // for null and ignores an error from Set on a closed handle.
                            if (signal != null)
                            {
                                try
                                {
                                    signal.Set();
                                }
                                catch { }
                            }
                        }
                    }).Start();
                    // Waits at most 6000 ms. Whether the fetch finished or timed out, the loop
                    // counts the attempt and queries the local table again on the next pass.
                    signal.WaitOne(6000);
                    signal.Close();
                    signal = null;
                    li_ret++;
                }
            }

            // A null list means the query itself failed, so the exception stored on the connection
            // is rethrown. An empty list means no card matched.
            if (ls_list == null) throw sqlcnn.ex;
            if (ls_list.Count == 0) throw new Exception("无效的会员卡");

            // When the mobile path returns several cards, cards in the normal state come first,
            // then the card with the highest integral_all. For example, a frozen card with 900
            // points loses to a normal card with 10 points.
            xdic new_dic = ls_list.OrderBy(row => row.GetString("state") == "正常" ? 0 : 1).ThenByDescending(row => row.GetDecimal("integral_all")).FirstOrDefault();

            ls_state = ForestJson.GetItem(new_dic, "state");
            // The best-ranked card must be in the normal state, otherwise the call stops with its
            // actual state in the message.
            if (ls_state != "正常") throw new Exception("该卡当前状态为" + ls_state + "不可用!");

            // Copies card_id, card_face, vip_type and the point balance onto the bill's sales row
            // in one transaction. A failure is logged through xerr.save_exception and rethrown, so
            // Bill and dic are left unchanged.
            ls_sql = $"update sales set cardid='{uf_sql_text(new_dic.GetString("card_id"))}',card_face='{uf_sql_text(new_dic.GetString("card_face"))}',cardtype='{uf_sql_text(new_dic.GetString("vip_type"))}',integral_all={new_dic.GetDecimal("integral_all")} where id={Bill.id};";
            try
            {
                sqlcnn.ExecuteTransaction(ls_sql);
            }
            catch (Exception ex)
            {
                xerr.save_exception(ex);
                throw ex;
            }
            // Every column of the chosen card row overwrites the same key in the caller's
            // dictionary, which is how the caller receives the card data; the method itself
            // returns null.
            foreach (var pair in new_dic)
            {
                dic[pair.Key] = pair.Value;
            }

            // Bill.vip_type set here is used by the refresh query and by each uf_modify_amou call
            // below, so it must be assigned before the refresh.
            Bill.vip = new_dic.GetString("card_id");
            Bill.card_face = new_dic.GetString("card_face");
            Bill.vip_type = new_dic.GetString("vip_type");

            // The refresh re-prices only lines that member status can change. These are lines with
            // a selltype below the points-exchange type, other than the two excluded types, whose
            // item has a lower member price while SYS.MempriceON is YES, or is in a current
            // promotion for this vip type, or whose vip type is listed in VIPZK_VIPTYPE, or any
            // line while a member-card discount promotion is running.
            if (ab_refresh)
            {
                ls_list = null;
                // Correction lines are ordered first, then lines in line_no order, and each line
                // is handed to uf_modify_amou in that order.
                ls_sql = $@"select 
						s.line_no,
						s.code,
						s.amount,
						s.sum_sell,
						round(s.sum_sell / s.amount,2) as sell_price,
						commodity.price,
						commodity.memprice,
						s.isplu,
						s.selltype,
						s.barcode,
						(case when commodity.nature='联营号' and commodity.price=0 then s.price else 0 end) as price
					from salesitems s,commodity 
					where s.id={Bill.id} and commodity.code=s.code 
						and s.selltype<{(int)TransType.积分换购}
						and s.selltype not in ({(int)TransType.是否包含会员卡折扣金额},{(int)TransType.会员卡充值})
						and (('{SYS.MempriceON}'='YES' and commodity.memprice>0 and commodity.memprice<commodity.price)
							or commodity.code in (select code from pop_info where enddate>=date_format(now(),'%Y-%m-%d') and vip_type like '%{uf_sql_text(Bill.vip_type)}%') 
							or '{SYS.posetup["VIPZK_VIPTYPE"]}' like '%{uf_sql_text(Bill.vip_type)}%'
							or exists(select 1 from pop_info where pop_info.bill_type='会员卡类折扣促销' and pop_info.enddate>=date_format(now(),'%Y-%m-%d')) )
					order by (case when s.type='更正' then 0 else 1 end),s.line_no asc";
                ls_list = sqlcnn.GetSQLJSon(ls_sql);

                foreach (var row in ls_list)
                {
                    string ls_code = ForestJson.GetItem(row, "code");
                    int li_line_no = row.GetInt32("line_no");
                    string ls_barcode = ForestJson.GetItem(row, "barcode");
                    int li_plu = row.GetInt32("isplu");
                    decimal li_amount = row.GetDecimal("amount");
                    decimal sell_price = row.GetDecimal("price");
                    li_kx = row.GetInt32("selltype");
                    ls_mj = "";

                    // Bill.barcode is updated per row before the price check, and the 18-character
                    // test below reads Bill.barcode, not the row variable.
                    Bill.barcode = ls_barcode;

                    // For a PLU barcode of 13 or 18 characters, five digits starting at index 7
                    // are read as a price, scaled by 0.1 or 0.01 by SYS.hjtm_prec and signed like
                    // the amount. For example, 2012345012345 gives 01234, which is 12.34 with the
                    // 0.01 scale, or -12.34 for a negative amount.
                    if (li_plu == (int)Pos_barcode.IsPLU && (ls_barcode.Length == 13 || ls_barcode.Length == 18))
                    {
                        type_fud = Math.Round(decimal.Parse(ls_barcode.Substring(7, 5)) * ((SYS.hjtm_prec == 1) ? 0.1m : 0.01m), 2) * (li_amount < decimal.Zero ? -1 : 1);

                        // For 18-character barcodes with sys_hjtm equal to JEAMOU and
                        // SALE_PRICE_TYPE1 equal to 1, the row amount and an empty ls_mj are kept
                        // unchanged.
                        if (Bill.barcode.Length == 18 && SYS.sys_hjtm == "JEAMOU" && SYS.posetup["SALE_PRICE_TYPE1"] == "1")
                        {
                        }
                        else
                        {
                            // Lines whose selltype is one of the two member-card amount types keep
                            // their quantity and are tagged with the member-card marker. Other
                            // barcode-priced lines pass a zero amount.
                            if (li_kx == (int)TransType.会员卡金额 || li_kx == (int)TransType.会员卡折扣金额)
                            {
                                li_amount = row.GetDecimal("amount");
                                ls_mj = "会员卡";
                            }
                            else
                            {
                                li_amount = default;
                            }
                        }
                    }
                    else
                    {
                        // Non-PLU lines, or barcodes of another length, pass a zero barcode price
                        // together with the row's own amount.
                        type_fud = default;
                    }
                    li_line++;
                    // The is_last flag is true only for the final selected row, counted by
                    // position in ls_list.
                    is_last = (li_line == ls_list.Count);
                    var v = uf_modify_amou(sqlcnn, li_line_no, ls_code, ls_barcode, li_amount, decimal.Zero, sell_price, type_fud, li_plu, is_last, Bill.vip_type, ls_mj);
                    // Any result other than a List<xdic>, including null, aborts the refresh.
                    // Lines already re-priced before the failing one stay as uf_modify_amou left
                    // them.
                    if (v == null || !(v is List<xdic>)) throw new Exception("提取收银结果失败!");
                }
                // After re-pricing, all lines of the bill are read again with item details, not
                // only the re-priced ones, so the caller receives the full current list.
                ls_sql = $@"select 
						s.line_no,
						s.code,
						s.amount,
						s.sum_sell,
						round(s.sum_sell / s.amount,2) as sell_price,
						round(s.sum_sell / s.amount,2) as sale_price,
						commodity.price,
						commodity.memprice,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.nature,
						commodity.provider,
						s.isplu,
						s.selltype,
						s.barcode,
						(case when commodity.nature='联营号' and commodity.price=0 then s.price else 0 end) as price
					from salesitems s,commodity 
					where s.id={Bill.id} and commodity.code=s.code
					order by (case when s.type='更正' then 0 else 1 end),s.line_no asc";
                ls_list = sqlcnn.GetSQLJSon(ls_sql);

                // Totals are taken from Bill after the re-pricing calls and stored in dic next to
                // the line list, before uf_reload_billinfo runs for the same bill id.
                dic["total"] = Bill.total;
                dic["pay_total"] = Bill.pay_total;
                dic["pay_sum"] = Bill.pay_sum;
                dic["salesitems"] = ls_list;
                uf_reload_billinfo(Bill.id, null, true);
            }

            // The result always travels through dic and Bill, never through the return value.
            return null;
        }

        /// <summary>
        /// 按卡号或手机号查询会员卡
        /// </summary>
        public virtual List<xdic> GetCustomeridList(xdic dic, SQLDbConnection sqlcnn = null)
        {
            string ls_cardid = string.Empty, ls_lrc = string.Empty;
            string ls_sql = string.Empty, ls_result = string.Empty, ls_fs = string.Empty;
            int li_ret = 0, li_kx = 0;
            // GetCustomeridList repeats the card resolution of uf_customerid without touching the
            // bill. It needs no Bill.id, checks no card state and returns the list as found, which
            // may be null or empty instead of throwing.
            sqlcnn = sqlcnn ?? sqlca;
            List<xdic> ls_list = null;
            ls_cardid = ForestJson.GetItem(dic, "vip_card");
            if (ls_cardid == string.Empty) ls_cardid = dic.GetString("card_id");
            if (ls_cardid == string.Empty) throw new Exception("未能提取到会员卡信息");

            if (ForestJson.GetItem(dic, "input_fs") == "手机号" || ((ls_cardid.Length == 11) && base_function.IsMobilePhone(ls_cardid)))
            {
                ls_sql = $@"
				select 
					vip_cards.state,
					vip_cards.card_face,
					vip_cards.vip_type,
					(case when vip_cards.VALITIME is null then 'NO' else 'YES' end) as valistate,
					vip_cards.card_type,
					vip_cards.integral_all,
					vip_customers.name as name,
					vip_cards.card_id
				from vip_cards,vip_customers 
				where 
					vip_customers.mobile='{uf_sql_text(ls_cardid)}'
					and vip_cards.customer_id=vip_customers.id
				";
                ls_list = sqlcnn.GetSQLJSon(ls_sql);
            }
            // The fallback cleanup, suffix trimming, single-row card query and two-pass server
            // fetch match uf_customerid step for step.
            if (ls_list == null || ls_list.Count <= 0)
            {
                //清除无关字符
                ls_cardid = ls_cardid.Replace(";", "").Replace("?", "").Replace("+", "");
                ls_cardid = ls_cardid.Replace("；", "").Replace("？", "");

                //提取生日校验码
                int li_pos = ls_cardid.IndexOf("00000000");
                if (li_pos > 0 && ls_cardid.Length >= 16)
                {
                    ls_lrc = ls_cardid.Substring(ls_cardid.Length - 3);
                    ls_cardid = ls_cardid.Substring(0, ls_cardid.Length - 11);
                }

                if (ls_cardid != string.Empty)
                {
                    ls_sql = $@"select 
					vip_cards.state,
					vip_cards.card_face,
					vip_cards.vip_type,
					(case when vip_cards.VALITIME is null then 'NO' else 'YES' end) as valistate,
					vip_cards.card_type,
					vip_cards.integral_all,
					(select name from vip_customers where vip_customers.id=vip_cards.customer_id limit 1) as name,
					vip_cards.card_id,
					vip_cards.lrc
				from vip_cards where card_id='{uf_sql_text(ls_cardid)}' or card_face='{uf_sql_text(ls_cardid)}' order by (case when card_id='{uf_sql_text(ls_cardid)}' then 0 else 1 end) limit 1";
                }

                li_ret = 0;
                // At most two local queries, each empty result followed by a server fetch with a
                // 6000 ms wait.
                while (li_ret <= 1)
                {
                    ls_list = sqlcnn.GetSQLJSon(ls_sql);
                    if (ls_list != null && ls_list.Count > 0) break;
                    AutoResetEvent signal = new AutoResetEvent(false);
                    new Thread(() =>
                    {
                        Thread.CurrentThread.IsBackground = true;
                        try
                        {
                            using (BaseConnection scq = uf_server_connect("ServerConfig"))
                            {
                                xdic js_arg = new xdic { { "PayType", "储值卡" }, { "item", "cardlist" }, { "card_id", ls_cardid }
                                };
                                string ls_json = scq.GetCardMoney(xjson.to_string(js_arg));
                                js_arg = g.xjson.to_object(ls_json) as xdic;
                                if (js_arg != null)
                                {
                                    string ls_tmp_sql = ForestJson.to_sql(js_arg["vip_cards"], "vip_cards", "replace", "", "authcode");
                                    ls_tmp_sql += ForestJson.to_sql(js_arg["vip_customers"], "vip_customers", "replace", "", "mobile1");
                                    if (ls_sql.Length > 10)
                                    {
                                        using (SQLDbConnection sq = sqlcnn.Clone() as SQLDbConnection)
                                        {
                                            sq.Open();
                                            sq.ExecuteSQLTransaction(ls_tmp_sql);
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                        finally
                        {
                            if (signal != null)
                            {
                                try
                                {
                                    signal.Set();
                                }
                                catch { }
                            }
                        }
                    }).Start();
                    signal.WaitOne(6000);
                    signal.Close();
                    signal = null;
                    li_ret++;
                }
            }
            // A null return means the last query failed, and an empty list means no card matched;
            // the caller has to tell these apart.
            return ls_list;
        }

        object sFunc(object obj1, string ls_cardid)
        {
            string ls_sql = string.Empty, ls_result = string.Empty;
            string ls_lrc = string.Empty, ls_sfc = string.Empty;
            List<xdic> row_list = null;
            string iniFile = string.Empty;
            string ls_query_sql = string.Empty;

            // The connection arrives as object and is cast with as, so it must be a
            // SQLDbConnection.
            SQLDbConnection scc = obj1 as SQLDbConnection;
            // The server settings come from an ini file named after the module and placed in the
            // application folder, read from its ServerConfig section.
            iniFile = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName + ".ini";

            // The base query keeps cards whose id differs from their customer id and whose state
            // is normal or blank. SV-type cards are kept only when card_id equals book_id.
            // Disabled customers and the two special customer ids are dropped from the join.
            ls_query_sql = @"select
	vip_cards.card_id as card_id,
	vip_cards.card_face,
	vip_cards.card_face as code,
	ifnull(vip_customers.name,'') as name,
	vip_customers.id_card as id_card,
	vip_customers.homephone as homephone,
	vip_customers.mobile as mobile,
	'' as smallmobile,
	vip_cards.integral_all as integral_all,
	 (case when vip_cards.card_id='{0}' then -9999 
			when vip_cards.card_face='{0}' then -8888 
			when vip_customers.VIP_CARD=vip_cards.card_face then -7777 
			when vip_cards.vip_type='SV' then 9999 else 0 end) as sort,
	vip_cards.state,
	vip_cards.vip_type,
	(case when vip_cards.VALITIME is not null or  vip_cards.agent_type='WX' then 'YES' else 'NO' end) as valistate,
	vip_cards.card_type,
	vip_cards.card_money,
	ifnull(vip_cards.stopdate,'2199-12-31') as stopdate,
	vip_cards.organ
from vip_cards left join vip_customers on vip_customers.id = vip_cards.customer_id and ifnull(vip_customers.state,'')<>'禁用' and vip_customers.id<>'不记名' and vip_customers.id<>'自动新建'
 where  
	vip_cards.card_id<>vip_cards.customer_id   
	and  vip_cards.state in ('','正常','  ',' ') 
	and (vip_cards.vip_type<>'SV' or vip_cards.card_id=vip_cards.book_id)";

            // The input may match card_id, card_face, or the customer's mobile, home phone, ID
            // card or work phone.
            ls_sfc = @"vip_cards.card_id='{0}' or vip_cards.card_face='{0}' or vip_customers.mobile='{0}' or vip_customers.homephone='{0}' or vip_customers.id_card = '{0}' or vip_customers.workphone='{0}'";

            // With FACE_PadLeft set to YES, a card_face also matches when the zero-padded input
            // ends with six zeros plus that card_face, so short faces can be found from longer
            // numbers.
            if (SYS.posetup["FACE_PadLeft"] == "YES") ls_sfc += " or '00000000000000000000000{0}' like concat('%000000',vip_cards.card_face)";

            string ls_card_sql = uf_sql_text(ls_cardid);
            // The condition is formatted first. The base query's own {0} placeholders in the sort
            // column are filled after gf_format_where has added the condition.
            ls_sfc = string.Format(ls_sfc, ls_card_sql);

            ls_sql = base_function.gf_format_where(ls_query_sql, ls_sfc);
            ls_sql = string.Format(ls_sql, ls_card_sql);
            ls_sql += " order by sort asc";
            row_list = scc.GetSQLJSon(ls_sql);
            // On a local hit, the result is the card_id of the lowest-sorted row, not the raw
            // input.
            if (row_list != null && row_list.Count > 0) ls_cardid = row_list[0].GetString("card_id");
            if (row_list == null || row_list.Count <= 0)
            {
                // ls_found is written by the background thread and read only after the wait, and
                // only when the wait did not time out.
                string ls_found = string.Empty;
                AutoResetEvent signal = new AutoResetEvent(false);
                new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    try
                    {
                        using (TeroConnection scq = new TeroConnection())
                        {
                            // This fallback opens its own TeroConnection from the ini file, unlike
                            // the other two lookups, which use uf_server_connect.
                            scq.Open(iniFile, "ServerConfig");
                            xdic js_arg = new xdic { { "PayType", "储值卡" }, { "item", "cardlist" }, { "card_id", ls_cardid }
                            };
                            ls_result = scq.GetCardMoney(xjson.to_string(js_arg));
                            js_arg = xjson.to_object(ls_result) as xdic;
                            if (js_arg != null)
                            {
                                ls_sql = ForestJson.to_sql(js_arg["vip_cards"], "vip_cards", "replace", "", "authcode");
                                ls_sql += ForestJson.to_sql(js_arg["vip_customers"], "vip_customers", "replace", "", "mobile1");
                                if (ls_sql.Length > 10)
                                {
                                    using (SQLDbConnection sq = scc.Clone() as SQLDbConnection)
                                    {
                                        sq.Open();
                                        sq.ExecuteSQLTransaction(ls_sql);
                                    }
                                }

                                // Among the server's cards, one whose card_id equals the reply's
                                // card_id is picked first, then one whose card_face equals it. If
                                // vip_cards is not an object array, the ordering throws and is
                                // swallowed, leaving ls_found empty.
                                var list = (js_arg["vip_cards"] as object[]).OrderBy(row => (row as xdic).GetString("card_id") == js_arg.GetString("card_id") ? 0 : 9999).ThenBy(row => (row as xdic).GetString("card_face") == js_arg.GetString("card_id") ? 0 : 9999);
                                ls_found = (list.FirstOrDefault() as xdic)?.GetString("card_id") ?? string.Empty;
                            }
                        }
                    }
                    catch { }
                    finally
                    {
                        if (signal != null)
                        {
                            try
                            {
                                signal?.Set();
                            }
                            catch { }
                        }
                    }
                }).Start();
                // The wait here is capped at 4 seconds. If it times out or the lookup fails, no
                // card is found.
                bool lb_done = signal.WaitOne(4000);
                signal.Close();
                signal = null;
                // A timeout drops whatever the thread may still produce, so a slow server gives an
                // empty card.
                ls_cardid = lb_done ? ls_found : string.Empty;
            }

            // An empty result becomes a WarningException, so callers always get either a card_id
            // or an exception.
            if (ls_cardid == string.Empty) throw new Jalmevik.WarningException("无效的会员卡卡号");

            return ls_cardid;
        }

        private static string uf_sql_text(string value)
        {
            // Null becomes an empty string. Backslashes are doubled first, then single quotes, so
            // O'Neil\ becomes O''Neil\\ inside the quoted SQL literal.
            return value == null ? string.Empty : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        public void uf_errormsg(string ls_info)
        {
            // Always throws, so control never returns to the caller.
            throw new Exception(ls_info);
        }

        /// <summary>
        /// The body is empty, so a call shows nothing and does not stop execution.
        /// </summary>
        public void uf_errornowait(string ls_info)
        {
        }

        public async Task uf_errorwait(string ls_info)
        {
            // Passes the message to iw_parent with false as the second argument and awaits it.
            await iw_parent?.uf_errorwait(ls_info, false);
        }
        public async Task uf_errorwait(Exception ex)
        {
            // Passes the exception object itself to iw_parent, not a message string.
            string ls_info = string.Empty;
            await iw_parent?.uf_errorwait(ex, false);
        }

        public xdic uf_execute_fq(xdic js)
        {
            string ls_exist = string.Empty;
            DateTime ld_selldate = DateTime.Now;
            string ls_busdate = string.Empty;
            string ls_day = string.Empty;
            string ls_sql = string.Empty, ls_json;
            decimal money = 0;
            decimal row_num = 0, li_total = 0;
            string ls_type = string.Empty;
            List<xdic> row_list = null;
            decimal li_num = 1;
            StringBuilder sb = new StringBuilder();
            string li_type = string.Empty;
            List<xdic> js_list = null;
            ld_selldate = js.GetDateTime("selldate");
            // The order key joins the sale date as yyyyMMdd, posid and receipt with commas. It is
            // stored as orderid on every row written below and used for the duplicate checks.
            li_type = ld_selldate.ToString("yyyyMMdd") + "," + js.GetString("posid") + "," + js.GetString("receipt");
            // Receipts with a sale date more than two days before now are refused before any
            // lookup.
            if (ld_selldate < DateTime.Now.AddDays(-2)) throw new ServerWarningException("收银日期无效!");
            // An existing account_wkq row, or a state 1 account_card row, with the same order key
            // means this receipt was already handled, and a second run is refused.
            ls_json = $"select 1 from {sqlca.Database}.account_wkq where orderid='{uf_sql_text(li_type)}'";
            ls_exist = sqlca.GetString(ls_json);
            if (ls_exist != string.Empty) throw new ServerWarningException("该张小票,已经进行过送券!");
            ls_json = $"select 1 from {sqlca.Database}.account_card where orderid='{uf_sql_text(li_type)}' and state=1";
            ls_exist = sqlca.GetString(ls_json);
            if (ls_exist != string.Empty) throw new ServerWarningException("该张小票,已经进行过送券!");

            // Issuing runs only when ReturnGoods equals the Y value. Any other value returns OK
            // with nothing written.
            if (js.GetInt32("ReturnGoods") != ((int)hq_help.YesNo.Y))
            {
                js["ReturnCode"] = "OK";
                return js;
            }
            js_list = js["Result"] as List<xdic>;
            foreach (var js_fq in js_list)
            {
                money = js_fq.GetDecimal("send_money");
                ls_type = js_fq.GetString("ttype");
                // The two rebate ttype values produce an account_card row and its backup copy
                // instead of coupons. Without a card_id, the entry is skipped silently.
                if (ls_type == "送返利" || ls_type == "返利")
                {
                    if (js.GetString("card_id") == string.Empty)
                    {
                        continue;
                    }
                    var js_m = new xdic();

                    js_m["organ"] = js["organ"];
                    js_m["book_id"] = js["book_id"];
                    js_m["card_id"] = js["card_id"];
                    js_m["card_face"] = js["card_face"];
                    js_m["card_type"] = js_fq["ttype"];
                    // The card number joins a millisecond timestamp, the last two characters of
                    // the receipt and li_num as three digits.
                    js_m["card_num"] = DateTime.Now.ToString("yyMMddHHmmssfff") + xapi.right(js.GetString("receipt"), 2) + li_num.ToString("000");
                    js_m["recdate"] = DateTime.Now;
                    // This state value is overwritten by the numeric state assigned a few lines
                    // below, and the numeric value is the one written.
                    js_m["state"] = "正常";

                    js_m["busdate"] = DateTime.Now;
                    js_m["billid"] = js.GetString("posid") + " " + js.GetString("receipt");
                    js_m["posid"] = js["posid"];
                    js_m["receipt"] = js["receipt"];
                    js_m["resume"] = "消费赠送";
                    js_m["nature"] = "05";
                    js_m["acceptid"] = "";
                    // sum_sell1 is used when it is positive, otherwise sum_sell.
                    js_m["sum_sell"] = js.GetDecimal("sum_sell1") > decimal.Zero ? js["sum_sell1"] : js["sum_sell"];
                    js_m["money"] = js_fq["send_money"];
                    js_m["state"] = 1;     //状态,0未领取,1:未付款,2:已付款
                    js_m["statu"] = 0;  //使用状态,0未使用，1:已使用
                    js_m["depart"] = "";
                    js_m["receid"] = js["receid"];
                    js_m["orderid"] = li_type;
                    js_m["kd"] = base_function.GenerateGUID().ToLower();
                    ls_json = ForestJson.to_sql(js_m, sqlca.Database + ".account_card", "", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,cs,kd");
                    sb.AppendLine(ls_json);
                    ls_json = ForestJson.to_sql(js_m, sqlca.Database + ".account_card_bak", "", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,cs,kd");
                    sb.AppendLine(ls_json);
                }
                else
                {
                    // A coupon ttype must name a wkq_type row, and that row is reused as the
                    // template for every coupon of this entry.
                    ls_sql = $"select * from {sqlca.Database}.wkq_type where id='{uf_sql_text(ls_type)}'";
                    row_list = sqlca.GetSQLJSon(ls_sql);
                    if (row_list == null || row_list.Count <= 0) throw new ServerWarningException("送券类型无效,请检查送券规则!");
                    var ls_y = row_list[0];

                    // The face value must be positive, and send_money must be a whole multiple of
                    // it. For example, 60 over 20 gives 3 coupons, while 50 over 20 gives 2.5 and
                    // is refused.
                    if (ls_y.GetDecimal("card_money") <= 0m) throw new ServerWarningException("券信息配置不正确!");
                    row_num = Math.Round(money / ls_y.GetDecimal("card_money"), 2);
                    if (row_num != Math.Round(row_num, 0)) throw new ServerWarningException("券/送券信息配置不正确!");
                    // Only the system coupon type is accepted, and this check runs after the count
                    // is computed.
                    if (ls_y.GetString("type") != "系统卡券") throw new ServerWarningException("卡券必须为系统卡券才支持本功能!");

                    li_num = 1;
                    var plist = new List<xdic>();
                    // The loop writes row_num coupons. Each gets a wkq_list row, an account_wkq
                    // row and its backup copy, all built from the same mutated template
                    // dictionary.
                    while (li_num <= row_num)
                    {
                        ls_y["organ"] = js["organ"];
                        ls_y["card_id"] = js["card_id"];
                        ls_y["card_type"] = js_fq["ttype"];
                        ls_y["card_num"] = DateTime.Now.ToString("yyMMddHHmmssfff") + xapi.right(js.GetString("receipt"), 2) + li_num.ToString("000");
                        ls_y["recdate"] = DateTime.Now;
                        ls_y["state"] = "正常";

                        ls_json = ForestJson.to_sql(ls_y, sqlca.Database + ".wkq_list", "", "organ,card_id,card_type,card_num,card_money,recdate,startdate,enddate,state");
                        sb.AppendLine(ls_json);

                        ls_y["busdate"] = DateTime.Now;
                        ls_y["billid"] = js.GetString("posid") + " " + js.GetString("receipt");
                        ls_y["posid"] = js["posid"];
                        ls_y["receipt"] = js["receipt"];
                        ls_y["resume"] = "消费送券";
                        ls_y["nature"] = "";
                        ls_y["acceptid"] = "";
                        ls_y["sum_sell"] = js.GetDecimal("sum_sell1") > decimal.Zero ? js["sum_sell1"] : js["sum_sell"];
                        ls_y["money"] = ls_y["card_money"];
                        ls_y["state"] = 1;     //状态,0未领取,1:未付款,2:已付款
                        ls_y["depart"] = "";
                        ls_y["orderid"] = li_type;
                        ls_y["kd"] = base_function.GenerateGUID().ToLower();
                        ls_json = ForestJson.to_sql(ls_y, sqlca.Database + ".account_wkq", "", "busdate,card_id,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
                        sb.AppendLine(ls_json);
                        ls_json = ForestJson.to_sql(ls_y, sqlca.Database + ".account_wkq_bak", "", "busdate,card_id,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
                        sb.AppendLine(ls_json);
                        // With a member card, an update fills book_id and card_face on the new
                        // account_wkq row from vip_cards, matched by this coupon's card_num.
                        if (js.GetString("card_id") != string.Empty)
                        {
                            ls_exist = $"update {sqlca.Database}.account_wkq inner join {sqlca.Database}.vip_cards vip_cards on vip_cards.card_id='{uf_sql_text(Convert.ToString(js["card_id"]))}'\r\n\t\t\t\t\t\t\tset {sqlca.Database}.account_wkq.book_id=vip_cards.book_id,{sqlca.Database}.account_wkq.card_face=vip_cards.card_face\r\n\t\t\t\t\t\twhere account_wkq.card_num='{ls_y["card_num"]}';";
                            sb.AppendLine(ls_exist);
                        }

                        li_num++;
                        // A clone is stored because ls_y is changed on the next pass. Each list
                        // entry keeps its own card_num, and the list is returned to the caller
                        // inside js_fq.
                        plist.Add(ForestJson.Clone(ls_y));
                    }
                    js_fq["List"] = plist;
                }
            }
            // Nothing is written until every entry is validated. An exception in any entry
            // discards the whole batch, and the length check skips the execution when no statement
            // was added.
            if (sb.Length > 10)
            {
                // A failed transaction throws the connection's stored exception, or a new one
                // carrying its error message.
                if (!sqlca.ExecuteSQLTransaction(sb.ToString())) throw sqlca.ex ?? new Exception("执行送券失败:" + sqlca.ErrorMessage);
            }
            js["ReturnCode"] = "OK";
            return js;
        }
    }
}
