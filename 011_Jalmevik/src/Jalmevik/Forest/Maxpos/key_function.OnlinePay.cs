/*
 * Handles payment steps of a POS sale and writes operator logs. uf_onlinepay resumes or creates a
 * vip_orders record, runs optional coupon checks, sends the order to the payment server and maps
 * its trade_status to 1, 0 or -1. uf_otherpay works out the amount for a non-card tender and picks
 * the payment name before handing off to uf_payment. The two uf_pay overloads split an amount
 * across card balances and build one payment row per card used. Both uf_operator_log overloads
 * build SQL text and run it on a background thread that shares one cloned connection under a lock.
 */
using System;
using System.Text;
using System.Threading;
using System.Data;
using Avalonia.Controls;
using static System.Net.Mime.MediaTypeNames;

using Jalmevik.Forest;
using System.Collections.Generic;
using System.Linq;
using System.Collections;


#pragma warning disable CS0168 // Variable is declared but never used
#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS8632 // The annotation for nullable reference types should only be used in code within a '#nullable' annotations context.
#pragma warning disable CS8629 // Nullable value type may be null.
#pragma warning disable CS8625 // Cannot convert null literal to non-nullable reference type.
#pragma warning disable CS8604 // Possible null reference argument for parameter.
#pragma warning disable CS8600 // Converting null literal or possible null value to non-nullable type.
#pragma warning disable CS8076 // Ternary operator conditional clause contains an invalid expression.
#pragma warning disable CS8509 // The switch expression does not handle all possible values of its input type (it is not exhaustive).
#pragma warning disable CS8602 // Dereference of a possibly null reference.
#pragma warning disable CS8073 // The result of the expression is always the same since a value of this type is never equal to 'null'

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		/// <summary>
		/// 单次支付(可指定支付方式,支付金额和支付凭据)
		/// </summary>
		/// <param name="js"></param>
		/// <param name="as_billid"></param>
		/// <returns></returns>
		public int uf_onlinepay(g.xdic js, string as_billid = "")
		{
			// Passing a null connection makes the full overload open its own server connection,
			// which it closes again on its normal exits.
			return uf_onlinepay(null, js, as_billid);
		}

		/// <summary>
		/// Takes one of two routes. With a billid, it reloads a stored order. Without one, it
		/// validates the amount, may check a coupon and inserts a new vip_orders row with state -1.
		/// It then attaches the bill's sale lines. Both routes then send the order JSON through
		/// OnlinePay and return the mapped status. Validation failures return 0.
		/// </summary>
		public int uf_onlinepay(IForestConnection hc, g.xdic js, string as_billid = "")
		{
			string ls_dynamic_id = string.Empty, ls_card_face = string.Empty;
			string ls_sql = string.Empty, ls_in = string.Empty, ls_sum_pay = string.Empty;
			string ls_payment = string.Empty, retjs = string.Empty;
			decimal ld_sum_pay, ld_payment = 0.0M, ld_sell_total = 0.0M;
			decimal ld_line_no = 0.0M, ld_sum_line = 0.0M, ld_file_no = 0.0M;
			string ls_billid = string.Empty, ls_card_type = string.Empty, ls_top = string.Empty;

			string ls_department = string.Empty, ls_post = string.Empty;
			string ls_paytype = string.Empty, ls_status = string.Empty;
			string ls_msg = string.Empty;
			g.xdic pj_data, dic_rtn_data = null;
			int li_status = 0, li_rejx_no = 0, li_rejx_line = 0;

			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			bool lb_ret = false;
			bool lb_close = false;
			bool lb_pos = false;

			// Null arguments are normalised, so the empty-billid test below picks the new-order
			// branch and js lookups always have a dictionary.
			if (null == as_billid) as_billid = string.Empty;
			if (null == js) js = new g.xdic();

            #region 建立服务器连接
            uf_operator_log("电子钱包开始连接服务器....");

            try
			{
				// lb_close records whether the connection was opened here. Only an owned
				// connection is closed on the early returns and in the finally block.
				lb_close = hc == null;
				hc = hc ?? uf_server_connect("ServerConfig", js.GetString("payment"));
			}
			catch (Exception ex)
			{
				uf_errorwait(ex.Message);
				goto Error;
			}
            uf_operator_log("电子钱包服务器连接成功!");
            #endregion

            //继续支付时可直接读取数据库
            if (as_billid != string.Empty)
			{
				// With a billid, the order is rebuilt from its stored vip_orders row, which
				// replaces js entirely. The stored card_face is then copied into each key that
				// carries the payment code.
				ls_sql = string.Format("select * from vip_orders where billid='{0}'", uf_sqlstr(as_billid));
				var jdata = sqlca.GetSQLJSon(ls_sql);
				if (jdata.Count <= 0)
				{
					uf_errorwait("未能正确查找订单信息");
					if (lb_close) hc.Close();
					return 0;	//返回支付错误信息
				}

				js = jdata[0];
				js["ScanPayNo"] = js["card_face"];
				js["ScanPayNo"] = js["card_face"];
				js["dynamic_id"] = js["card_face"];
				js["barcode"] = js["card_face"];

				ls_payment = ForestJson.GetItem(js, "payment");
				ls_sum_pay = ForestJson.GetItem(js, "sum_pay");

				// orderDate is rebuilt from the stored busdate in the same yyyyMMddHHmmss form
				// that the new-order branch reads back from the database.
				js["orderDate"] = js.GetDateTime("busdate").ToString("yyyyMMddHHmmss");

				// sum_pay is checked with IsNumber before decimal.Parse, so a non-numeric amount
				// ends with 0 instead of a parse exception.
				if (!base_function.IsNumber(ls_sum_pay))
				{
					uf_errorwait("无效的付金额金额!");
					if (lb_close) hc.Close();
					return 0; //返回支付错误信息
				}
				ld_sum_pay = decimal.Parse(ls_sum_pay);

				ls_in = g.xjson.to_string(js);
			}
			else
			{
				ls_payment = ForestJson.GetItem(js, "payment");
				ls_sum_pay = ForestJson.GetItem(js, "sum_pay");
				// In a new order, card_id carries the scanned payment code and is stored as both
				// card_id and card_face.
				ls_dynamic_id = ForestJson.GetItem(js, "card_id");
				as_billid = ForestJson.GetItem(js, "billid");
				ls_card_face = ls_dynamic_id;

				if (!base_function.IsNumber(ls_sum_pay))
				{
					uf_errorwait("无效的付金额金额!");
					if (lb_close) hc.Close();
					return 0; //返回支付错误信息
				}
				ld_sum_pay = decimal.Parse(ls_sum_pay);

				#region 微卡券统一支付
				// The coupon pre-check runs only for this payment and debittype pair, and only
				// while salefq_info has an active 收券规则 rule. Otherwise the order goes straight to
				// the insert.
				if ((js.GetString("payment") == "微卡券" && js.GetString("debittype") == "正禾软件"))
				{
					js["card_num"] = js["ScanPayNo"];
					js["coupon"] = js["ScanPayNo"];
					ls_sql = $"select * from salestender where id={Bill.id}";
					js["salestender"] = sqlca.GetSQLJSon(ls_sql);

					ls_sql = " select 1 from salefq_info where bill_type='促销送券规则设置' and enddate>=date_format(now(),'%Y-%m-%d') and type='收券规则' and state='正常' and ttype<>'' ";
					if (sqlca.Exists(ls_sql))
					{
						// A reply of the literal "Error" fails at once. Any other reply must parse
						// to an object with ReturnCode "true" (any case) and a data object.
						retjs = hc.GetCardMoney(g.xjson.to_string(js));
						if (retjs == "Error")
						{
							uf_errorwait(zgcard.ErrorMessage);
							goto Error;
						}

						var cdic = g.xjson.to_object(retjs);
						var rdic = cdic as g.xdic;
						if (rdic == null)
						{
							uf_errorwait(hc.ErrorMessage == null ? "获取卡券信息失败!" : hc.ErrorMessage);
							goto Error;
						}

						if (rdic.GetString("ReturnCode").ToLower() != "true")
						{
							uf_errorwait(rdic.GetString("errmsg") != string.Empty ? rdic.GetString("errmsg") : zgcard.ErrorMessage);
							goto Error;
						}

						var dic = rdic["data"] as g.xdic;
						if (dic == null)
						{
							uf_errorwait((string.IsNullOrEmpty(hc.ErrorMessage)) ? "获取卡券信息失败!" : hc.ErrorMessage);
							goto Error;
						}

						// The coupon needs a positive card_money, and the bill's pay_total must
						// reach its sum_sell. For example, sum_sell 100 with pay_total 80 is
						// rejected.
						if (dic.GetDecimal("card_money") <= 0)
						{
							uf_errorwait("券面额异常,请联系技术支持!");
							goto Error;
						}
						if (dic.GetDecimal("sum_sell") > Bill.pay_total)
						{
							ls_msg = string.Format("购买{0}元商品,才使用本券!", dic.GetDecimal("sum_sell").ToString("0.00"));
							uf_errorwait(ls_msg);
							goto Error;
						}

						ls_card_type = dic.GetString("card_type");
						if (dic.GetString("nature") == "折扣券" || dic.GetString("nature") == "抵用券" || dic.GetString("nature") == "代金券")
						{
							#region 查询适用者
							// For these natures, uf_cardyq's rows must include one whose rec_money
							// covers card_money. If none does, the message quotes the
							// lowest-sum_sell row whose money_pre covers it, or else the first
							// row. An empty list rejects only 折扣券.
							List<g.xdic> ls = uf_cardyq(sqlca, Bill, ls_card_type);
							if (null != ls && ls.Count > 0)
							{
								List<g.xdic> lcu = ls.FindAll(row => row.GetDecimal("rec_money") >= dic.GetDecimal("card_money"));
								if (null == lcu || lcu.Count <= 0)
								{
									g.xdic prow = ls.OrderBy(row => row.GetDecimal("sum_sell")).FirstOrDefault(
										row => row.GetDecimal("money_pre") >= dic.GetDecimal("card_money"));

									if (null == prow)
										prow = ls.FirstOrDefault();

									ls_msg = string.Format("购买{0}元指定商品,才使用{1}元折扣券!", prow.GetDecimal("money").ToString("0.00"),
										prow.GetDecimal("money_pre").ToString("0.00"));
									uf_errorwait(ls_msg);
									goto Error;
								}

							}
							else
							{
								if (dic.GetString("nature") == "折扣券")
								{
									uf_errorwait("当前卡券不满足核销条件!");
									goto Error;
								}
							}
							#endregion
						}
						else if (dic.GetString("nature") == "打折券")
						{
							// A 打折券 coupon is checked for state and date window and then settled
							// by uf_wkqzk. Its result is returned directly, with no vip_orders row
							// and no OnlinePay call.
							if (dic.GetString("wkq_state") != "正常")
							{
								uf_errorwait("卡券状态(" + dic.GetString("wkq_state") + "),不允许进行本项操作!");
								if (lb_close) hc.Close();
								return 0;
							}
							if (dic.GetDateTime("startdate") > DateTime.Today)
							{
								uf_errorwait("卡券未到使用日期");
								if (lb_close) hc.Close();
								return 0;
							}
							// Dates are compared with DateTime.Today, so a coupon ending today
							// still passes. An end date before the start date also counts as
							// expired.
							if (dic.GetDateTime("enddate") < DateTime.Today || dic.GetDateTime("enddate") < dic.GetDateTime("startdate"))
							{
								uf_errorwait("卡券已过期!");
								if (lb_close) hc.Close();
								return 0;
							}
							li_status = uf_wkqzk(dic);
							if (lb_close) hc.Close();
							return li_status;
						}
					}
				}
				#endregion

				// A billid already in vip_orders is treated as a duplicate and aborts. Otherwise
				// the order row is written, with state -1, before any payment is sent.
				ls_sql = string.Format("select 1 from vip_orders where billid='{0}'", uf_sqlstr(as_billid));
				lb_ret = sqlca.Exists(ls_sql);
				if (!lb_ret)
				{
					DateTime dt = System.DateTime.Now;

					js["busdate"] = dt.ToString("yyyy-MM-dd HH:mm:ss");
					js["paytype"] = ls_payment;
					js["billid"] = as_billid;
					js["organ"] = iw_parent.SYS.Organ;
					js["ShopName"] = iw_parent.SYS.posetup["ShopName"];
					js["depart"] = js.GetString("depart") == string.Empty ? ls_department : js["depart"]; ;
					js["posid"] = iw_parent.SYS.posid;
					js["receid"] = Bill.receid;
					js["receipt"] = Bill.receipt;
					js["payment"] = ls_payment;
					js["card_id"] = ls_dynamic_id;
					js["card_face"] = ls_card_face;
					js["sum_pay"] = ld_sum_pay;
					js["state"] = -1;
					// resume keeps a value the caller supplied. Otherwise it defaults from
					// Bill.ReturnGoods, where -1 selects 退货.
					js["resume"] = js["resume"] ?? (Bill.ReturnGoods != -1 ? "消费" : "退货");
					js["orderDate"] = dt.ToString("yyyyMMddHHmmss");
					js["pay_total"] = Bill.pay_total;	//通用支付插口写入订单时存在，现在微服写订单时间太长。

					ls_sql = ForestJson.to_sql(js, "vip_orders", "", "busdate,paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume,parm");

					try
					{
						sqlca.ExecuteTransaction(ls_sql);
					}
					catch (Exception ex)
					{
						g.xerr.save_exception(ex);
						throw ex;
					}

					// After the insert, the row's existence is checked again. A throwing write is
					// saved and rethrown, while a write that leaves no row goes to the error path.
					ls_sql = string.Format("select 1 from vip_orders where billid='{0}'", uf_sqlstr(as_billid));
					lb_ret = sqlca.Exists(ls_sql);
					if (!lb_ret)
					{
						uf_errorwait("POS数据写入vip_orders失败!"); goto Error;
					}
				}
				else
				{
					uf_errorwait("订单号生成重复,请重试!"); goto Error;
				}

				// orderDate is replaced by busdate as stored and formatted by MySQL date_format,
				// so the payment server gets the database's timestamp. An empty result means the
				// row could not be read back.
				ls_sql = string.Format("select date_format(busdate,'%Y%m%d%H%i%s') from vip_orders where billid='{0}'", uf_sqlstr(as_billid));
				js["orderDate"] = sqlca.GetString(ls_sql);
				if (ForestJson.GetItem(js, "orderDate") == string.Empty)
				{
					uf_errorwait("POS数据写入vip_orders失败!"); goto Error;
				}

				// The current bill's sale lines are grouped by barcode and name, with net amount
				// and total. Groups netting to zero are dropped, and %, = and & in names become
				// full-width characters.
				ls_sql = $@"select salesitems.barcode,
						(case when ifnull(commodity.name,'')='' then salesitems.barcode else replace(replace(replace(commodity.name,'%','％'),'=','＝'),'&','＆') end) as name,
						sum(salesitems.amount) as amount,
						sum(salesitems.sum_sell) as sum_sell 
					from salesitems,commodity 
					where salesitems.id={Bill.id} and commodity.code=salesitems.code
					group by salesitems.barcode,commodity.name
					having sum(salesitems.amount)<>0";
				var gl = sqlca.GetSQLJSon(ls_sql);
				js["salesitems"] = gl;

				ls_sql = string.Format("select max(line_no) from salestender where id={0}", Bill.id);
				li_rejx_line = sqlca.GetInt32(ls_sql);

				ls_in = g.xjson.to_string(js);
            }

            #region 1.公共过程-----先付款后写大写和小计行
            //继续读取,并处理下面数据
            try
			{
				u_infobox.setinfo("正在支付,请等待......");
				uf_operator_log("开始提交支付数据.....");

				// OnlinePay receives all of js as JSON. A reply that doesn't parse to an object
				// returns 0 with the connection's error message.
				retjs = hc.OnlinePay(ls_in);

				uf_operator_log("支付数据返回成功!");
				var dic = g.xjson.to_object(retjs) as g.xdic;
				if (dic == null)
				{
					uf_errorwait(string.IsNullOrEmpty(hc.ErrorMessage) ? "支付失败!" : hc.ErrorMessage);
					// The finally block still runs on this return, clearing the info box and
					// closing an owned connection.
					return 0;
				}
				ls_status = dic.GetString("trade_status").ToUpper();
				Errmsg = dic.GetString("message");

				// Gateway trade_status is mapped to 1 for success, -1 for closed, pending or
				// failed, and 0 for waiting or any unknown status; the caller reads the result
				// from this code.
				switch (ls_status)
				{
					case "WAIT_BUYER_PAY":
						li_status = 0;
						break;
					case "TRADE_PENDING":
						li_status = -1;
						break;
					case "TRADE_SUCCESS":
					case "TRADE_FINISHED":
						li_status = 1;
						// Only a successful or finished trade keeps the gateway reply in ParmInfo.
						ParmInfo = dic;
						break;
					case "TRADE_CLOSED":
						li_status = -1;
						break;
					case "ORDER_FAIL":
					case "FAIL":
						li_status = -1;
						break;
					default:
						li_status = 0;
						break;
				}
				return li_status;
			}
			catch
			{
				throw;
			}
			finally
			{
				u_infobox.setinfo("");
				if (lb_close) hc.Close();
			}
            #endregion

        // Every goto Error lands here. This path closes hc whenever it is not null, including a
        // connection the caller passed in, and reports 0.
        Error:
			if (hc is not null)
				hc.Close();
			return 0;
		}


		/// <summary>
		/// 写操作记录日志
		/// </summary>
		/// <param name="rs">写日志的数据</param>
		/// <returns></returns>
		public int uf_operator_log(g.xdic rs)
		{
			//operator_log
			string ls_sql = string.Empty;

			// Each field is filled only when it is absent or null, so caller values win. txtInfo
			// falls back to the barcode.
			rs["corpid"] = rs["corpid"] ?? SYS.corpid;
			rs["id"] = rs["id"] ?? Bill.id;
			rs["line_no"] = rs["line_no"] ?? Bill.lastrow;
			rs["oprtime"] = rs["oprtime"] ?? System.DateTime.Now;
			rs["posid"] = rs["posid"] ?? SYS.posid;
			rs["oprcode"] = rs["oprcode"] ?? SYS.receid;
			rs["oprname"] = rs["oprname"] ?? SYS.name;
			rs["txtInfo"] = rs["txtInfo"] ?? rs["barcode"]; ;
			rs["cmd"] = rs["cmd"] ?? "ue_key_enter";
			rs["cmdname"] = rs["cmdname"] ?? "确认";
			rs["oprinfo"] = rs["oprinfo"] ?? "";

			// txtInfo is cut to 30 characters before the insert is built; for example, a
			// 45-character barcode keeps its first 30.
			if (rs.GetString("txtInfo").Length > 30)
				rs["txtInfo"] = rs.GetString("txtInfo").Substring(0, 30);

			ls_sql = ForestJson.to_sql(rs, "operator_log", "",
				"corpid,id,line_no,oprtime,posid,oprcode,oprname,txtinfo,cmd,cmdname,oprinfo");
			// The finished statement goes through the "sql" type of the string overload, which
			// runs it unchanged on the background thread.
			return uf_operator_log(ls_sql, "sql");
		}

		/// <summary>
		/// 记录过程日志
		/// </summary>
		/// <param name="as_info"></param>
		/// <param name="as_type"></param>
		/// <returns></returns>
		public int uf_operator_log(string as_info, string as_type = "")
		{
			// Builds one SQL text from as_type and hands it to a background thread. Returns 1 at
			// once, whether or not the write later succeeds. Nothing is logged when iw_parent is
			// null.
			string ls_logstr = string.Empty;

			string ls_sql = string.Empty;

			StringBuilder lsb = new StringBuilder();
			g.xdic row;
			// s keeps the raw input from before the quote and backslash replacement; the "sql"
			// type runs this raw text.
			string s = as_info;
			int li_index = 0;


			//替换单引号和斜杠
			as_info = as_info.Replace("'", "#").Replace("\\", "|");

			if (iw_parent != null)
			{
				if (as_type == "sell_waste_day")
				{
					// as_info becomes the type column. The same statement is then repeated against
					// sell_waste_bak, and both run as one transaction text.
					ls_sql = @"insert into sell_waste_day(corpid,selldate,posid,receipt,receid,type,payment,kd,selltime)
    values('{0}', now(), '{1}', '{2}', '{3}', '{4}', '', uuid(),now()); ";

					ls_sql = string.Format(ls_sql, 
						SYS.corpid,
						SYS.posid,
						Bill.id > 0 ? Bill.receipt : "",
						SYS.receid,
						as_info
					);
					lsb.Append(ls_sql);			//写取

					ls_sql = ls_sql.Replace("sell_waste_day", "sell_waste_bak");
					lsb.Append(ls_sql);				//写存档表

					ls_logstr = lsb.ToString();
					goto WriteLog;
				}

				if (as_type == "sql")
				{
					ls_logstr = s;
					goto WriteLog;
				}


				// The default type writes an operator_log row: txtinfo is iCommand cut to 30
				// characters, and oprinfo is the cleaned text cut to 500.
				row = new g.xdic();
				row["corpid"] = iw_parent.SYS.corpid;
				row["id"] = Bill.id;
				row["line_no"] = Bill.lastrow;
				row["posid"] = iw_parent.SYS.posid ?? "";
				row["oprcode"] = iw_parent.SYS.receid ?? "";
				row["oprname"] = iw_parent.SYS.name ?? "";
				row["txtinfo"] = iCommand.Replace("'", "#").Replace("\\", "#");
				row["cmd"] = CurrentProcessName;
				row["cmdname"] = "";
				row["oprinfo"] = as_info.Length > 500 ? as_info.Substring(0, 500) : as_info;

				if (row.GetString("txtinfo").Length > 30)
					row["txtinfo"] = row.GetString("txtinfo").Substring(0, 30);

				ls_logstr = ForestJson.to_sql(row, "operator_log", "", "corpid,id,line_no,posid,oprcode,oprname,txtinfo,cmd,cmdname,oprinfo");

			WriteLog:
				Thread _thread = new Thread(() =>
				{
					// __Locker serialises writers, so queued log threads run one at a time on the
					// shared _scc connection, which is cloned from sqlca when first needed.
					lock (__Locker)
					{
						if (null == sqlca) return;

						if (_scc == null)
						{
							try
							{
								_scc = sqlca.Clone() as SQLDbConnection;
								_scc.Open();
							}
							catch (System.Exception ex)
							{
								g.xerr.save_exception(ex);
								return;
							}
						}

						// li_index lives in the closure. Attempts run while it is at most 8,
						// giving up to nine tries, with a 2-second pause after each of the first
						// seven failures.
						while (li_index <= 8)
						{
							li_index++;

							try
							{
								_scc?.ExecuteTransaction(ls_logstr);
								break;
							}
							catch (Exception ex)
							{
								// A closed connection is replaced by a fresh clone before the next
								// try. Other errors retry on the same connection.
								if (ex.Message.IndexOf("Connection is not open") >= 0)
								{
									try
									{
										_scc = sqlca.Clone() as SQLDbConnection;
										_scc.Open();
									}
									catch { }
								}

								// From the eighth failure on, the SQL text is saved to
								// logs\errsql_<ticks>.sql under the application path, and the
								// exception is recorded.
								if (li_index >= 8)
								{
									try { System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + @"\logs\errsql_" + System.DateTime.Now.Ticks.ToString() + ".sql", ls_logstr); } catch { }
									g.xerr.save_exception(ex);
								}
								else
								{
									Thread.Sleep(2000);
								}
							}
						}
					}
				});

				_thread.IsBackground = true;
				_thread.Start();
			}

			return 1;
		}

		/// <summary>
		/// 其他方式付款
		/// </summary>
		/// <returns></returns>
		public int uf_otherpay(string as_payment)
		{
			int ln_cnt = 0;
			int rtn = 0;
			string sql = String.Empty;
			string ls_code = String.Empty;
			string ls_info = String.Empty;
			string ls_needcardface = String.Empty;
			string ls_vouchernumber = String.Empty;

			decimal ld_pay;
			string ls_payment = "其它", ls_suspect = "其它";
			IDataReader dr = null;

			// Without a numeric iCommand, the amount is the balance pay_total - paid - rulecut,
			// rounded to one decimal on the first payment and two on later ones. The +0.001 lifts
			// exact halves, because decimal Math.Round rounds halves to even: 23.45 becomes
			// 23.451, which rounds to 23.5.
			if (iCommand == string.Empty || !base_function.IsNumber(iCommand))
			{
				if (Bill.paid == 0)
				{
					ld_pay = Math.Round((Bill.pay_total - Bill.paid - Bill.rulecut) + 0.001m, 1);
				}
				else
				{
					ld_pay = Math.Round((Bill.pay_total - Bill.paid - Bill.rulecut) + 0.001m, 2);
				}
			}
			else
			{
				ld_pay = Math.Round(Decimal.Parse(iCommand) + 0.001m, 2);
			}

			// Payment is refused once paid reaches the balance. An amount is refused only when it
			// exceeds both the one-decimal-rounded balance and the exact balance.
			if (Bill.paid >= Bill.pay_total - Bill.rulecut + 0.001m)
			{
				uf_errorwait("付款已完成!");
				return 0;
			}
			if (ld_pay > Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 1)
				&& ld_pay > Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m)
			{
				uf_errorwait("付款金额大于可支付金额");
				return 0;
			}
			// The amount must be whole tenths. With paid 10 and a balance of 13.47, ld_pay is
			// 13.47, which differs from 13.5 and is rejected.
			if (ld_pay != Math.Round(ld_pay, 1))
			{
				uf_errorwait("不允许小于0.10元的金额!");
				return 0;
			}

			#region 支付方式
			if (as_payment == "其它" || as_payment == String.Empty)
			{
				// For 其它 or an empty payment, the lowest-coded active OP entry of code_list
				// supplies the code and name. Only the four listed platform names replace
				// ls_suspect; any other name keeps 其它.
				sql = "select count(*),code,name from code_list where class='OP' and state='正常' order by code limit 1";

				using (dr = sqlca.GetTableReader(sql))
				{
					if (dr.Read())
					{
						ln_cnt = dr.IsDBNull(0) ? 0 : (int)dr.GetInt64(0);
						ls_code = dr.IsDBNull(1) ? string.Empty : dr.GetString(1);
						ls_payment = dr.IsDBNull(2) ? string.Empty : dr.GetString(2);
					}
				}
				switch (ls_payment)
				{
					case "抖音":
					case "美团":
					case "饿了么":
					case "快手":
						ls_suspect = ls_payment;
						break;
				}
			}
			else
			{
				ls_suspect = as_payment;
				ls_payment = as_payment;
			}

			uf_errornowait(ls_payment);

			ls_info = "," + SYS.posetup["输入卡号"] + ",";

			// uf_payment's result is returned as is; the voucher number passed is always empty
			// here.
			rtn = uf_payment(ls_suspect, ld_pay, "", ls_code, ls_vouchernumber, "");
			return rtn;
			#endregion
		}


		/// <summary>
		/// 写订单支付行
		/// </summary>
		/// <returns></returns>
		public List<g.xdic> uf_pay(g.xdic dic, decimal ld_sum_pay)
		{
			#region 混合付款

			decimal ld_card_money, ld_cur_pay, ld_line_no;
			string ls_nature, ls_region;

			string ls_billid = String.Empty;

			int li_returngoods = 0;
			decimal tb_decimal;
			string ls, ls_dynamic_id, ls_card_face;

			List<g.xdic> vip_bags = null;
			List<g.xdic> rls = new List<g.xdic>();
			g.xdic row = null;

			// Returns null when the bill has no id or no rows. Otherwise it splits ld_sum_pay
			// across the balances in vip_bags, one payment row per bag used.
			if (Bill.id <= 0)
				return null;
			if (Bill.lastrow < 1)
				return null;

			// vip_bags may be missing, an array, a typed list or any IEnumerable; any other type
			// throws. When missing, dic itself becomes the only bag, with nature 00.
			if (dic["vip_bags"] == null)
			{
				vip_bags = new List<g.xdic>();
				dic["nature"] = "00";
				vip_bags.Add(dic);
			}
			else if (dic["vip_bags"] is object[])
			{
				vip_bags = new List<g.xdic>();
				foreach (var o in dic["vip_bags"] as object[])
				{
					vip_bags.Add(o as g.xdic);
				}
			}
			else if (dic["vip_bags"] is List<g.xdic>)
			{
				vip_bags = dic["vip_bags"] as List<g.xdic>;
			}
			else if (dic["vip_bags"] is IEnumerable)
			{
				vip_bags = (dic["vip_bags"] as IEnumerable).Cast<g.xdic>().ToList();
			}
			else
			{
				throw new Exception("数据转换出现错误!");
			}

			ls_dynamic_id = ForestJson.GetItem(dic, "card_id");
			ls_card_face = ForestJson.GetItem(dic, "card_face");

			li_returngoods = dic.GetInt32("ReturnGoods");
			// ReturnGoods must be exactly 1 or -1; 0 or any other value throws.
			if (li_returngoods != 1 && li_returngoods != -1)
				throw new Exception("ReturnGoods无效!");

			ld_line_no = Bill.paid;

			// Bags of nature 09 are used only when today lies between startdate and losedate,
			// inclusive. Other natures always pass.
			var llF = vip_bags.FindAll(row =>
					row.GetString("nature") != "09" ||
					(row.GetString("nature") == "09" && row.GetDateTime("startdate") <= DateTime.Today
					&& row.GetDateTime("losedate") >= DateTime.Today)
				);

			foreach (var bag in llF)
			{
				ld_card_money = bag.GetDecimal("card_money");	//当前支付的可用额度

				ls_nature = ForestJson.GetItem(bag, "nature");
				// On a return, the whole amount goes to the first bag as nature 00, whatever its
				// balance, and the loop then ends.
				if (li_returngoods == -1) //退货处理
				{
					ls_nature = "00";
					ld_cur_pay = ld_sum_pay;
					ld_sum_pay = 0m;
				}
				else
				{
					if (ld_card_money <= 0)
					{
						continue;
					}

					// On a sale, each bag pays up to its card_money. For example, bags of 30 and
					// 50 against 60 give rows of 30 and 30.
					if (ld_card_money >= ld_sum_pay)
					{
						ld_cur_pay = ld_sum_pay;
						ld_sum_pay = 0m;
					}
					else
					{
						ld_cur_pay = ld_card_money;
						ld_sum_pay = ld_sum_pay - ld_card_money;
					}
				}

				bag["region"] = ls_nature;
				bag["nature"] = ls_nature;
				bag["card_all"] = dic["card_all"];
				bag["cur_pay"] = ld_cur_pay;
				bag["sum_pay"] = ld_cur_pay;
				bag["returngoods"] = Bill.ReturnGoods;

				ld_line_no += ld_cur_pay;

				row = ForestJson.GetColumn(bag, "payment,card_id,card_face,cardtype,receid,nature,region,acceptid,sum_pay,cur_pay,integral_pay,returngoods,sourceid,money_info");
				rls.Add(row);

				if (ld_sum_pay == 0)
				{
					break;
				}
			}

			// A remainder after all bags means the balances fell short: Errmsg is set and null is
			// returned, with no partial rows.
			if (ld_sum_pay != 0)
			{
				Errmsg = "卡余额不足以完成本次支付!";
				return null;
			}

			return rls;
			#endregion
		}

		/// <summary>
		/// 写订单支付行
		/// </summary>
		/// <returns></returns>
		public List<g.xdic> uf_pay(IEnumerable vip_bags, decimal ld_sum_pay)
		{
			#region 混合付款
			decimal ld_cur_pay, ld_line_no;
			string ls_billid = string.Empty, ls = string.Empty;

			List<g.xdic> rls = new List<g.xdic>();

			if (Bill.id <= 0)
				return null;

			// Line numbers continue after the bill's highest salestender line_no. One billid, made
			// of a timestamp plus the receipt, is shared by every row.
			ls = string.Format("select max(line_no) from salestender where id={0}", Bill.id);
			ld_line_no = sqlca.GetDecimal(ls);

			ls_billid = System.DateTime.Now.ToString("yyMMddHHmmssfff") + Bill.receipt;

			if (ld_line_no <= 0)
				ld_line_no = 0;

			foreach (g.xdic bag in vip_bags)
			{
				if (ld_sum_pay <= 0)
				{
					break;
				}

				if (bag.GetDecimal("card_money") <= 0)
				{
					continue;
				}

				// Bags with no balance, or with nature 05, are skipped without using a line
				// number.
				if (bag.GetString("nature") == "05")	//包含支取券则放弃支取
				{
					continue;
				}

				ld_line_no++;

				#region 先行付款，再写收银员的表记录

				if (bag.GetDecimal("card_money") >= ld_sum_pay)
				{
					ld_cur_pay = ld_sum_pay;
					ld_sum_pay = 0;
				}
				else
				{
					ld_cur_pay = bag.GetDecimal("card_money");
					ld_sum_pay = ld_sum_pay - ld_cur_pay;
				}

				// Each row is a 提货卡 tender line with status -1. A shortfall is not reported: the
				// rows cover only what the bags held.
				var row = new g.xdic();
				row["id"] = Bill.id;
				row["line_no"] = ld_line_no;
				row["selldate"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
				row["payment"] = "提货卡";
				row["sum_sell"] = ld_cur_pay;
				row["sum_price"] = 0;
				row["cardtype"] = bag["nature"];
				row["cardid"] = "";
				row["card_face"] = "";
				row["acceptid"] = "";
				row["card_money"] = 0;
				row["organ"] = SYS.Organ;
				row["billid"] = ls_billid;
				row["status"] = -1;

				rls.Add(row);
				#endregion
			}
			return rls;
			#endregion
		}

	}
}
