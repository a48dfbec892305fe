/*
 * Base page for the POS screens. Its constructor points the shared database connection at the
 * server named in the session, loads the POS, corp and organ into the shared profile, and starts a
 * reconciliation of online payments. After 5 seconds, then 300 seconds after each pass,
 * ReturnTimerReached finds recent sales tied to online orders that have no tender record, asks the
 * payment server for each result, writes the tender and order status in one transaction, and
 * closes or suspends the sale from its reloaded bill status. The settings tap reopens the settings
 * dialog and swaps the main page by terminal type.
 */
using SSPOS;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jalmevik;
using Jalmevik.Ava;
using Jalmevik.Forest.Controls;
using Jalmevik.Forest.Maxpos;

namespace Jalmevik.Forest
{
	public class MaxposBasePage : LoginCorePage
	{
		public IEnumerable<g.xdic> CorpList;

		public IEnumerable<g.xdic> OrganList;

		/// <summary>
		/// Reads and writes AppSettings.Fun, so every page sees and changes the same instance.
		/// </summary>
		public key_function Fun
		{
			get
			{
				return AppSettings.Fun;
			}
			set
			{
				AppSettings.Fun = value;
			}
		}

		public g.xobsdic rs { get; } = new g.xobsdic();


		public sys_profile SYS
		{
			get
			{
				return Fun.SYS;
			}
			set
			{
				Fun.SYS = value;
			}
		}

		public g.xdicstring posetup
		{
			get
			{
				return Fun.SYS.posetup;
			}
		}

		/// <summary>
		/// Drives ReturnTimerReached: 5 seconds for the first pass, then reset to 300 seconds in
		/// that method's finally block.
		/// </summary>
		private readonly CountDown ReturnTimer = new CountDown();

		public IForestConnection sqlca
		{
			get
			{
				return AppSettings.sqlca;
			}
		}

		public MaxposBasePage()
		{
			LoadWindowConfig();
			ReturnTimer.Seconds = 5;
			ReturnTimer.Start();
			ReturnTimer.Reached += new Action(ReturnTimerReached);
		}

