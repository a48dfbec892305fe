/*
 * Implements cashier key handlers on the partial key_function class: one bank-terminal exchange
 * driven through an n_bankmis object, plus keys for shopping bags, whole-bill discount and rebate,
 * receipt reprint, loose-goods amount changes and card coupon queries. uf_bankmis works out the
 * amount from iCommand and Bill, configures the bank object from iw_parent or from a g.xdicstring,
 * runs its preparation steps in a fixed order, logs the exchange in vip_orders, checks the reply,
 * records the payment through uf_payment and prints slips; every failing bank step ends in
 * uf_bankmis_error. Most other handlers validate iCommand and Bill.state, update sales or
 * salesitems through sqlca and then call uf_reload_billinfo. The reprint wrappers set a posetup
 * entry before calling ue_key_billrecur and overwrite it in a finally block.
 */
using Velvovio;
using g;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Threading.Tasks;
using System.IO;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		/// <summary>
		/// Runs one exchange with the bank terminal. It returns 1 when the exchange finishes, 0
		/// when input is rejected or a step fails, and for n_bankmis_prinelix the bank's own Result. It
		/// reads bank settings from iw_parent when that is set, and otherwise from obj1 as a
		/// g.xdicstring.
		/// </summary>
		public async Task<Object> uf_bankmis(Object obj1 = null, String as_OperationCode = "", String as_OperationType = "")
		{
			String ls_type = string.Empty; 
			String ls_value = string.Empty; 
			Decimal ld_pay = 0m; 
			int li_rc = 0;
			String ls_cardid = string.Empty; 
			String ls_cardtype = string.Empty; 
			String ls_text = string.Empty; 
			Decimal ld_paid = 0.00m; 
			String ls_sql = string.Empty;
			String ls_billid = string.Empty;
			// Filled from obj1 when it is a string, or set to "电子钱包" for an order query. When it
			// stays empty, the vip_orders row uses "信用卡".
			String as_payWay = string.Empty;
			// Fallback payment type for uf_payment when the bank reply yields no type.
			String ls_payment = "信用卡";
			#region 输入验证
			// With no numeric input, the amount is the unpaid balance of the bill; otherwise it is
			// the typed amount. Adding 0.001 before Math.Round moves exact midpoints away from the
			// default banker's rounding, e.g. 12.345 becomes 12.346, which rounds to 12.35 rather
			// than 12.34.
			if (iCommand == string.Empty || !iCommand.IsNumber())
			{
				// With bank_dotpay set to YES, cents are kept. Otherwise the first payment is
				// rounded to one decimal and later payments to two, e.g. pay_total 23.47 with
				// nothing paid gives 23.471, which rounds to 23.5.
				if (this.SYS.posetup["bank_dotpay"] == "YES")
				{
					//避免取整后支付时，收银机上显示的金额与POS机支付金额不一致
					if (Bill.paid == 0m)
					{
						// The first payment is recomputed from total, percent discount and rebate,
						// e.g. total 100, discount 95, rebate 0.5: 95.00 - 0.5 = 94.50, and 94.501
						// rounds to 94.50.
						ld_pay = Math.Round(Math.Round(Bill.total * Bill.discount * 0.01m - Bill.rebate, 2) - Bill.paid - Bill.rulecut + 0.001m, 2);
						// When the recomputed amount equals pay_total and pay_total exceeds total,
						// the amount is capped at total.
						if (ld_pay == Bill.pay_total && Bill.pay_total > Bill.total) ld_pay = Bill.total;
					}
					else
					{
						ld_pay = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 2);
						// For later payments, the balance is taken against total instead when
						// pay_total is the larger figure.
						if (Bill.pay_total > Bill.total) ld_pay = Math.Round(Bill.total - Bill.paid - Bill.rulecut + 0.001m, 2);
					}
				}
				else
				{
					//避免取整后支付时，收银机上显示的金额与POS机支付金额不一致
					if (Bill.paid == 0m) //支付方式的第一次付款抹零
						ld_pay = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 1);
					else //支付方式的其他付款方式不抹零
						ld_pay = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 2);
				}
			}
			else
			{
				// A typed amount is rounded to cents and must have a zero second decimal: 12.30
				// passes, but 12.35 differs from its one-decimal rounding (12.4) and is rejected.
				ld_pay = Math.Round(decimal.Parse(iCommand) + 0.001m, 2);
				if (ld_pay != Math.Round(ld_pay, 1))
				{
					this.uf_errorwait("不允许小于0.10元的金额!");
					return 0;
				}
			}

			// Balance checks apply only when a bill exists (id > 0).
			if (Bill.id > 0)
			{
				if (Bill.paid >= Bill.pay_total - Bill.rulecut)
				{
					this.uf_errorwait("付款已完成!");
					return 0;
				}

				bool ch = false;
				// The amount is rejected only when it exceeds all three limits: the balance
				// rounded to one decimal, the exact pay_total balance and the total balance. For
				// example, pay_total 23.47 with nothing paid still allows 23.50.
				if (ld_pay > Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 1) &&
					ld_pay > Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m &&
					ld_pay > Bill.total - Bill.paid - Bill.rulecut + 0.001m)
				{
					this.uf_errorwait("付款金额大于可支付金额");
					return 0;
				}
			}
			#endregion
			n_bankmis bank;
			if (this.iw_parent != null) 
			{
				bank = n_bankmis.GetBankmis(this.iw_parent.SYS.BankType);
				// Falls back to ue_key_creditcard when BankType is empty, GetBankmis returns null,
				// or the type is "信用卡".
				if (this.iw_parent.SYS.BankType != string.Empty && bank != null && this.iw_parent.SYS.BankType != "信用卡")
				{
					bank.iw_parent = this.iw_parent;
					bank.BankType = this.iw_parent.SYS.BankType;
					bank.Posid = this.iw_parent.SYS.posid;
					bank.Receid = this.iw_parent.SYS.receid;
					bank.Receipt = Bill.receipt;
					bank.ReturnGoods = this.Bill.ReturnGoods;
					// posetup comes from this.SYS, while the identifiers come from iw_parent.SYS.
					bank.posetup = SYS.posetup;
				}
				else
					return ue_key_creditcard();
			}
			else
			{
				// Without iw_parent, obj1 must be a g.xdicstring that carries BankType, posid,
				// receid, receipt and an integer ReturnGoods. That dictionary becomes
				// bank.posetup, and int.Parse throws on a non-integer ReturnGoods.
				bank = n_bankmis.GetBankmis((obj1 as g.xdicstring)["BankType"]);
				bank.posetup = (obj1 as g.xdicstring);
				bank.BankType = bank.posetup["BankType"];
				bank.Posid = bank.posetup["posid"];
				bank.Receid = bank.posetup["receid"];
				bank.Receipt = bank.posetup["receipt"];
				bank.ReturnGoods = int.Parse(bank.posetup["ReturnGoods"]);
			}
			// DefaultType is cleared here and is set again only on the order-query path below.
			bank.DefaultType = string.Empty;
			// A string obj1 names the pay way. The bill id is yyMMdd, then Bill.receipt, then
			// Random.Next(999999) (0 to 999998) padded to six digits; for example, receipt 0012
			// and random 345 give the date followed by 0012000345.
			if (obj1 != null && obj1 is String)
			{
				as_payWay = obj1 == null ? "" : (obj1 as String);
				ls_billid = new Random().Next(999999).ToString().PadLeft(6, '0');
				ls_billid = DateTime.Now.ToString("yyMMdd") + Bill.receipt + ls_billid;
			}
			else if (obj1 is g.xdic)
			{
				// A g.xdic obj1 is an order query. It must carry a non-empty billid and an
				// OperationType of "订单查询", otherwise the call returns 0 with a message.
				g.xdic dic = (obj1 as g.xdic);
				as_payWay = "电子钱包";
				ls_billid = ForestJson.GetItem(dic, "billid");
				ls_value = ForestJson.GetItem(dic, "OperationType");
				bank.DefaultType = ls_value;
				as_OperationType = ls_value;
				if (ls_billid == string.Empty || ls_value != "订单查询")
				{
					this.uf_errorwait("查询参数不正确!");
					return 0;
				}
			}
			else if (obj1 is g.xdicstring)
			{
				// For a g.xdicstring obj1, the operation type, operation code and amount come from
				// bank.posetup; cur_pay overrides the amount computed above.
				as_OperationType = bank.posetup["OperationType"];
				as_OperationCode = bank.posetup["OperationCode"];
				ld_pay = decimal.Parse(bank.posetup["cur_pay"]);
			}
			// OrderSN gets the bill id as it stands now. An id generated later inside the exchange
			// block goes only into vip_orders.
			bank.OrderSN = ls_billid;
			// A false result returns 0 without going through uf_bankmis_error.
			if (!bank.SetOperationType(as_payWay, as_OperationCode, as_OperationType))
				return 0;
			bank.ad_pay = ld_pay;
			if (!bank.CheckOperationEnabled(this))
				return uf_bankmis_error(bank);
			#region 数据准备
			// The preparation steps run in this order, and the first one that returns false ends
			// the call through uf_bankmis_error. DeleteResultFile runs last, just before the
			// terminal process starts.
			if (!bank.Authen())
				return uf_bankmis_error(bank);
			if (!bank.SetQueryData())
				return uf_bankmis_error(bank);
			if (!bank.SetOrderid())
				return uf_bankmis_error(bank);
			if (!bank.SetCreditcardType())
				return uf_bankmis_error(bank);
			if (!bank.SetMoney())
				return uf_bankmis_error(bank);
			if (!bank.ReadCreditcard())
				return uf_bankmis_error(bank);
			if (!bank.SetSerialNo())
				return uf_bankmis_error(bank);
			if (!bank.SetOldDate())
				return uf_bankmis_error(bank);
			if (!bank.SetOldTime())
				return uf_bankmis_error(bank);
			if (!bank.SetAuthorize())
				return uf_bankmis_error(bank);
			if (!bank.SetReferenceNumber())
				return uf_bankmis_error(bank);
			if (!bank.SetTerminalId())
				return uf_bankmis_error(bank);
			if (!bank.SetLRC())
				return uf_bankmis_error(bank);
			if (!bank.SetOtherInfo(sqlca, Bill.id))
				return uf_bankmis_error(bank);
			if (!bank.DeleteResultFile())
				return uf_bankmis_error(bank);
			#endregion
			#region 与银行进行数据交换
			// Becomes true only when StartExecProcess returns 0 and SetExtResult then succeeds.
			bool lb_exchanged = false;
			u_infobox.setinfo("正在与银行进行数据交换......");
			try
			{
				this.uf_operator_log("开始与银行进行数据交换");
				// A pending vip_orders row (state -1) is written before the exchange. This is
				// skipped for order queries and when there is no iw_parent.
				if (bank.OperationType != "订单查询" && iw_parent != null)
				{
					if (ls_billid == string.Empty)
					{
						ls_billid = new Random().Next(999999).ToString().PadLeft(6, '0');
						ls_billid = DateTime.Now.ToString("yyMMdd") + Bill.receipt + ls_billid;
					}
					// The insert selects from receiver where code equals receid, so no row is
					// written when no receiver matches. sum_pay comes from jin's "交易金额", and parm
					// holds the whole serialized jin.
					ls_sql = String.Format(@"insert into vip_orders(paytype,busdate,billid,organ,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume)
						select
							'{0}' as paytype,
							now() as busdate,
							'{1}' as billid,
							'{2}' as organ,
							'{3}' as posid,
							'{4}' as receid,
							'{5}' as receipt,
							'{6}' as debittype,
							'{7}' as payment,
							'{8}' as card_id,
							'{9}' as card_face,
							'{10}' as parm,
							{11} as sum_pay,
							{12} as state,
							'{13}' as resume
						from receiver
						where code='{4}';", 
					uf_sqlstr(as_payWay == string.Empty ? "信用卡" : as_payWay), uf_sqlstr(ls_billid), this.iw_parent.SYS.Organ, 
					uf_sqlstr(this.iw_parent.SYS.posid), uf_sqlstr(this.iw_parent.SYS.receid), uf_sqlstr(Bill.receipt), 
						uf_sqlstr(iw_parent.SYS.BankType), "信用卡", uf_sqlstr(ForestJson.GetItem(bank.jin, "手机二维码")), "", 
					uf_sqlstr(g.xjson.to_string(bank.jin)), bank.jin.GetDecimal("交易金额"), -1, uf_sqlstr(bank.OperationType));
					sqlca?.ExecuteTransaction(ls_sql);
					// Cleared so that the finally block does not run the insert a second time.
					ls_sql = string.Empty;
				}
				if (bank.StartExecProcess() == 0)
					lb_exchanged = bank.SetExtResult();
				if (lb_exchanged)
				{
					// Only prepared here; the finally block runs it and stores the serialized jout
					// with status 1.
					ls_sql = String.Format(@"update vip_orders set proresult='{1}',status=1 where billid='{0}';", uf_sqlstr(ls_billid), uf_sqlstr(g.xjson.to_string(bank.jout)));
					this.uf_operator_log("与银行进行数据交换结束");
				}
			}
			catch (Exception ex)
			{
				// The message and stack trace, with double quotes removed, are queued as proresult
				// for the row, and the exception is rethrown after the finally block writes it.
				String ls_result = ex.Message.Replace("\"", "") + "\r\n\r\n" + ex.StackTrace.Replace("\"", "");
				ls_sql = String.Format(@"update vip_orders set proresult='{1}',status=1 where billid='{0}';", uf_sqlstr(ls_billid), uf_sqlstr(ls_result));
				throw;
			}
			finally
			{
				// Errors from the pending update are swallowed. The working directory is reset to
				// ApplicationPath and the info box is cleared, whatever the exchange did.
				try { if (ls_sql != string.Empty) sqlca?.ExecuteTransaction(ls_sql); } catch { }
				Directory.SetCurrentDirectory(Jalmevik.NoName.ApplicationPath);
				u_infobox.setinfo("");
			}
			if (!lb_exchanged)
				return uf_bankmis_error(bank);
			#endregion
			#region 检查交易结果
			String dec = bank.OperationType;
			String b = dec;
			// Sign-in, balance, reprint, settlement and function-call types skip the result and
			// amount checks. Their ld_pay becomes 0, so the switch below records no payment for
			// them.
			if (b != "功能调用" && b != "签到" && b != "查余额" && b != "查询余额" && b != "重打印" && b != "重打小票" && b != "重打" && b != "重打印最后一笔" && b != "重打最后一笔" && b != "重打上笔交易" && b != "当班结算" && b != "打印交易汇总") 
			{
				if (!bank.CheckProcessResult())
					return uf_bankmis_error(bank);
				if (!bank.CheckLRC())
					return uf_bankmis_error(bank);
				ld_paid = ld_pay;
				ls_text = ForestJson.GetItem(bank.jout, "交易金额");
				if (ls_text.IsNumber())
				{
					ld_paid = bank.jout.GetDecimal("交易金额");
					// The reply amount is in cents, e.g. "1250" gives 12.50 (12.501 rounded to
					// cents). When the field is not numeric, ld_paid stays at the requested
					// amount.
					ld_paid = Math.Round(ld_paid / 100 + 0.001m, 2);
				}
				if (!bank.CheckPayResult("交易金额", ld_pay, ld_paid))
					return uf_bankmis_error(bank);
				ls_cardid = ForestJson.GetItem(bank.jout, "卡号");
				ls_cardtype = ForestJson.GetItem(bank.jout, "发卡行代码");
				// Card numbers longer than 20 characters are not stored.
				if (ls_cardid.Length > 20) ls_cardid = "";
			}
			else
				ld_pay = 0m;
			#endregion
			#region 交易结束、打印处理
			bool lb_print = false;
			String dex1 = bank.OperationType;
			b = dex1;
			// Settlement and summary types print only when GetOtherConfig allows it. Payment and
			// reprint types record a payment when ld_pay is positive and then print. Any other
			// type prints nothing.
			switch (b)
			{
				case "结算":
				case "当班结算":
				case "打印交易汇总":
					lb_print = bank.GetOtherConfig(bank.OperationType, "打印");
					break;
				case "消费":
				case "撤销":
				case "退货":
				case "隔日退货":
				case "分期付款":
				case "分期付款撤销":
				case "分期付款退货":
				case "快速消费":
				case "重打印":
				case "重打小票":
				case "重打":
				case "重打印最后一笔":
				case "重打上笔交易":
				case "功能调用":
					if (ld_pay > 0m)
					{
						ls_payment = bank.GetPaymentType(bank.jout);
						if (string.IsNullOrEmpty(ls_payment))
							ls_payment = "信用卡";
						// The organ comes from iw_parent when it is set, otherwise from this.SYS.
						li_rc = uf_payment(ls_payment, ld_paid, ls_cardid, ls_cardtype, "", this.iw_parent != null ? this.iw_parent.SYS.Organ : this.SYS.Organ);
						// When uf_payment does not return 1, the call returns 0 and no slips are
						// printed.
						if (li_rc != 1)
							return 0;
					}
					lb_print = true;
					break;
			}
			#endregion
			#region 刷卡凭条打印
			// Slips print only with iw_parent set and PrintCredit set to YES in either SYS or
			// posetup.
			if (lb_print && this.iw_parent != null && (this.iw_parent.SYS.PrintCredit == "YES" || this.iw_parent.SYS.posetup["PrintCredit"] == "YES"))
			{
				// The first non-empty slip prints at once. Each later one waits for the cashier to
				// confirm, even if an earlier empty entry was skipped.
				List<string> lResult = bank.uf_bankpay_print();
				for (int i = 0; lResult != null && i < lResult.Count; i++)
				{
					ls_text = lResult[i];
					if (ls_text == string.Empty)
						continue;
					if (i > 0) await this.uf_errorwait("请按确定键打印存根联!");
					try
					{
						if (this.iw_parent.SYS.BankPrinter == "凭证打印机")
							this.iw_parent.n_printer.uf_print_text(this.iw_parent.SYS.ReceiptPrinterType, this.iw_parent.SYS.ReceiptPrinterName,
					this.iw_parent.SYS.ReceiptPrinterPort, ls_text);
						else
							this.iw_parent.n_printer.uf_print_text(ls_text);
					}
					catch
					{
						// A print error stops the remaining slips, but the method still goes on to
						// return 1.
						this.uf_errorwait("刷卡凭条打印失败!");
						break;
					}
				}
			}
			#endregion
			bank.ExecuteOtherProcess(bank.OperationType);
			return 1;
		}

		/// <summary>
		/// Common failure exit for uf_bankmis. It supplies a default message when the bank left
		/// Errmsg empty, copies it to this.Errmsg and clears the info box; its return value becomes
		/// the result of uf_bankmis.
		/// </summary>
		private Object uf_bankmis_error(n_bankmis bank)
		{
			if (bank.Errmsg == string.Empty) bank.Errmsg = "交易失败，请联系系统管理员！";
			Errmsg = bank.Errmsg;
			u_infobox.setinfo("");
			// n_bankmis_prinelix hands its Result back to the caller (the message in Errmsg) without
			// showing a message box.
			if (bank is n_bankmis_prinelix)
				return bank.Result;
			this.uf_errorwait(bank.Errmsg);
			return 0;
		}


		/// <summary>
		/// Adds a shopping bag to the bill. It requires verified items and Bill.state of 1 or less,
		/// lists the bag commodities configured in pop_info and still in date, and scans the code
		/// the cashier picks. When no bag is configured, li_rc is still 1 from verification, so the
		/// method returns 1.
		/// </summary>
		public async Task<int> ue_key_bags()
		{
			String ls_sql = string.Empty; 
			int li_rc = 0; 
			String ls_region = string.Empty; 
			Object lObj = null;

			li_rc = this.uf_salesitems_verify();
			if (li_rc != 1)
			{
				this.uf_errorwait(this.Errmsg);
				return 0;
			}
			if (this.Bill.state > 1)
			{
				String ls_staname = this.uf_get_staname(this.Bill.state);
				this.uf_errorwait("当前处于" + ls_staname + "状态,不允许进行此项操作");
				return 0;
			}
			// The barcode subquery picks one barcode per commodity and prefers those starting with
			// 69. The price is appended to the name for display.
			ls_sql = string.Format(@"select 
				commodity.code,
				(select barcode from comm_barcode where comm_barcode.code=commodity.code order by case when comm_barcode.barcode like '69%' then 0 else 1 end limit 1) as barcode,
				concat(commodity.name,'(',cast(commodity.price as char),')') as name,
				commodity.unit,
				commodity.price,
				commodity.memprice
			from commodity,pop_info
			where pop_info.bill_type='收银购物袋设置'
				and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
				and commodity.code=pop_info.code
				and commodity.state='正常'");
			List<g.xdic> datas = sqlca.GetSQLJSon(ls_sql);
			if(datas != null && datas.Count > 0)
			{
				lObj = await this.iw_parent.ShowDialog("Touch.Controls.w_commodity_list", datas, false);
				// A null result means the dialog was cancelled, and the method returns 0.
				if (lObj == null) return 0;
				ls_region = (lObj as g.xdic).GetString("code");
				// The chosen code goes through uf_scanBarcode; a null result gives 0.
				lObj = await this.uf_scanBarcode(sqlca, ls_region, 0, true);
				li_rc = lObj == null ? 0 : 1;
			}

			return li_rc;
		}

		/// <summary>
		/// Sets a percent discount on the whole bill from iCommand. The value must lie in the range
		/// 10 to under 100, e.g. 88 stores 88, and uf_bankmis later applies it as total * 88 *
		/// 0.01. It is refused when Bill.state is above 2.
		/// </summary>
		public int ue_key_billdiscount()
		{
			Decimal ld_discount = 0.00m; 
			String ls_text = string.Empty; 
			String ls_sql = string.Empty;
			if (this.iCommand == string.Empty)
				return 0;
			if (!this.iCommand.IsNumber())
				return 0;
			if (this.Bill.state > 2)
			{
				String ls_staname = this.uf_get_staname(this.Bill.state);
				this.uf_errorwait("当前处于" + ls_staname + "状态,不允许进行此项操作");
				return 0;
			}
			ld_discount = decimal.Parse(this.iCommand);
			if (ld_discount < 10m || ld_discount >= 100m)
			{
				this.uf_errorwait("整单折扣扣率错误！");
				return 0;
			}
			// The iCommand text is written as typed, and the bill is reloaded afterwards so that
			// Bill reflects the new discount.
			ls_sql = string.Format("update sales set discount = {0} where id={1}", new Object[] { this.iCommand, this.Bill.id.ToString() });
			try
			{
				this.sqlca.ExecuteTransaction(ls_sql);
			}
			catch (Exception ex)
			{
				this.uf_errorwait(ex);
				return 0;
			}
			this.uf_reload_billinfo(this.Bill.id);
			return 1;
		}

		/// <summary>
		/// Sets a fixed rebate on the whole bill from iCommand.
		/// </summary>
		public int ue_key_billrebate()
		{
			Decimal ld_rebate = 0.00m; 
			String ls_text = string.Empty; 
			String ls_sql = string.Empty;
			if (this.iCommand == string.Empty)
				return 0;
			if (!this.iCommand.IsNumber())
				return 0;
			// The state alone blocks the change only when something has also been paid.
			if (this.Bill.state > 3 && this.Bill.paid > 0m)
			{
				String ls_staname = this.uf_get_staname(this.Bill.state);
				this.uf_errorwait("当前处于" + ls_staname + "状态,不允许进行此项操作");
				return 0;
			}
			// Any tender row with a positive sum_sell also blocks the change.
			ls_sql = string.Format(@"select 1 from salestender where id={0} and sum_sell>0", Bill.id);
			if(sqlca.Exists(ls_sql))
			{
				this.uf_errorwait("当前已付款,不允许进行此项操作");
				return 0;
			}
			ld_rebate = decimal.Parse(this.iCommand);
			// The rebate may not exceed total or pay_total, and the rebate plus the amount paid
			// may not exceed the smaller of the two. For example, with total 50, pay_total 48 and
			// nothing paid, 48 is accepted and 49 is rejected.
			if (ld_rebate > Bill.total || ld_rebate > Bill.pay_total)
			{
				this.uf_errorwait("折让金额错误！");
				return 0;
			}
			else if(ld_rebate + Bill.paid > Math.Min(Bill.pay_total, Bill.total))
			{
				this.uf_errorwait("当前已付款,不允许进行此项操作");
				return 0;
			}
			ls_sql = string.Format("update sales set rebate = {0} where id={1}", new Object[] { this.iCommand, this.Bill.id.ToString() });
			try
			{
				this.sqlca.ExecuteTransaction(ls_sql);
			}
			catch (Exception ex)
			{
				this.uf_errorwait(ex);
				return 0;
			}
			this.uf_reload_billinfo(this.Bill.id);
			return 1;
		}

		/// <summary>
		/// Reprints the receipt described by ParmInfo. The id comes from its receipt field, or its
		/// id field when receipt is not numeric, and a non-numeric id throws a WarningException.
		/// </summary>
		public async Task<int> ue_key_billrecur()
		{
			long li_id = 0;
			string ls_sql = string.Empty, ls_text = string.Empty, ls_busdate = string.Empty, ls_enddate = string.Empty, ls_receipt= string.Empty, ls_time = "00:00:00", ls_where = string.Empty,
				ls_sortstr = "ORDER BY SALES.id desc", ls_result = string.Empty, ls_type = "local";
			g.xdic[] list = null;
			g.xdic rs = null;

			ls_text = this.iCommand;
			rs = ParmInfo;

			if (rs == null) return 0;

			ls_receipt = rs.GetString("receipt");
			if (!g.xapi.IsNumber(ls_receipt)) ls_receipt = rs.GetString("id");
			if (!g.xapi.IsNumber(ls_receipt)) throw new Jalmevik.WarningException("小票号获取失败!");
			li_id = long.Parse(ls_receipt);

			List<g.xdic> sales = new List<g.xdic>() { rs };
			// ls_type is fixed at "local", so this block runs on every call.
			if (ls_type == "local")
			{
				foreach (g.xdic e in sales)
				{
					rs = e;

					ls_receipt = rs.GetString("receipt");
					if (g.xapi.IsNumber(ls_receipt)) li_id = long.Parse(ls_receipt);

					// Sale lines are loaded once from sell_waste_bak by receipt, excluding voided,
					// deleted and returned lines, and are ordered by nd.
					if (list == null || list.Count() == 0)
					{
						ls_receipt = rs.GetString("receipt");
						ls_sql = String.Format(@"select 
							commodity.name,
							commodity.spec,
							commodity.unit,
							commodity.sort,
							commodity.provider,
							sell_waste_bak.*,
							sell_waste_bak.price as comm_price,
							(case when sell_waste_bak.amount<>0 then sell_waste_bak.sum_sell / sell_waste_bak.amount else sell_waste_bak.sum_sell end) as price
						from sell_waste_bak left join commodity on commodity.code=sell_waste_bak.code
						where sell_waste_bak.receipt='{0}' 
							and sell_waste_bak.type not in ('作废','删除') 
							and sell_waste_bak.type<>'退货'
							order by sell_waste_bak.nd", uf_sqlstr(ls_receipt));
						list = sqlca.GetSQLJSon(ls_sql).ToArray();
					}

					Object lo = li_id;
					// A "remote" row is printed as a whole dictionary, with its item lines,
					// amount, line count and nd-ordered tenders taken from the loaded lines for
					// the same posid and receipt. Any other row is printed by its numeric id.
					if (rs.GetString("type") == "remote")
					{
						g.xdic[] rs2 = (from row in list
										where row.GetString("posid") == rs.GetString("posid") &&
										row.GetString("receipt") == rs.GetString("receipt") &&
										(row.GetString("type") == "单品销售" || row.GetString("type") == "更正" ||
										row.GetString("type") == "退货")
										select row).ToArray();
						rs["salesitems"] = rs2;
						rs["amount"] = rs2.Sum(row => row.GetDecimal("amount"));
						rs["nums"] = rs2.Count();
						g.xdic[] rs3 = (from row in list
										where row.GetString("posid") == rs.GetString("posid") &&
											row.GetString("receipt") == rs.GetString("receipt") &&
											(row.GetString("type") == "付款" || row.GetString("type") == "找钱")
										orderby row.GetInt32("nd")
										select row).ToArray();
						rs["salestender"] = rs3;
						lo = (Object)rs;
					}

					// The printer follows ReprintPrinter. "用户选择" prints nothing here, and any
					// other value uses the cashier printer.
					switch(this.SYS.ReprintPrinter)
					{
						case "凭证打印机":
							this.n_printer.uf_printbill(lo, "ALL", "重打","凭证打印机", true);
							break;
						case "用户选择":
							break;
						default:
							this.n_printer.uf_printbill(lo, "ALL","重打", "收银打印机", true);
							break;
					}
					try
					{
						// The parking QR print reads the setting from this.SYS.posetup but picks
						// the printer from iw_parent.SYS.ReprintPrinter.
						if(SYS.posetup["打印停车二维码"].ToUpper() == "YES")
							switch (this.iw_parent.SYS.ReprintPrinter)
							{
								case "凭证打印机":
									this.iw_parent.n_printer.uf_printplate(lo, "ALL", "重打", "凭证打印机", true);
									break;
								case "用户选择":
									break;
								default:
									this.iw_parent.n_printer.uf_printplate(lo, "ALL", "重打", "收银打印机", true);
									break;
							}
					}
					catch(Exception)
					{
						throw;
					}
				}
				this.uf_operator_log("重打小票", "sell_waste_day");
				// The sales row is reloaded by id and posid. If none is found, the call ends with
				// 1.
				ls_sql = string.Format("select * from sales where id={0} and posid='{1}'", li_id, uf_sqlstr(SYS.posid));
				list = sqlca.GetSQLJSon(ls_sql).ToArray();
				if (list == null || list.Count() == 0) return 1;
				rs = list.FirstOrDefault();
				if (rs == null) return 1;
			}

			// The coupon slip follows only when the setting equals "重打小票打印微卡券", which
			// ue_key_billrecur_withwkq sets.
			if (this.SYS.posetup["重打小票"] != "重打小票打印微卡券") return 1;
			// The window runs from the sale's selldate, time included, to the same time one day
			// later. It covers coupon records for that posid and receipt, joined to their coupon
			// type.
			ls_sql = string.Format("select\r\n" +
			"wkq_type.name,\r\n" +
			"wkq_type.startdate,\r\n" +
			"wkq_type.enddate,\r\n" +
			"account_wkq.busdate as selldate,\r\n" +
			"account_wkq.money as card_money,\r\n" +
			"account_wkq.* \r\n" +
			"from account_wkq_bak account_wkq,wkq_type\r\n" +
			"where \r\n" +
			"\taccount_wkq.busdate>='{0}' \r\n" +
			"\tand account_wkq.busdate<date_add('{0}',interval 1 day) \r\n" +
			"\tand account_wkq.posid='{1}' \r\n" +
			"\tand account_wkq.receipt='{2}'\r\n" +
			"\tand account_wkq.card_type=wkq_type.id",
			rs.GetDateTime("selldate").ToString("yyyy-MM-dd HH:mm:ss"), uf_sqlstr(rs.GetString("posid")), uf_sqlstr(rs.GetString("receipt")));
			list = sqlca.GetSQLJSon(ls_sql).ToArray();
			if (list == null) return 1;
			if (list.Count() == 0) return 1;
			// Coupons print through a template file under PrnStyle in ApplicationPath.
			this.iw_parent.n_printer.uf_print_json(list, Jalmevik.NoName.ApplicationPath + "\\PrnStyle\\促销送微卡券凭条\\促销送微卡券凭条.txt");
			return 1;
		}

		/// <summary>
		/// Runs ue_key_billrecur with the coupon setting switched on and waits for it through
		/// Result. The finally block then sets the setting to "重打小票不打印微卡券" whatever it held before.
		/// </summary>
		public int ue_key_billrecur_withwkq()
		{
			try
			{
				this.SYS.posetup["重打小票"] = "重打小票打印微卡券";
				return ue_key_billrecur().Result;
			}
			finally
			{
				this.SYS.posetup["重打小票"] = "重打小票不打印微卡券";
			}
		}

		/// <summary>
		/// Sets the reprint mode to "打印开票二维码" and deletes any existing QR bitmap before reprinting.
		/// The finally block clears the mode afterwards.
		/// </summary>
		public async Task<int> ue_key_billrecur_invoice()
		{
			String ls_file = string.Empty;

			try
			{
				this.SYS.posetup["重打小票方式"] = "打印开票二维码";
				ls_file = Jalmevik.NoName.ApplicationPath + "\\开票二维码.bmp";
				if (System.IO.File.Exists(ls_file))
					System.IO.File.Delete(ls_file);
				return await ue_key_billrecur();
			}
			finally
			{
				this.SYS.posetup["重打小票方式"] = "";
			}
		}

		/// <summary>
		/// Changes the sum of the last bill line to the typed amount for loose goods listed in
		/// sh_tld. The amount must be positive and at most 9999999, and the line must not be voided
		/// or deleted.
		/// </summary>
		public int ue_key_bulkcargo()
		{
			Decimal ld_price = 0.00m, ld_amount = 0m, ld_sum_sell = 0m, ld_sum_disc = 0m;
			String ls_sql = string.Empty, ls_code = string.Empty;
			int li_isplu = 0, li_amount = 0;
			Decimal ld_pcs = 0, ld_prc = 0, ld_pfd = 0;
			System.Data.IDataReader ldtb_Reader = null;

			if (this.Bill.id <= 0L || this.Bill.lastrow <= 0)
			{
				this.uf_errornowait("未录入商品");
				return 0;
			}
			if (!this.iCommand.IsNumber())
			{
				this.uf_errornowait("错误的散货金额");
				return 0;
			}
			ld_price = decimal.Parse(this.iCommand);
			if (ld_price <= 0m)
			{
				this.uf_errornowait("散货金额输入错误");
				return 0;
			}
			if (ld_price > 9999999m)
			{
				this.uf_errornowait("价格输入错误");
				return 0;
			}
			ls_sql = string.Format("select 1 from salesitems,sh_tld where salesitems.id={0} and salesitems.line_no={1} and salesitems.code=sh_tld.code and salesitems.type not in ('作废','删除')", this.Bill.id, this.Bill.lastrow);
			if (!this.sqlca.Exists(ls_sql))
			{
				this.uf_errorwait("只有散货允许使用此功能!");
				return 0;
			}
			// The price falls back to sum_sell / amount when salesitems.price is null.
			ls_sql = string.Format("select sh_tld.jjfs,salesitems.amount,salesitems.sum_sell,ifnull(salesitems.price,salesitems.sum_sell / salesitems.amount) as price,salesitems.code,salesitems.isplu from salesitems,sh_tld where salesitems.id={0} and salesitems.line_no={1} and salesitems.code=sh_tld.code", this.Bill.id, this.Bill.lastrow);
			using (ldtb_Reader = this.sqlca.GetTableReader(ls_sql))
			{
				if (ldtb_Reader.Read())
				{
					li_amount = ((ldtb_Reader.IsDBNull(0)) ? 0 : ldtb_Reader.GetInt32(0)); //计价方式
					ld_amount = ((ldtb_Reader.IsDBNull(1)) ? 0m : ldtb_Reader.GetDecimal(1)); //原数量
					ld_sum_sell = ((ldtb_Reader.IsDBNull(2)) ? 0m : ldtb_Reader.GetDecimal(2)); //原金额
					ld_sum_disc = ((ldtb_Reader.IsDBNull(3)) ? 0m : ldtb_Reader.GetDecimal(3)); //原价格
					ls_code = ((ldtb_Reader.IsDBNull(4)) ? string.Empty : ldtb_Reader.GetString(4)); //商品编码
					li_isplu = ((ldtb_Reader.IsDBNull(5) ? 0 : ldtb_Reader.GetInt32(5)));
				}
			}
			// When the amount is unchanged, nothing is written and the call returns 0.
			if (ld_sum_sell == ld_price)
				return 0;
			// Raising the sum always needs permission. Quantity is recalculated as amount / unit
			// price when isplu is 1 or shje_fs is not "折扣方式". When jjfs is 1, the quantity is
			// rounded to a whole count with a minimum of 1, e.g. 10.00 / 3.20 = 3.125, which
			// becomes 3.
			if (ld_sum_sell < ld_price)
			{
				if ((li_isplu == 1 || this.SYS.posetup["shje_fs"] != "折扣方式") && ld_sum_disc != 0m)
					ld_amount = (ld_price / ld_sum_disc);
				if (!this.uf_checkpur("ue_key_bulkcargo"))
					return 0;
				if (li_amount == 1)
					ld_amount = (Math.Round(ld_amount, 0) <= 0m ? 1m : Math.Round(ld_amount, 0));
			}
			else
			{
				// Lowering the sum recalculates quantity only under "数量同步". ld_prc is the new unit
				// price as a percent of the original, e.g. price 4.00 with quantity 2.5 lowered to
				// a sum of 8.00 gives 3.20 per unit and 80.
				if (this.SYS.posetup["shje_fs"] == "数量同步" && ld_sum_disc != 0m)
					ld_amount = (ld_price / ld_sum_disc);
				ld_pcs = (ld_price / ld_amount);
				ld_prc = (ld_sum_disc > 0m ? ld_pcs / ld_sum_disc * 100.00m : 100.00m);
				ls_sql = string.Format(@"select agio*1.0 from pop_info where pop_info.code='{0}' 
					and pop_info.bill_type='商品自主打折促销'
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
					and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.starttime<=date_format(now(),'%H:%i')
					and pop_info.endtime>=date_format(now(),'%H:%i')", uf_sqlstr(ls_code));
				using (ldtb_Reader = this.sqlca.GetTableReader(ls_sql))
				{
					if (ldtb_Reader.Read())
					{
						// A null agio becomes -1, which is never above the positive ld_prc, so no
						// permission is asked. An active promotion whose agio exceeds ld_prc needs
						// permission, and so does the case with no active promotion.
						ld_pfd = ((ldtb_Reader.IsDBNull(0)) ? -1m : ldtb_Reader.GetDecimal(0));

						if (ld_pfd > ld_prc)
						{
							if (!this.uf_checkpur("ue_key_bulkcargo"))
								return 0;
						}
					}
					else
					{
						if (!this.uf_checkpur("ue_key_bulkcargo"))
							return 0;
					}
				}
			}
			// sell_price is stored as the new sum divided by the new quantity, e.g. 10 / 3 = 3.33.
			ls_sql = String.Format("update salesitems set amount={2},sum_sell={3},sell_price=round({3} / {2},2) where id={0} and line_no={1};", this.Bill.id, this.Bill.lastrow, ld_amount, ld_price);
			try
			{
				this.sqlca.ExecuteTransaction(ls_sql);
			}
			catch (Exception ex)
			{
				this.uf_errorwait(ex);
				return 0;
			}
			this.uf_reload_billinfo();
			return 1;
		}

		/// <summary>
		/// Calls uf_cardfq for the current receipt against the "bak" table from a fixed early start
		/// date, and returns 1 whatever the query yields.
		/// </summary>
		public int ue_key_cardfq()
		{
			g.xdic p = new g.xdic();
			p["tbname"] = "bak";
			p["selldate"] = "2000-01-01";
			p["posid"] = this.iw_parent.SYS.posid;
			p["receipt"] = this.Bill.receipt;
			this.uf_cardfq(this.sqlca, p);
			return 1;
		}

		/// <summary>
		/// Builds today's parameters for the bill in bs, queries through this.sqlca and returns the
		/// rows uf_cardfq gives back.
		/// </summary>
		public List<g.xdic> uf_cardfq(IForestConnection hc, bill_status bs)
		{
			g.xdic p = new g.xdic();
			p["tbname"] = "salesitems";
			p["selldate"] = DateTime.Today.ToString("yyyy-MM-dd");
			p["posid"] = this.iw_parent.SYS.posid;
			p["receipt"] = bs.receipt;
			p["region"] = "增加用户选券接口";
			List<g.xdic> ldtb_card = this.uf_cardfq(this.sqlca, p);
			return ldtb_card;
		}
	}
}
