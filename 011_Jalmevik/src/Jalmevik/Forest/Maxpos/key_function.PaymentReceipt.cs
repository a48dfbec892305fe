/*
 * Records payments for the current bill held in Bill as rows of the salestender table, then
 * refreshes Bill.paid, Bill.tender and the parent window. uf_pay spreads one card payment across a
 * member's card balances and returns the unsaved rows. The object overload of uf_payment inserts
 * those rows in one transaction and then reloads the bill's totals. The amount overload adds or
 * updates a single tender line, retrying on deadlocks. The file also renders a receipt text file
 * from a print template, runs a random prize draw for a promotion, and reloads the newest bill for
 * this POS after deleting empty sales.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;
using Jalmevik.Ava;
using Jalmevik;
using System.IO;
using System.Data;
using Jalmevik.Forest.Maxpos.DeviceInterface;
using System.Threading;
using System.Data.Common;
using System.Text.Json;
using System.Security.Cryptography;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		/// <summary>
		/// Backslashes are doubled, then single quotes, so the value can sit inside a single-quoted
		/// SQL literal. A null value gives an empty string.
		/// </summary>
		private static string uf_sql_escape(object value)
		{
			return Convert.ToString(value)?.Replace("\\", "\\\\").Replace("'", "''") ?? string.Empty;
		}

			/// <summary>
			/// Builds one salestender row per card bag used and returns them as List&lt;xdic&gt;
			/// without writing them. It returns an int 0 when the bill is missing or empty, or when
			/// a check fails. li_return is 1 for a sale and -1 for a return. Example: bags with
			/// balances of 30 and 50 and a payment of 60 give two rows, 30 (leaving 30 to pay) and
			/// then 30, because 50 covers the rest.
			/// </summary>
			public object uf_pay(SQLDbConnection sqlcnn, string as_payment, object obj1, decimal ld_sum_pay, string as_organ_code, string as_billid)
		{
		decimal ld_card_money = 0;
		
		decimal ld_card_paid;
		
		decimal ld_paid;
		
		decimal ld_sum_sell;
		
		decimal ld_card_pending = 0;
		
		string ls_selldate = string.Empty;
		
		int li_line_no = 0;
		
		int li_return = 1;
		
		string ls_cardtype = string.Empty;
		
		string ls_card_id = string.Empty;
		
		string ls_sql = string.Empty;
		
		string ls_carid_card_face = string.Empty;
		
		string ls_line_no = string.Empty;
		
		string ls_acceptid = string.Empty;
		
		string ls_sourceid = string.Empty;
		
		IEnumerable? ele_vip_bags = null;
		
		List<xdic> vip_bags = null;

		StringBuilder NewSQL = new StringBuilder();
		
		xdic dic = new();
		
		xdic? dic_vipbags = null;
		
		List<xdic> sales_temp = new List<xdic>();

		
		if (Bill.id <= 0L)
			{
				return 0;
			}

		else if (Bill.lastrow < 1)
			{
				return 0;

			}
		else
			{
				// A single xdic either carries a "vip_bags" list or is itself the only bag, and
				// then it is given nature "00". The sale/return flag comes from its ReturnGoods
				// entry.
				if (obj1 is xdic)
				{
					dic_vipbags = obj1 as xdic;
					ls_sourceid = dic_vipbags.GetString("sourceid");
					
					if (dic_vipbags["vip_bags"] == null)
					{
						dic_vipbags["nature"] = "00";
						ele_vip_bags = new object[] { dic_vipbags };
					}
					else if (dic_vipbags["vip_bags"] is IEnumerable)
					{
						ele_vip_bags = dic_vipbags["vip_bags"] as IEnumerable;	
					}
					else
					{
						throw new Exception("数据转换出现错误!");
					}
					li_return = dic_vipbags.GetInt32("ReturnGoods");
				}
				else if (obj1 is IEnumerable)
				{
					// A bare collection is the bag list itself, and the sale/return flag is taken
					// from Bill.
					ele_vip_bags = obj1 as IEnumerable;
					if (ele_vip_bags == null)
						throw new Exception("数据转换出现错误!");
					li_return = Bill.ReturnGoods;
				}
				ld_paid = Bill.paid;
				if (li_return != 1 && li_return != -1)
					throw new Exception("ReturnGoods无效!");
				
				// New rows continue numbering after the highest line_no already stored for this
				// bill, starting from 0 when there is none.
				ls_sql = string.Format("select ifnull(max(line_no),0) from salestender where id={0}", Bill.id);
				li_line_no = sqlcnn.GetInt32(ls_sql);
				ls_sql = string.Empty;
				if (dic_vipbags == null)
					dic_vipbags = new xdic();
				
				vip_bags = new List<xdic>();
				// Every element must be an xdic, or the cast in foreach throws. A bag with no
				// card_id or card_face inherits it from the outer dictionary.
				foreach (xdic row in ele_vip_bags)
				{
					if (row.GetString("card_id") == string.Empty)
						row["card_id"] = dic_vipbags?.GetString("card_id");
					if (row.GetString("card_face") == string.Empty)
						row["card_face"] = dic_vipbags?.GetString("card_face");
					row["sourceid"] = ls_sourceid;
					row["money_info"] = ls_sourceid;

					vip_bags.Add(row);
				}

				if (Bill.paid > (decimal)0)
				{
					// On a bill that already has payments, this sums the amounts still pending
					// (status -1) on this card for natures 00/01/02 over the last day. The result
					// is later subtracted from the reported card_money.
					ls_sql = string.Format("select sum(sum_sell) from salestender where selldate>=date_add(now(),interval -1 day) and cardid='{1}' and cardtype in ('00','01','02') and status=-1", Bill.id, uf_sql_escape(dic_vipbags["card_id"]));
					ld_card_pending = sqlcnn.GetDecimal(ls_sql);
				}
				foreach (xdic row in vip_bags)
				{
					// The loop stops once the amount is covered. It skips bags of nature 09 whose
					// losedate is past, and on a sale it skips bags with no positive balance.
					if (ld_sum_pay <=(decimal)0)
					{
						break;
					}
					else if (row.GetString("nature") == "09" && row.GetDateTime("losedate") < DateTime.Today)
					{
						continue;
					}
					ld_card_money = row.GetDecimal("card_money");
					if (ld_card_money <= (decimal)0 && li_return == 1)
					{
						continue;
					}

					ls_card_id = ForestJson.GetItem(row,"card_id");
					ls_carid_card_face = ForestJson.GetItem(row,"card_face");
					li_line_no++;
					// A return against a bag with no nature puts the whole remaining amount on
					// this one row as type "00".
					if (li_return == -1  &&row.GetString("nature")==string.Empty)
					{
						ls_cardtype = "00";
						ld_sum_sell = ld_sum_pay;
						ld_sum_pay = 0;
					}
					else
					{
						ls_cardtype = ForestJson.GetItem(row,"nature");
						// On a return, ld_sum_pay * -1 is negative, so any bag with a non-negative
						// balance takes the whole remaining amount.
						if (ld_card_money >= ld_sum_pay * li_return)
						{
                            ld_sum_sell = ld_sum_pay;
                            ld_sum_pay = 0;
						}
						else
						{
							ld_sum_sell = ld_card_money;
							ld_sum_pay -= ld_card_money;
						}
					}

					// Natures 00/01/02 share one pool. The balance is the pool total minus what
					// earlier rows of this call already took from the same card. The substring
					// test also counts an empty nature as pooled. Example: bags of 30 and 50 give
					// 80, and after 30 is taken the next row sees 50.
					if ("00,01,02".Contains(row.GetString("nature")))
						ld_card_paid = vip_bags.Sum(row => "00,01,02".Contains(row.GetString("nature")) ? row.GetDecimal("card_money") : 0) 
						-sales_temp.Sum(row=>row.GetString("cardid")==ls_card_id&&"00,01,02".Contains(row.GetString("nature"))?row.GetDecimal("sum_sell"):0);
					else
						ld_card_paid = ld_card_money;

					dic = new xdic();
					dic["id"] = Bill.id;
					dic["line_no"] = li_line_no;
					dic["selldate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
					dic["payment"] = as_payment;
					dic["sum_sell"] = ld_sum_sell;
					dic["sum_price"] = 0;
					dic["cardtype"] = ls_cardtype;
					dic["cardid"] = ls_card_id;
					dic["card_face"] = ls_carid_card_face;
					dic["acceptid"] = row.GetString("acceptid");
					// For every type except "05", the stored card_money excludes the pending
					// amount found above.
					dic["card_money"] = ld_card_paid - (ls_cardtype == "05" ? 0 : ld_card_pending);
					dic["organ"] = as_organ_code;
					dic["billid"] = as_billid == "待结帐" ? DateTime.Now.ToString("yyMMddHHmmssfff") + Bill.receipt + li_line_no.ToString().PadLeft(2, '0') : as_billid;
					dic["status"] = as_billid == "待结帐" ? -1 : 0;
					dic["ReturnGoods"] = Bill.ReturnGoods;
					dic["book_id"] = row["book_id"];
					dic["paid"] = ld_sum_sell;
					dic["nature"] = ls_cardtype;
					dic["posid"] = SYS.posid;
					dic["receipt"] = Bill.receipt;
					dic["book_id"] = row["book_id"];
					dic["sourceid"] = ls_sourceid;
					dic["money_info"] = ls_sourceid;

					// These two payment names need a card id. Returning here discards every row
					// built so far.
					if ((as_payment == "提货卡" || as_payment == "积分") && ls_card_id == string.Empty)
					{
						uf_errorwait(as_payment + "支付卡号不能为空!");
						return 0;
					}
					
					ls_sql = ForestJson.to_sql(dic, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,acceptid,card_money,organ,billid,status,sourceid,money_info", "", ";", 0);
					NewSQL.AppendLine(ls_sql);
					// cur_money is the balance after this row. Example: 80 - 30 = 50 on a sale,
					// while a return adds the amount back.
					dic["cur_money"] = (ld_card_paid - ld_sum_sell * li_return);
					ld_paid += ld_sum_sell;
					ls_line_no += li_line_no.ToString() + ",";
					sales_temp.Add(dic);
					
				}
				ls_line_no += "0";
				// Any amount left over means the bags could not cover the payment, so nothing is
				// returned for saving.
				if (ld_sum_pay != 0)
				{
					uf_errorwait("卡余额不足以完成本次支付!");
					return 0;
				}
				return sales_temp;
			}

		}

		/// <summary>
		/// Uses the default connection sqlca.
		/// </summary>
		public int uf_payment(string as_payment, xdic dic, decimal ld_sum_pay, string as_organ_code, string as_billid)
		{
		return uf_payment(sqlca, as_payment, dic, ld_sum_pay, as_organ_code, as_billid);
		
		}
		
		/// <summary>
		/// When as_billid is "json", obj1 must already be the row list; otherwise the rows come
		/// from uf_pay. The rows are inserted in one transaction. Then every tender row of the bill
		/// is reloaded, Bill.paid and Bill.tender are recomputed, and Bill.state is set to 4. A
		/// "json" call with a null obj1 skips the insert but still reloads.
		/// </summary>
		public int uf_payment(SQLDbConnection sqlcnn, string as_payment, object obj1, decimal ld_sum_pay, string as_organ_code, string as_billid)
		{
		string ls_sql = string.Empty;
		
		StringBuilder NewSQL = new StringBuilder();
		
		List<xdic>? sales_temp = null;
		
		string cur_receipt = string.Empty;
		
		string rectype = string.Empty;
		
		string errmsg = string.Empty;
		
		IEnumerable? new_tables = null;
		
		decimal ll_cur_tender;


		#region 卡支付

		if (as_billid == "json" && obj1 == null)
			{
				}
		else
			{
				if (as_billid == "json")
					sales_temp = obj1 as List<xdic>;
				else
					sales_temp = uf_pay(sqlcnn, as_payment, obj1, ld_sum_pay, as_organ_code, as_billid) as List<xdic>;
				
				// A 0 from uf_pay is not a list, so it ends up here as an exception.
				if (sales_temp == null || sales_temp.Count <= 0)
					throw new Exception("数据转换出现错误!");
				ls_sql = ForestJson.to_sql(sales_temp, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,acceptid,card_money,organ,billid,status", "", ";", 0);
				NewSQL.AppendLine(ls_sql);
				try
				{
					// On an insert failure the error is shown and 0 is returned, with Bill left
					// unchanged.
					sqlcnn.ExecuteTransaction(NewSQL.ToString());                   
				}
				catch (Exception ex)
				{
					uf_errorwait(ex);
					return 0;
				}
			}
            #endregion

            #region 重新加载支付信息
            ls_sql = string.Format("select * from salestender where id={0}", Bill.id);
			sales_temp = sqlcnn.GetSQLJSon(ls_sql);
			// The query has no status filter, so pending rows (status -1) also count toward
			// Bill.paid.
			Bill.paid = sales_temp.Sum(row => row.GetDecimal("sum_sell"));
			
			new_tables = sales_temp.ToArray();
			
			ll_cur_tender = uf_get_tender(Bill.id,ref errmsg);
			Bill.tender = ll_cur_tender;
			Bill.state = 4;
			return 1;
		#endregion
		}
	
		/// <summary>
		/// Shorthand with no billid, status 0 and zero price and card money.
		/// </summary>
		public int uf_payment(string as_payment, decimal ad_pay , string as_cardid = "", string as_cardtype = "", string as_cardface = "", string as_organ_code = "")
		{
		return uf_payment(as_payment, ad_pay, as_cardid,as_cardtype, as_cardface, as_organ_code, "", 0, 0);
		
		}
		public int uf_payment(string as_payment, decimal ad_pay , string as_cardid , string as_cardtype , string as_cardface , string as_organ_code, string as_billid, int ai_status = 0, decimal ad_sum_price = 0, decimal ad_card_money = 0)
		{
		return uf_payment(sqlca, as_payment, ad_pay, as_cardid, as_cardtype, as_cardface,as_organ_code, as_billid, ai_status, ad_sum_price, ad_card_money);
		
		}
		/// <summary>
		/// Adds or updates one tender line for the current bill and returns 1 on success or 0 when
		/// a guard fails. A non-positive amount is accepted only with the billid values "收银存零" or
		/// "不找补".
		/// </summary>
		public int uf_payment(SQLDbConnection sqlcnn, string as_payment, decimal ad_pay , string as_cardid , string as_cardtype , string as_cardface , string as_organ_code, string as_billid, int ai_status = 0, decimal ad_sum_price = 0, decimal ad_card_money = 0,string as_acceptid = "")
		{
		string ls_sql = string.Empty;
		
		int li_line_no = 0;
		
		int li_try_times = 0;
		
		IDataReader? Reader = null;
		
		string errmsg = string.Empty;
		
		decimal ll_lastpaid = 0.00m;
		
		decimal ll_cur_tender;
		
		string ls_where = string.Empty;
		
		string ls_cardtype = string.Empty;
		
		xdic dic = new xdic();
		
		
		if (Bill.id <= 0L)
			{
				return 0;
			}
		else if (Bill.lastrow < 1)
				{
					return 0;
				}
		else if (ad_pay <= 0 && as_billid != "收银存零" && as_billid != "不找补")
			{
				return 0;
			}
		#region 卡支付和日销日清
			
				if (as_payment == "提货卡" || as_payment == "储值卡" || as_payment == "平台支付")
					{
						// These three payment names are refused for member top-up or card-issue
						// bills, which are found by roomid or by the listed item codes.
						ls_sql = string.Format(@"select 1 from sales where id={0} and roomid in('会员充值','会员办卡')
union all
select 1 from salesitems where id={0} and code in ('26666666','28888888','27777777')",Bill.id);
						if (sqlcnn.Exists(ls_sql))
							{
								uf_errorwait("会员充值不允许用当前付款方式支付！");
								return 0;

							}
					
				}
			// Amounts above 9,999,999 are rejected.
			if (ad_pay > 9999999)
					{
						uf_errorwait("付款金额错误！");
						return 0;
					}
				
			if (as_payment == "现金" && SYS.posetup["CashPayWay"] != "叠加")
					{
						// Unless the CashPayWay setting is "叠加", cash reuses the bill's existing
						// cash line. The new amount replaces the old one, and ll_lastpaid keeps
						// Bill.paid correct. Example: old cash 50, new 80 updates the line to 80
						// and adds 30 to Bill.paid.
						ls_sql = string.Format("select max(line_no),sum(sum_sell) from salestender where id={0} and payment='{1}'", Bill.id.ToString(), uf_sql_escape(as_payment));
						using (Reader = sqlcnn.GetTableReader(ls_sql))
						{
							if (Reader.Read())
							{
								li_line_no = Reader.IsDBNull(0) ? 0 : Reader.GetInt32(0);
								ll_lastpaid = Reader.IsDBNull(1) ? 0.00m : Reader.GetDecimal(1);
							}
						}
					}
			else if ((as_payment == "储值卡" || as_payment == "积分") && as_billid == "待结帐")
					{
						// A pending payment with these two names reuses the pending line of the
						// same card in the same way.
						ls_sql = string.Format("select max(line_no),sum(sum_sell) from salestender where id={0} and payment='{1}' and cardid='{2}' and status=-1", Bill.id.ToString(), uf_sql_escape(as_payment), uf_sql_escape(as_cardid));
						using (Reader = sqlcnn.GetTableReader(ls_sql))
						{
							if (Reader.Read())
							{
								li_line_no = Reader.IsDBNull(0) ? 0 : Reader.GetInt32(0);
								ll_lastpaid = Reader.IsDBNull(1) ? 0.00m : Reader.GetDecimal(1);
							}
						}
					}
			
			if ((as_payment == "微支付" || as_payment == "支付宝" || as_payment == "翼支付" || as_payment == "银联云闪付" || as_payment == "邮政支付" || as_payment == "QQ钱包" || as_payment == "京东支付" || as_payment == "储值卡" || as_payment == "提货卡" || as_payment == "积分" || as_payment == "数币" || as_payment == "正禾刷卡") && as_billid != string.Empty)
					{
						//直接将该流水号的支付设置为已支付
						ls_sql = string.Format("select 1 from salestender where id={0} and billid='{1}' and ((payment in ('提货卡','储值卡') and cardtype='{2}') or payment not in ('提货卡','储值卡')) and ifnull(acceptid,'')='{3}' ", Bill.id, uf_sql_escape(as_billid), uf_sql_escape(as_cardtype), uf_sql_escape(as_acceptid));
						if (sqlcnn.Exists(ls_sql))
							{
								ls_sql = string.Format("update salestender set status=0 where id={0} and billid='{1}' and ((payment in ('提货卡','储值卡') and cardtype='{2}') or payment not in ('提货卡','储值卡')) and ifnull(acceptid,'')='{3}' ", Bill.id, uf_sql_escape(as_billid), uf_sql_escape(as_cardtype), uf_sql_escape(as_acceptid));
								li_try_times = 0;
								// Each attempt that fails with "Deadlock found" sleeps one second
								// and tries again, for at most 10 attempts. The last failure, or
								// any other error, is logged and rethrown.
								while (li_try_times < 10)
								{
									//死锁机子,重试10次
									try
									{
										sqlcnn.ExecuteTransaction(ls_sql);
				
									}
									catch (Exception e)
									{
										if (e.Message.IndexOf("Deadlock found") >= 0 && li_try_times < 9)
										{
											Thread.Sleep(1000);
											li_try_times++;
				
										}
										else
										{
											xerr.save_exception(SYS.corpid + "-" + SYS.Organ + "\r\n\r\n" + e.Message + "\r\n\r\n" + ls_sql + "\r\n\r\n" + e.StackTrace);
											throw e;
										}
										continue;
									}
									break;
								}
								return 1;
							}
					}
				if (li_line_no == 0)
					{
						ls_sql = "select max(line_no) from salestender where id=" + Bill.id.ToString();
						using (Reader = sqlcnn.GetTableReader(ls_sql))
						{
							if (Reader.Read())
							{
								li_line_no = Reader.IsDBNull(0) ? 0 : Reader.GetInt32(0);
								li_line_no++;
							}
						}
						dic["id"] = Bill.id;
						dic["line_no"] = li_line_no;
						// A bill from an earlier day is dated 23:59:59 of that day. A date before
						// 2000 is replaced below by the current time.
						dic["selldate"] = Bill.selldate.Date < DateTime.Today ? Bill.selldate.ToString("yyyy-MM-dd 23:59:59") :
							DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
						dic["payment"] = as_payment;
						dic["sum_sell"] = ad_pay;
						dic["sum_price"] = ad_sum_price;
						dic["cardtype"] = as_cardtype;
						// Card ids longer than 24 characters are stored empty.
						dic["cardid"] = as_cardid.Length > 24 ? "" : as_cardid;
						dic["card_face"] = as_cardface;
						dic["acceptid"] = as_acceptid;
						dic["card_money"] = ad_card_money;
						dic["organ"] = as_organ_code;
						// A pending billid is a second-resolution timestamp, the receipt and a
						// random number from 0 to 999998 padded to six digits. Its status is -1.
						dic["billid"] = as_billid == "待结帐" ? DateTime.Now.ToString("yyMMddHHmmss") + Bill.receipt + RandomNumberGenerator.GetInt32(999999).ToString().PadLeft(6, '0')
							: as_billid;
						dic["status"] = as_billid == "待结帐" ? -1 : 0;
						if (dic.GetDateTime("selldate") < new System.DateTime(2000, 1, 1))
							dic["selldate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

						if ((as_payment == "提货卡" || as_payment == "积分") && as_cardid == string.Empty)
						{
							uf_errorwait(as_payment + "支付卡号不能为空!");
							return 0;
						}
						ls_sql = ForestJson.to_sql(dic, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,acceptid,card_money,organ,billid,status", "", ";", 0);
						
				}
					else
					{
						// The update changes only sum_sell, written with two decimals.
						ls_sql = string.Format("update salestender set sum_sell = {1} where id={0} and line_no={2};", Bill.id.ToString(), ad_pay.ToString("0.00"), li_line_no.ToString());
						
				}
					li_try_times = 0;
					// Same deadlock retry as above, but the final failure shows the error and
					// returns 0 without changing Bill.paid.
					while (li_try_times < 10)
					{
						//死锁机子,重试10次
						try
						{
							sqlcnn.ExecuteTransaction(ls_sql);
				
						}
						catch (Exception e)
						{
							if (e.Message.IndexOf("Deadlock found") >= 0 && li_try_times < 9)
							{
								Thread.Sleep(1000);
								li_try_times++;
				
							}
							else
							{
								xerr.save_exception(SYS.corpid + "-" + SYS.Organ + "\r\n\r\n" + e.Message + "\r\n\r\n" + ls_sql + "\r\n\r\n" + e.StackTrace);
								uf_errorwait(e);
								return 0;
							}
							continue;
						}
						break;
					}
		#endregion
				
					//转化支付方式名称
					if (as_payment == "折扣券" && as_cardtype != string.Empty)
					{
						// The code_list name replaces as_payment only for the display calls below,
						// because the row is already written.
						ls_sql = string.Format("select name from code_list where class='TT' and code='{0}'", uf_sql_escape(as_cardtype));
						string bank_card_name = sqlcnn.GetString(ls_sql);
						if (bank_card_name != string.Empty) as_payment = bank_card_name;
					}
					
					// Only the difference from a replaced line is added, so a reused line is not
					// counted twice.
					Bill.paid += ad_pay - ll_lastpaid;
					li_try_times = 0;
					ll_cur_tender = uf_get_tender(Bill.id,ref errmsg);

					if (as_payment == "其它" && as_cardtype != string.Empty)
					{
						ls_sql = string.Format("select name from code_list where code='{0}' and class='OP'", uf_sql_escape(as_cardtype));
						string disp_pname = sqlcnn.GetString(ls_sql);
						if (disp_pname != string.Empty) as_payment = disp_pname;
					}
					
					// The parent window receives the stored values, the display name and the new
					// tender.
					iw_parent?.DisplayPaymentInfo(new xdic(new object[] { "id", Bill.id, "payment", as_payment, "card_face", as_cardface, "cardid", as_cardid, "cardType", as_cardtype, "organ", as_organ_code, "sum_sell", ad_pay, "line_no", li_line_no, "tender", ll_cur_tender }));
			// Errors from the customer line display are swallowed so they cannot fail a payment
			// that is already saved.
			try
			{
				//linedisplay
				if (iw_parent.n_linedisplay != null)
					iw_parent.n_linedisplay.Paid = Bill.paid;
				iw_parent.n_linedisplay?.DisplayText("总计", Math.Round(Bill.pay_total, 2));
			}
			catch
			{
			}
					iw_parent?.DisplayTotalInfo(Bill.ExportJson());
					Bill.state = 4;
					return 1;
		}

	/// <summary>
	/// Fills the template at SYS.BillPrintStyle for the archived sale found by the receipt in dic.
	/// The placeholders are replaced with sections from n_device_printer. The text is written to
	/// PrintFiles/&lt;id padded to 8&gt;.txt, and the last payment name, the item count and the
	/// text are put back into dic. It returns null in every case.
	/// </summary>
	public object uf_PrintToFile(SQLDbConnection sqlcnn, xdic dic)
		{
		string ls_sql = string.Empty;
		
		string ls_receipt = string.Empty;
		
		int li_id = 0;
		
		string ls_prn_file = SYS.BillPrintStyle;

		string ls_path = string.Empty;
		
		string ls_content = string.Empty;
		
		string ls_detail = string.Empty;
		
		string ls_footer = string.Empty;
		
		string ls_prntype = dic.GetString("PrnType");

		// A null connection falls back to sqlca.
		sqlcnn ??= sqlca;
		
		n_device_printer ln_printer = new n_device_printer();
	ln_printer.SYS = SYS;
	ln_printer.sqlca = sqlcnn;

			

		#region 保存小票号
		ls_path =g.Utils.EnsurePath(Velvovio.Platform.ExDiskPath, "Jalmevik/Touch/PrintFiles/");
			ls_receipt = dic.GetString("receipt");
			
			// Without a receipt number there is nothing to look up, so a WarningException stops
			// the print.
			if (ls_receipt == string.Empty)
				throw new WarningException("未能获取小票号,不能打印!");
			
				ls_sql = string.Format("select id from sales_bak where id='{0}'", uf_sql_escape(ls_receipt));
				li_id = sqlcnn.GetInt32(ls_sql);
		#endregion
			//替换文本信息
			ls_content = base_function.ReadAllFormatText(ls_prn_file);
		
			ls_detail = ln_printer.uf_print_header(li_id);
			ls_content = ls_content.Replace("[Header]", ls_detail);
			ls_detail = ln_printer.uf_print_detail(li_id, 0, "总体打印");
			ls_content = ls_content.Replace("[Detail]", ls_detail);
			ls_detail = ln_printer.uf_print_total(li_id);
			ls_content = ls_content.Replace("[Total]", ls_detail);
			ls_detail = ln_printer.uf_print_balance(li_id);
			ls_content = ls_content.Replace("[Balance]", ls_detail);

				// An empty section removes its placeholder together with the line break, which
				// leaves no blank line. Otherwise only the placeholder is replaced.
				ls_detail = ln_printer.uf_print_integral(li_id);
				if (ls_detail == string.Empty)
					ls_content = ls_content.Replace("[积分信息]\r\n", ls_detail);
				else
					ls_content = ls_content.Replace("[积分信息]", ls_detail);

			ls_detail = ln_printer.uf_print_autofx(li_id);
			if (ls_detail == string.Empty)
				ls_content = ls_content.Replace("[返利信息]\r\n", ls_detail);
			else
				ls_content = ls_content.Replace("[返利信息]", ls_detail);

			
			ls_detail = ln_printer.uf_print_footer(li_id);
			// Reprint, void and stocktake prints get a marker line appended to the footer.
			if (ls_prntype == "重打")
			{
				ls_detail = ls_detail + "****此小票为重复打印****\r\n";

			}
			else if (ls_prntype == "作废")
			{
				ls_detail = ls_detail + "****此小票为作废小票****\r\n";

			}
			else if (ls_prntype == "盘点" || ls_prntype == "盘点表")
			{
				ls_detail = ls_detail + "****此小票为盘点表****\r\n";

			}

			ls_content = ls_content.Replace("[Footer]", ls_detail);
			ls_detail = string.Empty;
			// The coupon placeholder is always blanked.
			ls_content = ls_content.Replace("[送券信息]", ls_detail);

			
			if (!Directory.Exists(ls_path))
				Directory.CreateDirectory(ls_path);
			
			// Example: id 1234 gives 00001234.txt.
			ls_prn_file = ls_path + li_id.ToString().PadLeft(8, '0') + ".txt";
			try
			{
				// Write errors are ignored, and dic is still filled afterwards.
				File.WriteAllText(ls_prn_file, ls_content, Encoding.Default);
			}
			catch
			{
				
			}
			
			
			#region 结帐字符
			dic["payment"] = "";
			dic["nums"] = "共五件商品";
			//结帐提示信息
			ls_sql = string.Format("select payment from salestender_bak salestender where id={0} order by line_no desc limit 1", li_id);
			// Takes the payment name of the highest line_no in the archived tenders.
			dic["payment"] = sqlcnn.GetString(ls_sql);

			// Items with isplu=1 count as one each and others count by amount. Example: an amount
			// of 2 plus one isplu item gives 3.
			ls_sql = string.Format("select sum(case when salesitems.isplu=1 then 1 else salesitems.amount end) from salesitems_bak salesitems where id={0}", li_id);
			dic["nums"] = sqlcnn.GetInt32(ls_sql);
			// PrintFileInfo carries the full rendered text back to the caller.
			dic["PrintFileInfo"] = ls_content;
			#endregion
		
		
			
		return null;
		}
	/// <summary>
	/// Finds one active "消费中奖赠送促销" header for this organ, with time strings using full-width colons
	/// normalised. The bill must reach the header's sum_sell when that is positive. A draw of 1..99
	/// wins when it is at most the header's amount. A second draw then picks a prize tier, the
	/// prize is put into dic as sum_zj, and dic is returned. Null means no prize.
	/// </summary>
	public virtual xdic uf_receipt_zj(SQLDbConnection sqlcnn, xdic dic)
		{
		int randnum = RandomNumberGenerator.GetInt32(1, 100);
		
		decimal li_grade = randnum;
		
		string ls_sql = string.Empty;
		
		decimal ldc_amount;
		
		decimal ldc_sum_sell;
		
		decimal ldc_zj;
		
		xdic? zj_order = new xdic();
		
		string ls_zj_type = string.Empty;

		ls_sql = string.Format(@"select billid,amount,sum_sell,type from pop_info 
					where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') 
						and replace(pop_info.endtime,'：',':')>=date_format(now(),'%H:%i')
						and replace(pop_info.starttime,'：',':')<=date_format(now(),'%H:%i')
						and organ='{0}' and bill_type='消费中奖赠送促销' and code='' limit 1",uf_sql_escape(SYS.Organ));
		var ls_zj_list = sqlcnn.GetSQLJSon(ls_sql);
		if (ls_zj_list == null || !(ls_zj_list.Count > 0))
		{
			return null;
		}
		zj_order = ls_zj_list[0];

		//满足一定的条件就中奖
		if (zj_order.GetDecimal("sum_sell") > 0 && dic.GetDecimal("pay_total") < zj_order.GetDecimal("sum_sell"))
		{
			return null;
		}
		//获取随机数
		li_grade = RandomNumberGenerator.GetInt32(1, 100);
		ls_zj_type = zj_order.GetString("type");
		//amount表示中奖号码
		if (randnum > zj_order.GetDecimal("amount"))
		{
			return null;
		}
		ls_sql = string.Format(@"select billid,code,amount,agio,sum_sell from pop_info 
					where pop_info.billid='{1}'
						and organ='{0}'
						and code<>''
						and bill_type='消费中奖赠送促销'
						and enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') 
						and replace(pop_info.endtime,'：',':')>=date_format(now(),'%H:%i')
						and replace(pop_info.starttime,'：',':')<=date_format(now(),'%H:%i')", uf_sql_escape(SYS.Organ),uf_sql_escape(zj_order["billid"]));
		
		ls_zj_list = sqlcnn.GetSQLJSon(ls_sql);
		decimal startnum = 0;
		
		// Tiers get consecutive ranges by cumulative amount in query order. Example: amounts 5 and
		// 15 give 1–5 and 6–20, so a draw above 20 wins nothing.
		foreach (xdic row in ls_zj_list)
		{
			row["startnum"] = startnum + 1;
			row["endnum"] = startnum + row.GetDecimal("amount");
			startnum += row.GetDecimal("amount");
		}
		var ls_grade = ls_zj_list.FindAll(row => row.GetDecimal("startnum") <= li_grade && row.GetDecimal("endnum") >= li_grade);
		if (ls_grade == null || !(ls_grade.Count > 0))
		{
			return null;
		}
		///计算中奖金额
		zj_order = ls_grade[0];
		ldc_amount = dic.GetDecimal("sum_sell");

		
		// "固定中奖金额" pays agio as is. Otherwise the prize is agio percent of dic's sum_sell rounded
		// to one decimal, capped at the tier's positive sum_sell. Example: 87 × 5% = 4.35, which
		// rounds to 4.4, and a cap of 3 gives 3.
		switch (ls_zj_type)
		{
			case "固定中奖金额":
				ldc_zj = zj_order.GetDecimal("agio");
				break;
			default:
				ldc_zj = Math.Round(ldc_amount * zj_order.GetDecimal("agio") / 100, 1);
				//如果给出的中奖金额比合同里面的大,那就取金额最大的那个
				if (ldc_zj > zj_order.GetDecimal("sum_sell") && zj_order.GetDecimal("sum_sell") > 0) ldc_zj = zj_order.GetDecimal("sum_sell");
				break;
		}
		
		// Tier fields are copied only under keys dic does not already have.
		foreach (KeyValuePair<string, object> row in zj_order)
		{
			if (dic.ContainsKey(row.Key))
			{
				continue;
			}
			dic[row.Key] = row.Value;
		}
		dic["sum_zj"] = ldc_zj;
		return dic;
		}
		
		/// <summary>
		/// Selects the highest sale id for this POS from the last 7 days that is not suspended and
		/// has items or tenders. It then deletes this POS's other unsuspended sales that have
		/// neither, and reloads that bill. A delete failure returns 0 before the reload.
		/// </summary>
		public int uf_reload_billinfo()
		{
		string ls_sql = string.Empty;

		ls_sql = @"select max(id) from sales where selldate>=date_add('{0}',interval -7 day)
	and sales.suspend=0 and sales.posid='{1}' and (exists(select 1 from salesitems where salesitems.id=sales.id) 
		or exists(select 1 from salestender where salestender.id=sales.id))";
		ls_sql = string.Format(ls_sql, DateTime.Today.ToString("yyyy-MM-dd"),uf_sql_escape(SYS.posid));
		Bill.id = sqlca.GetInt32(ls_sql);
		

		//删除那些秒单
		ls_sql = string.Format(@"delete from sales where id<>{0} and posid='{1}' and suspend=0 and id not in (select id from salesitems) and id not in (select id from salestender);", Bill.id, uf_sql_escape(SYS.posid));
		
		try
		{
			sqlca.ExecuteTransaction(ls_sql);
		}
		catch (Exception ex)
		{
			xerr.save_exception(ex);
			return 0;
		}
		try
		{
			// Every sale without a receipt, on any POS, gets its id left-padded to 8 digits (1234
			// gives 00001234). A failure here is logged and does not stop the reload.
			ls_sql = "update sales set receipt=right(concat('00000000',id),8) where receipt is null or receipt='';";
			sqlca.ExecuteTransaction(ls_sql);
		}
		catch (Exception ex)
		{
			xerr.save_exception(ex);
			
		}

		return uf_reload_billinfo(Bill.id, null, true);
		}
	}
}