		private void ReturnTimerReached()
		{
			string sql = string.Empty;
			List<g.xdic> orders = null;
			g.xdic tender = null;
			string tenderFound = string.Empty;
			string result = string.Empty;
			string orderJson = string.Empty;
			BaseConnection baseConnection = null;
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			int lineNo = 0;
			decimal total = 0m;
			string tradeStatus = string.Empty;
			// These returns come before the try, so the finally that restarts the countdown does
			// not run on them.
			if (sqlca is null)
			{
				return;
			}
			if (sqlca is not SQLDbConnection)
			{
				return;
			}
			using SQLDbConnection connection = sqlca.Clone() as SQLDbConnection;
			try
			{
				// Stops the countdown while a pass is running; the finally block always starts it
				// again, including after the early return below.
				ReturnTimer.Stop();
				((g.xda)connection).Open();
				// A missing or unconnected payment server ends the pass; the finally block still
				// schedules the next one.
				baseConnection = Fun.uf_server_connect("ServerConfig", "微支付");
				if (baseConnection is null || !baseConnection.IsConnected)
				{
					return;
				}
				// pay_total is the non-voided sum_sell times the discount percent (0 or null
				// counts as 100), rounded to 2 places, minus rebate: items of 50 and 30 at
				// discount 90 with rebate 2 give 72 − 2 = 70. An empty receipt is replaced by the
				// id padded to 8 digits, so id 123 becomes "00000123". Only sales from the last 3
				// months, older than 5 minutes, with suspend 0 or 1 and a matching vip_orders row
				// are returned.
				sql = string.Format("select\r\n\t\t\t\t\t\tsales.id,\r\n\t\t\t\t\t\tsales.selldate,\r\n\t\t\t\t\t\t(case when ifnull(sales.receipt,'')='' then right(concat('00000000',sales.id),8) else sales.receipt end) as receipt,\r\n\t\t\t\t\t\tsales.receid,\r\n\t\t\t\t\t\tsales.seller,\r\n\t\t\t\t\t\tsales.client,\r\n\t\t\t\t\t\tsales.cardid,\r\n\t\t\t\t\t\tsales.card_face,\r\n\t\t\t\t\t\tsales.cardtype,\r\n\t\t\t\t\t\tsales.returngoods,\r\n\t\t\t\t\t\tsales.rebate,\r\n\t\t\t\t\t\tsales.discount,\r\n\t\t\t\t\t\tsales.roomid,\r\n\t\t\t\t\t\tsales.rulecut,\r\n\t\t\t\t\t\tsales.line_no,\r\n\t\t\t\t\t\tsales.vip_handset,\r\n\t\t\t\t\t\tsum(case when salesitems.type in ('作废','删除') then 0 else salesitems.sum_sell end) as total, \r\n\t\t\t\t\t\tround(sum((case when salesitems.type in ('作废','删除') then 0 else salesitems.sum_sell end) * (case when ifnull(sales.discount,0)=0 then 100 else sales.discount end) * 0.01),2) - ifnull(sales.rebate,0) as pay_total,\r\n\t\t\t\t\t\tmax(salesitems.line_no) as lastrow,\r\n\t\t\t\t\t\t(select type from salesitems s1 where s1.id=sales.id order by line_no desc limit 1) as selltype,\r\n\t\t\t\t\t\tsum(case when salesitems.type in ('作废','删除') then 0 else salesitems.amount end) as amount,\r\n\t\t\t\t\t\tsum(case when salesitems.isplu=1 then 1 when salesitems.type in ('作废','删除') then 0 else salesitems.amount end) as itemnum,\r\n\t\t\t\t\t\tsales.rulecut,\r\n\t\t\t\t\t\tsales.xj,\r\n\t\t\t\t\t\tvip_orders.billid\r\n\t\t\t\t\tfrom sales left join salesitems on sales.id=salesitems.id\r\n\t\t\t\t\t\tinner join vip_orders on vip_orders.receipt=sales.receipt and vip_orders.posid=sales.posid and vip_orders.busdate>=sales.selldate\r\n\t\t\t\t\twhere \r\n\t\t\t\t\t\tsales.selldate>=date_add(now(),interval -3 month) \r\n\t\t\t\t\t\tand sales.selldate<date_add(now(),interval -5 minute)\r\n\t\t\t\t\t\tand sales.posid like '%' and sales.suspend in (0,1)\r\n\t\t\t\t\tgroup by \r\n\t\t\t\t\t\tsales.id,\r\n\t\t\t\t\t\tsales.selldate,\r\n\t\t\t\t\t\tsales.receipt,\r\n\t\t\t\t\t\tsales.receid,\r\n\t\t\t\t\t\tsales.seller,\r\n\t\t\t\t\t\tsales.client,\r\n\t\t\t\t\t\tsales.cardid,\r\n\t\t\t\t\t\tsales.card_face,\r\n\t\t\t\t\t\tsales.cardtype,\r\n\t\t\t\t\t\tsales.returngoods,\r\n\t\t\t\t\t\tsales.rebate,\r\n\t\t\t\t\t\tsales.discount,\r\n\t\t\t\t\t\tsales.roomid,\r\n\t\t\t\t\t\tsales.rulecut,\r\n\t\t\t\t\t\tsales.line_no,\r\n\t\t\t\t\t\tsales.vip_handset,\r\n\t\t\t\t\t\tsales.rulecut,\r\n\t\t\t\t\t\tsales.xj,\r\n\t\t\t\t\t\tvip_orders.billid", SYS.posid);
				orders = connection.GetSQLJSon(sql);
				foreach (g.xdic item in orders)
				{
					// Reset per row so a status from the previous order cannot drive the failure
					// branch below.
					tenderFound = string.Empty;
					result = string.Empty;
					tradeStatus = string.Empty;
					stringBuilder = new System.Text.StringBuilder();
					sql = string.Format("select 1 from salestender where id={0} and billid='{1}'\r\n\t\t\t\t\t\t\tunion all\r\n\t\t\t\t\t\t\tselect 1 from salestender_bak where id={0} and billid='{1}'\r\n\t\t\t\t\t\t\t", item.GetLong("id"), SqlText(item["billid"]));
					tenderFound = connection.GetString(sql);
					// The waste table is checked only when no tender row exists. Either lookup
					// returning "1" skips the payment query for this row.
					if (tenderFound == string.Empty)
					{
						sql = string.Format("select 1 from sell_waste_bak where receipt='{0}' and selldate>='{1}'", SqlText(item["receipt"]), item.GetDateTime("selldate").ToString("yyyy-MM-dd"));
						result = connection.GetString(sql);
					}
					if ("1" != tenderFound && "1" != result)
					{
						sql = string.Format("select * from vip_orders where billid='{0}'", SqlText(item["billid"]));
						g.xdic order = connection.GetSQLJSon(sql).FirstOrDefault();
						order["ScanPayNo"] = order["card_id"];
						sql = string.Format("select max(line_no) from salestender where id={0}", item.GetLong("id"));
						lineNo = connection.GetInt32(sql);
						orderJson = g.xjson.to_string(order);
						result = baseConnection.GetOnlinePayResult(orderJson);
						g.xdic payResult = g.xjson.to_object(result) as g.xdic;
						tradeStatus = payResult.GetString("trade_status").ToUpper();
						switch (tradeStatus)
						{
						case "TRADE_SUCCESS":
						case "TRADE_FINISHED":
							order["paid"] = payResult.GetDecimal("cur_pay");
							order["card_type"] = payResult["card_type"];
							lineNo++;
							tender = new g.xdic();
							tender["id"] = item["id"];
							tender["line_no"] = lineNo;
							tender["selldate"] = order.GetDateTime("busdate");
							tender["payment"] = ((order.GetString("payment") == "微信") ? "微支付" : order["payment"]);
							// Only the "微卡券" payment takes the amount reported by the server;
							// every other payment uses the order's own sum_pay.
							tender["sum_sell"] = (order.GetString("payment") == "微卡券" ? payResult["cur_pay"] : order["sum_pay"]);
							tender["sum_price"] = 0;
							tender["cardtype"] = ((order.GetString("payment") == "微卡券") ? payResult.GetString("card_type") : "");
							tender["cardid"] = order.GetString("ScanPayNo");
							tender["card_face"] = payResult.GetString("card_face");
							tender["acceptid"] = "";
							tender["card_money"] = payResult.GetDecimal("card_money");
							tender["organ"] = order.GetString("organ");
							tender["billid"] = order["billid"];
							tender["status"] = 0;
							sql = ForestJson.to_sql(tender, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,discount,cardtype,cardid,card_face,acceptid,card_money,organ,billid,status");
							stringBuilder.AppendLine(sql);
							sql = string.Format("update vip_orders set status=1 where billid='{0}';", SqlText(order.GetString("billid")));
							stringBuilder.AppendLine(sql);
							{
								// Up to 10 tries. Any result of 0 or more counts as success and
								// adds the tender to the row's paid amount. An exception is logged
								// and retried after 200 ms.
								int attempt = 0;
								while (attempt < 10)
								{
									attempt++;
									try
									{
										if (connection.ExecuteTransaction(stringBuilder.ToString()) >= 0)
										{
											item["paid"] = item.GetDecimal("paid") + tender.GetDecimal("sum_sell");
											break;
										}
									}
									catch (Exception ex)
									{
										System.Threading.Thread.Sleep(200);
										g.xerr.save_exception(ex);
									}
								}
								// Leaves the switch after the retry loop, whether or not any
								// attempt succeeded.
								break;
							}
						}
					}
					// Runs for every row, including those skipped above, so already tendered sales
					// are also re-checked for closing.
					stringBuilder = new System.Text.StringBuilder();
					bill_status billStatus = Fun.uf_reload_billinfo(connection, item.GetLong("id"), item);
					// A sale closes once paid reaches the smaller of total and pay_total: with
					// total 80, pay_total 70 and paid 70, it closes.
					if (billStatus.paid >= Math.Min(billStatus.total, billStatus.pay_total))
					{
						sql = Fun.uf_gettotal(connection, billStatus, ref total);
						stringBuilder.AppendLine(sql);
					}
					else if (",TRADE_CLOSED,ORDER_FAIL,FAIL,".Contains("," + tradeStatus + ","))
					{
						sql = string.Format("update vip_orders set status=-1 where billid='{0}';", SqlText(item["billid"]));
						stringBuilder.AppendLine(sql);
						sql = string.Format("update sales set suspend=8 where id={0};", item.GetLong("id"));
						stringBuilder.AppendLine(sql);
					}
					// Skips the transaction when neither branch added any SQL.
					if (stringBuilder.Length > 10)
					{
						connection.ExecuteTransaction(stringBuilder.ToString());
					}
				}
			}
			catch (Exception ex2)
			{
				// Any exception ends the pass for all remaining rows.
				g.xerr.save_exception(ex2);
			}
			finally
			{
				ReturnTimer.Start();
				ReturnTimer.Seconds = 300;
				try
				{
					baseConnection?.Close();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Escapes a value for use inside a quoted MySQL string literal; null becomes an empty
		/// string.
		/// </summary>
		private static string SqlText(object value)
		{
			return global::MySqlConnector.MySqlHelper.EscapeString(Convert.ToString(value) ?? string.Empty);
		}

		public virtual void LoadWindowConfig()
		{
			string cmdText = string.Empty;
			int index = 0;
			if (SessionInfo.sInfo.GetString("Server") == string.Empty)
			{
				return;
			}
			if (sqlca is not SQLDbConnection)
			{
				return;
			}
			if (SessionInfo.sInfo != null)
			{
				string server = SessionInfo.sInfo.GetString("Server");
				string port = "3306";
				// A "host:port" value such as "db1:3307" splits into "db1" and "3307". The port is
				// saved to the session only if it is numeric, and a leading colon (index 0) is not
				// split.
				index = server.IndexOf(":");
				if (index > 0)
				{
					port = server.Substring(index + 1);
					server = server.Substring(0, index);
					if (g.xapi.IsNumber(port))
					{
						SessionInfo.sInfo["Port"] = port;
					}
				}
				// Replaces the shared connection with a new one and opens it when the host or port
				// changed. Its port comes from the session, or 3306 if none is stored there.
				if ((sqlca is null || sqlca.Server != server || sqlca.Port != port) && sqlca is SQLDbConnection)
				{
					AppSettings.sqlca = new xmysql();
					sqlca.DBMS = "MariaDB";
					sqlca.Server = server;
					sqlca.Port = ((SessionInfo.sInfo.GetString("Port") == string.Empty) ? "3306" : SessionInfo.sInfo.GetString("Port"));
					sqlca.Database = "maxpos";
					sqlca.Logid = "root";
					sqlca.LogPass = Jalmevik.AppSettings.__default_db_pwd;
					sqlca.Open();
				}
			}
			if (sqlca != null && sqlca.IsConnected && sqlca is SQLDbConnection)
			{
				SYS.posid = SessionInfo.sInfo.GetString("posid");
				RunningInfo["posid"] = SessionInfo.sInfo.GetString("posid");
				try
				{
					// The sort puts the matching posid first, so any POS row is used when none
					// matches. An empty table leaves corpid and Organ null.
					cmdText = string.Format("select * from poslist order by (case when posid='{0}' then 0 else 1 end) limit 1", SqlText(SYS.posid));
					List<g.xdic> rows = sqlca.GetSQLJSon(cmdText);
					g.xdic pos = rows.FirstOrDefault();
					SYS.corpid = pos?.GetString("corpid");
					SYS.Organ = pos?.GetString("serverid");
				}
				catch (Exception ex)
				{
					g.xerr.save_exception(ex);
					g.xerr.save_exception(ex.Message + "\r\nMaxposBasePage.cs,388行");
					// Rethrown after logging, so a failure here also fails the page constructor.
					throw;
				}
				// Picks the organ whose code matches the POS server id within the corp, or else
				// the first organ of that corp.
				cmdText = string.Format("select name from sys_organ where corpid='{0}' order by (case when code='{1}' then 0 else 1 end) limit 1", SqlText(SYS.corpid), SqlText(SYS.Organ));
				posetup["posid"] = SYS.posid;
				posetup["organ"] = SYS.Organ;
				posetup["organ_name"] = sqlca.GetString(cmdText);
				RunningInfo["organ_name"] = posetup["organ_name"];
			}
		}

		public virtual async System.Threading.Tasks.Task TapGestureRecognizer_SettingTapped(object sender, System.EventArgs e)
		{
			string pType = string.Empty;
			SSPOS.w_setting page = new SSPOS.w_setting(SessionInfo.sInfo);
			g.xdic dicres = await Navigation.ShowDialog(page, 9999, 9999);
			// A null result means the dialog was closed without saving, so the page stays as it
			// is.
			if (dicres == null)
			{
				return;
			}
			SYS.posid = SessionInfo.sInfo.GetString("posid");
			RunningInfo["posid"] = SessionInfo.sInfo.GetString("posid");
			pType = SessionInfo.sInfo.GetString("pType");
			// Any terminal type not listed falls back to the welcome page.
			Jalmevik.Ava.IIIView MainPage = pType switch
			{
				"触屏收银机" => new SSPOS.MaxposPage(),
				"移动收银机" => new SSPOS.MobilePage(),
				"智能分货程序" => new SSPOS.PickerPage(),
				_ => new SSPOS.WelcomePage(),
			};
			await System.Threading.Tasks.Task.Delay(200);
			AppSettings.TimerHandler(null);
			if (MainPage != null)
			{
				Navigation.SetMain(MainPage);
			}
		}
	}
}
