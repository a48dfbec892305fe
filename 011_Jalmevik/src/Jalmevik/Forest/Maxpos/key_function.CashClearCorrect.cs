/*
 * Handles POS key actions for the current bill: opening the cash drawer, cash and credit-card
 * tender, clearing a bill, correcting the last item line, dispatching whatever was entered when
 * Enter is pressed, screen lock and member top-up. Each handler reads the typed input from
 * iCommand and the shared Bill state, checks and writes the salesitems, salestender and sales
 * tables through sqlca, and hands actual payments to uf_payment or ue_key_wallpay. The integer
 * handlers return 1 on success and 0 after showing an error. ue_key_enter calls itself once per
 * line of a .txt input.
 */
using Jalmevik;
using Jalmevik.Ava;
using Jalmevik.Forest.Maxpos.DeviceInterface;
using Jalmevik.Forest.Maxpos;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using g;
using MySqlConnector;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
	{
		/// <summary>
		/// Converts the value to text, turning null into an empty string, and escapes it with
		/// MySqlConnector's EscapeString so it can sit inside the single quotes of the SQL strings
		/// built below.
		/// </summary>
		private static string SqlText(object value)
		{
			return MySqlHelper.EscapeString(Convert.ToString(value) ?? string.Empty);
		}

		/// <summary>
		/// 开柜: opens the cash drawer (keymap code 11).
		/// </summary>
		public int ue_key_opendevice()
		{
			// Both null-conditional steps skip silently when there is no parent window or drawer;
			// the method returns 1 either way.
			iw_parent?.n_cashdrawer?.uf_opendrawer();
			return 1;
		}

		public async Task<int> ue_key_cash()
		{
			int li_rc = 0;
            decimal ld_pay = 0.0m;
            string ls_sql = string.Empty;
			string ls_value = string.Empty;
           

            // With no numeric input the whole remainder is paid, rounded to 0.1; the +0.001 pushes
            // a midpoint upward, e.g. remainder 12.25 becomes 12.251 and rounds to 12.3 instead of
            // the even 12.2. Typed amounts are rounded to 0.01.
            if (iCommand == string.Empty || !base_function.IsNumber(iCommand))
			{
				ld_pay = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m,1);
			}
			else
				ld_pay = Math.Round(decimal.Parse(iCommand) + 0.001m,2);


			//应收减去实收
			ls_sql = string.Format("select sum(sum_sell) from salestender where id={0} and payment not in ('{1}')"
				,Bill.id, SYS.posetup["CashPayWay"]!= "叠加"?"现金":"aaaaaaaaa");
			// Unless CashPayWay is 叠加, cash tenders are excluded from this sum; otherwise the
			// excluded name is aaaaaaaaa, so cash already tendered counts too.
			decimal ld_paid = sqlca.GetDecimal(ls_sql);
			// Cash may exceed the amount due by up to 100.01 to allow change, e.g. total 50 with
			// nothing paid: 150 is accepted, 150.02 is rejected; a bill whose other tenders
			// already cover the total is also refused.
			if ((ld_pay + ld_paid - Bill.pay_total) > 100.01m)
			{
				uf_errornowait("付款金额错误!");
				return 0;
			}
			else if (ld_paid >= Bill.pay_total)
			{
				uf_errornowait("付款金额大于可付款金额!");
				return 0;
			}

			// Zero or negative amounts stop without a message; an amount with a hundredths digit,
			// e.g. 12.35, fails the comparison with its one-decimal rounding and is rejected.
			if (ld_pay <= 0m)
				return 0;
			else if (ld_pay != Math.Round(ld_pay,1))
			{
				uf_errorwait("不允许小于0.10元的金额!");
				return 0; 
			}

			// The result of uf_payment is passed straight back to the key dispatcher.
			li_rc = uf_payment("现金",ld_pay,"","","","");
			return li_rc;
		}

		public int ue_key_clear()
		{
			string ls_sql = string.Empty;
			string ls_vip = string.Empty;
			decimal ld_pay = 0m;
			string ls_error = string.Empty;

			
			// Returns the payment name of the first tender on this bill that has a status other
			// than -1, card details, a billid or a card face, depending on the payment type; any
			// hit blocks clearing and the name is shown in the message.
			ls_sql = string.Format(
				@"select payment from salestender 
				where id={0} 
				and ((payment='提货卡' and ifnull(status,0)<>-1)
						or (payment='储值卡' and ifnull(status,0)<>-1)
						or (payment='信用卡' and (ifnull(cardtype,'')<>'' or ifnull(cardid,'')<>''))
						or (payment='平台支付' and ifnull(status,0)<>-1)
						or (payment='积分' and ifnull(status,0)<>-1)
						or (payment='支付宝' and ifnull(billid,'')<>'')
						or (payment='微支付' and ifnull(billid,'')<>'')
						or (payment='翼支付' and ifnull(billid,'')<>'')
						or (payment='微卡券' and ifnull(billid,'')<>'')
						or (payment='正禾刷卡' and ifnull(billid,'')<>'')
						or (payment='银联云闪付' and ifnull(billid,'')<>'')
						or (payment='京东支付' and ifnull(billid,'')<>'')
						or (payment='数币' and ifnull(billid,'')<>'')
						or (payment='QQ钱包' and ifnull(billid,'')<>'')
						or (payment='QQ' and ifnull(billid,'')<>'')
						or (payment='抖音' and ifnull(billid,'')<>'')
						or (payment='校园卡' and ifnull(card_face,'')<>'')
				) limit 1"
				,Bill.id.ToString()); 
			ls_error = sqlca.GetString(ls_sql);
			if(ls_error != string.Empty)
			{
				uf_errorwait("存在" + ls_error + "消费,不允许清除!");
				return 0;
			}
			
			// A vip_orders row for this receipt with status 0 or 1, a paytype other than 信用卡 or
			// 电子钱包 and a business date within the last month also blocks clearing.
			if(Bill.id > 0 && Bill.receipt != string.Empty)
			{
				ls_sql = string.Format("select 1 from vip_orders where receipt='{0}' and status in (0,1) and paytype not in ('信用卡','电子钱包') and vip_orders.busdate>=date_add(now(),interval -1 month)",SqlText(Bill.receipt));
				if(sqlca.Exists(ls_sql))
				{
					uf_errorwait("当前状态不允许清除!");
					return 0;
				}
			}
			
			// For member top-up or card-issue bills, a completed (status 1) vip order for the
			// bill's card blocks clearing.
			ls_sql = string.Format("select cardid from sales where id={0} and roomid in ('会员充值','会员办卡')",Bill.id.ToString());
			ls_vip = sqlca.GetString(ls_sql);
			if(ls_vip != string.Empty)
			{
				ls_sql = string.Format("select 1 from vip_orders where billid='{0}' and status=1",SqlText(ls_vip));
				if(sqlca.Exists(ls_sql))
				{
					uf_errorwait("会员充值已完成,不允许清除!");
					return 0;
				}
			}
			
			ls_sql = string.Format("select 1 from salesitems where id={0} and code='收银续款'"
				,Bill.id.ToString());
			if(sqlca.Exists(ls_sql))
			{
				uf_errorwait("收银续款不允许清除!");
				return 0;
			}
			
			
			// Only a bill already saved (id > 0) touches the database. With item lines present,
			// the SQL from uf_gettotal for 作废 is extended to mark the waste log rows as 清除 and the
			// sale as Suspend 8, keeping the lines; with no lines the items and tenders are
			// deleted instead. The whole batch runs in one transaction, and on failure the error
			// is shown and Bill is left as it was.
			if(Bill.id > 0)
			{
				if(Bill.lastrow > 0)
				{
					ls_sql = uf_gettotal(ref ld_pay,"作废");
					ls_sql+= string.Format("update sell_waste_day set type='清除' where receipt='{0}' and type not in ('授权操作','删除','作废');",SqlText(Bill.receipt)) +
					   string.Format("update sell_waste_day set selltype=99,region='清除' where receipt='{0}';",SqlText(Bill.receipt)) +
					   string.Format("update sell_waste_bak set selltype=99,region='清除' where receipt='{0}';",SqlText(Bill.receipt)) +
					   string.Format("update sales set Suspend = 8 where id={0};update sales_bak set Suspend = 8 where id={0};"
					 ,Bill.id.ToString());
				}
				else
				{
					ls_sql = string.Format("delete from salesitems where id={0};delete from salestender where id={0};" +
						"update sales set Suspend = 8 where id={0};update sales_bak set Suspend = 8 where id={0};", Bill.id.ToString());
				}

				try
				{
					sqlca.ExecuteTransaction(ls_sql);
				}
				catch(Exception Err)
				{
					uf_errorwait(Err);
					return 0;
				}

				// Printing the voided bill is optional and controlled by print_clearmsg.
				if(iw_parent.SYS.posetup["print_clearmsg"] == "YES")
				{
					iw_parent.n_printer.uf_printbill(Bill.id,"ALL","作废","收银打印机",true);
				}
			}
			//清除单据
			Bill = new bill_status();
			//清屏
			iw_parent.ResetSurface(null, "");
			// Bill has been replaced and the screen reset here even when the bill was never saved,
			// so an unsaved bill is simply discarded.
			return 1;
		}

		//单品作废
		public int ue_key_correct()
		{
			string ls_provider = string.Empty;
			string ls_brand= string.Empty;
			string ls_sql= string.Empty;
			string ls_code = string.Empty;

			decimal ld_price = 0.0m;
			decimal ld_sum_sell = 0.0m;
			decimal ld_amount = 0.0m;
			decimal ld_zmount = 0.0m;
			decimal ld_weight = 0.0m;
			decimal ld_hq = 0.0m;
			decimal ld_tempnum = 0.0m;
			int ll_maxrow = 0;
			int ll_row = 0;
			int ll_rc = 0;

			decimal ld_ml = 0.0m;
			decimal ld_qt = 0.0m;
			decimal ld_temp = 0.0m;

			decimal v = 0.0m;
			decimal ld_rulecut = 0.0m;

			IDataReader rsrsrowcount = null;

			List<xdic> rst = null;
			xdic irow = null;
			xdic nrow = null;
			int i = 0;

			var ss = new StringBuilder();

			//当商品明细行少于2行,实际为收银单没有录入商品信息或已清除了商品信息
			if (Bill.lastrow < 2)
			{
				uf_errorwait("未正确录入商品信息,不允许更正!");
				return 0;
			}
			else if (Bill.state > 1)
			{
				// A bill state above 1 is named through uf_get_staname in the refusal message.
				string ls_msg = uf_get_staname(Bill.state);
				uf_errorwait("当前处于" + ls_msg + "状态,不允许进行此项操作");
				return 0;
			}

			// Any tender row at all means payment has begun, and correction is refused.
			ls_sql = string.Format("select 1 from salestender where id={0}", Bill.id);
			if (sqlca.Exists(ls_sql))
			{
				uf_errorwait("当前处理付款状态,不允许更正!");
				return 0;
			}

			//查找上条记录
			ls_sql = string.Format("select * from salesitems where id={0} and line_no={1}"
			, Bill.id, Bill.lastrow);
			rst = sqlca.GetSQLJSon(ls_sql);
			irow = rst[0];

			// A last line of type 单品销售 is turned into a reversal of earlier sales of the same
			// code. Earlier lines are ordered with exact amount and sum_sell matches first, then
			// amount matches, then newest first; for isplu 1 only exact matches are kept.
			if (irow.GetString("type") == "单品销售")
			{
				ls_sql = string.Format(
				@"select * from salesitems where id={0} and line_no<{1} and code='{2}' and type='单品销售'
				order by (case when amount={3} and sum_sell={4} then 0 
							   when amount={3} then 1 else 9 end) asc,line_no desc"
				, Bill.id, Bill.lastrow,SqlText(irow["code"]),irow["amount"],irow["sum_sell"]);
				List<xdic> topSQL = sqlca.GetSQLJSon(ls_sql);
				if(irow.GetInt32("isplu") == 1)
				{	
					rst = topSQL.FindAll(row=>row.GetDecimal("amount") == irow.GetDecimal("amount") && row.GetDecimal("sum_sell") == irow.GetDecimal("sum_sell"));//相同的排到最前
				}
				else
				{
					rst = topSQL;
				}
				ld_amount = rst.Sum(row=> row.GetDecimal("amount"));//相同的数量累加
				
				// The earlier matching quantity must cover the last line's amount, e.g. last line
				// amount 2 with earlier lines of 1 and 0.5 is refused.
				if(ld_amount < irow.GetDecimal("amount"))
				{
					uf_errorwait("当前状态,不允许更正1!");
					return 0;
				}
				
				ls_sql = string.Format("delete from salesitems where id={0} and line_no={1};",Bill.id,ll_row);//删除待插入的负数行
				ss.AppendLine(ls_sql);
				
				ll_row = Bill.lastrow - 1;
				ld_amount = irow.GetDecimal("amount");
				foreach (var row in rst) 
				{
					if(ld_amount <= 0)
					{
						break;
					}
					ld_zmount = row.GetDecimal("amount");
					if (ld_zmount <= ld_amount) 
					{
						row["type"]= "作废";
						v += row.GetDecimal("sum_sell");
						ld_amount -= ld_zmount;
					} 
					else 
					{
						nrow = ForestJson.Clone(row);
						nrow["sum_sell"] = nrow.GetDecimal("sum_sell") / nrow.GetDecimal("amount") * (nrow.GetDecimal("amount") - ld_amount);
						nrow["amount"] = nrow.GetDecimal("amount") - ld_amount;

						ll_row ++;
						row["sum_sell"] = Math.Round(row.GetDecimal("sum_sell") / row.GetDecimal("amount") * ld_amount,2); 	//作废份数
						row["amount"] = ld_amount;
						row["type"]= "作废";
						row["line_no"]= ll_row;
						v += row.GetDecimal("sum_sell");
						ld_amount = 0;
					}
				}
				if(nrow != null) rst.Add(nrow);

				ll_row ++;
				irow["line_no"]= ll_row;
				irow["type"] = "作废";
				irow["sum_sell"] = 0m - v;
				irow["amount"] = 0m - irow.GetDecimal("amount");
				rst.Add(irow);
				
				// lastrow advances past the added reversal line, so the next scan gets a new line
				// number.
				Bill.lastrow = ll_row;
				
				// Replace statements overwrite existing line numbers, which is how a moved or
				// voided line takes the place of the old last line.
				ls_sql = ForestJson.to_sql(rst,"salesitems","replace");
				ss.AppendLine(ls_sql);  
			}
			else if (irow.GetString("type") == "作废")
			{
				// A last line of type 作废 is undone instead: earlier positive 作废 lines of the same
				// code are searched, and their total plus the negative amount of the last line
				// must not fall below 0.
				ls_sql = string.Format(
				@"select * from salesitems where id={0} and line_no<{1} and code='{2}' and type='作废' and amount>0
				order by (case when amount=0 - ({3}) and sum_sell=0 - {4} then 0 
							   when amount=0 - ({3}) then 1 else 9 end) asc,line_no desc"
				, Bill.id, Bill.lastrow,SqlText(irow["code"]),irow["amount"],irow["sum_sell"]);
				rst = sqlca.GetSQLJSon(ls_sql);
				if(rst==null || rst.Count() <= 0)
				{
					uf_errornowait("当前状态,不允许更正1!");
					return 0;
				}
				
				ld_amount = rst.Sum(row=> row.GetDecimal("amount"));//相同的数量累加
				if(ld_amount + irow.GetDecimal("amount") < 0)
				{
					uf_errorwait("当前状态,不允许更正2!");
					return 0;
				}
												
				ll_row = Bill.lastrow ;
				ld_amount = 0m - irow.GetDecimal("amount");

				// The negative line is flipped to a positive sale, and the first earlier line
				// matching it exactly is returned to 单品销售; with no exact match nothing is written.
				irow["type"] = "单品销售";
				irow["amount"] = 0m - irow.GetDecimal("amount");
				irow["sum_sell"] = 0m - irow.GetDecimal("sum_sell");
				var top= rst.FirstOrDefault(row=>row.GetDecimal("amount") == irow.GetDecimal("amount") && row.GetDecimal("sum_sell") == irow.GetDecimal("sum_sell"));//相同的放在最前面
				if(top==null)
				{
					uf_errorwait("当前状态,不允许更正1!");
					return 0;
				}
				else
				{
					top["type"] = "单品销售";
				}
				rst.Add(irow);

				ls_sql = ForestJson.to_sql(rst,"salesitems","replace");
				ss.AppendLine(ls_sql);  
			}

			
			//-- 先产生红字单据,再产生一个再付款行
			if(ss.Length > 10)
			{
				using (var tr = sqlca.BaseConnection.BeginTransaction())
				{
					try
					{
						var cmd = sqlca.BaseConnection.CreateCommand();
						cmd.Transaction = tr;
						cmd.CommandType = CommandType.Text; 
						cmd.CommandText = ss.ToString();
						cmd.CommandTimeout = 99999999; 
						var n = cmd.ExecuteNonQuery();
						// After the batch, the 作废 lines on the bill must sum to 0, since each void
						// has a matching negative line; any other total rolls everything back.
						ls_sql = string.Format("select sum(sum_sell) from salesitems where id='{0}' and type='作废';", Bill.id);
						v = sqlca.GetDecimal(ls_sql);
						if(v != 0)
						{
							tr.Rollback();
							uf_errorwait("商品更正失败，请联系技术支持");
							return 0;
						}
						tr.Commit();
						cmd.Dispose();
					}
					catch (Exception ex)
					{
						// On error the transaction is rolled back, the message, company, organ and
						// full SQL batch are logged, and the exception is rethrown to the caller.
						tr.Rollback();
						uf_errorwait(ex.Message);
						xerr.save_exception(SYS.corpid + "-" + SYS.Organ + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ss.ToString() + "\r\n\r\n" + ex.StackTrace);
						xerr.save_exception(ex);
						throw ex;
					}
				}
			}
			
			//强制更正抹零金额
			ld_ml = uf_calculate_ms(null);
			Bill.rulecut = ld_ml;
			Bill.CurrentInfo["sum_ms"] = ld_ml;

			//刷新所有
			uf_reload_billinfo();

			return 1;
		}

		public int ue_key_creditcard()
		{
			int li_rc = 0;
			decimal ld_pay = 0.0m;
			string ls_brand = string.Empty;

            // The default amount is rounded to 0.1 only when nothing has been paid and bank_dotpay
            // is not YES; otherwise the exact remainder at 0.01 is used.
            if (iCommand == string.Empty || !base_function.IsNumber(iCommand))
			{
				if(Bill.paid == 0m && SYS.posetup["bank_dotpay"] != "YES")
					ld_pay = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m,1);
				else
					ld_pay = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m,2);
			}
			else
				ld_pay = Math.Round(decimal.Parse(iCommand) + 0.001m, 2);

			if (Bill.id <= 0)
				return 0;

			// An amount counts as too large only if it exceeds both the 0.1-rounded remainder and
			// the unrounded remainder plus 0.001, e.g. remainder 12.25: 12.30 passes, 12.31 is
			// refused.
			if (Bill.paid >= (Bill.pay_total - Bill.rulecut))
			{
				uf_errorwait("付款已完成!");
				return 0;
			}
			else if ((ld_pay > Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m,1)) && (ld_pay > (Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m)))
			{
					uf_errorwait("付款金额大于可支付金额");
					return 0;
			}

			li_rc = uf_payment("信用卡",ld_pay,"","","","");
			return li_rc;
		}

		public async Task< int > ue_key_enter()
		{
			string ScanPayNo = string.Empty;
			string ls_sql = string.Empty;
			string ls_type = "pay";
			
			#region 平台支付渠道选择，通过界面配置填入
			string ls_provider = SYS.sProvider;
			#endregion
			string ls_depart = string.Empty;
			int li_rc = 0;
			xdic rs;
			int li_index = 0;

			// For a .txt input, each non-blank line of the file is fed through ue_key_enter as if
			// typed, with line-break characters removed; the return value is 0 whatever the lines
			// did.
			if (iCommand.EndsWith(".txt"))
			{
				ls_sql = base_function.ReadAllFormatText(iCommand);
				var sss =ls_sql.Split('\n');
				foreach (var ss in sss)
				{
					if(ss.Trim()=="") continue;
					iCommand= ss.Replace("\r\n","").Replace("\r","");
					li_rc = await ue_key_enter();
				}
				return 0;
			}
			// ticks holds the time of the previous empty Enter. 6,000,000 ticks is 0.6 s, so two
			// empty Enters within 0.6 s reopen the line display and scale and query historic
			// online payments; errors from the devices are ignored.
			if (iCommand == string.Empty)
			{
				var interval= DateTime.Now.Ticks - ticks;
				ticks= DateTime.Now.Ticks;
				if(interval < 6000000)
				{
					try{
						iw_parent.n_linedisplay.Open();
					}
					catch{}
					
					if(iw_parent.n_scale != null)
					{
						try{
							iw_parent.n_scale.Close();
							iw_parent.n_scale.Open();
						}
						catch{}
					}

					//历史支付单查询
					ue_key_onlinepay_query();
				}

				if (Bill.id > 0)
				{
					try{
						iw_parent.n_linedisplay.DisplayText("总计", Bill.pay_total);
					}catch{}
				}
				
				return 1;
			}


			// Input containing four dots is routed to the function-key handler.
			if (iCommand.IndexOf("....") >= 0)
			{
				return ue_key_function();
			}
			else if (iCommand == "2468135700" && iw_parent.n_scale != null)
			{
				return 0;
			}

			else if (iCommand.Length == 18 && SYS.posetup["DiscBarType"] == "YES")
			{
				// In this 18-character branch, only the goto mark1 jumps treat the input as a
				// payment code; every path that ends in an empty block falls through to the reset
				// of ls_type below, and the input is handled as an ordinary scan.
				if(SYS.sys_hjtm == "LONG" && base_function.IsNumber(iCommand) && iCommand.Substring(2,5) == iCommand.Substring(12,5))
				{
					//第3,4,5,6,7位与第13,14,15,16,17位相等
				}
				else
				{
					string ls_info = iCommand;
					if(ls_info.Substring(13,2)=="42" && ls_info.Substring(8,5)=="00000")
					{
						//微支付不用校验
					}
					else if((ls_info.Substring(13,2)=="41" && ls_info.Substring(0,13)==base_function.GetBarcode(ls_info.Substring(0,13))))
					{
						//支付宝条形码
					}
					else if((ls_info.Substring(13,1)=="0" && ls_info == base_function.GetBarcode(ls_info)))
					{
						//校验码置0
					}					
					else if(iCommand.Substring(13,3)=="000" && ls_info.Substring(0,13)==base_function.GetBarcode(ls_info.Substring(0,13)))
					{
						//银联:直付码已经置为000,对前13位校验
					}
					else if(("01,10,11,12,13,14,15,20,28,51,62,91").Contains(ls_info.Substring(0,2)))
					{
						//专门对称台的称工卡进行了处理
						if (!(Bill.id > 0 && Bill.lastrow > 0 && Bill.total > 0))
						{

						}
						else if((SYS.sys_hjtm == "JEAMOU" || SYS.sys_hjtm == "LONG"))
						{
							// Scale label check: characters 3 to 7 are a PLU looked up in sh_tld,
							// and the last five digits times 0.0001 are the quantity, multiplied
							// by 1000 and truncated when under 0.1 for jjfs 1. Characters 8 to 12
							// times 0.01 must lie within 0.5 to 1.5 times quantity × price, e.g.
							// price 10 and 01500 give 0.15 and an expected 1.50, so 00400 (4.00 >
							// 2.25) is treated as payment.
							if(!ls_info.Substring(2,5).All(char.IsDigit))
							{
								goto mark1;
							}
							ls_sql = string.Format("select code from sh_tld where plu={0}",ls_info.Substring(2,5));
							string ls_code = sqlca.GetString(ls_sql);
							if(ls_code != string.Empty)
							{
								ls_sql = string.Format("select price,jjfs from commodity where code='{0}'",SqlText(ls_code));
								var rds = sqlca.GetSQLJSon(ls_sql);
								var row = rds.FirstOrDefault();
								decimal ld_price = row.GetDecimal("price");
								decimal ld_amount = Decimal.Parse(g.xapi.right(ls_info,5))*0.0001m;
								if(ld_amount < 0.1m && row.GetInt32("jjfs") == 1)
									ld_amount = Math.Truncate(ld_amount*1000);	
								if(decimal.Parse(ls_info.Substring(7,5))*0.01m>ld_amount*ld_price*1.5m || decimal.Parse(ls_info.Substring(7,5))*0.01m<ld_amount*ld_price*0.5m)
								{
									goto mark1;
								}
								
								// The label is accepted if either the 反校验 or the 正校验 form from
								// GetBarcode reproduces it; any other result is treated as a
								// payment code.
								if(ls_info.Substring(1,1)==g.xapi.right(ls_code,1) && (ls_info == base_function.GetBarcode(ls_info,"","反校验") || ls_info == base_function.GetBarcode(ls_info,"","正校验")))
								{
									//校验成功
								}
								else if(ls_info == base_function.GetBarcode(ls_info,"","反校验") || ls_info == base_function.GetBarcode(ls_info,"","正校验"))
								{
									//校验成功
								}
								else
								{
									goto mark1;
								}
							}
							else
							{
								goto mark1;
							}
						}
						else
						{
							goto mark1;
						}

					}
				}
			}
			else if (iCommand.Length == 19 && SYS.posetup["DiscBarType"] == "YES" && iCommand.StartsWith("62"))
			{
				// 19 digits starting with 62 always go to payment; a 22-digit code starting with
				// 12 does too, but with the provider cleared.
				goto mark1;
			}
			else if (iCommand.Length == 22 && SYS.posetup["DiscBarType"] == "YES" && iCommand.StartsWith("12"))
			{
				ls_provider="";
				goto mark1;
			}
			else if (iCommand.Length == 13 && iCommand.StartsWith("Z000000032"))
			{
				//生鲜自主打折
				iCommand = g.xapi.right(iCommand,2);
				// The last two characters become the discount input for ue_key_itemdiscount, and
				// the method then returns 0 whatever the discount returned.
				CurrentProcessName = "生鲜自主打折";
				li_rc =ue_key_itemdiscount();

				goto mark;
			}

			//判断是否为付款条码
			ls_type = string.Empty;
			mark1:
			if(ls_type == "pay")
			{
				// Payment path: refused while ReturnGoods is -1.
				if (Bill.ReturnGoods == -1)
				{
					uf_errorwait("当前不允行进行本项操作!");
					return 0;
				}

				if(SYS.posetup["会员特价购"] == "YES")
				{
					li_rc = ue_key_hmcx();
					if(li_rc < 0) goto mark;
				}
				// 会员提货设置 in the shared posetup is reset to NO on every payment, and set to YES
				// only for a member bill with an item under a currently valid pop_info rule that
				// fits the member's type and card face.
				SYS.posetup["会员提货设置"]="NO";
				if(Bill.vip != string.Empty)
				{
					ls_sql = string.Format("select 1 from salesitems,pop_info " +
								"where salesitems.id={0} and pop_info.code=salesitems.code " +
									"and ((pop_info.vip_type like '%{1}%' and '{1}'<>'') or pop_info.vip_type='') " +
									"and pop_info.remark in ('{2}','%')" +	
									"and pop_info.bill_type='会员提货设置'" +	
									"and pop_info.enddate>=date_format(now(),'%Y-%m-%d')" +
									"and pop_info.startdate<=date_format(now(),'%Y-%m-%d')",Bill.id,SqlText(Bill.vip_type),SqlText(Bill.card_face));
					if(sqlca.Exists(ls_sql))
						SYS.posetup["会员提货设置"]="YES";
				}

				// ue_key_xj must return 1, and the uf_execute_ms and uf_bags_present steps below
				// likewise, or the method returns 0 through mark.
				li_rc = await ue_key_xj();
				if(li_rc != 1) goto mark;

				try
				{
					var ms = uf_calculate_ms(sqlca,"aaa") as xdic;
					if(ms != null && ms.GetDecimal("sum_pre")>0)
					{
						li_rc = uf_execute_ms(ms);
						if(li_rc != 1) goto mark;
						iw_parent?.DisplayTotalInfo(new xdic{{"items",Bill.total - ms.GetDecimal("sum_pre") * 0},{"rulecut",0}});
					}
					li_rc = uf_bags_present();
					if(li_rc != 1) goto mark;		
				}
				catch (Exception cmd)
				{
					// The inner exception's message is preferred when there is one;
					// WarningException is shown but not logged. Any exception then ends at mark
					// and returns 0.
					try
					{
						if (cmd.InnerException?.Message == null)
							uf_errorwait(cmd.Message);
						else
							uf_errorwait(cmd.InnerException.Message);
						if(!(cmd is WarningException))
						{
							xerr.save_exception(cmd);
						}
						goto mark;
					}
					catch{}
				}

				//平台支付随机通道
				if(ls_provider == "随机通道")
				{
					// With an empty InterfaceList, Next(0,0) gives 0, the index throws,
					// FirstOrDefault gives null and the provider becomes null.
					li_index = new Random().Next(0,SYS.InterfaceList.Count);
					try{
						rs = SYS.InterfaceList[li_index];
					}
					catch{
						rs = SYS.InterfaceList.FirstOrDefault();
					}
					ls_provider = rs?.GetString("option1_c");
					ls_depart = "随机通道";
				}
				
				
				//付款处理
				ScanPayNo = iCommand;
				// iCommand is cleared before the code is handed on, so a later key press does not
				// reuse the payment code.
				iCommand = string.Empty;
				
				return ue_key_wallpay(ScanPayNo, ls_provider , ls_depart);
			}
			else if (Bill.roomid == "会员充值") //销售会员充值
			{
				// For a top-up bill, the amount is 0 when there are no lines, otherwise the last
				// line's sum_sell.
				ScanPayNo = iCommand;
				iCommand = string.Empty;

				if (Bill.lastrow < 1)
				{
					return  uf_xk(ScanPayNo, 0m, Bill.sRules);
				}
				else
				{
					ls_sql = string.Format("select * from salesitems where id={0} and line_no={1}", Bill.id, Bill.lastrow);
					List<xdic> rst=sqlca.GetSQLJSon(ls_sql);
					return uf_xk (ScanPayNo, rst.First().GetDecimal("sum_sell"), Bill.sRules);
				}
			}
			else
			{
				// A bill dated before today, outside 盘点 mode, throws if it already has item lines;
				// an empty one is re-dated to now in both Bill and sales.
				if (Bill.selldate < DateTime.Today && SYS.sys_status != "盘点")
				{
					ls_sql = string.Format("select 1 from salesitems where id={0}",Bill.id);
					if((sqlca.Exists(ls_sql)))
					{
						throw(new WarningException("前一天收银未完成,不能跨日期！"));
					}

					Bill.selldate = DateTime.Now;
					ls_sql = string.Format("update sales set selldate=now() where id={0};",Bill.id);
					sqlca.Execute(ls_sql);
				}

				try
				{
					// jjfs and plu are reset before each scan; uf_scanBarcode returning null
					// counts as failure, and exceptions are logged, shown and give 0.
					Bill.jjfs = 1;
					Bill.plu = 0;//初始化plu信息
					li_rc = (await uf_scanBarcode(sqlca, iCommand, 0m)) == null ? 0 : 1;//line_no=0为临时计算
				}
				catch (Exception cmd)
				{
					xerr.save_exception(cmd);
					uf_errorwait(cmd.Message);
					li_rc = 0;//工作有错误不处理
				}

				return li_rc;
			}
			mark:
            ls_sql = string.Empty;

			return 0;
		}

		/// <summary>
		/// 屏幕锁定
		/// </summary>
		public async Task<int> ue_key_screenlock()
		{
			var ls_window = "w_login";
			xdic rs = new xdic();
			var page = new w_screen_lock(rs);
			// The dialog is awaited until it closes, and its result is not used.
			rs = await iw_parent.ShowDialog(page, 99999, 99999, 0);

			return 1;
		}

		//充值卡开卡
		public int ue_key_xk()
		{
			string ls_cardno = string.Empty;
			decimal ld_value = 0;
			string ls_sql;
			string ls_code = "28888888";//这是充值开卡面值固定商品
			string ls_name = "会员充值";
			string ls_cardid= "";
			
			// uf_initial_bill must return 1, and the bill may hold no item other than the top-up
			// code 28888888.
			int li_rc = uf_initial_bill();
			if(li_rc != 1)
			{
				uf_errorwait("生成票据失败！");
				return 0;
			}
			
			ls_sql = string.Format("select 1 from salesitems where id={0} and code not in ('28888888')",Bill.id);
			if(sqlca.Exists(ls_sql))
			{
				uf_errorwait("已录入商品,不允许充值！");
				return 0;
			}
			
			ls_sql = string.Format("select 1 from commodity where code='{0}'",ls_code);
			if(!sqlca.Exists(ls_sql))
			{
				// If the top-up commodity is missing, it is created by copying the first 正常
				// commodity and overriding the code, the name 会员充值, unit 元 and price 1.
				ls_sql = string.Format(@"REPLACE INTO commodity(CORPID,CODE,DEPART,NAME,SPEC,SORT,UNIT,COSTPRICE,PRICE,MEMPRICE,BATCHPRICE,TRADEPRICE,PROVIDER,SPELL,NATURE,STATE,IFSALE,JJFS,SALEADD,MODITIME)
select CORPID,'{0}' as CODE,DEPART,'{2}' as NAME,'' as SPEC,'' as SORT,'元' as UNIT,0 as COSTPRICE,1 as PRICE,1 as MEMPRICE,BATCHPRICE,TRADEPRICE,PROVIDER,SPELL,NATURE,STATE,IFSALE,JJFS,SALEADD,MODITIME from commodity where state='正常' limit 1",ls_code,ls_cardno, ls_name);
				if(!sqlca.ExecuteSQLTransaction(ls_sql))
				{
					uf_errorwait("生成商品资料失败!");
					return 0;
				}
			}

			// ls_cardno is empty, so with no input the value stays 0; otherwise the input is
			// parsed as the top-up amount.
			if(iCommand == string.Empty)
			{
				iCommand = ls_cardno;
			}
			if(iCommand != string.Empty)
				ld_value = decimal.Parse(iCommand);

			// The card topped up is the member card entered on the bill.
			return uf_xk(Bill.vip, ld_value, null);
		}

	}
}
