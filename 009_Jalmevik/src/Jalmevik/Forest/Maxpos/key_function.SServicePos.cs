/*
 * Takes payments for a receipt at a self-service POS and records them locally. uf_SServicePospay
 * is the entry point: it checks the unpaid balance and the amount, then routes by payment type and
 * scanned code to uf_SServicePosBarcodePay or uf_SServicePosCardPay. Both of those methods write a
 * vip_orders row for the request and send it through OnlinePay. They then update that row with the
 * outcome and, on success, append a salestender line and add cur_pay to Bill.paid.
 * SServicePosGetOnlinePayResult polls the payment status and is shared by the barcode and cancel
 * methods. uf_SServicePosOnlinePayCancel sends a cancel and, if the trade still turns out
 * successful, records it the same way as the barcode method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		/// <summary>
		/// Pays with a scanned payment code. It picks a payment label from the code, settles any
		/// open order for the same receipt, creates a new vip_orders row, sends a createandpay
		/// request and polls until the trade succeeds, fails or the retries run out. Returns 0
		/// after showing an error for an unknown code prefix and null on success. Every other
		/// failure throws.
		/// </summary>
		public virtual object uf_SServicePosBarcodePay(SQLDbConnection sqlcnn,BaseConnection hc, g.xdic dic)
		{

			string sql = string.Empty;
			string payment = string.Empty;
			string billid = string.Empty;
			string receipt = string.Empty;
			string input = string.Empty;
			string json = string.Empty;
			g.xdic info = null;
			g.xdic item = null;
			string ls_server = string.Empty;
			string ls_port=string.Empty;
			string config = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName.Replace(".exe", "") + ".ini";
			int serport = 7296;
			int count = 0;
			int linenumber = 0;
			int response = -1;
			string trade_status = string.Empty;
			string tradeno = string.Empty;
			string buyer_id = string.Empty;
			decimal sum_sell = 0;
			decimal paid = 0 ;
			string proresult = string.Empty;
			string proresult1 = string.Empty;
			List<g.xdic> salesitems = null;
			string p1 = string.Empty;

			receipt = ForestJson.GetItem(dic, "receipt");
			payment = ForestJson.GetItem(dic, "payment");
			string ls_ScanPayNo = dic.GetString("ScanPayNo");

			// Codes shorter than 5 characters are rejected here, which also guarantees that
			// Substring(0, 2) below has two characters to read.
			if (ls_ScanPayNo.Length < 5)
				throw new Jalmevik.WarningException("无效的支付码!");
			// A 20-character code whose first character equals the third character of the current
			// four-digit year is labelled 微卡券 without looking at the prefix table.
			if(ls_ScanPayNo.Length == 20 && ls_ScanPayNo.Substring(0,1) == System.DateTime.Now.Year.ToString().Substring(2,1))
			{
				payment = "微卡券";
			}
			else
			{
				// The first two characters choose the label. For example, "28…" gives 支付宝 and
				// "13…" gives 微支付.
				switch (ls_ScanPayNo.Substring(0, 2))
				{
					case "10":
					case "11":
					case "12":
					case "13":
					case "14":
					case "15":
						payment = "微支付";
						break;
					case "28":
						payment = "支付宝";
						break;
					case "51":
						payment = "翼支付";
						break;
					case "20":
						payment = "邮政支付";
						break;
					case "91":
						payment = "QQ钱包";
						break;
					case "62":
						payment = "银联云闪付";
						break;
					case "01":
						payment = "数币";
						break;
					// An unknown prefix returns 0 before anything is written to dic or the
					// database.
					default:
						uf_errorwait("无效的付款码,请重新输入!");
						return 0;
				}
			}
			// The derived label replaces whatever payment the caller passed, and both vip_orders
			// and salestender use it.
			dic["payment"] = payment;
			
			ls_server = SYS.posetup["Server_Name"];
			ls_port = SYS.posetup["Server_Port"];
			// The port stays at 7296 unless the configured value is numeric.
			if (g.xapi.IsNumber(ls_port)) serport = int.Parse(ls_port);

			//1 判断是否存在未结算的交易
			sql = string.Format("select * from vip_orders where receipt='{0}' and status=0", receipt);
			// A row still at status 0 for this receipt must be resolved before a new order can be
			// created.
			List<g.xdic> data = sqlcnn.GetSQLJSon(sql);
			if (data!=null && data.Count > 0)
			{
				info =  data[0];
				billid = ForestJson.GetItem(info,"billid");
				// 查询交易情况
				item = (SServicePosGetOnlinePayResult(hc,info,0) as g.xdic );
				switch (ForestJson.GetItem(item,"trade_status"))
				{
					// While the earlier trade is still waiting, no new payment may start, so the
					// method throws.
					case "WAIT_BUYER_PAY":
						throw new System.Exception("上笔交易未完成1！");
					case "TRADE_SUCCESS":
					case "TRADE_FINISHED":
						// The earlier trade has gone through. The jump to end2 records a tender
						// under that earlier billid, and no new order is created.
						response  = 1;
						goto end2;
					case "TRADE_CLOSED":
					case "ORDER_FAIL":
					case "FAIL":
					case "TRADE_PENDING":
					case "REVOKED":
						// Here response is still -1, so the stale row leaves status 0 and stops
						// blocking later payments. Execution then continues to create a new order.
						sql = string.Format("update vip_orders set status={1},PRORESULT='{2}' where billid='{0}' and status=0", billid, response,proresult);
						sqlcnn.ExecuteTransaction(sql);
						break;
					default:
						throw new System.Exception("上笔交易未完成2！");
				}
			}

			// 生产唯一的支付单号
			billid = new Random().Next(999999).ToString().PadLeft(6, '0');
			// The bill id is yyMMdd + receipt + a 6-digit random number in the range 0–999998. For
			// example, receipt 1234 and a draw of 42 give "<yyMMdd>1234000042".
			billid = System.DateTime.Now.ToString("yyMMdd") + receipt + billid;

			// 计算未支付金额
			sql = string.Format("select sum(sum_sell) from salesitems where id={0}", receipt);
			// Unpaid check: this is the sum of the item totals, compared below with the tenders
			// already recorded. For example, items of 30.00 and tenders of 30.00 throw "付款已完成!".
			sum_sell = sqlcnn.GetDecimal(sql);

			sql = string.Format("select sum(sum_sell) from salestender where id={0}", receipt);
			paid = sqlcnn.GetDecimal(sql);
			if (paid >= sum_sell)
				throw new System.Exception("付款已完成!");

			// The insert selects from sales with id = receipt, so it adds no row when sales has no
			// such id, and the read-back below then throws. The scanned code is stored as card_id
			// and state starts at -1.
			sql = string.Format(@"insert into vip_orders(paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume)
				select 
					'{0}' as paytype,
					'{1}' as billid,
					'{2}' as organ,
					'{3}' as depart,
					'{4}' as posid,
					'{5}' as receid,
					'{6}' as receipt,
					'{7}' as debittype,
					'{8}' as payment,
					'{9}' as card_id,
					'{10}' as card_face,
					{11} as sum_pay,
					{12} as state,
					'{13}' as resume
				from sales where id={6};", payment,billid,SYS.Organ,"",SYS.posid,"SSPos",receipt,"",
				payment,SqlLiteral(dic.GetString("ScanPayNo")),"",dic.GetDecimal("cur_pay"),-1,"消费");

			if (! sqlcnn.ExecuteSQLTransaction(sql))
				throw sqlcnn.ex;

			// The row is read back so that info carries every column of the stored order, not only
			// the ones inserted.
			sql = string.Format("select * from vip_orders where billid='{0}'",billid);
			data = sqlcnn.GetSQLJSon(sql);

			if (data == null || data.Count <= 0) throw new System.Exception("生成支付订单失败!");

			info = data[0];

			// Sale lines are grouped by barcode and name with their quantities summed. A group
			// whose quantity nets to zero, such as a sale and its return, is left out of the
			// request.
			sql = string.Format(@"select salesitems.barcode,
						commodity.name,
						sum(salesitems.amount) as amount,
						sum(salesitems.sum_sell) as sum_sell 
					from salesitems,commodity 
					where salesitems.id={0} and commodity.code=salesitems.code
					group by salesitems.barcode,commodity.name
					having sum(salesitems.amount)<>0",receipt);

			List<g.xdic> ls_item = sqlcnn.GetSQLJSon(sql);
			info["salesitems"] = ls_item;
			
			// The request is the stored order plus these fields, the grouped lines and the
			// caller's values.
			info["Func"] = "createandpay";
			info["Total"] = info["sum_pay"] ;
			// Every caller value that is non-null and not an empty string overwrites the order
			// column with the same name.
			foreach (KeyValuePair<string, object> o in dic)
			{
				if (o.Value == null) continue;
				if (o.Value is string && (string)o.Value == string.Empty) continue;
				info[o.Key] = o.Value;
			}
			// Math.Round uses round-half-to-even by default, so a cur_pay of 12.345 becomes 12.34.
			info["cur_pay"] = Math.Round(info.GetDecimal("cur_pay"),2);
			dic["billid"] = billid;

			dic["sum_sell"] = dic["cur_pay"];


			// The flag is fetched from the service once and cached in posetup. An empty reply is
			// stored as "NO", so later calls skip the fetch.
			if ( SYS.posetup["Sspos_Available"] == string.Empty)
			{
				ls_port = hc.GetServiceProperty("sys_config","Sspos_Available");
				SYS.posetup["Sspos_Available"] = ls_port == string.Empty ? "NO" : ls_port;
			}

			try
			{
				input = g.xjson.to_string(info);
				trade_status = "WAIT_BUYER_PAY";

				// A reply that cannot be parsed is replaced below by an empty dictionary. Its
				// trade_status then matches none of the named cases and falls to the failure
				// branch.
				json = hc.OnlinePay(input);
				try
				{
					item = g.xjson.to_object(json) as g.xdic;
				}
				catch
				{
					item = new g.xdic() as g.xdic;
				}
				count = 0;

				// 读取是否已经支付完成
				trade_status = ForestJson.GetItem(item, "trade_status");
				// For corpid 500936 the reply is treated as finished, whatever the server
				// returned.
				if(SYS.corpid == "500936")
				{
					trade_status = "TRADE_FINISHED";
					item["trade_status"] = "TRADE_FINISHED";
				}

				// Each waiting round queries once and sleeps 3.2 s. At counts 14 and 15 a cancel
				// is sent instead, and at count 20 the method throws. Counts 0–19 each sleep, so
				// about 64 s pass before that throw.
				while (count <= 20)
				{
					switch (trade_status)
					{
						case "TRADE_SUCCESS":
						case "TRADE_FINISHED":
							// The raw reply is stored with status 1 here. The update at end2 only
							// matches rows still at status 0, so it leaves this row unchanged.
							sql = string.Format("update vip_orders set PRORESULT='{1}',status=1 where billid='{0}'", billid, SqlLiteral(json));
							sqlcnn.ExecuteTransaction(sql);
							tradeno = "SUCCESS";
							response = 1;
							goto end2;
						case "WAIT_BUYER_PAY":
							item = (SServicePosGetOnlinePayResult(hc,info,0) as g.xdic);
							trade_status = item.GetString("trade_status");
							if (trade_status == "WAIT_BUYER_PAY")
							{
								if (count == 14 || count == 15)
								{
									json = hc.OnlinePayCancel(input);
									System.Threading.Thread.Sleep(3200);
									count++;
									break;
								}
								else
								{
									if (count >= 20)
									{
										throw new System.Exception("读取支付结果失败!");
									}
									else
										System.Threading.Thread.Sleep(3200);
								}
							}
							count++;
							break;
						case "TRADE_CLOSED":
						case "ORDER_FAIL":
						case "FAIL":
						case "TRADE_PENDING":
						case "REVOKED":
						default:
							// Any other status ends polling. end1 then sets the order to response
							// (-1) and throws.
							count = 32;
							goto end1;
					}
				}
			end1:
				if (tradeno != "SUCCESS")
				{
					// 更新订单状态
					sql = string.Format("update vip_orders set status={1},PRORESULT='{2}' where billid='{0}' and status=0", billid, response, proresult);
					sqlcnn.ExecuteTransaction(sql);
					throw new System.Exception("支付失败:" + proresult);
				}
			}
			catch(Exception e)
			{
				// Failures are logged, and the innermost exception is rethrown in place of any
				// wrapper.
				Console.WriteLine(e.GetBaseException().Message +"\r\n"+e.GetBaseException().StackTrace);
				throw e.GetBaseException();
			}
			finally
			{
				// The finally block runs on every exit from the try, including the jump to end2,
				// so the bookkeeping below uses only sqlcnn.
				hc.Close();
			}
		// Reached only after a successful trade, either the earlier open order or the new one.
		end2:
			// 更新订单状态
			sql = string.Format("update vip_orders set status={1},PRORESULT='{2}' where billid='{0}' and status=0", billid, response, proresult);
			sqlcnn.ExecuteTransaction(sql);

			// Reply fields fill only keys that dic does not already have, so the caller's values
			// win.
			foreach (KeyValuePair<string, object> o in item)
			{
				if (!dic.ContainsKey(o.Key))
				{
					dic[o.Key] = o.Value;
				}
			}
			// For 微卡券 the recorded amount is the reply's cur_pay, not the requested one.
			if(payment == "微卡券")
				dic["cur_pay"] = item["cur_pay"] ;
			// The running total of the in-memory bill grows by the amount recorded in the tender
			// line below.
			Bill.paid += dic.GetDecimal("cur_pay");
			proresult = ForestJson.GetItem(item,"sub_msg").Replace("'","");
			sql = string.Format(@"select max(line_no) from salestender where id={0};", receipt);
			linenumber = sqlcnn.GetInt32(sql); linenumber++;
			// The tender line keeps the scanned code in cardid and the billid that links it to
			// vip_orders, with sum_price 0 and status 0.
			sql = string.Format(@"insert into salestender(id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,card_money,organ,billid,status)
					values({0},{1},now(),'{2}',{3},{4},'{5}','{6}','{7}',{8},'{9}','{10}',{11});",
										  receipt, linenumber, payment, ForestJson.GetItem(dic, "cur_pay"), 0, "", SqlLiteral(ForestJson.GetItem(dic, "ScanPayNo")), "", dic.GetDecimal("card_money"), SYS.Organ, billid, 0);
			if (!sqlcnn.ExecuteSQLTransaction(sql))
				throw sqlcnn.ex;
			return null;

		}

		/// <summary>
		/// Pays with a stored-value or pickup card. It cleans the card id, looks up its face,
		/// checks the card with GetCardMoney, builds payment rows with uf_pay, stores the order and
		/// calls OnlinePay. Only a status of "1" leads to a tender line. Every failure after the
		/// server check ends at out1, which throws with Errmsg.
		/// </summary>
		public virtual object uf_SServicePosCardPay(SQLDbConnection sqlcnn, BaseConnection hc, g.xdic dic)
		{
			string sql = string.Empty;
			string payment = string.Empty;
			string billid = string.Empty;
			string receipt = string.Empty;
			string input = string.Empty;
			string json = string.Empty;
			g.xdic info = null;
			g.xdic item = null;
			string ls_server = string.Empty;
			string ls_port = string.Empty;
			string config = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName.Replace(".exe", "") + ".ini";
			int serport = 0;
			int port = 7296;
			int ai_line = 0;
			string trade_status = string.Empty;
			string tradeno = string.Empty;
			string buyer_id = string.Empty;
			decimal pay_money = 0;

			string card_id = string.Empty;
			string card_face = string.Empty;
			string hash = string.Empty;
			string CardID = string.Empty;
			string existCardFace = string.Empty;

			dic["payment"] = "提货卡";
			receipt = ForestJson.GetItem(dic, "receipt");
			// payment is read after being set to 提货卡 above, so the order and the tender line
			// always use that label.
			payment = ForestJson.GetItem(dic, "payment");

			// 生产唯一的支付单号

			billid = new Random().Next(999999).ToString().PadLeft(6, '0');
			billid = System.DateTime.Now.ToString("yyMMdd") + receipt + billid;

			CardID = ForestJson.GetItem(dic, "card_id");
			// The characters ;, ? and + and the full-width ； and ？ are removed from the card id.
			CardID = CardID.Replace(";", "").Replace("?", "").Replace("+", "");
			CardID = CardID.Replace("；","").Replace("？","");
			// When "00000000" appears after the first character and the id has at least 16
			// characters, the last 3 characters are kept aside and the last 11 are cut. For
			// example, a 20-character id keeps its first 9.
			int idx = CardID.IndexOf("00000000");
			if (idx > 0 && CardID.Length >= 16)
			{
				hash = CardID.Substring(CardID.Length - 3);
				CardID = CardID.Substring(0, CardID.Length - 11);
			}
			sql = string.Format("select card_face from vip_cards where card_id='{0}'", SqlLiteral(CardID));
			card_face = sqlcnn.GetString(sql);

			dic["paytype"] = "储值卡";
			dic["billid"] = billid;
			dic["organ"] = SYS.Organ;
			dic["depart"] = "";
			dic["receid"] = "SSPos";
			dic["receipt"] = receipt;
			dic["debittype"] = "jalmevik";
			dic["payment"] = payment;
			dic["card_id"] = CardID;
			dic["card_face"] = card_face;
			// dic now carries the order fields for the requests below. Its payment ends as 储值卡,
			// while the local payment stays 提货卡.
			dic["sum_pay"] = dic.GetDecimal("cur_pay");
			dic["state"] = -1;
			dic["resume"] = "消费";
			dic["nature"] = "'00','01','02'" ;
			dic["ReturnGoods"] = 1;
			dic["payment"] = "储值卡";
			sql = string.Format(@"insert into vip_orders(paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume)
				select 
					'{0}' as paytype,
					'{1}' as billid,
					'{2}' as organ,
					'{3}' as depart,
					'{4}' as posid,
					'{5}' as receid,
					'{6}' as receipt,
					'{7}' as debittype,
					'{8}' as payment,
					'{9}' as card_id,
					'{10}' as card_face,
					{11} as sum_pay,
					{12} as state,
					'{13}' as resume
				from information_schema.SCHEMATA 
				where schema_name=database();", "储值卡", billid, SYS.Organ,"", dic.GetString("posid")
			,"SSPos", receipt,"jalmevik",payment,
				SqlLiteral(CardID), SqlLiteral(card_face), ForestJson.GetItem(dic, "cur_pay"), -1, "消费");

			ls_server = SYS.posetup["Server_Name"];
			ls_port = SYS.posetup["Server_Port"];
			if (g.xapi.IsNumber(ls_port)) port = int.Parse(ls_port);
			// Without a server name the method throws before any server call.
			if (ls_server == string.Empty) throw new System.Exception("未正确配置服务器信息,不能进行本项操作!");

			// 查询该卡是否可用
			dic["ReturnType"] = "json";
			// The card query reply only adds keys that dic lacks.
			json = hc.GetCardMoney(g.xjson.to_string(dic));
			
			item = g.xjson.to_object(json) as g.xdic;
			foreach (KeyValuePair<string, object> o in item)
			{
				if (!dic.ContainsKey(o.Key)) dic[o.Key] = o.Value;
			}
			dic["organ"] = SYS.Organ;
			
			decimal pay = dic.GetDecimal("sum_pay");
			// An empty result from uf_pay removes any status-0 row with this billid, ignoring
			// errors, then shows Errmsg and throws at out1.
			List<g.xdic> rs = this.uf_pay(dic,pay);
			if(rs == null||rs.Count == 0)
			{
				sql = string.Format("delete from vip_orders where billid='{0}' and status=0;",billid);
				try{sqlcnn.ExecuteSQLTransaction(sql);}catch{}
				uf_errorwait(Errmsg);
				goto out1;
			}
			dic["parm"] = rs ;
			// The order, including the parm rows from uf_pay, is stored before OnlinePay is
			// called.
			sql = ForestJson.to_sql(dic, "vip_orders", "", "paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,parm,card_id,card_face,sum_pay,state,resume", "", ";", 0);
			if (!sqlcnn.ExecuteSQLTransaction(sql)) throw sqlcnn.ex;

			// 进行支付
			json = hc.OnlinePay(g.xjson.to_string(dic));
			bool bPay = false;
			item = g.xjson.to_object(json) as g.xdic;
			string bstatus = ForestJson.GetItem(item, "status");
			// Status "100" marks the order 100 and throws.
			if (bstatus == "100")
			{
				// 本地订单更新
				sql = string.Format("update vip_orders set status=100,PRORESULT='超时取消订单！' where billid='{0}' and status=0", billid);
				sqlcnn.ExecuteTransaction(sql);
				throw new System.Exception("超时取消订单");
			}
			// The `as string` cast gives null for a missing or non-string proresult. Status -1, or
			// a proresult shorter than 10 characters, fails the payment.
			hash = item["proresult"] as string;
			if(bstatus == "-1" || hash == null || hash.Length < 10)
			{
				// 本地订单更新
				sql = string.Format("update vip_orders set status=-1,PRORESULT='{1}' where billid='{0}' and status=0", billid, SqlLiteral(ForestJson.GetItem(item,"PRORESULT")));
				sqlcnn.ExecuteTransaction(sql);
				uf_errorwait(ForestJson.GetItem(item, "PRORESULT"));
				goto out1;
			}
			// 本地订单更新
			sql = string.Format("update vip_orders set status={1},PRORESULT='{2}' where billid='{0}' and status=0",billid, item.GetInt32("status"), SqlLiteral(ForestJson.GetItem(item, "PRORESULT")));
			sqlcnn.ExecuteTransaction(sql);
			
			// Only status "1" counts as paid. Any other status shows the raw reply and throws.
			if(bstatus != "1")
			{
				uf_errorwait("交易失败:" + json);
				ForestJson.SetItem(item,"trade_status","FAIL");
				goto out1;
			}
			ForestJson.SetItem(item, "trade_status","TRADE_SUCCESS");
			if (hc != null) hc.Close();

			foreach (KeyValuePair<string, object> o in item)
			{
				if (!dic.ContainsKey(o.Key))
				{
					dic[o.Key] = o.Value;
				}
			}
			dic["sum_sell"] = dic["cur_pay"];
			sql = string.Format(@"select max(line_no) from salestender where id={0};", receipt);
			ai_line = sqlcnn.GetInt32(sql); ai_line++;
			// Unlike the barcode path, this tender line has no selldate and stores the card id and
			// face.
			sql = string.Format(@"insert into salestender(id,line_no,payment,sum_sell,sum_price,cardType,cardid,card_face,card_money,organ,billid,status)
					values({0},{1},'{2}',{3},{4},'{5}','{6}','{7}',{8},'{9}','{10}',{11});",
										  receipt, ai_line, payment, ForestJson.GetItem(dic, "cur_pay"), 0, "", SqlLiteral(CardID), SqlLiteral(card_face), dic.GetDecimal("card_money"), SYS.Organ, billid, 0);
			if (!sqlcnn.ExecuteSQLTransaction(sql))
				throw sqlcnn.ex;
			Bill.paid += dic.GetDecimal("cur_pay");
			return null;
		// Every failure path in this method after the server check arrives here, so callers see an
		// exception rather than a return value.
		out1:
			if (hc != null) hc.Close();
			throw new System.Exception(Errmsg);
		}
		/// <summary>
		/// Polls GetOnlinePayResult while the status is WAIT_BUYER_PAY, making at most ai_loop
		/// queries with 3.2 s sleeps between them. An ai_loop of 0 or 1 gives one query. For
		/// example, ai_loop 4 gives up to 4 queries and 3 sleeps. It returns the last reply and
		/// throws if that reply is not a dictionary.
		/// </summary>
		public virtual object SServicePosGetOnlinePayResult(IForestConnection hc,g.xdic js,int ai_loop = 0)
		{
			string sql = string.Empty;
			string json = string.Empty;
			g.xdic info = null;
			string input = string.Empty;
			string trade_status = string.Empty;
			string cucc = string.Empty;
			string config = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName.Replace(".exe", "") + ".ini";
			int count = 0;


			input = g.xjson.to_string(js);
			// 查询交易情况
			trade_status = "WAIT_BUYER_PAY";
			while (trade_status == "WAIT_BUYER_PAY")
			{
				json = hc.GetOnlinePayResult(input);
				info = g.xjson.to_object(json) as g.xdic;
				if (info == null)
					throw new System.Exception("获取支付结果失败!");
				trade_status = ForestJson.GetItem(info, "trade_status");
				count++;
				if (trade_status == "WAIT_BUYER_PAY")
				{
					if (count < ai_loop)
					{
						System.Threading.Thread.Sleep(3200);
					}
					else
					{
						break;
					}
				}
			}
			return info;
		}

		/// <summary>
		/// Sends a cancel for the order in dic, then settles the outcome. Success records a tender
		/// as the barcode path does. A pending status is polled with up to 4 queries. If the trade
		/// is still pending after the first poll, a second cancel is sent, and if it is still
		/// pending after the next poll the method throws. Any other status marks the order failed
		/// and throws.
		/// </summary>
		public virtual object uf_SServicePosOnlinePayCancel(SQLDbConnection sqlcnn, BaseConnection hc, g.xdic dic)
		{

			string sql = string.Empty;
			string payment = string.Empty;
			string billid = string.Empty;
			string receipt = string.Empty;
			string input = string.Empty;
			string json = string.Empty;
			g.xdic info = null;
			g.xdic item = null;
			string ls_server = string.Empty;
			string ls_port = string.Empty;
			string config = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName.Replace(".exe", "") + ".ini";
			int serport = 7296;
			int count = 0;
			int linenumber = 0;
			int response = -1;
			int delay = 4;
			string trade_status = string.Empty;
			string tradeno = string.Empty;
			string buyer_id = string.Empty;
			decimal sum_sell = 0;
			decimal paid = 0;
			string proresult = string.Empty;
			string proresult1 = string.Empty;
			List<g.xdic> salesitems = null;
			string p1 = string.Empty;

			
			try
			{
				receipt = ForestJson.GetItem(dic, "receipt");
				billid = ForestJson.GetItem(dic, "billid");
				// info is the caller's dic itself, so the cancel and the polls send exactly what
				// the caller supplied.
				info = dic;
				input = g.xjson.to_string(info);
				trade_status = "WAIT_BUYER_PAY";

				json = hc.OnlinePayCancel(input);
				try
				{
					item = g.xjson.to_object(json) as g.xdic;
				}
				catch
				{
					item = new g.xdic() as g.xdic;
				}
				count = 0;

				// 读取是否已经支付完成
				trade_status = ForestJson.GetItem(item, "trade_status");
				

				// At most three rounds run. In practice the second round that is still pending
				// throws, because count is then 1.
				while (count < 3)
				{
					switch (trade_status)
					{
						case "TRADE_SUCCESS":
						case "TRADE_FINISHED":
							sql = string.Format("update vip_orders set PRORESULT='{1}',status=1 where billid='{0}'", SqlLiteral(billid), SqlLiteral(json));
							sqlcnn.ExecuteTransaction(sql);
							tradeno = "SUCCESS";
							response = 1;
							goto end2;
						case "WAIT_BUYER_PAY":
							item = (SServicePosGetOnlinePayResult(hc, info, delay) as g.xdic);
							trade_status = ForestJson.GetItem(item,"trade_status");
							if (trade_status == "WAIT_BUYER_PAY")
							{
								if (count == 0)
								{
									json = hc.OnlinePayCancel(input);
									System.Threading.Thread.Sleep(2000);
									count++;
									delay = 4;
									break;
								}
								else
								{
									throw new System.Exception("读取支付结果失败!");
								}
							}
							count++;
							break;
						case "TRADE_CLOSED":
						case "ORDER_FAIL":
						case "FAIL":
						case "TRADE_PENDING":
						case "REVOKED":
						default:
							count = 3;
							goto end1;
					}
				}
			end1:
				if (tradeno != "SUCCESS")
				{
					// 更新订单状态
					sql = string.Format("update vip_orders set status={1},PRORESULT='{2}' where billid='{0}' and status=0", SqlLiteral(billid), response, proresult);
					sqlcnn.ExecuteTransaction(sql);
					throw new System.Exception("支付失败:" + proresult);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.GetBaseException().Message + "\r\n" + e.GetBaseException().StackTrace);
				throw e.GetBaseException();
			}
			finally
			{
				// The connection is closed on every exit from the try, including success.
				hc.Close();
			}
		end2:
			// 更新订单状态
			sql = string.Format("update vip_orders set status={1},PRORESULT='{2}' where billid='{0}' and status=0", SqlLiteral(billid), response, proresult);
			sqlcnn.ExecuteTransaction(sql);

			foreach (KeyValuePair<string, object> o in item)
			{
				if (!dic.ContainsKey(o.Key))
				{
					dic[o.Key] = o.Value;
				}
			}
			Bill.paid += dic.GetDecimal("cur_pay");
			proresult = ForestJson.GetItem(item, "sub_msg").Replace("'", "");
			// Here the receipt is escaped and quoted as a string literal.
			sql = string.Format(@"select max(line_no) from salestender where id='{0}';", SqlLiteral(receipt));
			linenumber = sqlcnn.GetInt32(sql); linenumber++;
			sql = string.Format(@"insert into salestender(id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,card_money,organ,billid,status)
					values('{0}',{1},now(),'{2}',{3},{4},'{5}','{6}','{7}',{8},'{9}','{10}',{11});",
										  SqlLiteral(receipt), linenumber, payment, ForestJson.GetItem(dic, "cur_pay"), 0, "", SqlLiteral(ForestJson.GetItem(dic, "ScanPayNo")), "", dic.GetDecimal("card_money"), SYS.Organ, SqlLiteral(billid), 0);
			if (!sqlcnn.ExecuteSQLTransaction(sql))
				throw sqlcnn.ex;
			return null;

		}

		/// <summary>
		/// Entry point for a payment on the receipt in dic. It rejects fully paid bills and amounts
		/// above the remainder, then dispatches by payment type and scanned code. It returns dic
		/// with an item count in "nums", except for credit cards, which return the result of
		/// uf_payment.
		/// </summary>
		public virtual object uf_SServicePospay(SQLDbConnection sqlcnn, BaseConnection hc, g.xdic dic)
		{
			string sql = string.Empty;
			string payment = string.Empty;
			string billid = string.Empty;
			string receipt = string.Empty;
			string input = string.Empty;
			string json = string.Empty;
			g.xdic info = null;
			g.xdic item = null;
			string ls_server = string.Empty;
			string ls_port=string.Empty;
			string config = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName.Replace(".exe", "") + ".ini";
			string deviceno = string.Empty;
			string debug = string.Empty;
			string isFloat = string.Empty;
			decimal sum_sell = 0;
			decimal paid = 0;
			decimal current = 0 ;

			string qrcode = string.Empty;
			string content = string.Empty;
			string outputfile = string.Empty;
			
			receipt = ForestJson.GetItem(dic, "receipt");
			payment = ForestJson.GetItem(dic, "payment");

			// 生产唯一的支付单号
			billid = new Random().Next(999999).ToString().PadLeft(6, '0');
			billid = System.DateTime.Now.ToString("yyMMdd") + receipt + billid;

			// 计算未支付金额
			sql = string.Format("select sum(sum_sell) from salesitems where id={0}", receipt);
			sum_sell = sqlcnn.GetDecimal(sql);

			sql = string.Format("select sum(sum_sell) from salestender where id={0}", receipt);
			paid = (sqlcnn.GetDecimal(sql));
			if (paid >= sum_sell)
				throw new System.Exception("付款已完成!");

			switch (payment)
			{
				case "现金":
					break;
				default:
					// Every payment type except cash has its amount checked here.
					current = Math.Round(dic.GetDecimal("cur_pay"), 2);
					// A remainder within 0.01 counts as settled, and no payment is made. For
					// example, a total of 50.00 with 49.99 paid skips to end2.
					if (Math.Abs(sum_sell - paid) <= 0.01m)
					{
						dic["trade_status"] = "TRADE_SUCCESS";
						goto end2;
					}
					// The amount is rejected only when it exceeds the remainder plus 0.001 rounded
					// to both 1 and 2 places. For a remainder of 10.04 the limits are 10.0 and
					// 10.04, so 10.05 throws and 10.04 passes. For a remainder of 10.05 the limits
					// are 10.1 and 10.05, so 10.08 passes.
					if(current > Math.Round(sum_sell - paid + 0.001m,1) && current > Math.Round(sum_sell - paid + 0.001m,2))
					{
						string errMsg = string.Format("cur_pay:{0} , sum_sell:{1} , paid:{2} ,付款金额大于可付款金额!",current,sum_sell,paid);
						Console.WriteLine(errMsg);
						throw new System.Exception("付款金额大于可付款金额!");
					}
					break;
			}
			
			// With this corpid, debug mode and this postype, a fixed tender line is written with
			// line_no 0 and billid abcd1234, and no server call is made.
			if(SYS.corpid == "500937" && SYS.EnableDebugMode && (dic["postype"]).ToString() == "正禾Android")
			{
				dic["trade_status"] = "TRADE_SUCCESS";
					
				sql = string.Format(@"insert into salestender(id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,card_money,organ,billid,status)
					values({0},{1},now(),'{2}',{3},{4},'{5}','{6}','{7}',{8},'{9}','{10}',{11});",
										  receipt, 0, "微支付", ForestJson.GetItem(dic, "total"), ForestJson.GetItem(dic, "total"), "", SqlLiteral(ForestJson.GetItem(dic, "ScanPayNo")), "", 0, SYS.Organ, "abcd1234", 0);
				if (!sqlcnn.ExecuteSQLTransaction(sql))
					throw sqlcnn.ex;
			}
			else
			{
				switch (payment)
				{
					case "信用卡":
						// Device, debug and float options are passed empty. The result returns
						// directly and skips the item count at end2.
						return this.uf_payment("信用卡",current,deviceno,debug,isFloat,"");
					case "现金":
						// Cash passes the amount check above but is refused here.
						throw new System.Exception("暂不支持的付款方式,请选择其它付款方式!");
					case "会员积分":
						throw new System.Exception("暂不支持的付款方式,请选择其它付款方式!");
					case "储值卡":
						{
							dic["payment"] = "提货卡";
							this.uf_SServicePosCardPay(sqlcnn,hc,dic);
							break;
						}
					case "提货卡":
						{
							dic["payment"] = "提货卡";
							this.uf_SServicePosCardPay(sqlcnn,hc,dic);
							break;
						}
					default:
						{
							string barcode = dic.GetString("ScanPayNo");
							// Routing order matters. An 18-character code goes to the barcode path
							// even when BarcodeCardPay is YES. A code of 24 or more characters is
							// looked up by card face when BarcodeCardPay is YES, and used as the
							// raw card id otherwise.
							if(barcode.StartsWith(";") || barcode.StartsWith("；") || barcode.StartsWith("？") || barcode.StartsWith("?"))
							{
								// 兼容三代设备
								dic["card_id"] = barcode;
								dic["sourceid"] = barcode;
								dic["payment"] = "提货卡";
								this.uf_SServicePosCardPay(sqlcnn,hc,dic);
							}
							else if(barcode.Length == 18)
							{
								// 条码
								// 自动判断支持条码设备
								this.uf_SServicePosBarcodePay(sqlcnn,hc,dic);
							}
							else if(SYS.posetup["BarcodeCardPay"] == "YES")
							{
								// 兼容四代设备，扫描输入方式同刷卡
								sql = string.Format("select card_id from vip_cards where card_face='{0}'",SqlLiteral(barcode));
								// The scanned code is treated as a card face and translated into
								// its card_id.
								dic["card_id"] = sqlcnn.GetString(sql);
								dic["payment"] = "提货卡";
								this.uf_SServicePosCardPay(sqlcnn,hc,dic);
							}
							else if(barcode.Length >=24)
							{
								// 兼容二代设备，扫描输入方式同刷卡
								dic["payment"] = "提货卡";
								dic["card_id"] = barcode;
								dic["sourceid"] = barcode;
								this.uf_SServicePosCardPay(sqlcnn,hc,dic);
							}
							else
							{
								// 条码
								// 自动判断支持条码设备
								this.uf_SServicePosBarcodePay(sqlcnn,hc,dic);
							}
							break;
						}
				}
			}
		end2:
			try {
				// Items are counted across salesitems_bak and salesitems for the receipt, with
				// each PLU line counted as 1 and other lines counted by amount. For example, a PLU
				// line of 0.5 and a line of 3 give 4. Any error leaves nums unset.
				sql = string.Format(@"select ifnull(sum(case when salesitems.isplu=1 then 1 else salesitems.amount end),0) 
						+ ifnull((select sum(case when s1.isplu=1 then 1 else s1.amount end) from salesitems s1 where s1.id={0}),0) 
					from salesitems_bak salesitems where id={0}",dic.GetString("receipt"));
				dic["nums"] = (int) sqlcnn.GetInt32(sql);
			}catch{}
			return dic;
		}

		/// <summary>
		/// Escapes the value for use inside a quoted MySQL literal, and turns null into an empty
		/// string.
		/// </summary>
		private static string SqlLiteral(string value)
		{
			return MySqlConnector.MySqlHelper.EscapeString(value ?? string.Empty);
		}
	}
}
