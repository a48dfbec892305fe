/*
 * Handles cashier key actions on the open bill held in Bill: overriding the unit price of the last
 * entered line, switching a bill into and out of return mode, and suspending or resuming bills.
 * Each handler checks Bill state and the typed input in iCommand, runs MySQL statements through
 * sqlca, and reports problems through uf_errorwait or uf_errornowait, returning 1 on success and 0
 * otherwise. The return handler can rebuild a bill from an earlier receipt by merging local backup
 * rows with rows fetched from a server on a background thread under a timeout, then writes return
 * lines and card payments in one transaction. After any return-state change, uf_refresh_returnbill
 * recomputes totals and reloads the bill display.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using g;
using MySqlConnector;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		/// <summary>
		/// Sets a typed unit price on the last entered line (Bill.lastrow), and only when its
		/// commodity has a stored price of zero. The repricing itself is delegated to
		/// uf_modify_amou in "price" mode, and the item and total panels are then redrawn from its
		/// result.
		/// </summary>
		public async Task<int> ue_key_price()
		{
			decimal ld_comm_price = 0m;
			string ls_code = string.Empty;
			decimal ld_amount = 0m;
			decimal ld_sum_sell = 0m;
			int li_line_no = 0;
			int li_isplu = 0;
			string ls_barcode = string.Empty;
			string ls_nature = string.Empty;
			string ls_sql = string.Empty;

			// A bill must exist and hold at least one line, and states above 1 are refused, so the
			// price can only be changed while items are being entered.
			if (Bill.id <= 0 || Bill.lastrow <= 0)
			{
				uf_errornowait("未录入商品");
				return 0;
			}

			if (Bill.state > 1)
			{
                string ls_staname = uf_get_staname(Bill.state);
				uf_errorwait("当前处于" + ls_staname + "状态,不允许进行此项操作");
				return 0;
			}

            if (!base_function.IsNumber(iCommand))
            {
				uf_errornowait("价格输入错误");
				return 0;
			}
			decimal ld_price = decimal.Parse(iCommand);
            // The accepted price range is greater than 0 and at most 9999999; anything else gets
            // the same error message as non-numeric input.
            if (ld_price <= 0m)
			{
				uf_errornowait("价格输入错误");
				return 0;
			}
			if (ld_price > 9999999)
			{
				uf_errornowait("价格输入错误");
				return 0;
			}

			// Reads only the last line of the bill, and only when its commodity has price 0 and is
			// not disabled. Voided or deleted lines give no row, which leaves every local at its
			// default.
			ls_sql = string.Format($@"select 
					salesitems.line_no,
					commodity.code,
					(case when ifnull(salesitems.barcode,'')='' then salesitems.code else salesitems.barcode end) as barcode, 
					commodity.nature,
					commodity.price,
					salesitems.amount,
					salesitems.sum_sell,
					ifnull(salesitems.isplu,0) as isplu
				from salesitems,commodity 
			where salesitems.id={Bill.id} 
				and salesitems.line_no={Bill.lastrow} 
				and salesitems.type not in ('作废','删除')
				and commodity.code=salesitems.code 
				and commodity.price=0 
				and commodity.state<>'禁用'");
			using (IDataReader dr = sqlca.GetReader(ls_sql))
			{
				if (dr.Read())
				{
					li_line_no = (dr.IsDBNull(0) ? 0 : dr.GetInt32(0));
					ls_code = (dr.IsDBNull(1) ? "" : dr.GetString(1));
					ls_barcode = (dr.IsDBNull(2) ? "" : dr.GetString(2));
					ls_nature = (dr.IsDBNull(3) ? "" : dr.GetString(3));
					ld_comm_price = (dr.IsDBNull(4) ? 0m : dr.GetDecimal(4));
					ld_amount = (dr.IsDBNull(5) ? 0m : dr.GetDecimal(5));
					ld_sum_sell = (dr.IsDBNull(6) ? 0m : dr.GetDecimal(6));
					li_isplu = (dr.IsDBNull(7) ? 0 : dr.GetInt32(7));
				}
			}
			// Because the query already requires commodity.price=0, ld_comm_price is 0 whether or
			// not a row was read. The test therefore passes only when the nature read back is 联营号;
			// for example, a missing row leaves ls_nature empty and is rejected.
			if ((ls_nature != "联营号" || ls_nature == "单品") && ld_comm_price == 0m)
			{
				uf_errorwait("仅联营号商品才能使用联营单价功能!");
				return 0;
			}
			var result = uf_modify_amou(sqlca, li_line_no, ls_code, ls_barcode, ld_amount, ld_sum_sell, ld_price, 0m, li_isplu, true, Bill.vip_type, "price");
			// uf_modify_amou is expected to return a List<xdic>; any other result, including null,
			// is treated as a failure.
			if (result == null || !(result is List<xdic>))
			{
				uf_errorwait("提取收银结果失败!");
				return 0;
			}
			iw_parent?.DisplayItemInfo(result, "");
			iw_parent?.DisplayTotalInfo(Bill.ExportJson(), "");
			return 1;
		}


		/// <summary>
		/// Quantity entry follows the same path as the amount key.
		/// </summary>
		public int ue_key_quantity()
		{
			return ue_key_amount();
		}

        /// <summary>
        /// Reprinting runs the same flow as bill recall.
        /// </summary>
        public async Task<int> ue_key_reprint()
        {
            return await ue_key_billrecur();
        }
        /// <summary>
        /// Toggles return mode on the current bill or starts a return from an earlier receipt. A
        /// typed 8- or 16-digit number selects the receipt path; otherwise the current bill's lines
        /// are marked as returns. Both paths finish with the shared checks and the transaction that
        /// sets returngoods to -1.
        /// </summary>
        public async Task<int> ue_key_returngoods()
        {
			int li_rc = 0;
			string ls_sql = string.Empty;
			string ls_str = string.Empty;
			string ls_startdate = string.Empty;
			string ls_enddate = string.Empty;
			string ls_selldate = string.Empty;
			string ls_receipt = string.Empty;
			string ls_roomid = string.Empty;
			string ls_result = string.Empty;
			decimal ld_card_money = 0m;

			xdic dic = null;

			string ls_mode = "local";
			string ls_posid = string.Empty;

			StringBuilder sb = new StringBuilder();

            xdic rs = new xdic();

			List<xdic> list = null;
			int li_line_no = 1;
			var ib_choose = false;

			// Bills for expense income or expense entries, and bills holding any of the listed
			// special item codes, cannot be returned.
			ls_str = $"select 1 from sales where id={Bill.id} and roomid in ('费用收入','费用支出');";
            if (Bill.id > 0 && sqlca.Exists(ls_str))
            {
				uf_errorwait("当前状态不允许退货!");
				return 0;
			}
			ls_str = $"select 1 from salesitems where id={Bill.id} and code in ('26666666','29999999','28888888','27777777')";
			if (Bill.id > 0 && sqlca.Exists(ls_str))
			{
				uf_errorwait("当前状态不允许退货!");
				return 0;
			}

			// For one corporation id, return mode cannot be entered once items are on the bill.
			if (Bill.lastrow > 0 && SYS.corpid == "502179")
			{
				uf_errorwait("当前客户仅支持小票退货!");
				return 0;
			}

			// Pressing the key again on a bill already in return mode (ReturnGoods == -1) switches
			// it back to sale: returngoods becomes 1, the return link in roomid is cleared, and 退货
			// lines go back to 单品销售.
			if (Bill.id > 0 && Bill.lastrow > 0 && Bill.ReturnGoods == -1)
			{
				ls_sql = "update sales set returngoods = 1,roomid='' where id=" + Bill.id.ToString() + ";";
				ls_sql += "update salesitems set type='单品销售' where id = " + Bill.id.ToString() + " and type in ('退货');";
				try
				{
					sqlca.ExecuteTransaction(ls_sql);
					Bill.pay_total = Math.Round(Bill.pay_total, 2);
				}
				catch (Exception ex4)
				{
					uf_errorwait(ex4.Message);
					return 0;
				}
				Bill.ReturnGoods = 1;
				uf_errornowait("当前已切换到销售状态!");
				return uf_refresh_returnbill();
			}

			if ((iCommand.Length == 16 || iCommand.Length == 8) && base_function.IsNumber(iCommand))
			{
                // An 8-digit input is a bare receipt number, searched from one month ago through
                // today. A 16-digit input is a yyyyMMdd sale date followed by the 8-digit receipt,
                // and that single day is searched.
                if (iCommand.Length == 8)
                {
					ls_receipt = iCommand;
					ls_selldate = DateTime.Today.ToString("yyyy-MM-dd");
					ls_startdate = DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd");
					ls_enddate = DateTime.Today.ToString("yyyy-MM-dd");
				}
				else
				{
					ls_selldate = iCommand.Substring(0, 4) + "-" + iCommand.Substring(4, 2) + "-" + iCommand.Substring(6, 2);
                    ls_startdate = ls_selldate;
                    ls_enddate = ls_selldate;
					if (!base_function.IsDate(ls_selldate))
					{
						uf_errorwait("无效输入！");
						return 0;
					}
					ls_receipt = iCommand.Substring(8, 8);
					if (!base_function.IsNumber(ls_receipt) || ls_receipt.IndexOf(".") >= 0)
					{
						uf_errorwait("无效输入！");
						return 0;
					}
				}
				// A fresh bill must be created and still be empty, because the original lines are
				// inserted under its id.
				li_rc = uf_initial_bill();
				if (li_rc != 1)
				{
					uf_errorwait("生成票据失败！");
					return 0;
				}
				if (Bill.lastrow > 0)
				{
					uf_errorwait("已录入商品,不允许进行本项操作!");
					return 0;
				}

                // The end date is made inclusive by comparing against the next day. Voided,
                // deleted and already-returned rows are excluded.
                ls_sql = string.Format(@"select 
						sell_waste_bak.*,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.sort,
						commodity.provider
					from sell_waste_bak,commodity
					where sell_waste_bak.receipt='{0}' 
						and sell_waste_bak.selldate>='{1}' and sell_waste_bak.selldate<date_add('{2}',interval 1 day)
						and sell_waste_bak.type not in ('作废','删除') 
						and sell_waste_bak.type<>'退货'
						and commodity.code=sell_waste_bak.code", ls_receipt, ls_startdate, ls_enddate);

				list = sqlca.GetSQLJSon(ls_sql);
				// This condition is always true, so the server lookup runs even when local rows
				// were found. The caller waits up to 8 seconds for it.
				if (list == null || list.Count <= 0 || true)
				{
					using var signal = new AutoResetEvent(false);
					bool lb_timeout = false;
					new Thread(() =>
					{
						Thread.CurrentThread.IsBackground = true;
						try
						{
							BaseConnection p = uf_server_connect("ServerConfig");
							dic = new xdic("selldate", ls_selldate, "startdate", ls_startdate, "enddate", ls_enddate, "receipt", ls_receipt, "organ", SYS.Organ);
							var ls_reply = p.GetReceiptList(dic);
							var rsx = xjson.to_object(ls_reply) as xdic;
							if (rsx.GetString("ReturnCode") != "OK") return;
							var list1 = (rsx["Result"] as object[]).Cast<xdic>().ToList();
							// kd is the row key for the merge. Server rows are appended only when
							// their kd is absent locally. An empty local result is replaced
							// outright. A reply after the caller stopped waiting is not merged.
							lock (signal)
							{
								if (lb_timeout) return;
								if (list == null || list.Count <= 0)
								{
									list = list1;
								}
								else
								{
									var kdss = list.Select(row => row.GetString("kd"));
									var list2 = list1.FindAll(row => !kdss.Contains(row.GetString("kd")));
									if (list2 != null && list2.Count > 0) list.AddRange(list2);
								}
							}
						}
						catch (Exception ex)
						{
							uf_errornowait(ex.Message);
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
					// Setting lb_timeout under the same lock stops a late reply from changing list
					// while the code below reads it.
					if (!signal.WaitOne(8000))
						lock (signal) lb_timeout = true;
				}
				if (list == null || list.Count() <= 0)
				{
					uf_errornowait("未找到对应的小票号!");
					return 0;
				}

				// Rows may come from several tills that share a receipt number, so they are
				// grouped by posid and receipt. Each group becomes a summary row whose total sums
				// sum_sell over the sale, return and correction types.
				var groups = list.GroupBy(row => new { posid = row.GetString("posid"), receipt = row.GetString("receipt") });
				List<xdic> rss = new List<xdic>();
                foreach (var group in groups)
                {
					xdic rl = new xdic();
					rl["posid"] = group.Key.posid;
					rl["receipt"]= group.Key.receipt;
					rl["id"] = group.Key.receipt;
					rl["Suspend"] = 9;
					// Rows outside the group contribute an empty string, so Max yields the group's
					// greatest card value. Likewise, the 2099 date in the next Min yields the
					// group's earliest sale date.
					rl["cardid"] = list.Max(row => row.GetString("posid") == group.Key.posid && row.GetString("receipt") == group.Key.receipt ? row.GetString("cardid") : "");
					rl["card_face"] = list.Max(row => row.GetString("posid") == group.Key.posid && row.GetString("receipt") == group.Key.receipt ? row.GetString("card_face") : "");
					rl["selldate"] = list.Min(row => row.GetString("posid") == group.Key.posid && row.GetString("receipt") == group.Key.receipt ? row.GetDateTime("selldate") : new DateTime(2099, 12, 31));
					// The type is matched as a substring of the comma-separated list, so 单品销售, 退货
					// and 更正 rows all count.
					rl["total"] = list.Sum(row => row.GetString("posid") == group.Key.posid && row.GetString("receipt") == group.Key.receipt && "单品销售,退货,更正".IndexOf(row.GetString("type")) >= 0 ? row.GetDecimal("sum_sell") : 0m);
					if (rl.GetDecimal("total") != 0) rss.Add(rl);
                }
                // Groups whose total is zero are dropped. When none remain the method returns 0
                // without a message; otherwise only the first group is used and stored in
                // Bill.oldReceipt.
                if (rss.Count <= 0) return 0;
				rs = rss[0];
				Bill.oldReceipt = rs;

				var rows = list.Where(row => row.GetString("posid") == rs.GetString("posid") && row.GetString("receipt") == rs.GetString("receipt") && "单品销售,退货,更正".IndexOf(row.GetString("type")) >= 0);
				li_line_no = 1;
				var salestender = list.Where(row => row.GetString("posid") == rs.GetString("posid") && row.GetString("receipt") == rs.GetString("receipt") && row.GetString("type") == "付款");
				// Each original line is renumbered from 1 under the new bill id and typed as 退货.
				// The unit price is recomputed from the line total: for example, sum_sell 10.00
				// over amount 3 gives sell_price 3.33.
				foreach (var item in rows)
				{
					item["id"] = Bill.id;
					item["line_no"] = li_line_no;
					item["selldate"] = DateTime.Now;
					item["sum_price"] = item["sum_sell"];
					item["sell_price"] = Math.Round(item.GetDecimal("sum_sell") / item.GetDecimal("amount"), 2);
					item["pay_info"] = "";
					item["type"] = "退货";
					item["sale_price"]=item["sell_price"];
					li_line_no++;
				}
				// The insert text is only collected in sb here; it runs later together with the
				// return-mode updates.
				ls_sql = ForestJson.to_sql(rows, "salesitems", "", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,barcode,uncode,seller,pay_info");
				sb.AppendLine(ls_sql);
				li_line_no = 1;
				// Only 提货卡 payments in region 05 with a positive amount and a card id are copied,
				// each one carrying the card's current balance.
				var pss = salestender.Where(row => row.GetString("payment") == "提货卡" && row.GetString("region") == "05" && row.GetDecimal("sum_sell") > 0m && row.GetString("cardid") != string.Empty);
				foreach (var ps in pss)
				{
					if (ps == null) continue;

					AutoResetEvent signal1 = new AutoResetEvent(false);
					decimal ld_bag_money = 0;
					bool lb_done = false;
					// Fetches fresh card, customer and bag records from the server and stores them
					// locally with replace. The nature-05 bag balance is summed as it goes, and
					// lb_done is set once bag data has arrived.
					new Thread(() =>
					{
						Thread.CurrentThread.IsBackground = true;
						try
						{
							using BaseConnection p = uf_server_connect("ServerConfig");

							StringBuilder sb1 = new StringBuilder();
							string ls_sql1 = string.Empty;
							var item = new xdic("PayType", "储值卡", "item", "cardlist不用会员卡方案", "card_id", ps.GetString("cardid"), "nature", "00,01,02");
							var ls_reply = p.GetCardMoney(xjson.to_string(item));
							item = xjson.to_object(ls_reply) as xdic;
							if (item != null) {
								if (item["vip_cards"] != null)
								{
									ls_sql1 = ForestJson.to_sql(item["vip_cards"], "vip_cards", "replace", "", "authcode");
									sb1.AppendLine(ls_sql1);
								}
								if (item["vip_customers"] != null)
								{
									ls_sql1 = ForestJson.to_sql(item["vip_customers"], "vip_customers", "replace", "", "mobile1");
									sb1.AppendLine(ls_sql1);
								}
								if (item["vip_bags"] != null)
								{
									ls_sql1 = ForestJson.to_sql(item["vip_bags"], "vip_bags", "replace");
									sb1.AppendLine(ls_sql1);

									ld_bag_money = ((item["vip_bags"] as object[]).Sum(row => (row as xdic).GetString("nature") == "05" ? (row as xdic).GetDecimal("card_money") : 0m));
									lb_done = true;
								}
								if (sb1.Length > 10)
								{
									using SQLDbConnection ls_database = sqlca.Clone() as SQLDbConnection;
									ls_database.Open();
									ls_database.ExecuteSQLTransaction(sb1.ToString());
								}
							}
						}
						catch (Exception ex)
                        {
							xerr.save_exception(ex);
						}
						finally
                        {
                            if (signal1 != null)
                            {
								try
								{
									signal1.Set();
								}
								catch
								{
								}
							}
                        }
					}).Start();
					// If the server does not answer within 2 seconds or sends no bag data, the
					// balance is read from the local vip_bags rows linked to the card instead.
					if (!signal1.WaitOne(2000) || !lb_done)
					{
						ls_sql = $@"select sum(vip_bags.card_money) from vip_bags inner join vip_cards on vip_cards.card_id='{uf_sqlstr(ps.GetString("cardid"))}' and vip_cards.book_id=vip_bags.book_id
						where vip_bags.nature='05'";
						ld_card_money = sqlca.GetDecimal(ls_sql);
					}
					else
						ld_card_money = ld_bag_money;
					signal1.Close();
					signal1 = null;
					// Payment rows are numbered from 1 on their own and inserted with status -1
					// and sum_price 0.
					ps["id"] = Bill.id;
					ps["line_no"] = li_line_no;
					ps["selldate"] = DateTime.Now;
					ps["sum_price"] = 0;
					ps["cardtype"] = ps["region"];
					ps["organ"] = SYS.Organ;
					ps["status"] = -1;
					ps["acceptid"] = "";
					ps["card_money"] = ld_card_money;
					ls_sql = ForestJson.to_sql(ps, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,discount,cardtype,cardid,card_face,acceptid,card_money,organ,billid,status");
					sb.AppendLine(ls_sql);
					li_line_no++;
				}

				// The new bill records the original receipt number in roomid and takes over its
				// card id and face value.
				ls_sql = string.Format("update sales set roomid='{1}',cardid='{2}',card_face='{3}' where id={0};", Bill.receipt, ls_receipt, uf_sqlstr(Bill.oldReceipt.GetString("cardid")), uf_sqlstr(Bill.oldReceipt.GetString("card_face")));
				sb.AppendLine(ls_sql);
				// When the current bill has no member yet, the original card becomes the bill's
				// member and the card's vip_type is copied into sales.cardtype.
				if (Bill.vip == string.Empty && Bill.oldReceipt.GetString("cardid") != string.Empty)
				{
					ls_sql = string.Format(@"update sales inner join vip_cards on vip_cards.card_id='{1}'
						set sales.cardtype=vip_cards.vip_type where sales.id={0};", Bill.receipt, uf_sqlstr(Bill.oldReceipt.GetString("cardid")));
					sb.AppendLine(ls_sql);
					Bill.vip = Bill.oldReceipt.GetString("cardid");
				}
				ls_sql = string.Format("update sales_bak set roomid='{1}' where id={0};", Bill.receipt, ls_receipt);
				sb.AppendLine(ls_sql);
				ls_sql = sb.ToString();

				// The original order's debittype, payment and trade number are fetched on a thread
				// that is never waited on, so these Bill.oldReceipt fields may be filled only
				// after this method returns. If the server reply has an empty proresult, local
				// vip_orders within one day of the original sale time are searched.
				new Thread(() =>
                {
					Thread.CurrentThread.IsBackground = true;
					try
                    {
						BaseConnection p = uf_server_connect("ServerConfig");
						dic = rs;
						ls_result = p.GetVipOrderInfo(dic);
						rs = xjson.to_object(ls_result) as xdic;
						if (rs.GetString("ReturnCode") != "OK") return;
						var ls2 = (rs["Result"] as object[]).Cast<xdic>().ToList();
						if (ls2 == null || ls2.Count <= 0) return;
						ls_result = ls2.FirstOrDefault()?.GetString("proresult");
						if (ls_result == string.Empty)
                        {
							using var p1 = sqlca.Clone() as SQLDbConnection;
							p1.Open();
							string ls_sql1 = $"select * from vip_orders where busdate>='{dic.GetDateTime("selldate").ToString("yyyy-MM-dd HH:mm:ss")}' and busdate<=date_add('{dic.GetDateTime("selldate").ToString("yyyy-MM-dd HH:mm:ss")}',interval 1 day) and receipt='{uf_sqlstr(dic.GetString("receipt"))}' and posid='{uf_sqlstr(dic.GetString("posid"))}' ";
							ls2 = p1.GetSQLJSon(ls_sql1);
							ls_result = ls2.FirstOrDefault()?.GetString("proresult");
						}
						var json = xjson.to_object(ls_result) as xdic;
                        if (json != null)
                        {
							string ls_order = json.GetString("order_sn");
							// order_sn is preferred; trade_no is used when order_sn is empty.
							if (ls_order == string.Empty) ls_order = json.GetString("trade_no");
							dic = ls2.FirstOrDefault();
							Bill.oldReceipt["debittype"] = dic.GetString("debittype");
							Bill.oldReceipt["payment"] = dic.GetString("payment");
							Bill.oldReceipt["trade_no"] = ls_order;
						}
					}
					catch(Exception ex)
                    {
						xerr.save_exception(ex);
					}
				}).Start();
			}
			else
			{
				// Without a receipt number the current bill must exist and have a positive total.
				if (Bill.id <= 0) return 0;

				if (Bill.total <= 0)
				{
					uf_errorwait("未录入商品或商品总金额为0,不允许退货!");
					return 0;
				}
			}
			// Both paths require that no payment has been taken and that the lines pass
			// uf_salesitems_verify. Member top-up and card issue bills are also refused.
			if (Bill.paid > 0m)
			{
				uf_errorwait("已进入付款状态,不允许更改销售状态!");
				return 0;
			}
			li_rc = uf_salesitems_verify(null);
			if (li_rc != 1)
			{
				uf_errorwait(Errmsg);
				return 0;
			}
			ls_str = string.Format($"select 1 from salestender where id={Bill.id}");
			if (sqlca.Exists(ls_str))
			{
				uf_errorwait("已进入付款状态,不允许执行此项操作!");
				return 0;
			}

			ls_str = $"select 1 from sales where id={Bill.id} and roomid in ('会员充值','会员办卡')";
			if (sqlca.Exists(ls_str))
			{
				uf_errorwait("会员充值状态不允许退货!");
				return 0;
			}
			ls_str = $"select 1 from salesitems where id={Bill.id} and code in ('26666666','27777777','28888888')";
			if (sqlca.Exists(ls_str))
			{
				uf_errorwait("会员充值状态不允许退货!");
				return 0;
			}
			// In the receipt path ls_sql already holds the batched inserts from sb, so the copied
			// lines, payments and the return flags are committed in one transaction. In the other
			// path it starts empty.
			ls_sql = ls_sql + "update sales set returngoods = -1 where id=" + Bill.id.ToString() + ";";
			// Every line except corrections, voids and deletions becomes a return line.
			ls_sql += "update salesitems set type='退货' where id = " + Bill.id.ToString() + " and type not in ('更正','作废','删除');";
			if (Bill.oldReceipt != null)
			{
				ls_sql += $"update sales set roomid='{uf_sqlstr(Bill.oldReceipt.GetString("receipt"))}' where id={Bill.id};";
			}
			try
			{
				sqlca.ExecuteTransaction(ls_sql);
				Bill.pay_total = Math.Round(Bill.pay_total, 2);
			}
			catch (Exception ex3)
			{
				uf_errorwait(ex3.Message);
				return 0;
			}
			Bill.ReturnGoods = -1;
			return uf_refresh_returnbill();
		}

		/// <summary>
		/// Reloads the last line number and the line total sum for the bill, sets pay_total equal
		/// to the total, moves the bill to state 4 and redraws it. It always returns 1.
		/// </summary>
		private int uf_refresh_returnbill()
		{
			string ls_sql = "select max(line_no),sum(sum_sell) from salesitems where id=" + Bill.receipt;
			using (IDataReader dr = sqlca.GetReader(ls_sql))
			{
				if (dr.Read())
				{
					Bill.lastrow = (dr.IsDBNull(0) ? 0 : ((int)dr.GetInt64(0)));
					Bill.total = (dr.IsDBNull(0) ? 0m : dr.GetDecimal(1));
					Bill.pay_total = Bill.total;
				}
			}
			Bill.state = 4;
			uf_reload_billinfo();
			return 1;
		}

		/// <summary>
		/// Escapes text with MySqlConnector's MySqlHelper before it is placed inside quoted SQL
		/// literals; null becomes an empty string.
		/// </summary>
		private static string uf_sqlstr(string value)
		{
			return MySqlHelper.EscapeString(value ?? string.Empty);
		}

        /// <summary>
        /// Computes the coupon-return items for the bill via uf_cardfq. A null or empty result is
        /// reported as nothing eligible; otherwise the list is handed to uf_showfq without awaiting
        /// it.
        /// </summary>
        public async Task<int> ue_key_showfq()
        {
			if (!(Bill.id > 0)) return 0;
            var sf = uf_cardfq(sqlca, Bill);
			if (sf == null)
            {
				uf_errornowait("无商品可参与返券!");
				return 0;
			}
			if (sf.Count == 0)
			{
				uf_errornowait("无商品可参与返券!");
				return 0;
			}
			uf_showfq(sf);
			return 1;
		}

		public async Task<int> uf_showfq(List<xdic> sf)
		{
			var ls_sql = string.Empty;
			int li_rc = 0;
			ls_sql = string.Format($@" and salesitems.id={Bill.id} ");
			return li_rc;
		}

        /// <summary>
        /// With no open bill (id 0) the key resumes a suspended bill of this till; otherwise it
        /// suspends the open bill. Either way an audit row is logged afterwards and the suspended
        /// list is refreshed.
        /// </summary>
        public async Task<int> ue_key_suspend()
        {
			string ls_sql = string.Empty;
			int li_row = 0;
			int li_setup = 0;
			long li_id = 0;

			string ls_value = string.Empty;
			string ls_type = string.Empty;
			string ls_receipt = string.Empty;

			xdic rs = null;

			if (Bill.id == 0)
			{
                // Counts this till's suspended bills and takes the highest id. With several
                // suspended bills, that latest one is resumed.
                ls_sql = string.Format($"select count(*) as rowx,max(id) as id from sales where suspend=1 and posid='{SYS.posid}'");
				Trace.WriteLine(ls_sql);
				using (IDataReader dr = sqlca.GetTableReader(ls_sql))
				{
					if (dr.Read())
					{
						li_row = ((dr.IsDBNull(0)) ? 0 : (int)dr.GetInt64(0));
						li_id = (dr.IsDBNull(1) ? 0 : dr.GetInt32(1));
					}
				}
				if (li_row == 0) return 0;

				iw_parent?.ResetSurface(null, "ALL");
				// Only a single suspended bill has its card id, face value and card type reloaded
				// into Bill before the reduction is recomputed.
				if (li_row == 1)
				{
					Bill.id = li_id;
					ls_sql = string.Format($"select cardid,card_face,cardtype from sales where id={Bill.id}");
					rs = sqlca.GetSQLJSon(ls_sql).FirstOrDefault();
					Bill.vip = rs.GetString("cardid");
					Bill.card_face = rs.GetString("card_face");
					Bill.vip_type = rs.GetString("cardtype");
					var ld_cut_money = uf_calculate_ms(null);
					Bill.rulecut = ld_cut_money;
					Bill.CurrentInfo["sum_ms"] = ld_cut_money;
					uf_reload_billinfo(li_id, null, true);
				}
				else
                {
					Bill.id = li_id;
					var ld_cut_money = uf_calculate_ms(null);
					Bill.rulecut = ld_cut_money;
					Bill.CurrentInfo["sum_ms"] = ld_cut_money;
					uf_reload_billinfo(Bill.id, null, true);
				}
				// The suspend flag is cleared only after the bill has been loaded back into Bill.
				ls_sql = string.Format("update sales set sales.suspend=0 where id={0}", Bill.id.ToString());
				sqlca.ExecuteTransaction(ls_sql);
				ls_type = "解除挂帐";
				ls_receipt = Bill.receipt;	
			}
			else
			{
				ls_sql = string.Format("select count(*) from sales where suspend=1 and posid='{0}'", SYS.posid);
				li_row = sqlca.GetInt32(ls_sql);
				// The posetup value suspend_amou caps suspended bills per till. A non-numeric
				// value or 0 means no cap; for example, 3 refuses a fourth suspension.
				ls_value = iw_parent.SYS.posetup["suspend_amou"];
				if (base_function.IsNumber(ls_value))
				{
					li_setup = int.Parse(ls_value);
					if (li_setup > 0 && li_row >= li_setup)
					{
						uf_errorwait("系统最大允许挂单" + ls_value + "笔,请处理后继续！");
						return 0;
					}
				}
				ls_sql = string.Format("update sales set sales.suspend=1 where id={0}", Bill.id.ToString());
				try
				{
					sqlca.ExecuteTransaction(ls_sql);
				}
				catch (Exception ex)
				{
					uf_errorwait(ex.Message);
					return 0;
				}
				ls_receipt = Bill.receipt;
				iw_parent.ResetSurface(null, "ALL");
				// The receipt number is saved before Bill is replaced with an empty bill_status,
				// because it is still needed for the log row.
				Bill = new bill_status();
				ls_type = "交易挂帐";
			}

			xdic data = new xdic();
			data["corpid"] = SYS.corpid;
			data["selldate"] = DateTime.Now;
			data["posid"] = SYS.posid;
			data["receipt"] = ls_receipt;
			data["receid"] = SYS.receid;
			// type is always 交易挂帐; payment carries the direction (解除挂帐 or 交易挂帐), and a new GUID in
			// kd keys the row. The row is inserted into sell_waste_day and replaced into
			// sell_waste_bak in one transaction.
			data["type"] = "交易挂帐";
			data["payment"] = ls_type;
			data["kd"] = Guid.NewGuid().ToString();
			data["selltime"] = data["selldate"];
			data["card_face"] = SYS.receid;
			data["cardid"] = SYS.receid;
			data["barcode"] = SYS.receid;
			data["region"] = SYS.receid;
			ls_sql = ForestJson.to_sql(data, "sell_waste_day", "", "corpid,selldate,posid,receipt,receid,type,payment,cardid,card_face,barcode,region,kd,selltime");
			ls_sql += ForestJson.to_sql(data, "sell_waste_bak", "replace", "corpid,selldate,posid,receipt,receid,type,payment,cardid,card_face,barcode,region,kd,selltime");
			sqlca.ExecuteTransaction(ls_sql);
			uf_show_suspend();
			return 1;
		}
    }
}
