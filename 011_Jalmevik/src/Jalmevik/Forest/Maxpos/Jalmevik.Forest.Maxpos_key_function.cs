/*
 * The code settles one payment step of a POS receipt. uf_SServicePospay checks the amount still
 * owed and picks a channel from the payment name and the scanned code. It then hands off to
 * uf_SServicePosBarcodePay, which runs a scan-code online payment with polling, or to
 * uf_SServicePosCardPay, which pays with a stored-value card. Each channel writes a pending
 * vip_orders row, calls the remote connection hc, and records the outcome in status and PRORESULT;
 * on success it appends a salestender row and adds cur_pay to Bill.paid. The request dictionary
 * dic is changed in place and read by later steps, and SYS.posetup caches one service setting.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		/// <summary>
		/// Backslashes are doubled and single quotes doubled, so O'Brien becomes O''Brien and a\b
		/// becomes a\\b; null gives an empty string, so a missing value becomes '' in the SQL.
		/// </summary>
		private static string uf_sqlescape(string value)
		{
			if(value==null) return "";
			return value.Replace("\\","\\\\").Replace("'","''");
		}
		public virtual object uf_SServicePosBarcodePay(SQLDbConnection sqlcnn,BaseConnection hc,g.xdic dic)
		{
			string s="",payment="",billid="",receipt="",sql="",prores="";
			g.xdic djs=null,jsres=null;
			string iniPath=Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName.Replace(".exe", "") + ".ini";
			int		port=7296,loop=0,order=-1;
			string servername="",serverport="",status="";
			decimal postotal=0,paid=0;
			List<g.xdic> bills=null;
			string barcode=string.Empty;
			
			receipt=ForestJson.GetItem(dic,"receipt");
			payment=ForestJson.GetItem(dic,"payment");
			barcode=dic.GetString("ScanPayNo");
			// Codes shorter than 5 characters are rejected before any prefix test, so the
			// Substring(0,2) below always has enough characters.
			if(barcode.Length<5) throw new Jalmevik.WarningException("无效的支付码!");
			// A 20-character code whose first digit equals the third digit of the current year is
			// taken as a voucher; in 2025 that digit is "2", taken from "2025".
			if(barcode.Length==20 && barcode.Substring(0,1)==DateTime.Now.Year.ToString().Substring(2,1))
			{payment="微卡券";}
			else
			{
				// The first two digits choose the wallet, for example "28xxxx" or "10xxxx" to
				// "15xxxx". An unknown prefix shows an error and returns 0 before any database
				// write or remote call.
				switch(barcode.Substring(0,2))
				{
					case "10":
					case "11":
					case "12":
					case "13":
					case "14":
					case "15":
						payment="微支付";
						break;
					case "28":
						payment="支付宝";
						break;
					case "51":
						payment="翼支付";
						break;
					case "20":
						payment="邮政支付";
						break;
					case "91":
						payment="QQ钱包";
						break;
					case "62":
						payment="银联云闪付";
						break;
					case "01":
						payment="数币";
						break;
					default:
						uf_errorwait("无效的付款码,请重新输入!");
						return 0;
				}
			}
		    // The resolved payment name is written back so the dictionary copied into the order
		    // request below carries it.
		    dic["payment"] = payment;
			servername=SYS.posetup["Server_Name"];
			serverport=SYS.posetup["Server_Port"];
			if(g.xapi.IsNumber(serverport)) port=int.Parse(serverport);
		
			//判断是否有前次订单
			s=string.Format("select * from vip_orders where receipt='{0}' and status=0",uf_sqlescape(receipt));
			// Only the first pending order (status 0) for this receipt is examined. Its state is
			// queried once, because ai_loop 0 allows a single call.
			bills=sqlcnn.GetSQLJSon(s);
			if(bills!=null && bills.Count>0)
			{
				djs=bills[0];
				billid=ForestJson.GetItem(djs,"billid");
				jsres=SServicePosGetOnlinePayResult(hc,djs,0) as g.xdic;
				// A prior order that is still waiting blocks a new payment. A finished one sets
				// order to 1, so no new order is created and the success steps reuse its billid.
				// Any unlisted status also throws.
				switch(ForestJson.GetItem(jsres,"trade_status"))
				{
					case "WAIT_BUYER_PAY":
						throw new Exception("上笔交易未完成1！");
					case "TRADE_SUCCESS":
					case "TRADE_FINISHED":
						order=1;
						break;
					// A closed or failed prior order is marked with order, still -1 here, so it
					// leaves status 0 and a fresh order is then created for the same receipt.
					case "TRADE_CLOSED":
					case "ORDER_FAIL":
					case "FAIL":
					case "TRADE_PENDING":
					case "REVOKED":
						//设为超时,关闭订单
						sql=string.Format("update vip_orders set status={1},PRORESULT='{2}' where billid='{0}' and status=0",
							uf_sqlescape(billid),order,uf_sqlescape(prores));
						try{
							sqlcnn.ExecuteTransaction(sql);
						}
						catch(Exception ex) 
						{
							g.xerr.save_exception(ex);
							throw ex;
						}
						break;
					default:
						//其它终态
						throw new Exception("上笔交易未完成2！");
				}
			}
			if(order!=1)
			{
				//设计订单记录 	
			    billid = new Random().Next(999999).ToString().PadLeft(6, '0');
			    billid = DateTime.Now.ToString("yyMMdd") + receipt + billid;
				
			    sql = string.Format(
					"select sum(sum_sell) from salesitems where id='{0}'",
					uf_sqlescape(receipt));
				// The outstanding balance is the item total minus the tenders already recorded.
				// With items 50.00 and tenders 50.00 the payment is refused.
				postotal=sqlcnn.GetDecimal(sql);
				sql = string.Format(
					"select sum(sum_sell) from salestender where id='{0}'",
					uf_sqlescape(receipt));
				paid=sqlcnn.GetDecimal(sql);
				if(paid>=postotal) throw new Exception("付款已完成!");
		
				// The insert selects from sales by receipt id. If the receipt has no sales row, no
				// order row is written and the read-back by billid below finds nothing and throws.
				sql = 
					string.Format(
					@"insert into vip_orders(paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume)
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
				from sales where id='{6}';",
					payment,
					uf_sqlescape(billid),
					SYS.Organ,
					"",
					SYS.posid,
					"SSPos",
					uf_sqlescape(receipt),
					"",
					payment,
					uf_sqlescape(dic.GetString("ScanPayNo")),
					"",
					dic.GetDecimal("cur_pay"),
					-1,
					"消费"
					);
				if(!sqlcnn.ExecuteSQLTransaction(sql)) throw sqlcnn.ex;
				//读取订单
				sql=string.Format("select * from vip_orders where billid='{0}'",uf_sqlescape(billid));
				bills=sqlcnn.GetSQLJSon(sql);
				if(bills==null || bills.Count==0) throw new Exception("生成支付订单失败!");
				djs=bills[0];
				//取出salesitems
				sql = string.Format(
					"select salesitems.barcode,\r\n\t\t\t\t\t\tcommodity.name,\r\n\t\t\t\t\t\tsum(salesitems.amount) as amount,\r\n\t\t\t\t\t\tsum(salesitems.sum_sell) as sum_sell \r\n\t\t\t\t\tfrom salesitems,commodity \r\n\t\t\t\t\twhere salesitems.id='{0}' and commodity.code=salesitems.code\r\n\t\t\t\t\tgroup by salesitems.barcode,commodity.name\r\n\t\t\t\t\thaving sum(salesitems.amount)<>0"
					,uf_sqlescape(receipt));
				// The grouped item lines are attached to the order, one per barcode and name, and
				// lines whose amounts net to zero are dropped.
				bills=sqlcnn.GetSQLJSon(sql);
				djs["salesitems"]=bills;

				// Every non-null, non-empty request field is copied over the order row, so request
				// values replace same-named order columns before the request is sent.
				djs["Func"]="createandpay";
				djs["Total"]=djs["sum_pay"];
				foreach(var kv in dic)
				{
					if(kv.Value==null) continue;
					if(kv.Value is string && kv.Value.ToString()==string.Empty) continue;
					djs[kv.Key]=kv.Value;
				}
				// cur_pay is rounded to cents, for example 12.3456 becomes 12.35.
				djs["cur_pay"]=Math.Round(djs.GetDecimal("cur_pay"), 2);
				dic["billid"]=billid;
				dic["sum_sell"]=dic["cur_pay"];
				//是否支持POS SDK通道
				if(SYS.posetup["Sspos_Available"]==string.Empty)
				{
					servername=hc.GetServiceProperty("sys_config", "Sspos_Available");
					SYS.posetup["Sspos_Available"]=servername==string.Empty?"NO":servername;
				}
				try
				{
					string resaultjson="",TradeStates;
					// The order is serialized once, and the same JSON is sent for the payment, the
					// status queries and the cancel requests.
					string jsondjs=g.xjson.to_string(djs);
					TradeStates="WAIT_BUYER_PAY";
					resaultjson=hc.OnlinePay(jsondjs);
					try
					{
						// A reply that is not JSON becomes an empty dictionary, so the status
						// switch below decides the outcome instead of a parse exception.
						jsres=g.xjson.to_object(resaultjson) as g.xdic;
					}catch{
						jsres=new g.xdic();
					}
					loop=0;
					TradeStates=ForestJson.GetItem(jsres,"trade_status");
	                // For the corpid value 500936 the trade is treated as finished whatever the
	                // service replied.
	                if (SYS.corpid=="500936") {
	                    TradeStates = "TRADE_FINISHED";
	                    jsres["trade_status"] = "TRADE_FINISHED";
	                }
					// Each waiting round queries the result once and sleeps 3.2 s. Rounds 14 and
					// 15 send a cancel instead, and round 20 throws if the trade is still waiting,
					// so the wait lasts about 21 polls, roughly 67 s. A success moves the order to
					// status 1 with the raw reply and ends the loop with loop=32. Closed, failed
					// or unknown states end it without success.
					while(loop<=20)
					{
						switch(TradeStates)
						{
							case "TRADE_SUCCESS":
							case "TRADE_FINISHED":
								sql=string.Format("update vip_orders set PRORESULT='{1}',status=1 where billid='{0}'",
									uf_sqlescape(billid), uf_sqlescape(resaultjson));
								try{
									sqlcnn.ExecuteTransaction(sql);
								}
								catch(Exception ex) 
								{
									g.xerr.save_exception(ex);
									throw ex;
								}
								status="SUCCESS";
								order=1;
								loop=32;
								break;
							case "WAIT_BUYER_PAY":
								jsres=SServicePosGetOnlinePayResult(hc,djs,0) as g.xdic;
								TradeStates=jsres.GetString("trade_status");
								if(TradeStates=="WAIT_BUYER_PAY")
								{
									if(loop==14 || loop==15)
									{
										resaultjson=hc.OnlinePayCancel(jsondjs);
										Thread.Sleep(3200);
										loop++;
										continue;
									}
									if(loop>=20)
									{
										throw new Exception("读取支付结果失败!");
									}
									else
									{
										Thread.Sleep(3200);//以免造成浪费
									}
								}
								loop++;
								break;
							case "TRADE_CLOSED":
							case "ORDER_FAIL":
							case "FAIL":
							case "TRADE_PENDING":
							case "REVOKED":
							default:
								loop=32;
								break;
						}
					}
					// Any outcome that is not a success updates the still-pending order with
					// order, which is -1 here, and throws, so no tender is written.
					if(status != "SUCCESS")
					{
						sql=string.Format("update vip_orders set status={1},PRORESULT='{2}' where billid='{0}' and status=0",
							uf_sqlescape(billid), order, uf_sqlescape(prores));
						try{
							sqlcnn.ExecuteTransaction(sql);
						}
						catch(Exception ex) 
						{
							g.xerr.save_exception(ex);
							throw ex;
						}
						throw new Exception("支付失败:"+prores);
					}
				}
				catch(Exception ex)
				{
					Console.WriteLine(ex.GetBaseException().Message + "\r\n" + ex.GetBaseException().StackTrace);
					throw ex.GetBaseException();
				}
				finally
				{
					// The connection is closed after the payment attempt, whether it succeeded or
					// threw.
					hc.Close();
				}
			}
			//pay success,to deal subsequent matters
				sql=string.Format("update vip_orders set status={1},PRORESULT='{2}' where billid='{0}' and status=0",
							uf_sqlescape(billid), order, uf_sqlescape(prores));
				// This update sets status 1 on a reused prior order, which is still 0 in the
				// table. A newly created order already has status 1 from the loop above, so the
				// status=0 filter leaves it untouched.
				try{
					sqlcnn.ExecuteTransaction(sql);
				}
				catch(Exception ex) 
				{
					g.xerr.save_exception(ex);
					throw ex;
				}
				// Reply fields are added to dic only where dic has no such key, so request values
				// win over reply values.
				foreach(var kv in jsres)
				{
					if(!dic.ContainsKey(kv.Key))
					{
						dic[kv.Key]=kv.Value;
					}
				}
				// For a voucher the charged amount comes from the service reply rather than the
				// request.
				if(payment=="微卡券") dic["cur_pay"]=jsres["cur_pay"];
			Bill.paid +=dic.GetDecimal("cur_pay");
			prores=ForestJson.GetItem(jsres,"sub_msg").Replace("'", "");
		
			sql=string.Format(
				@"select max(line_no) from salestender where id='{0}';",
				uf_sqlescape(receipt));
			// The tender line number is the receipt's highest line_no plus one, for example 3
			// becomes 4.
			loop=sqlcnn.GetInt32(sql);
			loop++;
		
			// The tender row stores the scanned code in cardid and the amount in sum_sell, and has
			// status 0.
			sql=string.Format(
				@"insert into salestender(id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,card_money,organ,billid,status)
					values('{0}',{1},now(),'{2}',{3},{4},'{5}','{6}','{7}',{8},'{9}','{10}',{11});",
				uf_sqlescape(receipt),
				loop,
				payment,
				dic.GetDecimal("cur_pay"),
				0,
				"",
				uf_sqlescape(ForestJson.GetItem(dic,"ScanPayNo")),
				"",
				dic.GetDecimal("card_money"),
				SYS.Organ,
				uf_sqlescape(billid),
				0);
			if(!sqlcnn.ExecuteSQLTransaction(sql)) throw sqlcnn.ex;

			// A completed payment returns null. The only other return in this method is the 0 for
			// an unknown code prefix.
			return null;
		}
		public virtual object uf_SServicePosCardPay(SQLDbConnection sqlcnn,BaseConnection hc,g.xdic dic)
		{
			string s="",payment="",billid="",receipt="",sql="",prores="";
			string	status="";
			g.xdic jsres=null;
			string iniPath=Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName.Replace(".exe", "") + ".ini";
			int		port=7296,ret=0;
			string servername="",serverport="",resaultxml="";
			List<g.xdic> bills=null;
			string cardid=string.Empty;
			int i=0;
			// The local payment is read after this assignment, so the order and tender rows below
			// use this name, while dic["payment"] is later set to a different card name at 380.
			dic["payment"]="提货卡";

			receipt=ForestJson.GetItem(dic,"receipt");
			payment=ForestJson.GetItem(dic,"payment");
			//计算流水号
			billid = new Random().Next(999999).ToString().PadLeft(6, '0');
			// billid is built as in uf_SServicePosBarcodePay: yyMMdd, then the receipt, then six
			// random digits.
			billid = DateTime.Now.ToString("yyMMdd") + receipt + billid;

			cardid=ForestJson.GetItem(dic,"card_id");
			// Card track sentinels ; ? + and the full-width ； and ？ are stripped from the swiped
			// card data.
			cardid=cardid.Replace(";","").Replace("?","").Replace("+","");
			cardid=cardid.Replace("；","").Replace("？","");
			sqlcnn=sqlcnn??sqlca;
			// When "00000000" appears after the first character and the data has 16 or more
			// characters, the last 11 characters are cut. For example, "1234567800000000123"
			// becomes "12345678".
			i=cardid.IndexOf("00000000");
			if(i>0 && cardid.Length>=16)
			{
				status=cardid.Substring(cardid.Length-3);
				cardid=cardid.Substring(0,cardid.Length-11);
			}
			// card_face is looked up by the cleaned card id, and this replaces the value taken
			// from the card data above.
			sql=string.Format("select card_face from vip_cards where card_id='{0}'",uf_sqlescape(cardid));
			status=sqlcnn.GetString(sql);
				
			// These keys mirror the vip_orders columns, so to_sql at 448 and the remote request
			// both read them from dic.
			dic["paytype"]="储值卡";
			dic["billid"]=billid;
			dic["organ"]=SYS.Organ;
			dic["depart"]="";
			dic["receid"]="SSPos";
			dic["receipt"]=receipt;
			dic["debittype"]="jalmevik";
			dic["payment"]=payment;
			dic["card_id"]=cardid;
			dic["card_face"]=status;
			dic["sum_pay"]=dic.GetDecimal("cur_pay");
			dic["state"]=-1;
			dic["resume"]="消费";
			dic["nature"]="'00','01','02'";
			dic["ReturnGoods"]=1;
			dic["payment"]="储值卡";
			sql=string.Format(
				@"insert into vip_orders(paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume)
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
				where schema_name=database();",
				"储值卡",
				uf_sqlescape(billid),
				SYS.Organ,
				"",
				uf_sqlescape(dic.GetString("posid")),
				"SSPos",
				uf_sqlescape(receipt),
				"jalmevik",
				payment,
				uf_sqlescape(cardid),
				uf_sqlescape(status),
				dic.GetDecimal("cur_pay"),
				-1,
				"消费"
				);
				
			//取出服务器名和端口
			servername=SYS.posetup["Server_Name"];
			serverport=SYS.posetup["Server_Port"];
			if(g.xapi.IsNumber(serverport)) port=int.Parse(serverport);
			// A missing server name stops the payment before any remote call.
			if(servername==string.Empty) throw new Exception("未正确配置服务器信息,不能进行本项操作!");
		
			// The balance reply is requested as JSON, and its fields are merged into dic only
			// where dic has no such key.
			dic["ReturnType"]="json";
			//理论上必须读卡券余额,不知道商户是否支持
			resaultxml=hc.GetCardMoney(g.xjson.to_string(dic));
			jsres=g.xjson.to_object(resaultxml) as g.xdic;
			foreach(var kv in jsres)
			{
				if(!dic.ContainsKey(kv.Key)) dic[kv.Key]=kv.Value;
			}
			
			dic["organ"]=SYS.Organ;
			//取可支付项目
			decimal sum1=dic.GetDecimal("sum_pay");
			// uf_pay chooses the payable items for sum_pay.
			bills=uf_pay(dic,sum1);

			// When uf_pay finds nothing payable, the pending order is deleted with errors ignored,
			// and control falls to the close-and-throw at the end of the method.
			if(bills==null || bills.Count==0)
			{
				//删除无效订单
				sql=string.Format("delete from vip_orders where billid='{0}' and status=0;",uf_sqlescape(billid));
				try{
					sqlcnn.ExecuteSQLTransaction(sql);
				}catch{}
				uf_errorwait(Errmsg);
			}
			else
			{
				// The chosen items go into the order's parm column, and the order row is inserted
				// from the listed dic keys.
				dic["parm"]=bills;
				sql=ForestJson.to_sql(dic,"vip_orders","","paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,parm,card_id,card_face,sum_pay,state,resume","",";",0);
				if(!sqlcnn.ExecuteSQLTransaction(sql)) throw sqlcnn.ex;
				resaultxml=hc.OnlinePay(g.xjson.to_string(dic));
				jsres=g.xjson.to_object(resaultxml) as g.xdic;
				s=ForestJson.GetItem(jsres,"status");
				// A remote status of "100" means timeout: the order is moved to status 100 and the
				// method throws.
				if(s=="100")
				{
					//超时
					sql=string.Format("update vip_orders set status=100,PRORESULT='超时取消订单！' where billid='{0}' and status=0",uf_sqlescape(billid));
					try{
						sqlcnn.ExecuteTransaction(sql);
					}
					catch(Exception ex) 
					{
						g.xerr.save_exception(ex);
						throw ex;
					}
					throw new Exception("超时取消订单");
				}
				
				prores =jsres["proresult"] as string;
				// The call counts as failed when status is "-1", or when proresult is missing or
				// shorter than 10 characters. The order then gets status -1 with the PRORESULT
				// text, and the method ends at the throw below.
				if(s== "-1" || prores==null || prores.Length<10)
				{
					//刷卡失败
					sql=string.Format("update vip_orders set status=-1,PRORESULT='{1}' where billid='{0}' and status=0",
						uf_sqlescape(billid),uf_sqlescape(ForestJson.GetItem(jsres,"PRORESULT")));
					try{
						sqlcnn.ExecuteTransaction(sql);
					}
					catch(Exception ex) 
					{
						g.xerr.save_exception(ex);
						throw ex;
					}
					uf_errorwait(ForestJson.GetItem(jsres,"PRORESULT"));
				}
				else
				{
					//异常及成功都修改订单结果为结果状态
					sql=string.Format("update vip_orders set status={1},PRORESULT='{2}' where billid='{0}' and status=0",
						uf_sqlescape(billid),jsres.GetInt32("status"),uf_sqlescape(ForestJson.GetItem(jsres,"PRORESULT")));
					// Otherwise the remote numeric status is stored on the order. Only "1" counts
					// as success; any other value shows an error, is marked FAIL and reaches the
					// final throw.
					try{
						sqlcnn.ExecuteTransaction(sql);
					}
					catch(Exception ex) 
					{
						g.xerr.save_exception(ex);
						throw ex;
					}
					if(s!="1")
					{
						uf_errorwait("交易失败:"+resaultxml);
						ForestJson.SetItem(jsres,"trade_status","FAIL");
					}
					else
					{
						//成功,增加交易
						ForestJson.SetItem(jsres,"trade_status","TRADE_SUCCESS");
						// The connection is closed before the tender insert on success. Every
						// other path closes it at 546.
						if(hc!=null) hc.Close();
						foreach(var kv in jsres)
						{
							if(!dic.ContainsKey(kv.Key))
							{
								dic[kv.Key]=kv.Value;
							}
						}
						dic["sum_sell"]=dic["cur_pay"];
						// The next tender line number is the highest plus one, and this tender row
						// has no selldate column, unlike the scan-code path.
						sql=string.Format(
					@"select max(line_no) from salestender where id='{0}';",
					uf_sqlescape(receipt));
						ret=sqlcnn.GetInt32(sql);
						ret++;
		
						sql=string.Format(
				@"insert into salestender(id,line_no,payment,sum_sell,sum_price,cardType,cardid,card_face,card_money,organ,billid,status)
					values('{0}',{1},'{2}',{3},{4},'{5}','{6}','{7}',{8},'{9}','{10}',{11});",
				uf_sqlescape(receipt),
				ret,
				payment,
				dic.GetDecimal("cur_pay"),
				0,
				"",
				uf_sqlescape(cardid),
				uf_sqlescape(status),
				dic.GetDecimal("card_money"),
				SYS.Organ,
				uf_sqlescape(billid),
				0);
						if(!sqlcnn.ExecuteSQLTransaction(sql))
						{
							throw sqlcnn.ex;
						}
						Bill.paid +=dic.GetDecimal("cur_pay");
						return null;
					}
				}
			
			}
			// Every card payment that did not return null ends here and throws Errmsg.
			if(hc!=null) hc.Close();
			throw new Exception(Errmsg);
		}
		/// <summary>
		/// The method sends the same order JSON until the state leaves WAIT_BUYER_PAY or ai_loop
		/// calls have been made. With ai_loop 0 or 1 it queries once; with 4 it queries up to 4
		/// times with three 3.2 s sleeps. The last reply is returned even if it still says waiting,
		/// and a reply that is not JSON throws.
		/// </summary>
		public virtual object SServicePosGetOnlinePayResult(IForestConnection hc, g.xdic js, int ai_loop=0)
		{
			string data="";
			string jsondjs="";
			g.xdic jsres=null;
			string TradeStates=null,iniPath=Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName.Replace(".exe", "") + ".ini";
			int		loop=0;
			jsondjs=g.xjson.to_string(js);
			TradeStates="WAIT_BUYER_PAY";
			while(TradeStates=="WAIT_BUYER_PAY")
			{
				data=hc.GetOnlinePayResult(jsondjs);
				jsres=g.xjson.to_object(data) as g.xdic;
				if(jsres==null) throw new Exception("获取支付结果失败!");
				TradeStates=ForestJson.GetItem(jsres,"trade_status");
				loop++;
				if(TradeStates=="WAIT_BUYER_PAY")
				{
					if(loop<ai_loop)
					{
						Thread.Sleep(3200);
					}
					else
					{
						break;
					}
				}
			}
			return jsres;
		}
		public virtual object uf_SServicePosOnlinePayCancel(SQLDbConnection sqlcnn,BaseConnection hc,g.xdic dic)
		{
			string payment="",billid="",receipt="",sql="",prores="";
			g.xdic djs=null,jsres=null;
			string iniPath=Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName.Replace(".exe", "") + ".ini";
			int		loop=0,order=-1,wait=4;
			string status="",resaultxml="",jsondjs="",TradeStates="";
			try{
		
			// The cancel request is built from the whole incoming dictionary, which must already
			// carry receipt and billid.
			receipt=ForestJson.GetItem(dic,"receipt");
			billid=ForestJson.GetItem(dic,"billid");
			djs=dic;
			jsondjs=g.xjson.to_string(djs);
			TradeStates="WAIT_BUYER_PAY";
			resaultxml=hc.OnlinePayCancel(jsondjs);
			try
			{
				jsres=g.xjson.to_object(resaultxml) as g.xdic;
			}catch{
				jsres=new g.xdic();
			}
			loop=0;
			TradeStates=ForestJson.GetItem(jsres,"trade_status");
			// At most three rounds run. A waiting state is polled up to 4 times; if it is still
			// waiting in round 0, the cancel is resent and the loop waits 2 s and polls again. If
			// it is still waiting in a later round, the method throws.
			while(loop<3)
			{
				switch(TradeStates)
				{
					case "TRADE_SUCCESS":
					case "TRADE_FINISHED":
						sql=string.Format("update vip_orders set PRORESULT='{1}',status=1 where billid='{0}'",
							uf_sqlescape(billid), uf_sqlescape(resaultxml));
						try{
							sqlcnn.ExecuteTransaction(sql);
						}
						catch(Exception ex) 
						{
							g.xerr.save_exception(ex);
							throw ex;
						}
						status="SUCCESS";
						order=1;
						loop=3;
						break;
					case "WAIT_BUYER_PAY":
						jsres=SServicePosGetOnlinePayResult(hc,djs,wait) as g.xdic;
						TradeStates=ForestJson.GetItem(jsres,"trade_status");
						if(TradeStates=="WAIT_BUYER_PAY")
						{
							if(loop==0)
							{
								//取消
								resaultxml=hc.OnlinePayCancel(jsondjs);
								Thread.Sleep(2000);
								loop++;
								wait=4;
								continue;
							}
							else
							{
								throw new Exception("读取支付结果失败!");
							}
						}
						loop++;
						break;
					case "TRADE_CLOSED":
					case "ORDER_FAIL":
					case "FAIL":
					case "TRADE_PENDING":
					case "REVOKED":
					default:
						loop=3;
						break;
				}
			}
			// As in the barcode path, an outcome that is not a success updates the pending order
			// with order, still -1, and throws.
			if(status != "SUCCESS")
			{
				sql=string.Format("update vip_orders set status={1},PRORESULT='{2}' where billid='{0}' and status=0",
					uf_sqlescape(billid), order, prores);
				try{
					sqlcnn.ExecuteTransaction(sql);
				}
				catch(Exception ex) 
				{
					g.xerr.save_exception(ex);
					throw ex;
				}
				throw new Exception("支付失败:"+prores);
			}
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex.GetBaseException().Message + "\r\n" + ex.GetBaseException().StackTrace);
				throw ex.GetBaseException();
			}
			finally
			{
				// The connection is closed whether the cancel succeeded or threw.
				hc.Close();
			}
				// This update affects only rows still at status 0. A success in the loop above has
				// already set status 1.
				sql=string.Format("update vip_orders set status={1},PRORESULT='{2}' where billid='{0}' and status=0",
							uf_sqlescape(billid), order, prores);
				try{
					sqlcnn.ExecuteTransaction(sql);
				}
				catch(Exception ex) 
				{
					g.xerr.save_exception(ex);
					throw ex;
				}
				foreach(var kv in jsres)
				{
					if(!dic.ContainsKey(kv.Key))
					{
						dic[kv.Key]=kv.Value;
					}
				}
			
			// Reaching this point means the service reported the trade as finished, so the amount
			// is counted as paid and a tender row is added.
			Bill.paid +=dic.GetDecimal("cur_pay");
			prores=ForestJson.GetItem(jsres,"sub_msg").Replace("'", "");
		
			sql=string.Format(
				@"select max(line_no) from salestender where id='{0}';",
				uf_sqlescape(receipt));
			// The line number follows the same highest-plus-one rule as the other tender inserts.
			loop=sqlcnn.GetInt32(sql);
			loop++;
		
			sql=string.Format(
				@"insert into salestender(id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,card_money,organ,billid,status)
					values('{0}',{1},now(),'{2}',{3},{4},'{5}','{6}','{7}',{8},'{9}','{10}',{11});",
				uf_sqlescape(receipt),
				loop,
				payment,
				ForestJson.GetItem(dic,"cur_pay"),
				0,
				"",
				uf_sqlescape(ForestJson.GetItem(dic,"ScanPayNo")),
				"",
				dic.GetDecimal("card_money"),
				SYS.Organ,
				uf_sqlescape(billid),
				0);
			if(!sqlcnn.ExecuteSQLTransaction(sql)) throw sqlcnn.ex;
			return null;
		}
		public virtual object uf_SServicePospay(SQLDbConnection sqlcnn,BaseConnection hc,g.xdic dic)
		{
			string payment="",billid="",receipt="",sql="";
			string iniPath=Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName.Replace(".exe", "") + ".ini";
			string barcode="";
			decimal postotal=0,paid=0,current=0;
			bool settled=false;
			receipt=ForestJson.GetItem(dic,"receipt");
			payment=ForestJson.GetItem(dic,"payment");
			billid = new Random().Next(999999).ToString().PadLeft(6, '0');
			billid = DateTime.Now.ToString("yyMMdd") + receipt + billid;
			//单据及人头检查:检查是否全额缴纳
			sql=string.Format(
				"select sum(sum_sell) from salesitems where id='{0}'",
				uf_sqlescape(receipt));
			// Totals are checked before any channel runs, so a fully paid receipt throws for every
			// payment type.
			postotal=sqlcnn.GetDecimal(sql);
			sql = string.Format(
				"select sum(sum_sell) from salestender where id='{0}'",
				uf_sqlescape(receipt));
			paid=sqlcnn.GetDecimal(sql);
			if(paid>=postotal) throw new Exception("付款已完成!");

			switch(payment)
			{
				case "现金":
					break;
				default:
					current=Math.Round(dic.GetDecimal("cur_pay"),2);
					// When the amount left to pay is within 0.01, the receipt is marked settled
					// without any channel call.
					if(Math.Abs(postotal-paid)<=new decimal(0.01))
					{
						dic["trade_status"]="TRADE_SUCCESS";
						settled=true;
						break;
					}
					//add 0.005
					if(current>Math.Round(postotal-paid+new decimal(0.005),1) && current>Math.Round(postotal-paid+new decimal(0.005), 2) )
					{
					    // Reached when the requested amount exceeds the amount left plus 0.005,
					    // rounded both to one and to two decimals. With 10.04 left, 10.05 is
					    // rejected and 10.04 is accepted.
					    string message=string.Format(
							"cur_pay:{0} , sum_sell:{1} , paid:{2} ,付款金额大于可付款金额!",current,postotal,paid);
						Console.WriteLine(message);
						throw new Exception("付款金额大于可付款金额!");
					}
					break;
			}
		
        // For the corpid value 500937 in debug mode with this postype, a tender row for total is
        // written directly, with line_no 0 and a fixed billid, and no remote call is made.
        if (!settled && SYS.corpid=="500937" && SYS.EnableDebugMode && dic["postype"].ToString()=="正禾Android"){
		    dic["trade_status"]="TRADE_SUCCESS";
			sql=string.Format(
				@"insert into salestender(id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,card_money,organ,billid,status)
					values('{0}',{1},now(),'{2}',{3},{4},'{5}','{6}','{7}',{8},'{9}','{10}',{11});",
				uf_sqlescape(receipt),
				0,
				"微支付",
				dic.GetDecimal("total"),
				dic.GetDecimal("total"),
				"",
				uf_sqlescape(ForestJson.GetItem(dic,"ScanPayNo")),
				"",
				0,
				SYS.Organ,
				"abcd1234",
				0);
			if(!sqlcnn.ExecuteSQLTransaction(sql)) throw sqlcnn.ex;
		}
		else if(!settled)
		{
		// The payment name picks the channel. A credit card returns uf_payment's result directly
		// and skips the item count below; cash and points are refused.
		switch(payment)
		{
			case "信用卡":
                return uf_payment("信用卡", current, "", "", "", "");
			case "现金":
				throw new Exception("暂不支持的付款方式,请选择其它付款方式!");
			case "会员积分":
				throw new Exception("暂不支持的付款方式,请选择其它付款方式!");
			case "储值卡":
			case "提货卡":
				dic["payment"]="提货卡";
				uf_SServicePosCardPay(sqlcnn,hc,dic);
				break;
			default:
				//判断是否刷卡标志
				barcode=dic.GetString("ScanPayNo");
				// A code that starts with a track sentinel is taken as swiped card data and paid
				// by card.
				if(barcode.StartsWith(";") || barcode.StartsWith("；") || barcode.StartsWith("?") || barcode.StartsWith("？"))
				{
					//刷卡数据
					dic["card_id"]=barcode;
					dic["sourceid"]=barcode;
					dic["payment"]="提货卡";
					uf_SServicePosCardPay(sqlcnn,hc,dic);
				}
				else
				{
					// 18-character codes go to scan-code payment. After that, the BarcodeCardPay
					// setting maps the code to a card through card_face; without it, codes of 24
					// or more characters are used as card ids and shorter ones as scan codes.
					if(barcode.Length==18)
					{
						//是微信或支付宝支付条码
						//微信以10开头,支付宝以28开头
						uf_SServicePosBarcodePay(sqlcnn,hc,dic);
					}
					//自动刷卡
					else if(SYS.posetup["BarcodeCardPay"]=="YES")
					{
						sql=string.Format("select card_id from vip_cards where card_face='{0}'",uf_sqlescape(barcode));
						dic["card_id"]=sqlcnn.GetString(sql);
						
						dic["payment"]="提货卡";
						uf_SServicePosCardPay(sqlcnn,hc,dic);
					}
					else
					{
						//微信和支付宝在前边
						if(barcode.Length>=24)
						{
							dic["payment"]="提货卡";
							dic["card_id"]=barcode;
							dic["sourceid"]=barcode;
							uf_SServicePosCardPay(sqlcnn,hc,dic);
						}
						else
						{
							uf_SServicePosBarcodePay(sqlcnn,hc,dic);
						}
					}
				}
				break;
		}
		}
		//统计消费项目并返回
			try
			{
				// The item count adds both salesitems_bak and salesitems rows for the receipt; a
				// PLU row counts as 1 and any other row counts its amount. A query failure is
				// ignored and leaves nums unchanged.
				sql=string.Format(
					@"select ifnull(sum(case when salesitems.isplu=1 then 1 else salesitems.amount end),0) 
						+ ifnull((select sum(case when s1.isplu=1 then 1 else s1.amount end) from salesitems s1 where s1.id='{0}'),0) 
					from salesitems_bak salesitems where id='{0}'",
					uf_sqlescape(dic.GetString("receipt")));
				dic["nums"]=sqlcnn.GetInt32(sql);
			}
			catch{}
			return dic;
		}
	}
}
